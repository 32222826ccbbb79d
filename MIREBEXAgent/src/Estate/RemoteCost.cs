namespace MIREBEX.Agent.Estate;

/// <summary>
/// What a walk of a remote PC cost it - the bytes it fetched, the asks it made, the most it held at once,
/// the time it took, and what failed. Reported back so the room that pays for a pass can say what that pass was.
/// </summary>
internal sealed record RemoteCost(
    long FetchedBytes, int Asks, long MostHeldBytes, double Seconds, int Failed);
