using Xunit;

// The server tests share one process-wide data root (ORILLA_VESSEL_ROOT) and fixed listener ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
