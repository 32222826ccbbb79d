/*
 * Records describe installed games and the cleanup rows shown for them, grouped into titled
 * categories, and GameReport holds one whole scan persisted as JSON under the agent home folder.
 * Load gives back a report only when the file exists, parses and was written by the current build;
 * otherwise callers get null. Update reloads from disk under a lock, edits the matching rows and
 * saves the whole report again.
 */
using System.IO;
using System.Text.Json;

namespace MIREBEX.Agent;

/// <summary>One installed game found, whichever launcher it lives under.</summary>
internal sealed record GameInstall(
    string Id, string Launcher, string AppId, string Name, string Folder, string Library,
    long Bytes, DateTime? LastPlayedUtc, DateTime? UpdatedUtc,
    string? Cover = null, string? CoverShape = null, string? Uninstall = null,
    GameWarning? Warning = null)
{
    public string Advice => GameLaunchers.MoveAdvice(Launcher);

    /// <summary>The caveat a launcher warns about before the button is pressed.</summary>
    public string? UninstallNote => GameUninstall.Note(Launcher, Uninstall);
}

internal sealed record GameItem(
    string Id, string Kind, string Name, string Location, List<string> Paths,
    long Bytes, DateTime? LastUsedUtc, bool Suggested, string? Blocked,
    string Detail, string? Removing,
    string? Launcher = null, string? Game = null, string? AppId = null,
    bool Info = false);

internal sealed record GameCategory(string Key, string Title, string Explain, List<GameItem> Items);

/// <summary>The whole scan, as one file this page reads back.</summary>
internal sealed class GameReport
{
    public DateTime ScannedAtUtc { get; set; }
    public double DurationSec { get; set; }
    public string Build { get; set; } = "";
    public List<GameInstall> Games { get; set; } = [];
    public List<string> Launchers { get; set; } = [];

    public List<GameCategory> Categories { get; set; } = [];

    public static string FilePath => Path.Combine(AgentPaths.Home, "game-report.json");

    /// <summary>Every row, whichever category it sits under.</summary>
    public IEnumerable<GameItem> Items => Categories.SelectMany(c => c.Items);

    /// <summary>
    /// A report from another build is treated like a missing one, so a stale file never reaches
    /// callers.
    /// </summary>
    public static GameReport? Load()
    {
        try
        {
            return File.Exists(FilePath)
                && JsonSerializer.Deserialize<GameReport>(File.ReadAllText(FilePath), AgentConfig.Json)
                    is { Build: var build } report && build == AppBuild.Current
                ? report
                : null;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // Read or parse failures also yield null rather than propagating.
            return null;
        }
    }

    public void Save() => AgentPaths.WriteAtomic(FilePath, JsonSerializer.Serialize(this, AgentConfig.Json));

    /// <summary>Puts one row back exactly where it was scanned, or removes it.</summary>
    public static void Update(string id, GameItem? replacement)
    {
        // The static gate serializes read-modify-write cycles within this process, so two
        // concurrent updates cannot overwrite each other's edits.
        lock (gate)
        {
            // Without a saved, current-build report there is nothing to edit.
            if (Load() is not { } report)
                return;

            // The loop does not stop at the first match, so an id present in several categories is
            // replaced or removed in each.
            foreach (var category in report.Categories)
            {
                var at = category.Items.FindIndex(x => x.Id == id);

                if (at < 0)
                    continue;

                if (replacement is null)
                    category.Items.RemoveAt(at);
                else category.Items[at] = replacement;
            }

            // The report is rewritten even when no row matched.
            report.Save();
        }
    }

    private static readonly object gate = new();
}
