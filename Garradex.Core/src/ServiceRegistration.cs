/*
 * Starts the agent at each sign-in of this user through the Run key, and starts it now unless its
 * heartbeat shows it running.
 */
using Microsoft.Win32;
namespace Garradex;
public static class ServiceRegistration {
 /// <summary>
 /// The quotes keep a path with spaces as one command.
 /// </summary>
 public static void Register(string directory){using var run=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");run.SetValue("GARRADEX Agent","\""+Path.Combine(directory,HubUpdater.AgentExe)+"\"");}
 public static void Start(string directory){if(!LicenseWorkerHealth.Responding(Paths.Data,DateTimeOffset.UtcNow))HubUpdater.Start(Path.Combine(directory,HubUpdater.AgentExe));}
}
