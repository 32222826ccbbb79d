using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace MIREBEX.Agent.Estate;

/// <summary>
/// Splits the bytes of a loan's reply stream into lines and reads each one as a
/// record: the lender's end, the cell it came from, a head, or a numbered line.
/// </summary>
internal sealed class LineReader
{
	/// <summary>The name of the cell the last line came from; a change of cell zeroes <see cref="Last"/>.</summary>
	public string? Box { get; set; }

	/// <summary>The id of the last line handed on.</summary>
	public long Last { get; set; }

	static System.Text.Decoder NewDecoder()
		=> new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetDecoder();

	/// <summary>The part of a line still waiting for its line-break.</summary>
	string rest = "";

	/// <summary>A read that ended mid-character keeps the rest of it for the next read's bytes rather than dropping it.</summary>
	System.Text.Decoder decoder = NewDecoder();

	bool fresh = true;

	/// <summary>How many characters of partial line are held.</summary>
	internal int Partial => rest.Length;

	/// <summary>Back to a stream of which nothing has been read yet.</summary>
	public void Restart() { rest = ""; decoder = NewDecoder(); fresh = true; }

	/// <summary>The chunk as it arrived.</summary>
	public List<Heard> Feed(System.ReadOnlySpan<byte> bytes)
	{
		// flush is false so the bytes of a character cut off at the end of this chunk stay in the
		// decoder and finish with the next chunk.
		var chars = new char[decoder.GetCharCount(bytes, flush: false)];
		var n = decoder.GetChars(bytes, chars, flush: false);
		var text = new string(chars, 0, n);
		// Only the first non-empty text of a stream is checked for a byte order mark; one further
		// in is kept as text.
		if (fresh && text.Length > 0)
		{
			if (text[0] == '\uFEFF')
				text = text[1..]; // The byte order mark on the front of a fresh file.
			fresh = false;
		}
		return Feed(text);
	}

	public List<Heard> Feed(string text)
	{
		// Text after the last line-break is kept as the partial line for the next chunk, so a
		// record split across two reads is parsed once it is whole.
		var pieces = (rest + text).Split('\n');
		rest = pieces[^1];
		// A partial line past 1,048,576 characters with no line-break yet is dropped, so a stream
		// that never sends one cannot grow the buffer without bound.
		if (rest.Length > NpuLoan.LineMax)
			rest = "";
		var heard = new List<Heard>();
		for (var i = 0; i < pieces.Length - 1; i++)
		{
			var read = Read(pieces[i]);
			if (read == null)
				continue;

			var (end, box, head, number, line, loan) = read.Value;
			// Nothing after the lender's end is read: the rest of this chunk and any partial line
			// are thrown away, and the end is the last thing handed on.
			if (end != null) { heard.Add(new HeardEnd(end)); rest = ""; return heard; }
			// A new cell restarts numbering, so its first line is accepted even when its id is
			// lower than the old cell's last id.
			if (box != null && box != Box) { Box = box; Last = 0; }
			if (head != null) heard.Add(new HeardHead(head));
			// Only ids above the last one handed on get through, so a repeated or out-of-order
			// line is handed on at most once; a line with no id, or id zero or below, is never
			// handed on.
			if (number is { } n && n > Last && line != null) { Last = n; heard.Add(new HeardLine(n, line, loan)); }
		}
		return heard;
	}

	/// <summary>
	/// The record behind a line — its end, its cell, its head, its id, its line
	/// and any loan answers riding along — or null when it isn't a record.
	/// </summary>
	static (string? End, string? Box, JsonObject? Head, long? N, JsonObject? Line, LoanAnswers? Loan)? Read(string text)
	{
		try
		{
			if (JsonNode.Parse(text) is not JsonObject record) return null;

			var end = StringOf(record["end"]);
			var box = StringOf(record["box"]);
			var head = record["head"] as JsonObject;
			// An "n" of zero or below counts as no id at all.
			var n = WholeOf(record["n"]) is > 0 and var whole ? whole : (long?)null;
			var line = record["line"] as JsonObject;
			// Loan answers need both a whole "answers" count and a finite, non-negative "ms"; if
			// either is missing or bad, the line still goes through without them.
			var loan = WholeOf(record["answers"]) is { } answers && record["ms"] is JsonValue node
				&& node.GetValueKind() == System.Text.Json.JsonValueKind.Number
				&& node.TryGetValue<double>(out var ms) && double.IsFinite(ms) && ms >= 0 ? new LoanAnswers(answers, ms) : (LoanAnswers?)null;
			// Head and line are detached from the record so each can be handed on as a node of its
			// own.
			if (head != null) record.Remove("head");
			if (line != null) record.Remove("line");
			return (end, box, head, n, line, loan);
		}
		catch (Exception e) when (e is System.Text.Json.JsonException or ArgumentException or InvalidOperationException or FormatException)
		{
			return null;
		}
	}

	static string? StringOf(JsonNode? v) => v is JsonValue node && node.GetValueKind() == System.Text.Json.JsonValueKind.String
		? node.GetValue<string>() : null;

