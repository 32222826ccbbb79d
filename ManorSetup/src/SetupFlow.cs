/*
 * Drives a setup or uninstall wizard for Castellan. It holds the chosen answers, picks which page
 * follows which, and records a run's output for the closing pages. Pages move through Next, Back,
 * GoTo and GoFree, while NextPage and PreviousPage skip the License, Import, Uses and Staff pages
 * depending on AsksLicense, AsksImport, AsksUse and Hiring. The picked uses and the hires set
 * shape Offered, Suggested and ChosenHires, and Chosen() turns them into the run's Options. During
 * a run, Started must come first, then AddStep, AddDetail, AddLine, HiringNow and StepFailed feed
 * Steps, and Finished ends it; StartupOff, StaffWait and Bookmarked later search those recorded
 * lines.
 */
namespace Manor.Setup;

using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;


internal sealed class SetupFlow
{
    public enum Step
    {
        /// <summary>
        /// The order matters: CanBack allows going back on any page from Terms through Choose by
        /// comparing values, so reordering changes which pages have Back.
        /// </summary>
        Welcome, Terms, License, Import, Uses, Staff, Choose, Running, Done
    }

    private readonly Places places;
    private readonly Bundle bundle;
    private readonly string version;
    /// <summary>
    /// The license as it stood when the flow began; AsksLicense reads this snapshot so signing in
    /// on the License page doesn't hide that page. Only CheckHeldAsync refreshes it.
    /// </summary>
    private HeldLicense heldAtStart;
    /// <summary>
    /// Computed at most once, by TalvevoGoes.
    /// </summary>
    private bool? talvevoGoes;
    /// <summary>
    /// The uninstall candidates, fetched once; Going filters them on each read.
    /// </summary>
    private IReadOnlyList<StaffMember> going;
    /// <summary>
    /// Set once a search has ended, whether or not it succeeded, so LookForOtherPcsAsync never
    /// searches twice.
    /// </summary>
    private bool sought;
    private string importFrom;
    /// <summary>
    /// Cleared by LicenseChanged so that the next Guide read rebuilds it against the current
    /// license.
    /// </summary>
    private HiringGuide guideNow;
    /// <summary>
    /// Set by GoFree and never cleared here; JustFree still turns false once a license is held.
    /// </summary>
    private bool free;
    /// <summary>
    /// Kept in the order picked: Use returns the first, and TickUse moves a re-ticked use to the
    /// end.
    /// </summary>
    private readonly List<string> uses = new();

    public SetupFlow(Places places, Bundle bundle, string version, bool uninstall, ExchequerClient exchequer = null,
        Architecture os = Architecture.X64, bool noBrowser = false, string user = null)
    {
        this.places = places;
        this.bundle = bundle;
        this.version = version;
        Uninstall = uninstall;
        Exchequer = exchequer;
        Os = os;
        OfferOpen = !noBrowser;
        // Suggests a manor name from the given user, or from this PC's user when none is given.
        ManorName = global::Manor.Setup.ManorName.Suggested(user ?? global::Manor.Setup.ManorName.ForThisUser());
        heldAtStart = Held;
        // Relies on Uninstall having been set above, since AsksEveryone reads it; when the
        // question isn't asked there are no other accounts.
        Others = AsksEveryone ? OtherAccounts.JustMe(places) : Array.Empty<OtherAccounts.Entry>();
        // Defaults to everyone only when other accounts exist and places isn't already set up.
        ForEveryone = Others.Count > 0 && !places.SetUp;
    }

    public bool Uninstall { get; }
    public ExchequerClient Exchequer { get; }
    // The PC's architecture: it picks the Node zip.
    public Architecture Os { get; }

