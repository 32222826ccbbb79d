namespace MIREBEX.Agent;

/// <summary>Duplicate numbers for a drive or for the subtree below a
/// tree node.</summary>
internal sealed record DupStats(int Copies, int Lookalikes, long Reclaim);
