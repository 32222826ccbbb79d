// net48 shims in one file: what the code uses of .NET 5+ (and of .NET 9/10's WinForms), as C# 14
// extension members, and the few types net48 lacks. System.HashCode comes from Microsoft.Bcl.HashCode.
// On net48 HttpRequestException.StatusCode is always null, Kill(true) ends only the process, and the
// dark-mode and DPI calls do nothing.
global using System.Net.Http;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace System.Runtime.CompilerServices
{
    /// <summary>Range on an array (shown[..^1]) needs GetSubArray, which net48's RuntimeHelpers lacks.
    /// [Embedded] keeps this copy out of a test project that sees internals (else CS1685 there).</summary>
    [Microsoft.CodeAnalysis.Embedded]
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace Microsoft.CodeAnalysis
{
    [Embedded]
    internal sealed partial class EmbeddedAttribute : Attribute { }
}

namespace System.Text.RegularExpressions
{
    /// <summary>Only so [GeneratedRegex] binds; Terms' partial method gets its body below.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    internal sealed class GeneratedRegexAttribute : Attribute
    {
        public GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) { }
    }
}

namespace System.Collections.Generic
{
    /// <summary>net48 has no IReadOnlySet; a class with a conversion from HashSet stands in.</summary>
    internal sealed class IReadOnlySet<T>(ISet<T> set) : IReadOnlyCollection<T>
    {
        public bool Contains(T item) => set.Contains(item);
        public int Count => set.Count;
        public IEnumerator<T> GetEnumerator() => set.GetEnumerator();
        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => set.GetEnumerator();
        public static implicit operator IReadOnlySet<T>(HashSet<T> s) => new(s);
    }
}

namespace System.Threading.Tasks
{
    /// <summary>The non-generic TaskCompletionSource of .NET 5+.</summary>
    internal sealed class TaskCompletionSource
    {
        private readonly TaskCompletionSource<bool> inner = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task Task => inner.Task;
        public bool TrySetResult() => inner.TrySetResult(true);
    }
}

namespace System.Net.Http
{
    internal sealed class SocketsHttpHandler : HttpClientHandler { }
    internal sealed class HttpIOException : IOException { }
}

namespace System.Windows.Forms
{
    internal enum SystemColorMode { System }
    internal enum HighDpiMode { PerMonitorV2 }
}

namespace Manor.Setup
{
    internal static partial class Terms
    {
        private static partial Regex EffectiveLine() => Effective48;
        private static readonly Regex Effective48 = new("^Effective [^\\r\\n]+", RegexOptions.Multiline);
    }

    internal static class Net48Shims
    {
        // IUiSink's default bodies (C# 8 DIM) need a runtime net48 lacks: the same no-ops, as extensions.
        extension(IUiSink sink)
        {
            public void Failed() { }
            public void Hiring(IReadOnlyList<(string Id, string Name)> hires) { }
        }

        extension(Math)
        {
            public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
            public static long Clamp(long v, long lo, long hi) => v < lo ? lo : v > hi ? hi : v;
        }

        extension(string)
        {
            public static string Join<T>(char c, IEnumerable<T> v) => string.Join(c.ToString(), v);
        }

        extension(string s)
        {
            public bool EndsWith(char c) => s.Length > 0 && s[s.Length - 1] == c;
            public bool StartsWith(char c) => s.Length > 0 && s[0] == c;
            public string[] Split(char c, StringSplitOptions o) => s.Split([c], o);
            public string Replace(string a, string? b, StringComparison cmp)
            {
                var sb = new StringBuilder(); int at = 0, i;
                while ((i = s.IndexOf(a, at, cmp)) >= 0) { sb.Append(s, at, i - at).Append(b); at = i + a.Length; }
                return at == 0 ? s : sb.Append(s, at, s.Length - at).ToString();
            }
        }

        extension(int)
        {
            public static bool TryParse(ReadOnlySpan<char> s, out int value) => int.TryParse(s.ToString(), out value);
        }

        extension(nint)
        {
            public static nint Zero => 0;
        }

        extension(File)
        {
            public static void Move(string from, string to, bool overwrite)
            {
                if (overwrite && File.Exists(to)) File.Delete(to);
                File.Move(from, to);
            }
        }

        extension(Path)
        {
            public static bool Exists(string? p) => p is not null && (File.Exists(p) || Directory.Exists(p));
        }

        extension(Convert)
        {
            public static string ToHexStringLower(byte[] b)
            {
                var sb = new StringBuilder(b.Length * 2);
                foreach (var x in b) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        extension(Environment)
        {
            // The program's own file: under Mono the process's main module is mono itself.
            public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location;
            public static int ProcessId => Process.GetCurrentProcess().Id;
        }

        extension(Process p)
        {
            public Task WaitForExitAsync()
            {
                var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                p.EnableRaisingEvents = true;
                p.Exited += (_, _) => done.TrySetResult(true);
                if (p.HasExited) done.TrySetResult(true);
                return done.Task;
            }
            public void Kill(bool entireProcessTree) => p.Kill(); // net48: no tree kill
        }

        private static readonly ConditionalWeakTable<ProcessStartInfo, ArgList> argLists = new();
        extension(ProcessStartInfo info)
        {
            /// <summary>Writes through to Arguments, quoted as .NET 5+ would.</summary>
            public IList<string> ArgumentList => argLists.GetValue(info, i => new ArgList(i));
        }

        extension(DecompressionMethods)
        {
            public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }

        extension(HttpRequestException e)
        {
            public HttpStatusCode? StatusCode => null; // net48 doesn't carry it
        }

        extension(HttpContent c)
        {
            public Task<string> ReadAsStringAsync(CancellationToken cancel) => c.ReadAsStringAsync();
        }

        extension(Stream s)
        {
            public int Read(byte[] buffer) => s.Read(buffer, 0, buffer.Length);
        }

        public static void Deconstruct<K, V>(this KeyValuePair<K, V> kv, out K key, out V value) { key = kv.Key; value = kv.Value; }
        public static V GetValueOrDefault<K, V>(this IReadOnlyDictionary<K, V> d, K key, V fallback) => d.TryGetValue(key, out var v) ? v : fallback;

        // WinForms of .NET 9/10
        extension(Application)
        {
            public static bool IsDarkModeEnabled => false;
            public static void SetColorMode(SystemColorMode mode) { }
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(TextBox box)
        {
            /// <summary>Not drawn (EM_SETCUEBANNER would draw it on Windows), and nothing reads it back.</summary>
            public string PlaceholderText { set { } }
        }

        extension(DialogResult)
        {
            // Control.Invoke(Delegate) returns object on net48; this lets "Invoke(...) == DialogResult.Yes" stand.
            public static bool operator ==(object? a, DialogResult b) => a is DialogResult d && d == b;
            public static bool operator !=(object? a, DialogResult b) => !(a == b);
        }
    }

    internal sealed class ArgList(ProcessStartInfo info) : List<string>, IList<string>
    {
        void ICollection<string>.Add(string item) { Add(item); info.Arguments = string.Join(" ", this.Select(CommandLine.Quote)); }
    }
}
