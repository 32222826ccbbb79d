using System.Globalization;

namespace MIREBEX.Agent;

/// <summary>Figures as the user reads them.</summary>
internal static class Format
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB", "PB"];

    /// <summary>A size in the largest unit it reaches, counted in 1024s: "512 bytes", "1.5 GB", "12 GB".</summary>
    public static string Bytes(long bytes)
    {
        if (Math.Abs(bytes) < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + " bytes";
        double v = bytes;
        var unit = -1;
        while (Math.Abs(v) >= 1024 && unit < Units.Length - 1) { v /= 1024; unit++; }
        return v.ToString(Math.Abs(v) < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " " + Units[unit];
    }
}
