using Xunit;

// The tests share the registry store and the current service registry, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
