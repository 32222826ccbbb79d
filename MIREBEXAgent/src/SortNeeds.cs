namespace MIREBEX.Agent;

/// <summary>What a sorting pass asked for: how many asks, how long it took, and the files to fetch again.</summary>
internal sealed record SortNeeds(int Asks, TimeSpan Took, IReadOnlyList<string> Paths);
