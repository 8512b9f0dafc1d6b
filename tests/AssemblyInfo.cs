// The tests share one database and one Gestione Studio port: they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
