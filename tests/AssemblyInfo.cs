using Xunit;

// The stand-in world binds fixed loopback ports, so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
