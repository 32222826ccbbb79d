namespace MIREBEX.Agent.Estate;

/// <summary>Another PC of the Estate: Castellan's id for it, and the name it goes by.</summary>
internal sealed record Pc(string Id, string Name);
