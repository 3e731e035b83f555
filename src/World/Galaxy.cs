using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StarmadeRemake.Voxels;

namespace StarmadeRemake.World
{
    /// <summary>
    /// Owns the generated stars, nebulae and wormhole links, a spatial grid for neighbour queries,
    /// the loaded solar system, and the player's position in light-years. Every generation step
    /// draws from one seeded Random, so the order of the draws decides the layout. Reordering,
    /// adding or removing any draw changes every galaxy built from the same seed.
    /// </summary>
    public class Galaxy
    {
        public List<StarData> Stars { get; } = new();
        /// <summary>
        /// Keyed by StarData.Id. The central black hole is -1 and generated stars are 0 to
        /// starCount-1.
        /// </summary>
        private Dictionary<int, StarData> _starsById = new Dictionary<int, StarData>();
        public List<NebulaData> Nebulae { get; } = new();
        public string Name { get; set; } = "Milky Way";
        public GalaxyType Type { get; private set; } = GalaxyType.BarredSpiral;
        
        // Spatial grid optimization for fast star lookup
        private Dictionary<Point3, List<StarData>> _spatialGrid = new();
        /// <summary>
        /// Grid cell edge in galaxy units. GetCellCoord and GetStarsNear both depend on it, and the
        /// dwarf bulge radius reuses it.
        /// </summary>
        private const float CellSize = 50f;
        /// <summary>
        /// Starts at zero, so the first Update rebuilds the grid straight away.
        /// </summary>
        private float _spatialGridRebuildTimer = 0f;
        
        // Star positions
        public StarData? HomeStar { get; private set; }
        public SolarSystem? ActiveSystem { get; private set; }
        public StarData? ActiveStar { get; private set; }
        public StarData? WarpTarget { get; set; }
        public bool IsWarping { get; set; }
        public float WarpProgress { get; set; }

        // Player's galaxy position (maintained across warps)
        public Vector3 PlayerGalaxyPosition { get; set; }

        public int Seed { get; private set; }
        public float Radius { get; private set; }

        public float GalacticTime { get; private set; }
        
        /// <summary>
        /// Example: at 0.01, 100 real seconds advance GalacticTime by 1.
        /// </summary>
        public float GalacticTimeScale { get; set; } = 0.01f; // Galactic time advanced per real second

        /// <summary>
        /// The middle tuple slot is filled from the currentStarSeed argument of
        /// UpdateRemotePlayerPosition.
        /// </summary>
        public Dictionary<int, (Vector3 position, int sector, bool isWarping)> RemotePlayerPositions { get; } = new Dictionary<int, (Vector3, int, bool)>();

        /// <summary>
        /// World units per light-year. Update divides by it and GetLocalSystemPosition multiplies
        /// by it, so the two conversions stay inverse to each other.
        /// </summary>
        public const float LightYearToWorld = 9.461e10f;
        /// <summary>
        /// Distance in light-years at which Update loads the nearest star's system.
        /// </summary>
        public const float SystemLoadDistance = 1.1f;
        public const float SystemUnloadDistance = 1f;

