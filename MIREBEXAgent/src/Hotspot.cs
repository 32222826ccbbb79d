namespace MIREBEX.Agent;

/// <summary>One hotspot folder — space you could free by hand.</summary>
internal sealed record Hotspot(string Folder, int Copies, long Reclaim);
