/*
 * Holds what the agent has recorded about itself across runs, with one DevDrivesRun per run and,
 * inside each run, one DevDrivesDiskRun per disk.
 */
namespace MIREBEX.Agent;

/// <summary>What the agent has seen of itself, and one line per run.</summary>
internal sealed class DevDrivesState
{
   /// <summary>
   /// These are nullable, so a state that lacks them reads as null rather than as a default date or
   /// size.
   /// </summary>
   public DateTime? ArmedUtc { get; set; }
   public long? ArmedBytes { get; set; }
   public List<string>? ArmedFiles { get; set; }
   public int Tries { get; set; }
   public DateTime? LastRunUtc { get; set; }
   /// <summary>
   /// Starts empty rather than null, so runs can be added without a check.
   /// </summary>
   public List<DevDrivesRun> Runs { get; set; } = new();
}

internal sealed class DevDrivesRun
{
   public DateTime? StartedUtc { get; set; }
   public DateTime? EndedUtc { get; set; }
   public double Seconds { get; set; }
   public long WonBytes { get; set; }
   /// <summary>
   /// Outcome and Why start as empty strings, never null, until a run sets them.
   /// </summary>
   public string Outcome { get; set; } = "";
   public string Why { get; set; } = "";

   /// <summary>One line per disk.</summary>
   public List<DevDrivesDiskRun> Disks { get; set; } = new();
}

internal sealed class DevDrivesDiskRun
{
   public string File { get; set; } = "";
   public long BeforeBytes { get; set; }
   public long AfterBytes { get; set; }
   public long WonBytes { get; set; }
   public double Seconds { get; set; }
   public List<string> Letters { get; set; } = new();
   public string Label { get; set; } = "";
   public string Outcome { get; set; } = "";
   public string Why { get; set; } = "";
}
