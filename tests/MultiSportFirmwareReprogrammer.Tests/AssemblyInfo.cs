using Xunit;

// Encryptor, LegalDevices, the FTDI settings, the console and the current directory are shared
// by the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