    public Step Page { get; private set; } = Step.Welcome;
    public bool Accepted { get; set; }
    public IReadOnlyList<string> Uses => uses;
    public string Use => uses.Count > 0 ? uses[0] : null;
    public bool FullPace { get; set; }
    public bool ForEveryone { get; set; }
    public bool AsksEveryone => !Uninstall && bundle != null && !places.ForEveryone;
    /// <summary>
    /// On a new manor the who-for question rides on the Uses page, so it is asked only when that
    /// page is shown.
    /// </summary>
    public bool AsksWho => AsksEveryone && (!NewManor || AsksUse);
    /// <summary>
    /// The page that carries the who-for question: Uses for a new manor, Choose otherwise, or none.
    /// </summary>
    public Step? WhoPage => AsksWho ? NewManor ? Step.Uses : Step.Choose : null;
    // Called as each page is left, with that page's value if it asked one.
    public void LeavingWith(bool? everyone)
    {
        // The answer counts only when the page being left is the one that asked, so values from
        // other pages can't overwrite ForEveryone.
        if (everyone is bool chosen && WhoPage is Step asked && Page == asked) ForEveryone = chosen;
    }

    public IReadOnlyList<OtherAccounts.Entry> Others { get; }
    public bool OfferOpen { get; }
    public bool Again { get; set; }

    /// <summary>
    /// Cached after the first read; outside an uninstall it caches false without checking anything.
    /// </summary>
    public bool TalvevoGoes => talvevoGoes ??= Uninstall && UninstallCommand.TalvevoGoes(places, bundle);

    /// <summary>
    /// The candidate list is cached, but the Talvevo filter is reapplied on every read so it
    /// follows KeepTalvevo as the user toggles it.
    /// </summary>
    public IReadOnlyList<StaffMember> Going => Uninstall
        ? (going ??= UninstallCommand.Going(places, bundle)).Where(m => !m.IsTalvevo || !KeepTalvevo).ToList()
        : new List<StaffMember>();

    public string ManorName { get; set; }
    public bool Seeking { get; private set; }

    public string ImportFrom
    {
        get => importFrom;
        // Accepts only an id found among Nearby; anything else, including any id set before a
        // search has found PCs, becomes null.
        set => importFrom = value != null && Nearby.Any(p => p.Id == value) ? value : null;
    }
    public NearbyPc ImportingFrom
        => AsksImport && importFrom is string id ? Nearby.FirstOrDefault(p => p.Id == id) : null;
    public bool AsksImport => NewManor && Nearby.Count > 0;

    // Looks once for the license's other PCs to import from, only while a license with more
    // than one place is held.
    public async Task LookForOtherPcsAsync()
    {
        // Runs only for a new manor, not while a search is under way, and not after one has ended.
        if (sought || Seeking || !NewManor) return;
        // Needs a license that covers staff, has a Lic string, and spans more than one place.
        if (Held is not { CoversStaff: true, Lic: string lic } held || held.Places <= 1) return;
        Seeking = true;
        try
        {
            // On an IO, access or socket failure, Nearby keeps its earlier value and the wizard
            // goes on without importing.
            Nearby = await Seek(lic, LicenseFiles.Device(places, Os));
            // Preselects the first PC found, or null when none were.
            importFrom = Nearby.FirstOrDefault()?.Id;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SocketException)
        {
        }
        finally
        {
            // Seeking is cleared and sought set even when the search threw, so CanNext unblocks
            // and no retry happens.
            Seeking = false;
            sought = true;
        }
    }

    public bool CodeSent { get; set; }
    public bool KeyShown { get; set; }
    public bool Busy { get; set; }
    public (string, DateTimeOffset)? CodeWait { get; set; }
    public BrowserLink Link { get; set; }
    public bool KeepData { get; set; } = true;
    public bool KeepTalvevo { get; set; } = true;
    /// <summary>
    /// Replaceable at construction; the default searches with this device's Id and Name.
    /// </summary>
    public Func<string, DeviceInfo, Task<IReadOnlyList<NearbyPc>>> Seek { get; init; }
        = (lic, me) => NearbyPcs.SeekAsync(lic, me.Id, me.Name);
    public IReadOnlyList<NearbyPc> Nearby { get; private set; } = Array.Empty<NearbyPc>();
    public string Said { get; set; } = "";
    public string Email { get; set; } = "";
    public IReadOnlyList<Holder> Full { get; set; } = Array.Empty<Holder>();

