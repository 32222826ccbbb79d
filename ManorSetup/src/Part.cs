namespace Manor.Setup;

/// <summary>
/// One thing the package installs, and whether it needs it: the Manor, or one agent.
/// </summary>
/// <remarks>
/// The Manor is its own thing, not an agent with its own staff.json: the app is built against
/// one Burrow, so one deployment of the app serves one Burrow, and an install folder per
/// Burrow is the simple shape that stays that way (the same reason each agent's program lives
/// in the Burrow folder it serves).
/// </remarks>
internal sealed record Part(BundledRelease Release, ReleaseInfo? Installed, Decision Decision)
{
    /// <summary>The only text that can promise an automatic update without naming one: hiring from the Store, and Talvevo's Store entry too.</summary>
    public const string StoreText = "from the Microsoft Store, which keeps it up to date: it stays";

    /// <summary>
    /// Set only for a Castellan that runs from the Store. When it is set, Text gives StoreText
    /// whatever the Decision is.
    /// </summary>
    public bool FromStore { get; init; }

    /// <summary>
    /// What this does, in words, for a preview of what the install will do and for its log
    /// (<paramref name="commits"/>), so both read alike. "The one installed" because this
    /// release is only what this setup carries, and can be the version already retired.
    /// <paramref name="force"/> is whether this setup re-runs the install it was asked to: a
    /// part already there is what it is set to do, only <em>said</em> once, here.
    /// </summary>
    public string Text(bool force, bool commits = false)
    {
        // commits picks the longer Describe form for the log and the shorter Shown form for the
        // preview. Both texts come from this one switch, so they always match.
        string Of(ReleaseInfo r) => commits ? r.Describe() : r.Shown();
        string ours = Of(Release.Info);
        // FromStore is matched before Decision, so a Store part never reads as an install or an
        // update.
        return (Decision, FromStore) switch
        {
            (_, true) => StoreText,
            (Decision.Install, _) => $"{ours}: to install",
            (Decision.Hire, _) => $"{ours}: to hire now",
            (Decision.Carry, _) => $"{ours}: carried, to hire from Castellan's page",
            (Decision.Update, _) when Installed is null => $"{ours}: to update the one installed, unless that one is newer",
            (Decision.Update, _) => $"{ours}: to update {Of(Installed!)}",
            (Decision.Same, _) => force ? $"{ours}: installed already, and installed again (--force)" : $"{ours}: installed already",
            _ => Versions.Compare(Installed!.Version, Release.Version) > 0
                ? $"{Of(Installed!)} is installed, newer than this setup's {Release.Version}: it stays"
                : $"{Of(Installed!)} is installed, built after this setup's: it stays",
        };
    }
}

/// <summary>What to do with what the package carries, measured against what is there.</summary>
internal sealed class SetupPlan
{
    /// <summary>
    /// The Manor part is always present. Only WithManor decides whether "manor" reaches the
    /// installer.
    /// </summary>
    public required Part Manor { get; init; }
    public required IReadOnlyList<Part> Agents { get; init; }
    public bool Force { get; init; }
    /// <summary>
    /// A null leaves the flag off the command line, so the installer keeps the current choice or
    /// applies its own default.
    /// </summary>
    public bool? DeveloperOptions { get; init; }
    public string? Name { get; init; }
    public string? Use { get; init; }
    public string? Pace { get; init; }
    public string? ImportFrom { get; init; }
    public string? ImportName { get; init; }

    /// <summary>The agents the package does not carry but this setup downloaded to hire now: {agent id, name}.</summary>
    public IReadOnlyList<(string Id, string Name)> Fetched { get; init; } = Array.Empty<(string Id, string Name)>();

