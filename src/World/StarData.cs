using System;
using System.Linq;
using Microsoft.Xna.Framework;
using StarmadeRemake.World;

namespace StarmadeRemake.World
{
    /// <summary>
    /// Represents a single star with its properties and classification
    /// </summary>
    public class StarData
    {
        // Basic identification
        public int Id { get; set; }
        public string Name { get; set; } = "Unknown Star";

        // Position in galaxy
        public Vector3 GalaxyPosition { get; set; }

        // Stellar properties
        public float Luminosity { get; set; } = 1.0f; // Relative to Sun (L☉)
        public float Radius { get; set; } = 1.0f; // Relative to Sun (R☉)
        public float Mass { get; set; } = 1.0f; // Relative to Sun (M☉)
        public float Temperature { get; set; } = 5778f; // Kelvin

        // Spectral classification (O B A F G K M format)
        public StarType Type { get; set; }
        public int SpectralSubclass { get; set; } = 5; // 0-9 (0=hottest, 9=coolest within class)

        // Visual properties for rendering
        public Color Color { get; set; }

        // Orbital properties for galaxy simulation
        public Vector3 BaseGalaxyPosition { get; set; }  // Original position before orbital motion
        public float OrbitalRadius { get; set; }  // Distance from galaxy center
        public float InitialAngle { get; set; }  // Starting angle in orbit
        public int Seed { get; set; }  // Seed for generating solar system contents

        // Spectral class full name (e.g., "G2", "M5", "O8")
        public string SpectralClass
        {
            get
            {
                string baseClass = Type switch
                {
                    StarType.WhiteDwarf => "D" + SpectralSubclass,
                    StarType.NeutronStar => "NS",
                    StarType.Pulsar => "PSR",
                    StarType.BlackHole => "BH",
                    _ => Type.ToString() + SpectralSubclass
                };
                return baseClass;
            }
        }

        // Exploration properties
        public bool Visited { get; set; } = false;
        public bool IsHomeSystem { get; set; } = false;
        public bool IsSupermassiveBlackHole { get; set; } = false;
        public bool HasWormhole { get; set; } = false;
        public int WormholeDestinationStarId { get; set; } = -1; // -1 if no wormhole
        public int PlanetCount { get; set; } = 0;