    public Places Places => places;
    public Bundle Bundle => bundle;
    /// <summary>
    /// Prefers the bundle's carried version over the one passed in.
    /// </summary>
    public string Version => bundle?.Manor.Version ?? version;
    public bool HasReleases => bundle != null;
    /// <summary>
    /// Reads the license files on every access, so Licensed follows a sign-in immediately.
    /// </summary>
    public HeldLicense Held => LicenseFiles.Read(places);
    public bool Licensed => Held is { CoversStaff: true };

    /// <summary>
    /// Without a bundle, or while uninstalling, this is an empty guide. Otherwise Talvevo counts as
    /// installed through TalvevoHere and other releases when their agent CLI file exists.
    /// </summary>
    public HiringGuide Guide => guideNow ??= bundle == null || Uninstall
        ? new HiringGuide()
        : HiringGuide.From(bundle, r => r.IsTalvevo
                ? TalvevoHere.Find(places).Installed : File.Exists(places.AgentCli(r.Id)),
            Held, id => File.Exists(places.AgentCli(id)));

    public void LicenseChanged()
    {
        guideNow = null;
    }

    // Drops a held license the exchequer no longer knows, and says why.
    public async Task CheckHeldAsync()
    {
        if (Uninstall || Exchequer == null || heldAtStart == null) return;
        // Returns unless the exchequer no longer knows the held license and it was forgotten.
        if (!await LicenseFiles.ForgetIfUnknownAsync(places, Exchequer)) return;
        // Refreshes the snapshot so that AsksLicense offers the License page again.
        heldAtStart = Held;
        LicenseChanged();
        Said = "This PC's earlier sign-in no longer works: its place on the license was given back. Sign in again.";
    }

    public bool NewManor => !Uninstall && bundle != null && !places.ManorInstalled;
    // Signing in is offered on a new manor, when an exchequer is reachable, and only while
    // no key was held at the start.
    public bool AsksLicense
    {
        // Reads the start snapshot, not Held, so the page stays in the flow after signing in
        // there.
        get { HeldLicense er; return NewManor && Exchequer != null
                                     && !((er = heldAtStart) != null && er.CoversStaff); }
    }
    /// <summary>
    /// Importing replaces picking uses, so the Uses page is skipped while a PC is chosen.
    /// </summary>
    public bool AsksUse => NewManor && Guide.Uses.Count > 0 && ImportingFrom == null;
    public bool Hiring => AsksUse && Guide.Any;
    /// <summary>
    /// The first staff member who is both free and carried in this setup; null when the guide has
    /// no uses.
    /// </summary>
    public Hireling FreeHire => Guide.Uses.Count > 0
        ? Guide.Staff.FirstOrDefault(h => h.Free && h.Carried) : null;
    public bool OffersFree => AsksLicense && !Licensed && FreeHire != null;
    /// <summary>
    /// The free path lapses as soon as a license covering staff is held.
    /// </summary>
    public bool JustFree => free && !Licensed;

    // Picks the free path at the license page. True when the pick moved the flow.
    public bool GoFree()
    {
        // Allowed only on the License page while the free offer stands and nothing is pending or
        // running.
        if (Page != Step.License || !OffersFree || Busy || Seeking || Running) return false;
        free = true;
        // Moves through GoTo directly, since CanNext on the License page requires a license.
        GoTo(NextPage(Step.License));
        return true;
    }

    private HiringGuide everyoneNow;
    /// <summary>
    /// Built like Guide but without the held license; Offered uses it on the free path.
    /// </summary>
    private HiringGuide Everyone => everyoneNow ??= bundle == null || Uninstall
        ? new HiringGuide()
        : HiringGuide.Everyone(bundle, r => r.IsTalvevo
                ? TalvevoHere.Find(places).Installed : File.Exists(places.AgentCli(r.Id)),
            id => File.Exists(places.AgentCli(id)));

    // A key-needing hire on the free path.
    public bool Barred(Hireling h) => JustFree && !h.Free;

