using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Manor.Setup;

// A browser keeps its bookmarks in a file it assumes only it will ever write,
// and while it is running it writes that file back at you - so this edits
// only the browsers that are closed.
internal static class Bookmarks
{
    /// <summary>
    /// These three phrases are shared with the wizard's own text, so a change here changes what the
    /// user reads there too.
    /// </summary>
    public const string OnTheBar = "on the bookmarks bar";
    public const string NotWritten = "(--dry-run: not written)";
    public const string LeftOpen = "is open, so it's left alone";

    public sealed record Browser(string Name, string Process, string UserData);

    public enum Result
    {
        Added = 0,
        Already = 1,
        Open = 2,
        Failed = 3,
    }

    /// <summary>
    /// Fixed order; AddEverywhere reports browsers in this order. UserData is each browser's
    /// default user-data folder under local app data.
    /// </summary>
    public static IReadOnlyList<Browser> Known(Places places) =>
    [
        new("Microsoft Edge", "msedge",
            Path.Combine(places.LocalAppData, "Microsoft", "Edge", "User Data")),
        new("Google Chrome", "chrome",
            Path.Combine(places.LocalAppData, "Google", "Chrome", "User Data")),
        new("Brave", "brave",
            Path.Combine(places.LocalAppData, "BraveSoftware", "Brave-Browser", "User Data")),
        new("Vivaldi", "vivaldi",
            Path.Combine(places.LocalAppData, "Vivaldi", "User Data")),
    ];

    public static IEnumerable<string> Profiles(Browser b)
    {
        if (!Directory.Exists(b.UserData)) yield break;
        // "Default" and the "Profile N"s hold bookmarks; "System Profile",
        // "Guest Profile" and kin do not.
        foreach (var dir in Directory.EnumerateDirectories(b.UserData))
        {
            var name = Path.GetFileName(dir);
            if (name == "Default" || name.StartsWith("Profile ", StringComparison.Ordinal))
                yield return dir;
        }
    }

    /// <summary>
    /// Each Process returned holds a handle, so all are disposed before the count is read; a
    /// browser counts as running if any process by that name exists.
    /// </summary>
    public static bool Running(string process)
    {
        var found = Process.GetProcessesByName(process);
        foreach (var p in found) p.Dispose();
        return found.Length > 0;
    }

    // One line per browser that has a profile.
    public static List<(string Browser, Result Result, string Trace)> AddEverywhere(
        Places places, string name, string url, bool dry,
        Func<string, bool>? running = null)
    {
        // The check can be passed in so the open-browser path can be driven without a real browser
        // running.
        running ??= Running;
        var lines = new List<(string, Result, string)>();
        foreach (var b in Known(places))
        {
            var profiles = Profiles(b).ToList();
            if (profiles.Count == 0) continue;  // not installed, or never used
            if (running(b.Process))
            {
                // Open and untouched, so its own line says so, with how to
                // bookmark the page by hand.
                lines.Add((b.Name, Result.Open,
                    $"{b.Name} {LeftOpen}: on Castellan's page, Ctrl+D bookmarks it."));
                continue;
            }
            // A dry run only reads: a profile counts as Added when the page isn't in its file yet,
            // including when the file is missing or unreadable, since Already then gives false.
            var files = profiles.Select(p =>
                dry ? Already(Path.Combine(p, "Bookmarks"), url)
                        ? Result.Already : Result.Added
                    : AddTo(Path.Combine(p, "Bookmarks"), name, url)).ToList();
            // One failed profile makes the whole browser's line Failed, even if other profiles
            // were added; Added outranks Already.
            var made = files.Count(r => r == Result.Added);
            if (files.Contains(Result.Failed))
                // Said in the browser's name, not the file's; the profile's
                // bookmarks are left exactly as they were.
                lines.Add((b.Name, Result.Failed,
                    $"{b.Name}: its bookmarks couldn't be read or written, so they're left as they were."));
            else if (made > 0)
                lines.Add((b.Name, Result.Added,
                    $"{b.Name}: \"{name}\" {OnTheBar}" +
                    (profiles.Count > 1 ? $" of {made} of its {profiles.Count} profiles" : "") +
                    (dry ? " " + NotWritten : "") + "."));
            else
                lines.Add((b.Name, Result.Already, $"{b.Name}: bookmarked already."));
        }
        return lines;
    }

