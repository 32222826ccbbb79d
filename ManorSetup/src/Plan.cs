using Microsoft.Win32;

namespace Manor.Setup;

// the branch script.sh would take on a server: fresh, upgrade, keep.

internal enum Decision {
    Install,     /* nothing of ours is there */
    Update,       /* a different version is there: our kit replaces it, the apps after it */
    Same,         /* our version is there: our kit fixes up the settings, no use of force */
    Keep,         /* an account is in use and nothing is sure enough of it */
    Carry,        /* standalone.exe at the root: bring everything with it */
    Hire,         /* a common dependency of other manors */
}

internal enum HireState {
    Waiting,      /* the installed copy has signed on, the registration can be worked on */
    Downloading,
    Installing,
    Hired,
    Failed,       /* the registration is not changed, the lease is carried out the normal way */
}

internal enum Verb {
    Setup,        /* the application heading for the install, the default */
    Open,         /* the application as it stands: setup if it is not there yet */
    Uninstall,
    Terms,
    Help,
    Version,
    Account,      /* the accounts app's own install, standalone passes them in */
    MachineSetup, /* from standalone: the apps and the policy */
    MachineUninstall,
    Notices,
}

// the work that touches the machine, and the platform seams worth faking.
// everything under it is path and string work and runs under a fake.

internal interface IMachine {
    // the commands run with their output on the installer's console.
    Task<int> RunAsync(string file, IReadOnlyList<string> args, string cwd,
                       IReadOnlyDictionary<string, string>? env, Action<string>? output);
    (int Code, string Output) Query(string file, IReadOnlyList<string> args);
    /// <summary>
    /// unlike RunAsync there is no working folder, environment or output sink here, so the caller
    /// learns only the exit code.
    /// </summary>
    Task<int> RunElevatedAsync(string file, IReadOnlyList<string> args);
    Task<PageAnswer> PingAsync(int port);
    void OpenInBrowser(string url);
    void CreateShortcut(Shortcut s);
    (string Target, string Arguments)? ReadShortcut(string lnk);
    /// <summary>
    /// the removal is left to run after this process has ended, so the installer can take away
    /// files it is still holding while it runs.
    /// </summary>
    void RemoveAfterExit(IReadOnlyList<string> paths, string? emptyFolder, int? after = null);
    void Tell(string text, bool problem);
    /// <summary>
    /// the client comes from the seam too, so a fake can answer the downloads.
    /// </summary>
    HttpClient Http { get; }
    /// <summary>
    /// the delay goes through the seam so a fake can skip real waiting.
    /// </summary>
    Task Wait(TimeSpan t);
}

internal enum PageAnswer {
    /// <summary>
    /// None covers both an empty port and a page that is not ours, so a caller cannot tell the two
    /// apart.
    /// </summary>
    None,         /* nothing there, or not a manor one */
    Up,           /* the application itself, its power is asked for */
    Updating,     /* the app stepping aside for a manor that has come after it */
}
