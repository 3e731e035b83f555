using System.Reflection;
using Microsoft.Xna.Framework;
using StarmadeRemake;
using StarmadeRemake.Core;
using StarmadeRemake.GameStates;
using StarmadeRemake.World;
using Xunit;

namespace Game.Tests;

/// <summary>
/// Starts the real game in a window (under Xvfb where there is no screen; .ci/run starts one) and
/// steps it frame by frame through every screen that the menu and flight keys lead to.
/// </summary>
public class StartTests
{
    private static void Frames(Game1 game, int count)
    {
        for (int i = 0; i < count; i++)
            game.RunOneFrame();
    }

    [Fact]
    public void GameStartsAndEveryScreenRunsFromFlight()
    {
        using var game = new Game1();
        Frames(game, 3);
        // The boot logo isn't there, so the boot screen hands over to the menu at once.
        Assert.IsType<MainMenuState>(game.StateManager.CurrentState);

        // Quick load (F9) at the menu, before the world is built, keeps the saved ship position.
        var quick = SaveManager.CreateSaveData(game.PlayerShip, Vector3.Zero, null, new Inventory(), "QuickSave_menu");
        quick.ShipPosition = new Vector3SaveData(new Vector3(0, 3000, 0));
        Assert.True(SaveManager.Save(quick));
        typeof(Game1).GetMethod("PerformQuickLoad", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(game, null);
        Assert.NotNull(game.Galaxy);
        Assert.Equal(new Vector3(0, 3000, 0), game.PlayerShip.Position);

        // NEW GAME, as the menu item does it.
        game.StateManager.SwitchToImmediate<FlightModeState>();
        Frames(game, 5);
        Assert.IsType<FlightModeState>(game.StateManager.CurrentState);
        Assert.NotNull(game.PlayerShip);
        // The system's own AI set, 2 to 6 ships, is there from the start, each just above a body
        // other than the star; the player's turrets list each one as a target.
        var targets = game.PlayerShip.TurretController!.PotentialTargets;
        Assert.InRange(targets.Count, 2, 6);
        Assert.All(targets, t => Assert.Contains(game.Galaxy.ActiveSystem.Bodies, b => b.BodyType != CelestialBodyType.Star
            && b.GetDistanceToSurface(t.Position) < WorldConstants.MetersToWorld(10000)));

        void Visit<T>() where T : class, IGameState
        {
            game.StateManager.SwitchTo<T>();
            Frames(game, 4);
            Assert.IsType<T>(game.StateManager.CurrentState);
            game.StateManager.SwitchTo<FlightModeState>();
            Frames(game, 2);
            Assert.IsType<FlightModeState>(game.StateManager.CurrentState);
        }

        Visit<EVAModeState>();
        Visit<BuildModeState>();
        Visit<GalaxyMapState>();
        Visit<SolarSystemMapState>();
        Visit<UniverseMapState>();

        // Flight in a black-hole and a pulsar system, arrived at as a warp does; their frames draw
        // extra passes and must still be presented.
        foreach (var type in new[] { StarType.BlackHole, StarType.Pulsar })
        {
            game.Galaxy.WarpTo(game.Galaxy.Stars.First(s => s.Type == type));
            Frames(game, 3);
            Assert.Equal(type, game.Galaxy.ActiveStar?.Type);
        }

        // CONTINUE's load finds the saved star itself, not the first star of the same name.
        var second = game.Galaxy.Stars.GroupBy(s => s.Name).First(g => g.Count() > 1).ElementAt(1);
        game.Galaxy.WarpTo(second);
        var save = SaveManager.CreateSaveData(game.PlayerShip, game.Galaxy.PlayerGalaxyPosition, second, new Inventory(), "SameName");
        Assert.True(SaveManager.Save(save));
        game.Galaxy.WarpTo(game.Galaxy.Stars[0]);
        Assert.True(game.LoadGame(SaveManager.GetSavePath("SameName")));
        Assert.Same(second, game.Galaxy.ActiveStar);

        game.StateManager.SwitchTo<SettingsMenuState>();
        Frames(game, 3);
        Assert.IsType<SettingsMenuState>(game.StateManager.CurrentState);
        game.StateManager.SwitchTo<MultiplayerMenuState>();
        Frames(game, 3);
        Assert.IsType<MultiplayerMenuState>(game.StateManager.CurrentState);
    }
}
