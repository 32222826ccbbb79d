using System.Text.Json;
using System.Text.Json.Nodes;

namespace MIREBEX.Agent.Estate;

internal sealed record LoanOver(string End, int Refused = 0, string? Error = null, string? Code = null);

internal abstract record Heard;
internal sealed record HeardLine(long N, JsonObject Line, LoanAnswers? Answers) : Heard;
internal sealed record HeardHead(JsonObject Head) : Heard;
internal sealed record HeardEnd(string End) : Heard;

/// <summary>
/// What one loan left off — the head line, its answers, and every line since.
/// <para>
/// One outbox may hold several lines and several links on them. The first opens the outbox; later ones
/// reopen it, and the phone catches up from the last number it heard while the agent only retells the
/// lines kept.
/// </para>
/// </summary>
internal sealed class Outbox
{
    private readonly List<(long N, string Text, double At)> kept = [];
    private readonly List<Sink> streams = [];
    private readonly LoanTiming timing;
    private readonly object gate = new();
    private long n;
    private string? head;

    public string Id { get; }

    public Outbox(LoanTiming timing, string? id = null)
    {
        this.timing = timing;
        Id = id ?? Guid.NewGuid().ToString();
    }

    /// <summary>How many open link should hear what comes next.</summary>
    public int Open { get { lock (this.gate) { return this.streams.Count; } } }

    /// <summary>Adds a line. A head line also changes what reopening sends.</summary>
    public void Push(JsonObject line, bool isHead = false, LoanAnswers? answers = null)
    {
        lock (this.gate)
        {
            // The head is stored apart from kept so trimming never drops it and every opening
            // repeats it.
            if (isHead) this.head = NpuLoan.Text(new JsonObject { ["head"] = line.DeepClone() });
            // Numbers start at 1 and rise by one per line, under the lock.
            var kept = new JsonObject { ["n"] = ++this.n };
            if (answers is { } a) { kept["answers"] = a.Answers; kept["ms"] = a.Ms; }
            kept["line"] = line.DeepClone();
            var text = NpuLoan.Text(kept);
            this.kept.Add((this.n, text, NpuLoan.NowMs()));
            // Trims the oldest lines once more than Keep are held, so a link reopening after a
            // number already trimmed gets only what is still kept, with a gap in the numbers.
            if (this.kept.Count > this.timing.Keep) this.kept.RemoveRange(0, this.kept.Count - this.timing.Keep);
            // Iterates a copy because a Write that exceeds the backlog ends its sink, and End
            // removes it from streams during the loop.
            foreach (var s in this.streams.ToList()) s.Write(text);
        }
    }

    /// <summary>When a line was last put on a link to the phone, whether or not it got there.</summary>
    public double? SentAt(long number)
    {
        lock (this.gate)
        {
            if (this.kept.Count == 0) return null;
            // Kept numbers are consecutive, so the offset from the first is the index. For
            // example, with 5..9 kept, number 7 gives index 2; a trimmed or future number gives
            // null.
            var i = number - this.kept[0].N;
            return i >= 0 && i < this.kept.Count ? this.kept[(int)i].At : null;
        }
    }

    /// <summary>Everything a reopened link is owed, in the same order a first does, with its number.</summary>
    public List<string> Opening(string? box, double after)
    {
        lock (this.gate)
        {
            // The after position only applies to this same outbox. A link naming another box or
            // none is sent every kept line.
            var from = box == this.Id ? after : 0;
            var sent = new List<string> { NpuLoan.Text(new JsonObject { ["box"] = this.Id }) };
            if (this.head is not null) sent.Add(this.head);
            foreach (var (n, text, _) in this.kept) if (n > from) sent.Add(text);
            return sent;
        }
    }

    public Sink Stream(string? box, double after, Action? closed = null)
    {
        lock (this.gate)
        {
            // An older link holds the phone for as long as the outer wait lasts, so it is the one
            // that cannot be used. Ending it releases that wait at once.
            var old = this.streams.ToList();
            this.streams.Clear();
            var s = new Sink(this, this.timing, closed);
            this.streams.Add(s);
            // Old sinks are ended after the list is cleared, so their Remove finds nothing to take
            // out. The lock is re-entrant, so Remove does not block on this thread.
            foreach (var o in old) o.End();
            foreach (var text in Opening(box, after)) s.Write(text);
            s.StartBeat();
            return s;
        }
    }

