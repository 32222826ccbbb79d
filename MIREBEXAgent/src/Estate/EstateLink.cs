using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MIREBEX.Agent.Estate;

/// <summary>
/// Talvevo inside the Estate: the gateway's token, and Castellan's list of the other PCs. Castellan keeps the Estate and consent, so Talvevo only reads them and stays out of the files. The Estate is off until the person turns "Other PCs" on, and Talvevo says that straight rather than speaking of machines it can't reach.
/// </summary>
internal static partial class EstateLink
{
    public const string PeerHeader = "x-castellan-peer";
    internal const string PeerNameHeader = "x-castellan-peer-name";
    public const string Agent = "talvevo";
    public const string Who = "Talvevo";

    private static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
        UseProxy = false
    }) { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Tests only: stands in for the wire so the Estate can be exercised without the Estate.</summary>
    internal static Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>>? SendOverride;

    // What JavaScript's String.prototype.trim treats as white space.
    private static readonly char[] JsSpace =
    [
        '\t', '\n', '\u000B', '\u000C', '\r', ' ', '\u00A0', '\u1680', '\u2000', '\u2001', '\u2002', '\u2003', '\u2004',
        '\u2005', '\u2006', '\u2007', '\u2008', '\u2009', '\u200A', '\u2028', '\u2029', '\u202F', '\u205F', '\u3000', '\uFEFF'
    ];

    /// <summary>
    /// Throws on invalid bytes instead of substituting U+FFFD, which is how a bad name becomes null
    /// rather than garbled text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>server.json on this PC, or null if Castellan isn't running here. The token is validated before it's trusted: it travels in a header, so a token that isn't the gateway's shape is refused.</summary>
    internal static (int Port, string Token)? ManorServer()
    {
        var folder = Manor.Folder;
        if (folder is null) return null;
        try
        {
            var markerPath = Path.Combine(folder, "server.json");
            if (!File.Exists(markerPath)) return null;
            using var parsed = JsonDocument.Parse(File.ReadAllText(markerPath));
            var root = parsed.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A port outside 1..65535, a non-integer, or no port at all becomes 0, which the check
            // below rejects.
            var port = root.TryGetProperty("port", out var portEl) && portEl.TryGetInt32(out var number) && number is > 0 and < 65536 ? number : 0;
            var token = root.TryGetProperty("token", out var tokenEl) && tokenEl.ValueKind == JsonValueKind.String ? tokenEl.GetString() : null;
            // Any failed check returns null, so a malformed server.json is treated as Castellan
            // not being here.
            return port > 0 && token is not null && token.Length >= 16 && TokenShape().IsMatch(token) ? (port, token) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    // The token travels in a header, so it's held to the same shape the gateway mints (base64url, nothing that needs escaping).
    [GeneratedRegex("^[0-9A-Za-z_-]{16,200}$")]
    private static partial Regex TokenShape();

    /// <summary>
    /// "\z" rather than "$" so a trailing newline can't slip through as part of a valid id.
    /// </summary>
    [GeneratedRegex("^[0-9A-Za-z-]{1,64}\\z")]
    private static partial Regex PcId();

    /// <summary>The other PC that's asking, read from what Castellan's gateway said it was: its answer carries that PC's id and name, so a name never has to be guessed. Null when the peer id isn't a single header-safe token.</summary>
    public static Pc? AskerOf(Microsoft.AspNetCore.Http.HttpRequest request)
        => AskerOf(request.Headers[PeerHeader], request.Headers[PeerNameHeader]);

    /// <summary>Who's asking, from the id and the encoded name Castellan's gateway says it was. The id has to be the same single token Castellan requires of any PC, so a name with nothing usable in it still identifies its PC, and only a malformed id is no answer at all.</summary>
    internal static Pc? AskerOf(string? id, string? name)
    {
        if (id is null || !PcId().IsMatch(id)) return null;
        // A name that fails to decode reads as empty, and so does one that is only white space
        // once trimmed; either way the PC keeps its id and gets the generic name.
        var raw = name is null ? "" : DecodeUriComponent(name)?.Trim(JsSpace) ?? "";
        // Names are capped at 80 characters here, the same cap the Estate list applies to peer
        // names.
        if (raw.Length > 80) raw = raw[..80];
        return new Pc(id, raw.Length > 0 ? raw : "Another of your PCs");
    }

    // Decodes what JavaScript's encodeURIComponent produced, strictly: '%' then two hex. Null for anything else (a stray '%', or bytes that aren't valid UTF-8), which the caller treats as no name, so a bad name never becomes an imagined one.
    internal static string? DecodeUriComponent(string s)
    {
        // With no '%' there is nothing to decode, so the string comes back as it is without
        // allocating.
        if (!s.Contains('%')) return s;
        StringBuilder result = new(s.Length);
        List<byte> run = [];
        var i = 0;
        while (i < s.Length)
        {
            if (s[i] != '%') { result.Append(s[i++]); continue; }
            run.Clear();
            // Each '%' starts a three-character escape, so a run of adjacent escapes is collected
            // whole before decoding; one multi-byte UTF-8 character arrives as several escapes,
            // e.g. "%C3%A9" is two bytes that decode together to "é" and would fail if decoded one
            // at a time.
            for (; i < s.Length && s[i] == '%'; i += 3)
            {
                // A '%' without two characters after it leaves hi at -1, and lo then stays -1 too,
                // so a truncated escape like "ab%4" yields null instead of reading past the end.
                int hi = i + 2 < s.Length ? Hex(s[i + 1]) : -1, lo = hi >= 0 ? Hex(s[i + 2]) : -1;
                if (lo < 0) return null;
                run.Add((byte)(hi * 16 + lo));
            }
            try { result.Append(StrictUtf8.GetString([.. run])); }
            catch (DecoderFallbackException) { return null; }
        }
        return result.ToString();
    }

    /// <summary>
    /// OR-ing with 0x20 folds 'A'..'F' onto 'a'..'f' so both cases parse; 'B' gives 11, '7' gives
    /// 7, and anything else gives -1.
    /// </summary>
    private static int Hex(char c) => c >= '0' && c <= '9' ? c - '0' : (c | 0x20) is >= 'a' and <= 'f' ? (c | 0x20) - 'a' + 10 : -1;
    /// <summary>A question to another PC's Talvevo, by that PC's id: Castellan's link makes it, on this PC's behalf.</summary>
    public static string PeerPath(string pc, string route) => $"/api/peers/{Uri.EscapeDataString(pc)}/agents/{Agent}/{route.TrimStart('/')}";

    /// <summary>GET through the gateway: a request line only, <paramref name="range"/> being how a manifest asks for just the few bytes it can verify. Nothing is buffered; a file's verification streams it later.</summary>
    public static async Task<HttpResponseMessage> AskAsync(string pathAndQuery, CancellationToken ct, System.Net.Http.Headers.RangeHeaderValue? range = null)
    {
        HttpRequestMessage request = new(HttpMethod.Get, pathAndQuery);
        request.Headers.TryAddWithoutValidation(PeerHeader, Agent);
        if (range is not null) request.Headers.Range = range;
        // The override sees the request before the port and token are added, so tests never need a
        // server.json.
        if (SendOverride is { } sendOverride) return await sendOverride(request, ct);
        if (ManorServer() is not { } server) throw new EstateMissing("Castellan isn't running on this PC");
        // The path is first given as a relative URI so the override can use it; the real address
        // is only filled in once the gateway's port is known.
        request.RequestUri = new($"http://127.0.0.1:{server.Port}{pathAndQuery}");
        request.Headers.TryAddWithoutValidation("x-token", server.Token);
        // ResponseHeadersRead returns as soon as the headers arrive, leaving the body unread for
        // the caller to stream.
        return await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
    }

    /// <summary>The same question asked where there is no event loop to await on. Exactly one of the two is used per request.</summary>
    public static HttpResponseMessage Ask(string pathAndQuery, CancellationToken ct, System.Net.Http.Headers.RangeHeaderValue? range = null)
    {
        HttpRequestMessage request = new(HttpMethod.Get, pathAndQuery);
        request.Headers.TryAddWithoutValidation(PeerHeader, Agent);
        if (range is not null) request.Headers.Range = range;
        if (SendOverride is { } sendOverride) return sendOverride(request, ct).GetAwaiter().GetResult();
        if (ManorServer() is not { } server) throw new EstateMissing("Castellan isn't running on this PC");
        request.RequestUri = new($"http://127.0.0.1:{server.Port}{pathAndQuery}");
        request.Headers.TryAddWithoutValidation("x-token", server.Token);
        return Client.Send(request, HttpCompletionOption.ResponseHeadersRead, ct);
    }

    public static async Task<(int Status, JsonDocument? Body)> GetJsonAsync(string pathAndQuery, TimeSpan timeout, CancellationToken ct, int limit = 64 * 1024 * 1024)
    {
        // Linked so that either the caller's cancellation or the timeout ends both the request and
        // the body read.
        using var done = CancellationTokenSource.CreateLinkedTokenSource(ct);
        done.CancelAfter(timeout);
        using HttpResponseMessage response = await AskAsync(pathAndQuery, done.Token);
        byte[] body = await ReadLimitedAsync(response.Content, limit, done.Token);
        JsonDocument? doc = null;
        // An empty or unparsable body yields a null document with the status still reported, so
        // callers can act on the status alone.
        try { doc = body.Length == 0 ? null : JsonDocument.Parse(body); } catch (JsonException) { }
        return ((int)response.StatusCode, doc);
    }

    // A peer's answer is held to a limit, read in full: a JSON document only matters whole.
    private static async Task<byte[]> ReadLimitedAsync(HttpContent content, int limit, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct);
        using var held = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // The check comes before the write, so the held bytes never exceed the limit; a limit
            // of 1 MiB rejects a body of 1 MiB plus one byte.
            if (held.Length + read > limit) throw new InvalidDataException("its answer was too long");
            held.Write(buffer, 0, read);
        }
        return held.ToArray();
    }

    public sealed record EstatePc(string Id, string Name, bool Here, bool? HasTalvevo);
    public sealed record EstateView(bool? On, List<EstatePc> Pcs, string? Problem);

    /// <summary>Castellan's own record of the Estate, read through the gateway. A failure is one honest line, never a wrong list.</summary>
    public static async Task<EstateView> ReadEstateAsync(CancellationToken ct)
    {
        // Checked before sending so a missing gateway gets its own message; the override skips
        // this so tests can run without one.
        if (SendOverride is null && ManorServer() is null) return new(null, [], "Castellan isn't set up on this PC, so Talvevo can't reach your other PCs.");
        try
        {
            var (status, body) = await GetJsonAsync("/api/peers", TimeSpan.FromSeconds(5), ct, 1024 * 1024);
            // EstateFrom copies what it needs into records, so disposing the document afterwards
            // is fine.
            using (body)
                return EstateFrom(Agent, Who, status, body?.RootElement);
        }
        catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException or InvalidDataException or EstateMissing) && !ct.IsCancellationRequested)
        {
            return EstateFrom(Agent, Who, null, null);
        }
    }

    /// <summary>The Estate as this PC's Castellan says it is, put in words a person can act on. Callers pass their own agent id and name. <paramref name="status"/> is null when nothing answered at all.</summary>
    internal static EstateView EstateFrom(string agent, string who, int? status, JsonElement? said)
    {
        // 404 is taken to mean the gateway has no /api/peers route at all.
        if (status == 404) return new(null, [], "This Castellan is too old for the Estate: it updates itself soon.");
        if (status is not (>= 200 and <= 299) || said is not { ValueKind: JsonValueKind.Object } resp)
            return new(null, [], $"Castellan didn't answer, so {who} can't reach your other PCs now.");
        List<EstatePc> pcs = [];
        if (resp.TryGetProperty("peers", out var peers) && peers.ValueKind == JsonValueKind.Array)
            foreach (JsonElement p in peers.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.Object) continue;
                // Entries missing a string id or name are skipped instead of failing the whole
                // list.
                if (Str(p, "id") is not { } id || Str(p, "name") is not { } name) continue;
                var here = p.TryGetProperty("here", out var h) && h.ValueKind == JsonValueKind.True;
                // With no version the PC's agents are unknown, so null; with a version, true only
                // if the agents list names this agent's id.
                bool? has = Str(p, "version") is null ? null : p.TryGetProperty("agents", out var ag) && ag.ValueKind == JsonValueKind.Array && ag.EnumerateArray().Any(a => a.ValueKind == JsonValueKind.Object && Str(a, "id") == agent);
                pcs.Add(new(id, name.Length > 80 ? name[..80] : name, here, has));
            }
        // The list is kept even when the Estate is off, so callers can still show which PCs are
        // known.
        if (!resp.TryGetProperty("on", out var on) || on.ValueKind != JsonValueKind.True)
            return new(false, pcs, "The Estate is off on this PC: turn on Other PCs under The estate in Castellan, here and on the PC whose NPU to use.");
        var problem = Str(resp, "problem");
        // An empty problem string counts as no problem.
        return problem?.Length > 0 ? new(true, pcs, $"The Estate isn't working on this PC: {problem}") : new(true, pcs, null);
    }

    // A field that's missing or isn't a string reads as null rather than being crashed on.
    internal static string? Str(JsonElement o, string name) => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/// <summary>Castellan isn't running at all, which a caller answers with the host's own list rather than pretending to reach anything.</summary>
internal sealed class EstateMissing(string message) : Exception(message);
