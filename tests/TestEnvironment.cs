using Xunit;

// Several tests point the per-user folders (XDG_CONFIG_HOME) at a temporary directory, which is
// process-wide, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
