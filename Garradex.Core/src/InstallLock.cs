/*
 * Opens install.lock with no sharing, so any other open of it throws until this lock is disposed.
 */
namespace Garradex;
public sealed class InstallLock : IDisposable {
 readonly FileStream file;
 public InstallLock(){Directory.CreateDirectory(Paths.App);file=new(Path.Combine(Paths.App,"install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
 public void Dispose()=>file.Dispose();
}
