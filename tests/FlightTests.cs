using Microsoft.Xna.Framework;
using StarmadeRemake.AI;
using StarmadeRemake.Combat;
using StarmadeRemake.Networking;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;
using Xunit;
using static Game.Tests.NetworkTests;

namespace Game.Tests;

public class FlightTests
{
    /// <summary>
    /// Flight sends SendWarpInitiate when an interstellar warp starts and SendWarpComplete when
    /// it ends. The other side must see the player leave its system while warping and come back
    /// at the arrival star afterwards.
    /// </summary>
    [Fact]
    public void WarpNewsMarksThePlayerWarpingThenArrived()
    {
        int port = FreeUdpPort();
        using var host = new NetworkManager();
        using var client = new NetworkManager();
        Assert.True(host.StartHost(port, galaxySeed: 42));
        Assert.True(client.Connect("127.0.0.1", port));
        Assert.True(PumpUntil(() => client.LocalPlayerId > 0 && host.PlayerCount == 2, host, client));

        var traveller = host.Players[client.LocalPlayerId];
        client.SendPlayerState(Vector3.Zero, Quaternion.Identity, Vector3.Zero, 0, 100);
        Assert.True(PumpUntil(() => traveller.CurrentStarSeed == 100, host, client));
        Assert.True(traveller.IsInSameSystem(100));

        client.SendWarpInitiate(200, new Vector3(5, 0, 0));
        Assert.True(PumpUntil(() => traveller.IsWarping, host, client));
        Assert.Equal(200, traveller.WarpTargetStarSeed);
        Assert.False(traveller.IsInSameSystem(100));

        var arrival = new Vector3(10, 20, 30);
        client.SendWarpComplete(200, arrival);
        Assert.True(PumpUntil(() => !traveller.IsWarping, host, client));
        Assert.Equal(200, traveller.CurrentStarSeed);
        Assert.Equal(arrival, traveller.Position);
        Assert.True(traveller.IsInSameSystem(200));

        // The host's own warp reaches the client the other way round.
        var hostSeenByClient = client.Players[0];
        host.SendWarpInitiate(300, Vector3.Zero);
        Assert.True(PumpUntil(() => hostSeenByClient.IsWarping, host, client));
        host.SendWarpComplete(300, Vector3.Zero);
        Assert.True(PumpUntil(() => !hostSeenByClient.IsWarping && hostSeenByClient.CurrentStarSeed == 300, host, client));
    }

    /// <summary>
    /// AI ships as the spawner makes them attack inside the attack range, evade inside the evade
    /// band or below 30 % health, and pursue farther out, turning their nose to the target in both
    /// pursuit and attack. Each ship is wrecked block by block so the next spawns; the type is
    /// random, so ten cover all.
    /// </summary>
    [Fact]
    public void AIShipsAttackEvadeAndPursueByRangeAndHealth()
    {
        var spawner = new AISpawner(new ProjectileManager());
        var target = new Ship();
        // Above the ship, so pitch as well as yaw must turn it.
        var dir = Vector3.Normalize(new Vector3(1, 1, 0));
        for (int n = 0; n < 10; n++)
        {
            var ai = Assert.Single(spawner.Update(30f, Vector3.Zero));
            ai.Target = target;
            AIState StateAt(float metres)
            {
                target.Position = ai.Ship.Position + dir * WorldConstants.MetersToWorld(metres);
                ai.Update(1f / 60f);
                return ai.AI.CurrentState;
            }
            // Every type attacks from 1750 m or nearer and evades inside 200 m or nearer.
            Assert.Equal(AIState.Attack, StateAt(1000f));
            Assert.Equal(AIState.Evade, StateAt(100f));
            for (int i = 0; i < 600; i++)
                Assert.Equal(AIState.Pursue, StateAt(10000f));
            Assert.True(Vector3.Dot(ai.Controller.GetForward(), dir) > 0.99f);
            // In Attack, well inside 3 km, the nose turns too: to a target 1 km off the other way.
            dir.X = -dir.X;
            for (int i = 0; i < 600; i++)
                Assert.Equal(AIState.Attack, StateAt(1000f));
            Assert.True(Vector3.Dot(ai.Controller.GetForward(), dir) > 0.99f);

            // One 10-damage hit per cell of the 7 x 5 x 8 box round every hull takes one block.
            for (int i = 0; i < 280; i++)
            {
                Assert.Equal(ai.HealthPercent < 0.3f ? AIState.Evade : AIState.Pursue, StateAt(10000f));
                var cell = new Vector3(i % 7 - 3, i / 7 % 5 - 2, i / 35 - 3) * ShipRenderer.RenderScale;
                ai.TakeDamage(10f, ai.Ship.Position + Vector3.Transform(cell, ai.Ship.Rotation));
            }
            Assert.True(ai.IsDestroyed);
        }
    }

    /// <summary>
    /// Bolts fired at an AI ship from all sides take its blocks until it is wrecked.
    /// </summary>
    [Fact]
    public void BoltsAtAnAIShipWreckIt()
    {
        var bolts = new ProjectileManager();
        var ai = Assert.Single(new AISpawner(bolts).Update(30f, Vector3.Zero));
        bolts.TargetShips.Add(ai.Ship);
        bolts.ShipToAIShip[ai.Ship] = ai;
        var random = new Random(1);
        for (int i = 0; i < 150 && !ai.IsDestroyed; i++)
        {
            var dir = Vector3.Normalize(new Vector3(random.NextSingle(), random.NextSingle(), random.NextSingle()) - new Vector3(0.5f));
            bolts.Spawn(ai.Ship.Position - dir * WorldConstants.MetersToWorld(300f), dir, WorldConstants.MetersToWorld(1000f), 25f, WorldConstants.MetersToWorld(2000f), Color.Red);
            for (int k = 0; k < 30; k++)
                bolts.Update(1f / 60f);
        }
        Assert.True(ai.IsDestroyed);
    }
}
