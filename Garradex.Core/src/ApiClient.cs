/*
 * Talks to the GARRADEX HTTP API for device sign-in, catalog retrieval, device management and
 * release downloads, and installs HUB releases into versioned folders under Paths.App. ApiClient
 * sends its JSON calls through Send, which bounds response size and signs out when an authorized
 * call is refused. HubUpdater.Prepare checks a signed manifest, downloads through
 * ApiClient.Download, then hashes, extracts and signature-checks the files before moving them into
 * Versions/<version>. Activate, ActiveDirectory and Rollback repeat that verification, calling
 * ArchiveContents.Verify to compare the installed tree against its kept release.zip; Activate and
 * Rollback hold InstallLock while repointing active.jwt.
 */
using System.Net;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Garradex;
public sealed class ApiClient : IDisposable {
 readonly HttpClient http;readonly DeviceStore device;readonly Trust trust;
 /// <summary>
 /// Redirects are disabled, so a response can only come from Origin itself; without a verifier, a
 /// Trust built from the same fixed string HubUpdater uses is supplied.
 /// </summary>
 public ApiClient(DeviceStore store,Trust? verifier=null){http=new(new HttpClientHandler{AllowAutoRedirect=false}){BaseAddress=Origin,Timeout=TimeSpan.FromSeconds(45)};device=store;trust=verifier??new("BPH4Zh/nknNoK76MZW4EsxpUFYW7TdXWAMXhplkUWmKzlTnRx95aDkwdQlLyeWjC2WAyeGvfEndznG5JvZZXu2E=");}
 /// <summary>
 /// Read once at type initialization; GARRADEX_API overrides the default host for every client.
 /// </summary>
 public static readonly Uri Origin=new(Environment.GetEnvironmentVariable("GARRADEX_API")??"https://api.garradex.example");
 public void Dispose()=>http.Dispose();
 public bool SignedIn=>device.Credential is not null;
 /// <summary>
 /// A body switches the default method from GET to POST. An authorized call with no credential
 /// throws before any network traffic, and a 401 or 403 clears the sign-in before the status error
 /// is thrown. Bodies over 1,048,576 bytes are rejected after reading, and the root is cloned
 /// because the JsonDocument is disposed on return.
 /// </summary>
 async Task<JsonElement> Send(string path,object? body=null,bool authorized=false,CancellationToken ct=default,HttpMethod? method=null){using var request=new HttpRequestMessage(method??(body is null?HttpMethod.Get:HttpMethod.Post),path);if(body is not null)request.Content=JsonContent.Create(body);if(authorized)request.Headers.Authorization=new("Bearer",device.Credential??throw new InvalidOperationException("Sign in first."));using var response=await http.SendAsync(request,ct);if(authorized&&response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)SignOut();if(!response.IsSuccessStatusCode)throw new HttpRequestException($"GARRADEX returned {(int)response.StatusCode}.",null,response.StatusCode);var bytes=await response.Content.ReadAsByteArrayAsync(ct);if(bytes.Length>1_048_576)throw new InvalidDataException("Response too large.");using var document=JsonDocument.Parse(bytes);return document.RootElement.Clone();}
 /// <summary>
 /// Starts device sign-in with the machine name and device public key; the returned element is what
 /// Finish polls with.
 /// </summary>
 public Task<JsonElement> Begin(CancellationToken ct=default)=>Send("/v1/device/authorizations",new{name=Environment.MachineName,platform="windows",public_key=device.AuthPublic},false,ct);
 /// <summary>
 /// The deadline is expires_in capped at 1800 seconds, so 600 gives ten minutes. The proof is
 /// signed once and reused per poll. Only 428 means still pending; any other failure ends sign-in.
 /// The wait is clamped to 1–30 seconds, so an interval of 0 waits 1 and 60 waits 30.
 /// </summary>
 public async Task Finish(JsonElement authorization,CancellationToken ct){var code=JsonFields.S(authorization,"device_code");var deadline=DateTimeOffset.UtcNow.AddSeconds(Math.Min(JsonFields.N(authorization,"expires_in"),1800));var proof=device.Sign("garradex-device-token:"+code);while(DateTimeOffset.UtcNow<deadline){ct.ThrowIfCancellationRequested();try{var token=await Send("/v1/device/token",new{device_code=code,proof},ct:ct);device.Credential=JsonFields.S(token,"access_token");return;}catch(HttpRequestException e) when(e.StatusCode==HttpStatusCode.PreconditionRequired){}await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(JsonFields.N(authorization,"interval"),1,30)),ct);}throw new TimeoutException("Sign-in expired. Please try again.");}
 /// <summary>
 /// The offline key must be registered, with "registered" true, before the catalog is fetched. The
 /// lease is checked by Trust against that key, the current time and LastSeen before anything is
 /// written; LastSeen only ever moves forward through Math.Max.
 /// </summary>
 public async Task<JsonElement> Catalog(CancellationToken ct=default){var publicKey=device.OfflinePublic;var registration=await Send("/v1/device/offline-key",new{public_key=publicKey,proof=device.Sign("garradex-offline-key:"+publicKey)},true,ct);if(!registration.GetProperty("registered").GetBoolean())throw new InvalidDataException("Offline key registration failed.");var catalog=await Send("/v1/catalog?platform=windows",authorized:true,ct:ct);var lease=JsonFields.S(catalog,"lease_v2");var now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();trust.Lease(lease,publicKey,now,device.LastSeen);Paths.Atomic(Paths.Lease,Encoding.UTF8.GetBytes(lease));device.LastSeen=Math.Max(now,device.LastSeen);Paths.Atomic(Path.Combine(Paths.Data,"catalog.json"),Encoding.UTF8.GetBytes(catalog.GetRawText()));return catalog;}
 /// <summary>
 /// Needs no credential, so it works while signed out.
 /// </summary>
 public Task<JsonElement> LatestHub(CancellationToken ct=default)=>Send("/v1/hub/latest?platform=windows",authorized:false,ct:ct);
 public Task<JsonElement> Devices(CancellationToken ct=default)=>Send("/v1/devices",authorized:true,ct:ct);
 /// <summary>
 /// The identifier is limited to 1–100 ASCII letters, digits, '_' or '-', so it cannot add path
 /// segments or a query. Local sign-out happens only after the server accepts the deletion.
 /// </summary>
 public async Task RemoveDevice(string id,bool currentDevice,CancellationToken ct=default){if(string.IsNullOrEmpty(id)||id.Length>100||id.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='_'&&c!='-'))throw new InvalidDataException("Invalid device identifier.");await Send("/v1/devices/"+id,authorized:true,ct:ct,method:HttpMethod.Delete);if(currentDevice)SignOut();}
 /// <summary>
 /// The prefix must match the flag and be followed by at least one character. For example "hub_a7"
 /// with hub true gives "/v1/downloads/hub/hub_a7", and "rel_a7" with hub false gives
 /// "/v1/downloads/rel_a7".
 /// </summary>
 public static string DownloadPath(string id,bool hub){var prefix=hub?"hub_":"rel_";if(!id.StartsWith(prefix,StringComparison.Ordinal)||id.Length<=prefix.Length||id.Length>100||id.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='_'&&c!='-'))throw new InvalidDataException("Invalid release identifier.");return "/v1/downloads/"+(hub?"hub/":"")+id;}
 /// <summary>
 /// Only non-hub downloads carry the bearer token. CreateNew makes an existing file an error. The
 /// running total is checked on each chunk, so with size_bytes 1000 a 1200-byte body stops once the
 /// total passes 1000, and a 900-byte body fails afterwards as incomplete.
 /// </summary>
 public async Task Download(JsonElement manifest,string path,bool hub,CancellationToken ct){var id=JsonFields.S(manifest,"release_id");using var request=new HttpRequestMessage(HttpMethod.Get,DownloadPath(id,hub));if(!hub)request.Headers.Authorization=new("Bearer",device.Credential??throw new InvalidOperationException("Sign in first."));using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();var expected=JsonFields.N(manifest,"size_bytes");await using var input=await response.Content.ReadAsStreamAsync(ct);await using var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,65_536,true);var buffer=new byte[65_536];long total=0;int read;while((read=await input.ReadAsync(buffer,ct))>0){total+=read;if(total>expected)throw new InvalidDataException("Download exceeds signed size.");await output.WriteAsync(buffer.AsMemory(0,read),ct);}if(total!=expected)throw new InvalidDataException("Incomplete download.");await output.FlushAsync(ct);}
 /// <summary>
 /// &amp;&amp; binds tighter than ||, so the address must be https and its host either Origin's
 /// host or garradex.example.
 /// </summary>
 public static void OpenBrowser(string address){var uri=new Uri(address);if(uri.Scheme!=Uri.UriSchemeHttps||uri.Host!=Origin.Host&&uri.Host!="garradex.example")throw new InvalidDataException("Untrusted browser destination.");Process.Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});}
 /// <summary>
 /// File.Delete ignores a missing file, so signing out twice does not fail on the lease or cached
 /// catalog.
 /// </summary>
 public void SignOut(){device.Credential=null;File.Delete(Paths.Lease);File.Delete(Path.Combine(Paths.Data,"catalog.json"));}
}
public static class ArchiveContents {
 /// <summary>
 /// Directory entries are skipped and backslashes normalized. A segment of "." or "..", or one
 /// containing ':', is refused, and each path must resolve under the install folder and be unique
 /// ignoring case. Every installed file must match its entry in length and SHA-256, and afterwards
 /// any file besides release.jwt and release.zip that the archive does not list is rejected.
 /// </summary>
 public static void Verify(string archive,string installed){Package.CheckTree(installed);using var zip=ZipFile.OpenRead(archive);var allowed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var entry in zip.Entries){if(entry.FullName.EndsWith('/'))continue;var name=entry.FullName.Replace('\\','/');if(name.Split('/').Any(p=>p==".."||p=="."||p.Contains(':')))throw new InvalidDataException("Unsafe archive member.");var target=Path.GetFullPath(Path.Combine(installed,name.Replace('/',Path.DirectorySeparatorChar)));if(!target.StartsWith(Path.GetFullPath(installed)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!allowed.Add(target))throw new InvalidDataException("Invalid archive member.");using var source=entry.Open();using var installedFile=File.OpenRead(target);if(installedFile.Length!=entry.Length||!CryptographicOperations.FixedTimeEquals(SHA256.HashData(source),SHA256.HashData(installedFile)))throw new InvalidDataException("Installed HUB files differ from the verified archive.");}foreach(var file in Directory.EnumerateFiles(installed,"*",SearchOption.AllDirectories))if(!allowed.Contains(file)&&file!=Path.Combine(installed,"release.jwt")&&file!=Path.Combine(installed,"release.zip"))throw new InvalidDataException("Unexpected executable package file.");}
}
public sealed class HubUpdater {
 readonly Trust trust=new("BPH4Zh/nknNoK76MZW4EsxpUFYW7TdXWAMXhplkUWmKzlTnRx95aDkwdQlLyeWjC2WAyeGvfEndznG5JvZZXu2E=");
 public const string HubExe="GARRADEX HUB.exe";public const string AgentExe="GARRADEX Agent.exe";
 public static string ReleaseVersion(JsonElement release)=>JsonFields.S(release,"version");
 /// <summary>
 /// The lock is held through download and move. An existing version folder is re-verified and
 /// reused. Otherwise work happens in a uniquely named sibling .tmp folder, and the app folder is
 /// moved into Versions/&lt;version&gt; only after hashing, extraction and signature checks;
 /// finally removes the work folder on success or failure.
 /// </summary>
 public async Task<string> Prepare(ApiClient api,JsonElement release,CancellationToken ct){using var updateLock=new InstallLock();var jwt=JsonFields.S(release,"manifest");var m=trust.Manifest(jwt,true);if(JsonFields.S(m,"product_id")!="garradex-hub"||JsonFields.S(m,"bundle_id")!="com.garradex.hub")throw new InvalidDataException("Invalid HUB identity.");var target=Path.Combine(Paths.App,"Versions",JsonFields.S(m,"version"));if(Directory.Exists(target)){Package.CheckHash(Path.Combine(target,"release.zip"),m);ArchiveContents.Verify(Path.Combine(target,"release.zip"),target);VerifyDirectory(target,m);return target;}Directory.CreateDirectory(Path.GetDirectoryName(target)!);var work=target+"."+Guid.NewGuid().ToString("N")+".tmp";Directory.CreateDirectory(work);try{var archive=Path.Combine(work,"package.zip");await api.Download(m,archive,true,ct);Package.CheckHash(archive,m);var extracted=Path.Combine(work,"app");Package.Extract(archive,extracted);VerifyDirectory(extracted,m);Paths.Atomic(Path.Combine(extracted,"release.jwt"),Encoding.UTF8.GetBytes(jwt));File.Move(archive,Path.Combine(extracted,"release.zip"));Directory.Move(extracted,target);return target;}finally{if(Directory.Exists(work))Directory.Delete(work,true);}}
 /// <summary>
 /// hub-package.json must report the manifest's version and schema 1; both executables and the
 /// three libraries are checked against the certificate hash from the manifest's "windows" object,
 /// with executables passing true.
 /// </summary>
 static void VerifyDirectory(string target,JsonElement m){
  Package.CheckTree(target);
  using var manifest=JsonDocument.Parse(File.ReadAllText(Path.Combine(target,"hub-package.json")));
  if(JsonFields.S(manifest.RootElement,"version")!=JsonFields.S(m,"version")||JsonFields.N(manifest.RootElement,"schema")!=1)throw new InvalidDataException("HUB version mismatch.");
  var certificate=JsonFields.S(m.GetProperty("windows"),"publisher_certificate_sha256");
  foreach(var executable in new[]{HubExe,AgentExe})Package.VerifySignature(Path.Combine(target,executable),certificate,true);
  foreach(var library in new[]{"GARRADEX HUB.dll","GARRADEX Agent.dll","Garradex.Core.dll"})Package.VerifySignature(Path.Combine(target,library),certificate,false);
 }
 /// <summary>
 /// The target's own release.jwt decides the expected path, so a folder whose name differs from its
 /// manifest version is refused. If active 2.1.0 meets target 2.0.5 the call throws, while equal
 /// versions pass. active.jwt is written last, so an earlier failure leaves the old pointer.
 /// </summary>
 public string Activate(string target){using var _=new InstallLock();var currentJwt=File.ReadAllText(Path.Combine(target,"release.jwt"));var m=trust.Manifest(currentJwt,true);var expectedPath=Path.Combine(Paths.App,"Versions",JsonFields.S(m,"version"));if(Path.GetFullPath(target)!=expectedPath)throw new InvalidDataException("Invalid HUB installation path.");Package.CheckHash(Path.Combine(target,"release.zip"),m);ArchiveContents.Verify(Path.Combine(target,"release.zip"),target);VerifyDirectory(target,m);var activePath=Path.Combine(Paths.App,"active.jwt");if(File.Exists(activePath)){if(Version.Parse(JsonFields.S(trust.Manifest(File.ReadAllText(activePath),true),"version"))>Version.Parse(JsonFields.S(m,"version")))throw new InvalidDataException("Refusing a HUB downgrade.");Paths.Atomic(Path.Combine(Paths.App,"previous.jwt"),File.ReadAllBytes(activePath));}ServiceRegistration.Register(target);File.Delete(Path.Combine(Paths.App,"pause-hub-update"));Paths.Atomic(activePath,Encoding.UTF8.GetBytes(currentJwt));return Path.Combine(target,HubExe);}
 /// <summary>
 /// Returns null when nothing has been activated; otherwise throws rather than return a folder that
 /// fails verification.
 /// </summary>
 public string? ActiveDirectory(){var active=Path.Combine(Paths.App,"active.jwt");if(!File.Exists(active))return null;var m=trust.Manifest(File.ReadAllText(active),true);var directory=Path.Combine(Paths.App,"Versions",JsonFields.S(m,"version"));Package.CheckHash(Path.Combine(directory,"release.zip"),m);ArchiveContents.Verify(Path.Combine(directory,"release.zip"),directory);VerifyDirectory(directory,m);return directory;}
 /// <summary>
 /// Requires previous.jwt and active.jwt. No downgrade check applies; the replaced manifest goes to
 /// rolled-back-from.jwt and pause-hub-update records the restored version, which Activate later
 /// deletes.
 /// </summary>
 public string Rollback(){using var _=new InstallLock();var jwt=File.ReadAllText(Path.Combine(Paths.App,"previous.jwt"));var m=trust.Manifest(jwt,true);var directory=Path.Combine(Paths.App,"Versions",JsonFields.S(m,"version"));Package.CheckHash(Path.Combine(directory,"release.zip"),m);ArchiveContents.Verify(Path.Combine(directory,"release.zip"),directory);VerifyDirectory(directory,m);ServiceRegistration.Register(directory);var active=Path.Combine(Paths.App,"active.jwt");Paths.Atomic(Path.Combine(Paths.App,"rolled-back-from.jwt"),File.ReadAllBytes(active));Paths.Atomic(active,Encoding.UTF8.GetBytes(jwt));Paths.Atomic(Path.Combine(Paths.App,"pause-hub-update"),Encoding.UTF8.GetBytes(JsonFields.S(m,"version")));return Path.Combine(directory,HubExe);}
 /// <summary>
 /// ArgumentList passes each argument as one item without manual quoting, and the working directory
 /// is the executable's own folder.
 /// </summary>
 public static void Start(string executable,params string[] arguments){var info=new ProcessStartInfo(executable){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(executable)!};foreach(var argument in arguments)info.ArgumentList.Add(argument);if(Process.Start(info)==null)throw new IOException("Could not start GARRADEX HUB.");}
}
