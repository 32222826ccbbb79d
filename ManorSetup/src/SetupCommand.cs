using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;

using Manor.Contract;

namespace Manor.Setup;

/// <summary>The setup's steps, with everything they do to the machine, the network and the user passed in.
/// On a per-account install, Castellan's own Settings > Apps entry is written before the installer runs, so an installer that fails still leaves its uninstall behind.</summary>
internal sealed class SetupCommand(Places places, IMachine machine, Ui ui, Bundle? bundle, string version, string selfExe, Architecture os, Architecture process, string user)
{
	private const string Retry = "The setup stopped before installing Castellan; run it again and it picks up where it stopped.";

	// The ports a test replaces.
	public Func<Architecture, NodePin?> PinFor { get; init; } = NodeRuntime.PinFor;
	public string NodeDist { get; init; } = $"https://nodejs.org/dist/v{NodeRuntime.Version}/";

	// Node's zip as this setup carries it for a target, or null when it has to be downloaded.
	public Func<NodePin, Stream?> CarriedNode { get; init; } = NodeRuntime.Carried;

	// The Exchequer's client: null switches licenses off.
	public ExchequerClient? Exchequer { get; init; } = ExchequerClient.For(machine.Http);

	/// <summary>The whole setup, step by step.</summary>
	public async Task<int> RunAsync(Options o)
	{
		bool dry = o.DryRun;
		// On a first install the bookmarks are added even without -name.
		bool first = !places.ManorInstalled;

		ui.Line($"Castellan setup {version}");
		if (dry) ui.Line("--dry-run: this says every step, and changes nothing.");
		if (places.Sandbox) ui.Line($"Sandbox (MANOR_SETUP_SANDBOX): everything goes in {places.Profile}, the installers it runs are dry runs, and Task Scheduler and the browser are left alone.");
		ui.Line("");

		if (bundle == null) {
			// A source-tree run (dotnet run): nothing is carried, so there's nothing to set up; say what is, and stop.
			ui.Line("This setup carries no releases (it was built without Manor's release tool), so it has nothing to set up. It can open Castellan, and uninstall it.");
			return 2;
		}

		// The log starts before the first ui.Log, so this run's log holds every line; a dry run
		// writes no log file.
		if (!dry) ui.LogTo(places.SetupLog); // before anything else writes: on a re-install the previous run's log is replaced by this one
		ui.Log($"setup {version} started, from {selfExe}");

		// One install for the whole PC, or this account alone: asked for, or what Castellan already is here.
		bool account = o.Verb == Verb.Account;
		bool everyone = account || o.Everyone || places.ForEveryone;
		ui.Log($"for: {(account ? "this account, by the Everyone install" : o.Everyone ? "everyone on this PC" : places.ForEveryone ? "this account, in the Everyone install" : "this account alone")}");
		ui.Line("Castellan keeps your manor: the home page of your staff on this PC: who's at work, starting and stopping them, and each one's own page.");
		ui.Line(o.Everyone && !account
			? $"This sets up Castellan for everyone on this PC, starting with {user}: each account gets its own manor at its first sign-in. Your manor's employees are hired from its page: the first of them now, if you choose them, and any more later."
			: $"This sets up Castellan for {user}. Your manor's employees are hired from its page: the first of them now, if you choose them, and any more later.");
		ui.Line("");

		// The license's terms: accepted by --accept-terms, left to Castellan's page on a store install, or asked here.
		ui.Say($"Castellan's license terms ({Terms.Effective}): {Terms.Url}, or \"setup.exe terms\" shows them here.");
		if (o.AcceptTerms)
		{
			if (!dry) Terms.KeepAccepted(places, version, "--accept-terms");
		}
		else if (o.Store)
		{
			ui.Say("Installed from the Microsoft Store: Castellan's page asks you to accept them when it first opens, before any staff are hired.");
			if (!dry) Terms.KeepAsked(places, version);
		}
		else if (dry)
		{
			ui.Say("--dry-run: a setup asks you to accept them before it installs anything.");
		}
		else if (!ui.Ask("Do you accept Castellan's license terms?", yes: false))
		{
			// Nothing is installed: Castellan is set up once its license terms are accepted.
			ui.Line("Nothing was installed: Castellan is set up once its license terms are accepted. Read them (setup.exe terms), then run the setup again; --accept-terms accepts them without asking.");
			return 1;
		}
		else
		{
			Terms.KeepAccepted(places, version, "asked");
		}

		// This-PC details first, so a machine the carried Nodes don't cover is stopped on before anything else is asked (hiring, licensing).
		var pin = PinFor(os);
		ui.Step(o.Everyone && !account
			? $"This PC: Windows on {ArchName(os)}, for everyone on it. An administrator sets Castellan up for the PC once (Windows asks); each account's manor goes in its own folder, {user}'s in {places.Profile}."
			: $"This PC: Windows on {ArchName(os)}, for {user}. No administrator rights are needed: everything goes in {places.Profile}.");
		if (pin == null)
		{
			ui.Detail($"Castellan needs 64-bit Windows on an Arm or an Intel/AMD processor. Nothing was installed.");
			return 1;
		}

		if (process != os) ui.Detail($"This is the {ArchName(process)} setup, running emulated; Node and the staff run as {ArchName(os)}'s own.");

		// Who else has a manor here, on an install for this account alone.
		if (!everyone)
		{
			var others = OtherAccounts.JustMe(places);
			if (others is { Count: > 0 }) ui.Detail(OtherAccounts.JustMeText(others) + " To change it, run the setup again and choose Everyone on this PC (setup --everyone from a terminal).");
		}

		// An administrator sets Castellan up for the PC once: Windows asks for one.
		if (o.Everyone && !account && !await MachinePartAsync(o, dry))
		{
			ui.StopLog();
			return 1;
		}

		// The license: who holds this PC's place.
		var (held, licenseFailed) = await LicenseAsync(o, dry);
		// When the license step fails, no file has been written under the install folder, so
		// stopping here leaves nothing to undo.
		if (licenseFailed) // a refused sign-in: nothing was installed
		{
			ui.StopLog();
			return 1;
		}

		ui.Step("The releases in this setup, each checked against its SHA-256:");
		// Every carried release is checked before anything is installed.
		foreach (var release in bundle.All) bundle.Verify(release);

		// Everything the license covers but the setup doesn't carry, downloaded in one pass.
		var guide = HiringGuide.From(bundle, _ => false, held, _ => false);
		var covered = guide.Staff.Where(h => !h.Carried).ToDictionary(h => h.Id, h => h.Name, StringComparer.OrdinalIgnoreCase);
		// A hire the last setup couldn't finish is retried only when it wasn't named again this
		// time and still isn't installed, so no id is counted twice.
		var retrying = PendingHires.Read(places).Where(id => !o.Hire.Contains(id, StringComparer.OrdinalIgnoreCase) && !Installed(id)).ToList();
		// A retried id that is neither carried nor covered by the license is left out here rather
		// than stopping the setup, but it stays in retrying and is written back to PendingHires.
		var inReach = retrying.Where(id => bundle.Agents.Any(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) || covered.ContainsKey(id)).ToArray();
		if (inReach.Length > 0)
		{
			// Adding the retried ids to o.Hire makes the abroad check and the plan below treat
			// them like ids given on the command line.
			o = o with { Hire = [.. o.Hire, .. inReach] };
			ui.Detail($"Trying again: {List(inReach.Select(id => bundle.Agents.FirstOrDefault(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase))?.ShownName ?? covered[id]))}, which the last setup couldn't install.");
		}

		// An id here is one this setup can neither install from its own releases nor download
		// under the license; one left over after the license check below stops the setup before
		// anything is installed.
		var abroad = o.Hire.Where(id => !bundle.Agents.Any(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) && !covered.ContainsKey(id)).ToArray();
		string[] forLicense = [];
		if (abroad.Length > 0 && Exchequer != null)
		{
			// Only a license that doesn't cover staff moves listed hires to waiting; a license
			// that does cover staff leaves them in abroad, so the setup stops on them.
			if (held is not { CoversStaff: true })
			{
				var listed = HiringGuide.Listed(bundle);
				forLicense = abroad.Where(listed.ContainsKey).ToArray();
				if (forLicense.Length > 0)
				{
					ui.Detail(SetupFlow.Waiting(List(forLicense.Select(id => listed[id])), forLicense.Length, held == null ? "this PC holds none yet" : $"this PC holds {held.Describe()}"));
					ui.Log("hires waiting for a license: " + string.Join(", ", forLicense));
					// Taking the waiting hires out of o.Hire keeps them out of the plan;
					// forLicense still carries them into PendingHires after the install.
					o = o with { Hire = [.. o.Hire.Where(id => !forLicense.Contains(id, StringComparer.OrdinalIgnoreCase))] };
					abroad = abroad.Except(forLicense, StringComparer.OrdinalIgnoreCase).ToArray();
				}
			}
		}

		if (abroad.Length > 0)
		{
			ui.Detail(held != null
				? $"This PC holds {held.Describe()}, which doesn't cover {List(abroad)}, and this setup doesn't carry {(abroad.Length == 1 ? "it" : "them")}. Nothing was installed."
				: $"Hiring {List(abroad)} needs a license, and this PC holds none: sign in from the setup's window (your email), or give --key or --install-token. Nothing was installed.");
			return 1;
		}

		// A covered agent whose CLI is already on disk isn't downloaded again.
		var fetchable = covered.Where(c => !File.Exists(places.AgentCli(c.Key))).ToDictionary(c => c.Key, c => c.Value, StringComparer.OrdinalIgnoreCase);
		var plan = SetupPlan.Make(bundle, places, o.Force, o.Hire, o.DeveloperOptions, o.Use, fetchable, o.Pace, o.Name, o.ImportFrom, o.ImportName);
		// The label width is the longest carried or fetched name, so every detail line lines up;
		// DefaultIfEmpty keeps Max from throwing when nothing is fetched.
		int width = Math.Max(bundle.All.Max(r => r.ShownName.Length), plan.Fetched.Select(f => f.Name.Length).DefaultIfEmpty(0).Max());
		foreach (var part in plan.Agents.Prepend(plan.Manor)) { var label = part.Release.ShownName.PadRight(width); ui.Detail($"{label}  {part.Text(o.Force, false)}", $"{label}  {part.Text(o.Force, true)}"); }
		foreach (var (_, name) in plan.Fetched) ui.Detail($"{name.PadRight(width)}  {SetupFlow.FetchedText}");
		if (plan.Fetched.Count > 0) ui.Detail(SetupFlow.FetchedNote);
		ui.Detail($"{SetupFlow.LocalAiName.PadRight(width)}  {SetupFlow.LocalAiText(os)}");

		// The Node install is reached only when pin is non-null, since a null pin returned above.
		ui.Step($"Node {NodeRuntime.Version} for {pin!.Arch}, which Castellan and its staff run on: {places.NodeDir}");
		if (NodeRuntime.InPlace(places.NodeDir, pin)) ui.Detail("In place already.");
		else if (dry)
		{
			using var carried = CarriedNode(pin);
			ui.Detail(carried != null ? $"Carried by this setup ({pin.Zip}), checked against its SHA-256 for it, and unpacked there: nothing is downloaded." : $"Downloaded from {NodeDist}{pin.Zip} ({pin.ZipBytes / 1_000_000} MB), checked against nodejs.org's SHASUMS256.txt and this setup's own SHA-256 for it, and unpacked there.");
		}
		else
		{
			if (!await NodeAsync(pin)) { ui.StopLog(); return 1; }
		}

		// The setup, copied into the install folder with its icon: the entry and shortcuts run it.
		ui.Step($"The setup's own copy, which the shortcuts and Settings > Apps run: {places.SetupExe}, with its icon");
		if (!dry) CopySelf();

		// Settings > Apps gets Castellan's own entry before the installer runs, so a failed install still shows up there.
		if (everyone)
		{
			// One entry for the PC: the account-kept one goes, so the list shows Castellan once.
			ui.Step("Settings > Apps: Castellan, for everyone on this PC (its uninstall removes it for every account)");
			if (AppsEntry.Exists(places.AppsKey))
			{
				if (!dry) AppsEntry.Delete(places.AppsKey);
				ui.Detail("This account's own entry, from a Castellan set up for it alone, is replaced by it.");
			}
		}
		else
		{
			ui.Step($"Settings > Apps: Castellan, with its uninstall (HKCU\\{places.AppsKey})");
			// This first entry records size 0. It is written again with the real size once the
			// install is done.
			if (!dry) AppsEntry.Write(places.AppsKey, AppsEntry.Values(places, InstalledVersion(), 0, DateTime.Now));
		}

		bool withFail = !await InstallAsync(plan, dry);

		// Hires that aren't installed yet are kept, so the next setup tries them again.
		if (!dry)
		{
			// The kept list joins this run's hires, the retried ones and those waiting for a
			// license, drops duplicates case-insensitively, and keeps only what still isn't
			// installed, so an empty result means nothing is left to retry.
			PendingHires.Write(places, o.Hire.Concat(retrying).Concat(forLicense).Distinct(StringComparer.OrdinalIgnoreCase).Where(id => !Installed(id)));
		}

		// Without Castellan installed, the shortcuts, bookmarks and page below would point at
		// nothing, so the setup stops. A Sandbox run goes on, because its installer is a dry run
		// and installs nothing.
		if (!dry && !places.ManorInstalled && !places.Sandbox)
		{
			ui.Line("");
			ui.Line("Castellan isn't installed, so the setup stops here: what went wrong is above. Run the setup again, or remove what it did from Settings > Apps > Castellan.");
			ui.Log("setup stopped: Manor isn't installed"); ui.StopLog();
			return 1;
		}

		if (everyone && !dry) EveryoneInstall.MarkAccount(places, version);

		// Who this PC is for, kept for that check on a later install.
		if (!dry) OtherAccounts.Write(places, everyone, user);

		// The staff's releases, kept where a later hire reads them back without a network.
		KeepCarried(dry);

		ui.Step(everyone ? $"Start menu and desktop: Castellan, every account's ({places.MachineStartMenuLink}, {places.MachineDesktopLink})" : $"Start menu and desktop: Castellan, which opens its page ({places.StartMenuLink}, {places.DesktopLink})");
		// Older setups' links go; on an Everyone install, so do this account's own Castellan links.
		var old = Shortcuts.Old(places, machine);
		IEnumerable<string> ours = everyone
			? new[] { places.StartMenuLink, places.DesktopLink }.Where(l => File.Exists(l) && Shortcuts.Ours(machine.ReadShortcut(l), places))
			: [];
		foreach (var link in old.Concat(ours).ToList()) { if (!dry) File.Delete(link); ui.Detail(everyone ? $"{link}, this account's own: replaced by every account's." : $"{link}, an older setup's: replaced by Castellan.lnk."); }
		if (!dry && !everyone) foreach (var link in new[] { places.StartMenuLink, places.DesktopLink }) machine.CreateShortcut(Shortcuts.For(places, link));
		// The entry is rewritten now that the folders exist, with their size in KB.
		if (!dry && !everyone) AppsEntry.Write(places.AppsKey, AppsEntry.Values(places, InstalledVersion(), AppsEntry.SizeKb(InstalledFolders()), DateTime.Now));

		// Castellan's page: started if it doesn't answer, then opened in the browser.
		var url = Page.Url(Page.Port(places));
		ui.Step($"Castellan's page: {url}");
		if (dry || places.Sandbox)
		{
			ui.Detail($"Started through {Page.Task(places)} if it doesn't answer, then opened in your browser{(o.NoBrowser ? " (not: --no-browser)" : "")}.");
		}
		else if (await Page.EnsureUpAsync(places, machine, TimeSpan.FromSeconds(20)) is { } noPage)
		{
			ui.Detail(noPage);
			// A store install can leave the page down until the next sign-in without counting as a
			// failure; any other install counts it as one.
			if (o.Store) ui.Detail("It starts at your next sign-in, or when you open Castellan from the Start menu."); else withFail = true;
		}
		else if (o.NoBrowser) ui.Detail("Up (not opened: --no-browser).");
		else { machine.OpenInBrowser(url); ui.Detail("Up, and open in your browser."); }

		// Bookmarks for the page, on a first install or when a name is given.
		if (o.Name != null || first)
		{
			// The name comes from -name first, then the manor's kept name, then "Castellan".
			var name = o.Name ?? ManorName.Read(places) ?? "Castellan";
			ui.Step($"Bookmarks: \"{name}\", for Castellan's page");
			var marked = Bookmarks.AddEverywhere(places, name, url, dry);
			if (marked.Count == 0) ui.Detail("No Edge, Chrome, Brave or Vivaldi profiles here: on Castellan's page, Ctrl+D bookmarks it.");
			foreach (var (_, _, text) in marked) ui.Detail(text);
			ui.Log("bookmarks: " + (marked.Count == 0 ? "no browsers" : string.Join(", ", marked.Select(m => $"{m.Browser} {m.Result}"))));
		}

		ui.Line("");
		if (dry) ui.Line("--dry-run: nothing was changed.");
		else if (withFail) ui.Line($"Castellan is set up, but not everything installed: see above (and {places.SetupLog}). Running the setup again tries again.");
		else if (everyone) ui.Line("Castellan is set up for this account, and every other account on this PC gets its own manor at its first sign-in. Open it from the Start menu or the desktop: Castellan. To remove it for everyone: Settings > Apps > Installed apps > Castellan > Uninstall (an administrator).");
		else ui.Line("Castellan is set up. Open it from the Start menu or the desktop: Castellan. Hire your manor's employees from its page. To remove it: Settings > Apps > Installed apps > Castellan > Uninstall.");
		ui.Log("setup done" + (withFail ? ", with failures" : ""));
		ui.StopLog();
		return withFail ? 1 : 0;
	}