	/// <summary>
	/// A whole JSON number that a double holds exactly, or null.
	/// </summary>
	static long? WholeOf(JsonNode? v)
	{
		// 9,007,199,254,740,991 is 2^53 − 1, the largest whole number above which a double can no
		// longer hold every integer exactly, so the cast to long below never loses digits.
		if (v is not JsonValue node || node.GetValueKind() != System.Text.Json.JsonValueKind.Number
			|| !node.TryGetValue<double>(out var n) || !double.IsFinite(n) || n != Math.Floor(n) || Math.Abs(n) > 9_007_199_254_740_991)
			return null;

		return (long)n;
	}
}

/// <summary>
/// Pulls one borrowed cell's replies, retrying a beat after each failed or
/// dropped pull until it is stopped or the lender signs off.
/// </summary>
internal sealed partial class Puller
{
	volatile bool stopped;
	CancellationTokenSource? current;

	readonly LoanTiming timing;
	readonly string path;
	readonly Action<JsonObject, long, LoanAnswers?> onLine;
	readonly Action<JsonObject>? onHead;
	readonly Action<LoanOver> onOver;
	readonly Action? onChanged;

	public bool Linked { get; private set; }

	public int Drops { get; private set; }
	public int Joins { get; private set; }

	/// <summary>When the link was last seen down, in <see cref="Environment.TickCount64"/> milliseconds.</summary>
	public long? DownSince { get; private set; } = Environment.TickCount64;

	readonly LineReader reader = new();
	readonly SemaphoreSlim wake = new(0);

	public Puller(
		LoanTiming timing,
		string path,
		Action<JsonObject, long, LoanAnswers?> onLine,
		Action<LoanOver> onOver,
		Action<JsonObject>? onHead = null,
		Action? onChanged = null)
	{
		this.timing = timing;
		this.path = path;
		this.onLine = onLine;
		this.onOver = onOver;
		this.onHead = onHead;
		this.onChanged = onChanged;
	}

	public Puller Start()
	{
		Task.Run(RunAsync);
		return this;
	}

	public void Stop()
	{
		stopped = true;
		// The pull's token source may already be disposed by the time Stop runs; that is ignored.
		try { current?.Cancel(); }
		catch (ObjectDisposedException) { }
		wake.Release();
	}

	async Task RunAsync()
	{
		while (!stopped)
		{
			LoanOver? over = null;
			try { over = await OnceAsync(); }
			catch (Exception) { }

			// Any end of a pull, whether it failed, was dropped or was signed off, leaves the link
			// down; DownSince keeps the first moment of an outage through repeated retries.
			var was = Linked;
			Linked = false;
			DownSince ??= Environment.TickCount64;
			if (stopped)
				return;
			// Only a link that was up and fell without a sign-off counts as a drop.
			if (was && over == null)
				Drops++;
			if (was)
				onChanged?.Invoke();
			if (over != null)
			{
				onOver(over);
				return;
			}
			// Stop releases this semaphore so a stopped puller quits at once instead of waiting
			// out the retry.
			await wake.WaitAsync(timing.Retry);
		}
	}
}

internal sealed record LoanStats(
	Pc Pc, bool Linked,
	long? WorkMs, long? TripMs,
	double SentPerSec, double ReceivedPerSec,
	int Drops, int Resumes);

/// <summary>The mean of the last few durations.</summary>
internal sealed class Durations
{
	readonly List<double> last = new();

	public void Add(double ms)
	{
		lock (last)
		{
			last.Add(ms);
			// Only the ten latest durations are kept, so the mean follows recent work.
			if (last.Count > NpuLoan.DurationsKept) last.RemoveAt(0);
		}
	}

	public long? Mean { get { lock (last) return NpuLoan.MeanOf(last); } }
}

/// <summary>
/// Events stamped as they land, read back as a count per second over the last few seconds.
/// </summary>
internal sealed class PerSecond
{
	readonly Queue<long> at = new();

	public void Tick() { lock (at) { at.Enqueue(Environment.TickCount64); Trim(); } }

	public double Rate { get { lock (at) { Trim(); return NpuLoan.RateOf(at, Environment.TickCount64); } } }

	void Trim()
	{
		var now = Environment.TickCount64;
		// Stamps older than 5000 ms fall out on every tick and read, so the rate covers the last
		// five seconds.
		while (at.Count > 0 && now - at.Peek() > NpuLoan.RateWindowMs)
			at.Dequeue();
	}
}

/// <summary>
/// One borrow's numbers, swapped for a fresh one per borrow.
/// </summary>
internal sealed class Tally
{
	public LoanStats Stats(Pc pc, Puller? puller)
		=> new(pc, puller?.Linked ?? false, Work.Mean, Trip.Mean, Sent.Rate, Received.Rate,
			puller?.Drops ?? 0, NpuLoan.ResumesOf(puller?.Joins ?? 0));

	public readonly Durations Work = new();
	public readonly Durations Trip = new();
	public readonly PerSecond Sent = new();
	public readonly PerSecond Received = new();
}

