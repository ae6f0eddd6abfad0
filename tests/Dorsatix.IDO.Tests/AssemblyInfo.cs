using Xunit;

// The runtime keeps process-wide state (its configuration, caches and the working directory), so
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
