using Xunit;

// The farms' hosts and event servers start a great many threads: one at a time keeps their timing sane.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