        /// <summary>
        /// Generate a random star with stellar classification
        /// </summary>
        public static StarData Generate(int id, Vector3 galaxyPosition, int seed)
        {
            // The same seed always yields the same star, because every property below is drawn
            // from this one generator in a fixed order; adding, removing or reordering a draw
            // changes every star generated after that point.
            var random = new Random(seed);
            var star = new StarData
            {
                Id = id,
                GalaxyPosition = galaxyPosition,
                Seed = seed,
                Name = GenerateName(random, id)
            };

            // Stellar remnants (very rare)
            float rareRandom = (float)random.NextDouble();
            if (rareRandom < 0.003f) // 0.3% remnant chance
            {
                // Thresholds are cumulative upper bounds on one roll, so each band's share is its
                // bound minus the previous one; e.g. B is 0.00423 - 0.00303 = 0.0012, or 0.12%.
                // Changing one bound shifts the share of its neighbour.
                GenerateRemnant(star, random);
            }
            else if (rareRandom < 0.00303f) // 0.003% O-type
            {
                star.Type = StarType.O;
                // Unlike the other classes, O-type properties come from an independent roll, so
                // the subclass and the temperature need not agree.
                star.SpectralSubclass = random.Next(0, 10);
                float t = (float)random.NextDouble();
                star.Temperature = 50000f - t * 17000f; // 33,000-50,000K
                star.Mass = 16f + (1f - t) * 134f; // 16-150 solar masses
                star.Radius = 6.6f + (1f - t) * 8.4f; // 6.6-15 solar radii
                star.Luminosity = 30000f + (1f - t) * 970000f; // 30,000-1,000,000 solar (realistic)
                star.Color = Color.FromNonPremultiplied(155, 176, 255, 255); // Blue
            }
            else if (rareRandom < 0.00423f) // 0.12% B-type
            {
                star.Type = StarType.B;
                star.SpectralSubclass = random.Next(0, 10);
                // t maps subclass 0 to 1.0 (hottest end of the range) and subclass 9 to 0.0; e.g.
                // subclass 3 gives t = 6/9, about 0.667, so temperature is 10000 + 0.667 * 23000,
                // about 25,300K.
                float t = (9 - star.SpectralSubclass) / 9f;
                star.Temperature = 10000f + t * 23000f;
                star.Mass = 2.1f + t * 13.9f; // 2.1-16 solar masses
                star.Radius = 1.8f + t * 4.8f; // 1.8-6.6 solar radii
                star.Luminosity = 25f + t * 29975f; // 25-30,000 solar (realistic range)
                star.Color = Color.FromNonPremultiplied(170, 191, 255, 255); // Blue-white
            }
            else if (rareRandom < 0.01033f) // ~0.6% A-type
            {
                star.Type = StarType.A;
                star.SpectralSubclass = random.Next(0, 10);
                float t = (9 - star.SpectralSubclass) / 9f;
                star.Temperature = 7300f + t * 2700f;
                star.Mass = 1.4f + t * 0.7f; // 1.4-2.1 solar masses
                star.Radius = 1.4f + t * 0.4f; // 1.4-1.8 solar radii
                star.Luminosity = 5f + t * 20f; // 5-25 solar (realistic)
                star.Color = Color.FromNonPremultiplied(202, 215, 255, 255); // White
            }
            else if (rareRandom < 0.04033f) // 3% F-type
            {
                star.Type = StarType.F;
                star.SpectralSubclass = random.Next(0, 10);
                float t = (9 - star.SpectralSubclass) / 9f;
                star.Temperature = 6000f + t * 1300f;
                star.Mass = 1.04f + t * 0.36f; // 1.04-1.4 solar masses
                star.Radius = 1.15f + t * 0.25f; // 1.15-1.4 solar radii
                star.Luminosity = 1.5f + t * 3.5f; // 1.5-5 solar (realistic)
                star.Color = Color.FromNonPremultiplied(248, 247, 255, 255); // Yellow-white
            }
            else if (rareRandom < 0.11633f) // ~7.6% G-type
            {
                star.Type = StarType.G;
                star.SpectralSubclass = random.Next(0, 10);
                float t = (9 - star.SpectralSubclass) / 9f;
                star.Temperature = 5300f + t * 700f;
                star.Mass = 0.8f + t * 0.24f; // 0.8-1.04 solar masses
                star.Radius = 0.96f + t * 0.19f; // 0.96-1.15 solar radii (includes Sun at 1.0)
                star.Luminosity = 0.6f + t * 0.9f; // 0.6-1.5 solar (includes Sun at 1.0)
                star.Color = Color.FromNonPremultiplied(255, 244, 234, 255); // Yellow
            }
            else if (rareRandom < 0.23733f) // ~12% K-type
            {
                star.Type = StarType.K;
                star.SpectralSubclass = random.Next(0, 10);
                float t = (9 - star.SpectralSubclass) / 9f;
                star.Temperature = 3700f + t * 1600f;
                star.Mass = 0.45f + t * 0.35f; // 0.45-0.8 solar masses
                star.Radius = 0.7f + t * 0.26f; // 0.7-0.96 solar radii
                star.Luminosity = 0.08f + t * 0.52f; // 0.08-0.6 solar (realistic)
                star.Color = Color.FromNonPremultiplied(255, 210, 161, 255); // Orange
            }
            else if (rareRandom < 0.99f) // 75% M-type (red dwarfs)
            {
                star.Type = StarType.M;
                star.SpectralSubclass = random.Next(0, 10);
                float t = (9 - star.SpectralSubclass) / 9f;
                star.Temperature = 2400f + t * 1300f;
                star.Mass = 0.08f + t * 0.37f; // 0.08-0.45 solar masses
                star.Radius = 0.08f + t * 0.62f; // 0.08-0.7 solar radii
                star.Luminosity = 0.0001f + t * 0.08f; // 0.0001-0.08 solar (realistic for M dwarfs)
                star.Color = Color.FromNonPremultiplied(255, 204, 111, 255); // Red-orange
            }
            else // 1% brown dwarfs (L, T, Y)
            {
                // This branch is the remainder above 0.99, about 1% of stars.
                GenerateBrownDwarf(star, random);
            }

            // Importante: escalar o raio para os demais sistemas esperarem isso
            star.Radius *= 5000;

            // Estimate planet count based on star type
            star.PlanetCount = EstimatePlanetCount(random, star.Type);

            return star;
        }

