/*
 * Opens a package database file as a read-only, immutable SQLite connection after checking the
 * path and the file on disk.
 */
namespace RenvaTor.Runtime.Core;
internal static class PackageSnapshotDatabase
{
    internal static Microsoft.Data.Sqlite.SqliteConnection Open(string databasePath)
    {
        if(!Path.IsPathFullyQualified(databasePath))throw new InvalidDataException("Database path must be absolute.");
        var file=new FileInfo(databasePath);
        // The size bound comes from the archive entry limit, and directories and reparse points
        // are refused.
        if(!file.Exists||file.Length==0||file.Length>PackageArchiveLimits.Default.EntryBytes||(file.Attributes&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new InvalidDataException("Package database file is missing or invalid.");
        // An immutable open skips journal recovery, so any leftover WAL, shared-memory or rollback
        // journal file causes a refusal.
        foreach(var sibling in new[]{"-wal","-shm","-journal"})if(File.Exists(databasePath+sibling))throw new InvalidDataException("Package snapshot has journal sidecars.");
        var builder=new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {DataSource=SqliteFilePath.ImmutableUri(databasePath),Vfs=OperatingSystem.IsWindows()?"win32-longpath":null,Mode=Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,Cache=Microsoft.Data.Sqlite.SqliteCacheMode.Private,Pooling=false,DefaultTimeout=1};
        var connection=new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
        // trusted_schema=OFF and query_only=ON are set before the connection is returned, and the
        // connection is disposed if any step fails.
        try{connection.Open();using var cmd=connection.CreateCommand();cmd.CommandText="PRAGMA trusted_schema=OFF; PRAGMA query_only=ON;";cmd.ExecuteNonQuery();return connection;}
        catch{connection.Dispose();throw;}
    }
}
