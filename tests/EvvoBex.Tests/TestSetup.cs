using System.Runtime.CompilerServices;

// Preferences, the device token and the pipe are shared by the whole run.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvvoBex.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Runs before any test touches Preferences or SecureStorage, whose paths are fixed on first
    /// use, so no test reads or writes the real app data.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        var dir = Directory.CreateTempSubdirectory("evvobex-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(dir, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(dir, "data")).FullName);
    }
}
