/*
 * Makes sure the VST3 and CLAP plugin folders from Paths exist and that a given Windows account
 * can modify them. Request relaunches this executable elevated with --setup-directories and the
 * caller's SID, waits, and then checks both folders. Create takes such a SID, builds each folder
 * and grants the account access with icacls. PeriodicCheck runs Package.CheckTree over whichever
 * of the folders exist.
 */
using System.IO;
using System.Security.Principal;

namespace Garradex.WindowsHub;
internal static class FolderSetup{
 public static async Task Request(){
  // Returns without asking for elevation when both folders already exist.
  if(Directory.Exists(Paths.Vst3)&&Directory.Exists(Paths.Clap))return;
  var sid=WindowsIdentity.GetCurrent().User?.Value;if(sid==null)throw new InvalidOperationException("Windows user identity is unavailable.");
  // The runas verb needs UseShellExecute and brings up the UAC prompt. If the prompt is declined,
  // Process.Start throws.
  var start=new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=true,Verb="runas"};
  start.ArgumentList.Add("--setup-directories");start.ArgumentList.Add(sid);
  using var process=System.Diagnostics.Process.Start(start)??throw new IOException("Could not create plugin folders.");
  await process.WaitForExitAsync();
  // The exit code alone is not enough: both folders must also exist afterwards.
  if(process.ExitCode!=0||!Directory.Exists(Paths.Vst3)||!Directory.Exists(Paths.Clap))throw new IOException("Plugin folder setup did not finish.");
 }
 public static Task PeriodicCheck()=>Task.Run(()=>{foreach(var folder in new[]{Paths.Vst3,Paths.Clap})if(Directory.Exists(folder))Package.CheckTree(folder);});
 public static void Create(string user){
  var sid=new SecurityIdentifier(user);
  // Rejects well-known and group SIDs, so only an account is granted access.
  if(!sid.IsAccountSid())throw new InvalidDataException("Invalid Windows account.");
  foreach(var folder in new[]{Paths.Vst3,Paths.Clap}){
   var parent=Path.GetDirectoryName(folder)!;Directory.CreateDirectory(parent);
   // A parent that is a junction or symlink is refused before the plugin folder is created under
   // it.
   if((File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0)throw new IOException("Plugin parent is a linked folder.");
   Directory.CreateDirectory(folder);Package.CheckTree(folder);
   // /grant:r replaces any explicit grant for the SID with Modify, inherited by subfolders (CI)
   // and files (OI). The * prefix marks the value as a SID rather than an account name.
   var start=new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"icacls.exe")){UseShellExecute=false,CreateNoWindow=true};foreach(var a in new[]{folder,"/grant:r","*"+sid.Value+":(OI)(CI)M"})start.ArgumentList.Add(a);
   using var process=System.Diagnostics.Process.Start(start)!;process.WaitForExit();if(process.ExitCode!=0)throw new IOException("Could not grant plugin folder access.");
  }
 }
}
