using Xunit;

// Several test classes change process-wide state (current folder, environment, trace listeners), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
