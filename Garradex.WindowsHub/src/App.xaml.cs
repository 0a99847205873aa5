/*
 * Gates startup on Windows 11, runs folder setup and exits when asked, relaunches from the active
 * directory when this copy runs elsewhere, and otherwise opens the main window.
 */
using System;
using System.IO;
using System.Windows;

namespace Garradex.WindowsHub;

public partial class App:Application {
 protected override void OnStartup(StartupEventArgs e){
  base.OnStartup(e);
  if(!OperatingSystem.IsWindowsVersionAtLeast(10,0,22000,0)){MessageBox.Show("GARRADEX HUB requires Windows 11 x64.");Shutdown(2);return;}
  // Setup mode needs exactly two arguments: the flag, then the target folder.
  var setup=e.Args.Length==2&&e.Args[0]=="--setup-directories";
  try{
   if(setup){FolderSetup.Create(e.Args[1]);Shutdown();return;}
   var active=new HubUpdater().ActiveDirectory();
   // Trims the trailing separator BaseDirectory carries so the plain string comparison can match.
   var current=Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
   if(active!=null&&current!=active){HubUpdater.Start(Path.Combine(active,HubUpdater.HubExe));Shutdown();return;}
  }catch(Exception ex){MessageBox.Show(ex.Message,"GARRADEX HUB");if(setup){Shutdown(1);return;}}
  // Also reached after a caught startup error outside folder setup, so the window still opens.
  new MainWindow().Show();
 }
}