    /// <summary>
    /// Example: new manor, exchequer reachable, no license, no nearby PCs, guide with uses and
    /// hires gives Welcome, Terms, License, Uses, Staff, Choose, Running; Running and Done both
    /// lead to Done.
    /// </summary>
    public Step NextPage(Step from) => from switch
    {
        Step.Welcome => Step.Terms,
        Step.Terms => AsksLicense ? Step.License : AsksImport ? Step.Import : AsksUse ? Step.Uses : Step.Choose,
        Step.License => AsksImport ? Step.Import : AsksUse ? Step.Uses : Step.Choose,
        Step.Import => AsksUse ? Step.Uses : Step.Choose,
        Step.Uses => Hiring ? Step.Staff : Step.Choose,
        Step.Staff => Step.Choose,
        Step.Choose => Step.Running,
        _ => Step.Done
    };

    /// <summary>
    /// Mirrors NextPage, so each skipped page is skipped going back too. Staff always returns to
    /// Uses, and pages outside the flow stay put.
    /// </summary>
    public Step PreviousPage(Step from) => from switch
    {
        Step.Choose => Hiring ? Step.Staff : AsksUse ? Step.Uses : AsksImport ? Step.Import : AsksLicense ? Step.License : Step.Terms,
        Step.Staff => Step.Uses,
        Step.Uses => AsksImport ? Step.Import : AsksLicense ? Step.License : Step.Terms,
        Step.Import => AsksLicense ? Step.License : Step.Terms,
        Step.License => Step.Terms,
        Step.Terms => Step.Welcome,
        _ => from
    };

    /// <summary>
    /// Import, Staff and Done have no requirement; Terms and License also wait for a nearby search
    /// to end.
    /// </summary>
    public bool CanNext => !Running && Page switch
    {
        Step.Welcome => Uninstall || bundle != null,
        Step.Terms => Accepted && !Seeking,
        Step.License => !Busy && Licensed && !Seeking,
        Step.Uses => uses.Count > 0,
        Step.Choose => !NewManor || global::Manor.Setup.ManorName.Valid(ManorName),
        Step.Running => false,
        _ => true
    };
    public bool CanBack => !Uninstall && !Running && !Busy && Page is >= Step.Terms and <= Step.Choose;

    // Landing on Staff re-counts its ticks.
    public void GoTo(Step to)
    {
        Page = to;
        // Retick resets the ticks only when the uses or the free path changed since the last
        // landing.
        if (to == Step.Staff) Retick();
    }

    // True when the screen moved one way along the flow.
    public bool Next()
    {
        // Choose is excluded, so Running is reached only through Started. An uninstall never moves
        // through Next.
        if (!CanNext || Page is Step.Choose or Step.Done || Uninstall) return false;
        GoTo(NextPage(Page));
        return true;
    }
    public void Back()
    {
        if (CanBack) GoTo(PreviousPage(Page));
    }
    public void ChooseUse(string id)
    {
        // Known maps the id to the guide's own casing; ids the guide doesn't list are ignored.
        var use = Known(id);
        if (use == null) return;
        uses.Clear();
        uses.Add(use);
    }
    public void TickUse(string id, bool on)
    {
        var use = Known(id);
        if (use == null) return;
        // Removing before adding keeps each use once; ticking on moves it to the end.
        uses.Remove(use);
        if (on) uses.Add(use);
    }
    private string Known(string id)
        => Guide.Uses.FirstOrDefault(u => u.Id.Equals(id, StringComparison.OrdinalIgnoreCase))?.Id;

    public IReadOnlyList<Hireling> Offered
        => Hiring ? (JustFree ? Everyone : Guide).Offered(uses) : [];
    public IReadOnlyList<string> Suggested
        => Hiring ? (JustFree ? Offered.Where(h => h.Free).Select(h => h.Id).ToList() : Guide.Suggested(uses)) : [];

