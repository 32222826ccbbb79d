using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Manor.Setup;

/// Framework hires queued for setup to prepare. They live in <c>setup-hires.json</c> under Home
/// as a JSON array of strings.
///
/// Entries are authored manifest ids (<c>git</c>, <c>dotnet10</c>, …). They are kept as the bare
/// strings written, so an id this version doesn't know is preserved verbatim rather than dropped.
internal static class PendingHires
{
    /// The file path for a Home directory.
    public static string File(Places places) => System.IO.Path.Combine(places.Home, "setup-hires.json");

    /// The authored hires, in queue order. Missing or garbage reads as empty.
    public static IReadOnlyList<string> Read(Places places)
    {
        try
        {
            if (!System.IO.File.Exists(File(places)))
                return [];
            // PowerShell's Set-Content -Encoding utf8 writes a BOM.
            var json = System.IO.File.ReadAllText(File(places)).TrimStart('\uFEFF');
            // A file holding JSON null deserializes to null and reads as an empty queue.
            return System.Text.Json.JsonSerializer.Deserialize<string[]>(json) ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable or malformed content is treated as no queue, not as an error.
            return [];
        }
    }

    /// Persists the queue: no file at all when it is empty, otherwise the array as JSON.
    public static void Write(Places places, IEnumerable<string> ids)
    {
        // Enumerated outside the try, so an exception from the caller's sequence reaches the
        // caller.
        var queue = ids.ToArray();
        try
        {
            if (queue.Length == 0)
            {
                // Deleting a file that does not exist does not throw, so clearing an already-empty
                // queue is harmless.
                System.IO.File.Delete(File(places));
                return;
            }
            // Home may not exist yet on first run.
            System.IO.Directory.CreateDirectory(places.Home);
            System.IO.File.WriteAllText(File(places), System.Text.Json.JsonSerializer.Serialize(queue) + "\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best effort */ }
    }
}
