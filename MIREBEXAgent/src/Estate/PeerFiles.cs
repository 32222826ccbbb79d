namespace MIREBEX.Agent.Estate;

/// <summary>The files this PC has offered another PC to read, and how one copy of a file is named
/// on the wire.</summary>
internal sealed class PeerFiles
{
    private HashSet<string> offered = new(StringComparer.Ordinal);
    private readonly object gate = new();

    /// <summary>The ETag of one copy of a file: its size and when it was written.</summary>
    public static string Tag(long size, long ms) => $"\"{size:x}-{ms:x}\"";

    /// <summary>Milliseconds since 1970 of a UTC time.</summary>
    public static long MsOf(DateTime utc) => new DateTimeOffset(utc.Ticks, TimeSpan.Zero).ToUnixTimeMilliseconds();

    /// <summary>A Windows path as it is looked up: lower case. Null for anything not rooted at a drive letter.</summary>
    public static string? KeyOf(string path) => path is [var d, ':', '\\', ..] && char.IsAsciiLetter(d) ? path.ToLowerInvariant() : null;

    /// <summary>What may be read now: these paths, and none offered before.</summary>
    public void Replace(IEnumerable<string> paths)
    {
        var next = paths.Select(KeyOf).OfType<string>().ToHashSet(StringComparer.Ordinal);
        lock (gate) offered = next;
    }
}

/// <summary>Files a cloud provider (OneDrive and the like) keeps in step with its copy.</summary>
internal static class CloudFiles
{
    // FILE_ATTRIBUTE_RECALL_ON_OPEN, _PINNED, _UNPINNED and _RECALL_ON_DATA_ACCESS: the marks a sync root's files carry.
    private const FileAttributes Cloud = (FileAttributes)(0x40000 | 0x80000 | 0x100000 | 0x400000);

    public static bool IsSynced(string path)
    {
        try { return (File.GetAttributes(path) & Cloud) != 0; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }
}

/// <summary>A file read once per change: the parsed value is kept while the file's size and time stay,
/// and each reader gets its own copy of it.</summary>
internal sealed class StampedFile<T>(Func<string, T> parse, Func<T, T> copy) where T : class
{
    private (string Path, long Length, DateTime Written, T Value)? kept;
    private readonly object gate = new();

    /// <summary>Null when there is no file.</summary>
    public T? Read(string path)
    {
        var f = new FileInfo(path);
        if (!f.Exists) return null;
        lock (gate)
        {
            if (kept is not { } k || k.Path != path || k.Length != f.Length || k.Written != f.LastWriteTimeUtc)
            {
                // A file holding the JSON literal null parses to nothing.
                if (parse(File.ReadAllText(path)) is not { } value) return null;
                kept = k = (path, f.Length, f.LastWriteTimeUtc, value);
            }
            return copy(k.Value);
        }
    }
}
