namespace MIREBEX.Agent.Estate;

/// <summary>A remote file's bytes, read by range.</summary>
internal interface IRemoteBytes
{
    int Read(ListedFile file, long offset, byte[] buffer, int count, CancellationToken ct);

    /// <summary>
    /// Reads up to <paramref name="count"/> bytes from <paramref name="offset"/>,
    /// handing each piece on as it arrives; a short read ends it.
    /// </summary>
    public long Stream(ListedFile file, long offset, long count, BytesCame came, CancellationToken ct)
    {
        // The buffer is at most 4 MiB and at least one byte, so a zero count still gives a valid
        // array and the loop simply does not run.
        var buffer = new byte[(int)Math.Min(4L * 1024 * 1024, Math.Max(1L, count))];
        long done = 0;
        while (done < count)
        {
            var want = (int)Math.Min(buffer.Length, count - done);
            var got = Read(file, offset + done, buffer, want, ct);
            if (got > 0) came(offset + done, buffer.AsSpan(0, got));
            done += got;
            // A read shorter than asked is taken as the end of the file, so no further ranges are
            // asked for.
            if (got < want) break;
        }
        return done;
    }
}
