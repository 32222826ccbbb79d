namespace MIREBEX.Agent.Estate;

using System.Buffers;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;

/// <summary>
/// A remote file's bytes, asked of the estate by path, a range at a time.
/// Every reply must carry the tag the listing named, so two copies of one file
/// are never spliced together; short replies are topped up, and a peer busy
/// with a game is waited for.
/// </summary>
internal sealed class EstateBytes : IRemoteBytes
{
    private readonly string pc;
    private readonly Action<string?>? waiting;
    private readonly RemoteTimings? timings;
    private readonly string route;
    private long fetched;
    private int asks;

    /// <summary>Bytes this has fetched from the estate so far.</summary>
    public long Fetched => Interlocked.Read(ref fetched);

    /// <summary>Replies this has had from the peer, across every file it asked for.</summary>
    public int Asks => Volatile.Read(ref asks);

    public EstateBytes(string pc, Action<string?>? waiting = null, RemoteTimings? timings = null, string route = "scan/bytes")
    {
        this.pc = pc;
        this.waiting = waiting;
        this.timings = timings;
        this.route = route;
    }

    public int Read(ListedFile file, long offset, byte[] buffer, int count, CancellationToken ct)
    {
        // At most count bytes come back, and each lands at its distance from offset, so the cast
        // of at - offset stays within the buffer.
        if (count <= 0) return 0;
        return (int)Stream(file, offset, count, (at, bytes) =>
            bytes.CopyTo(buffer.AsSpan((int)(at - offset))), ct);
    }

