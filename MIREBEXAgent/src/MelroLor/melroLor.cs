/*
 * Finds the VHD and VHDX files that back this machine's mounted volumes and measures them, and
 * wraps the Win32 volume calls used to lock, dismount, flush, mount and trim volumes.
 * Disks.Attached walks the volumes from Native.Volumes, asks virtdisk which virtual disk file each
 * one depends on, and groups volumes by that file into Disk records with file size, maximum
 * virtual size and host free space. Disk then works out slack, growth room and growth beyond the
 * host from those numbers. Native is otherwise a set of stateless P/Invoke helpers; handles they
 * return belong to the caller, and TrimFreeSpace also enables a privilege on the process token.
 * SignedIn lists Terminal Services sessions that have a user name.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MelroLor;

/// <summary>
/// One virtual disk file and every mounted volume found inside it, as built by Disks.Attached.
/// </summary>
public sealed class Disk
{
    /// <summary>
    /// File is the full path of the VHD/VHDX; HostVolume is the GUID path of the volume holding it,
    /// and Host is that volume's first mount path, or the GUID path when it has none.
    /// </summary>
    public string File, Format, HostVolume, Host, Device;
    /// <summary>
    /// FileBytes is the file's size on disk, MaxBytes the virtual disk's full size, and
    /// HostTotalBytes/HostFreeBytes stay 0 when the host space query fails.
    /// </summary>
    public long FileBytes, MaxBytes, HostTotalBytes, HostFreeBytes;
    /// <summary>
    /// Raw dependency flags, tested against the Disks.Flag constants.
    /// </summary>
    public uint Flags;
    /// <summary>
    /// Expandable is false for differencing, fully allocated or chained disks; System is true when
    /// the disk holds or parents the system volume.
    /// </summary>
    public bool Expandable, System;
    public List<Volume> Volumes = new();

    /// <summary>
    /// Sums whatever each Volume reports, so unknown volumes add their default value; SlackBytes
    /// only trusts this sum when Measured is true.
    /// </summary>
    public long UsedBytes { get { long s = 0; foreach (var v in Volumes) s += v.UsedBytes; return s; } }

    /// <summary>
    /// True only when every volume's space query worked, there is at least one volume and the file
    /// size is known, so an empty disk or a zero FileBytes never counts as measured.
    /// </summary>
    public bool Measured
    {
        get
        {
            foreach (var v in Volumes) if (!v.Known) return false;
            return Volumes.Count > 0 && FileBytes > 0;
        }
    }

    /// <summary>
    /// The field named System hides the System namespace inside this class, hence
    /// global::System.Math. Example: FileBytes 40 GB and volumes using 25 GB give 15 GB of slack;
    /// an unmeasured disk reports 0.
    /// </summary>
    public long SlackBytes => Measured ? global::System.Math.Max(0, FileBytes - UsedBytes) : 0;
    /// <summary>
    /// Room the file can still grow to reach its virtual size; 0 when the size query failed.
    /// Example: MaxBytes 100 GB, FileBytes 30 GB gives 70 GB.
    /// </summary>
    public long GrowBytes => MaxBytes > 0 ? global::System.Math.Max(0, MaxBytes - FileBytes) : 0;
    /// <summary>
    /// Growth the host volume could not hold. Continuing the example, 70 GB of growth with 50 GB
    /// free on the host gives 20 GB; with 80 GB free it gives 0.
    /// </summary>
    public long BeyondHostBytes => global::System.Math.Max(0, GrowBytes - HostFreeBytes);
}

public static class Disks
{
    /// <summary>
    /// Bit values as stored in Dependency.Flags and Disk.Flags.
    /// </summary>
    public const uint FlagDifferencing = 1, FlagFullyAllocated = 2, FlagReadOnly = 4,
        FlagRemote = 8, FlagSystemVolume = 16, FlagSystemVolumeParent = 32, FlagPermanent = 1024;

    /// <summary>
    /// Virtual storage device types returned in Dependency.DeviceId; any other type is skipped.
    /// </summary>
    const int DeviceVhd = 2, DeviceVhdx = 3;

    /// <summary>
    /// Returns one Disk per backing file, in the order the first volume of each was enumerated.
    /// </summary>
    public static List<Disk> Attached()
    {
        // Keyed by file path ignoring case, because two volumes on the same disk may report the
        // path with different case and must land in one Disk.
        var found = new Dictionary<string, Disk>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<Disk>();

        foreach (var guid in Native.Volumes())
        {
            var dep = Native.DependencyOf(guid);
            // Skips volumes that are not inside a VHD/VHDX, along with those whose dependency
            // cannot be read.
            if (dep == null || (dep.DeviceId != DeviceVhd && dep.DeviceId != DeviceVhdx)) continue;
            // Disks on remote hosts are left out, so the local size and free space queries below
            // always refer to a local file.
            if ((dep.Flags & FlagRemote) != 0) continue;

            string host = Native.WithSlash(dep.HostVolume);
            // Prefers a drive or folder mount of the host volume so File is a normal path; falls
            // back to the volume GUID path.
            string path = Native.FirstPath(host) ?? host;
            // Joins host and relative path with exactly one backslash whatever slashes either side
            // carries.
            string file = path.TrimEnd('\\') + "\\" + dep.RelativePath.TrimStart('\\');

            // Only the first volume seen for a file creates the Disk and runs the size queries;
            // later volumes on the same file just add themselves.
            if (!found.TryGetValue(file, out var disk))
            {
                disk = new Disk
                {
                    File = file,
                    Format = dep.DeviceId == DeviceVhdx ? "vhdx" : "vhd",
                    HostVolume = host,
                    Host = path,
                    Device = dep.Device,
                    Flags = dep.Flags,
                    Expandable = (dep.Flags & (FlagDifferencing | FlagFullyAllocated)) == 0 && !dep.Ancestors,
                    System = (dep.Flags & (FlagSystemVolume | FlagSystemVolumeParent)) != 0,
                    FileBytes = Native.SizeOnDisk(file),
                    MaxBytes = Native.DiskSize(dep.Device),
                };
                // Host space stays 0 when the query fails, which makes BeyondHostBytes equal
                // GrowBytes.
                if (Native.Space(host, out long total, out long free))
                { disk.HostTotalBytes = total; disk.HostFreeBytes = free; }
                found[file] = disk;
                ordered.Add(disk);
            }
            // Each volume is measured independently, so one failed query leaves that Volume
            // unknown and the Disk unmeasured.
            disk.Volumes.Add(Native.VolumeAt(guid));
        }
        return ordered;
    }
}

/// <summary>
/// First entry of the storage dependency chain for one volume, as read by Native.DependencyOf.
/// </summary>
public sealed class Dependency
{
    public int DeviceId;
    public uint Flags;
    public string Device;
    public string HostVolume;
    public string RelativePath;
    /// <summary>
    /// True when any further chain entry has an ancestor level above 0, meaning the disk sits on a
    /// parent chain.
    /// </summary>
    public bool Ancestors;
}

/// <summary>
/// One session from SignedIn; State is the raw connect state value from the enumeration.
/// </summary>
public sealed class Session
{
    public int Id;
    public string User;
    public int State;
}

/// <summary>
/// Thin wrappers over kernel32, advapi32, virtdisk and wtsapi32; most report failure as null,
/// false, 0 or a Win32 error code rather than throwing.
/// </summary>
public static class Native
{
    const uint GenericRead = 0x80000000;
    const uint GenericWrite = 0x40000000;
    const uint ShareRead = 0x00000001;
    const uint ShareWrite = 0x00000002;
    const uint OpenExisting = 3;

    /// <summary>
    /// Used by DiskSize to read the disk's size from its extended geometry.
    /// </summary>
    const int IoctlDiskGeometryEx = 0x000700A0; // CTL_CODE(7,40,0,0)
    // CTL_CODE(FILE_DEVICE_FILE_SYSTEM,6,METHOD_BUFFERED,FILE_ANY_ACCESS) = (9<<16)|(6<<2)
    const int FsctlLockVolume = (9 << 16) | (6 << 2);
    const int FsctlUnlockVolume = (9 << 16) | (7 << 2);
    const int FsctlDismountVolume = (9 << 16) | (8 << 2);
    // CTL_CODE(FILE_DEVICE_FILE_SYSTEM,143,METHOD_BUFFERED,FILE_ANY_ACCESS) = (0x9<<16)|(143<<2)
    const int FsctlQueryPersistentVolumeState = (0x9 << 16) | (143 << 2);
    /// <summary>
    /// Bit tested in the persistent volume state flags to detect a dev volume.
    /// </summary>
    const int PersistentVolumeStateDevVolume = 0x00002000;
    /// <summary>
    /// Volume flag from GetVolumeInformationW marking a read-only volume.
    /// </summary>
    const uint FileReadOnlyVolume = 0x00080000;
    // CTL_CODE(FILE_DEVICE_FILE_SYSTEM,130,METHOD_BUFFERED,FILE_SPECIAL_ACCESS=FILE_WRITE_DATA) = (9<<16)|(2<<14)|(130<<2)
    const int FsctlFileLevelTrim = (9 << 16) | (2 << 14) | (130 << 2);

    // Null when the volume can't be asked; its file system then tells.
    static bool? IsDevDrive(string guid)
    {
        // The trailing slash plus backup semantics opens the volume's root directory, which is
        // what the query needs; no read or write access is asked for.
        using var h = CreateFileW(WithSlash(guid), 0, ShareRead | ShareWrite, IntPtr.Zero,
            OpenExisting, FileFlagBackupSemantics, IntPtr.Zero);
        // Null makes VolumeAt fall back to the file system name.
        if (h.IsInvalid) return null;
        var io = Marshal.AllocHGlobal(16);
        try
        {
            Marshal.WriteInt32(io, 0, 0);                        // query flags: none
            Marshal.WriteInt32(io, 4, PersistentVolumeStateDevVolume);
            Marshal.WriteInt32(io, 8, 1);                        // one requested state
            Marshal.WriteInt32(io, 12, 0);
            int n;
            // The same buffer serves as input and output; on success its first field holds the
            // volume's state flags.
            if (!DeviceIoControl(h, FsctlQueryPersistentVolumeState, io, 16, io, 16, out n, IntPtr.Zero))
                return null;
            return (Marshal.ReadInt32(io, 0) & PersistentVolumeStateDevVolume) != 0;
        }
        finally { Marshal.FreeHGlobal(io); }
    }

    const uint CreateNew = 1;
    const uint FileAttributeHidden = 0x00000002;
    const uint FileAttributeTemporary = 0x00000100;
    const uint FileFlagDeleteOnClose = 0x04000000;

    /// <summary>
    /// Prefix of the hidden temporary file that TrimFreeSpace creates in the volume root.
    /// </summary>
    public const string TrimFilePrefix = "talvevo-trim-";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr FindFirstVolumeW(StringBuilder name, int length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool FindNextVolumeW(IntPtr find, StringBuilder name, int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool FindVolumeClose(IntPtr find);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetVolumePathNamesForVolumeNameW(string volume, char[] names, int length, out int needed);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetVolumeInformationW(string root, StringBuilder label, int labelLength, out uint serial,
        out uint maxComponent, out uint flags, StringBuilder fileSystem, int fileSystemLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetDiskFreeSpaceExW(string directory, out ulong freeToCaller, out ulong total, out ulong totalFree);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetCompressedFileSizeW(string file, out uint high);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle device, int code, IntPtr input, int inputSize,
        IntPtr output, int outputSize, out int returned, IntPtr overlapped);

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    static extern int GetStorageDependencyInformation(SafeFileHandle handle, int flags, int size, IntPtr info, out int used);

    /// <summary>
    /// Returns every volume GUID path as given by the enumeration, with trailing slash; an empty
    /// list if enumeration cannot start.
    /// </summary>
    public static List<string> Volumes()
    {
        var found = new List<string>();
        var name = new StringBuilder(64);
        IntPtr find = FindFirstVolumeW(name, name.Capacity);
        // The first-volume call signals failure with an invalid handle value of -1, not zero.
        if (find == new IntPtr(-1)) return found;
        try
        {
            do
            {
                found.Add(name.ToString());
                // Clears the text before the next call writes into the same builder; the loop ends
                // when FindNextVolumeW fails, which includes running out of volumes.
                name.Length = 0;
            }
            while (FindNextVolumeW(find, name, name.Capacity));
        }
        finally { FindVolumeClose(find); }
        return found;
    }

    /// <summary>
    /// Adds one trailing backslash only if missing, so calling it twice is harmless.
    /// </summary>
    public static string WithSlash(string path) => path.EndsWith("\\") ? path : path + "\\";

    /// <summary>
    /// Volume device paths must be opened without the trailing slash to get the volume itself
    /// rather than its root directory.
    /// </summary>
    static string NoSlash(string path) => path.TrimEnd('\\');

    // Mount paths of a volume, drive roots first.
    public static List<string> PathsOf(string guid)
    {
        var paths = new List<string>();
        var names = new char[1024];
        // The result is a list of strings separated by nulls; if the first call fails only for
        // buffer size, it is retried with the reported size.
        if (!GetVolumePathNamesForVolumeNameW(WithSlash(guid), names, names.Length, out int needed))
        {
            // Any failure that is not about buffer size gives an empty list.
            if (needed <= names.Length) return paths;
            names = new char[needed];
            if (!GetVolumePathNamesForVolumeNameW(WithSlash(guid), names, names.Length, out needed)) return paths;
        }
        // Splitting leaves empty strings at the end of the list; they are dropped.
        foreach (var p in new string(names).Split('\0'))
            if (p.Length > 0) paths.Add(p);
        paths.Sort((a, b) =>
        {
            // A length of 3 marks a drive root such as C:\, so those sort ahead of folder mounts;
            // within each group the order is alphabetical ignoring case.
            bool rootA = a.Length == 3, rootB = b.Length == 3;
            if (rootA != rootB) return rootA ? -1 : 1;
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        });
        return paths;
    }

    public static string? FirstPath(string guid)
    {
        var paths = PathsOf(guid);
        return paths.Count > 0 ? paths[0] : null;
    }

    /// <summary>
    /// Outputs are 0 whenever it returns false. free is the volume's total free bytes, not the
    /// caller's quota-limited amount, which is discarded.
    /// </summary>
    public static bool Space(string root, out long total, out long free)
    {
        total = 0; free = 0;
        if (!GetDiskFreeSpaceExW(WithSlash(root), out _, out ulong size, out ulong available)) return false;
        total = (long)size;
        free = (long)available;
        return true;
    }

    /// <summary>
    /// Gathers label, file system, read-only state, space and dev drive state for one volume; each
    /// query that fails leaves its fields at their defaults.
    /// </summary>
    public static Volume VolumeAt(string guid)
    {
        var v = new Volume();
        v.Guid = WithSlash(guid);
        v.Paths = PathsOf(guid);
        var label = new StringBuilder(261);
        var fs = new StringBuilder(261);
        if (GetVolumeInformationW(v.Guid, label, label.Capacity, out _, out _, out uint flags, fs, fs.Capacity))
        {
            v.Label = label.ToString();
            v.FileSystem = fs.ToString();
            v.ReadOnly = (flags & FileReadOnlyVolume) != 0;
        }
        if (Space(v.Guid, out long total, out long free))
        {
            v.TotalBytes = total;
            v.FreeBytes = free;
            // Known is tied only to the space query, which is what Disk.Measured depends on.
            v.Known = true;
        }
        // When the state query cannot run, any ReFS volume is counted as a dev drive.
        v.DevDrive = IsDevDrive(v.Guid) ?? string.Equals(v.FileSystem, "ReFS", StringComparison.OrdinalIgnoreCase);
        return v;
    }

    /// <summary>
    /// Returns null when the volume cannot be opened, has no dependency entries, lacks host or path
    /// text, or the buffer is still too small after three tries.
    /// </summary>
    public static Dependency? DependencyOf(string guid)
    {
        using var h = CreateFileW(NoSlash(guid), 0, ShareRead | ShareWrite, IntPtr.Zero,
            OpenExisting, 0, IntPtr.Zero);
        if (h.IsInvalid) return null;

        var size = 4096;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var buf = Marshal.AllocHGlobal(size);
            try
            {
                // Zeroes the buffer, then sets the version field at offset 0 so the call fills
                // version-2 entries.
                for (int i = 0; i < size; i += 4) Marshal.WriteInt32(buf, i, 0);
                Marshal.WriteInt32(buf, 0, 2); // STORAGE_DEPENDENCY_INFO_VERSION_2
                int needed;
                int hr = GetStorageDependencyInformation(h, 1, size, buf, out needed);
                // Error 122 with a larger needed size grows the buffer and retries; any other
                // nonzero result gives null.
                if (hr == 122 && needed > size) { size = needed; continue; } // ERROR_INSUFFICIENT_BUFFER
                if (hr != 0) return null;
                int count = Marshal.ReadInt32(buf, 4);
                if (count < 1) return null;
                // Entries start after the 8-byte version and count header; each is 32 bytes of
                // fixed fields plus four pointers, so 64 bytes in a 64-bit process and 48 in a
                // 32-bit one.
                int eHeader = 8, stride = 32 + 4 * IntPtr.Size, off = eHeader + 0 * stride;
                // Fields are read at offsets within the first entry: flags at 0, device type at 8,
                // then the device name, host volume and relative path pointers; the pointer
                // between host and path is skipped.
                var d = new Dependency
                {
                    Flags = (uint)Marshal.ReadInt32(buf, off + 0),
                    DeviceId = Marshal.ReadInt32(buf, off + 8),
                    Device = Text(buf, off + 32),
                    HostVolume = Text(buf, off + 32 + IntPtr.Size),
                    RelativePath = Text(buf, off + 32 + 3 * IntPtr.Size),
                };
                for (int i = 1; i < count; i++)
                {
                    int o = eHeader + i * stride;
                    // Offset 28 is each entry's ancestor level.
                    if (Marshal.ReadInt32(buf, o + 28) > 0) d.Ancestors = true;
                }
                return string.IsNullOrEmpty(d.HostVolume) || string.IsNullOrEmpty(d.RelativePath) ? null : d;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        return null;
    }

    /// <summary>
    /// Reads a pointer stored in the buffer and copies the UTF-16 string it points to; a null
    /// pointer gives null.
    /// </summary>
    static string? Text(IntPtr buf, int at)
    {
        IntPtr p = Marshal.ReadIntPtr(buf, at);
        return p == IntPtr.Zero ? null : Marshal.PtrToStringUni(p);
    }

    /// <summary>
    /// Returns the size the file takes on disk, which for compressed or sparse files can be below
    /// its length.
    /// </summary>
    public static long SizeOnDisk(string file)
    {
        uint high;
        uint low = GetCompressedFileSizeW(file, out high); // NOTE - Windows-specific API
        // 0xFFFFFFFF is also a valid low half, so only a nonzero last error marks failure; then
        // the plain file length is used, or 0 if that cannot be read either.
        if (low == 0xFFFFFFFF && Marshal.GetLastWin32Error() != 0)
        {
            try { return new FileInfo(file).Length; } catch (IOException) { return 0; } catch (UnauthorizedAccessException) { return 0; }
        }
        // Example: high 1 and low 0x10 give 4294967312 bytes.
        return ((long)high << 32) | low;
    }

    /// <summary>
    /// Returns the disk's full size in bytes, or 0 when the device is empty, cannot be opened or
    /// the query fails.
    /// </summary>
    public static long DiskSize(string device)
    {
        if (string.IsNullOrEmpty(device)) return 0;
        // CTL_CODE(IOCTL_DISK_BASE, 0x0028, METHOD_BUFFERED, FILE_ANY_ACCESS)
        using var dev = CreateFileW(device, 0, ShareRead | ShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (dev.IsInvalid) return 0;
        var buf = Marshal.AllocHGlobal(256);
        try
        {
            int n;
            // Output under 32 bytes cannot hold the size field; it follows the 24-byte geometry
            // block at offset 24.
            if (!DeviceIoControl(dev, IoctlDiskGeometryEx, IntPtr.Zero, 0, buf, 256, out n, IntPtr.Zero) || n < 32) return 0;
            return Marshal.ReadInt64(buf, 24);
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    const uint FileFlagBackupSemantics = 0x02000000;

    /// <summary>
    /// Opens the volume for read and write and locks it; the caller owns the handle, and closing it
    /// releases the lock.
    /// </summary>
    public static SafeFileHandle? Lock(string guid)
    {
        var h = CreateFileW(NoSlash(guid), GenericRead | GenericWrite, ShareRead | ShareWrite,
            IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        // Null covers both an open failure and a lock refused because files on the volume are in
        // use.
        if (h.IsInvalid) return null;
        int n;
        if (!DeviceIoControl(h, FsctlLockVolume, IntPtr.Zero, 0, IntPtr.Zero, 0, out n, IntPtr.Zero))
        { h.Dispose(); return null; }
        return h;
    }

    /// <summary>
    /// Expects a handle from Lock; the volume is dismounted while the handle stays open.
    /// </summary>
    public static bool Dismount(SafeFileHandle locked)
    {
        int n;
        return DeviceIoControl(locked, FsctlDismountVolume, IntPtr.Zero, 0, IntPtr.Zero, 0, out n, IntPtr.Zero);
    }

    public static bool Unlock(SafeFileHandle locked)
    {
        int n;
        return DeviceIoControl(locked, FsctlUnlockVolume, IntPtr.Zero, 0, IntPtr.Zero, 0, out n, IntPtr.Zero);
    }

    /// <summary>
    /// Returns the handle even when invalid; the caller must check IsInvalid and dispose it.
    /// </summary>
    public static SafeFileHandle OpenToRead(string guid)
    {
        return CreateFileW(NoSlash(guid), GenericRead, ShareRead | ShareWrite, IntPtr.Zero,
            OpenExisting, 0, IntPtr.Zero);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool FlushFileBuffers(SafeFileHandle file);

    /// <summary>
    /// Returns 0 on success, otherwise the Win32 error from the open or the flush.
    /// </summary>
    public static int Flush(string guid)
    {
        using var h = CreateFileW(NoSlash(guid), GenericRead | GenericWrite, ShareRead | ShareWrite,
            IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (h.IsInvalid) return Marshal.GetLastWin32Error();
        return FlushFileBuffers(h) ? 0 : Marshal.GetLastWin32Error();
    }

    /// <summary>
    /// On dismount failure the lock is released and the handle closed before returning null, so the
    /// caller only ever gets a locked, dismounted handle or nothing.
    /// </summary>
    public static SafeFileHandle? LockAndDismount(string guid)
    {
        var h = Lock(guid);
        if (h == null) return null;
        if (!Dismount(h))
        {
            int n; DeviceIoControl(h, FsctlUnlockVolume, IntPtr.Zero, 0, IntPtr.Zero, 0, out n, IntPtr.Zero);
            h.Dispose(); return null;
        }
        return h;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetFilePointerEx(SafeFileHandle file, long distance, IntPtr newPosition, int method);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetEndOfFile(SafeFileHandle file);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, IntPtr info, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetFileValidData(SafeFileHandle file, long validDataLength);

    // Enabled only on this process's token.
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool LookupPrivilegeValueW(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll,
        IntPtr newState, int length, IntPtr previous, IntPtr returned);

    /// <summary>
    /// CloseHandle is used for the raw token handle, which is not wrapped in a SafeHandle.
    /// </summary>
    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

    // Returns bytes trimmed.
    public static long TrimFreeSpace(string root, long keepBytes, out int error)
    {
        error = 0;
        if (!Space(root, out long total, out long freeStart)) { error = Marshal.GetLastWin32Error(); return 0; }

        // Keeps back keepBytes or 2% of free space, whichever is larger, and rounds down to 1 MiB.
        // Example: 10 GiB free with 100 MiB kept reserves 214748364 bytes, giving a target of
        // 10035 MiB.
        long target = (freeStart - System.Math.Max(keepBytes, freeStart / 50)) & ~(0x100000L - 1);
        // Below 64 MiB there is nothing worth trimming and it returns 0 with no error.
        if (target < 0x4000000) return 0;

        string dir = WithSlash(root);
        var temp = dir + TrimFilePrefix + System.Guid.NewGuid().ToString("N") + ".tmp";

        // Its result is ignored; without the privilege SetFileValidData fails below and reports
        // the error.
        EnablePrivilege("SeManageVolumePrivilege");

        // A new, exclusive, hidden temp file removed when the handle closes at method end, so
        // nothing is left behind even on early returns.
        using var h = CreateFileW(temp, GenericRead | GenericWrite, 0, IntPtr.Zero,
            CreateNew, FileAttributeHidden | FileAttributeTemporary | FileFlagDeleteOnClose, IntPtr.Zero);
        if (h.IsInvalid) { error = Marshal.GetLastWin32Error(); return 0; }

        bool grew = false;
        // Tries at most six sizes, cutting 10% each time and rounding down to 1 MiB, and stops
        // below 64 MiB. Example: 10035 MiB becomes 9031 MiB on the next try.
        for (int i = 0; i < 6 && target >= 0x4000000; i++, target = (target / 10) * 9 & ~(0x100000L - 1))
        {
            if (SetFilePointerEx(h, target, IntPtr.Zero, 0) && SetEndOfFile(h)) { grew = true; break; }
            error = Marshal.GetLastWin32Error();
        }
        if (!grew) return 0;

        // Valid-data-length keeps the extended range from being zero-filled.
        // Raising VDL needs SeManageVolumePrivilege.
        error = 0;
        // Valid data is capped at what the file system actually allocated, which can differ from
        // the requested length.
        long allocation = AllocationOf(h);
        if (allocation <= 0) return 0;
        long valid = System.Math.Min(target, allocation);
        if (!SetFileValidData(h, valid)) { error = Marshal.GetLastWin32Error(); return 0; }

        const long MaxTrimRange = 0x40000000; // 1 GB
        // Splits the range into 1 GB pieces; example: 2.5 GB valid gives count 3, with the last
        // piece 0.5 GB.
        int count = (int)((valid + MaxTrimRange - 1) / MaxTrimRange);
        // Input layout: a 4-byte key and 4-byte range count, then a 16-byte offset and length pair
        // per range.
        int bytes = 8 + 16 * count;
        var input = Marshal.AllocHGlobal(bytes);
        var output = Marshal.AllocHGlobal(8);
        try
        {
            Marshal.WriteInt32(input, 0, 0);   // key
            Marshal.WriteInt32(input, 4, count);
            for (int i = 0; i < count; i++)
            {
                long start = (long)i * MaxTrimRange;
                Marshal.WriteInt64(input, 8 + 16 * i, start);
                Marshal.WriteInt64(input, 16 + 16 * i, System.Math.Min(MaxTrimRange, valid - start));
            }
            int n;
            if (!DeviceIoControl(h, FsctlFileLevelTrim, input, bytes, output, 8, out n, IntPtr.Zero))
            { error = Marshal.GetLastWin32Error(); return 0; }
            // Reports the valid length as trimmed; the output buffer is not read.
            return valid;
        }
        finally { Marshal.FreeHGlobal(input); Marshal.FreeHGlobal(output); }
    }

    /// <summary>
    /// Turns on one named privilege for this process's token only.
    /// </summary>
    public static bool EnablePrivilege(string name)
    {
        const int TokenAdjustPrivileges = 0x0020, TokenQuery = 0x0008;
        const int SePrivilegeEnabled = 0x00000002;
        if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var tok)) return false;
        try
        {
            long luid;
            if (!LookupPrivilegeValueW(null, name, out luid)) return false;
            var p = Marshal.AllocHGlobal(16);
            try
            {
                // One privilege entry: count 1, the 8-byte LUID at offset 4, attributes at 12.
                Marshal.WriteInt32(p, 0, 1);
                Marshal.WriteInt64(p, 4, luid);
                Marshal.WriteInt32(p, 12, SePrivilegeEnabled);
                // The adjust call can succeed without granting the privilege, so a nonzero last
                // error afterwards is also treated as failure.
                return AdjustTokenPrivileges(tok, false, p, 16, IntPtr.Zero, IntPtr.Zero)
                    && Marshal.GetLastWin32Error() == 0;
            }
            finally { Marshal.FreeHGlobal(p); }
        }
        finally { CloseHandle(tok); }
    }

    // FileStandardInfo = 1: the allocation size is its first field.
    static long AllocationOf(SafeFileHandle h)
    {
        var buf = Marshal.AllocHGlobal(32);
        // Returns 0 on failure, which makes TrimFreeSpace stop before touching valid data.
        try { return GetFileInformationByHandleEx(h, 1, buf, 32) ? Marshal.ReadInt64(buf, 0) : 0; }
        finally { Marshal.FreeHGlobal(buf); }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SetVolumeMountPointW(string mountPoint, string volume);

    /// <summary>
    /// Returns 0 on success or the Win32 error; both paths get a trailing slash, which the mount
    /// call requires.
    /// </summary>
    public static int MountAt(string mountPoint, string guid)
    {
        return SetVolumeMountPointW(WithSlash(mountPoint), WithSlash(guid)) ? 0 : Marshal.GetLastWin32Error();
    }

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool WTSEnumerateSessionsW(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool WTSQuerySessionInformationW(IntPtr server, int session, int infoClass, out IntPtr buffer, out int bytes);
    [DllImport("wtsapi32.dll")]
    static extern void WTSFreeMemory(IntPtr memory);

    /// <summary>
    /// Lists sessions on this machine that have a non-empty user name; empty list if enumeration
    /// fails.
    /// </summary>
    public static List<Session> SignedIn()
    {
        var found = new List<Session>();
        if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out IntPtr list, out int count)) return found;
        try
        {
            // Each session row is an id, a name pointer and a state; with padding that is 24 bytes
            // at offset 16 for state in 64-bit processes, 12 bytes at offset 8 in 32-bit ones.
            int stride = IntPtr.Size == 8 ? 24 : 12;
            int userClass = 5; // WTSUserName - https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/ne-wtsapi32-wts_info_class
            for (int i = 0; i < count; i++)
            {
                IntPtr row = new IntPtr(list.ToInt64() + i * stride);
                int id = Marshal.ReadInt32(row, 0);
                int state = Marshal.ReadInt32(row, IntPtr.Size == 8 ? 16 : 8);
                // A session whose user name cannot be read is skipped.
                if (!WTSQuerySessionInformationW(IntPtr.Zero, id, userClass, out IntPtr p, out _)) continue;
                try
                {
                    var user = Marshal.PtrToStringUni(p) ?? "";
                    if (user.Length > 0) found.Add(new Session { Id = id, User = user, State = state });
                }
                finally { WTSFreeMemory(p); }
            }
        }
        finally { WTSFreeMemory(list); }
        return found;
    }
}
