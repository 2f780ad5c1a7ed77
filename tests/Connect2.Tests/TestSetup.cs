using Xunit;

// The program listens on fixed ports and keeps one model per process (SimpleIoc.Default):
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