	/// <summary>This PC's license: the one it holds, or a sign-in with --key or --install-token. The flag is true when a sign-in was refused and nothing may be installed.</summary>
	private async Task<(HeldLicense? held, bool failed)> LicenseAsync(Options o, bool dry)
	{
		var held = LicenseFiles.Read(places);
		ui.Step("Your license, which brings the staff:");
		if (Exchequer == null)
		{
			ui.Detail("Licenses are switched off in this Castellan: it is set up as it always was.");
			return (held, false);
		}

		if (o.Key == null && o.InstallToken == null)
		{
			// An earlier sign-in the Exchequer no longer knows is forgotten, and the setup goes on
			// without a license instead of failing.
			if (held != null && !dry && await LicenseFiles.ForgetIfUnknownAsync(places, Exchequer))
			{
				ui.Detail("This PC's earlier sign-in no longer works: its place on the license was given back. Sign in again. Castellan is set up all the same; its staff are hired once it signs in: Settings, License.");
				ui.Log("license: the Exchequer no longer knows this PC's token, so it was forgotten");
				return (null, false);
			}
			// The license file is read again, so the message shows what is on disk after that
			// check.
			held = LicenseFiles.Read(places);
			ui.Detail(held != null ? "This PC holds " + held.Describe() + "." : "This PC holds no license yet. Castellan is set up all the same; its staff are hired once it signs in: Settings, License, with your email (a new one starts the 7-day trial) or a key. Here, --key or --install-token signs it in.");
			return (held, false);
		}

		string how = o.Key != null ? "the license key given" : "the install token from your account page";
		if (dry)
		{
			ui.Detail($"This PC signs in with {how}, and keeps its place in {LicenseFiles.LicenseFile(places)}.");
			return (held, false);
		}

		try
		{
			var device = LicenseFiles.Device(places, os);
			var granted = o.Key != null
				? await Exchequer.ActivateKeyAsync(o.Key, device)
				: await Exchequer.ActivateInstallTokenAsync(o.InstallToken!, device);
			LicenseFiles.Save(places, granted);
			held = LicenseFiles.Read(places);
			ui.Detail($"Signed in with {how}: this PC holds {held?.Describe() ?? "a license"}.");
			ui.Log("license: signed in with " + how);
			return (held, false);
		}
		catch (ExchequerRefusal refusal)
		{
			ui.Detail("This PC couldn't sign in with " + how + ": " + refusal.Message);
			if (refusal.Holders.Count > 0)
				ui.Detail("The license is on " + List(refusal.Holders.Select(h => h.Name)) + ". Uninstall Castellan from one of them, which gives its place back, then run the setup again. A PC that's lost or broken: write to support@vendor.example, and we'll free its place.");
			ui.Detail("Nothing was installed.");
			ui.Log("license: " + refusal.Code);
			return (held, true);
		}
	}

