/*
 * Holds value-type settings for planet terrain noise and level-of-detail, plus a container that
 * collects one LOD pass's requests. The three noise presets differ only in their numbers. Rocky
 * and Moon set OceanLevel to zero, while Default uses 0.35. LodUpdateResult gathers mesh, split
 * and merge requests, and SortByDistance orders the first two nearest-first.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace StarmadeRemake.World;

public struct PlanetNoiseParams
{
    public int Seed;
    public float Frequency;
    public int Octaves;
    public float Persistence;
    public float Lacunarity;
    public float MaxHeight;        // Max TERRAIN HEIGHT (craters + peaks, below atmosphere)
    public float MinHeight;        // Min TERRAIN HEIGHT (deep craters, above ocean)
    public float OceanLevel;       // Height threshold for ocean (0-1)
    
    // Scaled noise parameters
    public float ContinentScale;  // Frequency multiplier for continents
    public float MountainScale;    // Frequency multiplier for mountains
    public float MountainFrequencyMultiplier;
    public float MountainAmplitude;
    public float MountainMaskThreshold;
    
    /// <summary>
    /// Default is the only preset with a nonzero OceanLevel. Its terrain band runs from −0.015 to
    /// 0.04.
    /// </summary>
    public static PlanetNoiseParams Default(int seed) => new()
    {
        Seed = seed,
        Frequency = 0.5f,
        Octaves = 7,
        Persistence = 0.5f,
        Lacunarity = 2.0f,
        MaxHeight = 0.04f,
        MinHeight = -0.015f,
        OceanLevel = 0.35f,
        ContinentScale = 0.25f,
        MountainScale = 0.6f,
        MountainFrequencyMultiplier = 0.3f,
        MountainAmplitude = 1.2f,
        MountainMaskThreshold = 0.28f
    };
    
    /// <summary>
    /// Rocky has no ocean, the widest height band (−0.025 to 0.06), and the strongest, most
    /// widespread mountains: amplitude 1.5 with mask threshold 0.22.
    /// </summary>
    public static PlanetNoiseParams Rocky(int seed) => new()
    {
        Seed = seed,
        Frequency = 0.6f,
        Octaves = 6,
        Persistence = 0.55f,
        Lacunarity = 2.1f,
        MaxHeight = 0.06f,
        MinHeight = -0.025f,
        OceanLevel = 0.0f,
        ContinentScale = 0.20f,
        MountainScale = 0.5f,
        MountainFrequencyMultiplier = 0.35f,
        MountainAmplitude = 1.5f,
        MountainMaskThreshold = 0.22f
    };
    
    /// <summary>
    /// Moon has no ocean, the fewest octaves (5) and the lowest persistence.
    /// </summary>
    public static PlanetNoiseParams Moon(int seed) => new()
    {
        Seed = seed,
        Frequency = 0.55f,
        Octaves = 5,
        Persistence = 0.45f,
        Lacunarity = 2.2f,
        MaxHeight = 0.035f,
        MinHeight = -0.020f,
        OceanLevel = 0.0f,
        ContinentScale = 0.18f,
        MountainScale = 0.45f,
        MountainFrequencyMultiplier = 0.30f,
        MountainAmplitude = 1.2f,
        MountainMaskThreshold = 0.25f
    };
}

public struct PlanetLodConfig
{
    public int MaxLodLevel;
    public int BasePatchGridSize;
    public float SplitThreshold;
    public float MergeThreshold;
    public float MaxRenderDistance;
    
    /// <summary>
    /// Default is an expression-bodied static property on a struct, so each read returns a fresh
    /// copy. Changing a returned copy does not alter later reads.
    /// </summary>
    public static PlanetLodConfig Default => new()
    {
        MaxLodLevel = 8,
        BasePatchGridSize = 17,
        SplitThreshold = 150f,
        MergeThreshold = 75f,
        MaxRenderDistance = 4.0f
    };
}

public class LodUpdateResult
{
    public List<PatchMeshRequest> MeshRequests = new();
    public List<PatchSplitRequest> SplitRequests = new();
    public List<PlanetPatch> MergeRequests = new();
    
    /// <summary>
    /// Both lists sort ascending by squared distance, so the nearest requests come first. List.Sort
    /// is not stable, so entries with equal distances may end up in any order. MergeRequests are
    /// left in insertion order.
    /// </summary>
    public void SortByDistance()
    {
        MeshRequests.Sort((a, b) => a.DistanceSquared.CompareTo(b.DistanceSquared));
        SplitRequests.Sort((a, b) => a.DistanceSquared.CompareTo(b.DistanceSquared));
    }
}
