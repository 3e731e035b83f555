using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;

namespace StarmadeRemake.World;

/// <summary>
/// Represents a procedurally generated solar system with a star, planets, moons, and asteroid fields
/// </summary>
public class SolarSystem
{
    // World scale: generated distances are multiplied by this to get playable distances
    public static float WorldScale => 0.00001f; // 1/100000

    /// <summary>
    /// Name of this system (same as star name)
    /// </summary>
    public string Name { get; set; } = "Sol";

    /// <summary>
    /// All celestial bodies in this system
    /// </summary>
    public List<CelestialBody> Bodies { get; } = new();

    /// <summary>
    /// All asteroids in the system
    /// </summary>
    public List<CelestialBody> Asteroids { get; } = new();

    /// <summary>
    /// Planets with voxel terrain (for first person landing)
    /// </summary>
    public List<VoxelPlanet> VoxelPlanets { get; } = new();

    /// <summary>
    /// Planets with smooth mesh terrain (gigantic planets with LOD)
    /// </summary>
    public List<MeshPlanet> MeshPlanets { get; } = new();

    /// <summary>
    /// Wormholes procedurally generated in this system
    /// </summary>
    public List<Wormhole> Wormholes { get; } = new();

    /// <summary>
    /// The random seed used to generate this system
    /// </summary>
    public int Seed { get; private set; }

    /// <summary>
    /// The star data this system was generated from
    /// </summary>
    public StarData? SourceStar { get; private set; }

    /// <summary>
    /// The primary star
    /// </summary>
    public CelestialBody? Star { get; private set; }

    /// <summary>
    /// Time multiplier for orbital mechanics
    /// </summary>
    public float TimeScale { get; set; } = 1f;

    /// <summary>
    /// Distance multiplier for orbital paths
    /// </summary>
    public float DistanceScale { get; set; } = 1f;

    /// <summary>
    /// Generates a solar system from a specific star's data
    /// </summary>
    public static SolarSystem GenerateFromStar(StarData starData, Galaxy? galaxy = null)
    {
        // Generation is fully deterministic from the star's seed and planet count, so the same
        // StarData always yields the same bodies, asteroids and wormhole.
        var system = GenerateSystem(seed: starData.Seed, planetCount: starData.PlanetCount);
        system.SourceStar = starData;
        system.Name = starData.Name + " System";

        // Update star properties based on star data
        if (system.Star != null)
        {
            system.Star.Name = starData.Name;
            system.Star.PrimaryColor = starData.Color;
            float normalizedRadius = 8000f;
            // Star.Radius was already scaled in GenerateSystem; this assignment replaces it with
            // 8000 times the catalogued radius times WorldScale. For example, a radius of 1 gives
            // 8000 * 0.00001 = 0.08.
            system.Star.Radius = normalizedRadius * starData.Radius * WorldScale;

            // Scale light relative to temperature (5778K is our Sun baseline)
            float luminosity = starData.Temperature / 5778f;
            system.Star.LightIntensity = MathHelper.Clamp(luminosity, 0.1f, 10f);

            // Special star types
            if (starData.Type == StarType.BlackHole)
            {
                system.Star.EmitsLight = false;
                system.Star.GlowColor = Color.Transparent;
                system.Star.GlowIntensity = 0f;
                system.Star.HasRings = false;
            }
            else if (starData.Type == StarType.Pulsar)
            {
                system.Star.EmitsLight = true;
                system.Star.GlowColor = new Color(150, 180, 255);
                system.Star.GlowIntensity = 2.0f;
                system.Star.HasRings = false;
            }
        }

        // Re-evaluate planet count based on actual generated planets
        if (starData != null)
        {
            // Moons, stations, asteroids and the star are left out of this count.
            int actualPlanetCount = system.Bodies.Count(b =>
                b.BodyType == CelestialBodyType.Planet ||
                b.BodyType == CelestialBodyType.GasGiant ||
                b.BodyType == CelestialBodyType.IceGiant ||
                b.BodyType == CelestialBodyType.DwarfPlanet);
            // This writes back into the caller's StarData, replacing the catalogued count with the
            // number of bodies counted here as planets, gas giants, ice giants or dwarf planets.
            starData.PlanetCount = actualPlanetCount;

            // Create wormhole if this star has one
            if (starData.HasWormhole && starData.WormholeDestinationStarId >= 0)
            {
                CreateWormholeInSystem(system, starData, galaxy);
            }
        }

        return system;
    }

    /// <summary>
    /// Creates a procedurally generated wormhole in this star's system
    /// </summary>
    private static void CreateWormholeInSystem(SolarSystem system, StarData starData, Galaxy? galaxy)
    {
        // The offset gives the wormhole its own seeded sequence, so its placement is repeatable
        // without disturbing the sequence used for the system.
        var random = new Random(starData.Seed + 77777);

        // Get the destination star name
        StarData? destStar = galaxy?.GetStarById(starData.WormholeDestinationStarId);
        // Without a galaxy, or when the id is not found, the name falls back to one built from the
        // destination id.
        string destStarName = destStar?.Name ?? $"Unknown-{starData.WormholeDestinationStarId}";

        // Place wormhole far from the star and planets (at the edge of the system)
        float maxOrbital = 0f;
        foreach (var body in system.Bodies)
        {
            // OrbitalRadius is already in play scale at this point, so the wormhole distance comes
            // out in play scale as well.
            if (body.OrbitalRadius > maxOrbital && body.BodyType != CelestialBodyType.Star)
            {
                maxOrbital = body.OrbitalRadius;
            }
        }

        // Place wormhole at 1.5-2.5x the outermost planet distance
        float wormholeDistance = maxOrbital > 0 ? maxOrbital * (1.5f + (float)random.NextDouble()) : 500000f * WorldScale;
        float wormholeAngle = (float)random.NextDouble() * MathF.PI * 2f;
        // The range is about ±0.1 radians, so the Y offset is wormholeDistance * sin(±0.1),
        // roughly ±10% of the distance.
        float wormholeY = ((float)random.NextDouble() - 0.5f) * 0.2f; // Slight vertical variation

        // X and Z lie on a circle of wormholeDistance, and Y is added on top, so the true distance
        // from the origin is slightly more than wormholeDistance.
        Vector3 wormholePosition = new Vector3(
            wormholeDistance * MathF.Cos(wormholeAngle),
            wormholeDistance * MathF.Sin(wormholeY),
            wormholeDistance * MathF.Sin(wormholeAngle)
        );

        // Create the wormhole with cosmetic parameters
        var wormhole = new Wormhole
        {
            Id = starData.Seed,
            Name = "Wormhole to " + destStarName,
            Position = wormholePosition,
            SystemId = starData.Id,
            ConnectedWormholeId = starData.WormholeDestinationStarId,
            Seed = starData.Seed + 88888,
            Radius = 400f * WorldScale + (float)random.NextDouble() * 300f * WorldScale,
            SwirlSpeed = 0.8f + (float)random.NextDouble() * 0.6f,
            GlowIntensity = 1.2f + (float)random.NextDouble() * 0.6f
        };

        // Generate colors based on seed for visual variety
        var hueBase = (float)new Random(starData.WormholeDestinationStarId * 12345).NextDouble();
        // The hue is seeded only by the destination id, so every wormhole leading to the same star
        // gets the same colours.
        wormhole.PrimaryColor = ColorFromHue(hueBase);
        // The secondary hue is 0.15 further around the wheel, wrapping past 1. For example, 0.9
        // becomes 0.05.
        wormhole.SecondaryColor = ColorFromHue((hueBase + 0.15f) % 1f);

        system.Wormholes.Add(wormhole);
    }

