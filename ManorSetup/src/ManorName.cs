using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Castellan.Core;

namespace Manor.Setup;

/// <summary>Whose manor this is called - the only thing a person is told to type, so it has to say exactly what is allowed and why.</summary>
internal static class ManorName
{
    /// <summary>Long enough for any name and its manor word, short enough to fit on a sign.</summary>
    public const int Longest = 60;

    /// <summary>
    /// Must be kept in step with Longest.
    /// </summary>
    public const string Rule = "1 to 60 characters";

    public static bool Valid(string? name)
    {
        var n = name?.Trim();
        // The length is counted after trimming, and control characters are refused anywhere inside
        // the name.
        return n is { Length: > 0 and <= Longest } && !n.Any(char.IsControl);
    }

    /// <summary>The first name of the signed-in user; falls back to the account name where no display name is available.</summary>
    public static string ForThisUser() => FirstName(DisplayName()) ?? Environment.UserName;

    /// <summary>The first word of whatever this user calls themselves.</summary>
    public static string? FirstName(string? display)
    {
        var name = (display ?? "").Trim();
        // "Smith, John" reads last-name-first everywhere this machine shows a name, including the Start menu.
        if (name.Contains(',')) name = name[(name.IndexOf(',') + 1)..].Trim();
        var first = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        // A word with no letter, a domain-style backslash or an email at-sign is no first name;
        // null sends the caller to the fallback.
        return first.Length > 0 && first.Any(char.IsLetter) && !first.Contains('\\') && !first.Contains('@') ? first : null;
    }

    [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetUserNameEx(int format, StringBuilder name, ref int size);

    /// <summary>The account's display name, not the sign-in; null where there is none.</summary>
    private static string? DisplayName()
    {
        try
        {
            // 3 is NameDisplay.
            const int display = 3;
            var size = 256;
            var name = new StringBuilder(size);
            // A display name longer than the buffer makes the call fail, and null is returned.
            return GetUserNameEx(display, name, ref size) ? name.ToString() : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>A sensible starting point for someone who has used none before - their name with its initial up and the manor word attached.</summary>
    public static string Suggested(string user)
    {
        var name = user.Trim();
        // Used also when the user name is only spaces.
        if (name.Length == 0) return "My Manor";
        name = char.ToUpperInvariant(name[0]) + name[1..];
        // "James" gives "James' Manor", "Anna" gives "Anna's Manor".
        var suggested = name.EndsWith('s') ? name + "' Manor" : name + "'s Manor";
        // A suggestion over the limit would fail Valid, so the fixed name is offered instead.
        return suggested.Length > Longest ? "My Manor" : suggested;
    }

    public static string? Read(Places places)
    {
        try
        {
            if (!File.Exists(places.Settings)) return null;
            // A byte-order mark left in the text would make the parser fail, so it is trimmed
            // first.
            using var doc = JsonDocument.Parse(File.ReadAllText(places.Settings).TrimStart('\uFEFF'));
            // A name that is missing, not a string or not Valid counts as no name; a valid one is
            // returned trimmed.
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String && Valid(n.GetString())
                ? n.GetString()!.Trim()
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
