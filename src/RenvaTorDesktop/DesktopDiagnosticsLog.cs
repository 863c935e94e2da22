/*
 * Appends timestamped single-line diagnostics to a per-day file in an owner-only directory, with
 * one lock serialising all callers. Each Write goes through Open, which keeps the current writer
 * or switches files when the UTC day changes or the running size reaches 4 MiB, then trims old
 * files. Any I/O failure closes the writer and drops that line, and the next Write tries to
 * reopen. After Dispose, writes are ignored.
 */
namespace RenvaTor.Desktop
{
    using System;
    using System.IO;
    using System.Text;
    using RenvaTor.Runtime.Host;

    internal sealed class DesktopDiagnosticsLog : IDisposable
    {
        const long RollBytes = 4L * 1024 * 1024;
        const int KeepFiles = 8;

        readonly string directory;
        readonly object gate = new object();
        StreamWriter writer;
        string day;
        long written;
        bool disposed;

        internal DesktopDiagnosticsLog(string directory)
        {
            this.directory = directory;
            // A failure to create the directory is swallowed here; Open then fails on each Write,
            // and those lines are dropped rather than thrown.
            try
            {
                RuntimeHostEntry.CreateOwnerOnlyDirectory(directory);
            }
            catch
            {
            }
        }

        internal string Location { get { return directory; } }

        internal void Write(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return;
            }
            var stamp = DateTimeOffset.UtcNow;
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                try
                {
                    Open(stamp);
                    if (writer == null)
                    {
                        return;
                    }
                    // Collapsing line breaks keeps each record on one line, and records are then
                    // capped at 1024 characters.
                    var clean = line.ReplaceLineEndings(" ");
                    if (clean.Length > 1024)
                    {
                        clean = clean.Substring(0, 1024);
                    }
                    writer.Write(stamp.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z' "));
                    writer.WriteLine(clean);
                    writer.Flush();
                    // This counts characters, not encoded bytes: the 25-character timestamp prefix
                    // plus one for the line ending make the 26.
                    written += clean.Length + 26;
                }
                catch
                {
                    // Discarding the writer lets the next Write reopen from scratch through Open.
                    Close();
                }
            }
        }

        void Open(DateTimeOffset stamp)
        {
            var next = stamp.ToString("yyyyMMdd");
            if (writer != null && next == day && written < RollBytes)
            {
                return;
            }
            Close();
            // A size roll within the same day gets a time-of-day suffix, as in
            // desktop-<day>-<HHmmss>.log. A new day goes back to the plain daily name and appends
            // to that file if it already exists.
            var rolled = written >= RollBytes && next == day;
            var name = rolled
                ? "desktop-" + next + "-" + stamp.ToString("HHmmss") + ".log"
                : "desktop-" + next + ".log";
            var stream = new FileStream(
                Path.Combine(directory, name),
                FileMode.Append,
                FileAccess.Write,
                FileShare.Read);
            writer = new StreamWriter(stream, new UTF8Encoding(false));
            day = next;
            // When appending to an existing file, the size count resumes from its current length.
            written = stream.Length;
            Prune();
        }

        void Prune()
        {
            try
            {
                // An append-only sink is invisible until it fills a disk. Keep a bounded history and leave the active file untouched.
                var files = new DirectoryInfo(directory).GetFiles("desktop-*.log");
                // The eight newest files by last write time are kept. Older matches are deleted
                // one at a time, and a failure on any of them is ignored.
                foreach (var file in System.Linq.Enumerable.Skip(
                    System.Linq.Enumerable.OrderByDescending(files, file => file.LastWriteTimeUtc), KeepFiles))
                {
                    try
                    {
                        file.Delete();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        void Close()
        {
            try
            {
                writer?.Dispose();
            }
            catch
            {
            }
            writer = null;
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                Close();
            }
        }
    }
}
