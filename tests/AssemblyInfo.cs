// The tests share one database and one Gestione Studio port: they run one at a time. No thread limit, so no
// synchronization context of the runner's: the window's awaits come back on its own thread, as in Gestione Studio.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true, MaxParallelThreads = -1)]
