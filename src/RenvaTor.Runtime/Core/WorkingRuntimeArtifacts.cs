/*
 * Takes a consistent in-memory snapshot of the runtime artifact files under a working directory
 * and passes them to the layout, panel, hardware and roster readers. The constructor opens and
 * holds handles on current, current/store, current/store/layout and each section directory it
 * enters. It rechecks all of their identities after each file capture, so a directory that is
 * swapped mid-capture aborts the whole snapshot. Each file is read twice through its parent handle
 * and kept only if both reads agree byte for byte. Captured bytes are keyed by store-relative path
 * and zeroed on Dispose, after which the readers no longer see them.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;

namespace RenvaTor.Runtime.Core;

internal sealed class WorkingRuntimeArtifacts : IDisposable
{
    /// <summary>
    /// Every directory handle captured so far, with the path and identity it had when opened; each
    /// stays open until Dispose and is rechecked by VerifyDirectories. A section such as config is
    /// appended once per file read from it, so one path can appear several times.
    /// </summary>
    private readonly List<(string Path, SafeFileHandle Handle, PackageFileObjectIdentity Identity)> directories = [];
    /// <summary>
    /// Captured contents keyed by store-relative path such as "layout/layout.json"; the possible
    /// keys are exactly the paths IsArtifactPath accepts, compared case-sensitively.
    /// </summary>
    private readonly Dictionary<string, byte[]> files = new(StringComparer.Ordinal);
    /// <summary>
    /// Builds a new dictionary on every access, with lowercase hex SHA-256 per captured file, the
    /// same form compared against expectedArtifacts values below.
    /// </summary>
    internal IReadOnlyDictionary<string, string> Digests => new ReadOnlyDictionary<string, string>(files.ToDictionary(
        static pair => pair.Key,
        static pair => Convert.ToHexStringLower(SHA256.HashData(pair.Value))));
    internal WorkingRuntimeArtifacts(
        string current,
        IReadOnlyDictionary<string, string> expectedArtifacts,
        bool requireExpectedDigests,
        ReadOnlyMemory<byte>? hardwareOverride = null)
    {
        // Any failure, whether casing, presence, identity or digest, disposes what was captured so
        // far, zeroing bytes and closing handles, before rethrowing.
        try
        {
            string store = Path.Combine(current, "store"), layout = Path.Combine(store, "layout");
            foreach (string directory in new[] { current, store, layout }) { CaptureDirectory(directory); }
            VerifyDirectories();
            // The last captured handle is the layout directory's, so each layout file below is
            // opened relative to it.
            SafeFileHandle storeHandle = directories[^1].Handle;
            foreach (string leaf in new[] {
                "layout.json","hardware-map.json","micro-nodes.json","signal-masts.json","signal-head-bindings.json",
                "interlocking-routes.json","signal-custom-rules.json","turnout-control.json","movable-devices.json","automation-objects.json" })
            {
                // layout.json is always required; any other layout file is required only when
                // expectedArtifacts declares it, and is otherwise skipped if absent.
                CaptureOptional(storeHandle, layout, leaf, "layout/" + leaf, leaf == "layout.json" || expectedArtifacts.ContainsKey("layout/" + leaf));
            }
            // Ordinal names let the casing check below find an entry that matches a section only
            // when case is ignored.
            HashSet<string> children = Directory.EnumerateFileSystemEntries(store).Select(Path.GetFileName).ToHashSet(StringComparer.Ordinal)!;
            (string Section, string File)[] optionalFiles =
            [
                ("signaling", "systems.json"),
                ("config", "panels.json"),
                ("config", "hardware.json"),
                ("config", "fast-clock.json"),
                ("roster", "inventory.json"),
                ("roster", "consists.json"),
                ("roster", "decoders.json"),
            ];
            foreach ((string section, string leaf) in optionalFiles)
            {
                // A declared hardware.json becomes optional when an override is given, because the
                // override replaces it at the end anyway.
                bool required = expectedArtifacts.ContainsKey(section + "/" + leaf) && (leaf != "hardware.json" || hardwareOverride is null);
                // Rejects a section spelled with other casing, e.g. "Config", even when "config"
                // also exists.
                if (children.Any(n => section.Equals(n, StringComparison.OrdinalIgnoreCase) && n != section)) { throw new InvalidDataException("Runtime artifact directory has noncanonical casing."); }
                if (!children.Contains(section))
                {
                    if (required) { throw new InvalidDataException("Declared runtime artifact directory is missing."); }
                    continue;
                }
                string directory = Path.Combine(store, section);
                // Entering a section adds its handle and re-verifies every directory captured so
                // far before the file inside is read.
                CaptureDirectory(directory);
                VerifyDirectories();
                CaptureOptional(directories[^1].Handle, directory, leaf, section + "/" + leaf, required);
            }
            // Any hardware.json read from disk is zeroed and dropped; ToArray copies the override,
            // so Dispose zeroes the copy and not the caller's buffer.
            if (hardwareOverride is ReadOnlyMemory<byte> hardware)
            {
                if (files.Remove("config/hardware.json", out byte[]? oldHardware))
                {
                    CryptographicOperations.ZeroMemory(oldHardware);
                }

                files.Add("config/hardware.json", hardware.ToArray());
            }
            // Here automation-objects.json and fast-clock.json must be present exactly when
            // expectedArtifacts lists them and must hash to the listed digest; a file that appears
            // or vanishes fails like a changed one.
            if (requireExpectedDigests)
            {
                foreach (string artifact in new[] { "layout/automation-objects.json", "config/fast-clock.json" })
                {
                    bool expected = expectedArtifacts.TryGetValue(artifact, out string? expectedDigest);
                    bool present = files.TryGetValue(artifact, out byte[]? actual);
                    if (expected != present) { throw new InvalidDataException("automation_artifact_presence_changed_at_sealed_generation:" + artifact); }
                    if (expected && Convert.ToHexStringLower(SHA256.HashData(actual!)) != expectedDigest)
                    {
                        throw new InvalidDataException("automation_artifact_changed_at_sealed_generation:" + artifact);
                    }
                }
            }
            VerifyDirectories();
        }
        catch
        {
            Dispose();
            throw;
        }
    }
    /// <summary>
    /// True for exactly the seventeen store-relative paths the constructor can capture; matching is
    /// case-sensitive.
    /// </summary>
    internal static bool IsArtifactPath(string path) => path is "layout/layout.json" or "config/panels.json" or "layout/hardware-map.json"
        or "layout/signal-masts.json" or "layout/signal-head-bindings.json" or "layout/micro-nodes.json" or "layout/interlocking-routes.json"
        or "layout/signal-custom-rules.json" or "signaling/systems.json" or "config/fast-clock.json"
        or "layout/turnout-control.json" or "layout/movable-devices.json" or "config/hardware.json"
        or "roster/consists.json" or "roster/decoders.json" or "roster/inventory.json" or "layout/automation-objects.json";
    /// <summary>
    /// Wraps the captured array without copying, so Dispose zeroes what the view shows; null means
    /// the file was not captured.
    /// </summary>
    private ReadOnlyMemory<byte>? Optional(string leaf)
    {
        return files.TryGetValue(leaf, out byte[]? bytes) ? new ReadOnlyMemory<byte>(bytes) : (ReadOnlyMemory<byte>?)null;
    }
    /// <summary>
    /// layout.json is indexed directly because construction fails without it; the other artifacts
    /// go in as nullable views.
    /// </summary>
    internal LayoutRuntimeDefinition Read(Guid layoutId)
    {
        return LayoutRuntimeDefinitionReader.Read(
            layoutId,
            files["layout/layout.json"],
            Optional("layout/hardware-map.json"),
            Optional("layout/micro-nodes.json"),
            Optional("layout/signal-masts.json"),
            Optional("layout/interlocking-routes.json"),
            Optional("signaling/systems.json"),
            Optional("layout/signal-custom-rules.json"),
            Optional("layout/turnout-control.json"),
            Optional("layout/movable-devices.json"),
            Optional("layout/automation-objects.json"),
            Optional("config/fast-clock.json"),
            Optional("layout/signal-head-bindings.json"));
    }
    internal RuntimePanelDocument ReadPanels(Guid layoutId, SqliteConnection database)
    {
        return WorkingPanelDocumentReader.Read(database, layoutId, Optional("config/panels.json"));
    }
    internal HardwareConfigurationSnapshot ReadHardware(Guid layoutId, SqliteConnection database)
    {
        return HardwareConfigurationDatabase.Read(database, layoutId, Optional("config/hardware.json"));
    }
    internal RuntimeRosterDefinition ReadRoster(Guid organizationId, Guid layoutId, SqliteConnection database)
    {
        return HardwareLearnRosterReader.Apply(
            database, organizationId, layoutId,
            RuntimeRosterReader.Read(Optional("roster/inventory.json"), Optional("roster/consists.json"), Optional("roster/decoders.json")));
    }
    /// <summary>
    /// If reading the identity throws, the new handle is closed here, since it is not yet in
    /// directories for Dispose to find.
    /// </summary>
    private void CaptureDirectory(string path)
    {
        WorkingStoreFiles.RequireDirectory(path);
        SafeFileHandle handle = CapturedJournalNative.OpenDirectory(path);
        try { directories.Add((path, handle, CapturedJournalNative.Identity(handle, true))); }
        catch { handle.Dispose(); throw; }
    }
    /// <summary>
    /// Presence is judged from a listing of the directory path, while the read goes through the
    /// parent handle; an absent required file throws and an absent optional one is skipped.
    /// </summary>
    private void CaptureOptional(SafeFileHandle parent, string directory, string leaf, string relative, bool required)
    {
        HashSet<string> children = Directory.EnumerateFileSystemEntries(directory).Select(Path.GetFileName).ToHashSet(StringComparer.Ordinal)!;
        if (children.Any(n => leaf.Equals(n, StringComparison.OrdinalIgnoreCase) && n != leaf)) { throw new InvalidDataException("Runtime artifact has noncanonical casing."); }
        if (!children.Contains(leaf)) { if (required) { throw new InvalidDataException("Declared runtime artifact is missing."); } return; }
        files.Add(relative, Capture(parent, directory, leaf));
    }
    private byte[] Capture(SafeFileHandle parent, string directory, string leaf)
    {
        string artifactPath = Path.Combine(directory, leaf);
        WorkingStoreFiles.RequireFile(artifactPath, false);
        using FileStream first = CapturedJournalNative.OpenReadFile(parent, directory, leaf);
        WorkingStoreFiles.RequireOpenFile(first);
        PackageFileObjectIdentity identity = CapturedJournalNative.Identity(first.SafeFileHandle, false);
        // A link count of one means the content is not also reachable under another name.
        if (CapturedJournalNative.Links(first.SafeFileHandle) != 1) { throw new IOException("Runtime artifact has an alias."); }
        byte[] bytes = ReadBytes(first);
        try
        {
            using FileStream second = CapturedJournalNative.OpenReadFile(parent, directory, leaf);
            WorkingStoreFiles.RequireOpenFile(second);
            // The second open must show the same identity and link count and then yield identical
            // bytes, so a file replaced or rewritten between the two reads is rejected; the
            // duplicate buffer is always zeroed.
            if (CapturedJournalNative.Identity(second.SafeFileHandle, false) != identity || CapturedJournalNative.Links(second.SafeFileHandle) != 1)
            {
                throw new IOException("Runtime artifact changed during capture.");
            }
            byte[] repeat = ReadBytes(second);
            try
            {
                if (!bytes.AsSpan().SequenceEqual(repeat))
                {
                    throw new IOException("Runtime artifact changed during capture.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(repeat);
            }
            VerifyDirectories();
            return bytes;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw;
        }
    }
    /// <summary>
    /// For each held directory, the path must still be a directory, and both a freshly opened
    /// handle and the held one must report the recorded identity.
    /// </summary>
    private void VerifyDirectories()
    {
        foreach ((string path, SafeFileHandle handle, PackageFileObjectIdentity expected) in directories)
        {
            WorkingStoreFiles.RequireDirectory(path);
            using SafeFileHandle fresh = CapturedJournalNative.OpenDirectory(path);
            if (CapturedJournalNative.Identity(fresh, true) != expected
                || CapturedJournalNative.Identity(handle, true) != expected)
            {
                throw new IOException("Runtime artifact directory changed during capture.");
            }
        }
    }
    private static byte[] ReadBytes(FileStream file)
    {
        long length = file.Length;
        // Lengths from 1 to 16777216 are accepted, so empty files are rejected and the checked
        // cast to int cannot overflow.
        if (length <= 0 || length > 16777216 ) { throw new InvalidDataException("Runtime artifact exceeds its size bound."); }
        byte[] bytes = new byte[checked((int)length)];
        try
        {
            file.ReadExactly(bytes);
            // A file that grew or changed length during the read is caught by the length recheck
            // and the extra-byte read.
            if (file.Length != length || file.ReadByte() != -1)
            {
                throw new IOException("Runtime artifact changed while reading.");
            }
            return bytes;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw;
        }
    }
    /// <summary>
    /// A second call finds both collections empty and does nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (byte[] bytes in files.Values)
        {
            CryptographicOperations.ZeroMemory(bytes);
        }

        files.Clear();
        foreach (var (_, handle, _) in directories) { handle.Dispose(); }
        directories.Clear();
    }
}