    /// <summary>
    /// Remembers which uses and path the ticks were made for, such as "free:gaming,developer".
    /// </summary>
    private string ticksFor = "";
    /// <summary>
    /// Case-insensitive, and may keep ids no longer offered; ChosenHires filters them out.
    /// </summary>
    private readonly HashSet<string> hires = new(StringComparer.OrdinalIgnoreCase);
    private void Retick()
    {
        var now = (JustFree ? "free:" : "") + string.Join(',', uses);
        if (now == ticksFor) return;
        ticksFor = now;
        hires.Clear();
        foreach (var id in Suggested) hires.Add(id);
    }
    // No effect on what can't be hired.
    public void Check(string id, bool on)
    {
        // Ids that aren't offered, or are barred on the free path, are ignored.
        if (!Offered.Any(h => h.Id.Equals(id, StringComparison.OrdinalIgnoreCase) && !Barred(h))) return;
        if (on) hires.Add(id); else hires.Remove(id);
    }
    public void TickAll(bool on)
    {
        hires.Clear();
        // Ticking all skips barred hires; clearing always empties the set.
        if (on) foreach (var h in Offered.Where(h => !Barred(h))) hires.Add(h.Id);
    }
    public void TickSuggested()
    {
        hires.Clear();
        foreach (var id in Suggested) hires.Add(id);
    }

    public List<string> ChosenHires
        => Offered.Where(h => hires.Contains(h.Id) && !Barred(h)).Select(h => h.Id).ToList();
    public bool Checked(string id) => hires.Contains(id);

    // The name/value pairs of what this run will lay down.
    public IReadOnlyList<(string, string)> Brings()
    {
        var lines = new List<(string, string)>();
        // Without a bundle nothing is laid down, so the list stays empty.
        if (bundle == null) return lines;
        lines.Add(("Castellan", bundle.Manor.Version + ", carried in this setup"));
        var node = NodeRuntime.PinFor(Os);
        // Size uses integer division by a million: a 31,500,000-byte zip shows as 31 MB.
        if (node != null) lines.Add(("Node", NodeRuntime.InPlace(places.NodeDir, node)
            ? NodeRuntime.Version + ", in place already" : $"{NodeRuntime.Version}, from nodejs.org ({node.ZipBytes / 1_000_000} MB, once, for all of them)"));
        var chosen = Offered.Where(h => hires.Contains(h.Id) && !Barred(h)).ToList();
        // Lists carried hires first, then those downloaded with the license.
        foreach (var h in chosen.Where(h => h.Carried).Concat(chosen.Where(h => !h.Carried)))
        {
            // The heading is added once, just before the first downloaded hire.
            if (!h.Carried && !lines.Any(l => l.Item1 == LicensedHeading)) lines.Add((LicensedHeading, "downloaded with this PC's license:"));
            var note = JustFree && h.Free ? "free: no license needed, carried in this setup"
                : h.Carried ? "carried in this setup: nothing to download" : "";
            lines.Add((h.Name, note));
            // Each need becomes its own line with an empty name, under its hire.
            foreach (var need in h.Needs) lines.Add(("", need));
        }
        lines.Add((LocalAiName, JustFree ? LocalAiWaits
            : "a small model on this PC, never online: usually a few GB, once, shared by every agent, and set up by Castellan in the background"));
        return lines;
    }

    public const string LocalAiName = "Local AI";
    public const string LocalAiWaits = "waits for a license: sign in from Castellan's Settings, License, and Castellan sets it up then";
    public const string LocalAiWaitsNote = "The staff who write, name, caption and summarize do it with a small model that runs here, never online. It waits until this PC holds a license: sign in from Castellan's Settings, License, and Castellan sets it up then.";
    public const string FreeText = "free: no license needed";
    private const string QualcommTerms = "On a Snapdragon, Qualcomm's terms come with the NPU's download: Castellan's welcome names them, and that download waits for your Set up there";
    public const string StartupOffMark = "Windows won't start Castellan when you sign in";
    public const string LicensedHeading = "Staff";
    public const string FetchedText = "to hire now, downloaded";
    public const string FetchedNote = "Downloaded with this PC's license, from Castellan's releases.";
    private const string WaitMark = "for the sign-in";
    /// <summary>
    /// The most pictures Slides returns.
    /// </summary>
    private const int MostSlides = 18;

