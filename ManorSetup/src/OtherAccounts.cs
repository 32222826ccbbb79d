using System.Text.Json;
using System.Text.Json.Serialization;

namespace Manor.Setup;

/// <summary>
/// Which other accounts on this PC have Castellan to themselves. Each account keeps one note here: its user
/// name, its own name when it has one, the profile folder its manor lives in, and whether it was set up for
/// everyone.
/// <para>
/// Notes live in ProgramData\Castellan\accounts, one file per account, named for the account's user.
/// </para>
/// </summary>
internal static class OtherAccounts
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    /// <summary>The folder the accounts' notes are kept in, under the PC's shared folder.</summary>
    public static string Dir(Places p) => Path.Combine(p.Shared, "accounts");

    private static string FileOf(Places p, string user) => Path.Combine(Dir(p), user.ToLowerInvariant() + ".json");

    /// <summary>
    /// Writes this account's note. An account that keeps Castellan in a folder of its own choosing keeps
    /// none. A note that can't be written is left unwritten.
    /// </summary>
    public static void Write(Places p, bool everyone, string name)
    {
        if (p.OwnHome) return;
        var user = TaskNames.Account(p.Profile);
        try
        {
            Directory.CreateDirectory(Dir(p));
            var entry = new Entry { User = user, Name = name, Profile = p.Profile, Everyone = everyone, At = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture) };
            File.WriteAllText(FileOf(p, user), JsonSerializer.Serialize(entry, Json) + "\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Removes this account's note, if it has one.</summary>
    public static void Remove(Places p)
    {
        if (p.OwnHome) return;
        try { File.Delete(FileOf(p, TaskNames.Account(p.Profile))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Accounts other than this one that have Castellan for themselves alone and whose profile folder is
    /// still in place, ordered by the name they're shown by. Notes that can't be read are skipped.
    /// </summary>
    public static IReadOnlyList<Entry> JustMe(Places p)
    {
        var me = TaskNames.Account(p.Profile);
        var found = new List<Entry>();
        try
        {
            if (!Directory.Exists(Dir(p))) return found;
            foreach (var file in Directory.EnumerateFiles(Dir(p), "*.json"))
            {
                Entry? entry;
                try { entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(file).TrimStart('﻿'), Json); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { continue; }
                if (entry == null || entry.Everyone || entry.User.Length == 0 || me.Equals(entry.User, StringComparison.OrdinalIgnoreCase)
                    || entry.Profile.Length == 0 || !Directory.Exists(entry.Profile))
                    continue;
                found.Add(entry);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return found.OrderBy(e => e.Shown, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>The accounts' shown names as one list ("a, b and c").</summary>
    public static string Names(IReadOnlyList<Entry> others)
    {
        var shown = others.Select(e => e.Shown).ToArray();
        return shown.Length > 1
            ? string.Join(", ", shown[..^1]) + " and " + shown[^1]
            : string.Concat(shown);
    }

    /// <summary>The choice's "just for me" paragraph for these accounts (names them).</summary>
    public static string JustMeText(IReadOnlyList<Entry> others)
        => Names(others) + " also " + (others.Count == 1 ? "has" : "have")
            + " Castellan on this PC, for themselves alone. Set up for everyone on this PC, your staff and theirs take turns:"
            + " only the account at the screen runs its staff, and their manor, staff and data stay as they are."
            + " Just me, your staff can't start while theirs are running.";

    /// <summary>"..., their Castellans each join it at their next sign-in, keeping their staff" (names them).</summary>
    public static string JoinText(IReadOnlyList<Entry> others)
        => Names(others) + (others.Count == 1
            ? "'s Castellan joins it at their next sign-in, keeping its staff, settings and data."
            : "'s Castellans each join it at their next sign-in, keeping their staff, settings and data.");

    /// <summary>One account's note.</summary>
    public sealed record Entry
    {
        /// <summary>The account's user name, in the form TaskNames.Account gives.</summary>
        public string User { get; init; } = "";
        /// <summary>The account's own name, when it has one: what the choice shows instead of the user name.</summary>
        public string Name { get; init; } = "";
        /// <summary>The account's profile folder.</summary>
        public string Profile { get; init; } = "";
        /// <summary>Whether it was set up for everyone on this PC.</summary>
        public bool Everyone { get; init; }
        /// <summary>When the note was written, UTC.</summary>
        public string At { get; init; } = "";

        /// <summary>The name the choice shows: the account's own name when there is one, the user name when not.</summary>
        public string Shown => string.IsNullOrWhiteSpace(Name) ? User : Name;
    }
}
