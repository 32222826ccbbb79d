namespace MIREBEX.Agent;

/// <summary>One node of the folder tree below a drive: its name, path,
/// exempt setting, file and byte counts and the duplicates below it.</summary>
internal sealed record TreeNode(
    string Name,
    string Path,
    string Exempt,
    int Files,
    long Bytes,
    DupStats Duplicates,
    bool Expandable,
    // Watched but never walked.
    bool Unscanned = false);