    /// <summary>
    /// Helper to convert a hue value to a color
    /// </summary>
    private static Color ColorFromHue(float hue)
    {
        // The hue is split into six sextants with a fractional position f. Each case ramps one
        // channel between 55 and 255 while the other two stay at 255 and 100.
        float h = hue * 6f;
        int i = (int)Math.Floor(h);
        float f = h - i;
        float q = 1f - f;
        float t = f;

        // A hue of exactly 1.0 gives i = 6, which falls through to the default branch.
        switch (i)
        {
            case 0: return new Color(255, (int)(t * 200 + 55), 100);
            case 1: return new Color((int)(q * 200 + 55), 255, 100);
            case 2: return new Color(100, 255, (int)(t * 200 + 55));
            case 3: return new Color(100, (int)(q * 200 + 55), 255);
            case 4: return new Color((int)(t * 200 + 55), 100, 255);
            default: return new Color(255, 100, (int)(q * 200 + 55));
        }
    }


    /// <summary>
    /// Generates an entire fake solar system
    /// </summary>
    public static SolarSystem GenerateSystem(int seed = 12345, int planetCount = 5)
    {
        // Every random draw below comes from this one sequence, in order. Adding, removing or
        // reordering a draw changes every body generated after it for the same seed.
        var random = new Random(seed);
        var system = new SolarSystem();
        system.Seed = seed;

        // Create the star (center of system)
        system.Star = CreateStar(random);
        // The star must be added first, because other code takes it as the first Star body, and
        // the station search scans in insertion order.
        system.Bodies.Add(system.Star);

        // Generate planets with orbital distances
        float currentOrbitalRadius = 150000f; // First planet starts at 150,000 units

        for (int i = 0; i < planetCount; i++)
        {
            // Orbits are still in seeding units here, and they are scaled in a later pass.
            // CreatePlanet chooses the planet type from this unscaled radius.
            var planet = CreatePlanet(random, system.Star, i, currentOrbitalRadius);
            system.Bodies.Add(planet);

            // Generate moons around this planet
            int moonCount = random.Next(0, 4); // 0-3 moons per planet
            // Moons start at 5 times the unscaled planet radius. Each later moon is 2.5 to 4 radii
            // further out.
            float moonOrbitalRadius = planet.Radius * 5f; // Start moon orbit at 5x planet radius

            for (int j = 0; j < moonCount; j++)
            {
                var moon = CreateMoon(random, planet, j, moonOrbitalRadius);
                system.Bodies.Add(moon);

                moonOrbitalRadius += planet.Radius * (2.5f + (float)random.NextDouble() * 1.5f);
            }

            // Next planet farther out
            currentOrbitalRadius += 150000f + (float)random.NextDouble() * 200000f + (i * i * 50000f);
        }

        // Generate asteroid belts (inner and outer)
        if (planetCount > 1)
        {
            // Inner belt within the planetary orbits
            float innerBeltCenterRadius = currentOrbitalRadius * 0.4f + (float)random.NextDouble() * (currentOrbitalRadius * 0.2f);
            float innerBeltWidth = 15000f; // 15,000 units width
            // The asteroid count is fixed at 250 inner and 300 outer. Systems with one planet or
            // none get no belts at all.
            CreateAsteroidBelt(random, system, innerBeltCenterRadius, innerBeltWidth, 250, AsteroidBeltType.Inner);

            // Outer belt beyond the outermost planet
            float outerBeltCenterRadius = currentOrbitalRadius + 50000f + (float)random.NextDouble() * 50000f;
            float outerBeltWidth = 25000f; // 25,000 units width
            CreateAsteroidBelt(random, system, outerBeltCenterRadius, outerBeltWidth, 300, AsteroidBeltType.Outer);
        }

        // Add a space station around the third rocky planet
        CelestialBody? stationPlanet = null;
        int planetIndex = 0;
        // Only bodies of type Planet count here. A station is added only when at least three rocky
        // planets exist, and it goes around the third.
        foreach (var body in system.Bodies)
        {
            if (body.BodyType == CelestialBodyType.Planet)
            {
                if (planetIndex == 2)
                {
                    stationPlanet = body;
                    // The station is chosen after the belts have drawn their random values, so its
                    // name and angle depend on those draws.
                    break;
                }
                planetIndex++;
            }
        }

        if (stationPlanet != null)
        {
            string stationName = GenerateStationName(random, stationPlanet.Name);
            var station = CreateStation(random, stationPlanet, stationName);
            system.Bodies.Add(station);
        }

        // TRANSFORM ALL COORDINATES FROM SEEDING SCALE TO PLAY SCALE
        // ============================================================
        // Transformation factors:
        // - Positions: WorldScale (1.0e-5)
        // - Orbital Radius: WorldScale * 50 * 9 (bodies and asteroids)
        // - Body Radius/size and rings: WorldScale * 50 * 20; asteroid radius: WorldScale (metres)

        // Transform planetary bodies (star / planets / moons / stations)
        foreach (var body in system.Bodies)
        {
            // The star is the only body that starts with a non-zero position here at 0. Orbiting
            // bodies are expected to take their positions from Update.
            body.Position = body.Position * WorldScale;
            
            // Orbital Radius gets spread out so planets orbit the star.
            body.OrbitalRadius *= (WorldScale * 50f * 9f);
            
            // Body size is scaled by 0.01, so a 1000-unit planet ends up with a radius of 10.
            body.Radius *= (WorldScale * 50f * 20f);
            
            body.RingInnerRadius *= (WorldScale * 50f * 20f);
            body.RingOuterRadius *= (WorldScale * 50f * 20f);
        }

        // Transform asteroids
        foreach (var asteroid in system.Asteroids)
        {
            asteroid.Position = asteroid.Position * WorldScale;
            asteroid.Radius *= WorldScale;
            
            asteroid.OrbitalRadius *= (WorldScale * 50f * 9f);
            asteroid.RingInnerRadius *= (WorldScale * 50f * 20f);
            asteroid.RingOuterRadius *= (WorldScale * 50f * 20f);
        }

        // Generate landable mesh planets for rocky planets, moons and dwarf planets
        int voxelSeedCounter = seed + 100;
        // This pass runs after scaling, so MeshPlanet receives the play-scale radius.
        foreach (var body in system.Bodies)
        {
            // The skip list and the accepted list below are separate tests. Asteroids and any
            // other type fall through both and stay non-landable.
            if (body.BodyType == CelestialBodyType.GasGiant ||
                body.BodyType == CelestialBodyType.IceGiant ||
                body.BodyType == CelestialBodyType.Star ||
                body.BodyType == CelestialBodyType.Station)
                continue; // Skip gas giants, ice giants, star, stations

            if (body.BodyType == CelestialBodyType.Planet ||
                body.BodyType == CelestialBodyType.Moon ||
                body.BodyType == CelestialBodyType.DwarfPlanet)
            {
                MakePlanetLandableMesh(system, body, voxelSeedCounter);
                // Each landable body gets a seed 100 above the previous one, in Bodies order.
                // Reordering Bodies changes which terrain a body receives.
                voxelSeedCounter += 100;
            }
        }

        return system;
    }

