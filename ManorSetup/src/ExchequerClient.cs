using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Manor.Setup;

// ---------------------------------------------------------------------------
// ExchequerClient — talking to the license service over the network.
//
// What leaves this PC when this client runs: the address, at most one code or
// key you typed, your email, and this device's id, name, architecture and
// hardware answer.
// ---------------------------------------------------------------------------
internal sealed class ExchequerClient
{
    // The JSON bodies out: nulls left off.
    private static readonly JsonSerializerOptions Lean = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient http;

    public ExchequerClient(HttpClient http, string origin)
    {
        this.http = http;
        Origin = origin;
    }

    /// <summary>The service's address, without a trailing slash.</summary>
    public string Origin { get; }

    /// <summary>How long any one call waits for an answer before calling the network dead.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A client for <see cref="LicensePlace.ExchequerBase"/>, carrying this launch's ad tags.
    /// </summary>
    public static ExchequerClient For(HttpClient http, AdTags? tags = null)
        => new ExchequerClient(http, LicensePlace.ExchequerBase())
        {
            Tags = tags,
        };

    /// <summary>This device, as the link calls send it.</summary>
    private static object Body(DeviceInfo d) => new { deviceId = d.Id, deviceName = d.Name, deviceArch = d.Arch };

    /// <summary>
    /// This device with the <see cref="Hardware"/> callback's fresh answer, as the
    /// sign-in and activation calls send it.
    /// </summary>
    private object WithHardware(DeviceInfo d) => new { deviceId = d.Id, deviceName = d.Name, deviceArch = d.Arch, deviceHardware = Hardware!() };

    /// <summary>
    /// Reads this PC's hardware answer for the device body; by default
    /// <see cref="LicenseFiles.TrialHardware"/>.
    /// </summary>
    public Func<string?>? Hardware { get; init; } = LicenseFiles.TrialHardware;

    /// <summary>The ad tags of this launch, sent with the code ask and the code sign-in.</summary>
    public AdTags? Tags { get; init; }

    public static readonly TimeSpan CodeGap = TimeSpan.FromMinutes(1);

    public static readonly TimeSpan LinkWait = TimeSpan.FromMinutes(11);

    /// <summary>The most a freshness check waits, whatever <see cref="Timeout"/> says.</summary>
    public static readonly TimeSpan CheckAtMost = TimeSpan.FromSeconds(10);

    // -------------------------------------------------------------------
    // The email route: sign-in and activation-when-you-typed-the-email.
    // -------------------------------------------------------------------

    /// <summary>
    /// Asks the service to email a code. Returns the service's own words, or a
    /// plain default when it had none.
    /// </summary>
    public async Task<string> SendCodeAsync(string email, DeviceInfo device)
    {
        using JsonDocument sent = await CallAsync("/signin/start", new { email, device = WithHardware(device), trial = true, utm = Tags?.Body() });

        // An empty or missing "message", or a message that is not a string, falls back to the
        // default text.
        return sent.RootElement.TryGetProperty("message", out JsonElement m) && m.ValueKind == JsonValueKind.String && m.GetString() is { Length: > 0 } said
            ? said
            : "A code is on its way to that email. It works for 10 minutes.";
    }

    /// <summary>Signs this PC in with the code that arrived by email.</summary>
    public Task<Granted> SignInAsync(string email, string code, DeviceInfo device)
        => GrantAsync("/signin/verify", new { email, code, device = WithHardware(device), trial = true, utm = Tags?.Body() });

    // -------------------------------------------------------------------
    // The website hand-off — signing in through the browser.
    // -------------------------------------------------------------------

