/*
 * Maps each resource kind to the fixed data used to show and price it: a display name, an icon
 * color, a rarity fraction, a value and a rock tint. Each lookup is a switch expression over the
 * enum, so a new member must be added to all five switches. An integer cast to the enum that
 * matches no member falls into each switch's default arm instead of throwing.
 */
using Microsoft.Xna.Framework;

namespace StarmadeRemake.World
{
    /// <summary>
    /// Resource types that can be found in asteroids
    /// </summary>
    public enum ResourceType
    {
        /// <summary>
        /// Members take the implicit values 0 to 4 in declared order; the lookups below match by
        /// member, not by number.
        /// </summary>
        Iron,      // Gray
        Copper,    // Orange/brown
        Silicon,   // Blue
        Gold,      // Yellow (high value)
        Fuel       // Green
    }

    /// <summary>
    /// Resource properties and display info
    /// </summary>
    public static class ResourceProperties
    {
        public static string GetName(ResourceType type)
        {
            // Values outside the five members get "Unknown".
            return type switch
            {
                ResourceType.Iron => "Iron",
                ResourceType.Copper => "Copper",
                ResourceType.Silicon => "Silicon",
                ResourceType.Gold => "Gold",
                ResourceType.Fuel => "Fuel",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Icon color per resource; an unmatched value gets white.
        /// </summary>
        public static Color GetColor(ResourceType type)
        {
            return type switch
            {
                ResourceType.Iron => new Color(150, 150, 160),      // Gray
                ResourceType.Copper => new Color(200, 120, 80),     // Orange-brown
                ResourceType.Silicon => new Color(100, 150, 200),   // Blue
                ResourceType.Gold => new Color(255, 215, 0),        // Gold
                ResourceType.Fuel => new Color(50, 200, 100),       // Green
                _ => Color.White
            };
        }

        /// <summary>
        /// Rarity ranges from 0.1 for Iron to 0.7 for Gold; Fuel and any unmatched value share 0.5.
        /// </summary>
        public static float GetRarity(ResourceType type)
        {
            return type switch
            {
                ResourceType.Iron => 0.1f,
                ResourceType.Copper => 0.25f,
                ResourceType.Silicon => 0.40f,
                ResourceType.Gold => 0.70f,
                ResourceType.Fuel => 0.50f,
                _ => 0.50f
            };
        }

        /// <summary>
        /// Unmatched values are priced like Iron, at 10.
        /// </summary>
        public static int GetValue(ResourceType type)
        {
            return type switch
            {
                ResourceType.Iron => 10,
                ResourceType.Copper => 25,
                ResourceType.Silicon => 50,
                ResourceType.Gold => 200,
                ResourceType.Fuel => 75,
                _ => 10
            };
        }

        /// <summary>
        /// Asteroid tint color for each resource (procedural texture overlay)
        /// </summary>
        public static Color GetAsteroidTint(ResourceType type)
        {
            // Kept separate from GetColor: most entries are muted variants of the icon colors, and
            // an unmatched value gets a brownish rock tone rather than white.
            return type switch
            {
                ResourceType.Iron => new Color(140, 140, 150),      // Gray metallic
                ResourceType.Copper => new Color(180, 110, 70),     // Copper brown
                ResourceType.Silicon => new Color(120, 140, 180),   // Blue-gray
                ResourceType.Gold => new Color(200, 180, 100),      // Golden
                ResourceType.Fuel => new Color(80, 150, 100),       // Green
                _ => new Color(130, 120, 110)                        // Default rock
            };
        }
    }
}
