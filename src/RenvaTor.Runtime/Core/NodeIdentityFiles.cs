/*
 * Holds an exclusive lock file in a private directory, creates marker and record files holding the
 * same encoded node id on first use, and rechecks both files on every verification. The
 * constructor captures the identities of the directory and the lock file, and RequireNamespace
 * rechecks both and allows only the three known entries. Read captures each file's identity and
 * bytes as evidence. Verify compares fresh reads against that evidence, so a replaced file, an
 * extra hard link or an edit makes it throw.
 */
namespace RenvaTor.Runtime.Core;

using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

internal sealed class NodeIdentityFiles : IDisposable
{
    private const string LockName = "writer.lock";
    private readonly string directory;
    private readonly SafeFileHandle parent;
    private readonly PackageFileObjectIdentity parentIdentity;
    private readonly FileStream ownership;
    private readonly PackageFileObjectIdentity lockIdentity;
    private readonly bool firstWriter;
    private FileEvidence? marker, record;
    private Guid nodeId;

    internal NodeIdentityFiles(string privateDirectory)
    {
        this.directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(privateDirectory));
        // The handle opened next must refer to the same directory object that CreatePrivate
        // returned, or construction fails.
        PackageFileObjectIdentity authorityIdentity = PrivateDirectoryPublication.CreatePrivate(this.directory);
        this.parent = CapturedJournalNative.OpenDirectory(this.directory);
        try
        {
            this.parentIdentity = CapturedJournalNative.Identity(this.parent, true);
            if (this.parentIdentity != authorityIdentity) throw new IOException("node_identity_directory_changed");
            string path = Path.Combine(this.directory, LockName);
            // Only the process that creates the lock file becomes the first writer; a process that
            // finds the file already present opens it instead.
            if (this.EntryExists(LockName))
            {
                WorkingStoreFiles.RequireFile(path, false);
                this.ownership = OpenExistingOwnership(path);
            }
            else
            {
                try
                {
                    this.ownership = WorkingStoreFiles.OpenPrivate(path, FileMode.CreateNew);
                    this.firstWriter = true;
                }
                catch (IOException) when (this.EntryExists(LockName))
                {
                    WorkingStoreFiles.RequireFile(path, false);
                    this.ownership = OpenExistingOwnership(path);
                }
            }
            try
            {
                WorkingStoreFiles.RequireOpenFile(this.ownership);
                this.lockIdentity = PackageFileObjectIdentity.Read(this.ownership);
                // The first writer flushes the new lock file and its directory entry before any
                // other file is written.
                if (this.firstWriter) { this.ownership.Flush(true); this.FlushDirectory(); }
                this.RequireNamespace();
            }
            catch
            {
                this.ownership.Dispose();
                throw;
            }
        }
        catch { this.parent.Dispose(); throw; }
    }
    internal Guid Initialize(Action<NodeIdentityCheckpoint>? checkpoint)
    {
        this.RequireNamespace();
        bool hasMarker = this.EntryExists(BackendNodeIdentityStore.MarkerFileName);
        bool hasRecord = this.EntryExists(BackendNodeIdentityStore.RecordFileName);
        if (!hasMarker && !hasRecord)
        {
            // A process that did not create the lock file refuses to mint an identity when both
            // files are missing.
            if (!this.firstWriter) throw new InvalidDataException("node_identity_initialization_uncertain");
            byte[] bytes = NodeIdentityRecordCodec.Encode(Guid.NewGuid());
            checkpoint?.Invoke(NodeIdentityCheckpoint.BeforeMarkerWrite);
            // The marker is created and flushed before the record. If the process stops between
            // the two, a marker is left alone; the next open rejects it as uncertain, because the
            // lock file already exists and that process is not a first writer.
            this.Create(BackendNodeIdentityStore.MarkerFileName, bytes, NodeIdentityCheckpoint.DuringMarkerWrite, checkpoint);
            checkpoint?.Invoke(NodeIdentityCheckpoint.AfterMarkerFlush);
            this.Create(BackendNodeIdentityStore.RecordFileName, bytes, NodeIdentityCheckpoint.DuringRecordWrite, checkpoint);
            checkpoint?.Invoke(NodeIdentityCheckpoint.AfterRecordFlush);
        }
        else if (!hasMarker || !hasRecord) throw new InvalidDataException("node_identity_initialization_uncertain");
        this.marker = this.Read(BackendNodeIdentityStore.MarkerFileName);
        this.record = this.Read(BackendNodeIdentityStore.RecordFileName);
        Guid markerNodeId = NodeIdentityRecordCodec.Decode(this.marker.Bytes);
        this.nodeId = NodeIdentityRecordCodec.Decode(this.record.Bytes);
        // Both files were written from the same bytes, so their decoded ids must match.
        if (this.nodeId != markerNodeId) throw new InvalidDataException("node_identity_record_mismatch");
        return this.Verify(checkpoint);
    }
    internal Guid Verify(Action<NodeIdentityCheckpoint>? checkpoint)
    {
        // Evidence is checked after each callback, so a change made during BeforeVerify or
        // AfterVerify is caught.
        checkpoint?.Invoke(NodeIdentityCheckpoint.BeforeVerify);
        this.RequireEvidence();
        checkpoint?.Invoke(NodeIdentityCheckpoint.AfterVerify);
        this.RequireEvidence();
        return this.nodeId;
    }
    private void Create(string leaf, byte[] bytes, NodeIdentityCheckpoint during, Action<NodeIdentityCheckpoint>? checkpoint)
    {
        this.RequireNamespace();
        if (this.EntryExists(leaf)) throw new IOException("node_identity_create_conflict");
        using (FileStream stream = WorkingStoreFiles.OpenPrivate(Path.Combine(this.directory, leaf), FileMode.CreateNew))
        {
            // The checkpoint fires between the two halves; for example, a 62-byte JSON record is
            // written as 31 bytes and then 31 bytes.
            int split = bytes.Length / 2;
            stream.Write(bytes.AsSpan(0, split));
            checkpoint?.Invoke(during);
            stream.Write(bytes.AsSpan(split));
            stream.Flush(true);
            WorkingStoreFiles.RequireOpenFile(stream);
            // A single link and a handle identity equal to the path's identity show that the name
            // still points at the file just written.
            if (CapturedJournalNative.Links(stream.SafeFileHandle) != 1 || PackageFileObjectIdentity.Read(stream) != PackageFileObjectIdentity.ReadPath(Path.Combine(this.directory, leaf))) throw new IOException("node_identity_created_file_changed");
        }
        this.FlushDirectory();
        this.RequireNamespace();
    }
    private void RequireEvidence()
    {
        this.RequireNamespace();
        // Fails until Initialize has read and decoded both files.
        if (this.marker is null || this.record is null || this.nodeId == Guid.Empty) throw new InvalidDataException("node_identity_unavailable");
        this.Compare(BackendNodeIdentityStore.MarkerFileName, this.marker);
        this.Compare(BackendNodeIdentityStore.RecordFileName, this.record);
        this.RequireNamespace();
    }
    private void Compare(string leaf, FileEvidence expected)
    {
        FileEvidence actual = this.Read(leaf);
        // Identity and contents must both match, so a replacement file holding the same bytes
        // still fails.
        if (actual.Identity != expected.Identity || !actual.Bytes.AsSpan().SequenceEqual(expected.Bytes)) throw new IOException("node_identity_evidence_changed");
    }
    private FileEvidence Read(string leaf)
    {
        this.RequireNamespace();
        string path = Path.Combine(this.directory, leaf);
        WorkingStoreFiles.RequireFile(path, false);
        using FileStream stream = CapturedJournalNative.OpenReadFile(this.parent, this.directory, leaf);
        WorkingStoreFiles.RequireOpenFile(stream);
        // Accepts lengths from 1 through 1024 bytes and exactly one link, so a file that also has
        // a second hard link is rejected.
        if (CapturedJournalNative.Links(stream.SafeFileHandle) != 1 || stream.Length is <= 0 or > BackendNodeIdentityStore.MaximumRecordBytes) throw new InvalidDataException("node_identity_record_invalid");
        // The identity is taken from the open handle before reading, and afterwards it is compared
        // with the identity read through the path.
        PackageFileObjectIdentity identity = PackageFileObjectIdentity.Read(stream);
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        // A byte beyond the captured length means the file grew during the read.
        if (stream.ReadByte() != -1 || PackageFileObjectIdentity.ReadPath(path) != identity) throw new IOException("node_identity_evidence_changed");
        this.RequireNamespace();
        return new(identity, bytes);
    }
    private void RequireNamespace()
    {
        WorkingStoreFiles.RequireDirectory(this.directory);
        using (SafeFileHandle current = CapturedJournalNative.OpenDirectory(this.directory))
        {
            // The directory must still be the object opened by the constructor, not another one
            // placed under the same path.
            if (CapturedJournalNative.Identity(current, true) != this.parentIdentity) throw new IOException("node_identity_directory_changed");
            WorkingStoreFiles.RequireOpenFile(this.ownership);
            WorkingStoreFiles.RequireFile(Path.Combine(this.directory, LockName), false);
            // The lock file must keep a single link and the identity captured at construction.
            if (CapturedJournalNative.Links(this.ownership.SafeFileHandle) != 1 || PackageFileObjectIdentity.ReadPath(Path.Combine(this.directory, LockName)) != this.lockIdentity) throw new IOException("node_identity_lock_changed");
            int entries = 0;
            foreach (string path in Directory.EnumerateFileSystemEntries(this.directory))
            {
                // Counts every entry, subdirectories included, so a fourth entry or any entry with
                // another name throws.
                if (++entries > 3 || Path.GetFileName(path) is not (LockName or BackendNodeIdentityStore.MarkerFileName or BackendNodeIdentityStore.RecordFileName)) throw new InvalidDataException("node_identity_unexplained_entry");
            }
        }
    }
    private bool EntryExists(string leaf)
    {
        // Only FileNotFoundException counts as absent; other errors, such as a missing directory,
        // propagate to the caller.
        try { File.GetAttributes(Path.Combine(this.directory, leaf)); return true; }
        catch (FileNotFoundException) { return false; }
    }
    private static FileStream OpenExistingOwnership(string path)
    {
        // FileShare.None makes this an exclusive open, so it fails while another handle holds the
        // lock file.
        var stream = new FileStream(path, new FileStreamOptions { Mode = FileMode.Open, Access = FileAccess.ReadWrite, Share = FileShare.None });
        try { WorkingStoreFiles.RequireOpenFile(stream); WorkingStoreFiles.RequireFile(path, false); return stream; }
        catch { stream.Dispose(); throw; }
    }
    private void FlushDirectory()
    {
        if (!OperatingSystem.IsWindows()) CapturedJournalNative.Flush(this.parent);
    }
    public void Dispose()
    {
        try { this.ownership.Dispose(); }
        finally
        {
            // Runs in finally, so the directory handle is released and the cached bytes are zeroed
            // even when closing the lock file throws.
            this.parent.Dispose();
            if (this.marker is not null) CryptographicOperations.ZeroMemory(this.marker.Bytes);
            if (this.record is not null) CryptographicOperations.ZeroMemory(this.record.Bytes);
        }
    }
    private sealed record FileEvidence(PackageFileObjectIdentity Identity, byte[] Bytes);
}
