using Xunit;

// Windows built in parallel crash or hang the test host under Mono, and some tests catch the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Net48.Tests
{
    /// <summary>The checkout the tests run in: the folder above the test host's that holds Castellan.slnx.</summary>
    internal static class Checkout
    {
        public static readonly string Root = Find(AppDomain.CurrentDomain.BaseDirectory);

        private static string Find(string dir) => File.Exists(Path.Combine(dir, "Castellan.slnx")) ? dir : Find(Path.GetDirectoryName(dir.TrimEnd('/'))!);
    }
}
