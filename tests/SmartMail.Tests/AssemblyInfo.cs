// The tests share the credential file and the data folder of one run, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