        /// <summary>
        /// Generate a proper star name
        /// </summary>
        private static string GenerateName(Random random, int id)
        {
            // 30% catalog names (HD, HIP, etc.)
            float nameType = (float)random.NextDouble();
            // Name selection consumes draws from the shared generator before the star class roll,
            // so changing how many draws a name branch uses changes the classes of stars with the
            // same seed.
            if (nameType < 0.3f)
            {
                string[] catalogs = { "HD", "HIP", "Kepler", "TRAPPIST", "Gliese", "Wolf", "Ross", "Luyten", "TOI", "WASP" };
                string catalog = catalogs[random.Next(catalogs.Length)];
                // Next's upper bound is exclusive, so numbers run 1000 to 999998.
                int number = random.Next(1000, 999999);
                return $"{catalog}-{number}";
            }
            // 30% Greek letter + constellation style
            else if (nameType < 0.6f)
            {
                string[] letters = { "Alpha", "Beta", "Gamma", "Delta", "Epsilon", "Zeta", "Eta", "Theta", "Iota", "Kappa" };
                string[] constellations = { "Centauri", "Eridani", "Ceti", "Cygni", "Draconis", "Pegasi", "Lyrae", "Aquilae", "Orionis", "Ursae" };
                return $"{letters[random.Next(letters.Length)]} {constellations[random.Next(constellations.Length)]}";
            }
            // 25% proper star names
            else if (nameType < 0.85f)
            {
                string[] properNames = { "Polaris", "Vega", "Sirius", "Canopus", "Arcturus", "Rigel", "Betelgeuse", "Aldebaran",
                    "Antares", "Spica", "Fomalhaut", "Deneb", "Regulus", "Castor", "Pollux", "Capella", "Procyon", "Altair",
                    "Achernar", "Hadar", "Acrux", "Mimosa", "Bellatrix", "Alnilam", "Adhara", "Shaula", "Gacrux", "Sargas",
                    "Mira", "Algol", "Enif", "Nunki" };
                string name = properNames[random.Next(properNames.Length)];
                string[] suffixes = { " Prime", " Nova", " Major", " Minor", " Proxima", " Secundus", " Tertius" };
                return $"{name}{suffixes[random.Next(suffixes.Length)]}";
            }
            // 15% survey numbering
            else
            {
                char surveyLetter = (char)('A' + random.Next(26));
                // Digits taken from id form a five-digit suffix; e.g. id 123456 gives 23, 4 and
                // 56, producing "X-23456". Ids differing only above 100,000 can give the same
                // digits.
                int number1 = (id / 1000) % 100;
                int number2 = (id / 100) % 10;
                int number3 = id % 100;
                return $"{surveyLetter}-{number1:D2}{number2}{number3:D2}";
            }
        }

        /// <summary>
        /// Estimate planet count based on star type
        /// </summary>
        private static int EstimatePlanetCount(Random random, StarType type)
        {
            // Next's upper bound is exclusive, so e.g. G stars get 4 to 9 planets and Y stars
            // always get 0.
            return type switch
            {
                StarType.O => random.Next(0, 3),
                StarType.B => random.Next(0, 4),
                StarType.A => random.Next(1, 5),
                StarType.F => random.Next(2, 8),
                StarType.G => random.Next(4, 10),
                StarType.K => random.Next(3, 9),
                StarType.M => random.Next(2, 8), // Most common
                StarType.L => random.Next(0, 3),
                StarType.T => random.Next(0, 2),
                StarType.Y => random.Next(0, 1),
                StarType.WhiteDwarf => random.Next(0, 2),
                StarType.NeutronStar => random.Next(0, 2),
                StarType.BlackHole => 0, // No planets around black holes
                _ => random.Next(2, 6)
            };
        }

