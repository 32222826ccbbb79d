using System.Text.Json;
using System.Text.RegularExpressions;

namespace Manor.Setup;

// The terms this setup was built under: terms.txt, published at this address and carried inside this exe.
internal static partial class Terms
{
    // The published address of this document.
    public const string Url = "https://selraro.example/terms";

    private static string? text;
    /// <summary>
    /// Read once and cached; a setup built without terms.txt throws on first use, not at start.
    /// </summary>
    public static string Text => text ??= Carried();

    private static string Carried()
    {
        using var stream = typeof(Terms).Assembly.GetManifestResourceStream("terms.txt");
        return stream is null ? throw new InvalidOperationException("This setup carries no license terms (terms.txt): it was built without them.")
            : new StreamReader(stream).ReadToEnd();
    }

    // The line giving the date these terms took effect. Empty where there is none.
    public static string Effective
    {
        get
        {
            Match line = EffectiveLine().Match(Text);
            // Only a line beginning "Effective " at the start of a line counts; the first one
            // wins.
            return line is not null && line.Success ? line.Value.Trim() : "";
        }
    }

    // The account's record of acceptance, kept as a file in its home.
    public static string AcceptedFile(Places places) => Path.Combine(places.Home, "terms.json");

    // Record what this account accepted, and forget an earlier record of being asked.
    public static void KeepAccepted(Places places, string setup, string how)
    {
        try
        {
            Directory.CreateDirectory(places.Home);
            // The time is UTC in a fixed format such as "2024-05-01T09:30:00Z", independent of the
            // machine's culture.
            File.WriteAllText(AcceptedFile(places), JsonSerializer.Serialize(new {
                effective = Effective,
                accepted = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                setup,
                how,
            }) + "\n");
            // The asked record goes only after the accepted one is written, so a failed write
            // leaves the earlier record in place.
            File.Delete(AskedFile(places));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    public static string AskedFile(Places places) => Path.Combine(places.Home, "terms-asked.json");

    // Offered and not accepted: recorded, unless this account has accepted already.
    public static void KeepAsked(Places places, string setup)
    {
        try
        {
            // An acceptance already on file is never shadowed by a later offer.
            if (File.Exists(AcceptedFile(places))) return;
            Directory.CreateDirectory(places.Home);
            File.WriteAllText(AskedFile(places), JsonSerializer.Serialize(new { effective = Effective, offered = Url, setup }) + "\n");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException) { }
    }

    [GeneratedRegex("^Effective [^\\r\\n]+", RegexOptions.Multiline)]
    private static partial Regex EffectiveLine();
}