        /// <summary>
        /// Builds the whole galaxy from the seed. Order matters: the central black hole, then the
        /// stars, then the home star, then nebulae, then wormholes. The wormhole step skips the
        /// home star, so the home star must already be chosen.
        /// </summary>
        public static Galaxy Generate(int seed, int starCount = 8000, GalaxyType type = GalaxyType.BarredSpiral)
        {
            var galaxy = new Galaxy { Seed = seed, Type = type };
            var random = new Random(seed);
            // The Spiral, Elliptical, Irregular and Dwarf parameters draw from the same Random, so
            // these draws come before any star position.
            var parameters = GetGalaxyParameters(type, starCount, random);

            float radius = parameters.Radius;
            float diskScaleLength = parameters.DiskScaleLength;
            float diskHeight = parameters.DiskHeight;
            float diskMinThickness = parameters.DiskMinThickness;
            int armCount = parameters.ArmCount;
            int secondaryArmCount = parameters.SecondaryArmCount;
            float armTightness = parameters.ArmTightness;
            float armWidth = parameters.ArmWidth;
            float armFalloffPower = parameters.ArmFalloffPower;
            float barLength = parameters.BarLength;
            float barWidth = parameters.BarWidth;
            float barAngle = parameters.BarAngle;
            galaxy.Radius = radius;

            float bulgeRadius = parameters.BulgeRadius;
            float bulgeFraction = parameters.BulgeFraction;
            float haloFraction = parameters.HaloFraction;
            float barFraction = parameters.BarFraction;
            float armFraction = parameters.ArmFraction;

            // Create Sagittarius A* (Super Massive Black Hole) at the center
            var centralBlackHole = new StarData
            {
                Id = -1,
                Name = "Sagittarius A*",
                GalaxyPosition = Vector3.Zero,
                BaseGalaxyPosition = Vector3.Zero, // Stays at galaxy center
                Type = StarType.BlackHole,
                Seed = seed + 999999,
                Color = new Color(10, 10, 20), // Very dark blue/purple color for SMBH
                Temperature = 0f,
                Luminosity = 0f,
                Radius = 15f,
                PlanetCount = 0,
                IsSupermassiveBlackHole = true
            };
            centralBlackHole.InitializeOrbitalParameters();
            galaxy.Stars.Add(centralBlackHole);
            galaxy._starsById[centralBlackHole.Id] = centralBlackHole;
            galaxy.AddToSpatialGrid(centralBlackHole);

            // After this many rejected samples the last sample is pushed aside and accepted.
            const int maxAttempts = 9;

            for (int i = 0; i < starCount; i++)
            {
                Vector3 position = Vector3.Zero;
                bool valid = false;

                for (int attempt = 0; attempt < maxAttempts && !valid; attempt++)
                {
                    // One draw picks the component. The fractions are compared as running totals.
                    // BarredSpiral example: halo below 0.02, bulge below 0.07, bar below 0.22,
                    // arms below 0.82, and the remaining 18% become disk field stars.
                    double componentSelector = random.NextDouble();

                    if (type == GalaxyType.Elliptical)
                    {
                        // Elliptical galaxies only use the halo fraction. Everything past it
                        // samples the de Vaucouleurs body, and the bar and arm fractions play no
                        // part.
                        if (componentSelector < haloFraction)
                        {
                            position = SampleSphericalShell(random, radius * 1.2f, 1.5f);
                        }
                        else
                        {
                            float sr = SampleDeVaucouleurs(random, radius * 0.5f);
                            float aa = (float)(random.NextDouble() * MathF.PI * 2);
                            // Taking acos of a uniform value in [-1,1] gives a polar angle that is
                            // uniform over the sphere rather than bunched at the poles.
                            float ba = MathF.Acos(2f * (float)random.NextDouble() - 1f);
                            // Y is squashed by 0.7 to 1.0, which makes the body oblate along the
                            // vertical axis.
                            float oblateness = 0.7f + (float)random.NextDouble() * 0.3f;
                            position = new Vector3(sr * MathF.Sin(ba) * MathF.Cos(aa), sr * MathF.Cos(ba) * oblateness, sr * MathF.Sin(ba) * MathF.Sin(aa));
                        }
                    }
                    else if (type == GalaxyType.Irregular)
                    {
                        position = SampleIrregularStar(random, radius, diskHeight);
                    }
                    else if (type == GalaxyType.Dwarf)
                    {
                        // Dwarfs split 50/50 between a squashed sphere and irregular fragments,
                        // and ignore the parameter fractions.
                        if (componentSelector < 0.5)
                        {
                            // Radius is a uniform value times the square root of another uniform
                            // value, so the stars concentrate toward the centre.
                            float sr = (float)random.NextDouble() * radius * MathF.Pow((float)random.NextDouble(), 0.5f);
                            float aa = (float)(random.NextDouble() * MathF.PI * 2);
                            float ba = MathF.Acos(2f * (float)random.NextDouble() - 1f);
                            position = new Vector3(sr * MathF.Sin(ba) * MathF.Cos(aa), sr * MathF.Cos(ba) * 0.7f, sr * MathF.Sin(ba) * MathF.Sin(aa));
                        }
                        else
                        {
                            position = SampleIrregularStar(random, radius, diskHeight * 0.6f);
                        }
                    }
                    else
                    {
                        if (componentSelector < haloFraction)
                        {
                            position = SampleSphericalShell(random, radius * 1.6f, 2.0f);
                        }
                        else if (componentSelector < haloFraction + bulgeFraction)
                        {
                            float sr = SampleDeVaucouleurs(random, bulgeRadius);
                            float aa = (float)(random.NextDouble() * MathF.PI * 2);
                            float ba = MathF.Acos(2f * (float)random.NextDouble() - 1f);
                            const float bulgeOblateness = 0.65f;
                            position = new Vector3(sr * MathF.Sin(ba) * MathF.Cos(aa), sr * MathF.Cos(ba) * bulgeOblateness, sr * MathF.Sin(ba) * MathF.Sin(aa));
                        }
                        else if (componentSelector < haloFraction + bulgeFraction + barFraction)
                        {
                            position = SampleBarStar(random, barLength, barWidth, barAngle, diskHeight * 0.35f);
                        }
                        else if (componentSelector < haloFraction + bulgeFraction + barFraction + armFraction)
                        {
                            position = SampleSpiralArmStar(random, radius, diskScaleLength, diskHeight, diskMinThickness, armCount, secondaryArmCount, armTightness, armWidth, armFalloffPower);
                        }
                        else
                        {
                            position = SampleDiskFieldStar(random, radius, diskScaleLength, diskHeight, diskMinThickness);
                        }
                    }

                    float r = position.Length();
                    // Required spacing shrinks outward: 30 at the centre, 17.5 at half radius, and
                    // 5 at or beyond the edge. The ratio is clamped, so halo stars past the radius
                    // use 5.
                    float minSpacingForRadius = MathHelper.Lerp(30f, 5f, Math.Clamp(r / radius, 0f, 1f));
                    valid = IsPositionValid(galaxy, position, minSpacingForRadius);

                    // The pushed position is accepted as is and is not checked again against the
                    // spacing.
                    if (!valid && attempt == maxAttempts - 1)
                    {
                        position = PushStarAway(galaxy, position, minSpacingForRadius, random);
                        valid = true;
                    }
                }

                // The star seed depends only on the galaxy seed and the index. Example: seed 7
                // gives star 2 the seed 62681. Large values wrap in unchecked int arithmetic.
                int starSeed = seed + i * 31337;
                var star = StarData.Generate(i, position, starSeed);
                
                // Store the base position (before orbital motion)
                star.BaseGalaxyPosition = position;

                // Initialize orbital parameters for this star
                star.InitializeOrbitalParameters();

                galaxy.Stars.Add(star);
                galaxy._starsById[star.Id] = star;

                // Add to spatial grid
                galaxy.AddToSpatialGrid(star);
            }

            // Home star is preferably near galaxy center (around the SMBH)
            // and has special properties
            galaxy.HomeStar = galaxy.FindHomeSystem(random);
            // This is null only when the galaxy has no star other than the black hole, for example
            // when starCount is 0.
            if (galaxy.HomeStar != null)
            {
                galaxy.HomeStar.IsHomeSystem = true;
                galaxy.HomeStar.Visited = true; // Home system is already discovered
                galaxy.HomeStar.Name = "Sol"; // Name it after our own sun
                // This matches the position Update derives for a ship at the system origin.
                galaxy.PlayerGalaxyPosition = galaxy.HomeStar.GalaxyPosition; // Player starts near sun
            }
            
            // Generate nebulae and place them strategically near stars within arms.
            // Nebulae and star clusters sit along the spiral arms (procedurally).
            GenerateNebulae(galaxy, random, radius, armCount, armTightness);
            
            // Generate wormholes: 0.2% of stars get wormhole connections (as galactic jump gates)
            GenerateWormholePairs(galaxy, random);
            
            return galaxy;
        }
        