        /// <summary>
        /// Generate stellar remnants (white dwarfs, neutron stars, black holes)
        /// </summary>
        private static void GenerateRemnant(StarData star, Random random)
        {
            float remnantType = (float)random.NextDouble();

            // One roll picks the remnant kind: below 0.7 white dwarf, 0.7 to 0.95 neutron star or
            // pulsar, above 0.95 black hole.
            if (remnantType < 0.7f) // 70% white dwarfs (most common)
            {
                star.Type = StarType.WhiteDwarf;
                star.SpectralSubclass = random.Next(0, 10);
                // A single t drives temperature, mass, radius and luminosity together, so hotter
                // white dwarfs are also heavier, larger and brighter.
                float t = (float)random.NextDouble();

                // White dwarfs: hot, small, dense
                star.Temperature = 4000f + t * 146000f; // 4,000-150,000K
                star.Mass = 0.5f + t * 0.9f; // 0.5-1.4 solar masses (Chandrasekhar limit)
                star.Radius = 0.008f + t * 0.012f; // ~0.01 solar radii (Earth-sized)
                star.Luminosity = 0.0001f + t * 0.01f; // 0.0001-0.01 solar (dim)

                // White to blue-white color
                if (star.Temperature > 25000f)
                    star.Color = Color.FromNonPremultiplied(200, 210, 255, 255); // Blue-white
                else
                    star.Color = Color.FromNonPremultiplied(255, 255, 255, 255); // White
            }
            else if (remnantType < 0.95f) // 25% neutron stars and pulsars
            {
                // Determine if it's a pulsar
                if ((float)random.NextDouble() < 0.7f) // 70% of NS are pulsars
                {
                    star.Type = StarType.Pulsar;
                    star.SpectralSubclass = 0;
                    star.Temperature = 10000f + (float)random.NextDouble() * 30000f; // 10,000-40,000K
                    star.Mass = 1.4f + (float)random.NextDouble() * 0.8f; // 1.4-2.2 solar masses
                    star.Radius = 0.0001f; // 10km = ~0.0000143 solar radii -> scale by 50
                    star.Luminosity = 0.1f + (float)random.NextDouble() * 0.9f; // 0.1-1.0 solar
                    star.Color = Color.FromNonPremultiplied(150, 180, 255, 255); // Blue-white
                }
                else
                {
                    star.Type = StarType.NeutronStar;
                    star.SpectralSubclass = 0;

                    // Neutron stars: extremely small, very dense, extremely hot surface
                    star.Temperature = 600000f + (float)random.NextDouble() * 400000f; // 600,000-1,000,000K surface (X-ray)
                    star.Mass = 1.4f + (float)random.NextDouble() * 0.8f; // 1.4-2.2 solar masses
                    star.Radius = 0.0001f; // 10km = ~0.0000143 solar radii -> scale by 50
                    star.Luminosity = 0.00001f; // Essentially constant X-ray output
                    star.Color = Color.FromNonPremultiplied(100, 150, 255, 255); // Blue
                }
            }
            else // 5% black holes
            {
                star.Type = StarType.BlackHole;
                star.SpectralSubclass = 0;
                star.Temperature = 0f; // No surface temperature
                star.Mass = 5f + (float)random.NextDouble() * 95f; // 5-100 solar masses (stellar black holes)
                star.Radius = 0.00001f; // Event horizon only -> scale by 50
                star.Luminosity = 0f; // Invisible
                star.Color = Color.FromNonPremultiplied(5, 5, 10, 255); // Nearly black
            }

            // Scale up for remnants
            star.Radius *= 50f;
        }

        /// <summary>
        /// Generate brown dwarfs (L, T, Y types)
        /// </summary>
        private static void GenerateBrownDwarf(StarData star, Random random)
        {
            float typeRandom = (float)random.NextDouble();
            
            if (typeRandom < 0.5f) // 50% L-type (hottest brown dwarfs)
            {
                star.Type = StarType.L;
                star.SpectralSubclass = random.Next(0, 10);
                float t = (9 - star.SpectralSubclass) / 9f;
                star.Temperature = 1300f + t * 1100f; // 1,300-2,400K
                star.Mass = 0.06f + t * 0.019f; // 60-80 Jupiter masses -> solar masses
                star.Radius = 0.08f + t * 0.02f; // ~Jupiter radius
                star.Luminosity = 0.00001f + t * 0.0001f;
                star.Color = Color.FromNonPremultiplied(200, 100, 60, 255); // Red-orange
            }
            else if (typeRandom < 0.85f) // 35% T-type
            {
                star.Type = StarType.T;
                star.SpectralSubclass = random.Next(0, 10);
                float t = (9 - star.SpectralSubclass) / 9f;
                star.Temperature = 500f + t * 800f; // 500-1,300K
                star.Mass = 0.01f + t * 0.05f; // 10-60 Jupiter masses
                star.Radius = 0.07f + t * 0.03f;
                star.Luminosity = 0.000001f + t * 0.00001f;
                star.Color = Color.FromNonPremultiplied(150, 80, 100, 255); // Purple-red
            }
            else // 15% Y-type (coolest brown dwarfs, planet-like)
            {
                star.Type = StarType.Y;
                // Y subclasses only span 0 to 4, and properties come from an independent roll
                // rather than from the subclass.
                star.SpectralSubclass = random.Next(0, 5);
                float t = (float)random.NextDouble();
                star.Temperature = 250f + t * 250f; // 250-500K (near room temperature)
                star.Mass = 0.005f + t * 0.01f; // 5-15 Jupiter masses
                star.Radius = 0.06f + t * 0.02f;
                star.Luminosity = 0.0000001f;
                star.Color = Color.FromNonPremultiplied(80, 40, 30, 255); // Very dim red
            }

            // Scale up radius for visuals
            star.Radius *= 50;
        }

