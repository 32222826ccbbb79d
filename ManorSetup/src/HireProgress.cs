using System.Text.RegularExpressions;

namespace Manor.Setup;

// How the hire step is going, read from the run's output line by line and turned into
// one row per hire.
//
// The lines it steers by:
//   download — "<who>'s download: <what>" (a retry reads "… trying again in <time> (<n> of <m>).")
//   rehire   — "<who>: Manor hires it again on its own"
//   section  — "<Name>: from …" or "<Name>: built here …"
//   skipped  — "<Name> wasn't installed: <why>"
//   summary  — "Summary:", then one "<name>  <result>" line per person
internal sealed class HireProgress
{
    // The words the run line uses; the reader parses the same ones.
    public const string DownloadWords = "'s download: ";
    public const string RehireWords = ": Manor hires it again on its own";
    public const string NoReason = "It couldn't be installed this time.";
    public const string NetworkProblem = "Its download couldn't reach the download server.";
    public const int LongestReason = 160;

    private readonly List<HireRow> rows;
    private HireRow? current;
    private bool summary;

    public HireProgress(IEnumerable<(string Id, string Name)> hires)
    {
        rows = hires.Select(h => new HireRow(h.Id, h.Name)).ToList();
    }

    public IReadOnlyList<HireRow> Rows => rows;

    // Still going on some hire.
    public bool Going => rows.Any(r => r.State is HireState.Waiting or HireState.Downloading or HireState.Installing);

