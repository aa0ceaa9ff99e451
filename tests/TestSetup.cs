global using System.Linq;
global using Xunit;

// The tests share static state (singletons, Harmony patches), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