        /// <summary>
        /// Get the shape parameters for a galaxy type.
        /// </summary>
        private static GalaxyParameters GetGalaxyParameters(GalaxyType type, int starCount, Random random)
        {
            // The Spiral, Elliptical, Irregular and Dwarf cases draw from the Random. BarredSpiral
            // and the default case are fixed and draw nothing.
            switch (type)
            {
                case GalaxyType.Spiral:
                    return new GalaxyParameters
                    {
                        Radius = 2000f + (float)random.NextDouble() * 500f,
                        DiskScaleLength = 300f,
                        DiskHeight = 50f,
                        DiskMinThickness = 0.12f,
                        ArmCount = 2 + random.Next(3),
                        SecondaryArmCount = 2,
                        ArmTightness = 0.35f + (float)random.NextDouble() * 0.15f,
                        ArmWidth = 0.3f,
                        ArmFalloffPower = 2.6f,
                        BarLength = 0f,
                        BarWidth = 0f,
                        BarAngle = 0f,
                        BulgeRadius = 80f,
                        BulgeFraction = 0.08f,
                        HaloFraction = 0.02f,
                        BarFraction = 0f,
                        ArmFraction = 0.65f
                    };

                // The cumulative fractions reach 0.82, so the remaining 0.18 goes to disk field
                // stars. The default case below repeats these values.
                case GalaxyType.BarredSpiral:
                    return new GalaxyParameters
                    {
                        Radius = 2500f,
                        DiskScaleLength = 350f,
                        DiskHeight = 60f,
                        DiskMinThickness = 0.12f,
                        ArmCount = 2,
                        SecondaryArmCount = 2,
                        ArmTightness = 0.42f,
                        ArmWidth = 0.32f,
                        ArmFalloffPower = 2.8f,
                        BarLength = 160f,
                        BarWidth = 55f,
                        BarAngle = 0.35f,
                        BulgeRadius = 100f,
                        BulgeFraction = 0.05f,
                        HaloFraction = 0.02f,
                        BarFraction = 0.15f,
                        ArmFraction = 0.6f
                    };

                // Elliptical halo plus bulge is 0.95, but the elliptical branch in Generate only
                // reads HaloFraction.
                case GalaxyType.Elliptical:
                    return new GalaxyParameters
                    {
                        Radius = 1500f + (float)random.NextDouble() * 1500f,
                        DiskScaleLength = 500f,
                        DiskHeight = 500f,
                        DiskMinThickness = 0.8f,
                        ArmCount = 0,
                        SecondaryArmCount = 0,
                        ArmTightness = 0.0f,
                        ArmWidth = 0.0f,
                        ArmFalloffPower = 0.0f,
                        BarLength = 0f,
                        BarWidth = 0f,
                        BarAngle = 0f,
                        BulgeRadius = 400f,
                        BulgeFraction = 0.6f,
                        HaloFraction = 0.35f,
                        BarFraction = 0f,
                        ArmFraction = 0f
                    };

                case GalaxyType.Irregular:
                    return new GalaxyParameters
                    {
                        Radius = 1000f + (float)random.NextDouble() * 500f,
                        DiskScaleLength = 200f,
                        DiskHeight = 100f,
                        DiskMinThickness = 0.4f,
                        ArmCount = 0,
                        SecondaryArmCount = 0,
                        ArmTightness = 0.0f,
                        ArmWidth = 0.0f,
                        ArmFalloffPower = 0.0f,
                        BarLength = 0f,
                        BarWidth = 0f,
                        BarAngle = 0f,
                        BulgeRadius = 60f,
                        BulgeFraction = 0.1f,
                        HaloFraction = 0.05f,
                        BarFraction = 0f,
                        ArmFraction = 0f
                    };

                case GalaxyType.Dwarf:
                    return new GalaxyParameters
                    {
                        Radius = 400f + (float)random.NextDouble() * 400f,
                        DiskScaleLength = 100f,
                        DiskHeight = 80f,
                        DiskMinThickness = 0.5f,
                        ArmCount = 0,
                        SecondaryArmCount = 0,
                        ArmTightness = 0.0f,
                        ArmWidth = 0.0f,
                        ArmFalloffPower = 0.0f,
                        BarLength = 0f,
                        BarWidth = 0f,
                        BarAngle = 0f,
                        BulgeRadius = 50f,
                        BulgeFraction = 0.3f,
                        HaloFraction = 0.2f,
                        BarFraction = 0f,
                        ArmFraction = 0f
                    };

                default:
                    return new GalaxyParameters
                    {
                        Radius = 2500f,
                        DiskScaleLength = 350f,
                        DiskHeight = 60f,
                        DiskMinThickness = 0.12f,
                        ArmCount = 2,
                        SecondaryArmCount = 2,
                        ArmTightness = 0.42f,
                        ArmWidth = 0.32f,
                        ArmFalloffPower = 2.8f,
                        BarLength = 160f,
                        BarWidth = 55f,
                        BarAngle = 0.35f,
                        BulgeRadius = 100f,
                        BulgeFraction = 0.05f,
                        HaloFraction = 0.02f,
                        BarFraction = 0.15f,
                        ArmFraction = 0.6f
                    };
            }
        }