    private HireRow? Named(string name) => rows.FirstOrDefault(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public void Read(string line)
    {
        var t = line.Trim();
        if (t.Length == 0) return;
        int at;

        // A person's download resolving: "<who>'s download: ...". A later retry detail still
        // lands here.
        if ((at = t.IndexOf(DownloadWords, StringComparison.Ordinal)) > 0 &&
            Named(t[..at]) is { } forThem)
        {
            // The name must precede the words and belong to a row; otherwise the line falls
            // through to the later checks.
            Downloaded(forThem, t[(at + DownloadWords.Length)..]);
            return;
        }

        // "<who>: Manor hires it again on its own".
        if ((at = t.IndexOf(RehireWords, StringComparison.Ordinal)) > 0 &&
            Named(t[..at]) is { } byItself)
        {
            byItself.Rehire = t[(at + RehireWords.Length)..];
            return;
        }

        // The summary list: one "<name>  <result>" line per person, in the summary's order.
        if (t == "Summary:") { EndSection(); summary = true; return; }
        // Once "Summary:" is seen, every later line is read here only; section, skip and close
        // lines are no longer recognised, and lines matching no row are dropped.
        if (summary)
        {
            // Two spaces must follow the name, so a "Anna  installed" line is never taken for a
            // row named "Ann".
            foreach (var r in rows)
                if (t.StartsWith(r.Name + "  ", StringComparison.OrdinalIgnoreCase))
                {
                    var result = t[r.Name.Length..].Trim();
                    // For "not installed: its download failed." the sentence taken is "its
                    // download failed."; a colon at position zero gives no sentence.
                    if (result.StartsWith("not installed", StringComparison.Ordinal))
                        // The reason already known when there is one; otherwise the summary's
                        // own sentence after the colon.
                        Fail(r, r.Reason ?? (result.IndexOf(": ", StringComparison.Ordinal) is var c and > 0
                            ? result[(c + 2)..] : null));
                    else if (r.State != HireState.Failed) r.State = HireState.Hired;
                }
            return;
        }

        // A person's own section opens under "<Name>:"; a fresh download starts it downloading,
        // anything else installing.
        if (Section.Match(t) is { Success: true } section)
        {
            // The previous section is closed first so its row is marked hired before current moves
            // on.
            EndSection();
            current = Named(section.Groups["name"].Value);
            // Only a waiting or downloading row changes; current is still set, even to null for an
            // unknown name.
            if (current is { State: HireState.Waiting or HireState.Downloading })
                current.State = section.Groups["rest"].Value.TrimStart().StartsWith("its latest release", StringComparison.Ordinal)
                    ? HireState.Downloading : HireState.Installing;
            return;
        }

        // A hire skipped mid-list: "<Name> wasn't installed: <why>".
        if (NotInstalled.Match(t) is { Success: true } gap && Named(gap.Groups["name"].Value) is { } skipped)
        {
            Fail(skipped, gap.Groups["why"].Value);
            return;
        }

        // Lines that close the section in progress.
        if (t.StartsWith("Employed in ", StringComparison.Ordinal) ||
            t.StartsWith("Left for a calmer PC: ", StringComparison.Ordinal))
        {
            EndSection();
            return;
        }

        // While downloading, "Downloaded …" or "… was downloaded already" means the install
        // itself has begun.
        if (current is { State: HireState.Downloading } &&
            (t.StartsWith("Downloaded ", StringComparison.Ordinal) ||
             t.Contains(" was downloaded already", StringComparison.Ordinal)))
        {
            current.State = HireState.Installing;
            current.Retry = null;   // a retry line, if any, is no longer true
        }
    }

    private void Downloaded(HireRow r, string said)
    {
        // Rows already installing, hired or failed ignore late download reports, so a row never
        // moves back to downloading.
        if (r.State is not (HireState.Waiting or HireState.Downloading)) return;

        // A retry: the row keeps downloading and says why and when it will try again.
        if (Retried.Match(said) is { Success: true } retry)
        {
            r.State = HireState.Downloading;
            // "couldn't reach the download server (…); trying again in 30 s (2 of 5)." becomes
            // "Couldn't reach the download server; trying again in 30 s (2 of 5)."
            r.Retry = $"{(retry.Groups["what"].Value.StartsWith("couldn't", StringComparison.Ordinal)
                ? "Couldn't reach the download server" : "The download server was busy")}; trying again in {retry.Groups["when"].Value}.";
            return;
        }
        // Offline is a wait, not a verdict: the row keeps downloading and says how it sits.
        if (said.StartsWith("this PC is offline, so it waits for the internet", StringComparison.Ordinal))
        {
            r.State = HireState.Downloading;
            r.Retry = "Waiting for the internet to come back.";
            return;
        }
        r.Retry = null;   // a later report with no retry detail: the download came right
        // Came through while another section is open: the row waits its turn…
        if (!ReferenceEquals(r, current) && said.StartsWith("came through", StringComparison.Ordinal))
            r.State = HireState.Waiting;
        // …and a give-up is remembered on the row.
        if (said.StartsWith("gave up after ", StringComparison.Ordinal) ||
            said.StartsWith("this PC stayed offline for ", StringComparison.Ordinal))
            r.GaveUp = true;
    }

    private static void Fail(HireRow r, string? why)
    {
        r.State = HireState.Failed;
        r.Retry = null;
        // The first reason given sticks; later failures never overwrite it, and an empty or
        // missing reason leaves it null.
        r.Reason ??= why is { Length: > 0 } ? FirstSentence(why) : null;
    }

    private void EndSection()
    {
        // A row still waiting is left as it is; only one that had started counts as hired.
        if (current is { State: HireState.Downloading or HireState.Installing }) current.State = HireState.Hired;
        current = null;
    }

    // The run's output closed: whatever is still going either failed or landed.
    public void Ended(bool failed)
    {
        EndSection();
        // Waiting rows are settled too; on failure each keeps any reason it already had.
        foreach (var r in rows.Where(r => r.State is HireState.Waiting or HireState.Downloading or HireState.Installing))
            if (failed) Fail(r, null); else r.State = HireState.Hired;
    }

    // A reason is one line: its first sentence, without a trailing colon.
    private static string FirstSentence(string s)
    {
        // The lazy match stops at the first ., ! or ? followed by space or end: "Disk full. Try
        // later." gives "Disk full.", while "v1.2 failed" stays whole.
        var m = System.Text.RegularExpressions.Regex.Match(s.Trim(), @"^(.+?[.!?])(\s|$)");
        return (m.Success ? m.Groups[1].Value : s.Trim()).TrimEnd(':');
    }

    // Capitalised, with a period when none ends it.
    public static string Sentence(string s)
    {
        var t = s.Trim();
        if (t.Length == 0) return t;
        t = char.ToUpperInvariant(t[0]) + t[1..];
        return t[^1] is '.' or '!' or '?' or '…' ? t : t + ".";
    }

    // "<Name>: from …" / "<Name>: built here …"; the name stops at a colon or an apostrophe,
    // so the "<who>'s download: …" lines never match.
    static readonly Regex Section = new(@"^(?<name>[^:']{1,60}): (?<how>from|built here)\b(?<rest>.*)$");
    static readonly Regex Retried = new(@"^(?<what>couldn't reach the download server|the download server was busy) \(.*\); trying again in (?<when>\d+ s \(\d+ of \d+\))\.$");
    static readonly Regex NotInstalled = new(@"^(?<name>.+?) wasn't installed: (?<why>.+)$");
}
