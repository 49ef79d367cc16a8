using Xunit;

// The programs find their installation through one environment variable, so tests that set it
// must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
