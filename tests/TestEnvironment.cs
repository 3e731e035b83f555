using System.Runtime.CompilerServices;
using Xunit;

// Several tests point the per-user folders (XDG_CONFIG_HOME) at a temporary directory, which is
// process-wide, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests;

/// <summary>
/// Runs once before any test. The game keeps saves, blueprints and settings under
/// ApplicationData, which on Linux is $XDG_CONFIG_HOME (else ~/.config), and the classes that use
/// it fix their folder in a static constructor; so the folder is pointed at a fresh temporary
/// directory before any of them is touched. The block catalogue is filled here once, as the game
/// does at start: BlockDatabase.Initialize marks itself done before it registers, so tests running
/// in parallel could otherwise see it half filled.
/// </summary>
internal static class TestEnvironment
{
    public static string ConfigHome { get; private set; } = "";

    [ModuleInitializer]
    internal static void Initialize()
    {
        ConfigHome = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        StarmadeRemake.Voxels.BlockDatabase.Initialize();
    }
}
