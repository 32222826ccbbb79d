/*
 * Holds one file's path, size and last-write ticks from a listing, and reads those ticks as a UTC
 * time.
 */
namespace MIREBEX.Agent.Estate;

/// <summary>
/// A file as a listing saw it: its path, its size and when it was last written.
/// </summary>
internal sealed record ListedFile(string Path, long Size, long ModifiedTicks)
{
    public DateTime ModifiedUtc => new(ModifiedTicks, DateTimeKind.Utc);
}