    /// <summary>
    /// Measures what the package carries against what is installed here, with the choices
    /// this run was given (agents to hire now, the developer switch and the first-install seeds).
    /// </summary>
    public static SetupPlan Make(
        Bundle bundle,
        Places places,
        bool force,
        IReadOnlyCollection<string>? hire = null,
        bool? developerOptions = null,
        string? use = null,
        IReadOnlyDictionary<string, string>? fetchable = null,
        string? pace = null,
        string? name = null,
        string? importFrom = null,
        string? importName = null)
    {
        // A null result means no Manor is installed here, and Versions.Decide gets that null to
        // weigh.
        var installed = ReleaseInfo.ReadFrom(places.App);
        return new SetupPlan
        {
            Manor = new(bundle.Manor, installed, Versions.Decide(bundle.Manor.Info, installed)),
            Agents = [.. bundle.Agents
                .Select(a => AgentPart(a, places))
                // An agent carried "hire it now" instead of "carry it": hired from this setup,
                // after the others are installed, through the CLI agentstore.ps1 prints as its
                // last line; the app's state comes along from that, so the staff page shows it
                // at the next start.
                .Select(p => p.Decision == Decision.Carry && hire is not null && hire.Contains(p.Release.Id, StringComparer.OrdinalIgnoreCase)
                    ? p with { Decision = Decision.Hire }
                    : p)],
            // What else to hire now, downloaded by this setup: {agent id, name}, keeping Hire
            // the one sign of having the file here (unlike the choice, which every selected
            // agent has, because the packer stops carrying it once a file is fetched).
            Fetched = [.. (hire ?? Array.Empty<string>())
                .Where(id => !bundle.Agents.Any(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                    && fetchable is not null && fetchable.ContainsKey(id))
                .Select(id => (Id: id, Name: fetchable![id]))],
            Force = force,
            // What the Manor asked for, only when it is asking: left to itself, a choice that
            // is already there stays whatever it is now, and a new one goes to the Installer's
            // own default.
            DeveloperOptions = developerOptions,
            // Seeds for the first install: none passed keeps today's defaults, so a setup
            // with no answers behaves as before.
            Name = name,
            Use = use,
            Pace = pace,
            ImportFrom = importFrom,
            ImportName = importFrom is null ? null : importName,
        };
    }

    /// <summary>
    /// One agent as the package carries it, and what that means here. A CLI keeps the same rule
    /// as a hiring: carry over what is here only when it is not older than what came from this
    /// one. Castellan is not a CLI and keeps one more rule than a hiring (see below). Anything
    /// else is Carry.
    /// </summary>
    private static Part AgentPart(BundledRelease r, Places places)
    {
        // Talvevo is decided from TalvevoHere and not from AgentApp/AgentCli, because Castellan's
        // install lives elsewhere.
        if (r.IsTalvevo)
        {
            // A Talvevo with no CLI behind it is Castellan running from the Store, which
            // the Store keeps up to date and this setup is never to replace with an
            // older copy (see Talvevo.ReleaseInfo).
            var here = TalvevoHere.Find(places);
            // A Store install is checked first and always ends as Keep. It is never given an
            // Update decision, since an Update would replace it with this setup's copy.
            if (here.Store)
            {
                // Installed is null here, so Text's fallback arm, which reads Installed, is never
                // reached for it. The FromStore arm comes first.
                return new(r, null, Decision.Keep) { FromStore = true };
            }

            // Castellan hires; what this machine still holds is a shell it runs in, and
            // hiring keeps an existing Castellan over one it would carry (Hire only
            // where there is no hiring here at all).
            return new Part(r, here.Version,
                here.Installed
                    ? here.Version is null ? Decision.Update : Versions.Decide(r.Info, here.Version)
                    : Decision.Hire);
        }
        // A CLI agent with neither app info nor a CLI file is not on this machine, so it is
        // carried for hiring later.
        var installed = ReleaseInfo.ReadFrom(places.AgentApp(r.Id));
        if (installed is null && !File.Exists(places.AgentCli(r.Id)))
        {
            // A CLI with no readable release info still goes to Versions.Decide with a null, and
            // Text then shows "unless that one is newer".
            return new(r, null, Decision.Carry);
        }
        return new(r, installed, Versions.Decide(r.Info, installed));
    }

    /// <summary>The agents whose files go to the installer now: all but those kept, carried or hired afterwards.</summary>
    public IReadOnlyList<Part> AgentsToInstall =>
        Agents.Where(a => a.Decision is not (Decision.Carry or Decision.Hire or Decision.Keep)).ToList();

    /// <summary>The agents carried, to hire later from Castellan's page.</summary>
    public IReadOnlyList<Part> ToHire => Agents.Where(a => a.Decision == Decision.Carry).ToList();

    /// <summary>The agents carried and hired by this setup.</summary>
    public IReadOnlyList<Part> Hired => Agents.Where(a => a.Decision == Decision.Hire).ToList();

    /// <summary>
    /// Any decision except Keep sends the Manor, and that includes Same, which is re-run under
    /// --force.
    /// </summary>
    public bool WithManor => Manor.Decision != Decision.Keep;

    /// <summary>
    /// Fetched counts on its own. A run that only hires downloaded agents still calls the
    /// installer.
    /// </summary>
    public bool AnythingToInstall => WithManor || AgentsToInstall.Count > 0 || Fetched.Count > 0;

    /// <summary>
    /// What this setup runs the installer with, in order: the Manor first, then each agent's
    /// files where the package carries them, then the options.
    /// </summary>
    /// <remarks>The options are decided here from what the package carries, not by each CLI from a Burrow it knows nothing about.</remarks>
    public List<string> InstallerArgs(string cli, IReadOnlyDictionary<string, string> files, bool dryRun)
    {
        // The order matters: the positional ids come first, then the --from pairs, then the
        // options. The ids of fetched agents carry no --from.
        var args = new List<string> { cli, "install" };
        if (WithManor)
        {
            args.Add("manor");
        }
        // AgentsToInstall builds a new list on each access, so it is taken once and used for both
        // the ids and the --from pairs.
        var froms = AgentsToInstall;
        args.AddRange(froms.Select(a => a.Release.Id));
        args.AddRange(Fetched.Select(f => f.Id));
        foreach (var from in froms)
        {
            args.Add("--from");
            // files must hold an entry for every agent in AgentsToInstall. A missing id throws
            // KeyNotFoundException.
            args.Add(files[from.Release.Id]);
        }

        // The flag is only needed when a Talvevo's files are among those sent. Store and hire-only
        // Talvevos are not in froms.
        if (froms.Any(a => a.Release.IsTalvevo))
        {
            // What came with this setup is the same hiring a running Castellan keeps, and the
            // app files on the machine may already be one: the installer's overwrite prompt
            // has no one to answer it in a package install.
            args.Add("--keep-newer");
        }
        // The value is passed explicitly as on or off, so that false is not lost the way an absent
        // flag would be.
        if (DeveloperOptions is bool developer)
        {
            args.Add("--developer-options");
            args.Add(developer ? "on" : "off");
        }
        if (Name is { } name)
        {
            args.Add("--name");
            args.Add(name);
        }
        if (Use is { } use)
        {
            args.Add("--use");
            args.Add(use);
        }
        if (Pace is { } pace)
        {
            args.Add("--pace");
            args.Add(pace);
        }
        if (ImportFrom is { } importFrom)
        {
            args.Add("--import-from");
            args.Add(importFrom);
            // ImportName is only sent with ImportFrom. Make already clears it when ImportFrom is
            // null.
            if (ImportName is { } importName)
            {
                args.Add("--import-name");
                args.Add(importName);
            }
        }
        // The flag is only added when something was downloaded. Agents hired from the package's
        // own files do not trigger it.
        if (Fetched.Count > 0)
        {
            // Each agent hired above records where its own file came from (agentstore.ps1's
            // --rehire-later switch); this switch records the same for the Manor in
            // its own app.json, which no per-agent CLI reaches.
            args.Add("--rehire-later");
        }
        // The package's point is that it needs no download this machine cannot do, and
        // opening the browser in someone else's package run would be their reader's, not
        // theirs.
        args.Add("--local-ai");
        args.Add("--no-browser");
        // Force and dry-run come last. Nothing reads their position, but the option order stays
        // fixed from run to run.
        if (Force)
        {
            args.Add("--force");
        }
        if (dryRun)
        {
            args.Add("--dry-run");
        }
        return args;
    }
}
