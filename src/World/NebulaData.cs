using System;
using Microsoft.Xna.Framework;
using Color = Microsoft.Xna.Framework.Color;

namespace StarmadeRemake.World;

/// <summary>
/// Realistic nebula cloud.
/// Position is in galaxy coordinates (thousands of units apart).
/// </summary>
public class NebulaData
{
    public int Id { get; set; }
    public string Name { get; set; } = "Unnamed Nebula";
    
    /// <summary>Position in galaxy coordinates (used for proximity checks and positioning)</summary>
    public Vector3 GalaxyPosition { get; set; }
    /// <summary>Base galaxy position (before movement animation)</summary>
    public Vector3 BaseGalaxyPosition { get; set; }
    /// <summary>Orbital radius for background wandering</summary>
    public float OrbitalRadius { get; set; }
    /// <summary>Angle for orbital movement</summary>
    public float InitialAngle { get; set; }
    public NebulaType Type { get; set; }
    
    // Realistic colors (emission nebulae are mostly red/pink H-alpha, reflection are blue)
    public Color PrimaryColor { get; set; }     // Main cloud color
    public Color SecondaryColor { get; set; }   // Highlights/ionized regions
    public Color AccentColor { get; set; }      // Bright cores/stars
    
    public float Radius { get; set; }           // Actual visual radius in galaxy units
    public float Density { get; set; }          // 0.2 (wispy) .. 1.0 (dense core)
    public float Turbulence { get; set; }       // 0 (smooth) .. 1 (very chaotic)
    public float Brightness { get; set; }
    public int Seed { get; set; }
    
    // For anchored nebulae (Dark = line to star)
    public Vector3 AnchorStarGalaxyPosition { get; set; }
    
    /// <summary>Angular size in radians as seen by viewer</summary>
    public float GetAngularSize(Vector3 viewerPosition)
    {
        float dist = Vector3.Distance(GalaxyPosition, viewerPosition);
        if (dist < 0.001f) return MathF.PI;
        return 2f * MathF.Atan(Radius / dist);
    }
    
    /// <summary>How "inside" the viewer is relative to nebula (0 = far outside, 1 = inside-ish)</summary>
    public float GetContainment(Vector3 viewerPosition, float edgeFeather = 0.2f)
    {
        float dist = Vector3.Distance(GalaxyPosition, viewerPosition);
        float effectiveRadius = Radius * (1f + edgeFeather);
        if (effectiveRadius <= 0.0001f) return 0f;
        return Math.Clamp(1f - (dist / effectiveRadius), 0f, 1f);
    }
    
    /// <summary>Direction from viewer to nebula (normalized)</summary>
    public Vector3 GetDirection(Vector3 viewerPosition)
    {
        Vector3 dir = GalaxyPosition - viewerPosition;
        if (dir.LengthSquared() < 0.0001f) return Vector3.Up;
        return Vector3.Normalize(dir);
    }
    
    // ============================================================
    // REALISTIC NEBULA FACTORIES (physically-based visual properties)
    // ============================================================
    
