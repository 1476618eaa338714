// ToolkitLanguage and the local data folder are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