        /// <summary>
        /// Generate wormhole connections between roughly 0.2% of stars.
        /// Wormholes serve as galactic jump gates connecting stars across the galaxy.
        /// </summary>
        private static void GenerateWormholePairs(Galaxy galaxy, Random random)
        {
            // Configuration: 0.2% of stars get wormholes
            const float wormholeChance = 0.002f; // 0.2% of stars
            // This caps pairs, not stars: at most 40 stars get a wormhole.
            const int maxWormholePairs = 20; // Cap the number of wormhole pairs
            // The distance band lies in galaxy units, measured on GalaxyPosition at generation
            // time.
            const float minWormholeDistance = 100.0f; // Minimum distance in light-years
            const float maxWormholeDistance = 1500.0f; // Maximum distance in light-years
            
            // Get all stars that are not black holes and don't have wormholes yet
            var eligibleStars = galaxy.Stars
                .Where(s => s.Type != StarType.BlackHole && !s.IsHomeSystem && !s.IsSupermassiveBlackHole && !s.HasWormhole)
                .ToList();
            
            // Shuffle to randomize selection
            for (int i = eligibleStars.Count - 1; i > 0; i--)
            {
                // Fisher–Yates shuffle driven by the shared Random, so the result is reproducible
                // for a given seed.
                int j = random.Next(i + 1);
                (eligibleStars[i], eligibleStars[j]) = (eligibleStars[j], eligibleStars[i]);
            }
            
            // Track which stars have been paired
            var pairedStars = new HashSet<int>();
            int wormholeCount = 0;
            
            foreach (var star in eligibleStars)
            {
                // A star already chosen as someone's match is not rolled again.
                if (pairedStars.Contains(star.Id))
                    continue;
                
                // Reached maximum wormhole pairs
                if (wormholeCount >= maxWormholePairs)
                    break;
                
                // 0.2% chance for this star to become a wormhole star
                if (random.NextDouble() > wormholeChance)
                    continue;
                
                // Find a suitable paired star within distance range
                StarData? bestMatch = null;
                float bestDistance = float.MaxValue;
                
                // Every roll that hits scans all eligible stars, so each hit costs time linear in
                // the star count.
                foreach (var candidate in eligibleStars)
                {
                    if (candidate.Id == star.Id || pairedStars.Contains(candidate.Id))
                        continue;
                    
                    float distance = Vector3.Distance(star.GalaxyPosition, candidate.GalaxyPosition);
                    
                    // Check if within range
                    if (distance < minWormholeDistance || distance > maxWormholeDistance)
                        continue;
                    
                    // Prefer pairs closer to the middle of the distance range
                    float idealDistance = (minWormholeDistance + maxWormholeDistance) / 2f;
                    float distanceFromIdeal = Math.Abs(distance - idealDistance);
                    
                    // bestDistance holds the gap from 800, not the raw distance.
                    if (distanceFromIdeal < bestDistance)
                    {
                        bestDistance = distanceFromIdeal;
                        bestMatch = candidate;
                    }
                }
                
                // Create the wormhole pair if a match was found
                if (bestMatch != null)
                {
                    // The links are symmetric: each star points to the other's id.
                    star.HasWormhole = true;
                    star.WormholeDestinationStarId = bestMatch.Id;
                    
                    bestMatch.HasWormhole = true;
                    bestMatch.WormholeDestinationStarId = star.Id;
                    
                    pairedStars.Add(star.Id);
                    pairedStars.Add(bestMatch.Id);
                    
                    wormholeCount++;
                }
            }
        }

        /// <summary>
        /// Sample from a de Vaucouleurs / r^(1/4) profile approximation. Effective radius parameter.
        /// </summary>
        private static float SampleDeVaucouleurs(Random random, float effectiveRadius)
        {
            // Use an approximation: sample radius 'r' by inverting a smoothed cumulative distribution.
            // Underlying distribution follows exp(-(r/Re)^(1/4)) — we convert to a sample via rejection-free transformation
            // by sampling radius using inverse-CDF approx: r = Re * ( -ln(1-u) )^4 * factor
            float u = (float)random.NextDouble();
            // Scaling u by 0.99 keeps the log finite when u is near 1. u = 0.5 gives about
            // 0.017·Re, and the largest possible u gives about 36·Re, which the clamp cuts to
            // 1.8·Re.
            float r = effectiveRadius * MathF.Pow(-MathF.Log(1f - u * 0.99f), 4f) * 0.08f; // scaled so most mass sits at small r near bulge
            return Math.Min(r, effectiveRadius * 1.8f);
        }

        private static Vector3 SampleBarStar(Random random, float barLength, float barWidth, float barAngle, float barHeight)
        {
            // The sum of two uniforms minus 1 is triangular on [-1,1], so stars crowd the bar's
            // middle. X spans ±barLength.
            float x = (float)(random.NextDouble() + random.NextDouble() - 1.0) * barLength;
            float y = (float)(random.NextDouble() + random.NextDouble() - 1.0) * barWidth * 0.5f;
            // barHeight becomes the vertical Y of the result. Both x and y are rotated in the
            // horizontal XZ plane.
            float z = (float)(random.NextDouble() - 0.5) * barHeight;

            float cos = MathF.Cos(barAngle);
            float sin = MathF.Sin(barAngle);
            float rotatedX = x * cos - y * sin;
            float rotatedZ = x * sin + y * cos;

            // The rotated y lands in Z. Vertical height stays unrotated.
            return new Vector3(rotatedX, z, rotatedZ);
        }

