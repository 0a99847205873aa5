/*
 * Verifies compact JWTs signed with one P-256 key, then checks the release manifests and offline
 * leases they carry.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Garradex;
public sealed class Trust {
 readonly ECDsa key;
 /// <summary>
 /// Expects the 65-byte form made by DeviceStore.Public: byte 0 is skipped, bytes 1 to 32 are X and
 /// 33 to 64 are Y.
 /// </summary>
 public Trust(string publicKey){var point=Convert.FromBase64String(publicKey);key=ECDsa.Create(new ECParameters{Curve=ECCurve.NamedCurves.nistP256,Q=new(){X=point[1..33],Y=point[33..]}});}
 /// <summary>
 /// The header is not read. The clone keeps the payload usable after the document is disposed.
 /// </summary>
 JsonElement Verified(string jwt){var parts=jwt.Split('.');if(parts.Length!=3||!key.VerifyData(Encoding.ASCII.GetBytes(parts[0]+"."+parts[1]),Base64Url.DecodeFromChars(parts[2]),HashAlgorithmName.SHA256))throw new InvalidDataException("Invalid signature.");using var document=JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));return document.RootElement.Clone();}
 /// <summary>
 /// DownloadPath is called only for its check, which throws on a release id the hub flag doesn't
 /// allow.
 /// </summary>
 public JsonElement Manifest(string jwt,bool hub){var manifest=Verified(jwt);ApiClient.DownloadPath(JsonFields.S(manifest,"release_id"),hub);return manifest;}
 /// <summary>
 /// exp must exceed both now and lastSeen, so moving the clock back doesn't revive a lease: exp
 /// 2000 with now 1000 and lastSeen 2000 fails.
 /// </summary>
 public void Lease(string lease,string offlinePublic,long now,long lastSeen){var payload=Verified(lease);if(JsonFields.S(payload,"offline_public_key")!=offlinePublic)throw new InvalidDataException("The lease belongs to another device.");if(JsonFields.N(payload,"exp")<=Math.Max(now,lastSeen))throw new InvalidDataException("The lease has expired.");}
}