    public static NebulaData Generate(int id, Vector3 position, int seed, float galaxyRadius = 1000f)
    {
        // The whole cloud is derived from this one generator, so the order of NextDouble calls
        // below fixes the result for a seed; inserting or reordering a call changes every nebula
        // generated from existing seeds.
        Random random = new Random(seed);
        
        // Calculate distance from galaxy center for type selection
        float distFromCenter = MathF.Sqrt(position.X * position.X + position.Z * position.Z);
        // Only X and Z count, so height above the plane never shifts the type. A galaxyRadius of
        // zero makes this infinite or NaN; both fall through to the outer-disk branch of the type
        // selection.
        float normalizedDist = distFromCenter / galaxyRadius;
        
        // Select nebula type based on position (emission/reflection in arms, dark in dust lanes)
        NebulaType type = SelectNebulaType(random, normalizedDist);
        
        // Generate realistic colors based on nebula type (HSL for natural variation)
        var (primaryColor, secondaryColor, accentColor, brightness) = GenerateHSLColors(random, type);
        
        // Realistic radius distribution: many smaller planetary nebulae, fewer massive clouds
        float radius = GenerateRealisticRadius(random, type);
        
        // Generate realistic name
        string name = GenerateNebulaName(random, type);
        
        // Turbulence based on type
        float turbulence = type switch
        {
            NebulaType.Planetary => 0.3f + (float)random.NextDouble() * 0.3f,         // Planetary more structured
            NebulaType.SupernovaRemnant => 0.7f + (float)random.NextDouble() * 0.3f,  // SNR very turbulent
            NebulaType.Dark => 0.4f + (float)random.NextDouble() * 0.4f,
            _ => 0.5f + (float)random.NextDouble() * 0.4f
        };
        
        // Realistic density based on type
        float density = type switch
        {
            NebulaType.Dark => 0.6f + (float)random.NextDouble() * 0.3f,           // Dark nebulae are quite dense
            NebulaType.Emission => 0.3f + (float)random.NextDouble() * 0.4f,      // Emission nebulae vary widely
            NebulaType.Reflection => 0.2f + (float)random.NextDouble() * 0.3f,    // Reflection nebulae are more wispy
            NebulaType.Planetary => 0.4f + (float)random.NextDouble() * 0.3f,     // Planetary nebulae have defined structure
            _ => 0.3f + (float)random.NextDouble() * 0.4f
        };
        
        // Slight random density reduction (more varied appearance)
        density *= (1f - 0.3f * (float)random.NextDouble());
        
        // BaseGalaxyPosition keeps the spawn point so UpdateGalacticPosition can return to it, and
        // OrbitalRadius and InitialAngle are the polar form of that point in the X-Z plane.
        return new NebulaData
        {
            Id = id,
            Name = name,
            GalaxyPosition = position,
            BaseGalaxyPosition = position,
            Type = type,
            PrimaryColor = primaryColor,
            SecondaryColor = secondaryColor,
            AccentColor = accentColor,
            Radius = radius,
            Density = density,
            Turbulence = turbulence,
            Brightness = brightness,
            Seed = seed,
            OrbitalRadius = distFromCenter,
            InitialAngle = MathF.Atan2(position.Z, position.X)
        };
    }
    
    /// <summary>
    /// Select nebula type based on physical realism for different galactic regions.
    /// Emission nebulae form in spiral arms (related to star formation).
    /// Dark nebulae appear as silhouettes against bright backgrounds (dust lanes).
    /// Reflection nebulae are near young hot stars in arms.
    /// Planetary nebulae are near galactic plane (old stars shedding envelopes).
    /// SNR are scattered in arms (remnants of massive star deaths).
    /// </summary>
    private static NebulaType SelectNebulaType(Random random, float normalizedDistance)
    {
        // One roll is compared against cumulative thresholds, so each percentage is the gap
        // between neighbouring limits; keep every band summing to 1 when editing.
        float roll = (float)random.NextDouble();
        
        // Distance from galactic center influences type (like real spiral galaxies)
        // Inner disk (r < 0.3): Planetary nebulae dominate
        // Middle disk (0.3-0.6): Emission nebulae dominate (spiral arms)
        // Outer disk/halo (>0.6): Reflection, Dark, SNR scattered
        
        if (normalizedDistance < 0.3f) // Inner disk - planetary nebulae region
        {
            if (roll < 0.35f) return NebulaType.Planetary;      // 35% - dominant here
            if (roll < 0.6f) return NebulaType.Emission;        // 25%
            if (roll < 0.8f) return NebulaType.Reflection;      // 20%
            if (roll < 0.95f) return NebulaType.Dark;           // 15%
            return NebulaType.SupernovaRemnant;                 // 5%
        }
        else if (normalizedDistance < 0.6f) // Middle disk - spiral arms
        {
            if (roll < 0.45f) return NebulaType.Emission;       // 45% - dominant in arms
            if (roll < 0.65f) return NebulaType.Reflection;     // 20%
            if (roll < 0.8f) return NebulaType.Dark;            // 15%
            if (roll < 0.92f) return NebulaType.Planetary;      // 12%
            return NebulaType.SupernovaRemnant;                 // 8%
        }
        else // Outer disk/halo - diffuse clouds
        {
            if (roll < 0.3f) return NebulaType.SupernovaRemnant; // 30% - scattered remnants
            if (roll < 0.5f) return NebulaType.Dark;            // 20%
            if (roll < 0.7f) return NebulaType.Emission;        // 20%
            if (roll < 0.85f) return NebulaType.Reflection;     // 15%
            return NebulaType.Planetary;                        // 15%
        }
    }
    
