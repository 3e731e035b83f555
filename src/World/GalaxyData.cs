/*
 * Builds a galaxy's description from an integer seed. Generate creates one Random from the seed
 * and reads it in a fixed order: the type roll, then the type's radius and star count, then
 * rotation, tilt and finally the name. The same seed therefore gives the same galaxy only while
 * that order of draws stays unchanged. The object also holds visit flags and an optional reference
 * to a loaded Galaxy, and IsLoaded reports whether that reference is set. GetDescription and the
 * apparent brightness and size methods derive display values from Radius and EstimatedStarCount.
 */
using Microsoft.Xna.Framework;
using System;
using System.Linq;

namespace StarmadeRemake.World;

/// <summary>
/// Represents a galaxy in the universe with its properties.
/// </summary>
public class GalaxyData
{
    public int Id { get; set; }
    public Vector3 UniversePosition { get; set; }
    public GalaxyType Type { get; set; }
    public int Seed { get; set; }
    public float Radius { get; set; }
    public int EstimatedStarCount { get; set; }
    public Color PrimaryColor { get; set; }
    public Color SecondaryColor { get; set; }
    public float RotationAngle { get; set; }
    public float TiltAngle { get; set; }
    public string Name { get; set; } = "Unknown Galaxy";
    
    // Visibility state
    public bool Visited { get; set; }
    public bool IsHomeGalaxy { get; set; }
    
    // Loaded galaxy reference (null if far away)
    public Galaxy? LoadedGalaxy { get; set; }
    public bool IsLoaded => LoadedGalaxy != null;
    
    /// <summary>
    /// Generate a galaxy from position and seed.
    /// </summary>
    public static GalaxyData Generate(int id, Vector3 universePosition, int seed)
    {
        // Every draw below comes from this single Random, including the draws inside
        // GetTypeProperties and GenerateName. Adding, removing or reordering any NextDouble or
        // Next call changes the galaxy that existing seeds produce.
        var random = new Random(seed);
        
        // Determine galaxy type based on random roll
        GalaxyType type;
        // The thresholds are cumulative, which gives Spiral 30%, BarredSpiral 30%, Elliptical 20%,
        // Irregular 10% and Dwarf 10%. For example, a roll of 0.65 fails the 0.3 and 0.6 tests and
        // passes 0.8, so it yields Elliptical.
        float typeRoll = (float)random.NextDouble();
        if (typeRoll < 0.3f)
            type = GalaxyType.Spiral;
        else if (typeRoll < 0.6f)
            type = GalaxyType.BarredSpiral;
        else if (typeRoll < 0.8f)
            type = GalaxyType.Elliptical;
        else if (typeRoll < 0.9f)
            type = GalaxyType.Irregular;
        else
            type = GalaxyType.Dwarf;
        
        // Generate properties based on type
        var (radius, starCount, primaryColor, secondaryColor) = GetTypeProperties(type, random);
        
        // Object initializer assignments run in written order, so the rotation draw comes before
        // the tilt draw, which comes before the name draws. RotationAngle falls in [0, 2π).
        // TiltAngle is (NextDouble − 0.5) × 0.8π, which falls in [−0.4π, 0.4π), roughly ±72
        // degrees.
        return new GalaxyData
        {
            Id = id,
            UniversePosition = universePosition,
            Type = type,
            Seed = seed,
            Radius = radius,
            EstimatedStarCount = starCount,
            PrimaryColor = primaryColor,
            SecondaryColor = secondaryColor,
            RotationAngle = (float)random.NextDouble() * MathF.PI * 2f,
            TiltAngle = (float)(random.NextDouble() - 0.5) * MathF.PI * 0.8f,
            Name = GenerateName(random, type)
        };
    }
    
    /// <summary>
    /// Each arm draws one NextDouble for the radius and then one Next for the star count. Next's
    /// upper bound is exclusive, so a Spiral gets a radius in [2000, 3000) and 6000 to 9999 stars.
    /// The fallback arm draws nothing, and Generate never selects it.
    /// </summary>
    private static (float radius, int starCount, Color primary, Color secondary) GetTypeProperties(GalaxyType type, Random random)
    {
        return type switch
        {
            GalaxyType.Spiral => (
                2000f + (float)random.NextDouble() * 1000f,
                6000 + random.Next(4000),
                new Color(180, 190, 220),
                new Color(220, 200, 255)
            ),
            GalaxyType.BarredSpiral => (
                2200f + (float)random.NextDouble() * 1200f,
                7000 + random.Next(4000),
                new Color(200, 195, 210),
                new Color(255, 220, 180)
            ),
            GalaxyType.Elliptical => (
                1500f + (float)random.NextDouble() * 2000f,
                8000 + random.Next(7000),
                new Color(255, 220, 180),
                new Color(255, 200, 150)
            ),
            GalaxyType.Irregular => (
                1000f + (float)random.NextDouble() * 1000f,
                2000 + random.Next(3000),
                new Color(180, 200, 255),
                new Color(255, 180, 220)
            ),
            GalaxyType.Dwarf => (
                400f + (float)random.NextDouble() * 600f,
                500 + random.Next(1500),
                new Color(200, 180, 160),
                new Color(180, 160, 140)
            ),
            _ => (2000f, 5000, Color.White, Color.LightGray)
        };
    }
    