	/// <summary>The machine part of an Everyone install: through Windows' UAC prompt, or run in-process in a Sandbox.
	/// false when nothing may be installed; a PC already set up for everyone stays as it was and goes on.</summary>
	private async Task<bool> MachinePartAsync(Options o, bool dry)
	{
		bool had = places.ForEveryone;
		ui.Step($"Castellan for everyone on this PC, set up by an administrator: {places.MachineDir}, {places.Shared}, its entry in Settings > Apps, and every account's sign-in and shortcuts");
		if (dry) { ui.Detail("Windows asks for an administrator, then: " + CommandLine.Of(selfExe, EveryoneInstall.MachineSetupArgs(o))); return true; }
		int code = places.Sandbox
			? EveryoneInstall.SetUpMachine(places, machine, ui, o, version, selfExe)
			: await machine.RunElevatedAsync(selfExe, EveryoneInstall.MachineSetupArgs(o));
		if (code == 0) { ui.Detail($"Done: each account gets its own manor at its first sign-in, with the choices made here."); var others = OtherAccounts.JustMe(places); if (others is { Count: > 0 }) ui.Detail(OtherAccounts.JoinText(others)); ui.Log("everyone: machine part done"); return true; }
		string why = code == LamplighterGuard.Declined ? "Windows' administrator prompt was turned down" : $"it ended with exit code {code}";
		ui.Log("everyone: machine part failed (" + why + ")");
		// On a PC already set up for everyone, a failed machine part still lets this account's
		// update go on.
		if (had) { ui.Detail("It stays as it was (" + why + "): this account's Castellan is updated all the same."); return true; }
		ui.Failed("Castellan couldn't be set up for everyone on this PC: " + why + ". Nothing was installed. Run the setup again and allow it, or choose Just me.");
		return false;
	}

