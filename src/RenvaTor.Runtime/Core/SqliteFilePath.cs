/*
 * Turns an absolute path into the native form that SQLite opens and builds a read-only immutable
 * file URI from it.
 */
namespace RenvaTor.Runtime.Core;

internal static class SqliteFilePath
{
    internal static string Native(string path)
    {
        // Relative paths are rejected before any normalisation.
        if (!Path.IsPathFullyQualified(path))
        {
            throw new InvalidDataException("SQLite file path must be absolute.");
        }
        string full = Path.GetFullPath(path);
        if (!OperatingSystem.IsWindows()
            || full.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return full;
        }
        // On Windows, UNC paths gain the extended-length UNC prefix and others the plain prefix,
        // for example \\host\share\a.db becomes \\?\UNC\host\share\a.db.
        return full.StartsWith(@"\\", StringComparison.Ordinal)
            ? @"\\?\UNC\" + full[2..]
            : @"\\?\" + full;
    }

    internal static string ImmutableUri(string path)
    {
        string native = Native(path);
        static string EscapedFileUri(string value)
            => "file:" + Uri.EscapeDataString(value);
        // On Windows the whole native path, prefix included, is percent-escaped after "file:";
        // elsewhere Uri builds the URI.
        string uri = OperatingSystem.IsWindows()
            ? EscapedFileUri(native)
            : new Uri(native).AbsoluteUri;
        // The SQLite immutable parameter declares that the file will not change while it is open.
        return uri + "?immutable=1";
    }
}