        private static Vector3 SampleSpiralArmStar(Random random, float galaxyRadius, float scaleLength, float diskHeight, float diskMinThickness,
            int armCount, int secondaryArmCount, float armTightness, float armWidth, float armFalloffPower)
        {
            // 1. Sample Radius (Exponential decay)
            float rNorm = (float)random.NextDouble();
            // Scaling by 0.92 bounds the exponential tail at about 2.53·scaleLength. Example: 350
            // gives at most about 884 before the 90% cap.
            float r = -scaleLength * MathF.Log(1f - rNorm * 0.92f);
            r = Math.Min(r, galaxyRadius * 0.9f); // allow stars to extend to 90% of galaxy radius

            // 2. Calculate Disk Falloff Weighting
            float falloff = MathF.Exp(-r / (galaxyRadius * 0.5f));
            
            // 3. Rejection Sampling for Weighting
            // Stars pick a weight filter, but many stars still survive even outside the arms.
            float weightFilter = 0.3f + falloff * 0.7f;
            // The weight filter runs from 1.0 at the centre down to about 0.3 + 0.7·e^-1.8 at the
            // cap. Stars that fail it move to 25–60% of their radius.
            if (random.NextDouble() > weightFilter)
            {
                r *= 0.25f + (float)random.NextDouble() * 0.35f; // Pull slightly inward
            }

            // 4. Determine which arm system to use (primary or secondary)
            bool useSecondaryArms = random.NextDouble() < 0.25 && secondaryArmCount > 0; // 25% of arm stars use secondary arms
            // Secondary arms need secondaryArmCount > 0, otherwise the primary count is used.
            // Random.Next would throw on a count of 0.
            int activeArmCount = useSecondaryArms ? secondaryArmCount : armCount;
            
            // 5. Map Logarithmic Spiral structure
            int armId = random.Next(activeArmCount);
            // This divides by armCount, so it relies on a non-zero primary arm count. Only the
            // spiral branches call this method.
            float spiralOffset = useSecondaryArms ? (MathF.PI / armCount) : 0f; // Secondary arms are interleaved
            // Logarithmic spiral: the angle grows with log(r/8 + 1), scaled by armTightness. At r
            // = 0 the angle is just the arm's base angle.
            float theta = (armId / (float)activeArmCount) * MathF.PI * 2f + spiralOffset + armTightness * MathF.Log((r / 8f) + 1f);

            // 6. Arm lane width variation
            float currentArmWidth = armWidth * (0.4f + 0.6f * (r / galaxyRadius)); // arms are 40-100% width from core to edge
            
            // The sum of three uniforms minus 1.5 gives a bell-shaped value on [-1.5,1.5]. The
            // offset is an angle in radians, bounded by ±0.9·currentArmWidth.
            float offset = (float)(random.NextDouble() + random.NextDouble() + random.NextDouble() - 1.5) * currentArmWidth * 0.6f;
            
            // Offsets rejected by the arm profile are shrunk to 20% rather than resampled, which
            // tightens the arm lane.
            float armDensity = MathF.Exp(-MathF.Pow(MathF.Abs(offset) / currentArmWidth, armFalloffPower)); 
            if (random.NextDouble() > armDensity)
            {
                offset *= 0.2f; // softer core rejection
            }
            
            theta += offset;

            // 7. Galactic Core / Secondary Arm Logic
            if (useSecondaryArms)
            {
                float corePullback = galaxyRadius * 0.4f;
                // Beyond 40% of the radius, secondary-arm stars are pulled back to 20–40% of the
                // radius. The chance grows with distance: at 70% of the radius it reaches 0.8.
                if (r > corePullback)
                {
                    float pull = (r - corePullback) / (galaxyRadius * 0.3f);
                    if (random.NextDouble() < pull * 0.8f)
                    {
                        r = corePullback * (0.5f + (float)random.NextDouble() * 0.5f);
                    }
                }
            }

            // 7.5. Outer Disk - allow some stars to exist beyond arms for diffuse field
            // Reduced pull on outer stars to maintain diffuse background
            float outerStart = galaxyRadius * 0.7f;
            // Beyond 70% of the radius, a star may be pulled in to 49–70% of the radius. The
            // chance is edgeMix·0.6, which reaches 0.6 at 95% of the radius.
            if (r > outerStart)
            {
                float edgeMix = (r - outerStart) / (galaxyRadius * 0.25f);
                if (random.NextDouble() < edgeMix * 0.6f)
                {
                    r = outerStart * (0.7f + (float)random.NextDouble() * 0.3f);
                }
            }

            // 8. Cylindrical Z-Thinning (thinner at outer edges)
            // Calculate vertical scale height based on radius
            float normalizedR = Math.Clamp(r / galaxyRadius, 0f, 1f);
            // Thickness shrinks with the square of the radius: diskHeight at the centre,
            // diskHeight·diskMinThickness at the edge. Y is uniform on ±half of it.
            float verticalScale = MathHelper.Lerp(diskHeight, diskHeight * diskMinThickness, normalizedR * normalizedR);
            float zVariance = (float)(random.NextDouble() - 0.5) * verticalScale;

            // 9. Compile Cartesian Position
            float posX = r * MathF.Cos(theta);
            float posY = zVariance;
            float posZ = r * MathF.Sin(theta);

            return new Vector3(posX, posY, posZ);
        }

        private static Vector3 SampleDiskFieldStar(Random random, float galaxyRadius, float scaleLength, float diskHeight, float diskMinThickness)
        {
            // Generates stars in the diffuse galactic background (not strictly along spiral arms)
            float rNorm = (float)random.NextDouble();
            // Scaling by 0.85 bounds the tail at about 1.9·scaleLength, and the radius is also
            // capped at 75% of the galaxy radius.
            float r = Math.Min(-scaleLength * MathF.Log(1f - rNorm * 0.85f), galaxyRadius * 0.75f);

            // Uniform angular distribution in disk
            float theta = (float)(random.NextDouble() * MathF.PI * 2f);

            // Cartesian conversion
            float x = r * MathF.Cos(theta);
            float z = r * MathF.Sin(theta);

            // Relative galactic density-aware 3D disk thickness
            float normalizedR = Math.Clamp(r / galaxyRadius, 0f, 1f);
            float verticalScale = MathHelper.Lerp(diskHeight, diskHeight * diskMinThickness, normalizedR * normalizedR);
            float y = (float)(random.NextDouble() - 0.5) * verticalScale;

            return new Vector3(x, y, z);
        }

        private static Vector3 SampleIrregularStar(Random random, float galaxyRadius, float diskHeight)
        {
            // Fragment-driven asymmetry to produce an irregular galaxy (e.g. satellites like LMC/SMC around Milky-Way)
            // Strategy: pick a random fragment center with a fixed offset and radius; sometimes pick a satellite far away.
            int numFragments = 4; // ensure a few lobes
            int fragmentId = random.Next(numFragments);
            // Four fixed lobes at quarter turns, rotated by 0.5 rad. Their centres sit at 0.30,
            // 0.45, 0.60 and 0.75 of the galaxy radius.
            float angle = (fragmentId * MathF.PI * 2f) / numFragments + 0.5f;
            float fragmentOffset = (galaxyRadius * 0.3f) + fragmentId * 0.15f * galaxyRadius;
            Vector3 fragmentCenter = new Vector3(MathF.Cos(angle) * fragmentOffset, 0f, MathF.Sin(angle) * fragmentOffset);

            // Sample within fragment with the radial profile
            float fragmentRadius = galaxyRadius * 0.25f * (float)(random.NextDouble() + random.NextDouble()) * 0.5f;
            float fragAngle = (float)(random.NextDouble() * MathF.PI * 2f);
            float fragY = (float)(random.NextDouble() - 0.5) * diskHeight;
            Vector3 local = new Vector3(MathF.Cos(fragAngle) * fragmentRadius, fragY, MathF.Sin(fragAngle) * fragmentRadius);

            // Sometimes sample a satellite far away to create LMC/SMC-like stragglers
            if (random.NextDouble() < 0.3f)
            {
                float satelliteDist = (float)random.NextDouble() * galaxyRadius;
                float satAngle = (float)random.NextDouble() * MathF.PI * 2f;
                float satY = (float)(random.NextDouble() - 0.5) * diskHeight;
                return new Vector3(MathF.Cos(satAngle) * satelliteDist, satY, MathF.Sin(satAngle) * satelliteDist);
            }

            return fragmentCenter + local;
        }

