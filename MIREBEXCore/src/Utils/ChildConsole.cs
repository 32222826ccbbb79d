using System.Runtime.InteropServices;

namespace MIREBEX.Core.Utils;

/// <summary>Whether a console program started from here would open a console window of its own.</summary>
internal static class ChildConsole
{
    /// <summary>True when this process has no console for a child to share.</summary>
    public static bool OwnConsole => GetConsoleWindow() == IntPtr.Zero;

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();
}
