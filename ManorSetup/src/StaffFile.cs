using System.Text.Json;
using System.Text.RegularExpressions;

namespace Manor.Setup;

/// <summary>What one start of the setup shows and does with, per agent.</summary>
/// <param name="Id">the staff.json id, the directory name the CLI and the agent's library are under; validated before it is ever a path</param>
/// <param name="NodeCandidates">where staff.json says the agent's private node.exe is; a list because one machine may keep the copy a folder moved to next to an older one (Castellan's Burrow), and order is the candidate order</param>
internal sealed record StaffMember(string Id, string Name, string Role, string Kind, IReadOnlyList<string> NodeCandidates, bool Unsold = false)
{
    /// <summary>The task name for this member's home page on this machine, as TaskNames forms it.</summary>
    public string Task(Places p) => TaskNames.Of(Name, "Home page", p);

    /// <summary>The name a 0.12.0 file used, still looked for and replaced so a re-run loses nothing.</summary>
    public string OldTask => TaskNames.Old(Name, "Home page");

    /// <summary>Whether this member is a Talvevo, which this setup treats apart from the CLI agents.</summary>
    public bool IsTalvevo => Kind == "talvevo";

    /// <summary>Ours to set up: staff.json's kind is node, and staff.json does not hold it back.</summary>
    public bool Sold => Kind == "node" && !Unsold;
}

/// <summary>What the installed staff.json says.</summary>
internal static class Staff
{
    /// <summary>What a staff id may be (<c>^[a-z][a-z0-9-]{0,39}$</c>): lowercase letters, digits and hyphens, 40 characters at most, so no '..', no path separator, no whitespace.</summary>
    public static bool ValidId(string id) => Regex.IsMatch(id, "^[a-z][a-z0-9-]{0,39}$");

    /// <summary>staff.json's agents, kept when shaped as one (a CLI agent needs an id, an object and its node path to be set up at all).</summary>
    public static IReadOnlyList<StaffMember> Parse(string json)
    {
        // A UTF-8 BOM left in by File.ReadAllText would make JsonDocument.Parse throw, so it is
        // trimmed first.
        using var doc = JsonDocument.Parse(json.TrimStart('\uFEFF'));
        if (!doc.RootElement.TryGetProperty("agents", out var agents) || agents.ValueKind != JsonValueKind.Array)
        {
            // A missing or non-array "agents" property counts as no staff, not as an error.
            return [];
        }
        var members = new List<StaffMember>();
        foreach (var e in agents.EnumerateArray())
        {
            // The id is validated before any use, because it later becomes a directory name under
            // AgentCli/AgentApp.
            if (Str(e, "id") is not { } id || !ValidId(id))
            {
                continue; // a malformed id is dropped, as a CLI with no such directory is
            }
            // The default JsonElement has ValueKind Undefined, so Str returns null and the kind
            // falls back to "node".
            var release = e.TryGetProperty("release", out var r) ? r : default;
            var nodes = new List<string>();
            if (e.TryGetProperty("paths", out var p) && p.ValueKind == JsonValueKind.Object &&
                p.TryGetProperty("node", out var node))
            {
                // paths.node can be a single string or an array. Non-string array items are
                // skipped, and the original order is kept as the candidate order.
                if (node.ValueKind == JsonValueKind.String)
                {
                    nodes.Add(node.GetString()!);
                }
                else if (node.ValueKind == JsonValueKind.Array)
                {
                    nodes.AddRange(node.EnumerateArray()
                        .Where(n => n.ValueKind == JsonValueKind.String).Select(n => n.GetString()!));
                }
            }
            // Only a literal JSON true counts. The strings "true" and 1 leave the member sold.
            bool True(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
            // A missing name falls back to the id, and a missing role falls back to the empty
            // string.
            members.Add(new(id, Str(e, "name") ?? id, Str(e, "role") ?? "", Str(release, "kind") ?? "node", nodes,
                Unsold: True("heldBack") || True("internal")));
        }
        return members;
    }

    /// <summary>The installed staff, or nothing when there is none or it does not read (a fresh machine has none).</summary>
    public static IReadOnlyList<StaffMember> Installed(Places p)
    {
        var file = Path.Combine(p.App, "staff.json");
        try
        {
            // A missing file is a normal fresh machine and gives an empty list.
            return File.Exists(file) ? Parse(File.ReadAllText(file)) : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable or malformed JSON gives the same empty list as none, so setup goes on.
            return [];
        }
    }

    /// <summary>
    /// The installed staff plus the bundled agents it lacks: a bundled agent is added only when
    /// its id is valid and not already in the staff (an entry already there keeps its own), and
    /// as sold, with no node candidates of its own.
    /// </summary>
    public static IReadOnlyList<StaffMember> Known(IReadOnlyList<StaffMember> staff, Bundle? bundle)
    {
        // The list is copied, so the caller's list is never changed.
        var all = staff.ToList();
        foreach (var r in bundle?.Agents ?? [])
        {
            // The match ignores case, so "Foo" in the bundle does not add a second entry beside
            // "foo" from staff.json.
            if (ValidId(r.Id) && !all.Any(m => m.Id.Equals(r.Id, StringComparison.OrdinalIgnoreCase)))
            {
                // A bundled-only agent has no node candidates, so FindNode falls back to the
                // setup's copy or to PATH for it.
                all.Add(new(r.Id, r.Name, "", r.Kind, [], Unsold: false));
            }
        }
        return all;
    }

    /// <summary>Whether this agent's CLI is on this machine: for Talvevo, whether Castellan's install is found here.</summary>
    public static bool IsInstalled(StaffMember m, Places p) =>
        m.IsTalvevo ? TalvevoHere.Find(p).Installed : File.Exists(p.AgentCli(m.Id));

    /// <summary>One staff.json path, with its placeholders expanded (%USERPROFILE% and %LOCALAPPDATA% from the elevated user's profile, %ProgramFiles% from this process).</summary>
    public static string Expand(string s, Places p) =>
        Environment.ExpandEnvironmentVariables(s
            .Replace("%USERPROFILE%", p.Profile, StringComparison.OrdinalIgnoreCase)
            .Replace("%LOCALAPPDATA%", p.LocalAppData, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The node.exe to run with: this setup's own private copy first (unless left out), then the
    /// staff's own copies from staff.json, then what this setup's PATH resolves to.
    /// </summary>
    public static string? FindNode(Places p, IReadOnlyList<StaffMember> staff, string? path, bool withSetupNode = true) =>
        new[] { withSetupNode ? p.NodeExe : null }
            .Concat(staff.SelectMany(m => m.NodeCandidates).Select(n => Expand(n, p))
                .Where(n => withSetupNode || !string.Equals(n, p.NodeExe, StringComparison.OrdinalIgnoreCase)))
            .Concat((path ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(d => Path.Combine(d.Trim('"'), "node.exe")))
            .FirstOrDefault(File.Exists);

    /// <summary>A string property of an object, or nothing when it is not an object or the property is not a string.</summary>
    internal static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
