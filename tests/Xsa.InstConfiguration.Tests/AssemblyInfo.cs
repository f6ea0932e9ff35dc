using Xunit;

// The library keeps singletons and statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