    /// <summary>
    /// Creates the central star (always creates one, system always generates one)
    /// </summary>
    private static CelestialBody CreateStar(Random random)
    {
        // Variety: 60% yellow suns (like Sol), 20% orange, 15% red dwarfs, 5% blue giants
        float starType = (float)random.NextDouble();

        Color primaryColor, glowColor;
        float radius, lightIntensity;

        if (starType < 0.6f)
        {
            // Yellow sun (like our Sol)
            primaryColor = new Color(255, 250, 220);
            glowColor = new Color(255, 220, 100);
            // Radii are in seeding units and are scaled by 0.01 in GenerateSystem.
            radius = 8000f + (float)random.NextDouble() * 4000f;
            // Temperature in kelvin is stored here. It is later divided by 5500, so a yellow star
            // gives 1.0 and a blue giant gives about 1.82.
            lightIntensity = 5500f; // kelvin
        }
        else if (starType < 0.8f)
        {
            // Orange star
            primaryColor = new Color(255, 200, 150);
            glowColor = new Color(255, 180, 80);
            radius = 6000f + (float)random.NextDouble() * 3000f;
            lightIntensity = 4500f;
        }
        else if (starType < 0.95f)
        {
            // Red dwarf
            primaryColor = new Color(255, 150, 120);
            glowColor = new Color(255, 100, 80);
            radius = 3000f + (float)random.NextDouble() * 2000f;
            lightIntensity = 3500f;
        }
        else
        {
            // Blue giant (rare, bright)
            primaryColor = new Color(200, 220, 255);
            glowColor = new Color(150, 180, 255);
            radius = 15000f + (float)random.NextDouble() * 10000f;
            lightIntensity = 10000f;
        }

        return new CelestialBody
        {
            Id = "star_0",
            Name = "Sol", // In generation, the name is overwritten later by starData.Name
            BodyType = CelestialBodyType.Star,
            Position = Vector3.Zero,
            Radius = radius,
            PrimaryColor = primaryColor,
            GlowColor = glowColor,
            GlowIntensity = 1.0f,
            EmitsLight = true,
            LightIntensity = lightIntensity / 5500f, // normalized
            Description = $"A {(lightIntensity > 6000 ? "hot" : lightIntensity < 4000 ? "cool" : "moderate")} star"
        };
    }

