using System.Text.Json;

namespace Manor.Setup;

/// <summary>
/// One release as its release.json card says it: the id, the name it is shown by, its version, and
/// the commit and date it was built from (Dirty: built with changes no commit holds).
/// </summary>
internal sealed record ReleaseInfo(string Id, string Name, string Version, string Commit, bool Dirty, string Built)
{
    /// <summary>The card an install keeps in its folder, or null where there is none or it doesn't read.</summary>
    public static ReleaseInfo? ReadFrom(string folder)
    {
        var file = Path.Combine(folder, "release.json");
        try
        {
            if (!File.Exists(file)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(file).TrimStart('\uFEFF'));
            return Parse(doc.RootElement);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>A card from its JSON: null unless it is an object with an id and a version.</summary>
    public static ReleaseInfo? Parse(JsonElement j)
    {
        if (j.ValueKind != JsonValueKind.Object) return null;
        string? Str(string name) => Staff.Str(j, name);
        if (Str("id") is not { Length: > 0 } id || Str("version") is not { Length: > 0 } version) return null;
        return new ReleaseInfo(id, Str("name") is { Length: > 0 } name ? name : id, version, Str("commit") ?? "",
            j.TryGetProperty("dirty", out var d) && d.ValueKind == JsonValueKind.True, Str("built") ?? "");
    }

    /// <summary>The short form, for what the setup shows: the version.</summary>
    public string Shown() => Version;

    /// <summary>The long form, for the log: the version, and the commit and date it was built from where the card says them.</summary>
    public string Describe()
    {
        var from = new List<string>();
        if (Commit.Length > 0) from.Add("commit " + Commit + (Dirty ? " with changes" : ""));
        if (Built.Length > 0) from.Add("built " + Built);
        return from.Count == 0 ? Version : $"{Version} ({string.Join(", ", from)})";
    }
}

/// <summary>Versions as releases number them (1.2.3, 1.2.3-beta.1), and what a setup does about the one installed.</summary>
internal static class Versions
{
    /// <summary>Below zero when a is older than b, zero when they are the same version, above zero when a is newer.</summary>
    public static int Compare(string a, string b)
    {
        var (coreA, preA) = Split(a);
        var (coreB, preB) = Split(b);
        for (int i = 0; i < Math.Max(coreA.Length, coreB.Length); i++)
        {
            int c = Part(coreA, i).CompareTo(Part(coreB, i));
            if (c != 0) return c;
        }
        // A pre-release comes before its release.
        if (preA.Length == 0 || preB.Length == 0) return (preA.Length == 0 ? 1 : 0) - (preB.Length == 0 ? 1 : 0);
        var idsA = preA.Split('.');
        var idsB = preB.Split('.');
        for (int i = 0; i < Math.Min(idsA.Length, idsB.Length); i++)
        {
            bool numA = long.TryParse(idsA[i], out var na), numB = long.TryParse(idsB[i], out var nb);
            int c = numA && numB ? na.CompareTo(nb) : numA ? -1 : numB ? 1 : string.CompareOrdinal(idsA[i], idsB[i]);
            if (c != 0) return Math.Sign(c);
        }
        return idsA.Length.CompareTo(idsB.Length);
    }

    private static (string[] Core, string Pre) Split(string v)
    {
        v = v.Trim().TrimStart('v', 'V');
        int plus = v.IndexOf('+');
        if (plus >= 0) v = v[..plus];
        int dash = v.IndexOf('-');
        return dash >= 0 ? (v[..dash].Split('.'), v[(dash + 1)..]) : (v.Split('.'), "");
    }

    private static long Part(string[] core, int i) => i < core.Length && long.TryParse(core[i], out var n) ? n : 0;

    /// <summary>
    /// Ours against the one installed: nothing there installs; an older one updates and a newer one
    /// stays. The same version is the same release unless both name their commits and they differ:
    /// then the one installed stays when it was built later or with changes, and is updated otherwise.
    /// </summary>
    public static Decision Decide(ReleaseInfo ours, ReleaseInfo? installed)
    {
        if (installed is null) return Decision.Install;
        int c = Compare(installed.Version, ours.Version);
        if (c != 0) return c > 0 ? Decision.Keep : Decision.Update;
        if (installed.Commit.Length == 0 || ours.Commit.Length == 0 || installed.Commit == ours.Commit && installed.Dirty == ours.Dirty) return Decision.Same;
        return installed.Dirty || string.CompareOrdinal(installed.Built, ours.Built) > 0 ? Decision.Keep : Decision.Update;
    }
}
