/*
 * Spawns AI enemy ships, builds each one's block layout from a fixed per-type template, and tops
 * up the enemy count over time. SpawnForSystem seeds a Random from the system seed, so the same
 * system yields the same ship count, types and spawn positions. Each ship goes through
 * CreateAIShip, which uses the shared unseeded _random for facing and patrol target, so those vary
 * between runs. _spawnedShips holds the ships from the last SpawnForSystem plus any later
 * respawns, and Update reads it to decide whether to add another ship.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;
using StarmadeRemake.Combat;

namespace StarmadeRemake.AI;

/// <summary>
/// Spawns and despawns AI ships around solar systems.
/// </summary>
public class AISpawner
{
    private readonly ProjectileManager _projectileManager;
    /// <summary>
    /// Unseeded generator used for per-ship yaw, patrol targets and respawns, so these are not
    /// reproducible from the system seed.
    /// </summary>
    private readonly Random _random = new();
    /// <summary>
    /// Entries are removed only by the Clear in SpawnForSystem, so destroyed ships stay in the list
    /// and still count toward MaxAIShips in Update.
    /// </summary>
    private readonly List<AIShip> _spawnedShips = new();

    // Spawn configuration
    private const int MinEnemiesPerSystem = 2;
    private const int MaxEnemiesPerSystem = 6;
    private const float MinSpawnDistance = 500f;  // meters
    private const float MaxSpawnDistance = 3000f;
    /// <summary>
    /// Seconds accumulated since the last respawn check, advanced by Update.
    /// </summary>
    private float _respawnTimer;
    private const float RespawnCheckInterval = 30f;
    private const int MaxAIShips = 10;  // Hard cap across all systems

    public AISpawner(ProjectileManager projectileManager)
    {
        _projectileManager = projectileManager;
    }

    /// <summary>
    /// Spawn AI ships for a solar system.
    /// </summary>
    public List<AIShip> SpawnForSystem(SolarSystem system, Vector3 playerPosition)
    {
        var shipList = new List<AIShip>();
        // Replaces tracking of earlier ships; ships from a previous system are no longer counted
        // by Update.
        _spawnedShips.Clear();

        int seed = system.Seed;
        var rng = new Random(seed);

        // The upper bound of Random.Next is exclusive, so the +1 makes the count range 2 to 6
        // inclusive.
        int enemyCount = rng.Next(MinEnemiesPerSystem, MaxEnemiesPerSystem + 1);
        // The same rng is passed on so locations and ship types continue one deterministic
        // sequence from the seed.
        var spawnLocations = GetSpawnLocations(system, playerPosition, enemyCount, rng);

        foreach (var pos in spawnLocations)
        {
            var shipType = GetRandomShipType(rng);
            var aiShip = CreateAIShip(shipType, pos);
            shipList.Add(aiShip);
            _spawnedShips.Add(aiShip);
        }

        return shipList;
    }

    /// <summary>
    /// Get spawn locations: prefer planet surface, fall back to spherical distance.
    /// </summary>
    private List<Vector3> GetSpawnLocations(SolarSystem system, Vector3 playerPosition,
        int count, Random random)
    {
        var locations = new List<Vector3>();
        var planetBodies = new List<CelestialBody>();

        foreach (var body in system.Bodies)
        {
            // Only planets, moons and asteroids are spawn anchors; if the system has none, every
            // ship uses the player-centred fallback.
            if (body.BodyType == CelestialBodyType.Planet ||
                body.BodyType == CelestialBodyType.Moon ||
                body.BodyType == CelestialBodyType.Asteroid)
            {
                planetBodies.Add(body);
            }
        }

        for (int i = 0; i < count; i++)
        {
            Vector3 spawnPos;

            if (planetBodies.Count > 0)
            {
                // Spawn near a planet surface
                var body = planetBodies[random.Next(planetBodies.Count)];
                float bodyRadius = body.Radius;
                float minDist = bodyRadius + WorldConstants.MetersToWorld(MinSpawnDistance);
                float maxDist = bodyRadius + WorldConstants.MetersToWorld(MaxSpawnDistance);
                // Distance is measured from the body centre, so ships land between 500 m and 3000
                // m above the nominal radius.
                float dist = minDist + (float)random.NextDouble() * (maxDist - minDist);

                // The vertical component is scaled by 0.5 against 2 for the horizontals, so after
                // normalising, directions lean toward the body's horizontal plane.
                Vector3 offset = new(
                    (float)(random.NextDouble() - 0.5) * 2f,
                    (float)(random.NextDouble() - 0.5) * 0.5f,
                    (float)(random.NextDouble() - 0.5) * 2f);
                offset.Normalize();

                spawnPos = body.Position + offset * dist;

                // Make sure we are not inside the voxel world
                if (system.VoxelPlanets.Count > 0)
                {
                    foreach (var vp in system.VoxelPlanets)
                    {
                        if (vp.Body == body)
                        {
                            // Corrects positions that fall within 100 m of the voxel surface,
                            // which can be above the nominal radius, by re-placing the ship 600 m
                            // above the radius along the surface normal.
                            float alt = vp.GetAltitude(spawnPos);
                            if (alt < WorldConstants.MetersToWorld(100)) // Within 100m of surface
                            {
                                // Move away from surface
                                var planetNormal = vp.GetSurfaceNormal(spawnPos);
                                spawnPos = body.Position + planetNormal * (bodyRadius + WorldConstants.MetersToWorld(600f));
                            }
                            // Stops at the first voxel planet tied to this body; bodies without
                            // one skip the altitude check.
                            break;
                        }
                    }
                }
            }
            else
            {
                // Spawn spherical around player
                float dist = WorldConstants.MetersToWorld(MinSpawnDistance + (float)random.NextDouble() * MaxSpawnDistance);
                // Random heading on the horizontal plane; vertical offset is up to ±250 m around
                // the player's height.
                float angle = (float)random.NextDouble() * MathF.PI * 2f;
                float vert = (float)(random.NextDouble() - 0.5) * WorldConstants.MetersToWorld(500f);

                spawnPos = playerPosition + new Vector3(
                    MathF.Cos(angle) * dist,
                    vert,
                    MathF.Sin(angle) * dist);
            }

            locations.Add(spawnPos);
        }

        return locations;
    }

    /// <summary>
    /// Get random ship type weighted toward scout/fighter.
    /// </summary>
    private AIShipType GetRandomShipType(Random random)
    {
        // Weights are 50% Scout, 35% Fighter, 15% Gunship; for example a roll of 0.6 fails the
        // first test and passes the second, giving Fighter.
        float roll = (float)random.NextDouble();
        if (roll < 0.5f) return AIShipType.Scout;
        if (roll < 0.85f) return AIShipType.Fighter;
        return AIShipType.Gunship;
    }

    /// <summary>
    /// Create an AI ship with a template.
    /// </summary>
    private AIShip CreateAIShip(AIShipType type, Vector3 position)
    {
        var aiShip = new AIShip(type, _projectileManager);
        // Blocks are placed before position, turrets, health and mesh steps so those steps see the
        // finished layout.
        BuildShipTemplate(aiShip, type);

        aiShip.Ship.Position = position;
        // Only yaw is randomised; pitch and roll stay zero so ships start level.
        aiShip.Ship.Rotation = Quaternion.CreateFromYawPitchRoll(
            (float)_random.NextDouble() * MathF.PI * 2f, 0f, 0f);

        aiShip.InitializeTurrets();
        aiShip.RecalculateHealth();
        aiShip.MarkForMeshRebuild();

        // Set initial patrol target
        aiShip.AI.PatrolTarget = position + new Vector3(
            (float)(_random.NextDouble() - 0.5) * WorldConstants.MetersToWorld(500f),
            (float)(_random.NextDouble() - 0.5) * WorldConstants.MetersToWorld(100),
            (float)(_random.NextDouble() - 0.5) * WorldConstants.MetersToWorld(500f));

        return aiShip;
    }

    /// <summary>
    /// Build ship template voxel layout.
    /// </summary>
    private void BuildShipTemplate(AIShip aiShip, AIShipType type)
    {
        // Enum values without a case leave the ship with no blocks.
        switch (type)
        {
            case AIShipType.Scout:
                BuildScoutShip(aiShip.Ship);
                break;
            case AIShipType.Fighter:
                BuildFighterShip(aiShip.Ship);
                break;
            case AIShipType.Gunship:
                BuildGunshipShip(aiShip.Ship);
                break;
        }
    }

    /// <summary>
    /// Block types are given as numeric ids passed to Block.Create; coordinates are in the ship's
    /// local grid around the origin.
    /// </summary>
    private void BuildScoutShip(Ship ship)
    {
        ship.SetBlockAt(0, 0, 2, Block.Create(1));
        ship.SetBlockAt(0, 0, 1, Block.Create(1));
        ship.SetBlockAt(0, 0, 0, Block.Create(4));
        ship.SetBlockAt(-1, 0, 0, Block.Create(1));
        ship.SetBlockAt(1, 0, 0, Block.Create(1));
        ship.SetBlockAt(0, 1, 1, Block.Create(2));
        ship.SetBlockAt(0, 0, -1, Block.Create(3));
        ship.SetBlockAt(-1, 0, -1, Block.Create(3));
        ship.SetBlockAt(1, 0, -1, Block.Create(3));
        ship.SetBlockAt(-2, 0, 0, Block.Create(1));
        ship.SetBlockAt(2, 0, 0, Block.Create(1));
        ship.SetBlockAt(0, 1, 0, Block.Create(6));
    }

    private void BuildFighterShip(Ship ship)
    {
        for (int z = 1; z <= 3; z++)
            ship.SetBlockAt(0, 0, z, Block.Create(1));
        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 0; z++)
                ship.SetBlockAt(x, 0, z, Block.Create(1));
        // Written after the loop above, which already filled this cell, so the origin ends up with
        // a different block id.
        ship.SetBlockAt(0, 0, 0, Block.Create(4));
        ship.SetBlockAt(0, 1, 1, Block.Create(2));
        ship.SetBlockAt(0, 1, 0, Block.Create(2));
        ship.SetBlockAt(0, 0, -2, Block.Create(3));
        ship.SetBlockAt(-1, 0, -2, Block.Create(3));
        ship.SetBlockAt(1, 0, -2, Block.Create(3));
        // Skipping x == 0 keeps the block placed at the origin; x = ±1 rewrite cells the earlier
        // loop already set.
        for (int x = -3; x <= 3; x++)
            if (x != 0) ship.SetBlockAt(x, 0, 0, Block.Create(1));
        ship.SetBlockAt(-2, 1, 0, Block.Create(6));
        ship.SetBlockAt(2, 1, 0, Block.Create(6));
        ship.SetBlockAt(-3, 0, 1, Block.Create(1));
        ship.SetBlockAt(3, 0, 1, Block.Create(1));
    }

    private void BuildGunshipShip(Ship ship)
    {
        // Fills a 5×3×5 box of 75 cells before the detail blocks are placed over and around it.
        for (int x = -2; x <= 2; x++)
            for (int y = -1; y <= 1; y++)
                for (int z = -2; z <= 2; z++)
                    ship.SetBlockAt(x, y, z, Block.Create(1));
        // Placed after the box fill, which already wrote this origin cell.
        ship.SetBlockAt(0, 0, 0, Block.Create(4));
        ship.SetBlockAt(0, 0, 3, Block.Create(1));
        ship.SetBlockAt(0, 0, 4, Block.Create(1));
        ship.SetBlockAt(0, 1, 2, Block.Create(2));
        ship.SetBlockAt(-1, 1, 2, Block.Create(2));
        ship.SetBlockAt(1, 1, 2, Block.Create(2));
        for (int x = -2; x <= 2; x++)
        {
            // Two rows at z = -3, behind the box's rear face at z = -2.
            ship.SetBlockAt(x, 0, -3, Block.Create(3));
            ship.SetBlockAt(x, -1, -3, Block.Create(3));
        }
        ship.SetBlockAt(0, 2, 0, Block.Create(6));
        ship.SetBlockAt(-2, 2, 0, Block.Create(6));
        ship.SetBlockAt(2, 2, 0, Block.Create(6));
        ship.SetBlockAt(0, 2, -1, Block.Create(6));
        ship.SetBlockAt(0, -2, 0, Block.Create(6));
        ship.SetBlockAt(-3, 0, 0, Block.Create(1));
        ship.SetBlockAt(-3, 0, 1, Block.Create(1));
        ship.SetBlockAt(-3, 0, -1, Block.Create(1));
        ship.SetBlockAt(3, 0, 0, Block.Create(1));
        ship.SetBlockAt(3, 0, 1, Block.Create(1));
        ship.SetBlockAt(3, 0, -1, Block.Create(1));
    }

    /// <summary>
    /// Update spawning logic - respawn when enemies destroyed.
    /// </summary>
    public List<AIShip> Update(float dt, Vector3 playerPosition)
    {
        var newShips = new List<AIShip>();

        // The timer resets to zero rather than subtracting the interval, so any excess over 30 s
        // is dropped and at most one ship is added per check.
        _respawnTimer += dt;

        if (_respawnTimer >= RespawnCheckInterval)
        {
            _respawnTimer = 0f;

            int aliveCount = 0;
            foreach (var ship in _spawnedShips)
                if (!ship.IsDestroyed) aliveCount++;

            // Respawn if below threshold
            if (aliveCount < 2 && _spawnedShips.Count < MaxAIShips)
            {
                // Respawns go on a ring 6000 m from the player, beyond the range used for initial
                // spawns, with up to ±100 m vertical offset.
                float spawnDist = WorldConstants.MetersToWorld(6000f);
                float angle = (float)_random.NextDouble() * MathF.PI * 2f;

                Vector3 spawnPos = playerPosition + new Vector3(
                    MathF.Cos(angle) * spawnDist,
                    (float)(_random.NextDouble() - 0.5) * WorldConstants.MetersToWorld(200f),
                    MathF.Sin(angle) * spawnDist);

                var shipType = GetRandomShipType(_random);
                var aiShip = CreateAIShip(shipType, spawnPos);
                _spawnedShips.Add(aiShip);
                newShips.Add(aiShip);
            }
        }

        return newShips;
    }

    /// <summary>
    /// Read-only view of the live list, so it reflects later clears and additions.
    /// </summary>
    public IReadOnlyList<AIShip> SpawnedShips => _spawnedShips;
}
