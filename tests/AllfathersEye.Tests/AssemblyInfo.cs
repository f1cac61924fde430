using Xunit;

// The mod keeps its state in statics, as a plugin loaded once by the game does:
// the tests share one process and must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
