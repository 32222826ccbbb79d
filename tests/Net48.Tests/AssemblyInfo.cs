using Xunit;

// Windows built in parallel crash or hang the test host under Mono, and some tests catch the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
