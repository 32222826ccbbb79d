using System.Diagnostics;
using System.Security;
using System.Text;

namespace MIREBEX.Agent;

/// <summary>A Windows notification, shown through Windows PowerShell's own WinRT toast API:
/// clicking it opens <c>url</c>.</summary>
internal static class Toast
{
    // Windows PowerShell's app id, which Windows knows without a shortcut of Talvevo's own.
    private const string AppId = @"{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}\WindowsPowerShell\v1.0\powershell.exe";

    public static async Task ShowAsync(string title, string body, string url)
    {
        var xml = $"<toast activationType=\"protocol\" launch=\"{SecurityElement.Escape(url)}\"><visual><binding template=\"ToastGeneric\">"
            + $"<text>{SecurityElement.Escape(title)}</text><text>{SecurityElement.Escape(body)}</text></binding></visual></toast>";
        var script = "[void][Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType = WindowsRuntime];"
            + "[void][Windows.Data.Xml.Dom.XmlDocument, Windows.Data.Xml.Dom.XmlDocument, ContentType = WindowsRuntime];"
            + "$x = New-Object Windows.Data.Xml.Dom.XmlDocument; $x.LoadXml('" + xml.Replace("'", "''") + "');"
            + "[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier('" + AppId + "').Show([Windows.UI.Notifications.ToastNotification]::new($x))";
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"))
            { UseShellExecute = false, CreateNoWindow = true };
        // -EncodedCommand takes the script as base64 of UTF-16LE, so no quoting can break it.
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) })
            info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        await p.WaitForExitAsync();
    }
}

/// <summary>The agent's own page on this PC.</summary>
internal static class ReviewServer
{
    public static string PageUrl(int port) => $"http://127.0.0.1:{port}/";
}