        private static bool IsPositionValid(Galaxy galaxy, Vector3 position, float minSpacing)
        {
            // Query local stars in the 3D spatial grid rather than iterating the entire array
            var localStars = galaxy.GetStarsNear(position, minSpacing * 1.5f);
            foreach (var other in localStars)
            {
                if (Vector3.Distance(other.GalaxyPosition, position) < minSpacing)
                {
                    return false;
                }
            }

            return true;
        }

        private static Vector3 PushStarAway(Galaxy galaxy, Vector3 position, float minSpacing, Random random)
        {
            Vector3 pushDirection = Vector3.Zero;
            int nearbyCount = 0;

            // Query 3D local stars instead of iterating entire array
            var localStars = galaxy.GetStarsNear(position, minSpacing * 2f);
            foreach (var other in localStars)
            {
                float distance = Vector3.Distance(other.GalaxyPosition, position);
                if (distance < minSpacing * 1.5f && distance > 0.001f)
                {
                    Vector3 direction = position - other.GalaxyPosition;
                    direction.Normalize();
                    float pushWeight = 1f - (distance / (minSpacing * 1.5f));
                    pushDirection += direction * pushWeight;
                    nearbyCount++;
                }
            }

            if (nearbyCount > 0 && pushDirection.LengthSquared() > 0.001f)
            {
                pushDirection.Normalize();
                // The step is 1.0 to 1.5 times minSpacing along the combined push direction.
                float pushSpacing = minSpacing * (1f + (float)random.NextDouble() * 0.5f);
                position += pushDirection * pushSpacing;
            }
            else
            {
                // With no usable push direction, the step is exactly minSpacing in a random
                // horizontal direction.
                float angle = (float)(random.NextDouble() * MathF.PI * 2f);
                position += new Vector3(MathF.Cos(angle) * minSpacing, 0f, MathF.Sin(angle) * minSpacing);
            }

            return position;
        }

        /// <summary>
        /// Places 50–79 nebulae. About a third anchor on the brightest hot or luminous stars, and
        /// the rest follow the arm spiral.
        /// </summary>
        private static void GenerateNebulae(Galaxy galaxy, Random random, float galaxyRadius, int armCount, float armTightness)
        {
            // Generate a modest number of compact, high-density nebulae clusters; bias placement to arms and star-forming zones
            int nebulaCount = 50 + random.Next(30);

            // Build a candidate anchor list from bright/young stars
            var anchors = galaxy.Stars.Where(s => s.Luminosity > 10f || s.Temperature > 8000f).OrderByDescending(s => s.Luminosity).Take(50).ToList();

            int created = 0;

            // 1) Place nebulae near anchors (star-forming regions) — prefer arm regions
            int anchorTarget = nebulaCount / 3;
            foreach (var anchor in anchors.Take(anchorTarget))
            {
                Vector3 basePos = anchor.GalaxyPosition;
                float offsetRadius = 5f + (float)random.NextDouble() * 30f; // 5-35 ly
                float offsetAngle = (float)random.NextDouble() * MathF.PI * 2f;

                // small fixed-length jitter for variety
                float jitterRadius = 5f;
                Vector3 jitter = new Vector3(
                    (float)(random.NextDouble() - 0.5f),
                    (float)(random.NextDouble() - 0.5f) * 0.3f,
                    (float)(random.NextDouble() - 0.5f)
                );
                // Normalising makes the jitter exactly 5 long in a random direction.
                jitter = Vector3.Normalize(jitter) * jitterRadius;

                // Keep nebulae near a relatively planar zone
                float verticalOffset = (float)(random.NextDouble() - 0.5f) * 15f;
                basePos += new Vector3(MathF.Cos(offsetAngle) * offsetRadius, verticalOffset, MathF.Sin(offsetAngle) * offsetRadius) + jitter;

                // Nebula ids and seeds follow the creation order across both passes. Example: the
                // 3rd nebula (created = 2) gets seed Seed + 115838.
                int seed = galaxy.Seed + 100000 + created * 7919;
                var neb = NebulaData.Generate(created, basePos, seed, galaxyRadius);

                // Anchor nebula to the star's position so it moves with the star
                neb.AnchorStarGalaxyPosition = anchor.GalaxyPosition;

                galaxy.Nebulae.Add(neb);
                created++;
            }

            // 2) Fill the rest by sampling along arms and disk, with Gaussian jitter so nebulae follow spiral structure
            int nebulaArmCount = Math.Max(1, armCount);
            int remaining = nebulaCount - anchorTarget;
            for (int i = 0; i < remaining; i++)
            {
                // Pick radius biased toward outer-middle between galaxy core and edge
                float rRand = (float)random.NextDouble();
                // Radius lies in [50, 0.85·galaxyRadius]. The 0.4 power pushes samples outward.
                // Example: rRand = 0.5 lands at about 76% of the span.
                float r = 50f + MathF.Pow(rRand, 0.4f) * (galaxyRadius * 0.85f - 50f); // bias to avoid too-central nebulae

                // Pick arm, compute spiral theta
                int arm = random.Next(nebulaArmCount);
                float theta = (arm / (float)nebulaArmCount) * MathF.PI * 2f + armTightness * MathF.Log((r / 8f) + 1f);

                // Add bounded angular scatter so nebulae hug spiral arms
                float sigma = 0.3f + 0.4f * (r / galaxyRadius);
                // This is triangular on ±sigma. Sigma grows from 0.3 rad at the centre to 0.7 rad
                // at the edge.
                float angularScatter = (float)(random.NextDouble() + random.NextDouble() - 1.0) * sigma;
                theta += angularScatter;

                // small jitter around base position for variety
                float jitterRadius = 3f + (float)random.NextDouble() * 7f;
                Vector3 jitter = new Vector3(
                    (float)(random.NextDouble() - 0.5f),
                    (float)(random.NextDouble() - 0.5f) * 0.2f, // reduced vertical jitter
                    (float)(random.NextDouble() - 0.5f)
                );
                // The vertical part is pre-scaled by 0.2 before normalising, so the 3–10 length
                // jitter stays mostly horizontal.
                jitter = Vector3.Normalize(jitter) * jitterRadius;

                float posX = r * MathF.Cos(theta);
                float posZ = r * MathF.Sin(theta);

                // Keep a relatively constant disk vertical footprint so nebulae sit in the spiral arms
                float diskThicknessScale = 15f * (1f - (r / galaxyRadius) * 0.5f);
                float posY = (float)(random.NextDouble() - 0.5f) * diskThicknessScale;

                Vector3 pos = new Vector3(posX, posY, posZ) + jitter;

                int seed = galaxy.Seed + 100000 + created * 7919;
                var neb = NebulaData.Generate(created, pos, seed, galaxyRadius);

                // find nearest star and anchor nebula to its position so movement is smooth similar to stars
                StarData? nearest = null;
                float best = float.MaxValue;
                // Linear scan over every star for each nebula. The search uses squared distance
                // because it only compares values.
                foreach (var star in galaxy.Stars)
                {
                    float d = Vector3.DistanceSquared(star.GalaxyPosition, pos);
                    if (d < best)
                    {
                        best = d; nearest = star;
                    }
                }
                if (nearest != null)
                {
                    neb.AnchorStarGalaxyPosition = nearest.GalaxyPosition;
                }

                galaxy.Nebulae.Add(neb);
                created++;
            }
        }