        /// <summary>
        /// Calculate apparent brightness from distance (inverse square law)
        /// </summary>
        public float GetApparentBrightness(float distanceLightYears)
        {
            // Distances under 0.01 are clamped, so brightness is capped at Luminosity * 10,000.
            if (distanceLightYears < 0.01f) distanceLightYears = 0.01f; // Prevent division by near-zero
            return Luminosity / (distanceLightYears * distanceLightYears);
        }

        /// <summary>
        /// Calculate apparent angular size (larger when closer)
        /// </summary>
        public float GetApparentSize(float distanceLightYears)
        {
            if (distanceLightYears < 0.01f) distanceLightYears = 0.01f; // Prevent division by near-zero
            float angularSize = Radius / distanceLightYears;
            // The log term lets bright stars look larger even when far away; e.g. luminosity 99
            // adds log10(100) * 0.5 = 1. The result is always between 0.5 and 50.
            float brightnessFactor = MathF.Log10(Luminosity + 1f) * 0.5f;
            return MathHelper.Clamp(angularSize + brightnessFactor, 0.5f, 50f);
        }

        /// <summary>
        /// Initialize orbital parameters based on current position
        /// Should be called when star is created/loaded
        /// </summary>
        public void InitializeOrbitalParameters()
        {
            // Calculate distance from center (XZ plane only)
            OrbitalRadius = MathF.Sqrt(
                BaseGalaxyPosition.X * BaseGalaxyPosition.X +
                BaseGalaxyPosition.Z * BaseGalaxyPosition.Z
            );

            // Calculate initial angle
            InitialAngle = MathF.Atan2(BaseGalaxyPosition.Z, BaseGalaxyPosition.X);

            // Start at base position
            GalaxyPosition = BaseGalaxyPosition;
        }

        /// <summary>
        /// Calculate orbital angular velocity based on distance from center and spiral arms
        /// Implements differential rotation where inner stars orbit faster
        /// Stars in spiral arm regions orbit slower due to increased density
        /// </summary>
        public float GetOrbitalAngularVelocity()
        {
            // Below radius 1 the star is treated as stationary; UpdateGalacticPosition uses the
            // same cutoff.
            if (OrbitalRadius < 1.0f)
            {
                return 0.0f; // No orbital motion at center
            }

            // Angular velocity: constant in the inner region, decreasing with distance outside it
            float baseAngularVelocity;
            // At radius 50 both formulas give 0.08 (4 / 50), so the curve is continuous across the
            // boundary.
            if (OrbitalRadius < 50.0f)
            {
                // Inner region: moderate rotation speed
                baseAngularVelocity = 0.08f;
            }
            else
            {
                // Outer region: decreases with distance
                baseAngularVelocity = 4.0f / OrbitalRadius;
            }

            // Check if star is in a spiral arm region
            float spiralArmInfluence = CalculateSpiralArmInfluence();
            
            // Spiral arm regions orbit slower due to density wave
            // Blends toward a fixed slow velocity in arms
            float spiralArmModifier = MathHelper.Lerp(baseAngularVelocity, 0.03f, spiralArmInfluence);

            return spiralArmModifier;
        }