    // Is the page in this browser's file already - at any level?
    private static bool Already(string file, string url)
    {
        // Any read or parse failure means "not found", so a dry run reports Added rather than
        // stopping.
        try
        {
            return File.Exists(file) &&
                   JsonNode.Parse(File.ReadAllText(file)) is JsonObject root &&
                   Has(root["roots"], url);
        }
        catch (Exception e)
            when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    private static bool Has(JsonNode? node, string url)
    {
        if (node is JsonObject o)
        {
            // GetValue<string> throws InvalidOperationException when "type" or "url" is not a
            // string; the callers catch it.
            if (o["type"]?.GetValue<string>() == "url" &&
                o["url"]?.GetValue<string>() is { } u && SamePage(u, url))
                return true;
            // Walks every property, not just "children", so a match anywhere under roots counts,
            // including "other" and "synced".
            return o.Select(kv => kv.Value).Any(v => Has(v, url));
        }
        return node is JsonArray a && a.Any(v => Has(v, url));
    }

    // The same port, on a host that is either ours or the same host: the loopback names reach the
    // same server, and nothing else is ours to say is already there.
    private static bool SamePage(string a, string b)
    {
        // A stored bookmark that isn't an absolute URI never matches; scheme and path are ignored,
        // so any page on the same host and port counts as present.
        if (!Uri.TryCreate(a, UriKind.Absolute, out var x) ||
            !Uri.TryCreate(b, UriKind.Absolute, out var y)) return false;
        bool Ours(string host) => host is "castellan.localhost" or "manor.localhost"
                                  or "localhost" or "127.0.0.1";
        return x.Port == y.Port && (x.Host == y.Host || (Ours(x.Host) && Ours(y.Host)));
    }

    // Reads the JSON properly and swaps the file in whole, which is what a
    // browser does - unlike comma-counting, which cannot tell a bookmark
    // that has a comma in its name from one that has a child.
    public static Result AddTo(string file, string name, string url)
    {
        try
        {
            // A missing file gets a fresh tree; a present file whose top level isn't an object
            // fails rather than being replaced.
            var root = File.Exists(file)
                ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject
                    ?? throw new JsonException("not an object")
                : Empty();
            // Without a bookmark bar there is nowhere to add, so the file is left untouched.
            if (root["roots"] is not JsonObject roots ||
                roots["bookmark_bar"] is not JsonObject bar)
                return Result.Failed;
            // Checked across all roots, so a page already kept in another folder isn't added a
            // second time.
            if (Has(roots, url)) return Result.Already;

            if (bar["children"] is not JsonArray children)
                bar["children"] = children = [];
            // Ids must be unique across the whole tree, so the new one is one past the largest
            // anywhere, whichever folder it is in; e.g. ids up to 57 give 58.
            long max = MaxId(roots);
            children.Add(new JsonObject
            {
                ["date_added"] = (DateTime.UtcNow.ToFileTimeUtc() / 10).ToString(),
                ["guid"] = Guid.NewGuid().ToString(),
                ["id"] = (max + 1).ToString(),
                ["name"] = name,
                ["type"] = "url",
                ["url"] = url,
            });
            // The recorded checksum covers the old tree; a browser re-keys
            // rather than reject, and leaving it would be wrong in itself.
            root.Remove("checksum");

            // Written next to the file and swapped in.
            var next = file + ".castellan-new";
            File.WriteAllText(next, root.ToJsonString(new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
            }));
            // Replace swaps the new file over the old in one step, so the browser never sees a
            // half-written file; with no file to replace, Move puts it in place.
            if (File.Exists(file)) File.Replace(next, file, null);
            else File.Move(next, file);
            return Result.Added;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or
                                      JsonException or InvalidOperationException or FormatException)
        {
            return Result.Failed;
        }
    }

    /// <summary>
    /// Ids are stored as strings; one that doesn't parse counts as 0, and an empty tree gives 0, so
    /// the first id is 1.
    /// </summary>
    private static long MaxId(JsonNode node) => node switch
    {
        JsonObject o => Math.Max(long.TryParse(o["id"]?.ToString(), out var id) ? id : 0,
            o.Select(kv => MaxId(kv.Value)).DefaultIfEmpty(0).Max()),
        JsonArray a => a.Select(MaxId).DefaultIfEmpty(0).Max(),
        _ => 0,
    };

    private static JsonObject Empty()
    {
        static JsonObject Folder(string id, string name) => new()
        {
            ["children"] = new JsonArray(),
            ["date_added"] = (DateTime.UtcNow.ToFileTimeUtc() / 10).ToString(),
            ["date_modified"] = "0",
            ["guid"] = Guid.NewGuid().ToString(),
            ["id"] = id,
            ["name"] = name,
            ["type"] = "folder",
        };
        // The three standard roots, with ids 1 to 3, so a later MaxId starts past them.
        return new JsonObject
        {
            ["roots"] = new JsonObject
            {
                ["bookmark_bar"] = Folder("1", "Bookmarks bar"),
                ["other"] = Folder("2", "Other bookmarks"),
                ["synced"] = Folder("3", "Mobile bookmarks"),
            },
            ["version"] = 1,
        };
    }
}