    internal sealed class Sink
    {
        private readonly Outbox box;
        private readonly LoanTiming timing;
        private readonly Action? closed;
        private readonly System.Threading.Channels.Channel<string> channel =
            System.Threading.Channels.Channel.CreateUnbounded<string>(new() { SingleReader = true });
        private Timer? beat;
        private long pendingBytes, lastWrite = Environment.TickCount64;
        private int done;
        private volatile bool dropped;

        public Sink(Outbox box, LoanTiming timing, Action? closed) { this.box = box; this.timing = timing; this.closed = closed; }
        public System.Threading.Channels.ChannelReader<string> Reader => this.channel.Reader;
        internal long Pending => Interlocked.Read(in this.pendingBytes);

        internal void StartBeat()
        {
            // A link already dropped by its opening lines gets no beat: End has run and won't again.
            if (Volatile.Read(in this.done) != 0) return;
            // Checks at half the beat interval, at least every 20 ms. A keep-alive is sent only
            // when nothing was written for a whole Beat, so with a 30 s Beat it checks every 15 s.
            var every = Math.Max(20, (int)Math.Round(this.timing.Beat.TotalMilliseconds / 2));
            this.beat = new Timer(_ =>
            {
                if (Environment.TickCount64 - Interlocked.Read(in this.lastWrite) >= this.timing.Beat.TotalMilliseconds)
                    this.Write("{}\n");
            }, null, every, every);
        }

        public void Write(string text)
        {
            if (Volatile.Read(in this.done) != 0) return;
            // Backlog over 4 MiB (4 << 20 bytes) of unread text drops the link. dropped is set
            // before End so the reader stops rather than draining what is queued.
            if (Interlocked.Read(in this.pendingBytes) > NpuLoan.UnreadMax) { this.dropped = true; this.End(); return; }
            Interlocked.Add(ref this.pendingBytes, System.Text.Encoding.UTF8.GetByteCount(text));
            Interlocked.Exchange(ref this.lastWrite, Environment.TickCount64);
            this.channel.Writer.TryWrite(text);
        }

        /// <summary>
        /// The waiting side should read this. It stops once the link is ended or dropped.
        /// </summary>
        internal async IAsyncEnumerable<string> ReadAllAsync(
            [System.Runtime.CompilerServices.EnumeratorCancellation] System.Threading.CancellationToken ct)
        {
            await foreach (var text in this.channel.Reader.ReadAllAsync(ct))
            {
                // Once dropped, lines still buffered are discarded instead of read.
                if (this.dropped) yield break;
                Interlocked.Add(ref this.pendingBytes, -System.Text.Encoding.UTF8.GetByteCount(text));
                yield return text;
            }
        }

        /// <summary>Ending twice must not end what a later link to the same box is still reading.</summary>
        public void End()
        {
            // Only the first call gets past this, so the beat, channel and closed callback are
            // handled once.
            if (Interlocked.Exchange(ref this.done, 1) != 0) return;
            this.beat?.Dispose();
            this.channel.Writer.TryComplete();
            this.box.Remove(this);
            this.closed?.Invoke();
        }

        public void Close() => this.End();
    }

    private void Remove(Sink s) { lock (this.gate) this.streams.Remove(s); }

    /// <summary>The agent has settled. What follows is told as settled, whoever happens to be listening.</summary>
    public void End(string? why = null)
    {
        lock (this.gate)
        {
            foreach (var s in this.streams.ToList())
            {
                // The end line is written before each sink ends, so readers hear it as the last
                // line.
                if (!string.IsNullOrEmpty(why))
                    s.Write(NpuLoan.Text(new JsonObject { ["end"] = why }));
                s.End();
            }
            this.streams.Clear();
        }
    }
}
