// Stand-in for Node.js's node.exe (Node 22 for Windows), which Manor's setup unpacks from the carried
// node-v22.23.3-win-<arch>.zip into <home>/node and runs Castellan's installer on. Here it is a small .NET
// program, which Mono starts as it is (ZipFile keeps no exec bit, and Mono runs a .NET exe all the same):
// it hands its command line on to this machine's own node, found on PATH, in its own place (execv), so the
// installer's output, exit code and process are node's. stubs/bundle/make-bundle.py builds it with mcs.
using System;
using System.IO;
using System.Runtime.InteropServices;

static class NodeStandIn
{
    [DllImport("libc", SetLastError = true)]
    private static extern int execv(string path, string[] argv);

    private static int Main(string[] args)
    {
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':'))
        {
            var node = Path.Combine(dir, "node");
            if (dir.Length == 0 || !File.Exists(node)) continue;
            var argv = new string[args.Length + 2];
            argv[0] = node;
            args.CopyTo(argv, 1);
            execv(node, argv);
            Console.Error.WriteLine("node.exe (stand-in): " + node + " didn't start (error " + Marshal.GetLastWin32Error() + ").");
            return 127;
        }
        Console.Error.WriteLine("node.exe (stand-in): this machine has no node on PATH to hand on to.");
        return 127;
    }
}