    /// <summary>
    /// Creates a planet with random type and properties
    /// </summary>
    private static CelestialBody CreatePlanet(Random random, CelestialBody star, int index, float orbitalRadius)
    {
        // Determine planet type based on orbital distance (closer = rocky, farther = gas)
        CelestialBodyType bodyType;
        Color primaryColor, secondaryColor, glowColor = Color.Transparent;
        float radius;
        bool hasRings = false;
        float glowIntensity = 0f;

        // The type bands fall at orbital radius 750,000, 1,500,000 and 3,000,000 unscaled units.
        // With the starting radius of 150,000, the first planet is always an inner rocky world.
        float distanceFromStar = orbitalRadius / 1500000f; // relative distance scale

        string description;

        if (distanceFromStar < 0.5f)
        {
            // Inner planets: rocky, hot
            bodyType = CelestialBodyType.Planet;
            if ((float)random.NextDouble() < 0.5f)
            {
                // Cratered rock
                primaryColor = new Color(160, 145, 130);
                secondaryColor = new Color(120, 105, 90);
                description = "A barren rocky world, scarred by ancient impacts";
            }
            else
            {
                // Volcanic hellscape
                primaryColor = new Color(80, 60, 55);
                secondaryColor = new Color(180, 80, 40);
                // Only the volcanic variant glows above 0.3. The lava test in
                // MakePlanetLandableMesh depends on this, since the other rocky types glow at most
                // 0.25.
                glowColor = new Color(255, 120, 60);
                glowIntensity = 0.4f;
                description = "A volcanic hellscape with rivers of lava";
            }
            radius = 800f + (float)random.NextDouble() * 400f;
        }
        else if (distanceFromStar < 1.0f)
        {
            // Middle planets: variety of rocky worlds
            float roll = (float)random.NextDouble();
            if (roll < 0.3f)
            {
                // Earth-like: blue oceans, green continents
                bodyType = CelestialBodyType.Planet;
                primaryColor = new Color(70, 130, 200);
                secondaryColor = new Color(80, 160, 90);
                glowColor = new Color(140, 190, 255);
                glowIntensity = 0.25f;
                description = "A living world with vast oceans and verdant continents";
            }
            else if (roll < 0.6f)
            {
                // Mars-like: desert/sandy
                bodyType = CelestialBodyType.Planet;
                primaryColor = new Color(210, 175, 120);
                secondaryColor = new Color(170, 130, 70);
                glowColor = new Color(255, 230, 190);
                glowIntensity = 0.15f;
                description = "An arid desert world swept by eternal sandstorms";
            }
            else
            {
                // Rust world
                bodyType = CelestialBodyType.Planet;
                primaryColor = new Color(190, 110, 70);
                secondaryColor = new Color(160, 90, 55);
                glowColor = new Color(200, 150, 120);
                glowIntensity = 0.1f;
                description = "A cold, rusty world with ancient dry riverbeds";
            }
            radius = 1200f + (float)random.NextDouble() * 600f;
        }
        else if (distanceFromStar < 2.0f)
        {
            // Gas giants
            bodyType = CelestialBodyType.GasGiant;
            if ((float)random.NextDouble() < 0.5f)
            {
                // Jupiter-like with storms
                primaryColor = new Color(210, 170, 130);
                secondaryColor = new Color(170, 130, 90);
                glowColor = new Color(255, 200, 150);
                glowIntensity = 0.1f; // atmospheric glow
                description = "A colossal gas giant with raging storms visible from orbit";
            }
            else
            {
                // Saturn-like with rings
                primaryColor = new Color(235, 215, 175);
                secondaryColor = new Color(195, 175, 135);
                hasRings = true;
                glowColor = new Color(255, 240, 200);
                glowIntensity = 0.1f;
                description = "A majestic ringed giant, jewel of the system";
            }
            radius = 3000f + (float)random.NextDouble() * 2000f;
        }
        else
        {
            // Ice giants / outer planets
            bodyType = CelestialBodyType.IceGiant;
            if ((float)random.NextDouble() < 0.5f)
            {
                // Neptune-like (blue)
                primaryColor = new Color(80, 130, 220);
                secondaryColor = new Color(60, 100, 180);
                glowColor = new Color(120, 170, 255);
                glowIntensity = 0.15f;
                description = "A frigid ice giant shrouded in methane clouds";
            }
            else
            {
                // Uranus-like (cyan/white)
                primaryColor = new Color(175, 215, 225);
                secondaryColor = new Color(145, 195, 205);
                glowColor = new Color(200, 235, 245);
                glowIntensity = 0.1f;
                description = "A pale ice giant tilted on its side";
            }
            radius = 1800f + (float)random.NextDouble() * 1200f;
            // Ice giants draw their ring chance after their colour draw. Gas giants get rings only
            // through the Saturn-like branch.
            hasRings = random.NextDouble() < 0.4f; // 40% chance of rings
        }

        // Generate planet name
        string name = GeneratePlanetName(random, index, bodyType);

        return new CelestialBody
        {
            Id = $"planet_{index}",
            Name = name,
            BodyType = bodyType,
            Parent = star,
            OrbitalRadius = orbitalRadius,
            OrbitalPeriod = 3600f + orbitalRadius * 2f * 50f * 5f,
            OrbitalAngle = (float)random.NextDouble() * MathHelper.TwoPi,
            OrbitalInclination = ((float)random.NextDouble() - 0.5f) * 0.15f, // slight tilt
            Radius = radius,
            PrimaryColor = primaryColor,
            SecondaryColor = secondaryColor,
            GlowColor = glowColor,
            GlowIntensity = glowIntensity,
            HasRings = hasRings,
            RingInnerRadius = radius * 1.4f,
            RingOuterRadius = radius * 2.2f,
            RotationPeriod = 1800f + (float)random.NextDouble() * 1800f,
            AxialTilt = ((float)random.NextDouble() - 0.5f) * 0.5f,
            Description = description
        };
    }

    /// <summary>
    /// Creates a moon orbiting a planet
    /// </summary>
    private static CelestialBody CreateMoon(Random random, CelestialBody planet, int index, float orbitalRadius)
    {
        // A moon's radius is 15% to 35% of its parent's unscaled radius.
        float moonRadius = planet.Radius * (0.15f + (float)random.NextDouble() * 0.2f);

        Color moonColor;
        float colorRoll = (float)random.NextDouble();
        if (colorRoll < 0.4f)
        {
            moonColor = new Color(200, 200, 200); // grey/icy
        }
        else if (colorRoll < 0.7f)
        {
            moonColor = new Color(180, 160, 140); // rocky brown
        }
        else
        {
            moonColor = new Color(220, 200, 180); // diverse
        }

        string moonName = GenerateMoonName(random, planet.Name, index);

        return new CelestialBody
        {
            Id = $"{planet.Id}_moon_{index}",
            Name = moonName,
            BodyType = CelestialBodyType.Moon,
            Parent = planet,
            OrbitalRadius = orbitalRadius,
            OrbitalPeriod = 300f + orbitalRadius * 3f,
            OrbitalAngle = (float)random.NextDouble() * MathHelper.TwoPi,
            Radius = moonRadius,
            PrimaryColor = moonColor,
            SecondaryColor = moonColor * 0.8f,
            RotationPeriod = 600f + (float)random.NextDouble() * 1200f,
            Description = $"A moon orbiting {planet.Name}"
        };
    }

