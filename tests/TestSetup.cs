// The tests share static state (singletons, Harmony patches), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
