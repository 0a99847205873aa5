/*
 * Checks release packages. The archive's SHA-256 must match the signed manifest, the unpacked tree
 * must hold no links, and each Windows image needs a valid Authenticode signature from one pinned
 * publisher certificate.
 */
using System.IO.Compression;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
namespace Garradex;
public static class Package {
 /// <summary>
 /// The folder itself is checked as well as every entry below it.
 /// </summary>
 public static void CheckTree(string folder){if(File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint)||new DirectoryInfo(folder).EnumerateFileSystemInfos("*",SearchOption.AllDirectories).Any(e=>e.Attributes.HasFlag(FileAttributes.ReparsePoint)))throw new IOException("Linked files or folders are not allowed in "+folder+".");}
 /// <summary>
 /// Case is ignored because ToHexString gives upper-case while the manifest may hold lower-case
 /// hex.
 /// </summary>
 public static void CheckHash(string file,JsonElement manifest){using var stream=File.OpenRead(file);if(!Convert.ToHexString(SHA256.HashData(stream)).Equals(JsonFields.S(manifest,"sha256"),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Package hash differs from the signed manifest.");}
 /// <summary>
 /// Extraction doesn't overwrite, so an entry that clashes with an existing file throws.
 /// </summary>
 public static void Extract(string archive,string folder)=>ZipFile.ExtractToDirectory(archive,folder);
 public static void VerifySignature(string file,string publisherCertificateSha256,bool executable){
  // The image must be an EXE when executable is true and a DLL otherwise, and this is checked
  // before the signature.
  using(var image=new PEReader(File.OpenRead(file)))if(executable?!image.PEHeaders.IsExe:!image.PEHeaders.IsDll)throw new InvalidDataException("Unexpected image type: "+Path.GetFileName(file));
  // WinVerifyTrust takes the file description by pointer, so it is copied into unmanaged memory,
  // which the finally frees.
  var subject=new TrustFile{Size=Marshal.SizeOf<TrustFile>(),Path=file};var pointer=Marshal.AllocHGlobal(subject.Size);
  // Any non-zero result counts as failure.
  try{Marshal.StructureToPtr(subject,pointer,false);var data=new TrustData{Size=Marshal.SizeOf<TrustData>(),Ui=2,Choice=1,File=pointer};var action=new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");if(WinVerifyTrust(-1,ref action,ref data)!=0)throw new InvalidDataException("Invalid Authenticode signature: "+Path.GetFileName(file));}
  finally{Marshal.DestroyStructure<TrustFile>(pointer);Marshal.FreeHGlobal(pointer);}
#pragma warning disable SYSLIB0057
  // Only after the signature checks out is the signer's certificate compared with the pinned
  // SHA-256 hash.
  using var signer=X509Certificate.CreateFromSignedFile(file);
#pragma warning restore SYSLIB0057
  if(!signer.GetCertHashString(HashAlgorithmName.SHA256).Equals(publisherCertificateSha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Unexpected publisher certificate: "+Path.GetFileName(file));
 }
 [DllImport("wintrust.dll")]static extern int WinVerifyTrust(nint window,ref Guid action,ref TrustData data);
 /// <summary>
 /// Field order and types follow the native layouts, and Size comes from Marshal.SizeOf so the
 /// callee reads the right length.
 /// </summary>
 struct TrustFile{public int Size;[MarshalAs(UnmanagedType.LPWStr)]public string Path;public nint Handle,KnownSubject;}
 struct TrustData{public int Size;public nint Policy,Sip;public int Ui,Revocation,Choice;public nint File;public int Action;public nint State,Url;public int Flags,Context;public nint Settings;}
}