    /// <summary>
    /// Creates an asteroid belt with procedurally generated asteroids
    /// </summary>
    private static void CreateAsteroidBelt(Random random, SolarSystem system, float centerRadius, float width, int count, AsteroidBeltType beltType = AsteroidBeltType.Inner)
    {
        // Determine which resources spawn in this belt based on belt type
        ResourceType[] availableResources = beltType switch
        {
            AsteroidBeltType.Inner => new[] { ResourceType.Iron, ResourceType.Copper },
            AsteroidBeltType.Outer => new[] { ResourceType.Silicon, ResourceType.Gold, ResourceType.Fuel },
            _ => new ResourceType[1]
        };

        // Generate asteroids in this belt
        int startIndex = system.Asteroids.Count;
        for (int i = 0; i < count; i++)
        {
            // Random angular position around the star
            float angle = (float)random.NextDouble() * MathHelper.TwoPi;

            // Radial position: center of belt +/- width/2
            float radialVariation = ((float)random.NextDouble() - 0.5f) * width;
            float radius = centerRadius + radialVariation;

            // Vertical disperse (belt is not perfectly flat)
            float heightVariation = width * 0.15f; // +/- 15% of width
            float yPos = ((float)random.NextDouble() - 0.5f) * heightVariation;

            // Calculate spatial coordinates (centered out from star at origin 0,0)
            float x = radius * MathF.Cos(angle);
            float z = radius * MathF.Sin(angle);

            // Asteroid size: 2-10 meters
            float asteroidRadius = 2f + (float)random.NextDouble() * 8f;

            // Pick a resource type from available types for this belt
            var chosenResource = availableResources[random.Next(availableResources.Length)];
            float rarity = ResourceProperties.GetRarity(chosenResource);

            // 80% chance to spawn with resources - rarity reduces amount but doesn't eliminate asteroids
            bool hasResources = (random.NextDouble() > 0.2);

            // Amount scales with asteroid size - larger asteroids have more
            // Rarer resources spawn in smaller amounts
            int resourceAmount = hasResources
                ? (int)(asteroidRadius * 50f * (1f - rarity * 0.5f) * (0.5 + random.NextDouble()))
                : 0;

            // Asteroid appearance matches its mineral resource
            Color asteroidColor = hasResources
                ? ResourceProperties.GetAsteroidTint(chosenResource)
                : new Color(120 + random.Next(40), 110 + random.Next(40), 100 + random.Next(40));

            // Random tint offset to make mineral deposits look noisy/veined (+/- 20 offsets)
            Color asteroidTint = new Color(
                Math.Clamp(asteroidColor.R + random.Next(-20, 20), 0, 255),
                Math.Clamp(asteroidColor.G + random.Next(-20, 20), 0, 255),
                Math.Clamp(asteroidColor.B + random.Next(-20, 20), 0, 255)
            );

            string beltPrefix = beltType == AsteroidBeltType.Inner ? "IA" : "OA";
            string resNameSuffix = hasResources ? $" ({ResourceProperties.GetName(chosenResource)})" : "";

            var asteroid = new CelestialBody
            {
                Id = $"asteroid_{beltPrefix}_{startIndex + i}",
                Name = $"{beltPrefix}-{(startIndex + i):D4}{resNameSuffix}",
                BodyType = CelestialBodyType.Asteroid,
                Position = new Vector3(x, yPos, z),
                Radius = asteroidRadius * 10f, // compressed visual (2m-10m becomes 20m-100m)
                PrimaryColor = asteroidTint,
                OrbitalRadius = radius,
                OrbitalPeriod = 3600f + radius * 2f * 50f * 5f, // slower orbits further out, as planets
                OrbitalAngle = angle,
                Parent = system.Star,
                RotationPeriod = 60f + (float)random.NextDouble() * 300f,
                Description = hasResources
                    ? $"A {(asteroidRadius > 6f ? "large" : asteroidRadius > 4f ? "medium" : "small")} asteroid rich in {ResourceProperties.GetName(chosenResource)}"
                    : "A barren space rock",
                ResourceContent = hasResources ? chosenResource : null,
                ResourceAmount = resourceAmount
            };

            system.Asteroids.Add(asteroid);
        }
    }

    /// <summary>
    /// Creates a space station orbiting a planet
    /// </summary>
    private static CelestialBody CreateStation(Random random, CelestialBody planet, string name)
    {
        // This uses the unscaled planet radius. The Radius of 5 below is also scaled afterwards,
        // to 0.05.
        float orbitRadius = planet.Radius * 4f;

        return new CelestialBody
        {
            Id = "station_" + planet.Id,
            Name = name,
            BodyType = CelestialBodyType.Station,
            Parent = planet,
            OrbitalRadius = orbitRadius,
            OrbitalPeriod = 600f,
            OrbitalAngle = (float)random.NextDouble() * MathHelper.TwoPi,
            Radius = 5f,
            PrimaryColor = new Color(180, 180, 200),
            SecondaryColor = new Color(100, 100, 120),
            GlowColor = new Color(100, 200, 255),
            GlowIntensity = 0.5f,
            CanLand = true,
            Description = $"An orbital space station"
        };
    }

    /// <summary>
    /// Updates all celestial body positions in the system using multi-threading
    /// </summary>
    public void Update(float deltaTime)
    {
        // First, calculate orbital positions for all bodies in parallel
        var parentPositionLookup = Bodies.Concat(Asteroids)
            .ToDictionary(body => body, body => body.Position);

        // Compute next states in parallel
        var bodyStates = new CelestialBodyState[Bodies.Count];
        // CalculateNextState runs concurrently across bodies, so it must only read shared state
        // and return a new state. All writes wait for the sequential apply pass.
        Parallel.For(0, Bodies.Count, i =>
        {
            var body = Bodies[i];
            var parentPos = body.Parent != null && parentPositionLookup.TryGetValue(body.Parent, out var p)
                ? p
                : Vector3.Zero;
            bodyStates[i] = body.CalculateNextState(deltaTime, TimeScale, parentPos);
        });

        var asteroidStates = new CelestialBodyState[Asteroids.Count];
        Parallel.For(0, Asteroids.Count, i =>
        {
            var asteroid = Asteroids[i];
            var parentPos = asteroid.Parent != null && parentPositionLookup.TryGetValue(asteroid.Parent, out var p)
                ? p
                : Vector3.Zero;
            asteroidStates[i] = asteroid.CalculateNextState(deltaTime, TimeScale, parentPos);
        });

        // Apply state updates back to bodies
        for (int i = 0; i < Bodies.Count; i++)
        {
            // States are applied only after all computation is finished, so no parallel reader
            // sees a half-updated position.
            Bodies[i].ApplyState(bodyStates[i]);
        }

        for (int i = 0; i < Asteroids.Count; i++)
        {
            Asteroids[i].ApplyState(asteroidStates[i]);
        }

        // Update wormholes (swirl animation)
        foreach (var wormhole in Wormholes)
        {
            wormhole.Update(deltaTime);
        }
    }

