using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MIREBEX.Agent;

/// <summary>The Windows registry behind <see cref="IGameRegistry"/>: keys named from their hive
/// (HKLM\… or HKCU\…), read in the 64-bit view so WOW6432Node is only read where it is named.</summary>
#pragma warning disable CA1416
internal sealed class WindowsRegistry : IGameRegistry
{
    public string? Value(string key, string name)
    {
        using var k = Open(key);
        // Numbers come back in words: a DWORD of 1 reads "1".
        return k?.GetValue(name) switch
        {
            null => null,
            string s => s,
            var v => Convert.ToString(v, CultureInfo.InvariantCulture),
        };
    }

    public IReadOnlyList<string> SubKeys(string key)
    {
        using var k = Open(key);
        return k?.GetSubKeyNames() ?? [];
    }

    private static RegistryKey? Open(string key)
    {
        var cut = key.IndexOf('\\');
        var hive = key[..cut] switch
        {
            "HKLM" => RegistryHive.LocalMachine,
            "HKCU" => RegistryHive.CurrentUser,
            var other => throw new ArgumentException("Not a hive this reads: " + other, nameof(key)),
        };
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        return root.OpenSubKey(key[(cut + 1)..]);
    }
}
#pragma warning restore CA1416

/// <summary>Whether this copy runs from its Microsoft Store (MSIX) package.</summary>
internal static class StorePackage
{
    private const int NoPackage = 15700; // APPMODEL_ERROR_NO_PACKAGE

    public static bool IsPackaged
    {
        get
        {
            var length = 0;
            return GetCurrentPackageFullName(ref length, IntPtr.Zero) != NoPackage;
        }
    }

    [DllImport("kernel32.dll")]
    private static extern int GetCurrentPackageFullName(ref int length, IntPtr name);
}
