using System.IO.Compression;
using System.Text.Json;

namespace Manor.Setup;

/// <summary>
/// Who a release <em>says</em> the Manor can hire, and what each of them is for: the signed
/// <c>uses</c>/<c>agents</c> list inside the Manor package (<c>src/Manor/roles.json</c> in the repo).
/// Frozen into the bundle at build time: no network from the Setup, and a hiring list that
/// can't drift from the release it's asking to install; the license (<see cref="HeldLicense"/>) is the only thing
/// about buying that's asked later.
/// </summary>
/// <remarks>
/// Empty (<see cref="Any"/> false) when the bundle has no <c>staff.json</c> or its Manor
/// package can't be read; the shelf then answers as it used to, the boxes the release had.
/// </remarks>
internal sealed class HiringGuide
{
    /// <summary>The use that stands for the software engineers.</summary>
    public const string DeveloperUse = "developer";

    public const string FreeId = "talvevo";

    /// <summary>The roles that offer nobody of their own to the software engineers: <c>developer</c>.</summary>
    public IReadOnlyList<Use> Uses { get; init; } = [];

    /// <summary>Who can be hired, in <c>order</c> (the engineers first).</summary>
    public IReadOnlyList<Hireling> Staff { get; init; } = [];

    /// <summary>Has anything at all (both the applicants <em>and</em> the sorts of work).</summary>
    public bool Any => Uses.Count > 0 && Staff.Count > 0;

    /// <summary>
    /// The same the guide with the software engineers taken off it, both the sort of work and
    /// the applicants: for a licence that says <em>no</em> to writing (<see cref="HeldLicense.Workshop"/>).
    /// </summary>
    public HiringGuide WithoutDevelopers()
    {
        return new HiringGuide
        {
            Uses = Uses.Where(u => !u.Id.Equals(DeveloperUse, StringComparison.OrdinalIgnoreCase)).ToList(),
            Staff = Staff.Where(h => !h.Developer).ToList(),
        };
    }

    /// <summary>Who a hiring page for <paramref name="chosen" /> may offer: the people who write programs only when that use is chosen.</summary>
    public IReadOnlyList<Hireling> Offered(IReadOnlyCollection<string> chosen)
    {
        // Everyone but the developers is always offered; the developers only when the developer
        // use is ticked.
        return Staff.Where(h => !h.Developer || chosen.Contains(DeveloperUse)).ToList();
    }

    /// <summary>The roles (ids, in the order the Manor presents them) the page ticks because the shopping list covers them.</summary>
    public IReadOnlyList<string> Suggested(IReadOnlyCollection<string> chosen)
    {
        // A subset of Offered, in the same order, so a ticked role is always one the page shows.
        return Offered(chosen).Where(h => h.Suits(chosen)).Select(h => h.Id).ToList();
    }