    /// <summary>
    /// Nothing in this file calls this; generation uses MakePlanetLandableMesh instead.
    /// </summary>
    private static void MakePlanetLandable(SolarSystem system, CelestialBody body, int seed)
    {
        // Generate voxel grid size based on planet radius
        int gridSize = (int)(body.Radius / 2.0E-05f);

        // Keep grid size reasonable for performance
        gridSize = Math.Max(200, Math.Min(1024, gridSize));

        // Update radius to match grid for proper scaling
        body.Radius = gridSize * 2.0E-05f;

        // Create voxel planet
        var voxelPlanet = new VoxelPlanet(body, gridSize, seed);

        if (body.BodyType == CelestialBodyType.Moon)
        {
            // Moon colors and gravity
            voxelPlanet.MaxTerrainHeight = 48; // Lower hills
            voxelPlanet.SurfaceGravity = 1.62f; // Moon gravity (~1/6 Earth)
            voxelPlanet.Colors = new PlanetColors
            {
                DeepRock = new Color(55, 55, 60),
                Rock = new Color(95, 95, 100),
                Dirt = new Color(135, 135, 140),
                Grass = new Color(135, 135, 140),
                Sand = new Color(165, 165, 170),
                Snow = new Color(195, 195, 200),
                Water = new Color(75, 75, 80)
            };
        }
        else
        {
            // Procedural Color Classification Mapping
            voxelPlanet.MaxTerrainHeight = 80; // Normal hills
            voxelPlanet.SurfaceGravity = 9.8f;

            Color pColor = body.PrimaryColor;
            float red = pColor.R / 255f;
            float green = pColor.G / 255f;
            float blue = pColor.B / 255f;

            // The colour tests overlap. The order of the if-chain decides which one wins, and lava
            // is checked first.
            bool isOcean = blue > red && blue > green;
            bool isDesert = red > 0.7f && green > 0.5f && blue < 0.5f;
            bool isLava = body.GlowIntensity > 0.3f;
            bool isMars = red > 0.6f && green < 0.5f && blue < 0.4f;

            if (isLava)
            {
                voxelPlanet.Colors = new PlanetColors
                {
                    DeepRock = new Color(30, 20, 20),
                    Rock = new Color(50, 35, 30),
                    Dirt = new Color(70, 45, 35),
                    Grass = new Color(60, 40, 30),
                    Sand = new Color(90, 60, 40),
                    Snow = new Color(80, 70, 65),
                    Water = new Color(180, 60, 20) // Lava lakes instead of water!
                };
                voxelPlanet.SurfaceGravity = 8.5f; // Volcanic gravity
            }
            else if (isOcean)
            {
                voxelPlanet.Colors = new PlanetColors
                {
                    DeepRock = new Color(50, 45, 40), // Dark rock coastal seabed
                    Rock = new Color(90, 85, 80), // Eroded coastal cliff banks
                    Dirt = new Color(110, 85, 60), // Muddy shallow coastal sand
                    Grass = new Color(60, 140, 50), // Gorgeous emerald jungle grassland
                    Sand = new Color(220, 200, 150), // Soft beach sand for shorelines
                    Snow = new Color(250, 252, 255), // Polar snowcaps
                    Water = new Color(30, 90, 160) // Deep Earth ocean blue
                };
            }
            else if (isDesert)
            {
                voxelPlanet.Colors = new PlanetColors
                {
                    DeepRock = new Color(100, 70, 50),
                    Rock = new Color(150, 110, 80),
                    Dirt = new Color(180, 140, 100),
                    Grass = new Color(160, 150, 90),
                    Sand = new Color(230, 200, 140),
                    Snow = new Color(255, 250, 240),
                    Water = new Color(60, 100, 120)
                };
                voxelPlanet.SurfaceGravity = 8.0f; // Desert world gravity
            }
            else if (isMars)
            {
                voxelPlanet.Colors = new PlanetColors
                {
                    DeepRock = new Color(80, 50, 40),
                    Rock = new Color(130, 80, 60),
                    Dirt = new Color(170, 100, 70),
                    Grass = new Color(150, 110, 80),
                    Sand = new Color(200, 140, 100),
                    Snow = new Color(220, 200, 190),
                    Water = new Color(100, 80, 70)
                };
                voxelPlanet.SurfaceGravity = 3.7f; // Mars gravity
            }
            else
            {
                // Custom or neutral planet: Lush default terrain
                voxelPlanet.Colors = new PlanetColors
                {
                    DeepRock = new Color(60, 55, 50),
                    Rock = new Color(110, 100, 90),
                    Dirt = new Color(130, 115, 95),
                    Grass = new Color(100, 120, 80),
                    Sand = new Color(180, 165, 140),
                    Snow = new Color(230, 235, 240),
                    Water = new Color(50, 80, 110) // Deep Ocean
                };
            }
        }

        // Attach the voxel planet data to the body
        body.VoxelPlanet = voxelPlanet;
        body.CanLand = true;

        // Add to system's voxel planets list
        system.VoxelPlanets.Add(voxelPlanet);
    }

