using Xunit;

// The programs share one data folder and the stand-in servers: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
