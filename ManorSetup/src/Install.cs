/*
 * Reads a release bundle, either from resources embedded in the setup assembly or from a folder,
 * by pairing the bundle.json manifest with the SHA256SUMS.txt checksums. Parse turns the
 * manifest's "manor" entry, its "agents" array and its "standalone" entries into BundledRelease
 * records, each of which must name a bare file of the right extension that has a checksum line.
 * The Bundle keeps the function that opens a file by name, so release streams are only opened when
 * Verify, OpenRelease or WriteOut asks for one. Verify and WriteOut both hash the stream and
 * compare the result against the recorded SHA-256 before the file is trusted as intact.
 */
using System.IO.Compression;
using System.Text;

namespace Manor.Setup;

// One release in the setup's bundle: what bundle.json says of it, the file it
// is in, and that file's SHA-256 from SHA256SUMS.txt.
internal sealed record BundledRelease(ReleaseInfo Info, string File, string Sha256, string Kind = "node")
{
    public string Id => Info.Id;
    public string Name => Info.Name;
    /// <summary>
    /// The release whose Id is exactly "manor" is shown as "Castellan"; every other release is
    /// shown by its Name.
    /// </summary>
    public string ShownName => Id == "manor" ? "Castellan" : Name;
    public string Version => Info.Version;
    public bool IsTalvevo => Kind == "talvevo";
}

internal sealed class Bundle
{
    public const string Prefix = "releases/";

    public required BundledRelease Manor { get; init; }
    public string Built { get; init; } = "";
    /// <summary>
    /// Only Parse sets this; a Bundle built any other way keeps a function that always returns
    /// null, so every Open on it throws.
    /// </summary>
    private Func<string, Stream?> open = _ => null;

    public required IReadOnlyList<BundledRelease> Agents { get; init; }

    /// <summary>
    /// Manor comes first, then the agents in the order Parse kept them.
    /// </summary>
    public IEnumerable<BundledRelease> All => Agents.Prepend(Manor);

    // Null for a Setup that has no bundle compiled in.
    public static Bundle? Embedded() =>
        FromAssembly(typeof(Bundle).Assembly);

    public static Bundle? FromAssembly(System.Reflection.Assembly assembly)
    {
        using var m = assembly.GetManifestResourceStream(Prefix + "bundle.json");
        using var s = assembly.GetManifestResourceStream(Prefix + "SHA256SUMS.txt");
        // Only the two text files are read here; release files are opened later through the
        // lambda.
        if (m is null || s is null) return null;
        return Parse(
            new StreamReader(m).ReadToEnd(), new StreamReader(s).ReadToEnd(),
            name => assembly.GetManifestResourceStream(Prefix + name));
    }

    /// <summary>
    /// Unlike FromAssembly, a missing bundle.json or SHA256SUMS.txt makes File.ReadAllText throw
    /// instead of returning null.
    /// </summary>
    public static Bundle? FromFolder(string folder) => Parse(
        File.ReadAllText(Path.Combine(folder, "bundle.json")),
        File.ReadAllText(Path.Combine(folder, "SHA256SUMS.txt")),
        name => File.Exists(Path.Combine(folder, name))
            ? File.OpenRead(Path.Combine(folder, name)) : null);

