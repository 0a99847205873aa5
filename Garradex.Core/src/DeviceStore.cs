/*
 * Keeps this device's credential, last-seen time and two P-256 key pairs as files in the data
 * folder. Each key is made and saved on first use and reloaded after that, so its public form and
 * Sign stay the same across calls and runs.
 */
using System.Security.Cryptography;
using System.Text;
namespace Garradex;
public sealed class DeviceStore {
 /// <summary>
 /// Setting null deletes the file; reading a missing file gives null.
 /// </summary>
 public string? Credential{get=>Read("credential");set{if(value is null)File.Delete(Path.Combine(Paths.Data,"credential"));else Paths.Atomic(Path.Combine(Paths.Data,"credential"),Encoding.UTF8.GetBytes(value));}}
 /// <summary>
 /// A missing or unparsable file reads as 0.
 /// </summary>
 public long LastSeen{get=>long.TryParse(Read("last-seen"),out var seconds)?seconds:0;set=>Paths.Atomic(Path.Combine(Paths.Data,"last-seen"),Encoding.UTF8.GetBytes(value.ToString()));}
 public string AuthPublic=>Public(Key("auth-key"));
 public string OfflinePublic=>Public(Key("offline-key"));
 public string Sign(string message){using var key=Key("auth-key");return Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(message),HashAlgorithmName.SHA256));}
 static string? Read(string name){var path=Path.Combine(Paths.Data,name);return File.Exists(path)?File.ReadAllText(path):null;}
 static ECDsa Key(string name){var path=Path.Combine(Paths.Data,name);var key=ECDsa.Create(ECCurve.NamedCurves.nistP256);if(File.Exists(path))key.ImportPkcs8PrivateKey(File.ReadAllBytes(path),out _);else Paths.Atomic(path,key.ExportPkcs8PrivateKey());return key;}
 /// <summary>
 /// Gives the 65-byte uncompressed point, a 4 and then X and Y, which Trust and the API server
 /// slice back into X and Y.
 /// </summary>
 static string Public(ECDsa key){using(key){var point=key.ExportParameters(false).Q;return Convert.ToBase64String([4,..point.X!,..point.Y!]);}}
}
