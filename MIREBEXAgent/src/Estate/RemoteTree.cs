namespace MIREBEX.Agent.Estate;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>One offered root: its path, a stamp over its files, and the files.</summary>
internal sealed record ListedRoot(
    string Root,
    string Stamp,
    List<ListedFile> Files);

/// <summary>
/// What one PC offers for another to look at: its roots and their files, with
/// a <see cref="Stamp"/> over the whole. A PC that offers nothing answers with
/// <see cref="Roots"/> empty. <see cref="V"/> is the wire revision.
/// </summary>
internal sealed record RemoteListing(
    int V,
    string Build,
    string Stamp,
    List<ListedRoot> Roots)
{
    public const int Version = 1;

    /// <summary>What is kept, normalised, as an offering; the cache and the wire make the same one.</summary>
    public static RemoteListing FromKept(
        IEnumerable<(string Root, List<(string Path, long Size, DateTime Modified)> Files)> kept,
        string build)
    {
        var roots = new List<ListedRoot>();
        foreach (var (root, files) in kept)
        {
            // Duplicates are dropped case-insensitively, so paths differing only in case keep just
            // the first seen; the ordinal sort then fixes the order, so the same files always give
            // the same stamp whatever order they were kept in.
            var listed = files
                .Select(f => new ListedFile(f.Path, f.Size, f.Modified.Ticks))
                .DistinctBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                .OrderBy(f => f.Path, StringComparer.Ordinal)
                .ToList();
            roots.Add(new ListedRoot(root, StampOf(listed), listed));
        }
        // Roots are sorted before the overall stamp is taken, so it depends only on what is
        // offered, not on the order it was gathered.
        roots.Sort((a, b) => string.CompareOrdinal(a.Root, b.Root));
        // The overall stamp hashes each root's path and stamp joined by tab and newline, so any
        // file change in any root changes it.
        return new RemoteListing(Version, build,
            Hash(string.Join('\n', roots.Select(r => r.Root + '\t' + r.Stamp))), roots);
    }

    /// <summary>A root's stamp: a hash of the paths, sizes and timestamps of its files.</summary>
    internal static string StampOf(IEnumerable<ListedFile> files)
    {
        var sb = new StringBuilder();
        foreach (var f in files)
            sb.Append(f.Path).Append('\t').Append(f.Size).Append('\t').Append(f.ModifiedTicks).Append('\n');
        return Hash(sb.ToString());
    }

    internal static string Hash(string text) => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Only the first 32 hex digits are kept, which is 128 of the 256 bits, always lower case, so
    /// stamps compare as plain strings.
    /// </summary>
    internal static string Hex(byte[] sha256) => Convert.ToHexString(sha256)[..32].ToLowerInvariant();

    public byte[] ToJson()
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteNumber("v", V);
            w.WriteString("build", Build);
            w.WriteString("stamp", Stamp);
            w.WriteStartArray("roots");
            foreach (var r in Roots)
            {
                w.WriteStartObject();
                w.WriteString("root", r.Root);
                w.WriteString("stamp", r.Stamp);
                w.WriteStartArray("files");
                foreach (var f in r.Files)
                {
                    // Each file goes as a three-element array of path, size and ticks, which is
                    // the shape Parse insists on.
                    w.WriteStartArray();
                    w.WriteStringValue(f.Path);
                    w.WriteNumberValue(f.Size);
                    w.WriteNumberValue(f.ModifiedTicks);
                    w.WriteEndArray();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>Null on anything off, so an answer that is not a listing can be told from one's.</summary>
    public static RemoteListing? Parse(JsonElement root)
    {
        // Any other revision is refused outright rather than read loosely.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("v", out var v) || !v.TryGetInt32(out var version) || version != Version)
            return null;
        var stamp = EstateLink.Str(root, "stamp");
        if (stamp is null || !root.TryGetProperty("roots", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return null;
        var roots = new List<ListedRoot>();
        foreach (var r in arr.EnumerateArray())
        {
            if (r.ValueKind != JsonValueKind.Object
                || EstateLink.Str(r, "root") is not { } rootPath
                || EstateLink.Str(r, "stamp") is not { } rootStamp)
                return null;
            if (!r.TryGetProperty("files", out var fs) || fs.ValueKind != JsonValueKind.Array)
                return null;
            var files = new List<ListedFile>(fs.GetArrayLength());
            foreach (var f in fs.EnumerateArray())
            {
                // Exactly three elements, or the whole listing is refused, not just this file.
                if (f.ValueKind != JsonValueKind.Array || f.GetArrayLength() != 3)
                    return null;
                if (f[0].GetString() is not { } path || !f[1].TryGetInt64(out var size) || !f[2].TryGetInt64(out var ticks))
                    return null;
                // A ticks value DateTime will not take would throw later, far
                // from here; refusing it here keeps it out.
                if (size < 0 || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks
                    || !RemotePath.Valid(path, rootPath))
                    return null;
                files.Add(new ListedFile(path, size, ticks));
            }
            roots.Add(new ListedRoot(rootPath, rootStamp, files));
        }
        // A missing build reads as empty; only stamp and roots are required.
        return new RemoteListing(version, EstateLink.Str(root, "build") ?? "", stamp, roots);
    }
}

/// <summary>
/// The paths the estate accepts off the wire: whatever steps out or hides
/// refuses outright. A valid remote path is a drive-letter path under the
/// root, no component empty, a dot, trailing a space or a dot, or carrying a
/// character Windows forbids.
/// </summary>
internal static class RemotePath
{
    private static readonly char[] Bad = ['/', ':', '*', '?', '"', '<', '>', '|', '\0'];

    /// <summary>
    /// Valid is checked whatever the platform: the wire is always Windows
    /// syntax.
    /// </summary>
    public static bool Valid(string path, string root)
    {
        // Paths over 1024 characters, or either side lacking a letter, colon and backslash at the
        // front, are refused.
        if (!Drive(path) || !Drive(root) || path.Length > 1024) return false;
        var anchor = Path.TrimEndingDirectorySeparator(root);
        // The anchor always ends in one backslash, so a root C:\Games does not admit
        // C:\GamesOld\x, and a drive root C:\ is not doubled.
        if (!anchor.EndsWith('\\')) anchor += '\\';
        // The root itself is refused; only something beneath it passes.
        if (!path.StartsWith(anchor, StringComparison.OrdinalIgnoreCase) || path.Length == anchor.Length)
            return false;
        // Substring(3) drops the drive prefix, which was already checked. Each part is then
        // checked on its own, so a ".." anywhere is caught, as is an empty part from a doubled or
        // trailing backslash.
        foreach (var part in path.Substring(3).Split('\\'))
            if (part.Length == 0 || part == "." || part == ".."
                || part.IndexOfAny(Bad) >= 0 || part.EndsWith(' ') || part.EndsWith('.'))
                return false;
        return true;
    }

    private static bool Drive(string p) => p.Length >= 3 && char.IsAsciiLetter(p[0]) && p[1] == ':' && p[2] == '\\';

    /// <summary>Where a remote file lands under the receiving mirror: X:\rest → mirror\X\rest.</summary>
    public static string Mirrored(string mirror, string path)
        => Path.Combine(mirror, char.ToUpperInvariant(path[0]).ToString(), path[3..]);

    /// <summary>Back from <see cref="Mirrored"/>; null unless the path is one.</summary>
    public static string? Original(string mirror, string mirrored)
    {
        var prefix = Path.TrimEndingDirectorySeparator(mirror) + '\\';
        if (!mirrored.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var rest = mirrored[prefix.Length..];
        if (rest.Length < 1 || !char.IsAsciiLetter(rest[0])) return null;
        // "mirror\C" maps back to "C:\", and "mirror\C\rest" maps back to "C:\rest". Anything else
        // after the letter, such as "CD\x", is not a mirrored path.
        return rest.Length == 1 ? rest[0] + ":\\" : rest is [_, '\\', ..] ? rest[0] + ":\\" + rest[2..] : null;
    }
}

/// <summary>
/// A remote read that did not succeed, and why: the code names the kind, such
/// as "over" for the estate refusing for good.
/// </summary>
internal sealed class RemoteReadFailed : IOException
{
    public RemoteReadFailed(string message, string? code = null, Exception? inner = null)
        : base(message, inner) => Code = code;
    public string? Code { get; }
}
