using System.Text.RegularExpressions;

namespace MIREBEX.Agent;

/// <summary>
/// Why Call of Duty may keep this PC out of its online modes: its attestation checks the Windows build, TPM 2.0, GPT, UEFI and Secure Boot.
/// </summary>
internal static class CodAttestation
{
    // The states a warning line can have.
    public const string Unmet = "unmet";
    public const string Advised = "advised";
    public const string Unchecked = "unchecked";

    /// <summary>Windows 10 version 22H2 and Windows 11 are the oldest builds Activision runs the game on.</summary>
    public const int OldestBuild = 19045;

    const string FirmwareSettings = "your PC's firmware settings (the BIOS setup, opened with a key such as Del or F2 as the PC starts)";

    const string BiosUpdate = "Look on your motherboard or PC maker's support page, for your exact model, for a BIOS update that mentions TPM or fTPM firmware, and install it the way the maker says, with the PC on mains power. If the newest BIOS doesn't help, ask the maker: until they release one, there may be no fix.";

    static readonly Regex AmdNotAccepted = new("^3\\.\\d+\\.0\\.\\d+$", RegexOptions.CultureInvariant);
    static readonly Regex IntelMayNeed = new("^30[23]\\.12\\.\\d+\\.\\d+$", RegexOptions.CultureInvariant);

    /// <summary>The Call of Duty titles that run the attestation check: the plain name, HQ, Warzone, Black Ops 7 and Modern Warfare 4.</summary>
    internal static bool Needs(string name)
    {
        var words = GameScanner.SameName(name).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only names whose first three words are "call of duty" can match. The check after that
        // runs on the words that follow.
        if (words is not ["call", "of", "duty", ..])
            return false;
        var rest = words[3..];
        return rest.Length == 0
            || rest is ["hq"]
            || rest.Contains("warzone")
            || Has(rest, "black", "ops", "7") || Has(rest, "black", "ops", "vii")
            || Has(rest, "modern", "warfare", "4") || Has(rest, "modern", "warfare", "iv");
    }

    static bool Has(string[] words, params string[] run)
    {
        // Has finds run as consecutive words anywhere in words. If run is longer than words, the
        // loop never runs and the result is false.
        for (var i = 0; i + run.Length <= words.Length; i++)
            if (words[i..(i + run.Length)].SequenceEqual(run))
                return true;
        return false;
    }

    public static List<GameInstall> Mark(List<GameInstall> games, Func<AttestationSignals> read)
    {
        // The signals are read only when at least one install needs them, and only once for all
        // such installs.
        if (!games.Any(g => Needs(g.Name)))
            return games;
        var warning = Warning(read());
        return games.Select(g => Needs(g.Name) ? g with { Warning = warning } : g).ToList();
    }

    internal static string FirmwareState(string maker, string firmware)
    {
        // The maker strings are the TPM's four-letter vendor IDs as read by Properties: "AMD"
        // after trimming, and "INTC". Null means the firmware gives no reason for a warning.
        if (maker.Equals("AMD", StringComparison.OrdinalIgnoreCase) && AmdNotAccepted.IsMatch(firmware))
            return CodAttestation.Unmet;
        if (maker.Equals("INTC", StringComparison.OrdinalIgnoreCase) && IntelMayNeed.IsMatch(firmware))
            return CodAttestation.Advised;
        return null;
    }

