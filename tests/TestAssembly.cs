using Xunit;

// Several jobs change process-wide state (current folder, environment, trace listeners), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
