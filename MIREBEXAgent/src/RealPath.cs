using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MIREBEX.Agent;

/// <summary>Folder identity by what a path leads to once links and mount points on local drives have been followed.</summary>
internal static class RealPath
{
    private const uint FileReadAttributes = 0x80, ShareAll = 7, OpenExisting = 3, BackupSemantics = 0x02000000;
    // FailCriticalErrors keeps a drive that does not answer from showing Windows's own "no disk in the drive" dialog.
    private const uint FailCriticalErrors = 1, DriveRemovable = 2, DriveFixed = 3, DriveRamDisk = 6;

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool SetThreadErrorMode(uint mode, out uint oldMode);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, [Out] char[] path, uint size, uint flags);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumePathName(string path, [Out] char[] volumePath, int size);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeNameForVolumeMountPoint(string mount, [Out] char[] volume, int size);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumePathNamesForVolumeName(string volume, [Out] char[] paths, int size, out int needed);
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern uint GetDriveType(string root);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint FindFirstVolume([Out] char[] volume, int size);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool FindNextVolume(nint find, [Out] char[] volume, int size);
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool FindVolumeClose(nint find);

    public static string Of(string path)
    {
        string full;
        try { full = Full(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
        full = Path.TrimEndingDirectorySeparator(full);
        var root = full.StartsWith(@"\\", StringComparison.Ordinal) ? null : Path.GetPathRoot(full);
        // Only paths rooted at a drive letter, such as "C:\", go on to be resolved.
        if (root is not [_, ':', _]) return full;     // UNC and other roots are compared as given
        // Only local drives are resolved; other drives keep the name they were given.
        if (GetDriveType(root) is not (DriveRemovable or DriveFixed or DriveRamDisk)) return full;
        var tail = new List<string>();
        // Walk up until some ancestor resolves; the names below it are joined back on.
        for (var here = full; here.Length > root.Length; here = Path.GetDirectoryName(here) ?? root)
        {
            // Tail names are stored deepest first; Join adds them back in reverse.
            if (Final(here) is { } target) return Join(target, tail);
            tail.Add(Path.GetFileName(here)!);
        }
        // No ancestor could be opened, so the given drive root is kept with all names rejoined.
        return Join(full[..root.Length], tail);
    }

    /// <summary>
    /// A bare "C:" would mean that drive's current folder; adding the backslash makes it the drive
    /// root.
    /// </summary>
    private static string Full(string path) =>
        Path.GetFullPath(path.Length == 2 && path[1] == ':' && char.IsAsciiLetter(path[0]) ? path + "\\" : path);

    /// <summary>
    /// Both sides go through the same resolution, so a link and its target compare equal; case is
    /// ignored as on Windows file systems.
    /// </summary>
    public static bool Same(string a, string b) => string.Equals(Of(a), Of(b), StringComparison.OrdinalIgnoreCase);
    public static bool IsUnder(string path, string folder) => ListingPlan.IsUnder(Of(path), Of(folder));

    /// <summary>The mount the path lies on, preferring a drive letter, or null when the path is not on a lettered drive.</summary>
    public static string? VolumeOf(string path)
    {
        string full;
        try { full = Full(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        if (full.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        if (Path.GetPathRoot(full) is not [_, ':', _] root) return null;
        // A drive's own root, or a drive that is not local, answers with its letter.
        if (Path.TrimEndingDirectorySeparator(full).Length <= 3 || GetDriveType(root) is not (DriveRemovable or DriveFixed or DriveRamDisk))
            return root.ToUpperInvariant();
        // The answer is never longer than the input plus a separator and terminator, with at least
        // 1024 chars.
        var buf = new char[Math.Max(full.Length + 2, 1024)];
        // The previous error mode is put back in finally so the thread keeps its own setting even
        // if the call throws.
        SetThreadErrorMode(FailCriticalErrors, out var old);
        bool ok;
        try { ok = GetVolumePathName(full, buf, buf.Length); }
        finally { SetThreadErrorMode(old, out _); }
        if (!ok) return null;
        // The text runs up to the first NUL, or the whole buffer if none is found.
        var vol = new string(buf, 0, Array.IndexOf(buf, '\0') is >= 0 and var n ? n : buf.Length);
        // A mount point answers with its volume's drive letter when it has one.
        return vol is [_, ':', _] ? vol.ToUpperInvariant() : MountsOf(vol).FirstOrDefault(m => m is [_, ':', _])?.ToUpperInvariant() ?? vol;
    }

    /// <summary>Every name this path is reachable under: as given, as resolved, and under each other mount point of its
    /// volume.</summary>
    public static List<string> Spellings(string path)
    {
        var all = new List<string>();
        void Add(string p)
        {
            // Duplicates are dropped ignoring case, so the list keeps first-seen order.
            if (!all.Contains(p, StringComparer.OrdinalIgnoreCase)) all.Add(p);
        }
        string full;
        // As in Of, a bare "C:" is the drive's root.
        try { full = Path.TrimEndingDirectorySeparator(Full(path)); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return all; }
        Add(full);
        var real = Of(path);
        Add(real);
        // The same folder under the volume's other mount points.
        if (Path.GetPathRoot(real) is [_, ':', _] root)
            foreach (var m in MountsOf(root).Where(m => !m.Equals(root, StringComparison.OrdinalIgnoreCase)))
                Add(Path.TrimEndingDirectorySeparator(Path.Join(m, real[root.Length..])));
        return all;
    }

    /// <summary>Fixed volumes mounted in a folder but without a drive letter, by their resolved mount path.</summary>
    public static List<string> DrivesWithoutLetter()
    {
        var found = new List<string>();
        var buf = new char[64];
        var find = FindFirstVolume(buf, buf.Length);
        // -1 is INVALID_HANDLE_VALUE; no volumes are reported then.
        if (find == new nint(-1)) return found;
        try
        {
            do
            {
                var volume = new string(buf, 0, Array.IndexOf(buf, '\0') is >= 0 and var n ? n : buf.Length);
                // Volume GUID names end with a backslash, which GetDriveType needs.
                if (GetDriveType(volume) != DriveFixed) continue;
                var paths = new char[4096];
                if (!GetVolumePathNamesForVolumeName(volume, paths, paths.Length, out _)) continue;
                var names = new string(paths).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
                // Volumes with no mount at all are skipped as well, as they cannot be reached by
                // path.
                if (names.Count == 0 || names.Any(m => m is [_, ':', _])) continue;   // already has a drive letter
                var mount = Path.TrimEndingDirectorySeparator(names[0]);
                // The mount is itself resolved, so it compares with other paths passed through Of.
                if (Directory.Exists(mount)) found.Add(Of(mount));
            } while (FindNextVolume(find, buf, buf.Length));
        }
        finally { FindVolumeClose(find); }
        return found;
    }

    /// <summary>The mounts naming <paramref name="mount"/>'s volume, in the kernel's own order.</summary>
    private static List<string> MountsOf(string mount)
    {
        // The API wants the mount with a trailing backslash.
        var root = Path.EndsInDirectorySeparator(mount) ? mount : mount + "\\";
        var buf = new char[64];
        // A path that is not a mount point gives an empty list.
        if (!GetVolumeNameForVolumeMountPoint(root, buf, buf.Length)) return [];
        var volume = new string(buf, 0, Array.IndexOf(buf, '\0') is >= 0 and var n ? n : buf.Length);
        var paths = new char[4096];
        if (!GetVolumePathNamesForVolumeName(volume, paths, paths.Length, out _)) return [];
        var all = new List<string>();
        // A trailing double NUL puts an empty tail after the split; Split drops empty entries.
        foreach (var m in new string(paths).Split('\0', StringSplitOptions.RemoveEmptyEntries)) all.Add(m);
        return all;
    }

    private static string Join(string folder, List<string> rest)
    {
        var result = folder;
        for (var i = rest.Count - 1; i >= 0; i--) result = Path.Join(result, rest[i]);
        // A volume root keeps its trailing separator.
        return Path.GetPathRoot(result) == result ? result : Path.TrimEndingDirectorySeparator(result);
    }

    /// <summary>The final path this name leads to, or null when it cannot be opened or named.</summary>
    private static string? Final(string path)
    {
        // Long paths take the \\?\ prefix to get past MAX_PATH.
        var open = path.Length >= 248 ? @"\\?\" + path : path;
        SetThreadErrorMode(FailCriticalErrors, out var old);
        SafeFileHandle handle;
        // Backup semantics is needed to open a folder; only attributes are read and all sharing is
        // allowed, so files in use still open.
        try { handle = CreateFile(open, FileReadAttributes, ShareAll, 0, OpenExisting, BackupSemantics, 0); }
        finally { SetThreadErrorMode(old, out _); }
        using (handle) return handle.IsInvalid ? null : FinalOf(handle, path.Length);
    }

    private static string? FinalOf(SafeFileHandle handle, int pathLength)
    {
        // The first buffer is twice the path length, at least 512; a too-small buffer makes the
        // call return the size needed, including the NUL, so one retry is made at that size.
        var buf = new char[Math.Max(pathLength * 2, 512)];
        var n = GetFinalPathNameByHandle(handle, buf, (uint)buf.Length, 0);
        if (n >= buf.Length)
        {
            buf = new char[n + 1];
            n = GetFinalPathNameByHandle(handle, buf, (uint)buf.Length, 0);
        }
        // Zero is failure; a size still too big after the retry means the path changed between
        // calls.
        if (n == 0 || n >= buf.Length) return null;
        var result = new string(buf, 0, (int)n);
        // "\\?\UNC\server\share" becomes "\\server\share"; other "\\?\" prefixes are stripped.
        if (result.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + result[8..];
        return result.StartsWith(@"\\?\", StringComparison.Ordinal) ? result[4..] : result;
    }
}