    /// <summary>
    /// The same bytes read straight through, handed on where they arrive rather
    /// than copied aside.
    /// </summary>
    public long Stream(ListedFile file, long offset, long count, BytesCame came, CancellationToken ct)
    {
        if (count <= 0) return 0;
        // The path is escaped so backslashes, spaces and '&' survive as one query value.
        var url = EstateLink.PeerPath(pc, route + "?path=" + Uri.EscapeDataString(file.Path));
        // One stamp for every window this asks for: a reply under another tag
        // is a copy the listing did not name, and is refused rather than spliced.
        var stamp = PeerFiles.Tag(file.Size, PeerFiles.MsOf(file.ModifiedUtc));
        long done = 0;
        var stalls = 0;
        // Pooled, and held until this read is finished with; returned in the
        // finally below, which every exit leaves through.
        byte[]? rent = null;
        // Each pass asks for the range from the first byte not yet received to the end of the
        // window, so a retry never asks again for bytes already handed on.
        try { while (done < count)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var start = offset + done;
                long began = Stopwatch.GetTimestamp();
                using var reply = EstateLink.Ask(url, ct,
                    new RangeHeaderValue(start, offset + count - 1));
                long replied = Stopwatch.GetTimestamp();
                var status = (int)reply.StatusCode;
                if (status is 200 or 206)
                {
                    // An answer arrived: clear any waiting state.
                    waiting?.Invoke(null);
                    Interlocked.Increment(ref asks);
                    // A copy that moved since it was listed is not the copy
                    // the listing named.
                    var tag = reply.Headers.ETag?.Tag;
                    // A reply with no ETag is accepted; only a differing tag is refused.
                    if (tag != null && tag != stamp)
                        throw new RemoteReadFailed("it changed since it was listed", "changed");
                    // A 206 names the range that came; a 200 is the whole file,
                    // from byte zero, so skip what lies before the range asked for.
                    var length = reply.Content.Headers.ContentLength ?? -1;
                    using (var body = reply.Content.ReadAsStream(ct))
                    {
                        // A 200 ignored the range and starts at byte zero. For example, if start
                        // is 1000, the first 1000 bytes are read and thrown away.
                        if (reply.StatusCode == System.Net.HttpStatusCode.OK && start > 0) Skip(body, start);
                        // The rented buffer is at most 256 KiB and is rented once, then reused by
                        // later passes.
                        rent ??= ArrayPool<byte>.Shared.Rent((int)Math.Min(262144, count));
                        var got = 0L;
                        var cut = false;
                        // Each read is handed on as it comes; a stream that ends
                        // or breaks short of what was asked is retried below.
                        try
                        {
                            while (done + got < count)
                            {
                                var read = body.Read(rent, 0, (int)Math.Min(rent.Length, count - done - got));
                                if (read <= 0) break;
                                came(start + got, rent.AsSpan(0, read));
                                got += read;
                            }
                        }
                        catch (IOException) when (!ct.IsCancellationRequested)
                        {
                            cut = true;
                        }
                        done += got;
                        Interlocked.Add(ref fetched, got);
                        timings?.Ask(replied - began, Stopwatch.GetTimestamp() - replied, got);
                        if (got > 0) stalls = 0;
                        // a 206 that keeps its promise has nothing owed; a 200
                        // delivered whole has nothing left to ask either
                        if (!cut && reply.StatusCode == System.Net.HttpStatusCode.PartialContent && length >= 0 && got >= length && done < count) return done;
                        if (!cut && done >= count) return done;
                        // A 200 that ended uncut held the whole file, so a shortfall is the end of
                        // the file.
                        if (!cut && reply.StatusCode == System.Net.HttpStatusCode.OK) return done;
                        // Six short replies in a row with no progress give up.
                        if (++stalls >= 6) throw new RemoteReadFailed("its replies kept ending short");
                        timings?.Retried();
                        continue;
                    }
                }
                timings?.Refused();
                var refused = CodeOf(reply, ct, out var retryMs);
                // A game in the foreground: busy, not gone.
                if (status == 503 && refused == "game")
                {
                    waiting?.Invoke("game");
                    // Sleep the peer's own suggestion, bounded.
                    var sleep = TimeSpan.FromMilliseconds(Math.Clamp(retryMs ?? 30_000, 5_000, 120_000));
                    ct.WaitHandle.WaitOne(sleep);
                    continue;
                }
                // 416 means the range starts past the end, so what was read so far is the whole
                // answer.
                if (status == 416) return done;
                if (status == 404)
                    throw new RemoteReadFailed("it isn't there any more", "gone");
                if (status is 403 or 410)
                    throw new RemoteReadFailed("that PC isn't offering its files to this one now", "over");
                // Server errors wait 1 s, then 3 s, then 3 s × 3; a fourth in a row ends the read.
                if (status >= 500 && ++stalls < 4)
                {
                    ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Pow(3, stalls - 1)));
                    continue;
                }
                throw new RemoteReadFailed($"the other PC answered {status}", refused);
            } catch (EstateMissing gone) { throw new RemoteReadFailed(gone.Message, "over", gone); }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or IOException
                && ex is not RemoteReadFailed) && !ct.IsCancellationRequested)
            {
                if (++stalls >= 4) throw new RemoteReadFailed("the link to the other PC dropped", inner: ex);
                timings?.Retried();
                ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Pow(3, stalls - 1)));
            }
        }
        return done; }
        finally {
            if (rent != null) ArrayPool<byte>.Shared.Return(rent); }
    }

    /// <summary>Skips the part of a file that arrived before the range that matters.</summary>
    private static void Skip(Stream body, long bytes)
    {
        var scrap = new byte[65536];
        while (bytes > 0)
        {
            // A stream that ends here does not empty the rest: the caller reports
            // what it got against what was promised.
            var got = body.Read(scrap, 0, (int)Math.Min(scrap.Length, bytes));
            // An early end is left for the read loop that follows; it sees zero bytes and reports
            // the reply as short.
            if (got <= 0) return;
            bytes -= got;
        }
    }

    /// <summary>The answer's reason, when it gave one.</summary>
    private static string? CodeOf(HttpResponseMessage reply, CancellationToken ct, out long? retryMs)
    {
        retryMs = null;
        try
        {
            using var body = reply.Content.ReadAsStream(ct);
            var buffer = new byte[4096];
            // Only the first 4 KiB of a refusal is read; a longer body fails to parse and gives no
            // code.
            var got = body.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            using var doc = JsonDocument.Parse(buffer.AsMemory(0, got));
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("retryMs", out var r) && r.TryGetInt64(out var n))
                    retryMs = n;
                return EstateLink.Str(doc.RootElement, "code");
            }
            return null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or HttpRequestException) { return null; }
    }
}