    internal static GameWarning Warning(AttestationSignals s)
    {
        var lines = new List<GameWarningLine>();

        if (s.WindowsBuild < OldestBuild)
            lines.Add(new(Unmet,
                "Windows is older than Call of Duty supports",
                $"It needs Windows 10 version 22H2 or later, or Windows 11, and this PC has build {s.WindowsBuild}",
                "Install the latest feature update from Settings › Windows Update."));

        switch (s.Tpm)
        {
            case null:
                lines.Add(new(Unchecked,
                    "TPM 2.0",
                    "Talvevo couldn't read the TPM on this PC",
                    "Press Windows+R and enter tpm.msc: it should say \"The TPM is ready for use\", with Specification Version 2.0. Its Manufacturer Version matters too: AMD 3.x.0.x, or Intel 302.12 or 303.12, needs a BIOS update."));
                break;

            case { Present: false }:
                lines.Add(new(Unmet,
                    "No TPM 2.0 found",
                    "Windows sees no TPM. Most PCs have one built into the processor that's turned off in the firmware settings",
                    $"Turn it on in {FirmwareSettings}: it's usually called fTPM on AMD, and PTT or Platform Trust Technology on Intel. Then restart."));
                break;

            // Case order matters: null, then absent, then 1.2, then an unknown version. Only then
            // is a 2.0 TPM's firmware judged, so the later patterns can assume Present and Version
            // "2.0".
            case { Version: "1.2" }:
                lines.Add(new(Unmet,
                    "The TPM is version 1.2",
                    "Call of Duty needs TPM 2.0",
                    "Look in the firmware settings for a TPM 2.0 option: Intel processors from the 8th generation on have PTT, and AMD Ryzen 2000 and later have fTPM. Otherwise the PC needs a TPM 2.0 module."));
                break;

            case { Version: not "2.0" }:
                lines.Add(new(Unchecked,
                    "TPM 2.0",
                    "Talvevo found a TPM but couldn't tell its version",
                    "Press Windows+R and enter tpm.msc: Specification Version should say 2.0."));
                break;

            // A firmware that passes, with FirmwareState returning null, adds no line at all.
            case { Maker: not null, Firmware: not null } tpm:
                var state = FirmwareState(tpm.Maker, tpm.Firmware);
                if (state == CodAttestation.Unmet)
                    lines.Add(new(CodAttestation.Unmet,
                        "The TPM's firmware needs an update",
                        $"Its AMD firmware is {tpm.Firmware}, and Activision says AMD firmware 3.x.0.x doesn't pass",
                        BiosUpdate));
                else if (state == CodAttestation.Advised)
                    lines.Add(new(CodAttestation.Advised,
                        "The TPM's firmware may need an update",
                        $"Its Intel firmware is {tpm.Firmware}, and Activision says Intel firmware 302.12 and 303.12 may need one",
                        BiosUpdate));
                break;

            // This is reached by a 2.0 TPM whose maker or firmware could not be read.
            default:
                lines.Add(new(Unchecked,
                    "The TPM's firmware version",
                    "Talvevo found a TPM 2.0 but couldn't read its firmware version",
                    "Press Windows+R and enter tpm.msc to see its Manufacturer Version: AMD 3.x.0.x, or Intel 302.12 or 303.12, needs a BIOS update from your motherboard's maker."));
                break;
        }

        // Gpt and Uefi are tri-state: false is a known failure, and null means the value could not
        // be read.
        if (s.Gpt is false)
            lines.Add(new(Unmet,
                "The Windows disk is MBR, not GPT",
                "Call of Duty needs the disk Windows starts from to be GPT",
                "Back up everything you can't lose first: converting the disk to GPT, with Windows' own MBR2GPT tool, can't be undone, and BitLocker must be suspended while it runs. "
                + "Right after converting, switch the firmware settings from Legacy or CSM to UEFI, or Windows won't start. Talvevo never converts a disk."));
        else if (s.Gpt is null)
            lines.Add(new(Unchecked,
                "The Windows disk's partition style",
                "Talvevo couldn't read it on this PC",
                "Open Disk Management (diskmgmt.msc), right-click the disk Windows is on › Properties › Volumes: Partition style should say GPT."));

        if (s.Uefi is false)
            lines.Add(new(Unmet,
                "Windows starts in Legacy (CSM) mode, not UEFI",
                "Call of Duty needs UEFI, and Secure Boot works only with it",
                "Switch the firmware settings from Legacy or CSM to UEFI only once the Windows disk is GPT: from an MBR disk, Windows won't start in UEFI mode."));
        else if (s.Uefi is null)
            lines.Add(new(Unchecked,
                "Boot mode",
                "Talvevo couldn't read it on this PC",
                "Press Windows+R and enter msinfo32: BIOS Mode should say UEFI."));

        // This branch comes first so that Legacy mode gives a single "switch to UEFI first" line
        // instead of a bare "turn on Secure Boot" step. That step cannot be done until the switch
        // is made.
        if (s.Uefi == false && s.SecureBoot != true)
            // Secure Boot can't be on in Legacy mode: it comes after the switch to UEFI.
            lines.Add(new(Unmet,
                "Secure Boot is off",
                "It can only be on when Windows starts in UEFI mode",
                "Once Windows starts in UEFI mode, turn on Secure Boot in the firmware settings."));
        else if (s.SecureBoot is false)
            lines.Add(new(Unmet,
                "Secure Boot is off",
                "Call of Duty needs it on",
                "Turn on Secure Boot in " + FirmwareSettings + ", often under Boot or Security, then restart."));
        else if (s.SecureBoot is null)
            lines.Add(new(Unchecked,
                "Secure Boot",
                "Talvevo couldn't read it on this PC",
                "Press Windows+R and enter msinfo32: Secure Boot State should say On."));

        // With nothing to report, there is no warning, and Mark then sets each matching game's
        // Warning to null.
        if (lines.Count is 0)
            return null;

        // The title follows the worst state present: unmet, then advised, then unchecked.
        var title = lines.Any(l => l.State == Unmet) ? "This PC doesn't meet Call of Duty's security requirements"
            : lines.Any(l => l.State == CodAttestation.Advised) ? "Call of Duty may ask for a firmware update on this PC"
            : "Talvevo couldn't check all of Call of Duty's security requirements";
        return new(title,
            $"Before you play online, Call of Duty checks this PC's security setup. When it doesn't pass, the game shows \"Failed Attestation Status\" and keeps you out of some or all of its online modes. It isn't a ban.",
            lines,
            "Talvevo only reads these settings: it changes nothing on this PC. Before changing firmware settings or updating the BIOS, save your BitLocker recovery key if the drive is encrypted, as Windows may ask for it at the next start. " +
            "The game's own check also needs Windows up to date, and your OK when Windows asks to let it set up its security key; Activision's Secure Attestation Wizard names the exact reason it fails.");
    }
}

