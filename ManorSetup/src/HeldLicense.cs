namespace Manor.Setup;

/// <summary>A token the Exchequer granted, and the license it was granted for.</summary>
internal sealed record Granted(string Token, string License);

/// <summary>
/// Lic and Places default to null and one place, for records that carry neither.
/// </summary>
internal sealed record HeldLicense(string Token, string Tier, DateTimeOffset? RunsUntil, DateTimeOffset? UpdatesUntil, string? Lic = null, int Places = 1)
{
    /// <summary>The tiers a key serves.</summary>
    public static readonly string[] Tiers = ["household", "workshop", "workshop-pro", "trial"];

    /// <summary>Reaches Workshop — the trial reaches it only while it runs.</summary>
    public bool Workshop => Tier is "workshop" or "workshop-pro" || (Tier == "trial" && !Ended);

    /// <summary>Reaches Workshop Pro — the trial reaches it only while it runs.</summary>
    public bool WorkshopPro => Tier == "workshop-pro" || (Tier == "trial" && !Ended);

    /// <summary>
    /// Only a trial can end; other tiers never end here even with a past RunsUntil, and a trial
    /// with no RunsUntil never ends.
    /// </summary>
    public bool Ended => Tier == "trial" && RunsUntil is { } end && end <= DateTimeOffset.UtcNow;

    /// <summary>
    /// Every tier but an ended trial covers staff, which is also what Covers falls back to for any
    /// unlisted tier name.
    /// </summary>
    public bool CoversStaff => !Ended;

    /// <summary>Whether the license reaches the named tier.</summary>
    public bool Covers(string tier) => tier switch
    {
        "workshop-pro" => WorkshopPro,
        "workshop" => Workshop,
        _ => CoversStaff,
    };

    /// <summary>
    /// An unknown tier is described as Household. The ended-trial date is formatted without
    /// ToLocalTime, unlike the running one.
    /// </summary>
    public string Describe() => Tier switch
    {
        "trial" when Ended => $"the trial, which ended on {RunsUntil:d MMMM}",
        "trial" => "the 7-day trial" + (RunsUntil is { } end ? $", until {end.ToLocalTime():d MMMM}" : ""),
        "workshop-pro" => "a Workshop Pro license",
        "workshop" => "a Workshop license",
        _ => "a Household license",
    };
}

/// <summary>
/// One registered device on a license, as the Exchequer keeps it: its ID, name and architecture, and
/// when it was activated and last seen.
/// </summary>
internal sealed record Holder(string Id, string Name, string Arch, DateTimeOffset? ActivatedAt, DateTimeOffset? LastSeenAt);

/// <summary>
/// The browser's half of connecting: the codes to put on the page, the license URL, and how often to poll.
/// </summary>
/// <param name="Code">The code to put on the page.</param>
/// <param name="Secret">The second code.</param>
/// <param name="Url">The license URL.</param>
/// <param name="Interval">How long to wait between polls.</param>
internal sealed record BrowserLink(string Code, string Secret, string Url, TimeSpan Interval);