    /// <summary>The guide of a bundle's Manor (reads its <c>staff.json</c>), or one that says nothing, for a bundle without one or one that can't be read.</summary>
    /// <param name="license">What licence comes in (<see cref="HeldLicense"/>); without developers when it isn't a Workshop one.</param>
    public static HiringGuide From(Bundle bundle, Func<BundledRelease, bool> installed
        , HeldLicense? license = null, Func<string, bool>? installedId = null)
    {
        // A missing, corrupt or unparsable package yields an empty guide instead of failing the
        // Setup; other exceptions still propagate.
        try
        {
            using var stream = bundle.OpenRelease(bundle.Manor);
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            var staffJson = ReadAll("staff.json");
            if (staffJson == null) return new HiringGuide();

            // Agents already installed are left out of the offered set, so the page never hires
            // the same one twice.
            var agents = bundle.Agents.Where(a => !installed(a)).Select(a => a.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var inBundle = bundle.Agents.Select(a => a.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var getAi = license is { CoversStaff: true };
            // A role not in the bundle is offered only when it can be fetched: not already
            // installed by id, and its tier covered by the licence; with no licence that covers
            // staff, nothing is fetched.
            Func<string, string, bool>? fetched = getAi
                ? (id, tier) => !inBundle.Contains(id) && installedId?.Invoke(id) != true && license!.Covers(tier)
                : null;

            // The roles file is optional: without it every role keeps its own id as its title and
            // the staff keep the agents' order.
            var guide = Parse(staffJson, ReadAll("roles.json"), agents, fetched);
            // Only a licence that is there and says no to the Workshop drops the developers; no
            // licence at all keeps the whole guide.
            return license is { Workshop: false } ? guide.WithoutDevelopers() : guide;

            // Null for a missing entry, so the caller can tell "absent" from "empty".
            string? ReadAll(string name)
            {
                var entry = zip.GetEntry(name);
                if (entry == null) return null;
                using var reader = new StreamReader(entry.Open());
                return reader.ReadToEnd();
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException) { return new HiringGuide(); }
    }

    /// <summary>What every role in the signed release can be hired as (its id to its name).</summary>
    public static IReadOnlyDictionary<string, string> Listed(Bundle bundle)
        => Everyone(bundle, _ => false, _ => false).Staff
            .ToDictionary(h => h.Id, h => h.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>The whole team the signed release runs to, every role (every premium one, and the developer itself).</summary>
    /// <remarks>Decided by a licence that covers every tier.</remarks>
    public static HiringGuide Everyone(Bundle bundle, Func<BundledRelease, bool> installed, Func<string, bool> installedId)
        => From(bundle, installed, EveryTier, installedId);

    /// <summary>Parses an already-read pair of documents (the injectable seam the tests feed).</summary>
    public static HiringGuide Parse(string staffJson, string? rolesJson, IReadOnlySet<string> offered
        , Func<string, string, bool>? fetched = null)
    {
        // Strip a UTF-8 byte-order mark: System.Text.Json will not parse one and
        // fails the whole table (the guide opens empty and no role can be hired).
        var text = staffJson.AsSpan().TrimStart('\uFEFF');

        // The titles the roles are shown by (the table the tray reads too), in its order.
        var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Roles without an id are skipped, and a later duplicate id overwrites the earlier title.
        if (rolesJson != null)
        {
            using var roles = JsonDocument.Parse(rolesJson.TrimStart('\uFEFF'));
            if (roles.RootElement.TryGetProperty("roles", out var rs) && rs.ValueKind == JsonValueKind.Array)
            {
                foreach (var r in rs.EnumerateArray())
                {
                    var id = Str(r, "id");
                    if (id != null) titles[id] = Str(r, "title") ?? id;
                }
            }
        }

        using var doc = JsonDocument.Parse(text.ToString());
        var root = doc.RootElement;

        var uses = new List<Use>();
        if (root.TryGetProperty("uses", out var us) && us.ValueKind == JsonValueKind.Array)
        {
            foreach (var u in us.EnumerateArray())
            {
                var id = Str(u, "id");
                // A use without an id or a label is dropped rather than shown blank.
                if (id == null) continue;
                var label = Str(u, "label");
                if (label == null) continue;
                uses.Add(new Use(id, label, Str(u, "hint") ?? ""));
            }
        }

        var staff = new List<Hireling>();
        if (root.TryGetProperty("agents", out var ags) && ags.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in ags.EnumerateArray())
            {
                var id = Str(a, "id");
                // Internal and held-back agents are never offered, whether bundled or not.
                if (id == null || Flag(a, "internal") || Flag(a, "heldBack")) continue;
                var developer = a.TryGetProperty(DeveloperUse, out var d) && d.ValueKind == JsonValueKind.True;
                // where it comes from
                var kind = a.TryGetProperty("release", out var r) && r.ValueKind == JsonValueKind.Object
                    ? Str(r, "kind") : null;
                var bundled = offered.Contains(id);
                // Any tier outside the three known names falls back by kind: a developer needs a
                // Workshop, everyone else is household.
                var tier = Str(a, "tier") is "household" or "workshop" or "workshop-pro"
                    ? Str(a, "tier")!
                    : developer ? "workshop" : "household";
                // bundled, or fetchable
                var have = bundled || (kind == "node" && fetched?.Invoke(id, tier) == true);
                if (!have) continue;

                // Only the first entry of fills counts; an empty, missing or non-string first
                // entry makes the role its own id.
                var fills = a.TryGetProperty("fills", out var fs) && fs.ValueKind == JsonValueKind.Array && fs.GetArrayLength() > 0
                    && fs[0].ValueKind == JsonValueKind.String
                    ? fs[0].GetString()!
                    : id;
                var completes = a.TryGetProperty("uses", out var ws) && ws.ValueKind == JsonValueKind.Array
                    ? ws.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
                    : new List<string>();
                // Null when autonomous is absent or not a boolean, so "not stated" stays apart
                // from false.
                var autonomous = a.TryGetProperty("autonomous", out var f)
                    && f.ValueKind is JsonValueKind.True or JsonValueKind.False
                        ? f.GetBoolean() : (bool?)null;
                var needs = a.TryGetProperty("needs", out var ns) && ns.ValueKind == JsonValueKind.Array
                    ? ns.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
                    : new List<string>();
                staff.Add(new Hireling(id, Str(a, "name") ?? id, Str(a, "role") ?? "", fills
                    , titles.GetValueOrDefault(fills, fills), Str(a, "category"), completes, autonomous, developer, bundled)
                    { Needs = needs, Ai = !string.IsNullOrEmpty(Str(a, "ai")), Tier = tier }
                );
            }
        }

        // The staff in the order their roles come in the roles file
        var order = titles.Keys.Select((k, n) => (k, n))
            .ToDictionary(x => x.k, x => x.n, StringComparer.OrdinalIgnoreCase);
        // Roles the roles file doesn't list sort last; OrderBy is stable, so among them the staff
        // keep the order staff.json gives them.
        return new HiringGuide { Uses = uses, Staff = staff.OrderBy(h => order.GetValueOrDefault(h.RoleId, int.MaxValue)).ToList() };

        static string? Str(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        static bool Flag(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    }

    /// <summary>The licence a whole-team list is filled for: the full Workshop, covering every tier.</summary>
    private static readonly HeldLicense EveryTier =
        new("", "workshop-pro", null, null, null, 1);
}
