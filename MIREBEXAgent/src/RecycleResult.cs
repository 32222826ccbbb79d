namespace MIREBEX.Agent;

/// <summary>One path that could not be recycled, and why.</summary>
internal sealed record RecycleFailure(string Path, string Reason);

/// <summary>Outcome of a recycle: the paths recycled, the paths that failed, and the bytes recycled.</summary>
internal sealed record RecycleResult(List<string> Recycled, List<RecycleFailure> Failed, long RecycledBytes);
