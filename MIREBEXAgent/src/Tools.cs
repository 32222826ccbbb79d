using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using MIREBEX.Core.Utils;

namespace MIREBEX.Agent;

/// <summary>One-shot runs of installed external tools, which keep their own stored credentials.</summary>
internal static class Tools
{
    public static readonly string? Gh = Find(@"gh.exe", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"GitHub CLI", "gh.exe"));
    // Windows only honours .cmd through PATHEXT when a command has no extension, so the full name is given.
    // Azure CLI's own install folders are the fallback.
    private static readonly string? Az = Find(@"az.cmd",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft SDKs", "Azure", "CLI2", "wbin", "az.cmd"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft SDKs", "Azure", "CLI2", "wbin", "az.cmd"));

    // Our PATH first, then the given fallbacks.
    private static string? Find(string name, params string[] also)
    {
        // An empty or missing PATH gives no directories, so only the fallbacks are tried; entries
        // that are not valid paths are skipped.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            try { if (File.Exists(Path.Combine(dir.Trim(), name))) return Path.Combine(dir.Trim(), name); }
            catch (ArgumentException) { }
        // The first fallback that exists wins; null when none does.
        return also.FirstOrDefault(File.Exists);
    }

    /// <summary>null when the tool is missing, fails or times out; otherwise its trimmed stdout.</summary>
    public static string? Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = ChildConsole.OwnConsole,
            RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Run(psi);
    }

    /// <summary>Azure DevOps's access token from the Azure CLI's login, or null when the CLI is missing or fails.</summary>
    public static string? AzureToken()
    {
        if (Az is null) return null;
        // The .cmd file is run through the command shell; /s with the outer quotes keeps the
        // quoted path to az intact.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe")
        {
            Arguments = $"/d /s /c \"\"{Az}\" account get-access-token --resource 499b84ac-1321-427f-aa17-267ca6975798 --query accessToken -o tsv\"",
            UseShellExecute = false, CreateNoWindow = ChildConsole.OwnConsole,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        return Run(psi);
    }

    /// <summary>Drain both pipes and kill on a 20s timeout, all inside try.</summary>
    private static string? Run(ProcessStartInfo psi)
    {
        // These keep gh from prompting, printing update notices or adding colour codes to the
        // output that is parsed.
        psi.Environment["GH_PROMPT_DISABLED"] = "1";
        psi.Environment["GH_NO_UPDATE_NOTIFIER"] = "1";
        psi.Environment["NO_COLOR"] = "1";
        try
        {
            using var p = Process.Start(psi)!;
            var err = p.StandardError.ReadToEndAsync();
            var stdout = p.StandardOutput.ReadToEndAsync();
            // Both pipes are read before waiting; a child that fills one pipe while nobody reads
            // it blocks and would hit the timeout.
            if (!p.WaitForExit(20_000)) { try { p.Kill(true); } catch { } return null; }
            // Stderr is drained only to keep the pipe flowing; its text is dropped.
            _ = err.Result;
            return p.ExitCode == 0 ? stdout.Result.Trim() : null;
        }
        catch (Exception e) when (e is IOException or System.ComponentModel.Win32Exception or InvalidOperationException) { return null; }
    }
}