	// Node's own install, with helpful messages instead of its stack.
	private async Task<bool> NodeAsync(NodePin pin)
	{
		try
		{
			// Node's zip as this setup carries it, per target; downloaded when it isn't carried.
			using var carried = CarriedNode(pin);
			if (carried != null) await NodeRuntime.InstallCarriedAsync(pin, carried, places.NodeDir, places.Unpacked, ui.Detail);
			else await NodeRuntime.InstallAsync(pin, places.NodeDir, places.Unpacked, machine.Http, ui.Detail, NodeDist);
			return true;
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or UnauthorizedAccessException)
		{
			ui.Log($"node: {e}");
			string host = new Uri(NodeDist).Host;
			ui.Failed(e switch
			{
				HttpRequestException { StatusCode: { } code } => $"{host} didn't hand over Node just now (it answered {(int)code}). {Retry} In a little while is best.",
				HttpRequestException or TaskCanceledException => $"Node couldn't be downloaded: this PC seems to be offline, or something on it or its network keeps it from {host}. {Retry} Once the PC is online is best.",
				HttpIOException => "The download of Node from " + host + " was cut off. " + Retry,
				InvalidDataException ide => ide.Message + " " + Retry,
				_ => $"Node couldn't be put in {places.NodeDir}: {e.Message} {Retry}",
			});
			return false;
		}
	}