/// <summary>The Windows values behind <see cref="CodAttestation.Warning"/>.</summary>
internal static class PlatformReads
{
    internal const string SecureBootKey = @"HKLM\SYSTEM\CurrentControlSet\Control\SecureBoot\State";

    const uint TbsTpmNotFound = 0x8028_400F; // TBS_E_TPM_NOT_FOUND.

    public static AttestationSignals Read()
        => new(
            WindowsBuild: Environment.OSVersion.Version.Build,
            Uefi: Uefi(),
            SecureBoot: SecureBoot(new WindowsRegistry()),
            Gpt: Gpt(),
            Tpm: Tpm());

    // Anything but 1 or 0, a missing value too, reads as unknown.
    internal static bool? SecureBoot(IGameRegistry registry)
        => registry.Value(SecureBootKey, "UEFISecureBootEnabled") switch
        {
            "1" => true,
            "0" => false,
            _ => null
        };

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFirmwareType(out int type);

    static bool? Uefi()
    {
        try
        {
            // Firmware type 1 means BIOS (Legacy) and 2 means UEFI. Any other value, or a failed
            // call, reads as unknown.
            return GetFirmwareType(out var type)
                ? type == 2 ? true : type == 1 ? false : null
                : null;
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            return null;
        }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle device, uint code, nint input, int inputSize, byte[] output, int outputSize, out int returned, nint overlapped);

    // IOCTL_DISK_GET_PARTITION_INFO_EX.
    const uint GetPartitionInfoEx = 0x0007_0048;