        /// <summary>
        /// Calculate if star is located in a spiral arm region
        /// Returns 0.0 (not in arm) to 1.0 (in arm center)
        /// </summary>
        private float CalculateSpiralArmInfluence()
        {
            // Central bulge gets full influence
            if (OrbitalRadius < 20.0f)
            {
                // Every star inside radius 20 gets full influence and so orbits at 0.03, slower
                // than the 0.08 a bulge star would otherwise have.
                return 1.0f;
            }

            // Logarithmic spiral arm angle
            // Each arm is offset by 2π/numArms and has the same logarithmic shape
            const float numArms = 2.0f;
            const float spiralPitch = 0.42f; // ~24 degrees pitch angle (more realistic)
            const float baseRadius = 8.0f;

            // Calculate the expected arm angle at this radius
            // Using logarithmic spiral: θ = k * ln(r/r0)
            float spiralAngleAtRadius = spiralPitch * MathF.Log(OrbitalRadius / baseRadius + 1.0f);

            // Find the nearest arm
            float minAngularDistance = float.MaxValue;

            // Check all spiral arms
            for (int arm = 0; arm < numArms; arm++)
            {
                // Arm offsets are 0 and π for two arms; the division is in float, so it does not
                // truncate to 0.
                float armOffset = (arm / numArms) * MathF.PI * 2.0f;
                float expectedAngle = armOffset + spiralAngleAtRadius;

                // Calculate angular distance from star's position to this arm
                float angularDiff = InitialAngle - expectedAngle;

                // Normalize to [-π, π]
                while (angularDiff > MathF.PI) angularDiff -= MathF.PI * 2.0f;
                while (angularDiff < -MathF.PI) angularDiff += MathF.PI * 2.0f;

                // Distance to nearest arm (absolute value)
                float distToArm = MathF.Abs(angularDiff);

                if (distToArm < minAngularDistance)
                {
                    // Keeps the smallest angular distance across all arms, which is what the
                    // influence below is based on.
                    minAngularDistance = distToArm;
                }
            }

            // Also check inter-arm regions (half-way between arms where density is lower)
            for (int arm = 0; arm < numArms; arm++)
            {
                // Create artificial nodes between arms
                float armOffset = (arm / numArms) * MathF.PI * 2.0f + MathF.PI / 2.0f;
                // These extra nodes sit at offsets π/2 and 3π/2, so with two arms there are four
                // equally spaced bands every π/2; a star can be at most π/4 (about 0.785 rad) from
                // one, still beyond the 0.35 width.
                float expectedAngle = armOffset + spiralAngleAtRadius;

                float angularDiff = InitialAngle - expectedAngle;

                while (angularDiff > MathF.PI) angularDiff -= MathF.PI * 2.0f;
                while (angularDiff < -MathF.PI) angularDiff += MathF.PI * 2.0f;

                float distToArm = MathF.Abs(angularDiff);

                if (distToArm < minAngularDistance)
                {
                    minAngularDistance = distToArm;
                }
            }

            // Calculate influence based on proximity to spiral arm
            // Strong influence near arm center, fading away from it
            // Arm width: about 20 degrees total (10 degrees on each side)
            const float armWidth = 0.35f; // About 20 degrees

            // Influence: 1.0 at arm center, decreasing to 0.0 at edges of arm
            float influenceToArm = 1.0f - MathHelper.Clamp(minAngularDistance / armWidth, 0.0f, 1.0f);

            // Apply smoothstep for more natural falloff
            float smoothInfluence = influenceToArm * influenceToArm;

            // Reduce influence for very distant stars (spiral structure fades at far edges)
            float radialFadeOut = 1.0f - MathHelper.Clamp((OrbitalRadius - 1500.0f) / 1000.0f, 0.0f, 1.0f);

            // Influence depends on InitialAngle, not the current angle, so it stays fixed for the
            // star's whole orbit.
            return smoothInfluence * radialFadeOut;
        }

        /// <summary>
        /// Update galaxy position based on time (for orbital motion)
        /// </summary>
        public void UpdateGalacticPosition(float galacticTime)
        {
            if (OrbitalRadius < 1.0f)
            {
                GalaxyPosition = BaseGalaxyPosition; // No motion at center
                return;
            }

            // Get angular velocity at this distance
            float angularVelocity = GetOrbitalAngularVelocity();

            // Calculate current angle
            float currentAngle = InitialAngle + angularVelocity * galacticTime;

            // Decompose back to 3D position (only XZ moves, Y stays same)
            float x = OrbitalRadius * MathF.Cos(currentAngle);
            float z = OrbitalRadius * MathF.Sin(currentAngle);

            // Y is taken from BaseGalaxyPosition, so vertical offset is preserved while the star
            // orbits.
            GalaxyPosition = new Vector3(x, BaseGalaxyPosition.Y, z);
        }
    }
}
