// The stand-in engine keeps one scene per process: tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
