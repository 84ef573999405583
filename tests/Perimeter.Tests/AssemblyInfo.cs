using Xunit;

// The game's player loop, session and frame systems are static: test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
