namespace MIREBEX.Agent;
/// <summary>The settings the Dev Drives work runs by.</summary>
/// <remarks>
///   Every field has a default, so a plan that lacks one still has a value for it.
/// </remarks>
internal sealed class DevDrivesPlan
{
   public DateTime? SetUpUtc { get; set; }

   public int Version { get; set; } = 1;
   public List<string> Disks { get; set; } = [ ];

   public List<string> Users { get; set; } = [ ];

   public List<string> Talvevo { get; set; } = [ ];
   /// <summary>
   /// The byte defaults are counts times 1024³: 10 GiB here, 4 GiB and 1 GiB below.
   /// </summary>
   public long WorthBytes { get; set; } = DevDrives.WorthBytes;
   public long LowHostWorthBytes { get; set; } = DevDrives.LowHostWorthBytes;
   /// <summary>
   /// This is a percentage, 15 meaning fifteen in a hundred.
   /// </summary>
   public double LowHostPercent { get; set; } = DevDrives.LowHostPercent;
   public long MinDiskBytes { get; set; } = DevDrives.MinDiskBytes;
   public int EveryDays { get; set; } = DevDrives.EveryDays;
   public int MaxTries { get; set; } = DevDrives.MaxTries;
   public DevDrivesTasks Tasks { get; set; } = new();
}

internal sealed class DevDrivesTasks
{
   public string Ready { get; set; } = @"\Talvevo\Dev Drives\Get ready";
   public string Restart { get; set; } = @"\Talvevo\Dev Drives\At the next restart";
}
