using Xunit;

// The library keeps process-wide state (the controller list, the RobApi2 logger, the process
// system's instance), so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
