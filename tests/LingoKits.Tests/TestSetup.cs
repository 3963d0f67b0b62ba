using Xunit;

// The kits keep shared state (Registry.Shared, one scratch XML document): run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
