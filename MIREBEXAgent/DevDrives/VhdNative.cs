// VhdNative.cs: what compact.ps1 asks of Windows that its cmdlets don't give, compiled there by
// Add-Type. Windows PowerShell 5.1 compiles C# 5, so this file keeps to it.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

public static class VhdNative
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetCompressedFileSizeW(string file, out uint high);

    // The bytes a file takes on its drive, as the agent measures a disk's file: what compacting gives back.
    public static long SizeOnDisk(string file)
    {
        uint high;
        uint low = GetCompressedFileSizeW(file, out high);
        // 0xFFFFFFFF is also a valid low part; only a last error says it failed.
        if (low == 0xFFFFFFFF)
        {
            int error = Marshal.GetLastWin32Error();
            if (error != 0) throw new Win32Exception(error);
        }
        return ((long)high << 32) | low;
    }
}