    static bool? Gpt()
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory); // Where Windows lives.
        if (string.IsNullOrEmpty(root))
            return null;

        try
        {
            // The drive root becomes a volume path such as \\.\C:. Zero access is enough to ask
            // for the partition style and does not need admin rights. Share 3 is read plus write,
            // and disposition 3 is OPEN_EXISTING.
            using var disk = CreateFile(@"\\.\" + root.TrimEnd('\\'), 0, 3, 0, 3, 0, 0);
            if (disk.IsInvalid)
                return null;

            var data = new byte[256];
            // The first field of the answer is the 4-byte PartitionStyle, so at least 4 bytes must
            // come back.
            if (!DeviceIoControl(disk, GetPartitionInfoEx, 0, 0, data, data.Length, out var returned, 0) || returned < 4)
                return null;

            return BitConverter.ToInt32(data, 0) switch
            {
                1 => true, // PARTITION_STYLE_GPT
                0 => false, // PARTITION_STYLE_MBR
                _ => null
            };
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { return null; } // No Win32 API to ask here: an expected state, not a failure worth naming.
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    struct TpmDeviceInfo
    {
        public uint StructVersion;
        public uint TpmVersion; // 1 = 1.2, 2 = 2.0.
        public uint TpmInterfaceType;
        public uint TpmImpRevision;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    struct TbsContextParams2
    {
        public uint Version; // TBS_CONTEXT_VERSION_TWO.
        public uint Flags; // bit 2: includeTpm20.
    }

    [System.Runtime.InteropServices.DllImport("tbs.dll")]
    static extern uint Tbsi_GetDeviceInfo(uint size, out TpmDeviceInfo info);

    [System.Runtime.InteropServices.DllImport("tbs.dll")]
    static extern uint Tbsi_Context_Create(ref TbsContextParams2 asked, out nint context);

    [System.Runtime.InteropServices.DllImport("tbs.dll")]
    static extern uint Tbsip_Submit_Command(nint context, uint locality, uint priority, byte[] command, uint commandSize, byte[] result, ref uint resultSize);

    [System.Runtime.InteropServices.DllImport("tbs.dll")]
    static extern uint Tbsip_Context_Close(nint context);

    // TPM2_GetCapability for eight properties from TPM_PT_MANUFACTURER on, which takes in both firmware version words.
    internal static readonly byte[] GetProperties =
    {
        0x80, 0x01,             // TPM_ST_NO_SESSIONS
        0x00, 0x00, 0x00, 0x16, // 22 bytes
        0x00, 0x00, 0x01, 0x7A, // TPM_CC_GetCapability
        0x00, 0x00, 0x00, 0x06, // TPM_CAP_TPM_PROPERTIES
        0x00, 0x00, 0x01, 0x05, // TPM_PT_MANUFACTURER
        0x00, 0x00, 0x00, 0x08  // eight properties
    };

    static TpmReading Tpm()
    {
        try
        {
            var hr = Tbsi_GetDeviceInfo((uint)System.Runtime.InteropServices.Marshal.SizeOf<TpmDeviceInfo>(), out var info);
            // A missing TPM gets its own code, so it becomes "not present" and not "unknown". Any
            // other failure means the TPM could not be read.
            if (hr == TbsTpmNotFound)
                return new(false, null, null, null);
            if (hr != 0)
                return null;

            // Any TpmVersion other than 1 or 2 gives a null version, which Warning reports as a
            // TPM of unknown version.
            var version = info.TpmVersion == 2 ? "2.0" : info.TpmVersion == 1 ? "1.2" : null;

            // Only a 2.0 chip is asked for its maker and firmware version.
            if (version != "2.0")
                return new(true, version, null, null);

            // Version 2 is TBS_CONTEXT_VERSION_TWO, and Flags 0b100 sets includeTpm20. Without
            // that flag, the context cannot carry TPM 2.0 commands.
            var asked = new TbsContextParams2 { Version = 2, Flags = 0b100 };
            if (Tbsi_Context_Create(ref asked, out var context) != 0)
                return new(true, version, null, null);

            try
            {
                var answer = new byte[512];
                var size = (uint)answer.Length;
                // On return, size holds the answer's real length. The answer is clipped to the
                // buffer below, in case the reported size is larger.
                if (Tbsip_Submit_Command(context, 0, 200 /* Normal */, GetProperties, (uint)GetProperties.Length, answer, ref size) != 0)
                    return new(true, version, null, null);

                var (maker, firmware) = Properties(answer.AsSpan(0, (int)Math.Min(size, answer.Length)));
                return new(true, version, maker, firmware);
            }
            finally
            {
                // The context is closed on every path once it is created, including the early
                // return after a failed command.
                Tbsip_Context_Close(context);
            }
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            return null; // No TBS API here: an expected state, not a failure worth naming.
        }
    }

    /// <summary>The manufacturer and firmware version out of a TPM2_GetCapability answer. Big-endian words throughout.</summary>
    internal static (string Maker, string Firmware) Properties(ReadOnlySpan<byte> answer)
    {
        const int fixedHeader = 10 + 1 + 4 + 4; // tag + size + return code, the moreData byte, then capability + count.

        // Status is read as a word at offset 6 (after the 2-byte tag and 4-byte size) and must be
        // 0 (success). The capability word sits at offset 11, after the one moreData byte at 10.
        if (answer.Length < fixedHeader || Word(answer, 6) != 0 || Word(answer, 11) != 6 /* TPM_CAP_TPM_PROPERTIES */)
            return (null, null);

        var count = Word(answer, 15);
        uint? manufacturer = null, firmware = null, firmwareLow = null;
        // Each property entry is 8 bytes: a 4-byte property ID and a 4-byte value. The loop stops
        // at count or at the end of the answer, whichever comes first, so a short or truncated
        // answer yields nulls rather than an out-of-range read.
        for (int i = 0, at = fixedHeader; i < count && at + 8 <= answer.Length; i++, at += 8)
        {
            switch (Word(answer, at))
            {
                case 0x105: manufacturer = Word(answer, at + 4); break; // Four ASCII letters, such as AMD or INTC.
                case 0x10B: firmware = Word(answer, at + 4); break;
                case 0x10C: firmwareLow = Word(answer, at + 4); break;
            }
        }

        // Printable ASCII only, else no maker.
        string maker = null;
        if (manufacturer is { } m)
        {
            // The four bytes go most significant first, so 0x414D4400 reads as "AMD" once the
            // trailing NUL is trimmed.
            var text = System.Text.Encoding.ASCII.GetString([(byte)(m >> 24), (byte)(m >> 16), (byte)(m >> 8), (byte)m]).TrimEnd('\0', ' ');
            maker = text.Length > 0 && text.All(c => c is >= ' ' and <= '~') ? text : null;
        }

        // Each 16-bit half of the two version words is one part.
        string firmwareVersion = firmware is { } f && firmwareLow is { } g
            ? $"{f >> 16}.{f & 0xFFFF}.{g >> 16}.{g & 0xFFFF}"
            : null;
        return (maker, firmwareVersion);
    }

    static uint Word(ReadOnlySpan<byte> b, int at) => ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];
}
