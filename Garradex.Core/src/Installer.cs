/*
 * Installs plugin releases in two steps. Prepare downloads, hash-checks and unpacks a signed
 * release into Prepared/<product id>. CompletePrepared later moves each prepared folder's VST3 and
 * CLAP files into the shared plugin folders and records the version in installed.json. Both steps
 * hold the install lock, so they don't overlap.
 */
using System.Text;
using System.Text.Json;
namespace Garradex;
public sealed record InstalledProduct(string Version);
public sealed class Installer {
 readonly Trust trust;
 /// <summary>
 /// Without a verifier, manifests must be signed by this built-in public key.
 /// </summary>
 public Installer(DeviceStore store,Trust? verifier=null)=>trust=verifier??new("BPH4Zh/nknNoK76MZW4EsxpUFYW7TdXWAMXhplkUWmKzlTnRx95aDkwdQlLyeWjC2WAyeGvfEndznG5JvZZXu2E=");
 static string Prepared=>Path.Combine(Paths.Data,"Prepared");
 static string Installed=>Path.Combine(Paths.Data,"installed.json");
 /// <summary>
 /// The work folder sits under Data like Prepared, so the final move stays on one volume.
 /// release.jwt is saved with the files so CompletePrepared can verify it again. An earlier
 /// prepared folder for the same product is replaced. The finally leaves no .tmp folder when any
 /// step throws.
 /// </summary>
 public async Task Prepare(ApiClient api,JsonElement release,CancellationToken ct){using var _=new InstallLock();var jwt=JsonFields.S(release,"manifest");var m=trust.Manifest(jwt,false);var target=Path.Combine(Prepared,JsonFields.S(m,"product_id"));var work=Path.Combine(Paths.Data,Guid.NewGuid().ToString("N")+".tmp");Directory.CreateDirectory(work);try{var archive=Path.Combine(work,"package.zip");await api.Download(m,archive,false,ct);Package.CheckHash(archive,m);var extracted=Path.Combine(work,"release");Package.Extract(archive,extracted);Paths.Atomic(Path.Combine(extracted,"release.jwt"),Encoding.UTF8.GetBytes(jwt));if(Directory.Exists(target))Directory.Delete(target,true);Directory.CreateDirectory(Prepared);Directory.Move(extracted,target);}finally{if(Directory.Exists(work))Directory.Delete(work,true);}}
 public string[] CompletePrepared(){
  using var _=new InstallLock();if(!Directory.Exists(Prepared))return [];var lines=new List<string>();
  foreach(var folder in Directory.GetDirectories(Prepared)){
   var m=trust.Manifest(File.ReadAllText(Path.Combine(folder,"release.jwt")),false);var product=JsonFields.S(m,"product_id");var version=JsonFields.S(m,"version");
   // Keeps the path below VST3 or CLAP and overwrites:
   // VST3/Venom.vst3/Contents/x86_64-win/Venom.vst3 lands at
   // Paths.Vst3/Venom.vst3/Contents/x86_64-win/Venom.vst3.
   foreach(var(source,target)in new[]{(Path.Combine(folder,"VST3"),Paths.Vst3),(Path.Combine(folder,"CLAP"),Paths.Clap)})if(Directory.Exists(source))foreach(var file in Directory.GetFiles(source,"*",SearchOption.AllDirectories)){var destination=Path.Combine(target,Path.GetRelativePath(source,file));Directory.CreateDirectory(Path.GetDirectoryName(destination)!);File.Move(file,destination,true);}
   // The file is read again on each pass, so products finished earlier stay recorded if a later
   // folder throws.
   var installed=InstalledProducts();installed[product]=new(version);Paths.Atomic(Installed,JsonSerializer.SerializeToUtf8Bytes(installed));
   Directory.Delete(folder,true);lines.Add($"{product} {version} is installed.");
  }
  return [..lines];
 }
 /// <summary>
 /// A missing file gives an empty dictionary.
 /// </summary>
 public static Dictionary<string,InstalledProduct> InstalledProducts()=>File.Exists(Installed)?JsonSerializer.Deserialize<Dictionary<string,InstalledProduct>>(File.ReadAllBytes(Installed))!:[];
}
