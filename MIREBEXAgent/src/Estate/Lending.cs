using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace MIREBEX.Agent.Estate;

// One PC's NPU, lent to another. A PC has one NPU, so "who holds it" is a single field, and the gate is "is it free".
internal sealed class Lending
{
    private readonly LoanTiming timing;
    private readonly string route;
    private readonly Func<string?> whyNot;               // null, or why it can't lend
    private readonly Func<string> npu;                   // what npu says, over the wire
    private readonly Func<ILoan, ILoanWork?> begin;      // run it
    private readonly Action? onChange;
    private readonly object gate = new();
    private Lent? now;

    public Lending(string route, Func<string?> whyNot, Func<string> npu, Func<ILoan, ILoanWork?> begin, Action? onChange = null, LoanTiming? timing = null)
    {
        this.route = NpuLoan.Route(route);
        this.whyNot = whyNot;
        this.npu = npu;
        this.begin = begin;
        this.onChange = onChange;
        this.timing = timing ?? LoanTiming.Default;
    }

    // Who holds it and since when - what the tile shows.
    public (Pc By, DateTime Since, bool LinksUp)? Now { get { var n = now; return n is null ? null : (n.From, n.Since, n.Puller?.Linked ?? false); } }

    public LoanStats? Stats { get { var n = now; return n is null ? null : n.Tally.Stats(n.From, n.Puller); } }

    // What it offers, before a loan starts or while one runs - the agent's half of the pairing handshake: can it, and
    // what would it do with it.
    public object Offer(Pc asker, object? more = null)
    {
        // The PC that already holds the loan is always offered it again, and whyNot is skipped.
        // Any other PC is refused while the loan is held.
        string? busy = now is { } n ? n.From.Id == asker.Id ? null : "its NPU is working for another PC" : whyNot();
        var o = new JsonObject();
        if (busy is not null) { o["can"] = false; o["why"] = busy; }
        else
        {
            o["can"] = true;
            o["npu"] = npu();
        }
        // The caller's own fields, merged in over the answer.
        if (more is not null && JsonSerializer.SerializeToNode(more, AgentConfig.Json) is JsonObject extra)
            foreach (var (k, v) in extra) o[k] = v?.DeepClone();
        return o;
    }
    public async Task OfferRouteAsync(HttpContext ctx, object? more = null)
    {
        var asker = EstateLink.AskerOf(ctx.Request);
        if (asker is null) { await NpuLoan.Json(403, new { error = "Only another of your PCs, through Castellan, can ask." }).ExecuteAsync(ctx); return; }
        await NpuLoan.Json(200, Offer(asker, more)).ExecuteAsync(ctx);
    }

    public async Task OutRouteAsync(HttpContext ctx)
    {
        var asker = EstateLink.AskerOf(ctx.Request);
        if (asker is null) { await NpuLoan.Json(403, new { error = "Only another of your PCs, through Castellan, can ask." }).ExecuteAsync(ctx); return; }
        var loan = NpuLoan.First(ctx.Request.Query, "loan") ?? "";
        if (!NpuLoan.LoanId().IsMatch(loan)) { await NpuLoan.Json(400, new { error = "Which loan?" }).ExecuteAsync(ctx); return; }
        Outbox.Sink? sink;
        IResult? refuse = null;
        lock (gate)
        {
            if (now is { } n && n.From.Id != asker.Id) refuse = NpuLoan.Json(409, new { error = "its NPU is working for another PC", code = "busy" });
            else
            {
                // A new loan id from the same PC replaces the old loan. Finish clears now, so the
                // check on the next line starts the new loan in this same request.
                if (now is { } o && o.Loan != loan) Finish(o);    // the far link is re-opening with a new loan: end the old one first
                // Begin runs only when whyNot returns null. A non-null result from either call
                // becomes a 503, and no stream is opened.
                if (now is null) { var bad = whyNot() ?? Begin(asker, loan); if (bad is not null) refuse = NpuLoan.Json(503, new { error = bad, code = "cant" }); }
            }
            // The sink is taken inside the lock, so no other request can swap the loan between the
            // check and the start of streaming.
            sink = refuse is null ? Streamed(ctx) : null;
        }
        if (refuse is not null) { await refuse.ExecuteAsync(ctx); return; }
        await NpuLoan.WriteAsync(ctx, sink!);
    }

