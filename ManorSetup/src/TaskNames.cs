using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Manor.Setup;

// The names our own tasks go by, bound to the account that runs them: one Task Scheduler folder per account, so accounts sharing a machine do not share tasks.
internal static class TaskNames
{
    // The final segment of the profile, with what Windows account names refuse replaced: a slash, a colon, a star, a question mark, a quote, angle brackets, a pipe and the backslash.
    public static string Account(string profile)
    {
        // Trimming the separators first keeps a profile like "C:\Users\ann\" from giving an empty
        // name.
        string name = Path.GetFileName(profile.TrimEnd('\\', '/'));
        if (name.Length == 0) name = Environment.UserName;
        // "user" is the last resort when both the profile and Environment.UserName are empty.
        return Regex.Replace(name.Length > 0 ? name : "user", @"[\\/:*?""<>|]", "_");
    }

    /// <summary>
    /// With profile "C:\Users\a:b" and program "Manor", this gives "\Manor (a_b)\task".
    /// </summary>
    public static string Of(string program, string task, Places p) => $@"\{program} ({Account(p.Profile)})\{task}";

    // The shared path earlier versions used, without the account in it.
    public static string Old(string program, string task) => @"\" + program + @"\" + task;

    // Whose task this is, by the account it runs as: by SID where it carries one, otherwise by name.
    public static bool Owned(string xml, string? sid, string user)
    {
        // The name without its domain.
        static string Name(string u) => u[(u.LastIndexOf('\\') + 1)..];
        // Only the first UserId counts; a task with none is never ours.
        Match who = Regex.Match(xml, @"<UserId>\s*([^<]+?)\s*</UserId>", RegexOptions.IgnoreCase);
        if (!who.Success) return false;
        string id = who.Groups[1].Value;
        // A SID has no case. Bare names are compared only where one side has no domain; two different domains are two different accounts.
        if (id.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
            return sid is not null && id.Equals(sid, StringComparison.OrdinalIgnoreCase);
        // "DOM\ann" matches "ann", but "DOM\ann" never matches "OTHER\ann".
        return id.Equals(user, StringComparison.OrdinalIgnoreCase)
            || ((!id.Contains('\\') || !user.Contains('\\')) && Name(id).Equals(Name(user), StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsOwn(string name, IMachine m)
    {
        // A nonzero code covers a task that does not exist, so a missing task is not ours.
        var (code, xml) = m.Query(RealMachine.Schtasks, ["/Query", "/TN", name, "/XML"]);
        // Ours only where the task is there and runs as this account.
        return code == 0 && Owned(xml, Sid(), Environment.UserDomainName + "\\" + Environment.UserName);
    }

    // The running account's SID. Null where it cannot be had, which reads as not owning.
    private static string? Sid()
    {
        try { return WindowsIdentity.GetCurrent().User?.Value; }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException) { return null; }
    }
}
