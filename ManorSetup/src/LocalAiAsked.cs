using System;
using System.IO;
using System.Text.Json;

namespace Manor.Setup;

/// Whether setup has already asked its local AI question (<c>local-ai-asked.json</c> under Home).
/// The file holds the UTC time the question was asked; once it is written, the question is not
/// asked again.
internal static class LocalAiAsked
{
    /// The file path for a Home directory.
    public static string File(Places places) => System.IO.Path.Combine(places.Home, "local-ai-asked.json");

    /// Records that the question has been asked.
    public static void Leave(Places places)
    {
        // A failed write is swallowed, so the file may stay absent and the question be asked again
        // on a later run.
        try
        {
            var path = File(places);
            // UtcNow pairs with the literal Z suffix; HH gives a 24-hour clock and fff gives
            // milliseconds.
            var at = System.DateTime.UtcNow;
            System.IO.File.WriteAllText(path,
                System.Text.Json.JsonSerializer.Serialize(new { at = at.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture) }) + "\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best effort */ }
    }
}
