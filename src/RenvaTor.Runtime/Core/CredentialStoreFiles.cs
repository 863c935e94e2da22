/*
 * Keeps one credential record file, credentials.v1, in a directory that is claimed through a
 * writer.lock file. It refuses to act if the directory, the lock or the record has been swapped
 * out underneath it. The constructor pins a handle to the directory and records the identities of
 * the directory and the lock. Load and Commit remember the identity and SHA-256 of the record they
 * last saw, and RequireCurrent compares the file on disk with that pair. Commit writes a uniquely
 * named pending file and renames it over the record.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core;

internal sealed class CredentialStoreFiles:IDisposable
{
private readonly string directory;
private readonly SafeFileHandle parent;
private readonly FileStream ownership;
private readonly PackageFileObjectIdentity parentIdentity;
private readonly PackageFileObjectIdentity lockIdentity;
/// <summary>
/// Null until Load finds a record or Commit replaces it; while it is null, RequireCurrent requires
/// credentials.v1 to be absent.
/// </summary>
private PackageFileObjectIdentity? recordIdentity;
private byte[]? recordHash;
[DllImport("libc", SetLastError = true)]
private static extern int renameat(SafeFileHandle sourceDirectory,[MarshalAs(UnmanagedType.LPUTF8Str)] string source,SafeFileHandle destinationDirectory,[MarshalAs(UnmanagedType.LPUTF8Str)]string destination);
[DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true,EntryPoint="CreateFileW")]
private static extern SafeFileHandle OpenIdentity(string path,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);
internal string KeyScope{get;}
internal CredentialStoreFiles(string directory,string scope){
// Normalized to an absolute path with no trailing separator, so every Path.Combine below builds
// the same paths.
this.directory=Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
WorkingStoreFiles.CreateDirectory(this.directory);
// This handle stays open for the object's lifetime: renameat and OpenReadFile resolve leaf names
// against it, and Dispose releases it.
parent=CapturedJournalNative.OpenDirectory(this.directory);
try{
parentIdentity=CapturedJournalNative.Identity(parent,true);
// A non-file entry named writer.lock stops construction before anything is opened or created at
// that name.
RequireFileOrAbsence("writer.lock");
ownership=WorkingStoreFiles.OpenPrivate(Path.Combine(this.directory,"writer.lock"),FileMode.OpenOrCreate);
try{WorkingStoreFiles.RequireOpenFile(ownership);lockIdentity=CapturedJournalNative.Identity(ownership.SafeFileHandle,false);RequireNamespace();
// Binds the scope to the directory's volume and file id rather than its path. For example, scope
// "desktop" on volume 0x2A with file id 0x1F0 hashes "desktop\n000000000000002A:00000000000001F0".
var canonical=Encoding.UTF8.GetBytes(FormattableString.Invariant($"{scope}\n{parentIdentity.Volume:X16}:{parentIdentity.FileId:X16}"));
try{KeyScope="RenvaTorDesktop.credentials.v1."+Convert.ToHexString(SHA256.HashData(canonical));}
finally{CryptographicOperations.ZeroMemory(canonical);}
}catch{ownership.Dispose();throw;}}catch{parent.Dispose();throw;}
}
internal byte[]? Load(){
RequireNamespace();
if(!RequireFileOrAbsence("credentials.v1"))return null;
using var stream=CapturedJournalNative.OpenReadFile(parent,directory,"credentials.v1");
WorkingStoreFiles.RequireOpenFile(stream);
// Rejects a record that has extra hard links, is 36 bytes or shorter, or is longer than 65536
// bytes; the upper bound also keeps the int cast in range.
if(CapturedJournalNative.Links(stream.SafeFileHandle)!=1||stream.Length<=36||stream.Length>65536)throw new IOException("credential_record_invalid");
var bytes=new byte[(int)stream.Length];
// Any byte after the expected length means the file grew during the read.
try{stream.ReadExactly(bytes);if(stream.ReadByte()!=-1)throw new IOException("credential_record_changed");
// The identity and hash come from the handle the bytes were read through. RequireCurrent then
// reopens the record by name to confirm that the name still leads to them.
recordIdentity=CapturedJournalNative.Identity(stream.SafeFileHandle,false);
recordHash=SHA256.HashData(bytes);RequireCurrent();return bytes;}
catch{CryptographicOperations.ZeroMemory(bytes);throw;}
}
/// <summary>
/// After a successful rename the pending name no longer exists, so the finally block does nothing.
/// Otherwise it deletes the pending file only if it is still the object this call created. Any IO
/// or access error during that cleanup is thrown as credential_cleanup_failed, which replaces any
/// exception already in flight.
/// </summary>
internal void Commit(byte[] bytes,Action<CredentialStoreCheckpoint>? checkpoint){
// A fresh GUID name makes FileMode.CreateNew create a new file instead of reusing an existing one.
var leaf="credential-pending-"+Guid.NewGuid().ToString("N");
var pending=Path.Combine(directory,leaf);
PackageFileObjectIdentity? owner=null;
try{RequireCurrent();checkpoint?.Invoke(CredentialStoreCheckpoint.BeforeWrite);
// The split point is bytes.Length/2, so 101 bytes are written as 50 and then 51. DuringWrite
// therefore sees a partial temporary file while credentials.v1 is still untouched.
using(var stream=WorkingStoreFiles.OpenPrivate(pending,FileMode.CreateNew)){owner=CapturedJournalNative.Identity(stream.SafeFileHandle,false);var first=bytes.Length/2;
stream.Write(bytes.AsSpan(0,first));checkpoint?.Invoke(CredentialStoreCheckpoint.DuringWrite);stream.Write(bytes.AsSpan(first));stream.Flush(flushToDisk:true);}
checkpoint?.Invoke(CredentialStoreCheckpoint.AfterFlush);checkpoint?.Invoke(CredentialStoreCheckpoint.BeforeReplace);
RequireCurrent();
// Reopens the temporary file by name just before the swap to confirm it is still the created
// object and has a single link.
using(var candidate=CapturedJournalNative.OpenReadFile(parent,directory,leaf)){WorkingStoreFiles.RequireOpenFile(candidate);var id=CapturedJournalNative.Identity(candidate.SafeFileHandle,false);if(id!=owner||CapturedJournalNative.Links(candidate.SafeFileHandle)!=1)throw new IOException("credential_temporary_changed");}
// On POSIX systems, renameat moves the file within the pinned directory and atomically replaces
// any existing record.
if(OperatingSystem.IsWindows())WindowsAtomicFileReplacement.Replace(pending,Path.Combine(directory,"credentials.v1"));else if(renameat(parent,leaf,parent,"credentials.v1")!=0)throw new IOException("credential_replace_failed");
checkpoint?.Invoke(CredentialStoreCheckpoint.AfterReplace);
// Flushing the directory makes the rename itself durable.
if(!OperatingSystem.IsWindows())CapturedJournalNative.Flush(parent);
checkpoint?.Invoke(CredentialStoreCheckpoint.AfterDirectoryFlush);
// The remembered identity and hash change only after the swap, so an earlier failure leaves
// RequireCurrent still expecting the old record.
recordIdentity=owner;recordHash=SHA256.HashData(bytes);RequireCurrent();
}finally{if(owner is not null){try{RequireNamespace();if(RequireFileOrAbsence(leaf)){using var candidate=CapturedJournalNative.OpenReadFile(parent,directory,leaf);var id=CapturedJournalNative.Identity(candidate.SafeFileHandle,false);if(id==owner)File.Delete(pending);else throw new IOException("credential_temporary_changed");}}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){throw new IOException("credential_cleanup_failed");}}}
}
internal void RequireCurrent(){
RequireNamespace();
var root=RequireFileOrAbsence("credentials.v1");
if(!recordIdentity.HasValue){if(root)throw new IOException("credential_record_changed");return;}
if(!root)throw new IOException("credential_record_changed");
using var stream=CapturedJournalNative.OpenReadFile(parent,directory,"credentials.v1");
WorkingStoreFiles.RequireOpenFile(stream);
var id=CapturedJournalNative.Identity(stream.SafeFileHandle,false);
// A file edited in place keeps its identity but fails the hash comparison below.
if(id!=recordIdentity||CapturedJournalNative.Links(stream.SafeFileHandle)!=1||stream.Length>65536)throw new IOException("credential_record_changed");
var bytes=new byte[(int)stream.Length];
try{stream.ReadExactly(bytes);if(stream.ReadByte()!=-1||recordHash is null||!CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes),recordHash))throw new IOException("credential_record_changed");}
finally{CryptographicOperations.ZeroMemory(bytes);}
}
private void RequireNamespace(){
WorkingStoreFiles.RequireDirectory(directory);
using var current=CapturedJournalNative.OpenDirectory(directory);
// Reopening the directory by path detects whether it has been moved or replaced since
// construction.
if(CapturedJournalNative.Identity(current,true)!=parentIdentity)throw new IOException("credential_directory_changed");
WorkingStoreFiles.RequireOpenFile(ownership);
RequireFileOrAbsence("writer.lock");
if(OperatingSystem.IsWindows()){
// Uses Win32 values: no access rights, sharing for read, write and delete (7), OPEN_EXISTING (3),
// and FILE_FLAG_OPEN_REPARSE_POINT, so a link at writer.lock is checked as itself rather than
// followed.
using var candidate=OpenIdentity(Path.Combine(directory,"writer.lock"),0,7,IntPtr.Zero,3,0x00200000,IntPtr.Zero);
if(candidate.IsInvalid||CapturedJournalNative.Identity(candidate,false)!=lockIdentity||CapturedJournalNative.Links(candidate)!=1)throw new IOException("credential_ownership_changed");
return;
}
using var posix=CapturedJournalNative.OpenReadFile(parent,directory,"writer.lock");
if(CapturedJournalNative.Identity(posix.SafeFileHandle,false)!=lockIdentity||CapturedJournalNative.Links(posix.SafeFileHandle)!=1)throw new IOException("credential_ownership_changed");
}
/// <summary>
/// Returns false only when GetAttributes throws FileNotFoundException and lets any other error
/// propagate; an existing entry must pass WorkingStoreFiles.RequireFile.
/// </summary>
private bool RequireFileOrAbsence(string leaf){
var path=Path.Combine(directory,leaf);
try{
File.GetAttributes(path);
}catch(FileNotFoundException){return false;}
WorkingStoreFiles.RequireFile(path,false);
return true;
}
/// <summary>
/// Disposes the lock stream first, and still releases the directory handle if that disposal throws.
/// </summary>
public void Dispose(){try{ownership.Dispose();}finally{parent.Dispose();}}
}
