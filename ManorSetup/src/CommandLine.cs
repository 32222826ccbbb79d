using System.Text.RegularExpressions;

namespace Manor.Setup;

/// <summary>How ProcessStartInfo strings become a command line, for the one place that still forms one.</summary>
internal static class CommandLine
{
    /// <summary>One argument, in the syntax the Windows command-line parser reads back: an empty value, or one with a space or a quote in it, is wrapped, with each quote inside escaped and the backslashes before a quote doubled.</summary>
    public static string Quote(string a) =>
        a.Length == 0 || a.Any(c => c is ' ' or '\t' or '"')
            ? "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""
            : a;

    /// <summary>The same join over a fixed file (the powershell.exe path of the phase 2 run): file + arguments, the file quoted like every argument.</summary>
    public static string Of(string file, IEnumerable<string> args) =>
        string.Join(' ', args.Prepend(file).Select(Quote));
}
