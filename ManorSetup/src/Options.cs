using System.Security.Principal;

namespace Manor.Setup;

/// <summary>
/// Equality and hashing are written out by hand because Hire is a list. The default record equality
/// would compare it by reference, so two parses of the same command line would never be equal.
/// </summary>
internal sealed record Options
{
    /// <summary>
    /// A null Verb means no verb was given on the command line.
    /// </summary>
    public Verb? Verb { get; init; }
    public bool DryRun { get; init; }
    public bool Yes { get; init; }
    public bool Force { get; init; }
    public bool NoBrowser { get; init; }
    /// <summary>
    /// null: (interactive) ask; otherwise the answer given.
    /// </summary>
    public bool? KeepData { get; init; }
    /// <summary>
    /// What to do with Talvevo when we remove manors under him: null asks (interactive); otherwise the answer we were given.
    /// </summary>
    public bool? KeepTalvevo { get; init; }
    /// <summary>
    /// Who to hire on a fresh install (--hire), after the house: the first is the owner, the rest are hired in order. Empty: the defaults.
    /// </summary>
    public IReadOnlyList<string> Hire { get; init; } = Array.Empty<string>();
    /// <summary>
    /// null asks (interactive; off otherwise). true opens the house's own
    /// setting for developer mode; false leaves it as it is.
    /// </summary>
    public bool? DeveloperOptions { get; init; }
    /// <summary>
    /// The house's first steward's name (--name), for a first install only: what Talvevo is told to call him instead of his account name.
    /// </summary>
    public string? Name { get; init; }
    /// <summary>
    /// diagnose/check/repair: whose account they are about.
    /// </summary>
    public string? Use { get; init; }
    /// <summary>
    /// Pace and AcceptTerms are both part of equality and hashing, so they take part in comparing
    /// option sets.
    /// </summary>
    public string? Pace { get; init; }
    /// <summary>
    /// An old manor to take in, on a first install (--import): a .manor zip or an unpacked folder. null asks (interactive); no otherwise.
    /// </summary>
    public string? ImportFrom { get; init; }
    /// <summary>
    /// Take in only this resident, from an archive that has a house's worth. null asks (interactive); with --yes, every resident.
    /// </summary>
    public string? ImportName { get; init; }
    /// <summary>
    /// This is false unless the terms are accepted explicitly, because an init-only bool defaults
    /// to false.
    /// </summary>
    public bool AcceptTerms { get; init; }
    /// <summary>
    /// A provisioning key: proof a purchase converted to an install, traded for a licence before the views come up.
    /// </summary>
    public string? Key { get; init; }
    /// <summary>
    /// A store order's install token, read from the configuration file, never typed.
    /// </summary>
    public string? InstallToken { get; init; }
    /// <summary>
    /// install: set up for everyone on this PC (--for-everyone).
    /// </summary>
    public bool Everyone { get; init; }
    /// <summary>
    /// How long to wait, in minutes (--after N).
    /// </summary>
    public int? After { get; init; }
    /// <summary>
    /// uninstall: also take the per-user store.
    /// </summary>
    public bool Store { get; init; }

    /// <summary>
    /// Every property has to appear here and in GetHashCode. A property added without both would be
    /// ignored when options are compared.
    /// </summary>
    public bool Equals(Options? other) =>
        other is not null
        && Verb == other.Verb && DryRun == other.DryRun && Yes == other.Yes && Force == other.Force && NoBrowser == other.NoBrowser
        && KeepData == other.KeepData && KeepTalvevo == other.KeepTalvevo && DeveloperOptions == other.DeveloperOptions
        && Use == other.Use && AcceptTerms == other.AcceptTerms && Pace == other.Pace && Key == other.Key
        && InstallToken == other.InstallToken && Name == other.Name && Hire.SequenceEqual(other.Hire)
        && Everyone == other.Everyone && After == other.After && ImportFrom == other.ImportFrom
        && ImportName == other.ImportName && Store == other.Store;

    /// <summary>
    /// HashCode.Combine takes at most eight arguments, which is why the fields are nested in
    /// groups. Hire is joined with commas, so ["a,b"] and ["a","b"] hash the same, but Equals still
    /// tells them apart.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        Verb, DryRun, Yes, Force, NoBrowser,
        HashCode.Combine(KeepData, KeepTalvevo, Everyone, After),
        DeveloperOptions,
        HashCode.Combine(AcceptTerms, string.Join(',', Hire), Use, Key, InstallToken, Pace, Name,
            HashCode.Combine(ImportFrom, ImportName, Store)));
}

/// <summary>
/// The campaign tags a download carries.
/// </summary>
internal sealed record AdTags(string Source, string Medium, string Campaign, string Content)
{
    /// <summary>
    /// An anonymous object keeps the property names Source, Medium, Campaign and Content, so a
    /// serializer that uses member names writes exactly those four fields.
    /// </summary>
    public object Body() => new { Source, Medium, Campaign, Content };
}