/// <summary>
/// This PC's side of a loan — borrowing a peer's NPU: lines go out through an
/// <see cref="Outbox"/>, replies come back through a <see cref="Puller"/>.
/// </summary>
internal sealed class Borrowing(string route, Action<JsonObject> onLine, Action<string> onEnd, Action? onChange = null, LoanTiming? timing = null)
{
	readonly LoanTiming timing = timing ?? LoanTiming.Default;
	readonly string route = NpuLoan.Route(route);
	Outbox? outbox;
	Puller? puller;
	Timer? gone;
	readonly object gate = new();
	Tally tally = new();

	/// <summary>The PC being borrowed from, or null while there's no loan.</summary>
	public Pc? Lender { get; private set; }

	public bool Linked => puller?.Linked ?? false;

	public string? Loan => outbox?.Id;

	/// <summary>
	/// The running totals for the loan now — null if there's no loan running.
	/// </summary>
	public LoanStats? Stats { get { lock (gate) return Lender == null ? null : tally.Stats(Lender, puller); } }

	public void Start(Pc lender)
	{
		// Any earlier loan is torn down first so its puller, outbox and timer can't outlive it.
		Stop();
		lock (gate)
		{
			Lender = lender;
			var outbox = new Outbox(timing);
			this.outbox = outbox;
			// Each loan gets its own tally, captured by the callbacks, so late callbacks from an
			// old puller land in its discarded tally.
			var counts = new Tally();
			tally = counts;
			Puller? started = null;
			started = new Puller(timing, NpuLoan.OutPath("talvevo", route, lender.Id, outbox.Id),
				onLine: (l, _, answers) =>
				{
					counts.Received.Tick();
					if (answers is { } done)
					{
						counts.Work.Add(done.Ms);
						if (outbox.SentAt(done.Answers) is { } sent)
							counts.Trip.Add(NpuLoan.TripOf(sent, NpuLoan.NowMs(), done.Ms));
					}
					onLine(l);
				},
				onOver: (o) =>
				{
					// A puller that has since been replaced or stopped is ignored, so it can't end
					// the loan that followed it.
					if (!ReferenceEquals(puller, started)) return;
					Stop();
					onEnd(NpuLoan.OverWords("Talvevo", lender, o));
					onChange?.Invoke();
				},
				onHead: null,
				onChanged: () =>
				{
					if (!ReferenceEquals(puller, started)) return;
					WatchGone();
					onChange?.Invoke();
				});
			puller = started;
			started.Start();
			WatchGone();
		}
	}

	/// <summary>
	/// While the link is down, ends the loan once the grace period since it went down has run out.
	/// </summary>
	void WatchGone()
	{
		lock (gate)
		{
			gone?.Dispose();
			gone = null;
			var watched = puller;
			var lender = Lender;
			if (watched == null || lender == null || watched.DownSince is not { } down)
				return;

			// The grace period runs from when the link went down, not from now; if it has already
			// run out, due is 0 and the timer fires at once. With Grace 30 s and the link down for
			// 12 s, due is 18000 ms.
			var due = Math.Max(0L, down + (long)timing.Grace.TotalMilliseconds - Environment.TickCount64);
			gone = new Timer(_ =>
			{
				// The timer does nothing if the loan changed or the link came back before it
				// fired.
				if (!ReferenceEquals(puller, watched) || watched.Linked) return;
				Stop();
				onEnd(lender.Name + " stopped answering.");
				onChange?.Invoke();
			}, null, due, Timeout.Infinite);
		}
	}

	public void Offer(JsonObject line, bool head = false)
	{
		Outbox? outbox;
		Tally counts;
		// Outbox and tally are read together under the lock, so a line pushed to one loan's outbox
		// is never counted in another loan's tally.
		lock (gate) { outbox = this.outbox; counts = tally; }
		if (outbox == null) return;
		outbox.Push(line, head);
		counts.Sent.Tick();
	}

	public void Stop()
	{
		lock (gate)
		{
			gone?.Dispose();
			gone = null;
			puller?.Stop();
			puller = null;
			outbox?.End(null);
			outbox = null;
			Lender = null;
		}
	}

	/// <summary>
	/// Serves the lender the lines queued for it, if it's the PC this one is borrowing from.
	/// </summary>
	public async Task InRouteAsync(Microsoft.AspNetCore.Http.HttpContext ctx)
	{
		var peer = EstateLink.AskerOf(ctx.Request);
		if (peer == null)
		{
			await NpuLoan.Json(403, new { error = "Only another of your PCs, through Castellan, can ask." }).ExecuteAsync(ctx);
			return;
		}
		var outbox = this.outbox;
		// A lender is served only if it is the current lender and names the current outbox id, so
		// a stale or foreign request gets 410.
		if (outbox == null || Lender?.Id != peer.Id || NpuLoan.First(ctx.Request.Query, "box") != outbox.Id)
		{
			await NpuLoan.Json(410, new { error = "This PC isn't borrowing that PC's NPU now." }).ExecuteAsync(ctx);
			return;
		}
		await NpuLoan.WriteAsync(ctx, outbox.Stream(outbox.Id, NpuLoan.AfterOf(ctx.Request.Query), null));
	}
}
