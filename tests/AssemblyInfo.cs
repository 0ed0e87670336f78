// The error log takes over the process console and the BLE radio, the sign-in manager and the backend service are
// process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