    // One reader on this loan's outbox, and the gap from it going to nothing until the next joins (the near end
    // re-opens its pull when a beat goes long: the old read briefly has no reader, then the new one - so a flapping
    // link is a seam in the line, not the end of the loan).
    private Outbox.Sink Streamed(HttpContext ctx)
    {
        var mine = now!;
        // A reader that joins inside the grace window cancels the pending end, so the flap becomes
        // a seam in the line.
        mine.Gone?.Dispose(); mine.Gone = null;
        return mine.Outbox.Stream(NpuLoan.First(ctx.Request.Query, "box"), NpuLoan.AfterOf(ctx.Request.Query), () =>
        {
            lock (gate)
            {
                // A new pull may already have opened while this callback waited for the gate; the
                // check stops an old reader's close from ending the loan. It also stops a callback
                // left over from a loan that has since been replaced.
                if (!ReferenceEquals(now, mine) || mine.Outbox.Open > 0) return;
                mine.Gone?.Dispose();
                // The grace timer checks both conditions again when it fires, because a reader may
                // have rejoined or the loan may have ended during the wait. Only an outbox that is
                // still empty ends the loan.
                mine.Gone = new Timer(_ => { lock (gate) if (ReferenceEquals(now, mine) && mine.Outbox.Open == 0) Finish(mine); }, null, timing.Grace, Timeout.InfiniteTimeSpan);
            }
        });
    }

    private string? Begin(Pc from, string loan)
    {
        var n = new Lent { From = from, Loan = loan, Since = DateTime.UtcNow, Owner = this, Outbox = new Outbox(timing) };
        // The value of now is set before begin runs, so the work can end its own loan. If begin
        // throws, the field is cleared and the exception's message becomes the refusal.
        now = n;   // before it runs, so the work can end its own loan
        try { n.Work = begin(n); }
        catch (Exception ex) { now = null; return ex.Message; }
        // A work that ended its own loan on the spot - say so, don't open a channel nobody is asked to read.
        if (!ReferenceEquals(now, n)) return "it stopped at once";
        var work = n.Work!;
        n.Puller = new Puller(timing, NpuLoan.InPath("talvevo", route, from.Id, loan),
            (line, number, _) => { lock (gate) { n.Tally.Received.Tick(); n.ReadAt[number] = NpuLoan.NowMs(); if (n.ReadAt.Count > timing.Keep) n.ReadAt.Remove(n.ReadAt.Keys.Min()); } work.Line(line, number); },
            _ => { lock (gate) Finish(n); },
            l => work.Line(l, null),
            onChange)
            .Start();
        onChange?.Invoke();
        return null;
    }

    // One thing said about this loan. An answer carries the number of the line it answers, and the time since that
    // line arrived is counted as work; everything else carries none. Pushed to the far end's pull.
    private void Send(Lent n, JsonObject line, long? answers)
    {
        lock (gate)
        {
            // A loan that has ended or been replaced drops the line, so an old work cannot write
            // into a newer loan's outbox.
            if (!ReferenceEquals(now, n)) return;   // the loan ended meanwhile - don't send at it
            // Work time is the milliseconds from the answered line's arrival to now, rounded down.
            // For example, a line stamped at 1000.4 and answered at 1250.9 counts as 250.
            LoanAnswers? read = answers is { } a && n.ReadAt.TryGetValue(a, out var sent) ? new LoanAnswers(a, Math.Floor(NpuLoan.NowMs() - sent)) : null;
            if (read is { } examined) n.Tally.Work.Add(examined.Ms);
            n.Outbox.Push(line, false, read);
            n.Tally.Sent.Tick();
        }
    }

    // Talvevo is done talking: end the loan and hang up, telling the far end why.
    private void EndFromHere(Lent n, string why)
    {
        lock (gate) { if (!ReferenceEquals(now, n)) return; now = null; Close(n, why); }
        onChange?.Invoke();
    }

    private static void Close(Lent n, string? why = null)
    {
        n.Gone?.Dispose(); n.Gone = null;
        n.Puller?.Stop();
        n.Outbox.End(why);
    }

    // The far end is done or gone: hang up and let the work know.
    private void Finish(Lent n)
    {
        // This runs only under gate, as every caller holds it. A second end for the same loan does
        // nothing.
        if (!ReferenceEquals(now, n)) return;
        now = null;
        Close(n);
        // The work is told its loan ended only when the far end closed. An end from here through
        // EndFromHere skips Ended.
        n.Work?.Ended();
        onChange?.Invoke();
    }

    // Quiet her now: Talvevo on this machine turned her down, or the agent is going - the far end hears the ending,
    // and the work is told. Nothing happens when nothing was lent.
    public void Stop(string why = "Talvevo stopped there")
    {
        Lent? n;
        lock (gate) { n = now; if (n is null) return; now = null; Close(n, why); }
        // Ended runs outside the lock, so work that calls back into Lending cannot deadlock. Stop,
        // unlike Finish, does not raise onChange.
        n.Work?.Ended();
    }

    private sealed class Lent : ILoan
    {
        public required Pc From { get; init; }
        public required string Loan { get; init; }
        public required DateTime Since { get; init; }
        public required Outbox Outbox { get; init; }
        public readonly Tally Tally = new();
        public Puller? Puller;
        public ILoanWork? Work;      // null until begin returns
        public Timer? Gone;
        public Lending Owner = null!;
        public readonly Dictionary<long, double> ReadAt = [];   // arrival stamp per received line number, only the latest kept

        public void Send(JsonObject line, long? answers = null) => Owner.Send(this, line, answers);
        // Talvevo is done talking: the loan ends from here.
        public void End(string why) => Owner.EndFromHere(this, why);
    }
}
