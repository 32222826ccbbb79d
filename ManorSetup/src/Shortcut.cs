/*
 * An immutable record of one shortcut's fields, plus an optional AppId.
 */
namespace Manor.Setup;

internal sealed record Shortcut(string Path, string Target, string Arguments, string Icon, string WorkingDir, string Description)
{
    /// <summary>
    /// Null unless an initializer sets it.
    /// </summary>
    public string? AppId { get; init; }
}
