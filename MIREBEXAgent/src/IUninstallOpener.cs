namespace MIREBEX.Agent;

/// <summary>
/// How <c>mirebex uninstall</c> opens what it found: a game's store page in the browser, or an
/// application's uninstaller. The seam is what lets the verb's dispatch be tested on what it was
/// handed, not on a browser or an installer actually opening.
/// </summary>
internal interface IUninstallOpener {
	void OpenLink(string link);
	/// <summary>
	/// Takes the uninstall string as handed, so tests check dispatch without any installer running.
	/// </summary>
	void Run(string uninstallString);
}
