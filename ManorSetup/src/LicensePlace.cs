using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Manor.Setup;

/// <summary>
/// A PC's place on its license: the holder token this install wrote down, and giving the place back
/// to the Exchequer when the install goes.
/// </summary>
internal static class LicensePlace
{
    /// <summary>How long the call to the Exchequer waits before it is set aside.</summary>
    public static readonly TimeSpan WaitAtMost = TimeSpan.FromSeconds(15);

    /// <summary>The Exchequer's address.</summary>
    public const string ExchequerUrl = "https://api.licensing.example";

    /// <summary>
    /// How to give a place back later, and the path to having it freed if the PC is going for good.
    /// </summary>
    private const string FreeItElsewhere =
        "To give it back later, install Castellan on this PC again and uninstall it once it can reach the Exchequer; "
        + "if this PC is going for good, write to support@licensing.example and we'll free its place.";

    /// <summary>The Exchequer's address: MANOR_EXCHEQUER_URL where it is set, otherwise the constant.</summary>
    public static string ExchequerBase() => Environment.GetEnvironmentVariable("MANOR_EXCHEQUER_URL") is { Length: > 0 } set ? set.TrimEnd('/') : ExchequerUrl;

    /// <summary>The holder token — the bearer token written to <c>licence.json</c> in the install's home, when there is one.</summary>
    public static string? Token(Places places) => Token(places.Home);

    /// <summary>Same, reading the record out of the folder that holds it.</summary>
    public static string? Token(string folder)
    {
        var path = Path.Combine(folder, "licence.json");
        if (!File.Exists(path))
            return null;

        try
        {
            // A leading byte-order mark is stripped first, since JsonDocument.Parse rejects it in
            // a string.
            using var document = JsonDocument.Parse(File.ReadAllText(path).TrimStart('\uFEFF'));
            // Anything but an object with a non-empty string "token" counts as no token, so an
            // empty or malformed record never reaches the Exchequer.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("token", out var token)
                && token.ValueKind == JsonValueKind.String
                && token.GetString() is { Length: > 0 } granted
                    ? granted
                    : null;
        }
        catch (JsonException)
        {
            // A corrupt record is treated like a missing one: the uninstall goes on without giving
            // the place back.
            return null;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Give this PC's place on the license back, and forget the token locally once the Exchequer has taken it.
    /// </summary>
    public static Task<string?> GiveBackAsync(Places places, HttpClient http, string? origin, TimeSpan? timeout = null)
        => GiveBackAsync(places.Home, http, origin, timeout);

    /// <summary>Same, reading the token out of the folder that holds it.</summary>
    public static async Task<string?> GiveBackAsync(
        string folder,
        HttpClient http,
        string? origin,
        TimeSpan? timeout = null)
    {
        var token = Token(folder);
        // With no token there is nothing to give back and nothing to tell the user, so null means
        // silence.
        if (token is null)
            return null;

        // This PC has a place, but there is no Exchequer to give it back to: say so rather than
        // staying silent.
        if (origin is null)
            return "This PC holds a license, but the Exchequer is switched off in this Castellan, so its place wasn't given back. "
                + FreeItElsewhere;

        // The timeout is per call, measured from here, so building the request and waiting for the
        // answer share one budget of 15 seconds unless the caller passes another.
        using var cts = new CancellationTokenSource(timeout ?? WaitAtMost);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, origin + "/api/v1/deactivate");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.UserAgent.ParseAdd("Manor");
            request.Headers.Accept.ParseAdd("application/json");

            using var response = await http.SendAsync(request, cts.Token);

            // Only a success or a 401 deletes the local record; any other status leaves the token
            // in place so a later uninstall can try again.
            return response.IsSuccessStatusCode
                ? Forget(folder, "This PC gave its place on its license back, for another PC to use.")
                : response.StatusCode == HttpStatusCode.Unauthorized
                    // Given back already — a place that's gone is what was asked for, so the record
                    // goes with it rather than being treated as a failure.
                    ? Forget(folder, "This PC's place on its license was given back already.")
                    : $"The Exchequer answered HTTP {(int)response.StatusCode}, so this PC's place on its license wasn't given back; the uninstall carries on. {FreeItElsewhere}";
        }
        catch (Exception exc) when (exc is HttpRequestException or OperationCanceledException or IOException)
        {
            // A timeout surfaces as OperationCanceledException, whose own message says nothing
            // useful, so it gets a plain wording instead.
            var why = exc is OperationCanceledException ? "the connection timed out" : exc.Message;
            return "Castellan couldn't reach the Exchequer (" + why + "), so this PC's place on its license wasn't given back; the uninstall carries on. "
                + "To give it back later, install Castellan on this PC again and uninstall it once it can reach the Exchequer; "
                + "if this PC is going for good, write to support@licensing.example and we'll free its place.";
        }
    }

    /// <summary>
    /// What to say when something covered by the license is still installed: the PC keeps its place,
    /// and how to give it back.
    /// </summary>
    public static string? KeepsPlace(IReadOnlyList<string> failed, IReadOnlyList<string> own)
    {
        var remaining = failed.Concat(own).ToList();

        if (remaining.Count == 0)
            return null;

        // "is" agrees with a single name, "are" with a list.
        var singular = remaining.Count == 1;

        // Joins names as a spoken list: ["A", "B", "C"] gives "A, B and C"; a single name stands
        // alone.
        var what = singular ? remaining[0] : string.Join(", ", remaining.Take(remaining.Count - 1)) + " and " + remaining[^1];
        var itStays = $"This PC keeps its place on the license: {what} {(singular ? "is" : "are")} still installed here, and the license covers {(singular ? "it" : "them")}.";

        // Failed uninstalls come first in the list and decide the advice: rerunning the uninstall
        // can clear them, while the caller's own items need reinstalling Castellan.
        return failed.Count > 0
            ? itStays + " Run the uninstall again from Settings > Apps: once the staff are gone, it gives the place back."
            : itStays + " Once " + (singular ? "it's" : "they're") + " uninstalled, install Castellan again and uninstall it, which gives the place back, or write to support@licensing.example.";
    }

    /// <summary>
    /// Returns the message whatever happens to the file, so a deletion failure never turns a freed
    /// place into an error.
    /// </summary>
    private static string? Forget(string folder, string said)
    {
        try
        {
            File.Delete(Path.Combine(folder, "licence.json"));
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // Left behind: a record that can't be deleted doesn't change what the Exchequer said.
        }

        return said;
    }

}
