namespace Manor.Setup;

/// <summary>Another PC: its id, its name and its address.</summary>
internal sealed record NearbyPc(string Id, string Name, string Address);
