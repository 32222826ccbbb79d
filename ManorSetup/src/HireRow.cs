namespace Manor.Setup;

/// <summary>
///  A hire's row on the progress panel while it's made: its own state, and what it's saying of
///  its own.
/// </summary>
internal sealed class HireRow(string id, string name)
{
    public string Id { get; } = id;

    public string Name { get; } = name;

    public HireState State { get; set; }

    /// <summary>
    ///  What it's saying of its own while it's downloaded or installed.
    /// </summary>
    public string? Retry { get; set; }

    /// <summary>
    ///  Why it stopped: put in a sentence when it's short and not a path.
    /// </summary>
    public string? Reason { get; set; }

    /// <summary>
    ///  Set when its download gave up: its failure then says the download server couldn't be reached.
    /// </summary>
    public bool GaveUp { get; set; }

    /// <summary>
    ///  Added to its failure when Castellan hires it again on its own.
    /// </summary>
    public string? Rehire { get; set; }

    /// <summary>
    ///  Its state, in words: the hire list's column of it.
    /// </summary>
    public string Text => State switch
    {
        HireState.Downloading => "Downloading…",
        HireState.Installing => "Installing…",
        HireState.Hired => "Hired",
        HireState.Failed => "Didn't install",
        _ => "Waiting its turn",
    };

    /// <summary>
    ///  What's added under it: while it's made, what it's saying of its own; once it has failed,
    ///  why, and when it's hired again on its own.
    /// </summary>
    public string? Note => State switch
    {
        HireState.Downloading or HireState.Installing => Retry,
        HireState.Failed => Rehire is not null ? $"{Problem} Castellan hires it again on its own{Rehire}" : Problem,
        _ => null,
    };

    /// <summary>
    ///  Why it stopped, in a sentence: <see cref="HireProgress.Sentence"/>'s translation of a
    ///  short reason that isn't a path, or a default where there is none.
    /// </summary>
    public string Problem =>
        GaveUp || Rehire is not null
            ? HireProgress.NetworkProblem
            : Reason is { Length: > 0 and <= HireProgress.LongestReason } r && !r.Contains('\\')
                ? HireProgress.Sentence(r)
                : HireProgress.NoReason;
}
