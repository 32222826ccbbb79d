using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Manor.Setup;

/// <summary>
/// Where Castellan's page is, and how to bring it up.
/// </summary>
internal static class Page
{
    public const int DefaultPort = 18585;

    /// <summary>
    /// The task an account's serve is logged on under: the account's form (cli.ts's pageTask), so
    /// accounts sharing one Windows install (Fast User Switching) don't take over each other's serve.
    /// </summary>
    public static string Task(Places p) => TaskNames.Of("Manor", "Home page", p);

    /// <summary>
    /// The port from this account's settings.json, or the default when none is set (cli.ts's port()).
    /// Users conventionally hand-edit this file with Windows's own Notepad, which writes it in UTF-16
    /// with a BOM: .NET decodes that fine. A file that can't be read gives the default.
    /// </summary>
    public static int Port(Places p)
    {
        try
        {
            if (!File.Exists(p.Settings)) return DefaultPort;
            using var doc = JsonDocument.Parse(File.ReadAllText(p.Settings).TrimStart('﻿'));
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("port", out var port)
                && port.TryGetInt32(out var n) && n >= 1024 && n <= 65535 ? n : DefaultPort;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { return DefaultPort; }
    }

    public static string Url(int port) => $"http://castellan.localhost:{port}/";

    public static readonly string OldTask = TaskNames.Old("Manor", "Home page");

    /// <summary>
    /// The address to open for this port: when this account's server.json names this port and carries a
    /// token, the serve is asked for a page-launch URL on the same port; otherwise, or on any trouble on the
    /// way, the plain <see cref="Url"/>.
    /// </summary>
    public static async Task<string> OpenAddressAsync(Places p, IMachine m, int port)
    {
        var url = Url(port);
        try
        {
            var file = Path.Combine(p.Home, "server.json");
            if (!File.Exists(file)) return url;
            var text = File.ReadAllText(file).TrimStart('﻿');
            using var server = JsonDocument.Parse(text);
            var o = server.RootElement;
            if (o.ValueKind != JsonValueKind.Object
                || !o.TryGetProperty("port", out var wp) || !wp.TryGetInt32(out var wrote) || wrote != port
                || !o.TryGetProperty("token", out var tk) || tk.ValueKind != JsonValueKind.String || tk.GetString() is not { } token
                || !Regex.IsMatch(token, "^[0-9A-Za-z_-]{16,200}$")) return url;
            using var ask = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/api/page-launch");
            ask.Content = new StringContent("{\"path\":\"/\"}", Encoding.UTF8, "application/json");
            ask.Headers.Add("X-Manor-Token", token);
            using var soon = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var r = await m.Http.SendAsync(ask, soon.Token);
            if (!r.IsSuccessStatusCode) return url;
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(soon.Token));
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String
                && Uri.TryCreate(u.GetString(), UriKind.Absolute, out var pl)
                && pl.Scheme == Uri.UriSchemeHttp && pl.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
                && pl.Port == port && pl.Query.Contains("launch=")) return pl.AbsoluteUri;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException or HttpRequestException or OperationCanceledException) { }
        return url;
    }

    /// <summary>
    /// Starts Castellan's page and waits up to <paramref name="wait"/> for it to answer. Null when it's up,
    /// otherwise why it isn't, in words that name where to look.
    /// </summary>
    public static async Task<string?> EnsureUpAsync(Places p, IMachine m, TimeSpan wait)
    {
        var port = Port(p);
        if (await m.PingAsync(port) == PageAnswer.Up) return null;
        var task = Task(p);
        var (run, reason) = m.Query(RealMachine.Schtasks, ["/Run", "/TN", task]);
        if (run != 0 && TaskNames.IsOwn(OldTask, m))
        {
            (run, reason) = m.Query(RealMachine.Schtasks, ["/Run", "/TN", OldTask]);
            task = OldTask;
        }
        if (run != 0) return $"Task Scheduler couldn't start Castellan's page ({task}): {reason}";
        var until = DateTime.UtcNow + wait;
        while (DateTime.UtcNow < until)
        {
            await m.Wait(TimeSpan.FromMilliseconds(500));
            if (await m.PingAsync(port) == PageAnswer.Up) return null;
        }
        return $"Castellan's page didn't answer within {wait.TotalSeconds:0} seconds at {Url(port)}."
            + $" Task Scheduler's {task} serves it: see its History there.";
    }
}

/// <summary>
/// The open command: bring Castellan's page up (if it isn't) and open it in the browser.
/// </summary>
internal sealed class OpenCommand(Places places, IMachine machine)
{
    public async Task<int> RunAsync()
    {
        var url = Page.Url(Page.Port(places));
        if (places.Sandbox)
        {
            Console.WriteLine(places.ManorInstalled
                ? $"Sandbox: would start {Page.Task(places)} if {url} doesn't answer, then open it in the browser."
                : "Sandbox: Castellan isn't installed in " + places.App + ", so this would say so in a message box.");
            return places.ManorInstalled ? 0 : 1;
        }
        if (!places.ManorInstalled)
        {
            machine.Tell("Castellan isn't installed on this PC (there's nothing in " + places.App + "). Run Castellan's setup to install it.", problem: true);
            return 1;
        }
        var failed = await Page.EnsureUpAsync(places, machine, TimeSpan.FromSeconds(20));
        if (failed != null) { machine.Tell(failed, problem: true); return 1; }
        machine.OpenInBrowser(await Page.OpenAddressAsync(places, machine, Page.Port(places)));
        return 0;
    }
}
