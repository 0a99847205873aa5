/*
 * Derives every folder from the local application data and common program files folders. They are
 * worked out anew on each read, so a changed environment applies at once. Also writes files
 * atomically.
 */
namespace Garradex;
public static class Paths {
 public static string App=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GARRADEX HUB");
 public static string Data=>Path.Combine(App,"Data");
 public static string Lease=>Path.Combine(Data,"lease.jwt");
 public static string Vst3=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),"VST3","GARRADEX");
 public static string Clap=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),"CLAP","GARRADEX");
 /// <summary>
 /// Writes a uniquely named temp file beside the target and moves it over the target, so readers
 /// see either the old or the whole new content. The finally removes the temp if the write or the
 /// move throws.
 /// </summary>
 public static void Atomic(string path,byte[] bytes){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllBytes(temp,bytes);File.Move(temp,path,true);}finally{File.Delete(temp);}}
}