    private static void MakePlanetLandableMesh(SolarSystem system, CelestialBody body, int seed)
    {
        // Procedural Color Classification Mapping
        Color pColor = body.PrimaryColor;
        float red = pColor.R / 255f;
        float green = pColor.G / 255f;
        float blue = pColor.B / 255f;

        // The Earth-like planet colour (70,130,200) passes the ocean test. The rust colour
        // (190,110,70) passes the Mars test at 0.75/0.43/0.27. The sand colour (210,175,120)
        // passes the desert test.
        bool isOcean = blue > red && blue > green;
        bool isDesert = red > 0.7f && green > 0.5f && blue < 0.5f;
        bool isLava = body.GlowIntensity > 0.3f;
        bool isMars = red > 0.6f && green < 0.5f && blue < 0.4f;

        PlanetNoiseParams noiseParams;
        MeshPlanetColors colors;
        float surfaceGravity;

        // Surface gravity values are in scaled world units
        if (body.BodyType == CelestialBodyType.Moon)
        {
            noiseParams = PlanetNoiseParams.Moon(seed);
            colors = MeshPlanetColors.Moon;
            // Gravity is in scaled world units, which is the real value times 1e-5.
            surfaceGravity = 1.62e-5f; // Moon gravity
        }
        else if (isLava)
        {
            noiseParams = PlanetNoiseParams.Rocky(seed);
            noiseParams.OceanLevel = 0.1f; // Small lava lakes
            colors = MeshPlanetColors.Volcanic;
            surfaceGravity = 8.5e-5f; // Volcanic gravity
        }
        else if (isOcean)
        {
            noiseParams = PlanetNoiseParams.Default(seed);
            noiseParams.OceanLevel = 0.4f; // Planet ocean coverage
            colors = MeshPlanetColors.Default;
            surfaceGravity = 9.8e-5f; // Standard Earth gravity
        }
        else if (isDesert)
        {
            noiseParams = PlanetNoiseParams.Rocky(seed);
            noiseParams.OceanLevel = 0.05f; // Small oasis lakes
            colors = MeshPlanetColors.Desert;
            surfaceGravity = 8.0e-5f; // Planet desert world gravity
        }
        else if (isMars)
        {
            noiseParams = PlanetNoiseParams.Rocky(seed);
            noiseParams.OceanLevel = 0.0f; // No oceans
            colors = new MeshPlanetColors
            {
                DeepOcean = new Color(100, 80, 70),
                ShallowOcean = new Color(120, 90, 80),
                Beach = new Color(200, 140, 100),
                Lowland = new Color(170, 100, 70),
                Highland = new Color(150, 90, 60),
                Mountain = new Color(130, 80, 60),
                Snow = new Color(220, 200, 190)
            };
            surfaceGravity = 3.6999998e-5f; // Mars gravity
        }
        else
        {
            // Custom or neutral planet: Lush default terrain
            noiseParams = PlanetNoiseParams.Default(seed);
            noiseParams.OceanLevel = 0.25f; // Planet ocean coverage
            colors = new MeshPlanetColors
            {
                DeepOcean = new Color(50, 80, 110), // Deep Ocean
                ShallowOcean = new Color(60, 100, 130), // Shallow Ocean
                Beach = new Color(180, 165, 140), // Beach sand
                Lowland = new Color(100, 120, 80), // Plains/Grass
                Highland = new Color(130, 115, 95), // Highlands
                Mountain = new Color(110, 100, 90), // Rock
                Snow = new Color(230, 235, 240) // Snow
            };
            surfaceGravity = 9.8e-5f; // Standard Earth gravity
        }

        // Create mesh planet
        var meshPlanet = new MeshPlanet(body, body.Radius, noiseParams);
        meshPlanet.SurfaceGravity = surfaceGravity;
        meshPlanet.Colors = colors;

        // Attach to body
        body.MeshPlanet = meshPlanet;
        body.CanLand = true; // Keep landable flag so planets can be landed on

        // Add to system
        system.MeshPlanets.Add(meshPlanet);
    }

    /// <summary>
    /// Generates a unique planet name based on type and index
    /// </summary>
    private static string GeneratePlanetName(Random random, int index, CelestialBodyType bodyType)
    {
        float nameType = (float)random.NextDouble();

        if (nameType < 0.35f)
        {
            // Greek letter names
            var greekLetters = new[] { "Alpha", "Beta", "Gamma", "Delta", "Epsilon", "Zeta", "Eta", "Theta",
                "Iota", "Kappa", "Lambda", "Mu", "Nu", "Xi", "Omicron", "Pi", "Rho", "Sigma", "Tau",
                "Upsilon", "Phi", "Chi", "Psi", "Omega" };
            var constellations = new[] { "Centauri", "Eridani", "Ceti", "Cygni", "Draconis", "Pegasi", "Lyrae",
                "Aquilae", "Orionis", "Ursae", "Tauri", "Virginis", "Leonis", "Scorpii", "Sagittarii",
                "Capricorni", "Piscium", "Arietis" };
            // Planet indexes from 0 give letters 'b', 'c' and so on. There is no wrap, so index 25
            // already goes past 'z'.
            var letter = (char)('b' + index);
            return $"{greekLetters[random.Next(greekLetters.Length)]} {constellations[random.Next(constellations.Length)]} {letter}";
        }
        else if (nameType < 0.55f)
        {
            // Mythological names
            string[] names = bodyType switch
            {
                CelestialBodyType.GasGiant => new[] { "Kronos", "Typhon", "Hyperion", "Oceanus", "Tethys",
                    "Rhea", "Themis", "Mnemosyne", "Phoebe", "Theia", "Coeus", "Crius", "Iapetus",
                    "Atlas", "Prometheus", "Epimetheus" },
                CelestialBodyType.IceGiant => new[] { "Boreas", "Khione", "Skadi", "Ymir", "Jotun",
                    "Thrym", "Niflheim", "Helheim", "Fimbulwinter", "Surtr" },
                _ => new[] { "Athena", "Apollo", "Artemis", "Ares", "Hera", "Demeter", "Hestia",
                    "Hermes", "Hephaestus", "Dionysus", "Persephone", "Hecate", "Selene", "Helios",
                    "Eos", "Nyx", "Erebus", "Gaia", "Tartarus", "Chronos", "Aether", "Hemera",
                    "Thalassa", "Pontus", "Ourea", "Ananke" }
            };
            return names[random.Next(names.Length)];
        }
        else if (nameType < 0.75f)
        {
            // Sci-fi pronounceable names
            string[] prefixes = { "Zel", "Kry", "Vor", "Xan", "Nex", "Tal", "Zor", "Vel", "Kar", "Mal",
                "Dra", "Pyr", "Axi", "Ori", "Ven", "Sol", "Lun", "Ter", "Gal", "Nov", "Ast", "Cel",
                "Cos", "Neb", "Qua", "Pul", "Mag" };
            string[] middles = { "ar", "or", "an", "en", "in", "on", "un", "al", "el", "il", "ol", "ul",
                "ax", "ex", "ix", "ox", "ux", "is", "os", "us", "as", "es", "" };
            string[] suffixes = { "ia", "us", "on", "ar", "ax", "ix", "os", "is", "um", "a", "e", "i", "o",
                "ith", "oth", "ath", "eth", "prime", "ion", "eon", "aan", "een", "iin" };
            return prefixes[random.Next(prefixes.Length)] + middles[random.Next(middles.Length)] +
                suffixes[random.Next(suffixes.Length)];
        }
        else if (nameType < 0.9f)
        {
            // Catalog-style names
            string[] prefixes = { "KOI", "TOI", "HAT-P", "WASP", "TrES", "XO", "CoRoT", "K2", "EPIC",
                "OGLE", "MOA", "Kepler", "TESS", "Gaia" };
            string prefix = prefixes[random.Next(prefixes.Length)];
            // The upper bound is exclusive, so numbers run from 100 to 9998.
            int number = random.Next(100, 9999);
            // The letter cycles through b to i every eight planets.
            char letter = (char)('b' + (index % 8));
            return $"{prefix}-{number}{letter}";
        }
        else
        {
            // Descriptive names
            string[] descriptors = bodyType switch
            {
                CelestialBodyType.GasGiant => new[] { "Thunderhead", "Stormking", "Cloudweaver",
                    "Skydancer", "Windwalker", "Tempestborn", "Cyclone", "Vortex", "Maelstrom",
                    "Turbulence" },
                CelestialBodyType.IceGiant => new[] { "Frostfall", "Crystalveil", "Snowdrift",
                    "Icebound", "Glacialis", "Permafrost", "Wintermere", "Coldforge", "Rimeheart",
                    "Icecrown" },
                _ => new[] { "Haven", "Refuge", "Sanctuary", "Bastion", "Citadel", "Prospect",
                    "Fortune", "Promise", "Horizon", "Frontier", "Pioneer", "Venture", "Discovery",
                    "Endeavor", "Opportunity" }
            };
            return descriptors[random.Next(descriptors.Length)];
        }
    }

