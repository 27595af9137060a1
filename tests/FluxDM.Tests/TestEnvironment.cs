using System.Runtime.CompilerServices;

namespace FluxDM.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Every test, and every host process a test starts, keeps DataDir (settings, log, key, list)
    /// in a folder of its own instead of the user's.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Path.Combine(Path.GetTempPath(), "dortano-tests-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }

    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dortano-tests-" + Environment.ProcessId, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>The tests that use AppInfo.PipeName run one at a time.</summary>
[CollectionDefinition("Pipe", DisableParallelization = true)]
public sealed class PipeCollection;