    /// <summary>
    /// The first roll picks the naming style: below 0.25 Messier, up to 0.5 NGC, up to 0.7
    /// constellation-style names, up to 0.85 invented two-word names, and otherwise catalogue-style
    /// IDs.
    /// </summary>
    private static string GenerateName(Random random, GalaxyType type)
    {
        // Real galaxy catalog names mixed with scifi names
        float nameType = (float)random.NextDouble();
        
        if (nameType < 0.25f)
        {
            // Messier catalog
            int m = random.Next(1, 200);
            return $"M{m}";
        }
        else if (nameType < 0.5f)
        {
            // NGC catalog
            int ngc = random.Next(100, 9999);
            return $"NGC {ngc}";
        }
        else if (nameType < 0.7f)
        {
            // Named galaxies
            string[] names = { "Andromeda", "Triangulum", "Sculptor", "Fornax", "Carina", "Sagittarius", 
                              "Draco", "Ursa", "Leo", "Virgo", "Centaurus", "Pegasus", "Phoenix", "Aquarius", "Horologium" };
            // Elliptical falls through to the last branch, which is the same list used for the
            // spiral types. The empty suffix leaves the bare name, for example "Leo".
            string[] suffixes = type == GalaxyType.Spiral || type == GalaxyType.BarredSpiral 
                ? new[] { " Galaxy", " Major", " Prime", "" } 
                : type == GalaxyType.Dwarf 
                    ? new[] { " Dwarf", " Minor", " Satellite", " Companion" }
                    : type == GalaxyType.Irregular 
                        ? new[] { " Cloud", " Irregularis", " Nebula" }
                        : new[] { " Galaxy", " Major", " Prime", "" };
            // The name index is drawn before the suffix index.
            return names[random.Next(names.Length)] + suffixes[random.Next(suffixes.Length)];
        }
        else if (nameType < 0.85f)
        {
            // Scifi names
            string[] prefixes = { "Zephyr", "Nova", "Vortex", "Stellar", "Cosmic", "Astral", "Nebular", 
                                 "Void", "Ethereal", "Quantum", "Celestial", "Radiant" };
            string[] suffixes = { "Prime", "Alpha", "Nexus", "Core", "Reach", "Expanse", "Dominion", 
                                 "Cluster", "Arc", "Spiral", "Eye", "Halo" };
            return $"{prefixes[random.Next(prefixes.Length)]} {suffixes[random.Next(suffixes.Length)]}";
        }
        else
        {
            // Hash-style IDs
            string[] prefixes = { "IC", "UGC", "ESO", "PGC", "CGCG", "SDSS" };
            string prefix = prefixes[random.Next(prefixes.Length)];
            // The SDSS form looks like "SDSS J123+45". Next(100, 999) yields 100 to 998 and
            // Next(10, 99) yields 10 to 98, so the D3 and D2 formats never need padding. The other
            // prefixes get a number from 1000 to 99998.
            if (prefix == "SDSS")
                return $"{prefix} J{random.Next(100, 999):D3}+{random.Next(10, 99):D2}";
            else
                return $"{prefix} {random.Next(1000, 99999)}";
        }
    }
    
    /// <summary>
    /// Get a description of this galaxy.
    /// </summary>
    public string GetDescription()
    {
        string typeDesc = Type switch
        {
            GalaxyType.Spiral => "A majestic spiral galaxy with sweeping arms",
            GalaxyType.BarredSpiral => "A barred spiral with a distinctive central bar",
            GalaxyType.Elliptical => "An ancient elliptical galaxy of old stars",
            GalaxyType.Irregular => "A chaotic irregular galaxy with active star formation",
            GalaxyType.Dwarf => "A small dwarf galaxy, compact and dim",
            _ => "A distant galaxy"
        };
        
        // N0 formats with group separators and no decimals, following the current culture.
        return $"{typeDesc}. Estimated {EstimatedStarCount:N0} stars across {Radius:N0} light-years.";
    }
    
    /// <summary>
    /// Calculate apparent brightness when viewed from distance (simplified).
    /// </summary>
    public float GetApparentBrightness(float distanceMpc)
    {
        // Distances below 0.1, including zero and negatives, are clamped to avoid dividing by
        // zero. For example, 8000 stars at 2 gives 8 / 4 = 2, and at or below the clamp the same
        // galaxy gives 8 / 0.01 = 800.
        if (distanceMpc < 0.1f) distanceMpc = 0.1f;
        // Brightness decreases with square of distance
        return (EstimatedStarCount / 1000f) / (distanceMpc * distanceMpc);
    }
    
    /// <summary>
    /// Calculate apparent size when viewed from distance.
    /// </summary>
    public float GetApparentSize(float distanceMpc)
    {
        if (distanceMpc < 0.1f) distanceMpc = 0.1f;
        // Size falls off with the inverse of distance, not its square. For example, Radius 2500 at
        // distance 5 gives 2.5 / 5 = 0.5.
        return (Radius / 1000f) / distanceMpc;  // Simplified angular size
    }
}
