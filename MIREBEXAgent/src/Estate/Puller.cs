using System.Text.Json;

namespace MIREBEX.Agent.Estate;

internal sealed partial class Puller
{
	/// <summary>
	/// One pull of the far end's lines, from the last one heard: each line, head and sign-off is
	/// handed on as it comes. The end of the loan when the far end signed off or turned the pull
	/// away; null when the pull just ended, to be tried again.
	/// </summary>
	async Task<LoanOver?> OnceAsync()
	{
		using var cts = new CancellationTokenSource();
		current = cts;
		if (stopped) return null;
		// Nothing at all, not even a keep-alive, for Dead: the link is taken for gone.
		cts.CancelAfter(timing.Dead);
		// A path that names its box already is that box's read; the loan's own path says which box it has heard.
		using var reply = await EstateLink.AskAsync(
			NpuLoan.PullPath(path, path.Contains("?box=") ? "" : reader.Box ?? "", reader.Last), cts.Token);
		var status = (int)reply.StatusCode;
		switch (NpuLoan.PullAnswerOf(status, reply.Content.Headers.ContentLength != 0))
		{
			case PullAnswer.Gone or PullAnswer.Refused:
				var said = await reply.Content.ReadAsStringAsync(cts.Token);
				JsonElement? o = null;
				try { o = JsonDocument.Parse(said).RootElement; } catch (JsonException) { }
				return new LoanOver(null!, status,
					o is { ValueKind: JsonValueKind.Object } e ? EstateLink.Str(e, "error") : null,
					o is { ValueKind: JsonValueKind.Object } c ? EstateLink.Str(c, "code") : null);
			case PullAnswer.Retry:
				return null;
		}
		reader.Restart();
		Linked = true;
		Joins++;
		DownSince = null;
		onChanged?.Invoke();
		await using var body = await reply.Content.ReadAsStreamAsync(cts.Token);
		var buffer = new byte[16384];
		int read;
		while ((read = await body.ReadAsync(buffer, cts.Token)) > 0)
		{
			cts.CancelAfter(timing.Dead);
			foreach (var heard in reader.Feed(buffer.AsSpan(0, read)))
			{
				switch (heard)
				{
					case HeardEnd end: return new LoanOver(end.End);
					case HeardHead head: onHead?.Invoke(head.Head); break;
					case HeardLine line: onLine(line.Line, line.N, line.Answers); break;
				}
			}
		}
		return null;
	}
}
