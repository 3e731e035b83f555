/*
 * Movement modes during EVA: Freefall, MagBoots and PlanetSurface.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.World;

public enum EVAMovementState
{
    Freefall,
    MagBoots,
    PlanetSurface
}
