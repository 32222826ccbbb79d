using System.Runtime.InteropServices;

namespace Manor.Setup;

// What the setup says about itself, behind what it says it with: a console, or a window through its sink. Either way the same lines reach the log.
internal sealed class Ui
{
    private TextWriter output;
    private TextReader input;
    private IUiSink? sink;
    private int step;
    private StreamWriter? log;

    public Ui(TextWriter output, TextReader input, bool canAsk, IUiSink? sink = null)
    {
        this.output = output; this.input = input; this.sink = sink;
        CanAsk = canAsk;
    }

    // Whether anything can answer: an attended console without -y, or a window's buttons. Redirected input and -y mean nobody is asked.
    public bool CanAsk { get; }

    public static Ui ForConsole(bool yes) => new(Console.Out, Console.In, !yes && !Console.IsInputRedirected);

    // Nothing to say to, and nobody to ask: every question answers its default.
    public static Ui Quiet() => new(TextWriter.Null, TextReader.Null, false);

    // A window: what it says goes to its own display and to the log, and its questions go to the window.
    public static Ui ForWindow(IUiSink sink) => new(TextWriter.Null, TextReader.Null, true, sink);

    // What the setup says, said and logged.
    public void Line(string text = "")
    {
        Say(text);
        Log(text);
    }

    public void Say(string text = "")
    {
        if (sink is not null) { sink.Line(text); return; }
        output.WriteLine(text);
    }

    // One step the installation goes through, said when it begins.
    public void Step(string text)
    {
        // A sink numbers steps itself, so only the log gets the "3. text" form and no blank line.
        if (sink is not null) { sink.Step(++step, text); Log($"{step}. {text}"); return; }
        // The blank line before each numbered step goes to the console and to the log alike.
        Line();
        Line($"{++step}. {text}");
    }

    // A piece of a step being carried out, indented under it.
    public void Detail(string text) => Detail(text, text);

    // Said one way and logged another.
    public void Detail(string text, string logged)
    {
        // A sink gets the bare text; the three-space indent is the console's and the log's.
        if (sink is null) Say("   " + text);
        else sink.Detail(text);
        Log("   " + logged);
    }

    // What failed: always worth saying, marked where the sink knows a line went wrong.
    public void Failed(string text)
    {
        Detail(text);
        sink?.Failed();
    }

    // Passed on to a window, and only when there is something in it.
    public void Hiring(IReadOnlyList<(string Id, string Name)> hires)
    {
        if (hires.Count > 0) sink?.Hiring(hires);
    }

    // A line in the log, with its time, where there is a log.
    public void Log(string text)
    {
        if (log is null) return;
        try
        {
            // Local time, unlike the UTC stamp in the terms records.
            log.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}");
            log.Flush(); // So a run that dies part-way says everything it got to, which is the one log that ever gets read.
        }
        catch (IOException) { } // A log that failed to write has nothing useful left to do.
    }

    public void LogTo(string file)
    {
        // A bare filename is a path in the current directory; one with a directory part may name a directory that does not exist yet, which must not cost the install its record of what it did.
        string? directory = Path.GetDirectoryName(file);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // Append keeps earlier runs; the sharing flags let the log be read, or even deleted, while
        // setup holds it open.
        log = new StreamWriter(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete)) { AutoFlush = true };
    }

    // What the success path closes with, so nothing is left open.
    public void StopLog()
    {
        log?.Dispose();
        log = null;
    }

    /// <summary>
    /// The default answers when nobody can be asked or the console line is empty; otherwise any
    /// answer beginning with "y" means yes.
    /// </summary>
    public bool Ask(string question, bool yes, bool logged = true)
    {
        string hint = yes ? "[Y/n]" : "[y/N]";
        void Said(string answer) { if (logged) Log($"{question} {hint}: {answer}"); }
        if (!CanAsk) { Said((yes ? "yes" : "no") + " (nobody to ask)"); return yes; }
        // Console hints are not passed to a sink; it gets the trimmed question and the default.
        if (sink is not null) { bool answer = sink.Ask(question.Trim(), yes); Said(answer ? "yes" : "no"); return answer; }
        output.Write(question + " " + hint + ": ");
        // End of input reads as empty, so it takes the default.
        string a = (input.ReadLine() ?? "").Trim().ToLowerInvariant();
        bool chosen = a.Length == 0 ? yes : a.StartsWith('y');
        Said(chosen ? "yes" : "no");
        return chosen;
    }

    [DllImport("kernel32.dll")]
    private static extern uint GetConsoleProcessList(uint[] list, uint count);

    [DllImport("kernel32.dll")]
    private static extern nint GetStdHandle(int which);

    // The window of the console this process is attached to, if it has one.
    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();

    [DllImport("kernel32.dll")]
    private static extern bool FreeConsole();

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    // Whether the console this process sits in, if any, is its own: none at all, or one no other process is attached to.
    public static bool OwnWindow() => NoConsole() || OwnConsole();

    // No console at all: no process attached to one, and no usable standard output handle.
    private static bool NoConsole()
    {
        try
        {
            // A zero count means no console is attached; the four-slot buffer suffices because
            // only the count is used.
            if (GetConsoleProcessList(new uint[4], 4) != 0) return false;
            // -11 is STD_OUTPUT_HANDLE; null and INVALID_HANDLE_VALUE both mean no output.
            var handle = GetStdHandle(-11);
            return handle == nint.Zero || handle == (nint)(-1);
        }
        catch (EntryPointNotFoundException) { return false; }
    }

    // Attached to a console that only this process uses, as opposed to sharing one with whatever started it.
    private static bool OwnConsole()
    {
        if (Console.IsOutputRedirected) return false; // There is a window, but nothing to show in it: a headless run keeps the summary it always did.
        // A count of 1 is this process alone; a console started from a shell also counts the
        // shell.
        try { return GetConsoleProcessList(new uint[4], 4) == 1; }
        catch (EntryPointNotFoundException) { return false; } // Old Windows: keep the old behavior.
    }

    // Detach from a console that is this process's own, hiding its window first. True when the detach happened.
    public static bool LetGoOfConsole()
    {
        if (!OwnConsole()) return false;
        var window = GetConsoleWindow();
        if (window != nint.Zero) ShowWindow(window, 0); // 0 = SW_HIDE
        return FreeConsole();
    }

    // Pause before a console of this process's own closes, so what the setup just printed can be read. A window, a shared console or nobody to ask gets no pause.
    public void Hold(TimeSpan? most)
    {
        // Only an attended console that closes with this process waits; anything else returns at
        // once.
        if (sink is not null || !OwnConsole() || !CanAsk) return;
        try
        {
            if (most is null)
            {
                output.Write("Press Enter to close this window.");
                input.ReadLine();
                return;
            }
            // The key that ends the wait is not read, so it stays in the console's input.
            output.WriteLine($"This window closes in {most.Value.TotalSeconds:0} seconds, or press a key.");
            var deadline = DateTime.UtcNow + most.Value;
            while (DateTime.UtcNow < deadline && !Console.KeyAvailable) Thread.Sleep(100);
        }
        catch (InvalidOperationException) { } // A console that has lost whatever it was attached to.
    }
}