    /// <summary>
    /// The opening handshake. The service's answer (<c>/link/start</c>) carries:
    /// <c>code</c>, <c>secret</c>, <c>url</c> — the page to open — and
    /// <c>interval</c> (whole seconds, 1–30, default 3 when the service omits it).
    /// </summary>
    public async Task<BrowserLink> StartLinkAsync(DeviceInfo device)
    {
        using JsonDocument minted = await CallAsync("/link/start", new { device = Body(device) });
        JsonElement r = minted.RootElement;

        string? code = Str(r, "code");
        string? secret = Str(r, "secret");
        string? url = Str(r, "url");
        if (code is not { Length: > 0 } || secret is not { Length: > 0 } || url is not { Length: > 0 })
        {
            throw new ExchequerRefusal(502, "bad-answer", "The license service's answer had no sign-in code in it. Try again in a minute, or sign in with your email.", Array.Empty<Holder>(), null);
        }

        // TryGetInt32 fails for a fractional or out-of-range number as well as a missing field,
        // and each of those falls back to 3.
        int interval = r.TryGetProperty("interval", out var iv) && iv.TryGetInt32(out int seconds)
            ? Math.Clamp(seconds, 1, 30)
            : 3;

        // The interval is whole seconds clamped to 1–30, so a missing or non-integer value gives 3
        // seconds and an answer of 120 gives 30.
        return new BrowserLink(code, secret, url, TimeSpan.FromSeconds(interval));
    }

    /// <summary>
    /// One <c>/link/poll</c> answer. Returns the email+proof once approval is
    /// complete, <c>null</c> while still pending. Throws
    /// <see cref="ExchequerRefusal"/> for a refusal, and when an approved answer
    /// has nothing in it.
    /// </summary>
    public async Task<LinkApproval?> PollLinkAsync(BrowserLink link, DeviceInfo device, CancellationToken ct = default)
    {
        using JsonDocument answered = await CallAsync("/link/poll", new { secret = link.Secret, device = Body(device) }, ct);
        JsonElement r = answered.RootElement;

        // Any status other than "approved", including a missing one, counts as still pending
        // rather than as an error.
        if (Str(r, "status") != "approved")
        {
            return null;
        }

        string? email = Str(r, "email");
        string? proof = Str(r, "proof");
        if (email is not { Length: > 0 } || proof is not { Length: > 0 })
        {
            throw new ExchequerRefusal(502, "bad-answer", "The license service's answer had no sign-in in it. Start the sign-in again, or sign in with your email.", Array.Empty<Holder>(), null);
        }

        return new LinkApproval(email, proof);
    }

    /// <summary>
    /// Waits until approval. Polls pause for the link's interval between tries,
    /// and a transient failure (any <see cref="ExchequerRefusal"/> with status 0
    /// or ≥ 500) loses just THAT try; any other refusal ends the wait.
    /// </summary>
    public async Task<LinkApproval> WaitForLinkAsync(BrowserLink link, DeviceInfo device, CancellationToken ct, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        delay ??= Task.Delay;

        for (;;)
        {
            // The pause comes before the first poll too, so even an instant approval is seen one
            // interval after the start, at the earliest.
            await delay(link.Interval, ct);

            try
            {
                LinkApproval? answer = await PollLinkAsync(link, device, ct);
                if (answer is not null)
                {
                    return answer;
                }
            }
            catch (ExchequerRefusal e) when (e.Status == 0 || e.Status >= 500)
            {
                // A dropped packet or a service hiccup is not the answer.
            }
        }
    }

    /// <summary>
    /// Signs this PC in from the email proof the browser returned — the same
    /// grant as <c>/signin/verify</c>.
    /// </summary>
    public Task<Granted> SignInWithLinkAsync(LinkApproval approved, DeviceInfo device)
        => GrantAsync("/signin/verify", new { email = approved.Email, proof = approved.Proof, device = WithHardware(device), trial = true });

    /// <summary>Signs in again with the ticket a refusal carried.</summary>
    public Task<Granted> SignInAgainAsync(string email, string ticket, DeviceInfo device)
        => GrantAsync("/signin/verify", new { email, ticket, device = WithHardware(device) });

    /// <summary>
    /// A key you typed here, announced as this machine's — the same grant as
    /// signing in.
    /// </summary>
    public Task<Granted> ActivateKeyAsync(string key, DeviceInfo device)
        => GrantAsync("/activate", new { key, device = WithHardware(device) });

