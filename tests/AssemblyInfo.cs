// The protocol classes are shared singletons and the serial tests use fixed COMn names.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
