/*
 * Builds a ZIP archive of a working store while holding the database's exclusive lock, and returns
 * it with the ledger sequence of the database snapshot. The database writes its own copy of
 * state.db into an empty snapshot directory outside the store. The remaining store files are then
 * copied next to it, with the live database, lock and journal files skipped. An optional hardware
 * override replaces or adds config/hardware.json. Every staged file is zipped in memory,
 * uncompressed and in ordinal path order, under entry-count and byte bounds.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core;

/// <summary>Create self-consistent local evidence without aliasing live store bytes.</summary>
internal static class WorkingPackageSnapshot
{
	internal static (long LedgerSequence, byte[] Archive) Capture(
		WorkingStoreDatabase database, string storePath, string snapshotDirectory, byte[]? hardwareOverride = null)
	{
		// CaptureCore runs inside ExecuteExclusive, so the returned sequence and the copied
		// artifacts come from the same locked moment.
		return database.ExecuteExclusive(
			() => CaptureCore(database, storePath, snapshotDirectory, hardwareOverride));
	}

	private static (long LedgerSequence, byte[] Archive) CaptureCore(
		WorkingStoreDatabase database, string storePath, string snapshotDirectory, byte[]? hardwareOverride)
	{
		WorkingStoreFiles.RequireDirectory(storePath);
		WorkingStoreFiles.RequireDirectory(snapshotDirectory);
		// The relative path from store to snapshot shows where the snapshot sits. For example,
		// store /s and snapshot /s/x give "x", which is rejected, while /t gives "../t", which is
		// accepted. A rooted result means the two paths share no root, which is allowed.
		string relationship = Path.GetRelativePath(Path.GetFullPath(storePath), Path.GetFullPath(snapshotDirectory));
		if (relationship == "." || !Path.IsPathRooted(relationship) && relationship != ".."
			&& !relationship.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
		{
			throw new IOException("Snapshot directory cannot be within the live store.");
		}
		if (Directory.EnumerateFileSystemEntries(snapshotDirectory).Any())
		{
			throw new IOException("Snapshot directory must be empty.");
		}
		// The state.db entry is this snapshot's copy, taken at the returned sequence, and never
		// the live file.
		long sequence = database.Snapshot(snapshotDirectory);
		var files = new List<(string Relative, string Path)>
		{
			("state.db", Path.Combine(snapshotDirectory, "state.db"))
		};
		long total = new FileInfo(files[0].Path).Length;
		void WriteHardware(string target)
		{
			// The override is capped at 16 MiB and also counts toward the archive's total and
			// entry limits.
			if (hardwareOverride is null || hardwareOverride.Length > 16 * 1024 * 1024
				|| total + hardwareOverride.Length > PackageArchiveLimits.Default.TotalBytes
				|| files.Count >= PackageArchiveLimits.Default.Entries)
			{
				throw new InvalidDataException("Snapshot hardware exceeds package bounds.");
			}
			using FileStream output = WorkingStoreFiles.OpenPrivate(target, FileMode.CreateNew);
			output.Write(hardwareOverride);
			output.Flush(flushToDisk: true);
			files.Add(("config/hardware.json", target));
			total += hardwareOverride.Length;
		}
		void CopyArtifacts(string directory, string relative)
		{
			WorkingStoreFiles.RequireDirectory(directory);
			foreach (string entry in Directory.EnumerateFileSystemEntries(directory).Order(StringComparer.Ordinal))
			{
				string name = Path.GetFileName(entry);
				// Entry names use '/' whatever the platform, and they are converted to the local
				// separator only for the staging path.
				string nested = relative.Length == 0 ? name : relative + "/" + name;
				// Only top-level names are skipped, case-insensitively, so a nested file called
				// state.db is still copied.
				if (relative.Length == 0 && new[]
					{ "state.db", "state.writer.lock", "state.db-journal", "state.db-wal", "state.db-shm" }
					.Contains(name, StringComparer.OrdinalIgnoreCase)) { continue; }
				// Reparse points such as symlinks or junctions are rejected rather than followed.
				if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Snapshot artifact cannot be an alias."); }
				string target = Path.Combine(snapshotDirectory, nested.Replace('/', Path.DirectorySeparatorChar));
				if (Directory.Exists(entry))
				{
					WorkingStoreFiles.CreateDirectory(target);
					CopyArtifacts(entry, nested);
					continue;
				}
				WorkingStoreFiles.RequireFile(entry, false);
				if (nested == "config/hardware.json" && hardwareOverride is not null)
				{
					WriteHardware(target);
					continue;
				}
				if (files.Count >= PackageArchiveLimits.Default.Entries)
				{
					throw new InvalidDataException("Snapshot has too many entries.");
				}
				long bytes = new FileInfo(entry).Length;
				if (bytes > PackageArchiveLimits.Default.EntryBytes || total + bytes > PackageArchiveLimits.Default.TotalBytes)
				{
					throw new InvalidDataException("Snapshot artifacts exceed package bounds.");
				}
				using FileStream source = new(entry, FileMode.Open, FileAccess.Read, FileShare.Read);
				using FileStream output = WorkingStoreFiles.OpenPrivate(target, FileMode.CreateNew);
				byte[] buffer = new byte[64 * 1024];
				// The file's length is taken before copying and compared to the bytes read. For
				// example, with 100 bytes expected, a read that reaches 120 fails during the copy,
				// and a read that stops at 90 fails afterwards.
				long observed = 0;
				try
				{
					int read;
					while ((read = source.Read(buffer)) != 0)
					{
						observed += read;
						if (observed > bytes) { throw new IOException("Snapshot artifact changed during capture."); }
						output.Write(buffer, 0, read);
					}
					if (observed != bytes) { throw new IOException("Snapshot artifact changed during capture."); }
					output.Flush(flushToDisk: true);
				}
				finally
				{
					// The chunk buffer is wiped even when the copy throws.
					CryptographicOperations.ZeroMemory(buffer);
				}
				total += bytes;
				files.Add((nested, target));
			}
		}
		CopyArtifacts(storePath, "");
		// The override is added here only when the store had no config/hardware.json to replace.
		if (hardwareOverride is not null && !files.Any(f => f.Relative == "config/hardware.json"))
		{
			string configuration = Path.Combine(snapshotDirectory, "config");
			WorkingStoreFiles.CreateDirectory(configuration);
			WriteHardware(Path.Combine(configuration, "hardware.json"));
		}
		using var stream = new MemoryStream();
		try
		{
			using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
			{
				// Sorting gives a fixed entry order whatever order the files were staged in.
				foreach (var file in files.OrderBy(f => f.Relative, StringComparer.Ordinal))
				{
					using FileStream source = new(
						file.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
					using Stream output = archive.CreateEntry(
						file.Relative, CompressionLevel.NoCompression).Open();
					source.CopyTo(output);
				}
			}
			// The length is checked after the archive is disposed, so the central directory is
			// included.
			if (stream.Length > 553648128L)
			{
				throw new InvalidDataException("Snapshot archive exceeds package bound.");
			}
			return (sequence, stream.ToArray());
		}
		finally
		{
			// This runs before the stream is disposed and wipes its internal buffer, while the
			// caller keeps the separate copy made by ToArray.
			if (stream.TryGetBuffer(out ArraySegment<byte> bytes))
			{
				CryptographicOperations.ZeroMemory(bytes.AsSpan());
			}
		}
	}
}
