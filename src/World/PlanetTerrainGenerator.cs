/*
 * Fills voxel chunks of a sphere-shaped planet with solid blocks wherever a cell lies inside a
 * radius that varies with direction. GenerateChunk turns each of a chunk's 16×16×16 cells into a
 * world position and normalizes it to a surface direction. GetTerrainHeight then returns the
 * height above the base radius along that direction. That height is a sum of continent, mountain,
 * detail, crater, ocean-floor and polar-cap terms drawn from four noise sources that are all
 * derived from one seed.
 */
using Microsoft.Xna.Framework;
using StarmadeRemake.Voxels;

namespace StarmadeRemake.World;

/// <summary>
/// Generates realistic spherical planet chunks using multi-octave noise.
/// </summary>
public class PlanetTerrainGenerator
{
    private readonly int _seed;
    private readonly int _baseRadius;
    private readonly int _maxTerrainHeight;
    
    /// <summary>
    /// Each noise source is seeded with seed, seed+1, seed+2 and seed+3 in turn, so the layers do
    /// not repeat one another's patterns.
    /// </summary>
    private readonly FastNoise _noise;
    private readonly FastNoise _mountainNoise;
    private readonly FastNoise _detailNoise;
    private readonly FastNoise _craterNoise;

    public PlanetTerrainGenerator(int seed, int baseRadius, int maxTerrainHeight)
    {
        _seed = seed;
        _baseRadius = baseRadius;
        _maxTerrainHeight = maxTerrainHeight;
        
        _noise = new FastNoise(seed);
        _noise.SetFrequency(0.02f);
        
        _mountainNoise = new FastNoise(seed + 1);
        _mountainNoise.SetFrequency(0.008f);
        
        _detailNoise = new FastNoise(seed + 2);
        _detailNoise.SetFrequency(0.1f);
        
        _craterNoise = new FastNoise(seed + 3);
        _craterNoise.SetFrequency(0.015f);
    }

    public void GenerateChunk(PlanetChunk chunk, VoxelPlanet planet)
    {
        // The chunk edge of 16 is fixed here, and distance from the world origin is taken as
        // distance from the planet center.
        int size = 16;
        var coord = chunk.Coord;
        
        for (int x = 0; x < size; x++)
        {
            for (int y = 0; y < size; y++)
            {
                for (int z = 0; z < size; z++)
                {
                    float wx = coord.X * size + x;
                    float wy = coord.Y * size + y;
                    float wz = coord.Z * size + z;
                    
                    Vector3 worldPos = new Vector3(wx, wy, wz);
                    float distFromCenter = worldPos.Length();
                    
                    // A cell at the exact center has no defined direction, so it falls back to Up
                    // rather than dividing by zero.
                    Vector3 surfaceDirection = distFromCenter > 0.001f ? worldPos / distFromCenter : Vector3.Up;
                    
                    float terrainAtSurface = GetTerrainHeight(surfaceDirection);
                    // For example, a base radius of 100 and a terrain height of 12 make every cell
                    // within 112 units of the center solid.
                    float terrainRadius = _baseRadius + terrainAtSurface;
                    
                    if (distFromCenter <= terrainRadius)
                    {
                        float depth = terrainRadius - distFromCenter;
                        Block block;
                        
                        // Every depth band creates block type 1, so the material does not change
                        // with depth.
                        if (depth < 1f)
                        {
                            block = Block.Create(1);
                        }
                        else if (depth < 5f)
                        {
                            block = Block.Create(1);
                        }
                        else
                        {
                            block = Block.Create(1);
                        }
                        
                        chunk.SetBlock(x, y, z, block);
                    }
                }
            }
        }
    }