    /// <summary>
    /// Realistic size distribution based on nebula type (in galaxy units).
    /// Most nebulae are smaller, large ones are rare (power-law distribution).
    /// </summary>
    private static float GenerateRealisticRadius(Random random, NebulaType type)
    {
        // This roll only picks the size band; the value inside the band uses a second draw.
        // Planetary ignores it but still consumes it, which keeps later draws aligned.
        float roll = (float)random.NextDouble();
        
        return type switch
        {
            // Planetary Nebula: small compact (0.5-5)
            NebulaType.Planetary => 0.5f + MathF.Pow((float)random.NextDouble(), 0.7f) * 4.5f,
            
            // Supernova Remnant: small young remnants (3-40)
            // or large expanded ones (40-100)
            NebulaType.SupernovaRemnant => roll < 0.7f 
                ? 3f + (float)random.NextDouble() * 37f 
                : 40f + (float)random.NextDouble() * 60f,
            
            // Emission Nebula: small to very large (10-300) - massive star-forming regions
            NebulaType.Emission => roll < 0.5f 
                ? 10f + (float)random.NextDouble() * 30f 
                : roll < 0.85f 
                    ? 40f + (float)random.NextDouble() * 80f 
                    : 100f + (float)random.NextDouble() * 200f,
            
            // Reflection Nebula: small to medium (5-100) - dust scattering
            NebulaType.Reflection => roll < 0.6f 
                ? 5f + (float)random.NextDouble() * 25f 
                : 30f + (float)random.NextDouble() * 70f,
            
            // Dark Nebula: varied (5-600) - dust cloud silhouettes
            NebulaType.Dark => roll < 0.5f 
                ? 5f + (float)random.NextDouble() * 45f 
                : roll < 0.85f 
                    ? 50f + (float)random.NextDouble() * 150f 
                    : 200f + (float)random.NextDouble() * 400f,
            
            _ => 15f + (float)random.NextDouble() * 35f
        };
    }
    