    /// <summary>
    /// Generates a unique station name
    /// </summary>
    private static string GenerateStationName(Random random, string planetName)
    {
        float nameType = (float)random.NextDouble();

        if (nameType < 0.4f)
        {
            // Orbital designation
            string[] names = { "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel", "India",
                "Juliet", "Kilo", "Lima", "Mike", "November", "Oscar", "Papa", "Quebec", "Romeo", "Sierra",
                "Tango", "Uniform", "Victor", "Whiskey", "X-ray", "Yankee", "Zulu" };
            return $"{names[random.Next(names.Length)]} Station";
        }
        else if (nameType < 0.7f)
        {
            // Named after planet
            string[] suffixes = { "Orbital", "Gateway", "Waystation", "Outpost", "Hub", "Port", "Dock", "Platform", "Complex", "Base" };
            return $"{planetName} {suffixes[random.Next(suffixes.Length)]}";
        }
        else
        {
            // Sci-fi name
            string[] prefixes = { "Deep Space", "Frontier", "Horizon", "Starlight", "Void", "Eclipse",
                "Zenith", "Apex", "Nova", "Quantum", "Stellar", "Orbital" };
            string[] suffixes = { "Station", "One", "Prime", "Central", "Command", "Nexus", "Core", "Array" };
            return $"{prefixes[random.Next(prefixes.Length)]} {suffixes[random.Next(suffixes.Length)]}";
        }
    }

    /// <summary>
    /// Generates a unique moon name
    /// </summary>
    private static string GenerateMoonName(Random random, string parentName, int moonIndex)
    {
        float nameType = (float)random.NextDouble();

        if (nameType < 0.4f)
        {
            // Roman numerals
            string[] numerals = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII" };
            // Past twelve moons the numeral falls back to an Arabic number. Since at most three
            // moons are generated, this branch is not reached.
            string numeral = moonIndex < numerals.Length ? numerals[moonIndex] : $"{moonIndex + 1}";
            return $"{parentName} {numeral}";
        }
        else if (nameType < 0.7f)
        {
            // Mythological moon names
            string[] names = { "Luna", "Selene", "Phoebe", "Rhea", "Dione", "Tethys", "Enceladus", "Mimas",
                "Hyperion", "Iapetus", "Titan", "Callisto", "Europa", "Ganymede", "Io", "Triton", "Charon",
                "Oberon", "Titania", "Ariel", "Umbriel", "Miranda", "Nereid", "Proteus", "Larissa", "Galatea",
                "Despina", "Thalassa", "Naiad" };
            return names[random.Next(names.Length)];
        }
        else
        {
            // Letter designation
            char letter = (char)('a' + moonIndex);
            return $"{parentName}-{letter}";
        }
    }

    /// <summary>
    /// Gets the nearest celestial body to a position.
    /// </summary>
    public CelestialBody? GetNearestBody(Vector3 position, bool includeStar = true, bool includeAsteroids = false)
    {
        CelestialBody? nearest = null;
        // Ties keep the earlier body, and Bodies comes before Asteroids. An empty system returns
        // null.
        float nearestDist = float.MaxValue;

        foreach (var body in Bodies)
        {
            if (!includeStar && body.BodyType == CelestialBodyType.Star)
                continue;

            float dist = body.GetDistanceToCenter(position);
            if (dist < nearestDist)
            {
                nearestDist = dist;
                nearest = body;
            }
        }

        if (includeAsteroids)
        {
            foreach (var asteroid in Asteroids)
            {
                float dist = asteroid.GetDistanceToCenter(position);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = asteroid;
                }
            }
        }

        return nearest;
    }

    /// <summary>
    /// Gets all bodies within a certain radius.
    /// </summary>
    public IEnumerable<CelestialBody> GetBodiesInRange(Vector3 position, float range)
        => Bodies.Where(b => b.GetDistanceToCenter(position) <= range);

    /// <summary>
    /// Gets all wormholes within a certain radius.
    /// </summary>
    public IEnumerable<Wormhole> GetWormholesInRange(Vector3 position, float range)
        => Wormholes.Where(w => w.GetDistanceTo(position) <= range);

    /// <summary>
    /// Gets the nearest wormhole to a position.
    /// </summary>
    public Wormhole? GetNearestWormhole(Vector3 position)
    {
        Wormhole? nearest = null;
        float nearestDist = float.MaxValue;
        foreach (var w in Wormholes)
        {
            float dist = w.GetDistanceTo(position);
            if (dist < nearestDist)
            {
                nearestDist = dist;
                nearest = w;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Checks if a position is inside any wormhole in this system.
    /// </summary>
    public Wormhole? GetWormholeAtPosition(Vector3 position)
    {
        foreach (var wormhole in Wormholes)
        {
            // The first match in list order is returned, even when wormholes overlap.
            if (wormhole.IsPositionInsideRadius(position))
                return wormhole;
        }
        return null;
    }

    /// <summary>
    /// Cleanup when system is destroyed
    /// </summary>
    public void Dispose()
    {
        // Each planet is disposed of before its list is cleared. Dispose is not idempotent here,
        // and the Bodies and Asteroids lists stay populated.
        foreach (var voxelPlanet in VoxelPlanets)
        {
            voxelPlanet.Dispose();
        }
        VoxelPlanets.Clear();

        foreach (var meshPlanet in MeshPlanets)
        {
            meshPlanet.Dispose();
        }
        MeshPlanets.Clear();

        Wormholes.Clear();
    }
}
