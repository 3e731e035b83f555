/*
 * Declares nebula kinds, a seven-colour terrain palette for planets, and two small request records
 * that pair a planet patch with its squared distance, one for meshing and one for splitting.
 */
using Microsoft.Xna.Framework;

namespace StarmadeRemake.World;

public enum NebulaType
{
    Emission,
    Reflection,
    Dark,
    Planetary,
    SupernovaRemnant
}

/// <summary>
/// Terrain color palette for a planet.
/// </summary>
public struct PlanetColors
{
    public Color DeepRock;
    public Color Rock;
    public Color Dirt;
    public Color Grass;
    public Color Sand;
    public Color Snow;
    public Color Water;
}

public struct PatchMeshRequest
{
    public PlanetPatch Patch;
    public bool IsBuild;
    public float DistanceSquared;
    public bool IsPreGenerated;
}

public struct PatchSplitRequest
{
    public PlanetPatch Parent;
    public float DistanceSquared;
}