    /// <summary>
    /// Realistic HSL-based colors for each nebula type (astrophysical emission spectra).
    /// Using HSL for natural color harmony (red emission, blue-white reflection, etc.)
    /// </summary>
    private static (Color primary, Color secondary, Color accent, float brightness) GenerateHSLColors(Random random, NebulaType type)
    {
        float baseHue, baseSat, baseLight, hueSpread, baseBrightness;
        
        switch (type)
        {
            case NebulaType.Emission:
                // Hot young stars ionizing gas: H-alpha red and oxygen blue-green
                baseHue = 0.95f + (float)random.NextDouble() * 0.15f; // Red-pink spectrum
                // Hue wraps, so 0.95 to 1.10 covers the red end on both sides of zero; 1.05
                // becomes 0.05.
                if (baseHue > 1f) baseHue -= 1f;
                baseSat = 0.6f + (float)random.NextDouble() * 0.4f;   // Vivid colors
                baseLight = 0.5f + (float)random.NextDouble() * 0.25f;
                hueSpread = 0.08f;
                baseBrightness = 0.6f + (float)random.NextDouble() * 0.4f;
                break;
                
            case NebulaType.Reflection:
                // Dust reflecting starlight: blue-white (scattered blue light)
                baseHue = 0.55f + (float)random.NextDouble() * 0.15f; // Blue spectrum
                baseSat = 0.5f + (float)random.NextDouble() * 0.4f;
                baseLight = 0.55f + (float)random.NextDouble() * 0.2f;
                hueSpread = 0.06f;
                baseBrightness = 0.4f + (float)random.NextDouble() * 0.35f;
                break;
                
            case NebulaType.Dark:
                // Dense cold dust: silhouettes only - very dark, minimal color
                baseHue = 0.05f + (float)random.NextDouble() * 0.1f;  // Dark brown/reddish
                baseSat = 0.2f + (float)random.NextDouble() * 0.3f;
                baseLight = 0.1f + (float)random.NextDouble() * 0.1f; // Very dark
                hueSpread = 0.05f;
                baseBrightness = 0.15f + (float)random.NextDouble() * 0.15f;
                break;
                
            case NebulaType.Planetary:
                // Dying star envelopes: oxygen blue-green + nitrogen red
                baseHue = 0.45f + (float)random.NextDouble() * 0.2f;  // Blue-green (OIII)
                baseSat = 0.5f + (float)random.NextDouble() * 0.4f;
                baseLight = 0.5f + (float)random.NextDouble() * 0.25f;
                hueSpread = 0.15f; // Wide hue range (oxygen + nitrogen)
                baseBrightness = 0.5f + (float)random.NextDouble() * 0.4f;
                break;
                
            case NebulaType.SupernovaRemnant:
            default:
                // Expanding shockwave: oil-slick rainbow turbulence (greens, blues, reds)
                baseHue = 0.35f + (float)random.NextDouble() * 0.15f;
                baseSat = 0.5f + (float)random.NextDouble() * 0.4f;
                baseLight = 0.45f + (float)random.NextDouble() * 0.25f;
                hueSpread = 0.2f; // Very wide hue variation (shocked gas)
                baseBrightness = 0.5f + (float)random.NextDouble() * 0.45f;
                break;
        }
        
        // Generate HSL colors with slight variations
        Color primary = HSLToColor(baseHue, baseSat, baseLight);
        // Secondary jitters hue by up to half of hueSpread each way and only reduces saturation,
        // while lightness can move 20% up or down.
        Color secondary = HSLToColor(
            baseHue + (float)(random.NextDouble() - 0.5) * hueSpread,
            baseSat * (0.7f + (float)random.NextDouble() * 0.3f),
            baseLight * (0.8f + (float)random.NextDouble() * 0.4f)
        );
        // Accent gets twice the hue jitter and is pushed brighter and more saturated, capped at 1
        // before conversion.
        Color accent = HSLToColor(
            baseHue + (float)(random.NextDouble() - 0.5) * hueSpread * 2f,
            MathF.Min(1f, baseSat * (1.1f + (float)random.NextDouble() * 0.2f)),
            MathF.Min(1f, baseLight * (1.2f + (float)random.NextDouble() * 0.3f))
        );
        
        // Ensure brightness is dim enough for immersive space view
        float brightness = baseBrightness * 0.6f;
        
        // Brightness is scaled by 0.6 after the type ranges, so an emission nebula ends between
        // 0.36 and 0.6.
        return (primary, secondary, accent, brightness);
    }
    
    private static Color HSLToColor(float h, float s, float l)
    {
        // Ensure hue is in valid range
        h = (h % 1f + 1f) % 1f;
        s = MathHelper.Clamp(s, 0f, 1f);
        l = MathHelper.Clamp(l, 0f, 1f);
        
        float c = (1f - MathF.Abs(2f * l - 1f)) * s;
        float x = c * (1f - MathF.Abs((h * 6f) % 2f - 1f));
        float m = l - c / 2f;
        
        float r1, g1, b1;
        // h*6 picks one of six 60-degree sectors; h is below 1, so i is 0 to 5 and the default
        // case is sector 5.
        int i = (int)(h * 6f);
        switch (i % 6)
        {
            case 0: r1 = c; g1 = x; b1 = 0f; break;
            case 1: r1 = x; g1 = c; b1 = 0f; break;
            case 2: r1 = 0f; g1 = c; b1 = x; break;
            case 3: r1 = 0f; g1 = x; b1 = c; break;
            case 4: r1 = x; g1 = 0f; b1 = c; break;
            default: r1 = c; g1 = 0f; b1 = x; break;
        }
        
        // Casting to byte truncates; with s and l clamped, r1+m stays within [0,1] so the value
        // never exceeds 255.
        return new Color(
            (byte)((r1 + m) * 255),
            (byte)((g1 + m) * 255),
            (byte)((b1 + m) * 255)
        );
    }
    
