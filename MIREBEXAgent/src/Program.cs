/*
 * Runs as the agent or carries out one verb, chosen by list patterns over args. An empty array
 * runs DevDrives.RunAsync with the loaded AgentConfig until Ctrl+C cancels it. devdrives --on and
 * --off call TurnOn and TurnOff, which print through Console.WriteLine. uninstall finds a game in
 * the saved GameReport and asks GameUninstaller to open its removal. Options turns the tail of
 * devdrives --on into user and disk lists. The exit code is 0 on success, 1 when a lookup or open
 * fails, and 2 for anything unmatched.
 */
namespace MIREBEX.Agent;

/// <summary>mirebex: with no verb, Talvevo's agent itself; else one of the verbs its own parts run it with.</summary>
internal static class Program
{
    private const string Usage = "usage: mirebex                                   the agent, until Ctrl+C\n"
        + "       mirebex devdrives --on [--user SID] [--disk FILE...]\n"
        + "       mirebex devdrives --off\n"
        + "       mirebex uninstall GAME                    GAME: its id or its name in the games check";

    public static int Main(string[] args)
    {
        switch (args)
        {
            case []:
                using (var stop = new CancellationTokenSource())
                {
                    // Setting e.Cancel stops Ctrl+C from ending the process at once. RunAsync then
                    // sees the cancelled token and returns, and the using block disposes the
                    // source before Main returns 0.
                    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
                    Console.WriteLine("Talvevo's agent is running; its log is " + AgentPaths.LogFile + ". Ctrl+C stops it.");
                    DevDrives.RunAsync(AgentConfig.Load(), stop.Token).GetAwaiter().GetResult();
                }
                return 0;
            // A null from Options fails the when clause, so a bad option list falls through to the
            // usage text with exit code 2. --on with nothing after it gives two empty lists; for
            // example, --on --disk a.vhdx gives no users and one disk.
            case ["devdrives", "--on", .. var rest] when Options(rest) is var (users, disks):
                return DevDrives.TurnOn(disks, users, Console.WriteLine);
            case ["devdrives", "--off"]:
                return DevDrives.TurnOff(Console.WriteLine);
            case ["uninstall", var name]:
                if (GameReport.Load() is not { } report)
                {
                    Console.WriteLine("Talvevo has no games check of this build's to find " + name + " in: check the games first.");
                    return 1;
                }
                if (report.Games.FirstOrDefault(g => g.Id == name || g.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is not { } game)
                {
                    Console.WriteLine(name + " isn't among the games Talvevo found.");
                    return 1;
                }
                var answer = GameUninstaller.Windows().Open(game);
                Console.WriteLine(answer.Message);
                return answer.Opened ? 0 : 1;
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
    }

    /// <summary>The users and disks of <c>--user SID</c> and <c>--disk FILE</c> pairs, in any order; null for anything else.</summary>
    private static (List<string> Users, List<string> Disks)? Options(string[] rest)
    {
        var (users, disks) = (new List<string>(), new List<string>());
        for (var i = 0; i < rest.Length; i += 2)
        {
            if (i + 1 >= rest.Length) return null;
            if (rest[i] == "--user") users.Add(rest[i + 1]);
            else if (rest[i] == "--disk") disks.Add(rest[i + 1]);
            else return null;
        }
        return (users, disks);
    }
}
