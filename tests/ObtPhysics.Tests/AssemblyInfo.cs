using Xunit;

// The PIMs report to one StatusReporter and share one transceiver, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