    public float GetTerrainHeight(Vector3 surfaceDirection)
    {
        // Scaling by 50 makes the noise sample a sphere of radius 50 whatever the planet radius
        // is, so features keep the same angular size on planets of any size.
        float wx = surfaceDirection.X * 50f;
        float wy = surfaceDirection.Y * 50f;
        float wz = surfaceDirection.Z * 50f;
        
        float latitude = MathF.Abs(surfaceDirection.Y);
        
        float continentNoise = _noise.GetNoise(wx * 0.15f, wy * 0.15f, wz * 0.15f);
        // Shifts the noise from roughly [-1,1] into roughly [0,1].
        continentNoise = (continentNoise + 1f) * 0.5f;
        
        float continentFBM = _noise.GetNoise(wx * 0.25f, wy * 0.25f, wz * 0.25f);
        continentFBM = (continentFBM + 1f) * 0.5f;
        
        float combinedContinent = continentFBM * 0.6f + continentNoise * 0.4f;
        
        // Below 0.45 the power curve lifts values (0.3 becomes about 0.38). Above 0.45 a linear
        // stretch with slope 1.3 replaces it (0.6 becomes 0.645), and the result is then clamped
        // to [0,1].
        float increasedContinent = MathF.Pow(combinedContinent, 0.8f);
        
        if (combinedContinent > 0.45f)
        {
            increasedContinent = 0.45f + (combinedContinent - 0.45f) * 1.3f;
        }
        
        combinedContinent = MathHelper.Clamp(increasedContinent, 0f, 1f);
        
        float mountainNoise1 = _mountainNoise.GetNoise(wx * 0.35f, wy * 0.35f, wz * 0.35f);
        float mountainNoise2 = _mountainNoise.GetNoise(wx * 0.6f, wy * 0.6f, wz * 0.6f);
        float mountainNoise3 = _mountainNoise.GetNoise(wx * 1.2f, wy * 1.2f, wz * 1.2f);
        
        // terrainEdge is 1 where continentNoise equals 0.5 and falls to 0 at either extreme, which
        // boosts the third mountain octave near continent borders.
        float terrainEdge = MathF.Abs(continentNoise - 0.5f) * 2f;
        terrainEdge = 1f - terrainEdge;
        
        float mountainRidge = MathF.Max(0, mountainNoise1) * MathF.Max(0, mountainNoise2 + 0.2f) 
                            + terrainEdge * 0.4f * MathF.Max(0, mountainNoise3);
        
        // Squaring sharpens the ridges, so weak ridge values fade out.
        float mountains = mountainRidge * mountainRidge * 2.5f;
        
        // At a pole (latitude 1) this factor is 0.4, so mountains there keep 40% of their height.
        float polarFlatten = 1f - latitude * latitude * 0.6f;
        mountains *= polarFlatten;
        
        float detailNoise1 = _detailNoise.GetNoise(wx * 1.5f, wy * 1.5f, wz * 1.5f);
        float detail = (detailNoise1 + 1f) * 0.5f;
        
        float plainsMask = _noise.GetNoise(wx * 0.5f, wy * 0.5f, wz * 0.5f);
        // On continental plains, detail is kept at 0.4 or more before scaling, which is at least
        // 0.072 after the 0.18 factor.
        if (plainsMask > 0.3f && combinedContinent > 0.5f)
        {
            detail = MathF.Max(detail, 0.4f);
        }
        
        detail *= 0.18f;
        
        float detailNoise2 = _detailNoise.GetNoise(wx * 4f, wy * 4f, wz * 4f);
        float detailNoise3 = _detailNoise.GetNoise(wx * 8f, wy * 8f, wz * 8f);
        float microDetail = detailNoise2 * 0.04f + detailNoise3 * 0.015f;
        
        float craterNoise = _craterNoise.GetNoise(wx * 0.7f, wy * 0.7f, wz * 0.7f);
        float craterDetail = _craterNoise.GetNoise(wx * 1.5f, wy * 1.5f, wz * 1.5f);
        
        float craters = 0f;
        
        // Crater terms are absolute units and are not scaled by the maximum terrain height. For
        // example, craterNoise 0.76 gives a depth factor of 0.5 and a crater term of -3.75.
        // Between 0.52 and 0.58 a rim term adds up to 0.48.
        if (craterNoise > 0.52f)
        {
            float craterDepth = (craterNoise - 0.52f) / 0.48f;
            craters = -(craterDepth * craterDepth) * 15f;
            
            if (craterNoise < 0.58f)
            {
                craters += (0.58f - craterNoise) * 8f;
            }
        }
        
        if (craterDetail > 0.65f)
        {
            float craterChip = (craterDetail - 0.65f) / 0.35f;
            craters -= craterChip * craterChip * 4f;
        }

        float oceanFloor = 0f;
        float oceanLevel = 0.42f;
        if (combinedContinent < oceanLevel)
        {
            // For example, a continent value of 0.21 gives oceanDepth 0.5 and a floor of -0.1
            // times the maximum height.
            float oceanDepth = (oceanLevel - combinedContinent) / oceanLevel;
            oceanFloor = -(oceanDepth * oceanDepth) * _maxTerrainHeight * 0.4f;
            
            if (combinedContinent > 0.35f)
            {
                // The shelf term scales the floor up toward the coast; it has no effect at 0.35 and
                // brings the floor to 0 at 0.42.
                float shallowZone = (combinedContinent - 0.35f) / 0.07f;
                oceanFloor *= 1f - shallowZone;
            }
        }

        float polarCaps = 0f;
        if (latitude > 0.7f)
        {
            // At latitude 1 the polar factor is 1, which adds 0.3 times the maximum height.
            float polarFactor = (latitude - 0.7f) / 0.3f;
            polarCaps = polarFactor * polarFactor * _maxTerrainHeight * 0.3f;
        }
        
        float terrainHeight = combinedContinent * _maxTerrainHeight * 0.45f +
                              mountains * _maxTerrainHeight * 1.4f +
                              detail * _maxTerrainHeight +
                              microDetail * _maxTerrainHeight +
                              craters +
                              oceanFloor +
                              polarCaps;
        
        // The floor of 8% of the maximum height keeps every surface above the base radius, so deep
        // ocean floors and craters can be clipped flat.
        return MathF.Max(_maxTerrainHeight * 0.08f, terrainHeight);
    }
}
