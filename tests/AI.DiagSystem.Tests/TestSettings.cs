using Xunit;

// The engine's log switches are process-wide and its workers keep frame state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
