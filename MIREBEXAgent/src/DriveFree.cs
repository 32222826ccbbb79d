using System.Runtime.InteropServices;

namespace MIREBEX.Agent;

/// <summary>One drive's free-space figures around an error, for the why
/// line. LaterUtc is when the Later figure was taken.</summary>
internal sealed record DriveFree(
    string Drive, long Before, long After,
    long? Later = null, DateTime? LaterUtc = null)
{
    /// <summary>
    /// Later is optional; when absent the line ends after the After figure, and LaterUtc is never
    /// shown here.
    /// </summary>
    public string Describe() =>
        $"{Drive} had {Format.Bytes(Before)} free, {Format.Bytes(After)} after"
        + (Later is { } l ? $" ({Format.Bytes(l)} later)" : "");
}

/// <summary>Free space comes from the kernel. One P/Invoke, no NuGet.</summary>
internal static class DriveSpace
{
    /// <summary>
    /// SetLastError keeps the Win32 error code readable through Marshal.GetLastWin32Error after a
    /// false return.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetDiskFreeSpaceEx(
        string directory, out ulong freeToCaller, out ulong total, out ulong totalFree);

    /// <summary>The drive containing a path and its free space. Null if
    /// there are no drive figures.</summary>
    public static (string Drive, long Free)? Of(string path)
    {
        // A path with no resolvable volume yields null rather than a drive with zero free, so
        // callers can tell "unknown" from "full".
        var vol = RealPath.VolumeOf(path);
        // The figure is bytes available to the calling user, which quotas can make smaller than
        // the volume's total free.
        return vol is null || Free(vol) is not { } free ? null : (vol, free);
    }

    /// <summary>Free bytes visible to the caller on a volume (drive root
    /// or share root). Null if the kernel refuses, e.g. a drive that has
    /// just gone away.</summary>
    public static long? Free(string drive) =>
        GetDiskFreeSpaceEx(drive, out var free, out _, out _) ? (long)free : null;
}

/// <summary>One drive's slice of the overview payload.</summary>
internal sealed record DriveCard(
    string Root,
    string Name,
    string Type,
    long TotalBytes,
    long FreeBytes,
    bool Scanned,
    // The scanned figures.
    DriveScan Scan,
    DupStats Duplicates,
    // The on-request flag rides the overview too.
    bool OnRequest = false,
    // Label and scan policy ride the overview, so the sidebar shows what
    // watched drives are called and how they are scanned.
    string Label = "",
    string Scans = "auto",
    string? ManualWhy = null,
    // Null when no scan has finished.
    DateTime? LastScanUtc = null);