    /// <summary>
    /// Any other use, or null, falls to the general set.
    /// </summary>
    internal static string[] SlidesFor(string use) => use switch
    {
        "gaming" => new[] { "gamers", "npu-b", "gentle", "private" },
        "developer" => new[] { "developers", "tokens", "private" },
        "everyday" => new[] { "everyday", "npu-a", "private", "gentle" },
        _ => new[] { "npu-a", "private", "gentle", "everyday" },
    };

    public IReadOnlyList<string> Plan()
    {
        if (bundle == null) return Array.Empty<string>();
        // Names of hires not carried here, so the plan can list them as fetched.
        var names = Guide.Staff.Where(h => !h.Carried)
            .ToDictionary(h => h.Id, h => h.Name, StringComparer.OrdinalIgnoreCase);
        var plan = SetupPlan.Make(bundle, places, Again, ChosenHires, fetchable: names);
        // The name column is as wide as the longest release or fetched name, so the texts line up.
        var width = Math.Max(
            bundle.All.Max(r => r.ShownName.Length),
            plan.Fetched.Select(f => f.Name.Length).DefaultIfEmpty(0).Max());
        // The manor comes first, then agents; on the free path a Talvevo hire is tagged as free.
        return plan.Agents.Prepend(plan.Manor).Select(part => part.Release.ShownName.PadRight(width) + "  "
                + part.Text(Again, false) +
                (JustFree && part.Decision == Decision.Hire &&
                 part.Release.Id.Equals("talvevo", StringComparison.OrdinalIgnoreCase)
                    ? ", " + FreeText : ""))
            .Concat(plan.Fetched.Select(f => f.Name.PadRight(width) + "  " + FetchedText))
            .Concat(plan.Fetched.Count > 0 ? new[] { FetchedNote } : Array.Empty<string>())
            .Append(LocalAiName.PadRight(width) + "  " + (JustFree
                ? LocalAiWaits : LocalAiText(Os)))
            .Concat(ImportingFrom is { } pc
                ? new[] { ImportedName.PadRight(width) + "  " + ImportedText(pc.Name) }
                : Array.Empty<string>())
            .ToList();
    }
    public const string ImportedName = "Your staff";
    public static string ImportedText(string pc) =>
        $"from {pc}, with their settings: hired by Castellan once it's up, while {pc} is on";
    public static string LocalAiText(Architecture os) =>
        "set up by Castellan once it's up, in the background beside the staff: usually a "
        + "few GB, once; what's set up already stays" + (os == Architecture.Arm64
            ? $". {QualcommTerms}" : "");
    public string LocalAiNote => JustFree ? LocalAiWaitsNote : LocalAiNoteFor(Os);
    public static string LocalAiNoteFor(Architecture os) =>
        "The staff who write, name, caption and summarize do it with a small model that runs "
        + "here, never online: on the NPU first, else the graphics card, else the processor. "
        + "Castellan sets it up once it's up, in the background while your staff settle in "
        + $"(usually a few GB, once).{(os == Architecture.Arm64 ? " " + QualcommTerms + "." : "")}";

    /// <summary>
    /// The count only picks singular or plural wording; the text carries WaitMark and "with a
    /// license", which StaffWait searches for.
    /// </summary>
    public static string Waiting(string names, int count, string holds) =>
        $"{names} {(count == 1 ? "comes" : "come")} with a license, and {holds}: Castellan "
        + $"is set up all the same, and {(count == 1 ? "it waits" : "they wait")} {WaitMark}. "
        + "Sign in from Castellan's Settings, License (your email starts the 7-day trial, or "
        + $"use a key), then hire {(count == 1 ? "it" : "them")} from its page, or run this "
        + "setup again.";
    /// <summary>
    /// Both flags read the run's recorded detail lines, so they mean something only after the run
    /// has written them.
    /// </summary>
    public bool StartupOff => Steps.Any(s => s.Lines.Any(d => d.Contains(StartupOffMark, StringComparison.Ordinal)));
    public bool StaffWait => Steps.Any(s => s.Lines.Any(d =>
        d.Contains(WaitMark, StringComparison.Ordinal) && d.Contains("with a license", StringComparison.Ordinal)));