	private static string ArchName(Architecture a) => a == Architecture.X64 ? "x64" : a == Architecture.Arm64 ? "Arm64" : a.ToString();

	/// <summary>Is an agent already installed here?</summary>
	private bool Installed(string id) => id.Equals("talvevo", StringComparison.OrdinalIgnoreCase)
		? TalvevoHere.Find(places).Installed
		: File.Exists(places.AgentCli(id));

	/// <summary>
	/// List(["a","b","c"]) gives "a, b and c"; one name gives that name, and none gives "".
	/// </summary>
	private static string List(IEnumerable<string> names) { var n = names.ToList(); return n.Count <= 1 ? n.FirstOrDefault() ?? "" : string.Join(", ", n.Take(n.Count - 1)) + " and " + n[^1]; }

	/// <summary>The staff's releases kept in the data folder, each checked as it's written, with carried.json saying which is which.</summary>
	private void KeepCarried(bool dry)
	{
		ui.Step($"The staff's releases, kept for hiring each from Castellan's page (no download needed): {places.Carried}");
		// The bundle is non-null here, since RunAsync returned early when it was null.
		if (bundle!.Agents.Count == 0) { ui.Detail("This setup carries none."); return; }
		if (dry) { ui.Detail($"{List(bundle.Agents.Select(a => a.File))}, each checked against its SHA-256 as it's written, and carried.json saying which is which. What an older setup left there goes."); return; }
		try
		{
			var kept = Carried.Write(bundle, places.Carried);
			ui.Detail($"{kept.Count} release{(kept.Count == 1 ? "" : "s")}, each checked against its SHA-256, and carried.json.");
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
		{
			// The install itself worked: a staff member hired later from the page falls back to downloading.
			ui.Detail($"Couldn't keep them there: {e.Message} Castellan is set up all the same; running the setup again tries again.");
			ui.Log($"carried: {e}");
		}
	}

	/// <summary>The version an install is recorded as: the installed Castellan's own release card, or the carried one's when there is none.</summary>
	private string InstalledVersion() => ReleaseInfo.ReadFrom(places.App)?.Version ?? bundle!.Manor.Version;

	/// <summary>The folders the install occupies: Castellan's, Node's, the setup's, the carried releases and each staff member's (Talvevo's lives elsewhere).</summary>
	private IEnumerable<string> InstalledFolders() => new[] { places.App, places.NodeDir, places.SetupDir, places.Carried }.Concat(bundle!.Agents.Where(a => !a.IsTalvevo).Select(a => places.AgentApp(a.Id)));

	/// <summary>The setup copied into the install folder, and its icon beside it.</summary>
	private void CopySelf()
	{
		Directory.CreateDirectory(places.SetupDir);
		// When the setup already runs from its installed copy, it isn't copied onto itself. A copy
		// that is locked keeps the older one, and the setup goes on.
		if (!string.Equals(Path.GetFullPath(selfExe), Path.GetFullPath(places.SetupExe), StringComparison.OrdinalIgnoreCase))
			try { File.Copy(selfExe, places.SetupExe, overwrite: true); } catch (IOException e) { ui.Detail($"{places.SetupExe} is in use, so the copy there stays as it is ({e.Message})."); }
		var icon = typeof(SetupCommand).Assembly.GetManifestResourceStream("manor.ico");
		// The icon is written only when the resource exists; the stream is disposed either way.
		try { if (icon != null) using (var file = File.Create(places.Icon)) { icon.CopyTo(file); } }
		finally { icon?.Dispose(); }
	}

	/// <summary>Castellan and the staff, installed by Castellan's installer on the Node just placed.</summary>
	private async Task<bool> InstallAsync(SetupPlan plan, bool dry)
	{
		// What the installer will install, and what's here already.
		var toInstall = plan.AgentsToInstall;
		var kept = toInstall.Where(p => p.Decision != Decision.Hire).ToList();
		string parts = string.Join(", and ", new[]
		{
			kept.Count > 0 ? List(kept.Select(p => p.Release.Name)) + " (installed here already)" : "",
			plan.Hired.Count + plan.Fetched.Count == 0 ? "" : List(plan.Hired.Select(p => p.Release.Name).Concat(plan.Fetched.Select(f => f.Name))) + " (hired now)",
		}.Where(x => x.Length > 0));
		string what = plan.WithManor ? parts.Length > 0 ? "Castellan, and " + parts : "Castellan" : parts.Length > 0 ? parts : "The staff installed here";
		ui.Step(plan.WithManor ? what + ", by the installer of the Castellan this setup carries:" : what + ", by the installed Castellan's installer (it is newer than this setup's):");
		// When nothing needs installing, LocalAiAsked.Leave is still called, outside a dry run,
		// and the step counts as a success.
		if (!plan.AnythingToInstall) { ui.Detail($"Nothing to install: a newer release of each is installed."); if (!dry) LocalAiAsked.Leave(places); return true; }
		// The releases are unpacked, then the installed Node runs the installer.
		string stage = Path.Combine(places.Unpacked, "Manor-" + bundle!.Manor.Version);
		// A newer installed Castellan runs its own CLI; otherwise the carried one's source is
		// unpacked into stage and run from there.
		string cli = plan.WithManor ? Path.Combine(stage, "src", "cli.ts") : places.ManorCli;
		var files = toInstall.ToDictionary(a => a.Release.Id, a => Path.Combine(places.Unpacked, a.Release.File));
		var arguments = plan.InstallerArgs(cli: cli, files: files, dryRun: places.Sandbox);
		if (dry)
		{
			ui.Detail($"The releases unpacked in {places.Unpacked}, then:");
			ui.Detail(CommandLine.Of(places.NodeExe, arguments));
			ui.Detail(toInstall.Count + plan.Fetched.Count > 0
				? "It installs Castellan and installs or updates each employee by its own installer (into %USERPROFILE%\\.<id>\\app; Talvevo into %LOCALAPPDATA%\\Programs\\Talvevo), registers each one's sign-in task on that Node, and starts them."
				: "It installs Castellan, registers its sign-in task on that Node, and starts it. It employs no one: each is hired from its page.");
			return true;
		}
		try
		{
			ui.Detail($"Unpacking the releases in {places.Unpacked}...");
			// The unpack folder is cleared first, so files left by an earlier run can't mix with
			// these releases.
			if (Directory.Exists(places.Unpacked)) Directory.Delete(places.Unpacked, recursive: true);
			foreach (var a in toInstall) bundle.WriteOut(a.Release, places.Unpacked);
			if (plan.WithManor) ZipFile.ExtractToDirectory(bundle.WriteOut(bundle.Manor, places.Unpacked), stage);

			ui.Detail(CommandLine.Of(places.NodeExe, arguments));
			ui.Detail("");
			var named = HiringGuide.Listed(bundle);
			ui.Hiring([.. plan.Hired.Select(p => (p.Release.Id, named.GetValueOrDefault(p.Release.Id, p.Release.Name))), .. plan.Fetched]);
			int code = await machine.RunAsync(places.NodeExe, arguments, places.Home, places.ChildEnvironment(), line => ui.Detail("  " + line));
			if (code != 0) ui.Failed($"Castellan's installer ended with exit code {code}: what failed is above.");
			return code == 0;
		}
		finally
		{
			try
			{
				if (Directory.Exists(places.Unpacked)) Directory.Delete(places.Unpacked, recursive: true);
				string parent = Path.GetDirectoryName(places.Unpacked)!;
				if (Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any()) Directory.Delete(parent);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		}
	}
}
