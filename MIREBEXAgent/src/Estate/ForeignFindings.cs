namespace MIREBEX.Agent.Estate;

using System.Text.Json;

// The duplicates another PC found, kept on disk so the find doesn't vanish
using static System.Text.Json.JsonSerializer;

using static AgentPaths;
using static ReportBuilder;
using static AgentConfig;
using static CloudFiles;
using static System.IO.Path;

/// <summary>
/// Groups found on another PC, stored in this PC's own terms and read back only at the same version
/// and build.
/// </summary>
internal sealed record ForeignFindings(
    int V,
    string FromId,
    string FromName,
    string Build,
    DateTime ScannedAtUtc,
    List<ReportGroup> Groups,
    DateTime? FinishedUtc = null)
{
    public const int Version = 1;

    public DateTime FoundUtc(DateTime? written = null)
    {
        // The other PC's end time wins, then the file's write time, then the scan start; none may
        // come before the scan start, so a clock that ran behind never dates a find before it
        // began.
        var at = FinishedUtc ?? written ?? ScannedAtUtc;
        return at < ScannedAtUtc ? ScannedAtUtc : at;
    }

    static readonly StampedFile<ForeignFindings> Saved = new(
        json => Deserialize<ForeignFindings>(json, Json)!,
        f => f with
        {
            // One list shared between the list and the report would move the moment
            // either is edited; each keeps its own
            Groups = f.Groups?
                       .ConvertAll(static g => g with { Items = [.. g.Items] })
                  ?? new()
        });

    // When the caller doesn't carry the scan's own stamp, this is the next best thing
    public static DateTime? Written()
    {
        try
        {
            var f = new FileInfo(FilePath);
            return f.Exists ? f.LastWriteTimeUtc : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static string FilePath => Combine(Home, "remote-findings.json");

    // Only a file written by this build is something we can honestly reuse
    public static ForeignFindings? Load() =>
        LoadAny() is { Build: var built } f && built == AppBuild.Current ? f : null;

    // Whatever is there, as long as it is of the version this binary reads; one we
    // cannot read counts as none
    public static ForeignFindings? LoadAny()
    {
        try
        {
            // A file with another V is treated as absent rather than misread.
            return Saved.Read(FilePath) is { V: Version } f ? f : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            // A missing or locked file is left as is; deleting is a best effort.
            File.Delete(FilePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Save() => WriteAtomic(FilePath, Serialize(this, Json));

    // The same duplicates, re-signed by where they live on this PC: a group is kept
    // only if every item is listed here at the byte count the other PC saw
    public static ForeignFindings From(Pc from, RemoteFindings found,
                                       IReadOnlyDictionary<string, ListedFile> listed,
                                       DateTime? finished = null)
    {
        var groups = new List<ReportGroup>();
        foreach (var g in found.Groups ?? [])
        {
            // A group needs two items to be a duplicate, and the kept copy must exist here too.
            if (g.Items is not { Count: >= 2 } items || !listed.ContainsKey(g.KeepPath))
                continue;

            var reached = new List<ReportItem>(items.Count);

            // Every item, or the group is left out
            foreach (var x in items)
            {
                // One absent or resized item ends the walk, so the count check below drops the
                // whole group.
                if (!listed.TryGetValue(x.Path, out var file) || file.Size != x.Size)
                    break;

                reached.Add(x with
                {
                    Name = GetFileName(file.Path),
                    Folder = GetDirectoryName(file.Path) ?? "",
                    Synced = IsSynced(file.Path)
                });
            }

            if (reached.Count != items.Count)
                continue;

            // FoundOn marks the group as another PC's find for the page.
            groups.Add(g with
            {
                // Recomputed from the paths we hold rather than the other PC's key
                Key = GroupKey([.. reached.Select(static i => i.Path)]),
                Items = reached,
                FoundOn = from.Name
            });
        }

        // Written at Version, the one Load reads back.
        return new(Version, from.Id, from.Name, found.Build, found.ScannedAtUtc, groups, finished ?? found.EndedUtc);
    }
}
