using Xunit;

// The stand-in hosts keep static state (local player, clock, managers), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