    /// <summary>
    /// An install token, sent on the same <c>/activate</c> route as
    /// <see cref="ActivateKeyAsync"/>.
    /// </summary>
    public Task<Granted> ActivateInstallTokenAsync(string installToken, DeviceInfo device)
        => GrantAsync("/activate", new { installToken, device = WithHardware(device) });

    // -------------------------------------------------------------------
    // Freshness — GET /api/v1/licence, the bearer's own licence.
    // -------------------------------------------------------------------

    /// <summary>
    /// Asks for the bearer's current licence, waiting at most
    /// <see cref="CheckAtMost"/>. <c>null</c> when the token is refused.
    /// </summary>
    public async Task<string?> FreshLicenseAsync(string token)
    {
        // The smaller of Timeout and CheckAtMost wins: with the default Timeout of 30 seconds the
        // check waits 10, with a Timeout of 5 it waits 5.
        using var cts = new CancellationTokenSource(Timeout < CheckAtMost ? Timeout : CheckAtMost);

        using var req = new HttpRequestMessage(HttpMethod.Get, Origin + "/api/v1/licence");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.UserAgent.ParseAdd("Manor");
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        try
        {
            using HttpResponseMessage res = await http.SendAsync(req, cts.Token);
            // A 401 is read as this token no longer being accepted, so null is returned instead of
            // a refusal. The body is never read on this path.
            if (res.StatusCode == HttpStatusCode.Unauthorized)
            {
                return null;
            }

            string text = await res.Content.ReadAsStringAsync(cts.Token);

            if (!res.IsSuccessStatusCode)
            {
                throw new ExchequerRefusal((int)res.StatusCode, "http-" + (int)res.StatusCode, $"The license service answered HTTP {(int)res.StatusCode}.", Array.Empty<Holder>(), null);
            }

            // The licence is read as "licence", with "license" accepted as an
            // alternate spelling.
            using var doc = JsonDocument.Parse(text);
            string? licence = doc.RootElement.ValueKind == JsonValueKind.Object
                && (doc.RootElement.TryGetProperty("licence", out JsonElement lic) || doc.RootElement.TryGetProperty("license", out lic))
                && lic.ValueKind == JsonValueKind.String
                ? lic.GetString()
                : null;

            if (!string.IsNullOrEmpty(licence))
            {
                return licence;
            }

            // This refusal passes the catch filter below unchanged, because ExchequerRefusal is
            // none of the caught types.
            throw new ExchequerRefusal(502, "bad-answer", "The Exchequer's answer had no license in it.", Array.Empty<Holder>(), null);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException or JsonException)
        {
            throw new ExchequerRefusal(0, "unreachable", "Castellan couldn't reach its license service (" + (e is OperationCanceledException ? "the connection timed out" : e.Message) + ").", Array.Empty<Holder>(), null);
        }
    }

    // -------------------------------------------------------------------
    // A grant: the token and the licence the service handed back.
    // -------------------------------------------------------------------
    private async Task<Granted> GrantAsync(string route, object body)
    {
        using JsonDocument minted = await CallAsync(route, body);
        JsonElement r = minted.RootElement;

        // GetString throws InvalidOperationException when token or licence is present but not a
        // string or null; that exception is not turned into a refusal.
        string? token = r.TryGetProperty("token", out JsonElement t) ? t.GetString() : null;
        string? licence = r.TryGetProperty("licence", out JsonElement l) ? l.GetString() : null;

        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(licence))
        {
            throw new ExchequerRefusal(502, "bad-answer", "The Exchequer's answer had no license in it. Try again in a minute.", Array.Empty<Holder>(), null);
        }