        /// <summary>
        /// Returns a direction uniform over the sphere times radius maxRadius·u^(1/falloffPower).
        /// With 2, the median radius is about 0.71·maxRadius. A power of 3 would fill the volume
        /// evenly.
        /// </summary>
        private static Vector3 SampleSphericalShell(Random random, float maxRadius, float falloffPower = 2.0f)
        {
            // Uniform sampling on sphere surface: random spherical coordinates
            float u = (float)random.NextDouble();
            float v = (float)random.NextDouble();
            
            // Spherical coordinates: theta (longitude) and phi (latitude)
            float theta = u * 2.0f * MathF.PI;  // [0, 2π]
            float phi = MathF.Acos(2.0f * v - 1.0f);  // [0, π]
            
            // Convert to Cartesian coordinates
            float sinPhi = MathF.Sin(phi);
            float x = sinPhi * MathF.Cos(theta);
            // Here Y comes from sin(theta), not cos(phi), but the direction is still uniform, so
            // the axis choice does not bias the result.
            float y = sinPhi * MathF.Sin(theta);
            float z = MathF.Cos(phi);
            
            // Apply radial falloff with power distribution for smooth falloff
            float r = maxRadius * MathF.Pow((float)random.NextDouble(), 1.0f / falloffPower);
            
            return new Vector3(x, y, z) * r;
        }

        /// <summary>
        /// Add a star to the spatial grid for fast lookup
        /// </summary>
        private void AddToSpatialGrid(StarData star)
        {
            // The cell comes from the current GalaxyPosition. If a star later moves, it stays in
            // the old cell until RebuildSpatialGrid.
            Point3 cellCoord = GetCellCoord(star.GalaxyPosition);
            
            if (!_spatialGrid.ContainsKey(cellCoord))
            {
                _spatialGrid[cellCoord] = new List<StarData>();
            }
            
            _spatialGrid[cellCoord].Add(star);
        }

        /// <summary>
        /// Get the 3D grid cell coordinates for a position in galaxy space
        /// </summary>
        private Point3 GetCellCoord(Vector3 position)
        {
            // Floor rather than a cast, so negative coordinates fall into the lower cell. Example:
            // -0.1 maps to cell -1, not 0.
            int x = (int)Math.Floor(position.X / CellSize);
            int y = (int)Math.Floor(position.Y / CellSize); // Y is now the height in disk
            int z = (int)Math.Floor(position.Z / CellSize);
            return new Point3(x, y, z);
        }

        /// <summary>
        /// Find a suitable home system (designed to be a star near the center with planets)
        /// </summary>
        private StarData? FindHomeSystem(Random random)
        {
            // Look for G-type stars (like our Sun) near the center
            var candidates = Stars.Where(s => !s.IsSupermassiveBlackHole && s.Type == StarType.G && s.GalaxyPosition.Length() < 100f).ToList();
            
            if (candidates.Count > 0)
            {
                return candidates[random.Next(candidates.Count)];
            }
            
            // Fallback: pick any star not at the center
            return Stars.Where(s => !s.IsSupermassiveBlackHole).OrderBy(s => s.GalaxyPosition.Length()).FirstOrDefault();
        }

        /// <summary>
        /// Get stars within a radius of a galaxy position using spatial grid (optimized for fast star map rendering)
        /// </summary>
        public IEnumerable<StarData> GetStarsNear(Vector3 galaxyPosition, float radius)
        {
            // Determine which cells to search
            Point3 centerCell = GetCellCoord(galaxyPosition);
            // The extra ring covers stars that moved since the last grid rebuild. Example: radius
            // 10 gives cellRadius 2, which means 5×5×5 = 125 cell lookups.
            int cellRadius = (int)Math.Ceiling(radius / CellSize) + 1;
            
            for (int dx = -cellRadius; dx <= cellRadius; dx++)
            {
                for (int dy = -cellRadius; dy <= cellRadius; dy++)
                {
                    for (int dz = -cellRadius; dz <= cellRadius; dz++)
                    {
                        Point3 checkCell = new Point3(centerCell.X + dx, centerCell.Y + dy, centerCell.Z + dz);
                        if (_spatialGrid.TryGetValue(checkCell, out var starsInCell))
                        {
                            foreach (var star in starsInCell)
                            {
                                float dist = Vector3.Distance(star.GalaxyPosition, galaxyPosition);
                                // Cells are only a prefilter. The exact distance test keeps the
                                // result within the radius.
                                if (dist <= radius)
                                {
                                    yield return star;
                                }
                            }
                        }
                    }
                }
            }
        }

        public StarData? GetStarById(int id)
        {
            return _starsById.TryGetValue(id, out var s) ? s : null;
        }

        public StarData? GetNearestStar(Vector3 galaxyPosition)
        {
            StarData? nearest = null;
            float minDist = float.MaxValue;
            
            // Search expanding radii to find nearest star efficiently
            float[] searchRadii = { 10f, 50f, 100f, 500f, Radius };
            
            foreach (float searchRadius in searchRadii)
            {
                var starsInRadius = GetStarsNear(galaxyPosition, searchRadius);
                foreach (var star in starsInRadius)
                {
                    float dist = Vector3.Distance(star.GalaxyPosition, galaxyPosition);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        nearest = star;
                    }
                }
                
                // This stops early once the best hit is inside half the current radius. Otherwise
                // the search widens and starts over, so stars near the centre are visited again.
                if (nearest != null && minDist < searchRadius * 0.5f) break;
            }

