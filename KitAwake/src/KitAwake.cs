/*
 * Holds off system sleep by setting the continuous system-required state, then clears it with
 * ES_CONTINUOUS alone. "--for N" with positive N holds it N seconds; otherwise it holds until
 * standard input closes or the process given as the first argument exits. Exit code 2 means the
 * state could not be set.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Blocks Windows sleep for a fixed time, or while an agent process runs and standard input stays open.
/// </summary>
public static class KitAwake
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint flags);

    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;

    public static int Main(string[] args)
    {
        // A bad or non-positive count falls through to the waiting mode, where "--for" parses as
        // no process id.
        if (args.Length > 1 && args[0] == "--for")
        {
            int seconds;
            if (int.TryParse(args[1], out seconds) && seconds > 0)
            {
                if (SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED) == 0)
                {
                    return 2;
                }
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
                SetThreadExecutionState(ES_CONTINUOUS);
                return 0;
            }
        }

        Process agent = null;
        int agentPid;
        if (args.Length > 0 && int.TryParse(args[0], out agentPid) && agentPid > 0)
        {
            try
            {
                agent = Process.GetProcessById(agentPid);
            }
            catch
            {
                // A process id that cannot be found ends at once with success and leaves the sleep
                // state untouched.
                return 0;
            }
        }

        if (SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED) == 0)
        {
            return 2;
        }

        var reader = new Thread(delegate()
        {
            try
            {
                while (Console.In.ReadLine() != null)
                {
                }
            }
            catch
            {
            }
        });
        reader.IsBackground = true;
        reader.Start();

        // Polling each second notices the agent's exit even while the background reader stays
        // blocked in ReadLine.
        while (!reader.Join(1000))
        {
            try
            {
                if (agent != null && agent.HasExited)
                {
                    break;
                }
            }
            catch
            {
                break;
            }
        }

        SetThreadExecutionState(ES_CONTINUOUS);
        return 0;
    }
}
