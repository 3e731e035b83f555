using System.Runtime.CompilerServices;

namespace Game.Tests;

/// <summary>
/// Runs once before any test. The game keeps saves, blueprints and settings under
/// ApplicationData, which on Linux is $XDG_CONFIG_HOME (else ~/.config), and the classes that use
/// it fix their folder in a static constructor; so the folder is pointed at a fresh temporary
/// directory before any of them is touched (kept if another initializer of this run already did).
/// The block catalogue is filled here once, as the game does at start: BlockDatabase.Initialize
/// marks itself done before it registers, so tests running in parallel could see it half filled.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>The ApplicationData folder of this test run.</summary>
    public static string ConfigHome => Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? "";

    [ModuleInitializer]
    internal static void Initialize()
    {
        if (!ConfigHome.StartsWith(Path.Combine(Path.GetTempPath(), "game-tests-")))
        {
            var folder = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }
        StarmadeRemake.Voxels.BlockDatabase.Initialize();
    }
}