    /// <summary>
    /// Realistic astronomical naming following conventions from actual catalogs.
    /// Patterns: NGC (New General Catalogue), IC (Index Catalog), M (Messier), Sh2 (Sharpless), etc.
    /// </summary>
    private static string GenerateNebulaName(Random random, NebulaType type)
    {
        // Real catalog prefixes used in astronomy
        string[] catalogs = { "NGC", "IC", "M", "Sh2-", "LBN", "LDN", "Abell", "RCW", "Ced" };
        
        // Type-specific well-known names (actual nebulae)
        string[] typeNames;
        switch (type)
        {
            case NebulaType.Emission:
                typeNames = new[] { "Orion", "Carina", "Eagle", "Lagoon", "Trifid", "Rosette", "Soul", "Heart", "Flame", "Pelican", "North America", "Tarantula", "Omega", "Swan" };
                break;
            case NebulaType.Reflection:
                typeNames = new[] { "Witch Head", "Pleiades", "Iris", "Ghost", "Blue Veil", "Crystal" };
                break;
            case NebulaType.Dark:
                typeNames = new[] { "Horsehead", "Coal Sack", "Snake", "Pipe", "Dark Horse", "Ink Spot", "Barnard" };
                break;
            case NebulaType.Planetary:
                typeNames = new[] { "Ring", "Helix", "Cat's Eye", "Dumbbell", "Owl", "Eskimo", "Saturn", "Bubble" };
                break;
            case NebulaType.SupernovaRemnant:
                typeNames = new[] { "Crab", "Veil", "Cygnus Loop", "Tycho", "Kepler", "Cassiopeia A", "Jellyfish" };
                break;
            default:
                typeNames = new[] { "Orion", "Carina", "Eagle", "Lagoon", "Trifid", "Rosette", "Soul", "Heart", "Flame", "Pelican", "North America", "Tarantula", "Omega", "Swan" };
                break;
        }
        
        // Descriptors typically used in astronomical naming
        string[] descriptors = { "Nebula", "Cloud", "Complex", "Region" };
        
        // Choose naming style: well-known name + descriptor (25%) or catalog number (75%)
        if (random.NextDouble() < 0.25)
        {
            string wellKnown = typeNames[random.Next(typeNames.Length)];
            return $"{wellKnown} {descriptors[random.Next(descriptors.Length)]}";
        }
        else
        {
            string catalog = catalogs[random.Next(catalogs.Length)];
            // Catalogue numbers run 1 to 9999, because Next(9999) returns 0 to 9998.
            int number = 1 + random.Next(9999);
            return $"{catalog}{number}";
        }
    }
    
    /// <summary>
    /// Update galactic position based on current galactic time (orbital motion)
    /// </summary>
    public void UpdateGalacticPosition(float galacticTime)
    {
        // At time near zero, or for a nebula at the centre, the base position is restored exactly
        // instead of recomputed through sin and cos.
        if (galacticTime < 0.001f || OrbitalRadius < 1f)
        {
            GalaxyPosition = BaseGalaxyPosition;
            return;
        }
        
        // Every nebula moves at the same angular rate, 0.03 radians per time unit, so the whole
        // field turns as one rigid disc; only X and Z change.
        float angle = InitialAngle + galacticTime * 0.03f; // Orbital speed
        float x = OrbitalRadius * MathF.Cos(angle);
        float z = OrbitalRadius * MathF.Sin(angle);
        
        GalaxyPosition = new Vector3(x, BaseGalaxyPosition.Y, z);
    }
}
