// The tests share process-wide state (Cdr.App, the bridge, environment settings, the default proxy).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
