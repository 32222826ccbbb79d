namespace MIREBEX.Agent;

/// <summary>
/// The read side of the registry seam that <see cref="GameRoots"/> walks: one string value, and a
/// key's child names. What keeps the walk's logic testable, minus a Windows registry to walk.
/// </summary>
internal interface IGameRegistry {
	/// <summary>
	/// The nullable return lets the walk handle a value that is absent.
	/// </summary>
	string? Value(string key, string name);
	IReadOnlyList<string> SubKeys(string key);
}
