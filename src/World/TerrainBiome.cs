/*
 * Terrain biome bands, listed from Ocean to Snow.
 */
using Microsoft.Xna.Framework;
using StarmadeRemake.Voxels;

namespace StarmadeRemake.World;

public enum TerrainBiome
{
    Ocean,
    Beach,
    Lowland,
    Highland,
    Mountain,
    Snow
}