    public static Bundle Parse(string manifest, string sumsText, Func<string, Stream?> openFile)
    {
        var sums = Sums.Parse(sumsText);
        // Stripping a leading byte-order mark keeps it out of the JSON parser.
        using var doc = System.Text.Json.JsonDocument.Parse(manifest.TrimStart('\uFEFF'));
        var root = doc.RootElement;
        if (!root.TryGetProperty("manor", out var m))
            throw new InvalidDataException("bundle.json has no Manor.");

        var keepers = new List<BundledRelease>();
        if (root.TryGetProperty("agents", out var agents) &&
            agents.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            // Labels count from one, so a failure in the third agent names "agent 3".
            keepers.AddRange(agents.EnumerateArray()
                .Select((a, i) => OneOf(sums, a, $"agent {i + 1}")));
        }
        if (root.TryGetProperty("standalone", out var sa) &&
            sa.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var a in sa.EnumerateArray())
            {
                // A standalone entry that is not an object, or lacks a string id or an object
                // "release", is skipped; one whose release has another id throws instead.
                if (a.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                var id = Str(a, "id");
                if (id is null || !a.TryGetProperty("release", out var rel) ||
                    rel.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                var r = OneOf(sums, rel, id, Str(a, "kind"));
                if (!r.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        $"bundle.json: {id}'s release is {r.Name}'s.");
                // Ids are matched ignoring case and the first entry wins: if "agents" lists "Foo"
                // and "standalone" lists "foo", only the agents entry is kept.
                if (!keepers.Any(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                    keepers.Add(r);
            }
        }
        return new Bundle
        {
            Manor = OneOf(sums, m, "Manor"),
            Agents = keepers,
            Built = Str(root, "built") ?? "",
            open = openFile,
        };
    }

    internal static string? Str(System.Text.Json.JsonElement j, string name) =>
        j.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString()
            : null;

    // What bundle.json says about one release, against what SHA256SUMS.txt says of the file it
    // is in.
    private static BundledRelease OneOf(Dictionary<string, string> sums,
        System.Text.Json.JsonElement j, string what, string? kind = null)
    {
        var info = ReleaseInfo.Parse(j)
             ?? throw new InvalidDataException($"bundle.json: {what} has no id or version.");
        // The release's own "kind" comes first, then the standalone entry's kind, and "node" if
        // neither is given.
        kind = Str(j, "kind") ?? kind ?? "node";
        var file = Str(j, "file")
             ?? throw new InvalidDataException($"bundle.json: {info.Name} names no file.");
        // The Talvevo ships as an .exe, every other keeper as a .zip, named
        // without a folder.
        var wanted = kind == "talvevo" ? ".exe" : ".zip";
        // The name must be bare, with no folder separator, and its extension is checked ignoring
        // case.
        if (file.Contains('/') || file.Contains('\\') ||
            !file.EndsWith(wanted, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                $"bundle.json: {info.Name}'s file should be {(wanted == ".exe" ? "an exe" : "a zip")}'s name: {file}");
        // Every listed release needs a checksum line, because Verify and WriteOut compare against
        // this value.
        if (!sums.TryGetValue(file, out var sha))
            throw new InvalidDataException(
                $"SHA256SUMS.txt has no line for {file}, so it can't be checked.");
        return new BundledRelease(info, file, sha, kind);
    }

    /// <summary>
    /// A null stream, from a missing resource or file, becomes an error that names the file.
    /// </summary>
    private Stream Open(BundledRelease r) => open(r.File) ??
        throw new InvalidDataException(
            $"This setup has no {r.File} in it, though bundle.json lists it.");

    public Stream OpenRelease(BundledRelease r) => Open(r);

    // The bits that came out of the exe, checked against what bundle.json says of them: a damaged
    // or half-downloaded setup is said to be one, rather than installing an incomplete Castellan.
    public void Verify(BundledRelease r)
    {
        // The whole stream is read only to hash it; nothing is written.
        using var s = Open(r);
        var actual = Sums.Of(s);
        if (actual != r.Sha256)
            throw new InvalidDataException(
                $"{r.File} in this setup doesn't match its SHA-256 (it is {actual}, and SHA256SUMS.txt says {r.Sha256}): the setup is damaged. Download it again.");
    }

    public string WriteOut(BundledRelease r, string folder)
    {
        Directory.CreateDirectory(folder);
        var dest = Path.Combine(folder, r.File);
        using var s = Open(r);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        using (var f = File.Create(dest))
        {
            // The file is hashed and copied in the same 64 KiB pass, so the stream is read only
            // once.
            var buf = new byte[1 << 16];
            int n;
            while ((n = s.Read(buf)) > 0)
            {
                hash.AppendData(buf, 0, n);
                f.Write(buf, 0, n);
            }
            // The hash is lowercase hex, so it matches only a lowercase entry; on a mismatch the
            // using block closes the file before it is deleted.
            if (Convert.ToHexStringLower(hash.GetHashAndReset()) == r.Sha256) return dest;
        }
        File.Delete(dest);
        throw new InvalidDataException(
            $"{r.File} in this setup doesn't match its SHA-256 in SHA256SUMS.txt: the setup is damaged. Download it again.");
    }
}
