using Microsoft.Xna.Framework;

namespace StarmadeRemake.World;

/// <summary>
/// Ordinals follow declaration order, so O through Y come before the remnant types.
/// </summary>
public enum StarType
{
    // Main Sequence (High to Low Mass)
    O, B, A, F, G, K, M, L, T, Y,
    
    // Exotic / Stellar Remnants
    WhiteDwarf,
    NeutronStar,
    Pulsar,
    BlackHole
}