    /// <summary>
    /// An uninstall keeps Talvevo as an option only when it would go. Setup always passes
    /// NoBrowser, and Everyone is the user's answer only when it was asked, otherwise the current
    /// install's scope.
    /// </summary>
    public Options Chosen() => Uninstall
        ? new Options { Verb = Verb.Uninstall, KeepData = KeepData,
            KeepTalvevo = TalvevoGoes ? KeepTalvevo : null }
        : new Options
        {
            Verb = Verb.Setup, Force = Again, NoBrowser = true,
            Hire = ChosenHires, AcceptTerms = Accepted,
            Use = AsksUse && uses.Count > 0 ? string.Join(',', uses) : null,
            Name = NewManor ? ManorName.Trim() : null,
            Pace = NewManor ? (FullPace ? "full" : "gentle") : null,
            ImportFrom = ImportingFrom?.Id, ImportName = ImportingFrom?.Name,
            Everyone = AsksEveryone ? AsksWho && ForEveryone : places.ForEveryone
        };

    // Kept apart from the screen's own flags, as they stood when the run started.
    public bool SetUpNew { get; private set; }
    /// <summary>
    /// Set in Started, since ImportingFrom and NewManor read live state that can change after the
    /// run begins.
    /// </summary>
    public NearbyPc ImportedFrom { get; private set; }

    // Each step's shown name, its raw text, and its detail lines.
    public List<(string Name, string Text, List<string> Lines)> Steps { get; } = new();
    // Output that came before any step.
    public List<string> Lines { get; } = new();

    /// <summary>
    /// Indexes into Steps.
    /// </summary>
    public HashSet<int> FailedSteps { get; } = new();

    /// <summary>
    /// Snapshots and clears everything from an earlier run, so Again can rerun in the same flow.
    /// </summary>
    public void Started()
    {
        ImportedFrom = ImportingFrom;
        SetUpNew = NewManor;
        Running = true;
        ExitCode = null;
        Steps.Clear();
        FailedSteps.Clear();
        Lines.Clear();
        Hires = null;
        Page = Step.Running;
    }
    public bool Running { get; private set; }
    public int? ExitCode { get; private set; }

    public void AddStep(string text)
    {
        // Closes the bars of a hiring step before the next step starts.
        EndHiring();
        Steps.Add((Plain(text), text, new List<string>()));
    }

    // One bar per release still to fetch, filled from the run's own narration.
    public HireProgress Hires { get; private set; }
    private int hiringStep = -1;
    public void HiringNow(IEnumerable<(string Id, string Name)> hires)
    {
        Hires = new HireProgress(hires);
        // Ties the bars to the step that is last now, so this must follow the AddStep of the
        // hiring step.
        hiringStep = Steps.Count - 1;
    }
    private void EndHiring()
    {
        if (Hires == null || hiringStep < 0) return;
        // Tells the bars whether their step failed.
        Hires.Ended(FailedSteps.Contains(hiringStep));
        hiringStep = -1;
    }
    public void StepFailed()
    {
        // Marks the most recent step; does nothing before the first step.
        if (Steps.Count > 0) FailedSteps.Add(Steps.Count - 1);
    }
    // The browsers a bookmark was written to, and whether one was left alone because it was open.
    public (List<string> Browsers, bool Open) Bookmarked()
    {
        // Collects the detail lines of the step whose text starts with "Bookmarks:".
        var bm = Steps.Where(s => s.Text.StartsWith("Bookmarks:", StringComparison.Ordinal))
            .SelectMany(s => s.Lines).ToList();
        // A browser is the text before the first colon, e.g. "Edge: ..." gives "Edge".
        return (bm.Where(d => d.Contains(Bookmarks.OnTheBar, StringComparison.Ordinal)
                && !d.Contains(Bookmarks.NotWritten, StringComparison.Ordinal))
            .Select(d => d[..d.IndexOf(':')]).ToList(),
            bm.Any(d => d.Contains(Bookmarks.LeftOpen, StringComparison.Ordinal)));
    }
    public void AddDetail(string text)
    {
        // Unlike AddLine, empty text is kept.
        if (Steps.Count > 0) Steps[^1].Lines.Add(text);
        else Lines.Add(text);
        // Feeds the bars only while the hiring step is still the last one.
        if (hiringStep >= 0 && hiringStep == Steps.Count - 1) Hires?.Read(text);
    }
    // One output line as the run's: a step's traffic, the page's top otherwise.
    public void AddLine(string text)
    {
        if (Steps.Count > 0 && text.Length > 0) Steps[^1].Lines.Add(text);
        else if (text.Length > 0) Lines.Add(text);
    }
    public void Finished(int code)
    {
        // A failing exit with no step marked marks the last step, so the failure shows on a step.
        if (code != 0 && FailedSteps.Count == 0) StepFailed();
        // Runs after the marking, so the hiring bars see that failure.
        EndHiring();
        Running = false;
        ExitCode = code;
        Page = Step.Done;
    }
    public bool Ok => ExitCode == 0;

