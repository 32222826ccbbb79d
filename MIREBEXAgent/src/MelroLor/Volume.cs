namespace MelroLor;

/// <summary>One volume on a virtual disk: where it's mounted, what it is, and its space.</summary>
public sealed class Volume
{
    public string Guid = "", Label = "", FileSystem = "";
    public List<string> Paths = new();
    public long TotalBytes, FreeBytes;
    /// <summary>Whether its space could be read.</summary>
    public bool Known, ReadOnly, DevDrive;

    public long UsedBytes => Known ? global::System.Math.Max(0, TotalBytes - FreeBytes) : 0;
}
