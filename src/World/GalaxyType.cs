/*
 * Kinds of galaxy shape, declared as a plain enum.
 */
using Microsoft.Xna.Framework;

namespace StarmadeRemake.World;

public enum GalaxyType
{
    Spiral,
    BarredSpiral,
    Elliptical,
    Irregular,
    Dwarf
}