            return nearest;
        }

        public void Update(Vector3 playerWorldPosition, float deltaTime)
        {
            // Time only moves forward, and all stars and nebulae derive their positions from it
            // rather than from the previous frame.
            this.GalacticTime += deltaTime * GalacticTimeScale;
            
            foreach (var star in Stars)
            {
                star.UpdateGalacticPosition(this.GalacticTime);
            }

            // Nebulae orbit their anchor stars (to maintain spiral arm alignment while rotating)
            foreach (var neb in Nebulae)
            {
                neb.UpdateGalacticPosition(this.GalacticTime);
            }

            // Periodically rebuild spatial grid to account for orbital motion (stars changing cells)
            // Rebuild every 0.5 seconds (30 frames at 60 FPS) to balance performance vs accuracy
            _spatialGridRebuildTimer -= deltaTime;
            if (_spatialGridRebuildTimer <= 0f)
            {
                RebuildSpatialGrid();
                _spatialGridRebuildTimer = 0.5f;
            }

            // Update player galaxy position based on ship movement (only when not warping)
            if (!IsWarping && ActiveStar != null)
            {
                // The ship's world position is taken relative to the active star, then converted
                // back to light-years.
                Vector3 localShipOffset = playerWorldPosition / LightYearToWorld;
                PlayerGalaxyPosition = ActiveStar.GalaxyPosition + localShipOffset;
            }

            // Check for nearby stars to load/unload (only when not warping)
            if (!IsWarping)
            {
                StarData? nearestStar = GetNearestStar(PlayerGalaxyPosition);
                if (nearestStar != null)
                {
                    float distToCurrent = Vector3.Distance(PlayerGalaxyPosition, nearestStar.GalaxyPosition);

                    // Load new star if close enough
                    if (distToCurrent < SystemLoadDistance && nearestStar != ActiveStar)
                    {
                        LoadSolarSystem(nearestStar);
                    }
                }
            }

            // This runs after a possible LoadSolarSystem, so a newly loaded system is updated in
            // the same frame.
            ActiveSystem?.Update(deltaTime);
        }

        /// <summary>
        /// Rebuild the spatial grid with updated star positions
        /// </summary>
        private void RebuildSpatialGrid()
        {
            // Clear the entire grid
            _spatialGrid.Clear();
            
            // Re-add all stars to the grid at their new positions
            foreach (var star in Stars)
            {
                AddToSpatialGrid(star);
            }
        }

        public void UnloadSolarSystem()
        {
            // ActiveStar is cleared only when a system was loaded.
            if (ActiveSystem != null)
            {
                ActiveSystem.Dispose();
                ActiveSystem = null;
                ActiveStar = null;
            }
        }

        public void LoadSolarSystem(StarData star)
        {
            // The previous system is disposed before its replacement is generated.
            ActiveSystem?.Dispose();
            ActiveSystem = SolarSystem.GenerateFromStar(star, this);
            ActiveStar = star;
            // Every loaded star is marked visited, including loads from warps and proximity.
            star.Visited = true;
        }

        public void Initialize()
        {
            // Load the home system at start
            if (HomeStar != null)
            {
                LoadSolarSystem(HomeStar);
            }
        }

        /// <summary>
        /// Leaves IsWarping and WarpTarget unchanged. The player lands exactly on the star, so
        /// GetLocalSystemPosition returns zero.
        /// </summary>
        public void WarpTo(StarData targetStar)
        {
            LoadSolarSystem(targetStar);
            PlayerGalaxyPosition = targetStar.GalaxyPosition;
        }

        /// <summary>
        /// Get player position relative to current star's solar system (in world units)
        /// </summary>
        public Vector3 GetLocalSystemPosition()
        {
            if (ActiveStar == null) return Vector3.Zero;
            
            Vector3 offsetLy = PlayerGalaxyPosition - ActiveStar.GalaxyPosition;
            // Inverse of the conversion in Update. It stays exact only while ActiveStar has not
            // moved since PlayerGalaxyPosition was set.
            return offsetLy * LightYearToWorld;
        }

        /// <summary>
        /// Find star by name
        /// </summary>
        public StarData? GetStarByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Returns the first match in list order, for example the renamed home star "Sol".
            return Stars.FirstOrDefault(s => s.Name == name);
        }

        /// <summary>
        /// Update remote player position in galaxy for HUD display
        /// </summary>
        public void UpdateRemotePlayerPosition(int playerId, Vector3 galaxyPosition, int currentStarSeed, bool isWarping)
        {
            // Adds or overwrites the entry, so repeated updates for the same player keep a single
            // entry.
            RemotePlayerPositions[playerId] = (galaxyPosition, currentStarSeed, isWarping);
        }

        /// <summary>
        /// Remove remote player position when they disconnect
        /// </summary>
        public void RemoveRemotePlayer(int playerId)
        {
            RemotePlayerPositions.Remove(playerId);
        }

        /// <summary>
        /// Get star by seed
        /// </summary>
        public StarData? GetStarBySeed(int seed)
        {
            // Linear scan. Star seeds follow seed + i·31337 and the black hole's is seed + 999999.
            // If two are equal, the first in list order wins.
            return Stars.FirstOrDefault(s => s.Seed == seed);
        }

        public void Dispose()
        {
            // Leaves stars, nebulae and the grid in place. Only the loaded system is released.
            ActiveSystem?.Dispose();
            ActiveSystem = null;
            ActiveStar = null;
        }

        /// <summary>
        /// Shape settings for one galaxy type. The four fractions are cumulative thresholds against
        /// a single uniform draw, and whatever is left after them goes to disk field stars.
        /// </summary>
        private struct GalaxyParameters
        {
            public float Radius;
            public float DiskScaleLength;
            public float DiskHeight;
            public float DiskMinThickness;
            public int ArmCount;
            public int SecondaryArmCount;
            public float ArmTightness;
            public float ArmWidth;
            public float ArmFalloffPower;
            public float BarLength;
            public float BarWidth;
            public float BarAngle;
            public float BulgeRadius;
            public float BulgeFraction;
            public float HaloFraction;
            public float BarFraction;
            public float ArmFraction;
        }
    }
}
