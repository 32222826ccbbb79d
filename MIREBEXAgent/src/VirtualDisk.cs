namespace MIREBEX.Agent;

/// <summary>A virtual disk file, the drive letters it shows as, and its sizes beside those of the volume it is on.</summary>
internal sealed record VirtualDisk(
      string File
      , IReadOnlyList<string> Letters
      , string Label
      , bool DevDrive
      , long FileBytes
      , long MaxBytes
      , long UsedBytes
      , long SlackBytes
      , long GrowBytes
      , string HostRoot
      , long HostTotalBytes
      , long HostFreeBytes
      , long BeyondHostBytes
)
{
   /// <summary>A name to show: the letters and the label together, or the file's name when there are neither.</summary>
   public string Name => string.Join(" ", new[] { string.Join(", ", this.Letters.Select(l => l.TrimEnd('\\'))), this.Label }
      .Where(s => s.Length > 0)) is { Length: > 0 } name
      ? name
      : Path.GetFileNameWithoutExtension(this.File);
}
