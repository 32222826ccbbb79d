using System.Runtime.InteropServices;

namespace Manor.Setup;

internal sealed partial class RealMachine
{
    /// <summary>The shell's link object (CLSID_ShellLink), which IShellLinkW and IPersistFile are asked of.</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }
}