        return new Granted(token, licence);
    }

    // -------------------------------------------------------------------
    // The wire.
    //
    // POST, JSON out and JSON in. Everything that can go wrong becomes a refusal:
    // the network failed and never said no, or the service said no.
    // -------------------------------------------------------------------
    /// <returns>The parsed answer; the caller disposes it.</returns>
    private async Task<JsonDocument> CallAsync(string route, object body, CancellationToken ct = default)
    {
        // The linked source joins the caller's cancellation with the per-call Timeout, so either
        // one stops the send and the read.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);

        using var req = new HttpRequestMessage(HttpMethod.Post, Origin + "/api" + "/v1" + route)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, Lean), Encoding.UTF8, "application/json"),
        };

        req.Headers.UserAgent.ParseAdd("Manor");
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        HttpResponseMessage res;
        string text;
        try
        {
            res = await http.SendAsync(req, cts.Token);
            text = await res.Content.ReadAsStringAsync(cts.Token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            // Aborted by US is not unreachable: a click already asked to stop
            // throws OperationCanceled (caught by the caller as abandonment).
            ct.ThrowIfCancellationRequested();

            string why = e is OperationCanceledException ? "the connection timed out" : e.Message;
            throw new ExchequerRefusal(0, "unreachable", "Castellan couldn't reach its license service (" + why + "). Check this PC is online, then try again.", Array.Empty<Holder>(), null);
        }

        using (res)
        {
            JsonDocument? parsed = null;
            // A body that is not JSON leaves parsed null, so even a 2xx without JSON becomes a
            // refusal below.
            try { parsed = JsonDocument.Parse(text); } catch (JsonException) { /* not JSON at all */ }

            if (res.IsSuccessStatusCode && parsed is not null)
            {
                // Caller owns the parsed document and disposes it after reading — the
                // `using (res)` above only covers the HttpResponseMessage, not this path.
                return parsed;
            }

            // The refusal code is the body's "error" string when there is one, otherwise "http-"
            // plus the status, as in "http-404".
            string code = parsed is { RootElement.ValueKind: JsonValueKind.Object } root2 && root2.RootElement.TryGetProperty("error", out var e2) && e2.ValueKind == JsonValueKind.String
                ? e2.GetString()!
                : "http-" + (int)res.StatusCode;

            string self = parsed is { RootElement.ValueKind: JsonValueKind.Object } root4 && root4.RootElement.TryGetProperty("message", out var m2) && m2.ValueKind == JsonValueKind.String && m2.GetString() is { Length: > 0 } said
                ? said
                : $"The license service answered HTTP {(int)res.StatusCode}. Try again in a minute.";

            var holders = new List<Holder>();
            string? ticket = null;
            DateTimeOffset? retryAt = null;

            if (parsed is { RootElement.ValueKind: JsonValueKind.Object } answer)
            {
                JsonElement root = answer.RootElement;
                if (root.TryGetProperty("devices", out var d) && d.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement h in d.EnumerateArray())
                    {
                        holders.Add(HolderOf(h));
                    }
                }
                if (root.TryGetProperty("ticket", out var t) && t.ValueKind == JsonValueKind.String)
                {
                    ticket = t.GetString();
                }
                // throttled — the body names when to try again as retryAt.
                if (root.TryGetProperty("retryAt", out var r) && DateTimeOffset.TryParse(r.ValueKind == JsonValueKind.String ? r.GetString() : null, out var when))
                {
                    retryAt = when;
                }
            }

            // On every refusal path the parsed document is disposed here, before throwing, since
            // no caller ever receives it.
            parsed?.Dispose();
            throw new ExchequerRefusal((int)res.StatusCode, code, self, holders, ticket) { RetryAt = retryAt };
        }
    }

    /// <summary>One device a refusal named as already holding the licence.</summary>
    private static Holder HolderOf(JsonElement h)
    {
        // A holder entry that is not an object gives null for every field, so it still yields a
        // Holder with an empty id, an empty arch and the placeholder name.
        string? Field(string name) => h.ValueKind == JsonValueKind.Object ? Str(h, name) : null;

        DateTimeOffset? When(string name) => DateTimeOffset.TryParse(Field(name), out DateTimeOffset at) ? at : null;

        string? name = Field("name");
        return new Holder(Field("id") ?? "", name is { Length: > 0 } ? name : "a PC with no name", Field("arch") ?? "", When("activatedAt"), When("lastSeenAt"));
    }

    /// <summary>A string field of an answer, or null when it is absent or not a string.</summary>
    private static string? Str(JsonElement r, string name)
        => r.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
