/*
 * Carries out setup's dealings with the operating system: starting processes, checking a local
 * page, opening URLs, writing and reading .lnk shortcuts, deleting files once this process has
 * ended, and showing message boxes. RunAsync streams a child's output lines to a callback as they
 * arrive, while Query collects all of it and gives up after a minute. RunElevatedAsync passes its
 * target through ThroughSelf, which swaps PowerShell for this executable with --admin in front;
 * Admin is a plain PowerShell runner. RemoveAfterExit builds a PowerShell script, encodes it, and
 * starts it with this process's standard handles made non-inheritable. Each shortcut method makes
 * its own COM object and releases it in finally.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Castellan.App;
using Castellan.Core;
using Castellan.Launcher;

namespace Manor.Setup;

/// <summary>Talk to the world - the network, a process, the disk. Only ever used by the entrance, where such a thing is actually correct.</summary>
internal sealed partial class RealMachine : IMachine
{
    /// <summary>
    /// The tools below get full paths under the system folder, so the file started is the one there
    /// rather than whatever PATH would find first.
    /// </summary>
    private static readonly string System32 = Environment.GetFolderPath(Environment.SpecialFolder.System);

    public static readonly string PowerShell = Path.Combine(System32, "WindowsPowerShell", "v1.0", "powershell.exe");
    public static readonly string Conhost = Path.Combine(System32, "conhost.exe");
    public static readonly string Schtasks = Path.Combine(System32, "schtasks.exe");

    /// <summary>
    /// Used only by PingAsync. A page that gives no answer within two seconds ends in
    /// TaskCanceledException and so counts as not up.
    /// </summary>
    private static readonly HttpClient Local = new() { Timeout = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// Kept apart from Local: its fifteen-minute timeout and automatic decompression of gzip,
    /// deflate and Brotli apply to whatever callers send through it.
    /// </summary>
    public HttpClient Http { get; } = new(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromMinutes(15) };

    /// <summary>
    /// Both streams feed one callback under a lock, so output never runs on two threads at once and
    /// never runs after this method has returned.
    /// </summary>
    public async Task<int> RunAsync(string file, IReadOnlyList<string> args, string cwd, IReadOnlyDictionary<string, string> env, Action<string> output)
    {
        var info = new ProcessStartInfo(file)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = cwd,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var a in args) info.ArgumentList.Add(a);
        // A null value removes that variable from the inherited environment; any other value adds
        // it or overrides it.
        foreach (var (k, v) in env) { if (v is null) info.Environment.Remove(k); else info.Environment[k] = v; }
        using var process = new Process { StartInfo = info };
        var done = false;
        var gate = new object();
        var outEnd = new TaskCompletionSource();
        var errEnd = new TaskCompletionSource();
        // Null data marks the end of a stream. The done flag drops any line that arrives after the
        // method has given up waiting.
        void Read(string? s, TaskCompletionSource end)
        {
            if (s is null) { end.TrySetResult(); return; }
            lock (gate) if (!done) output(s);
        }
        process.OutputDataReceived += (_, e) => Read(e.Data, outEnd);
        process.ErrorDataReceived += (_, e) => Read(e.Data, errEnd);
        process.Start();
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        while (!process.HasExited) await Task.Delay(200);
        await Task.WhenAny(Task.WhenAll(outEnd.Task, errEnd.Task), Task.Delay(3000));
        lock (gate) done = true;
        return process.ExitCode;
    }

    /// <summary>
    /// Standard input is closed at once, so a child that reads input gets end of stream rather than
    /// waiting.
    /// </summary>
    public (int Code, string Output) Query(string file, IReadOnlyList<string> args)
    {
        // The same contract as RunAsync's, which says clearly that a process is given nothing.
        var info = new ProcessStartInfo(file)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        };
        foreach (var a in args) info.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(info)!;
            p.StandardInput.Close();
            // Both pipes are read in the background, so they keep draining while the wait below
            // runs its minute.
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            // On timeout the whole process tree is killed; InvalidOperationException means it
            // exited in the meantime. The answer then carries code 1 and stdout plus a note,
            // without stderr. On a normal exit it carries stdout followed by stderr, trimmed.
            if (!p.WaitForExit(60_000))
            {
                try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return (1, output.Result + "(gave no answer within a minute)");
            }
            return (p.ExitCode, (output.Result + err.Result).Trim());
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            // The file could not be started, for example because it does not exist; the system's
            // message becomes the output.
            return (1, e.Message);
        }
    }

    public async Task<int> RunElevatedAsync(string file, IReadOnlyList<string> args)
    {
        (file, args) = ThroughSelf(file, args, Environment.ProcessPath);
        // The runas verb needs UseShellExecute, which cannot take ArgumentList, so the arguments
        // are joined into one quoted string. No output is captured.
        var info = new ProcessStartInfo(file)
        {
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            Arguments = string.Join(' ', args.Select(CommandLine.Quote))
        };
        try
        {
            using var p = Process.Start(info);
            // Null where no new process was started.
            if (p is null) return 1;
            await p.WaitForExitAsync();
            return p.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == LamplighterGuard.Declined)
        {
            // A declined elevation prompt returns the native error code itself, so callers can
            // tell refusal apart from other start failures, which return 1.
            return LamplighterGuard.Declined;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return 1;
        }
    }

    /// <summary>PowerShell is started through our own executable, with `--admin' in front of its arguments; anything else is started as it is.</summary>
    public static (string File, IReadOnlyList<string> Args) ThroughSelf(string file, IReadOnlyList<string> args, string? self)
    {
        // For example, with args ["-File","x.ps1"] and self "C:\app\setup.exe", PowerShell becomes
        // ("C:\app\setup.exe", ["--admin","-File","x.ps1"]). The match is on the full path,
        // ignoring case, so a bare "powershell.exe" passes through unchanged, as does anything
        // when self is null.
        return self is not null && string.Equals(file, PowerShell, StringComparison.OrdinalIgnoreCase)
            ? (self, ["--admin", .. args])
            : (file, args);
    }

    /// <summary>Runs PowerShell with these arguments and returns its exit code, or 127 where it could not be started.</summary>
    public static int Admin(IReadOnlyList<string> args)
    {
        // Nothing is redirected, so the child shares this process's standard handles; the call
        // blocks until it exits.
        var info = new ProcessStartInfo(PowerShell) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = System32 };
        foreach (var a in args) info.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(info)!;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return 127;
        }
    }

    public async Task<PageAnswer> PingAsync(int port)
    {
        try
        {
            using var response = await Local.GetAsync($"http://127.0.0.1:{port}/api/ping");
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var json = doc.RootElement;
            // The body must be a JSON object whose app is "manor". A non-string app makes
            // GetString throw InvalidOperationException, which is caught below as None.
            if (json.ValueKind != JsonValueKind.Object || !json.TryGetProperty("app", out var app) || app.GetString() != "manor") return PageAnswer.None;
            // Updating is reported even when the status code is a failure; only otherwise does the
            // status decide between Up and None.
            if (json.TryGetProperty("updating", out var updating) && updating.ValueKind == JsonValueKind.True) return PageAnswer.Updating;
            return response.IsSuccessStatusCode ? PageAnswer.Up : PageAnswer.None;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return PageAnswer.None;
        }
    }

    public void OpenInBrowser(string url)
    {
        // The shell opens the URL with its registered handler. Start may return null when no new
        // process is made; either way nothing is kept.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>A text as a single-quoted PowerShell string, its single quotes doubled.</summary>
    internal static string Quote(string s)
    {
        // Besides the ASCII apostrophe, the four typographic single quotes are doubled too,
        // because PowerShell treats them as quote marks as well. For example, O'Brien becomes
        // 'O''Brien'.
        var quotes = "'‘’‚‛";
        var text = new StringBuilder(s.Length + 2).Append('\'');
        foreach (var c in s) text.Append(quotes.Contains(c) ? "" + c + c : c);
        return text.Append('\'').ToString();
    }

    public void CreateShortcut(Shortcut shortcut)
    {
        // Save needs the folder to exist, so it is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut.Path)!);
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(shortcut.Target);
            link.SetArguments(shortcut.Arguments);
            // An icon such as "app.exe,2" is split into file and index.
            var (iconFile, iconIndex) = IconLocation(shortcut.Icon);
            link.SetIconLocation(iconFile, iconIndex);
            link.SetWorkingDirectory(shortcut.WorkingDir);
            link.SetDescription(shortcut.Description);
            // The AppId is stamped before Save so that it is written into the file.
            if (shortcut.AppId is not null) Castellan.Launcher.AppId.Stamp(link, shortcut.AppId);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(shortcut.Path, true);
        }
        finally
        {
            // Releases the COM object now rather than at finalization.
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>The AppUserModelID the shortcut carries, or null where it has none or cannot be read.</summary>
    internal static string? ReadAppId(string lnk)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(lnk, 0);
            return Castellan.Launcher.AppId.Read(link);
        }
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            Marshal.FinalReleaseComObject(link);
        }
    }

    public (string Target, string Arguments)? ReadShortcut(string lnk)
    {
        // A missing file returns null before any COM object is made. Errors other than the three
        // caught below propagate.
        if (!File.Exists(lnk)) return null;
        var link = (IShellLinkW)new ShellLink();
        try
        {
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(lnk, 0);
            // 32K-character buffers leave room for long paths and argument strings.
            var target = new StringBuilder(32 * 1024);
            link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
            var arguments = new StringBuilder(32 * 1024);
            link.GetArguments(arguments, arguments.Capacity);
            return (target.ToString(), arguments.ToString());
        }
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            Marshal.FinalReleaseComObject(link);
        }
    }

    internal static (string File, int Index) IconLocation(string icon)
    {
        var i = icon.LastIndexOf(',');
        // "C:\a\app.exe,3" gives ("C:\a\app.exe", 3) and "x.dll,-101" gives index -101. "app.exe",
        // ",3" (comma at 0) and "a,b" (not a number) all give the whole string with 0.
        return i > 0 && int.TryParse(icon.AsSpan(i + 1), out var index) ? (icon[..i], index) : (icon, 0);
    }

    /// <summary>
    /// The script is sent as base64 of UTF-16LE, so it needs no command-line quoting. The profile
    /// is skipped, no prompts are shown, and execution policy is bypassed for this run.
    /// </summary>
    internal static string[] Encoded(string script) => ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand",
        Convert.ToBase64String(Encoding.Unicode.GetBytes(script))];

    public void RemoveAfterExit(IReadOnlyList<string> paths, string? emptyFolder, int? after = null)
    {
        var info = new ProcessStartInfo(PowerShell) { UseShellExecute = false, CreateNoWindow = true };
        // The script gets this process's id so it waits for this process to end before deleting
        // anything.
        foreach (var a in Encoded(RemoveAfterExitScript(Environment.ProcessId, paths, emptyFolder, after))) info.ArgumentList.Add(a);
        KeepStdHandles();
        Process.Start(info)?.Dispose();
    }

    /// <summary>
    /// The script waits up to 300 s for pid, and then for after if one was given. It makes up to 15
    /// passes 2 s apart, deleting whatever still exists and stopping once nothing is left, so files
    /// that stay locked for a while get retried. LiteralPath keeps wildcard characters in paths
    /// literal. The folder is removed only if it exists and has no entries, hidden ones included.
    /// </summary>
    internal static string RemoveAfterExitScript(int pid, IReadOnlyList<string> paths, string? emptyFolder, int? after = null) => $$"""
        $ErrorActionPreference = 'SilentlyContinue'
        Wait-Process -Id {{pid}} -Timeout 300{{(after is int a ? $"\nWait-Process -Id {a} -Timeout 300" : "")}}
        $paths = @({{string.Join(", ", paths.Select(Quote))}})
        for ($try = 0; $try -lt 15; $try++) {
          $left = @($paths | Where-Object { Test-Path -LiteralPath $_ })
          if ($left.Count -eq 0) { break }
          foreach ($p in $left) { Remove-Item -LiteralPath $p -Recurse -Force }
          Start-Sleep -Seconds 2
        }
        {{(emptyFolder is null ? "" : "$folder = " + Quote(emptyFolder) + "\nif ((Test-Path -LiteralPath $folder) -and -not (Get-ChildItem -LiteralPath $folder -Force)) { Remove-Item -LiteralPath $folder -Force }")}}
        """;

    /// <summary>Clears the inherit flag on the three standard handles, so the process started after this holds none of them.</summary>
    private static void KeepStdHandles()
    {
        // -10, -11 and -12 are the standard input, output and error handles. Mask 1 is the inherit
        // flag, set here to 0, and null or invalid handles are skipped.
        foreach (var which in new[] { -10, -11, -12 })
        {
            var h = GetStdHandle(which);
            if (h != IntPtr.Zero && h != new IntPtr(-1)) SetHandleInformation(h, 1, 0);
        }
    }

    public void Tell(string text, bool problem)
    {
        // 0x30 shows the warning icon and 0x40 the information icon. The box has no owner and
        // blocks until it is dismissed.
        MessageBoxW(IntPtr.Zero, text, "Castellan", (uint)(problem ? 0x30 : 0x40));
    }

    public Task Wait(TimeSpan t)
    {
        return Task.Delay(t);
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int which);

    [DllImport("kernel32.dll")]
    private static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);

    /// <summary>
    /// COM calls these methods by their slot in the interface, so they must stay in this order,
    /// unused ones included.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
        void Resolve(IntPtr window, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
