namespace Manor.Setup;

// One use a hireling can suit: an id, its label and a hint. A Uses of ["*"] suits anyone.
internal sealed record Use(string Id, string Label, string Hint);

// One hireling the setup can offer, with what it is good at and what it needs.
internal sealed record Hireling(string Id, string Name, string Summary, string RoleId,
    string RoleTitle, string Category, IReadOnlyList<string> Uses, bool? Autonomous, bool Developer,
    bool Carried = true)
{
    /// <summary>
    /// Empty unless set when the record is built.
    /// </summary>
    public IReadOnlyList<string> Needs { get; init; } = Array.Empty<string>();
    public bool Ai { get; init; }
    // Where the hireling can be taken: household (the default), workshop or workshop-pro.
    public string Tier { get; init; } = "household";
    /// <summary>
    /// Matching is exact and case-sensitive; any other tier text, empty included, shows as
    /// Household.
    /// </summary>
    public string TierName => Tier switch
    {
        "workshop-pro" => "Workshop Pro",
        "workshop" => "Workshop",
        _ => "Household",
    };
    // Always part of the setup rather than chosen on its own.
    public bool Free => Id.Equals("talvevo", StringComparison.OrdinalIgnoreCase);

    // What the grid shows for a hireling: its category and whether it works on its own or
    // with you, leaving out whichever is unknown.
    public string Marks => string.Join(" · ", new[]
    {
        Category,
        Autonomous switch { true => "Works on its own", false => "Works with you", _ => null },
    }.Where(s => !string.IsNullOrEmpty(s)));

    // Whether this person is worth offering for what was chosen: one they are good at.
    // An empty choice offers nothing — there is nothing for them to be good at.
    public bool Suits(IReadOnlyCollection<string> chosen) =>
        chosen.Count > 0 && Uses.Any(u => u == "*" || chosen.Contains(u));
}
