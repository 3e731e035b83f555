using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace StarmadeRemake.World
{
    /// <summary>
    /// Represents the observable universe with all galaxies
    /// </summary>
    public class Universe
    {
        // Universe properties
        public string Name { get; set; } = "Observable Universe";
        public int Seed { get; private set; }
        public float Radius { get; private set; }

        // Galaxy storage
        public List<GalaxyData> Galaxies { get; } = new();
        /// <summary>
        /// Must stay in step with Galaxies and the spatial grid; Generate adds each galaxy to all
        /// three.
        /// </summary>
        private Dictionary<int, GalaxyData> _galaxiesById = new();

        // Spatial hash grid for efficient spatial queries
        private Dictionary<Voxels.Point3, List<GalaxyData>> _spatialGrid = new();
        /// <summary>
        /// Cells are 10 units across; query radius is converted to a cell count using this size.
        /// </summary>
        private const float CellSize = 10f; // universe units per cell

        // Player location
        public GalaxyData HomeGalaxy { get; private set; }
        public Galaxy CurrentGalaxy { get; private set; }
        public GalaxyData CurrentGalaxyData { get; private set; }
        public Vector3 PlayerUniversePosition { get; set; }

        // Hyperwarp state
        public GalaxyData HyperwarpTarget { get; set; }
        public bool IsHyperwarping { get; set; } = false;
        public float HyperwarpProgress { get; set; } = 0f; // 0 to 1
        public float HyperwarpCharge { get; set; } = 0f; // 0 to 1 (charge before engaging)
        public bool IsChargingHyperwarp { get; set; } = false;
        public const float HyperwarpChargeTime = 10f; // seconds to fully charge
        public const float HyperwarpTransitionTime = 5f; // seconds for transition animation

        // Scale conversion
        public const float MegaparsecToVisual = 100f; // 1 megaparsec = 100 visual units
        public const float GalaxyDetailDistance = 5f; // show full star systems when within 5 megaparsecs
        public const float MaxRenderDistance = 100f; // maximum galaxy render distance

        /// <summary>
        /// Generate a universe with spatially distributed galaxies
        /// </summary>
        public static Universe Generate(int seed, int galaxyCount = 75)
        {
            var universe = new Universe { Seed = seed };
            // All galaxy positions come from this generator, so the same seed gives the same
            // layout.
            var random = new Random(seed);

            float maxRadius = 50f; // Universe is compressed but preserves proportionality
            universe.Radius = maxRadius;

            // Player's home galaxy (Milky Way equivalent) - ALWAYS first
            var homePosition = new Vector3(
                (float)(random.NextDouble() - 0.5) * 10f, // Slightly off-center
                (float)(random.NextDouble() - 0.5) * 5f,
                (float)(random.NextDouble() - 0.5) * 10f
            );

            // Offset from the base seed so the home galaxy's contents differ from other galaxies
            // with nearby seeds.
            int homeSeed = seed + 999999;
            var homeGalaxy = GalaxyData.Generate(0, homePosition, homeSeed);
            homeGalaxy.Type = GalaxyType.BarredSpiral; // Force Milky Way to be barred spiral
            homeGalaxy.Name = "Milky Way";
            homeGalaxy.IsHomeGalaxy = true;
            homeGalaxy.Visited = true;
            // These fields override what GalaxyData.Generate produced, so they must come after
            // that call.
            homeGalaxy.Radius = 2500f; // Fixed size: 25 megaparsecs
            homeGalaxy.EstimatedStarCount = 8000; // Fixed star count (rich galaxy)
            homeGalaxy.PrimaryColor = new Color(200, 210, 240);
            homeGalaxy.SecondaryColor = new Color(255, 230, 200);
            universe.Galaxies.Add(homeGalaxy);
            universe._galaxiesById[homeGalaxy.Id] = homeGalaxy;
            universe.AddToSpatialGrid(homeGalaxy);
            universe.HomeGalaxy = homeGalaxy;

            // Generate remaining galaxies
            for (int i = 1; i < galaxyCount; i++)
            {
                Vector3 position = Vector3.Zero;
                bool validPosition = false;
                int attempts = 0;

                // After 50 failed attempts the last candidate is used anyway, so two galaxies can
                // end up closer than 1.5 units.
                while (!validPosition && attempts < 50)
                {
                    attempts++;

                    // Spherical distribution
                    float r = MathF.Pow((float)random.NextDouble(), 0.5f) * maxRadius;
                    float theta = (float)random.NextDouble() * MathF.PI * 2f;
                    // Acos of a uniform value in [-1, 1] spreads directions evenly over the sphere
                    // instead of clustering at the poles.
                    float phi = MathF.Acos(2f * (float)random.NextDouble() - 1f);

                    float compressionY = 0.6f;

                    // The compression is applied to Y, flattening the distribution vertically to
                    // 60%.
                    position = new Vector3(
                        r * MathF.Sin(phi) * MathF.Cos(theta),
                        r * MathF.Cos(phi) * compressionY,
                        r * MathF.Sin(phi) * MathF.Sin(theta)
                    );

                    // Simple spacing check against existing galaxies
                    validPosition = true;
                    foreach (var g in universe.Galaxies)
                    {
                        if (Vector3.Distance(g.UniversePosition, position) < 1.5f)
                        {
                            validPosition = false;
                            break;
                        }
                    }
                }

                // Create galaxy
                float distFromCenter = position.Length();
                // 1 at the centre and 0 at or beyond maxRadius; e.g. distance 10 gives 0.8, which
                // counts as near centre.
                float normalizedDist = 1f - MathHelper.Clamp(distFromCenter / maxRadius, 0f, 1f);

                // The multiplier gives each galaxy index a distinct seed offset from the universe
                // seed.
                int galaxySeed = seed + i * 7919;
                // The same generator also feeds GetTypeProperties, so the type roll and the size
                // draws come from one sequence.
                var typeRandom = new Random(galaxySeed);
                float typeChance = (float)typeRandom.NextDouble();

                GalaxyType type;
                if (normalizedDist > 0.7f) // Near center
                {
                    if (typeChance < 0.35f) type = GalaxyType.Elliptical;
                    else if (typeChance < 0.55f) type = GalaxyType.Spiral;
                    else if (typeChance < 0.75f) type = GalaxyType.BarredSpiral;
                    else if (typeChance < 0.9f) type = GalaxyType.Dwarf;
                    else type = GalaxyType.Irregular;
                }
                else if (normalizedDist > 0.3f) // Mid radius
                {
                    if (typeChance < 0.3f) type = GalaxyType.Spiral;
                    else if (typeChance < 0.55f) type = GalaxyType.BarredSpiral;
                    else if (typeChance < 0.7f) type = GalaxyType.Elliptical;
                    else if (typeChance < 0.85f) type = GalaxyType.Irregular;
                    else type = GalaxyType.Dwarf;
                }
                else // Far from center
                {
                    if (typeChance < 0.35f) type = GalaxyType.Dwarf;
                    else if (typeChance < 0.55f) type = GalaxyType.Irregular;
                    else if (typeChance < 0.75f) type = GalaxyType.Spiral;
                    else if (typeChance < 0.9f) type = GalaxyType.BarredSpiral;
                    else type = GalaxyType.Elliptical;
                }

                var galaxy = GalaxyData.Generate(i, position, galaxySeed);
                galaxy.Type = type;

                var (radius, estimatedStars, primaryColor, secondaryColor) = GetTypeProperties(type, typeRandom);
                galaxy.Radius = radius;
                galaxy.EstimatedStarCount = estimatedStars;
                galaxy.PrimaryColor = primaryColor;
                galaxy.SecondaryColor = secondaryColor;

                universe.Galaxies.Add(galaxy);
                universe._galaxiesById[galaxy.Id] = galaxy;
                universe.AddToSpatialGrid(galaxy);
            }

            return universe;
        }

        /// <summary>
        /// Get galaxy properties based on type - realistic scaling
        /// Radius is in visual units where 1 megaparsec = 100 units
        /// Galaxies should be MUCH larger than solar systems
        /// </summary>
        private static (float radius, int stars, Color primaryColor, Color secondaryColor) GetTypeProperties(GalaxyType type, Random random)
        {
            // Realistic sizes: galaxies should span hundreds to thousands of visual units
            // A solar system might be ~50 units, galaxies should be 1000-3000+ units
            
            switch (type)
            {
                case GalaxyType.Spiral:
                    return (
                        2000f + (float)random.NextDouble() * 1000f, // Large distinct spiral
                        6000 + random.Next(4000),
                        new Color(180, 190, 220), // Bright blue-white core
                        new Color(220, 200, 255)  // Purple arms
                    );

                case GalaxyType.BarredSpiral:
                    return (
                        2200f + (float)random.NextDouble() * 1200f, // Even larger
                        7000 + random.Next(4000),
                        new Color(200, 195, 210), // Bright center
                        new Color(255, 220, 180)  // Warm arms
                    );

                case GalaxyType.Elliptical:
                    return (
                        1500f + (float)random.NextDouble() * 2000f, // Medium-large roundish
                        8000 + random.Next(7000), // High star density
                        new Color(255, 220, 180), // Orange-yellow
                        new Color(255, 200, 150)  // Redder toward edges
                    );

                case GalaxyType.Irregular:
                    return (
                        1000f + (float)random.NextDouble() * 1000f, // Medium, irregular
                        2000 + random.Next(3000),
                        new Color(180, 200, 255), // Blue-white
                        new Color(255, 180, 220)  // Pink regions
                    );

                case GalaxyType.Dwarf:
                    return (
                        400f + (float)random.NextDouble() * 600f, // Small but still visible
                        500 + random.Next(1500),
                        new Color(200, 180, 160), // Faint orange
                        new Color(180, 160, 140)  // Fades out
                    );

                default:
                    return (2000f, 5000, Color.White, Color.LightGray);
            }
        }

        /// <summary>
        /// Add galaxy to spatial grid
        /// </summary>
        private void AddToSpatialGrid(GalaxyData galaxy)
        {
            var cellCoord = GetCellCoord(galaxy.UniversePosition);
            if (!_spatialGrid.ContainsKey(cellCoord))
            {
                _spatialGrid[cellCoord] = new List<GalaxyData>();
            }
            _spatialGrid[cellCoord].Add(galaxy);
        }

        /// <summary>
        /// Get grid cell coordinate for a position
        /// </summary>
        private Voxels.Point3 GetCellCoord(Vector3 position)
        {
            // Floor rather than a cast keeps negative coordinates in the correct cell; e.g. X = -3
            // maps to cell -1, not 0.
            return new Voxels.Point3(
                (int)MathF.Floor(position.X / CellSize),
                (int)MathF.Floor(position.Y / CellSize),
                (int)MathF.Floor(position.Z / CellSize)
            );
        }

        /// <summary>
        /// Get galaxies near a position (efficient spatial query)
        /// </summary>
        public IEnumerable<GalaxyData> GetGalaxiesNear(Vector3 universePosition, float radius)
        {
            var centerCell = GetCellCoord(universePosition);
            // One extra ring of cells is searched beyond the radius; results are then filtered by
            // exact distance, so the margin only costs lookups.
            int cellRadius = (int)MathF.Ceiling(radius / CellSize) + 1;

            for (int dx = -cellRadius; dx <= cellRadius; dx++)
            for (int dy = -cellRadius; dy <= cellRadius; dy++)
            for (int dz = -cellRadius; dz <= cellRadius; dz++)
            {
                var checkCell = new Voxels.Point3(
                    centerCell.X + dx,
                    centerCell.Y + dy,
                    centerCell.Z + dz
                );

                // Cells are only created when a galaxy lands in them, so most lookups miss.
                if (_spatialGrid.TryGetValue(checkCell, out var galaxies))
                {
                    foreach (var galaxy in galaxies)
                    {
                        float dist = Vector3.Distance(galaxy.UniversePosition, universePosition);
                        if (dist <= radius)
                        {
                            yield return galaxy;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get galaxy by ID
        /// </summary>
        public GalaxyData GetGalaxyById(int id)
        {
            return _galaxiesById.TryGetValue(id, out var galaxy) ? galaxy : null;
        }

        /// <summary>
        /// Get nearest galaxy to position
        /// </summary>
        public GalaxyData GetNearestGalaxy(Vector3 universePosition)
        {
            GalaxyData nearest = null;
            float nearestDist = float.MaxValue;

            // Start with small radius and expand if needed
            float[] searchRadii = new[] { 5f, 20f, 50f, this.Radius };

            foreach (float radius in searchRadii)
            {
                foreach (var galaxy in GetGalaxiesNear(universePosition, radius))
                {
                    float dist = Vector3.Distance(galaxy.UniversePosition, universePosition);
                    if (dist < nearestDist)
                    {
                        nearestDist = dist;
                        nearest = galaxy;
                    }
                }

                // Stopping only when the best match is inside half the radius avoids returning a
                // galaxy when a closer one might sit just outside the searched cells. If none is
                // found at any radius, null is returned.
                if (nearest != null && nearestDist < radius * 0.5f)
                    break; // Found nearby galaxy, no need to search further
            }

            return nearest;
        }

        /// <summary>
        /// Initialize - load home galaxy
        /// </summary>
        public void Initialize()
        {
            if (HomeGalaxy != null)
            {
                // Pass false for isHyperwarpArrival to ensure player spawns in default location
                LoadGalaxy(HomeGalaxy, false);
                PlayerUniversePosition = HomeGalaxy.UniversePosition;
            }
        }

        /// <summary>
        /// Load a galaxy - only generates star metadata, NOT full star systems
        /// Solar systems are generated when player enters them via hyperwarp
        /// </summary>
        public void LoadGalaxy(GalaxyData galaxyData, bool isHyperwarpArrival = false)
        {
            if (CurrentGalaxy != null)
            {
                // The previous galaxy is disposed before generating the next, so only one Galaxy
                // is held at a time.
                UnloadCurrentGalaxy();
            }

            // Regenerated from the seed every time, so reloading the same galaxy rebuilds the same
            // stars.
            CurrentGalaxy = Galaxy.Generate(galaxyData.Seed, galaxyData.EstimatedStarCount, galaxyData.Type);
            CurrentGalaxy.Name = galaxyData.Name;
            CurrentGalaxyData = galaxyData;
            galaxyData.LoadedGalaxy = CurrentGalaxy;
            galaxyData.Visited = true;

            if (isHyperwarpArrival && CurrentGalaxy.Stars.Count > 0)
            {
                // For hyperwarp arrivals, pick a random star and generate its solar system
                var random = new Random(galaxyData.Seed + Environment.TickCount);
                var randomStar = CurrentGalaxy.Stars[random.Next(CurrentGalaxy.Stars.Count)];
                randomStar.Visited = true;

                // Generate the solar system for this star (only when player enters it)
                CurrentGalaxy.LoadSolarSystem(randomStar);

                // Set player position to this star
                CurrentGalaxy.PlayerGalaxyPosition = randomStar.GalaxyPosition;
            }
            else
            {
                // For default/local travel: just initialize galaxy structure
                // Solar systems will load when player clicks on stars or enters them
                CurrentGalaxy.Initialize();
            }

            // Set on both paths, so the player's universe position always snaps to the loaded
            // galaxy's position.
            PlayerUniversePosition = galaxyData.UniversePosition;
        }

        /// <summary>
        /// Unload current galaxy
        /// </summary>
        public void UnloadCurrentGalaxy()
        {
            if (CurrentGalaxy != null)
            {
                CurrentGalaxy.Dispose();
                if (CurrentGalaxyData != null)
                {
                    // Clearing the back-reference lets the galaxy data no longer point at a
                    // disposed Galaxy.
                    CurrentGalaxyData.LoadedGalaxy = null;
                }
                CurrentGalaxy = null;
                CurrentGalaxyData = null;
            }
        }

        /// <summary>
        /// Update universe
        /// </summary>
        public void Update(Vector3 playerWorldPosition, float deltaTime)
        {
            // Update hyperwarp charge
            if (IsChargingHyperwarp && HyperwarpTarget != null)
            {
                // At 10 seconds to charge, a 0.1 second frame adds 0.01; the value is clamped at
                // 1.
                HyperwarpCharge += deltaTime / HyperwarpChargeTime;
                HyperwarpCharge = MathHelper.Clamp(HyperwarpCharge, 0f, 1f);
            }
            else if (!IsChargingHyperwarp && HyperwarpCharge > 0f)
            {
                // Discharge if not charging
                HyperwarpCharge -= deltaTime / (HyperwarpChargeTime * 2f);
                HyperwarpCharge = MathF.Max(0f, HyperwarpCharge);
            }

            // Update hyperwarp transition
            if (IsHyperwarping && HyperwarpTarget != null)
            {
                HyperwarpProgress += deltaTime / HyperwarpTransitionTime;
                // Completion happens on the frame progress reaches 1, which clears the target and
                // loads the destination before the galaxy update below runs.
                if (HyperwarpProgress >= 1f)
                {
                    CompleteHyperwarp();
                }
            }

            // Update current galaxy
            CurrentGalaxy?.Update(playerWorldPosition, deltaTime);
        }

        /// <summary>
        /// Start charging hyperwarp
        /// </summary>
        public void StartHyperwarpCharge()
        {
            if (HyperwarpTarget != null && !IsHyperwarping)
            {
                IsChargingHyperwarp = true;
            }
        }

        /// <summary>
        /// Stop charging hyperwarp
        /// </summary>
        public void StopHyperwarpCharge()
        {
            IsChargingHyperwarp = false;
        }

        /// <summary>
        /// Engage hyperwarp
        /// </summary>
        public bool EngageHyperwarp()
        {
            // Requires a full charge; charging stops on engage so the charge is kept until
            // CompleteHyperwarp resets it.
            if (HyperwarpTarget == null || HyperwarpCharge < 1f || IsHyperwarping)
                return false;

            IsHyperwarping = true;
            HyperwarpProgress = 0f;
            IsChargingHyperwarp = false;

            // Unload current star system
            CurrentGalaxy?.UnloadSolarSystem();

            return true;
        }

        /// <summary>
        /// Complete hyperwarp transition
        /// </summary>
        private void CompleteHyperwarp()
        {
            if (HyperwarpTarget == null) return;

            // Captured before HyperwarpTarget is cleared, since LoadGalaxy needs it afterwards.
            var target = HyperwarpTarget;
            IsHyperwarping = false;
            HyperwarpProgress = 0f;
            HyperwarpCharge = 0f;
            HyperwarpTarget = null;

            // Load new galaxy
            LoadGalaxy(target, true);
        }

        /// <summary>
        /// Cancel hyperwarp
        /// </summary>
        public void CancelHyperwarp()
        {
            if (IsHyperwarping)
            {
                IsHyperwarping = false;
                HyperwarpProgress = 0f;

                // Re-initialize the current galaxy
                CurrentGalaxy?.Initialize();
            }

            HyperwarpTarget = null;
            HyperwarpCharge = 0f;
            IsChargingHyperwarp = false;
        }

        /// <summary>
        /// Set hyperwarp target
        /// </summary>
        public void SetHyperwarpTarget(GalaxyData target)
        {
            // Targeting the current galaxy clears the target but leaves charge and charging state
            // as they were.
            if ((object)target == CurrentGalaxyData)
            {
                HyperwarpTarget = null;
                return;
            }

            HyperwarpTarget = target;
            // Choosing a new target discards any existing charge.
            HyperwarpCharge = 0f;
            IsChargingHyperwarp = false;
        }

        /// <summary>
        /// Get distance to a galaxy
        /// </summary>
        public float GetDistanceToGalaxy(GalaxyData galaxy)
        {
            return Vector3.Distance(PlayerUniversePosition, galaxy.UniversePosition);
        }

        public void Dispose()
        {
            UnloadCurrentGalaxy();
        }
    }
}
