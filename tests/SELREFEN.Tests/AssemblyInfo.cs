// The parts keep process-wide state (Log, Config, Toolbox's root), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
