using Xunit;

// The stand-in engine is global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