    // One step's name, shortened to what it does.
    public static string Plain(string step)
    {
        // Prefixes are tried in order, case-insensitive, and the first match wins.
        foreach (var (name, text) in new[]
        {
            ("This PC", "Checking this PC"),
            ("Castellan for everyone on this PC, set up", "Setting up Castellan for everyone on this PC"),
            ("Your license", "Checking your license"),
            ("The releases in this setup", "Checking the setup's files"),
            ("Node ", "Getting Node ready"),
            ("The setup's own copy", "Adding Castellan to Windows"),
            ("Settings > Apps", "Adding Castellan to Settings > Apps"),
            ("Castellan, and", "Installing Castellan and your staff"),
            ("Castellan, by", "Installing Castellan"),
            ("The staff's releases", "Keeping releases for later hires"),
            ("Start menu", "Adding the shortcuts"),
            ("Castellan's page", "Opening Castellan"),
            ("Bookmarks", "Adding a bookmark for its page")
        })
        {
            if (step.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return text;
        }
        var own = step.IndexOf(OwnUninstall, StringComparison.Ordinal);
        // Text before the uninstall mark names what goes: "Castellan" gives "Removing Castellan",
        // any other name goes to LetGo.
        if (own > 0) return step[..own] == "Castellan" ? "Removing Castellan" : LetGo(step[..own]);
        if (step.StartsWith("Castellan for everyone", StringComparison.Ordinal))
            return "Removing Castellan for everyone on this PC";
        // Otherwise the title is the text before the first colon.
        var colon = step.IndexOf(':');
        var title = colon > 0 ? step[..colon] : step;
        // Long titles become 57 characters plus "...", 60 in all.
        return title.Length <= 60 ? title : title[..57] + "...";
    }

    private const string OwnUninstall = ": its own uninstall";
    // The pictures to show while the run goes, of those that exist.
    public IReadOnlyList<string> Slides(Func<string, bool> exists)
    {
        // Uninstall pictures are filtered by existence like the rest.
        if (Uninstall) return UninstallSlides.Where(exists).ToList();
        // Each picked use adds its own set in order; with none, the general set is used.
        IEnumerable<string> roll = uses.Count != 0 ? uses.SelectMany(u => SlidesFor(u)) : SlidesFor(null);
        var agents = ChosenHires.Select(id => "how-" + id);
        var providers = ChosenHires.Select(id => "spot-" + id);
        // Keeps only existing pictures, drops repeats keeping the first, and stops at MostSlides.
        return roll.Concat(agents).Concat(providers).Where(exists).Distinct().Take(MostSlides).ToList();
    }

    /// <summary>
    /// Talvevo pictures show only when Talvevo is being kept.
    /// </summary>
    private string[] UninstallSlides => TalvevoGoes && KeepTalvevo
        ? new[] { "spot-talvevo", "how-talvevo", "private" }
        : new[] { "private" };

    private static readonly Regex EmailShape = new("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$");
    /// <summary>
    /// Surrounding spaces are trimmed before matching.
    /// </summary>
    public static bool LooksLikeEmail(string s) => EmailShape.IsMatch(s.Trim());
    public static string LetGo(string name) => "Letting " + name + " go";
}
