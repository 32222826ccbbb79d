using System.Text;

namespace MIREBEX.Agent;

/// <summary>The launchers games are found under, as the games page names them.</summary>
internal static class GameLaunchers
{
    /// <summary>The launcher's name as a sentence uses it.</summary>
    public static string Name(string launcher) => launcher switch
    {
        "steam" => "Steam",
        "epic" => "the Epic Games Launcher",
        "gog" => "GOG Galaxy",
        "ubisoft" => "Ubisoft Connect",
        "battlenet" => "Battle.net",
        "xbox" => "the Xbox app",
        _ => "its launcher",
    };

    /// <summary>How to move a game of this launcher to another drive without it losing track of it.</summary>
    public static string MoveAdvice(string launcher) => launcher switch
    {
        "steam" => "Move it in Steam: Properties > Installed Files > Move install folder.",
        "xbox" => "Move it in the Xbox app: Manage > Files > Move.",
        "epic" or "gog" or "ubisoft" or "battlenet" =>
            "Uninstall it from " + Name(launcher) + ", then install it again on the other drive.",
        _ => "Move it with the tool that installed it, so that it still finds it.",
    };
}

/// <summary>Game folders in one spelling, so two spellings of one folder compare equal.</summary>
internal static class GameLibraries
{
    /// <summary>The full path without a trailing separator.</summary>
    public static string Full(string folder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Trim()));
}

internal static class GameScanner
{
    /// <summary>A name reduced to its words: lower case, marks such as ™ and ® and all
    /// punctuation gone, single spaces between.</summary>
    public static string SameName(string name)
    {
        var s = new StringBuilder(name.Length);
        foreach (var c in name.Normalize(NormalizationForm.FormKD).ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) s.Append(c);
            else if (char.IsWhiteSpace(c) || char.IsPunctuation(c) || char.IsSymbol(c)) s.Append(' ');
        }
        return string.Join(' ', s.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
