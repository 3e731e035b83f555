/*
 * Turns a direction on a planet's unit sphere into a terrain height, and classifies a height and
 * direction into a biome. The constructor builds every noise channel once, from the params' seed
 * plus a fixed per-channel offset and from the params' base frequency; after that the generators
 * are only sampled. SampleHeight scales and domain-warps the direction, samples the channels at
 * the warped point and remaps most of them to [0, 1]. It turns them into feature contributions
 * gated by the continent value and per-feature masks, then sums them with fixed weights and clamps
 * the total. Cliff terracing, ocean deepening and pole tapering follow before the result is mapped
 * into MinHeight..MaxHeight, a mapping that GetBiome reverses to pick a biome.
 */
using System;
using Microsoft.Xna.Framework;

namespace StarmadeRemake.World;

/// <summary>
/// Advanced terrain sampler for planet generation.
/// Implements a comprehensive noise-based terrain system with:
/// - Tectonic plate simulation
/// - Multi-layer continental landmasses
/// - Mountain ranges and foothills
/// - Canyons and deep valleys
/// - Plateaus and mesas
/// - Desert dune systems
/// - Volcanic mountains
/// - Crater basins
/// </summary>
public class PlanetTerrainSampler
{
    /// <summary>
    /// SampleHeight and GetBiome read the mountain frequency and amplitude, the ocean level and the
    /// MinHeight..MaxHeight range from these params on every call.
    /// </summary>
    private readonly PlanetNoiseParams _params;
    
    // === CORE NOISE CHANNELS ===
    
    // Plate tectonics noise (major structural features)
    private readonly FastNoiseLite _warpNoiseX;
    private readonly FastNoiseLite _warpNoiseY;
    private readonly FastNoiseLite _warpNoiseZ;
    /// <summary>
    /// This cellular channel marks plate borders, and the second adds closeness to a cell point;
    /// both feed tectonicMask, which boosts mountains and volcanic strength.
    /// </summary>
    private readonly FastNoiseLite _tectonicNoise;
    private readonly FastNoiseLite _tectonicNoise2;
    
    // Continental noise (landmass shapes)
    private readonly FastNoiseLite _continentNoise;
    private readonly FastNoiseLite _continentNoise2;
    
    // Mountain and elevation noise
    private readonly FastNoiseLite _mountainRidgeNoise;
    private readonly FastNoiseLite _mountainRidgeNoise2;
    private readonly FastNoiseLite _foothillNoise;
    
    // Biome and regional variation noise
    private readonly FastNoiseLite _biomeNoise;
    private readonly FastNoiseLite _biomeBlendNoise;
    
    // Water and erosion noise
    private readonly FastNoiseLite _riverNoise;
    private readonly FastNoiseLite _erosionNoise;
    private readonly FastNoiseLite _sedimentNoise;
    
    // General terrain detail
    private readonly FastNoiseLite _terrainNoise;
    private readonly FastNoiseLite _detailNoise;
    private readonly FastNoiseLite _microNoise;
    
    // Cliff and slope noise (for abrupt changes)
    private readonly FastNoiseLite _cliffMaskNoise;
    
    // Canyon and valley noise
    private readonly FastNoiseLite _canyonNoise;
    private readonly FastNoiseLite _canyonMaskNoise;
    
    // Plateau and mesa noise
    private readonly FastNoiseLite _plateauNoise;
    private readonly FastNoiseLite _plateauMaskNoise;
    /// <summary>
    /// This is a cellular distance field; inside plateau regions, its small values mark mesa cores.
    /// </summary>
    private readonly FastNoiseLite _mesaNoise;
    
    // Desert dune noise
    private readonly FastNoiseLite _desertNoise;
    private readonly FastNoiseLite _desertMaskNoise;
    
    // Volcanic noise
    private readonly FastNoiseLite _volcanicNoise;
    private readonly FastNoiseLite _volcanicMaskNoise;
    
    // Crater noise
    private readonly FastNoiseLite _craterNoise;
    
    public PlanetTerrainSampler(PlanetNoiseParams noiseParams)
    {
        // Every seed is baseSeed plus a distinct offset, so channels with identical settings still
        // give different fields, and the same seed, frequency and settings rebuild the same
        // generators. Every frequency is the base frequency times a per-channel multiplier, so
        // raising Frequency shrinks all features together.
        _params = noiseParams;
        
        int baseSeed = noiseParams.Seed;
        float baseFreq = noiseParams.Frequency;
        
        // === DOMAIN WARP NOISE ===
        _warpNoiseX = CreateNoise(baseSeed, baseFreq * PlanetTerrainSettings.DomainWarpFrequency,
            FastNoiseLite.NoiseType.OpenSimplex2S, FastNoiseLite.FractalType.FBm, 4, 2f, 0.5f);
        _warpNoiseY = CreateNoise(baseSeed + 1, baseFreq * PlanetTerrainSettings.DomainWarpFrequency,
            FastNoiseLite.NoiseType.OpenSimplex2S, FastNoiseLite.FractalType.FBm, 4, 2f, 0.5f);
        _warpNoiseZ = CreateNoise(baseSeed + 2, baseFreq * PlanetTerrainSettings.DomainWarpFrequency,
            FastNoiseLite.NoiseType.OpenSimplex2S, FastNoiseLite.FractalType.FBm, 4, 2f, 0.5f);
        
        // === TECTONIC PLATE NOISE ===
        _tectonicNoise = new FastNoiseLite(baseSeed + 10);
        // Cellular channels are configured inline rather than through CreateNoise because they
        // need a distance function, a return type and jitter; they get no fractal settings.
        _tectonicNoise.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
        _tectonicNoise.SetFrequency(baseFreq * PlanetTerrainSettings.TectonicScale);
        _tectonicNoise.SetCellularDistanceFunction(FastNoiseLite.CellularDistanceFunction.EuclideanSq);
        // Distance2Div returns the ratio of nearest to second-nearest cell distance, which peaks
        // near plate borders; SampleHeight uses it directly so borders score high.
        _tectonicNoise.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Div);
        // Jitter below 1 keeps cell points closer to their grid positions, so plate sizes vary
        // less.
        _tectonicNoise.SetCellularJitter(0.9f);
        
        _tectonicNoise2 = new FastNoiseLite(baseSeed + 11);
        _tectonicNoise2.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
        _tectonicNoise2.SetFrequency(baseFreq * PlanetTerrainSettings.TectonicScale * 1.5f);
        _tectonicNoise2.SetCellularDistanceFunction(FastNoiseLite.CellularDistanceFunction.Euclidean);
        // This returns the distance to the nearest cell point; SampleHeight inverts it, so points
        // near a cell point add to the tectonic mask.
        _tectonicNoise2.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance);
        _tectonicNoise2.SetCellularJitter(0.85f);
        
        // === CONTINENTAL NOISE ===
        _continentNoise = CreateNoise(baseSeed + 100, baseFreq * noiseParams.ContinentScale * 0.4f,
            FastNoiseLite.NoiseType.OpenSimplex2S, FastNoiseLite.FractalType.FBm, 5, 2f, 0.5f);
        // This second continent layer has a higher frequency, lacunarity 2.2 and gain 0.45, and it
        // breaks up the outlines of the first layer.
        _continentNoise2 = CreateNoise(baseSeed + 101, baseFreq * noiseParams.ContinentScale * 0.7f,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.FBm, 4, 2.2f, 0.45f);
        
        // === MOUNTAIN NOISE ===
        _mountainRidgeNoise = CreateNoise(baseSeed + 200, baseFreq * noiseParams.MountainScale * 0.5f,
            FastNoiseLite.NoiseType.OpenSimplex2S, FastNoiseLite.FractalType.Ridged, 6, 2.1f, 0.55f);
        // SampleHeight folds these ridged outputs again with 1 - |v| and raises them to a
        // sharpness power.
        _mountainRidgeNoise2 = CreateNoise(baseSeed + 201, baseFreq * noiseParams.MountainScale * 0.8f,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.Ridged, 5, 2.3f, 0.5f);
        _foothillNoise = CreateNoise(baseSeed + 210, baseFreq * noiseParams.MountainScale * 1.2f,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.FBm, 4, 2f, 0.5f);
        
        // === BIOME NOISE ===
        _biomeNoise = new FastNoiseLite(baseSeed + 300);
        _biomeNoise.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
        _biomeNoise.SetFrequency(baseFreq * 0.15f); // Biomes are larger regions
        _biomeNoise.SetCellularDistanceFunction(FastNoiseLite.CellularDistanceFunction.Hybrid);
        // CellValue yields one constant value per cell, so biome amplitude changes in flat patches
        // with hard borders between cells.
        _biomeNoise.SetCellularReturnType(FastNoiseLite.CellularReturnType.CellValue);
        _biomeNoise.SetCellularJitter(1f);
        _biomeBlendNoise = CreateNoise(baseSeed + 301, baseFreq * 0.3f,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.FBm, 3, 2f, 0.5f);
        
        // === RIVER/EROSION NOISE ===
        _riverNoise = new FastNoiseLite(baseSeed + 400);
        _riverNoise.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
        _riverNoise.SetFrequency(baseFreq * PlanetTerrainSettings.RiverChannelFrequency);
        _riverNoise.SetCellularDistanceFunction(FastNoiseLite.CellularDistanceFunction.Manhattan);
        // SampleHeight treats the low end of this Manhattan distance field as channel beds and
        // carves where the remapped value is under 0.15.
        _riverNoise.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance);
        _riverNoise.SetCellularJitter(0.7f);
        _erosionNoise = CreateNoise(baseSeed + 410, baseFreq * 2f,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.Ridged, 4, 2f, 0.5f);
        _sedimentNoise = CreateNoise(baseSeed + 420, baseFreq * 0.8f,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.FBm, 3, 2f, 0.6f);
        
        // === DETAIL NOISE ===
        _terrainNoise = CreateNoise(baseSeed + 500, baseFreq * 1f,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.FBm, 4, 2f, 0.5f);
        _detailNoise = CreateNoise(baseSeed + 510, baseFreq * 4f,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.FBm, 3, 2f, 0.4f);
        // This is the highest-frequency channel, 12x the base frequency, with only two octaves;
        // SampleHeight weights it at 30% of the detail amplitude.
        _microNoise = CreateNoise(baseSeed + 520, baseFreq * 12f,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.FBm, 2, 2f, 0.4f);
        
        // === CLIFF MASK (where cliffs appear) ===
        _cliffMaskNoise = CreateNoise(baseSeed + 600, baseFreq * PlanetTerrainSettings.CliffRegionFrequency,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.FBm, 3, 2f, 0.5f);
        
        // === CANYON NOISE ===
        _canyonNoise = CreateNoise(baseSeed + 700, baseFreq * PlanetTerrainSettings.GlobalCanyonFrequency,
            FastNoiseLite.NoiseType.OpenSimplex2S, FastNoiseLite.FractalType.Ridged, 5, 2.3f, 0.6f);
        // The mask channels use low multipliers (0.12, 0.1, 0.08) so each feature covers broad
        // regions; SampleHeight compares them against thresholds before it samples the feature
        // noise itself.
        _canyonMaskNoise = CreateNoise(baseSeed + 710, baseFreq * 0.12f,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.FBm, 3, 2f, 0.5f);
        
        // === PLATEAU/MESA NOISE ===
        _plateauNoise = CreateNoise(baseSeed + 800, baseFreq * PlanetTerrainSettings.GlobalPlateauFrequency,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.FBm, 3, 2f, 0.5f);
        _plateauMaskNoise = CreateNoise(baseSeed + 810, baseFreq * 0.1f,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.FBm, 2, 2f, 0.5f);
        _mesaNoise = new FastNoiseLite(baseSeed + 820);
        _mesaNoise.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
        _mesaNoise.SetFrequency(baseFreq * 0.35f);
        _mesaNoise.SetCellularDistanceFunction(FastNoiseLite.CellularDistanceFunction.EuclideanSq);
        _mesaNoise.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance);
        _mesaNoise.SetCellularJitter(0.8f);
        
        // === DESERT NOISE ===
        _desertNoise = CreateNoise(baseSeed + 900, baseFreq * PlanetTerrainSettings.GlobalDesertDuneFrequency,
            FastNoiseLite.NoiseType.OpenSimplex2S, FastNoiseLite.FractalType.Ridged, 3, 2.5f, 0.4f);
        _desertMaskNoise = CreateNoise(baseSeed + 910, baseFreq * 0.08f,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.FBm, 2, 2f, 0.5f);
        
        // === VOLCANIC NOISE ===
        _volcanicNoise = new FastNoiseLite(baseSeed + 1000);
        // Distance to the nearest cell point gives a radial field around each point; SampleHeight
        // shapes cones and calderas from it by distance bands, and does the same for mesas and
        // craters with the other distance channels.
        _volcanicNoise.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
        _volcanicNoise.SetFrequency(baseFreq * 0.4f);
        _volcanicNoise.SetCellularDistanceFunction(FastNoiseLite.CellularDistanceFunction.Euclidean);
        _volcanicNoise.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance);
        _volcanicNoise.SetCellularJitter(0.75f);
        _volcanicMaskNoise = CreateNoise(baseSeed + 1010, baseFreq * PlanetTerrainSettings.GlobalVolcanicFrequency,
            FastNoiseLite.NoiseType.OpenSimplex2, FastNoiseLite.FractalType.FBm, 2, 2f, 0.5f);
        
        // === CRATER NOISE ===
        _craterNoise = new FastNoiseLite(baseSeed + 1100);
        _craterNoise.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
        _craterNoise.SetFrequency(baseFreq * 0.3f);
        _craterNoise.SetCellularDistanceFunction(FastNoiseLite.CellularDistanceFunction.EuclideanSq);
        _craterNoise.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance);
        _craterNoise.SetCellularJitter(1f);
    }
    
    /// <summary>
    /// Applies the noise type, frequency and fractal shape to a new seeded generator: octaves sets
    /// the number of layers, lacunarity the frequency ratio between layers, and gain their
    /// amplitude ratio.
    /// </summary>
    private static FastNoiseLite CreateNoise(int seed, float frequency,
        FastNoiseLite.NoiseType noiseType,
        FastNoiseLite.FractalType fractalType,
        int octaves, float lacunarity, float gain)
    {
        var noise = new FastNoiseLite(seed);
        noise.SetNoiseType(noiseType);
        noise.SetFrequency(frequency);
        noise.SetFractalType(fractalType);
        noise.SetFractalOctaves(octaves);
        noise.SetFractalLacunarity(lacunarity);
        noise.SetFractalGain(gain);
        return noise;
    }
    
    /// <summary>
    /// Samples terrain height from a direction on the unit sphere.
    /// Returns an absolute height value in [MinHeight..MaxHeight] range.
    /// </summary>
    public float SampleHeight(Vector3 direction)
    {
        // Sampling 3D noise at points on the sphere keeps features continuous across the whole
        // surface with no seam; GlobalNoiseScale spreads directions apart in noise space on top of
        // each channel's frequency.
        float scale = PlanetTerrainSettings.GlobalNoiseScale;
        float x = direction.X * scale;
        float y = direction.Y * scale;
        float z = direction.Z * scale;
        
        // For a unit direction, |Y| acts as latitude: 0 at the equator and 1 at either pole. It
        // drives mountain reduction, the dune band and pole tapering.
        float absY = MathF.Abs(direction.Y);
        
        // === DOMAIN WARP ===
        // Applies organic distortion to all terrain features
        float warpStrength = PlanetTerrainSettings.DomainWarpStrength;
        float warpX = _warpNoiseX.GetNoise(x, y, z) * warpStrength;
        // Besides their different seeds, the Y and Z warp channels are read at points shifted by
        // 50 and 100 from X's point.
        float warpY = _warpNoiseY.GetNoise(x + 50f, y + 50f, z + 50f) * warpStrength;
        float warpZ = _warpNoiseZ.GetNoise(x + 100f, y + 100f, z + 100f) * warpStrength;
        
        // Every later channel samples this warped point, so all features bend the same way.
        float warpedX = x + warpX;
        float warpedY = y + warpY;
        float warpedZ = z + warpZ;
        
        // === TECTONIC PLATES ===
        // Major structural boundaries that influence all terrain
        float tectonicVal1 = _tectonicNoise.GetNoise(warpedX * 0.5f, warpedY * 0.5f, warpedZ * 0.5f);
        float tectonicVal2 = _tectonicNoise2.GetNoise(warpedX * 0.5f, warpedY * 0.5f, warpedZ * 0.5f);
        // Noise is remapped from [-1, 1] to [0, 1]; the 0.7 power widens the high
        // band, e.g. 0.5 becomes about 0.62.
        float tectonicMask = MathHelper.Clamp((tectonicVal1 + 1f) * 0.5f, 0f, 1f);
        tectonicMask = MathF.Pow(tectonicMask, 0.7f);
        float tectonicMask2 = (tectonicVal2 + 1f) * 0.5f;
        // The result is 70% border strength plus 30% closeness to a second-layer cell point. For
        // example, border 0.62 and tectonicMask2 0.4 give 0.434 + 0.18 = 0.614 before
        // TectonicInfluence scales it.
        tectonicMask = tectonicMask * 0.7f + (1f - tectonicMask2) * 0.3f;
        tectonicMask *= PlanetTerrainSettings.TectonicInfluence;
        
        // === CONTINENTAL BASE ===
        // Large-scale landmasses with smooth varied edges
        float continentVal = _continentNoise.GetNoise(warpedX, warpedY, warpedZ);
        // Like most channels here, this one is remapped from roughly [-1, 1] to [0, 1] with (v +
        // 1) * 0.5, so the later thresholds read as fractions.
        continentVal = (continentVal + 1f) * 0.5f;
        float continentVal2 = _continentNoise2.GetNoise(warpedX, warpedY, warpedZ);
        continentVal2 = (continentVal2 + 1f) * 0.5f;
        // Blend samples with smoothing
        continentVal = continentVal * 0.65f + continentVal2 * 0.35f;
        // Apply S-curve for smoother ocean/land boundaries
        continentVal = SmoothStep(continentVal, 0.35f, 0.55f);
        
        // === BIOME SAMPLING ===
        float biomeVal = _biomeNoise.GetNoise(warpedX, warpedY, warpedZ);
        biomeVal = (biomeVal + 1f) * 0.5f;
        _biomeBlendNoise.GetNoise(warpedX * 2f, warpedY * 2f, warpedZ * 2f);
        float biomeAmplitude = GetBiomeAmplitude(biomeVal);
        
        // === MOUNTAIN RANGES ===
        // Ridged mountain systems that follow tectonic boundaries
        float mountainFreq = _params.MountainFrequencyMultiplier;
        float mountainVal = _mountainRidgeNoise.GetNoise(
            warpedX * mountainFreq, warpedY * mountainFreq, warpedZ * mountainFreq);
        // Folding with 1 - |v| turns the zero crossings of the noise into peaks of 1, and a
        // RidgeSharpness above 1 narrows them; for example, 0.8 squared is 0.64.
        mountainVal = 1f - MathF.Abs(mountainVal);
        mountainVal = MathF.Pow(mountainVal, PlanetTerrainSettings.RidgeSharpness);
        
        // Secondary mountain ridge for complexity
        float mountainVal2 = _mountainRidgeNoise2.GetNoise(
            warpedX * mountainFreq * 1.5f, warpedY * mountainFreq * 1.5f, warpedZ * mountainFreq * 1.5f);
        mountainVal2 = 1f - MathF.Abs(mountainVal2);
        // The secondary ridge samples at 1.5x the frequency with 0.8x the exponent, then gets 30%
        // of the blend.
        mountainVal2 = MathF.Pow(mountainVal2, PlanetTerrainSettings.RidgeSharpness * 0.8f);
        
        // Blend mountain ridges
        float finalMountain = mountainVal * 0.7f + mountainVal2 * 0.3f;
        
        // Mountains form at tectonic boundaries with enhanced subduction mountain range
        float subductionMask = tectonicMask * PlanetTerrainSettings.SubductionMountainBoost;
        // Mountains grow near plate borders; with tectonicMask 0.5 and a boost of 2, the factor is
        // 1 + 1 = 2, which doubles them.
        finalMountain *= 1f + subductionMask;
        
        // Smooth mountain continent edges with wider transition zone
        float mountainEdgeDistance = SmoothStep(continentVal, 
            PlanetTerrainSettings.GlobalMountainMaskThreshold,
            PlanetTerrainSettings.GlobalMountainMaskThreshold + 0.2f);
        // Mountains fade in as continentVal goes from GlobalMountainMaskThreshold to 0.2 above it,
        // so there are none below the threshold.
        finalMountain *= mountainEdgeDistance;
        
        // Reduce mountains at poles
        finalMountain *= 1f - absY * absY * 0.6f;
        
        // Apply biome amplitude for varied terrain
        finalMountain *= biomeAmplitude;
        
        // === FOOTHILLS ===
        // Medium scale features between plains and mountains
        float foothillVal = _foothillNoise.GetNoise(warpedX * 1.5f, warpedY * 1.5f, warpedZ * 1.5f);
        foothillVal = (foothillVal + 1f) * 0.5f;
        // Power 0.7 lifts mid values; for example, 0.5 becomes about 0.62.
        foothillVal = MathF.Pow(foothillVal, 0.7f);
        // Foothills exist between mountains and plains with smooth gradient
        float foothillMask = finalMountain * (1f - finalMountain * 0.5f) * 2f;
        foothillVal *= foothillMask * PlanetTerrainSettings.GlobalFoothillAmplitude;
        
        // === RIVER VALLEYS ===
        // Carve channels where rivers would flow
        float riverVal = _riverNoise.GetNoise(warpedX, warpedY, warpedZ);
        riverVal = (riverVal + 1f) * 0.5f;
        float riverCarve = 0f;
        // Carving happens only on land (continentVal > 0.4) and within the lowest 15% of the river
        // field.
        if (riverVal < 0.15f && continentVal > 0.4f)
        {
            // Square-root profile: full RiverChannelDepth at riverVal 0, about 0.87 of it at
            // 0.0375, and 0 at the 0.15 threshold, so banks meet the surrounding ground without a
            // step.
            riverCarve = -MathF.Pow((0.15f - riverVal) / 0.15f, 0.5f) * PlanetTerrainSettings.RiverChannelDepth;
        }
        
        // === EROSION & SEDIMENT ===
        // Erosion creates valleys, sediment adds detail
        float erosionVal = _erosionNoise.GetNoise(warpedX, warpedY, warpedZ);
        erosionVal = (erosionVal + 1f) * 0.5f;
        // The value is inverted, so low erosion noise gives the largest value; the combine step
        // subtracts it from the height.
        erosionVal = (1f - erosionVal) * PlanetTerrainSettings.GlobalValleyAmplitude * 0.5f;
        
        float sedimentVal = _sedimentNoise.GetNoise(warpedX, warpedY, warpedZ);
        sedimentVal = (sedimentVal + 1f) * 0.5f;
        // Sediment only in low-lying areas with smooth distribution
        float sedimentMask = 1f - SmoothStep(continentVal, 0.3f, 0.6f);
        float sedimentAmount = sedimentVal * sedimentMask;
        sedimentAmount *= PlanetTerrainSettings.SedimentSmoothing;
        
        // === GENERAL TERRAIN ===
        float terrainVal = _terrainNoise.GetNoise(warpedX, warpedY, warpedZ);
        // After remapping, the general, detail and micro channels are non-negative, so they raise
        // the surface by up to their amplitudes rather than moving it both ways.
        terrainVal = (terrainVal + 1f) * 0.5f;
        terrainVal *= PlanetTerrainSettings.GlobalTerrainAmplitude;
        
        // === DETAIL ===
        float detailVal = _detailNoise.GetNoise(warpedX, warpedY, warpedZ);
        detailVal = (detailVal + 1f) * 0.5f;
        detailVal *= PlanetTerrainSettings.GlobalDetailAmplitude;
        
        // === MICRO TEXTURE ===
        float microVal = _microNoise.GetNoise(warpedX, warpedY, warpedZ);
        microVal = (microVal + 1f) * 0.5f;
        microVal *= PlanetTerrainSettings.GlobalDetailAmplitude * 0.3f;
        
        // === CLIFF MASK ===
        float cliffMask = _cliffMaskNoise.GetNoise(warpedX, warpedY, warpedZ);
        cliffMask = (cliffMask + 1f) * 0.5f;
        
        // === CANYON SYSTEM ===
        // Deep canyons with vertical walls
        float canyonCarve = 0f;
        float canyonMaskVal = _canyonMaskNoise.GetNoise(warpedX, warpedY, warpedZ);
        canyonMaskVal = (canyonMaskVal + 1f) * 0.5f;
        // The gate sits at SmoothStep's lower edge of 0.55, so canyon strength starts from zero
        // where the mask crosses it. The costlier canyon noise is sampled only inside the gate.
        if (canyonMaskVal > 0.55f && continentVal > 0.35f)
        {
            // GlobalCanyonWidth multiplies the coordinates, so larger values give smaller, more
            // frequent canyons.
            float canyonVal = _canyonNoise.GetNoise(
                warpedX * PlanetTerrainSettings.GlobalCanyonWidth,
                warpedY * PlanetTerrainSettings.GlobalCanyonWidth,
                warpedZ * PlanetTerrainSettings.GlobalCanyonWidth);
            // The folded ridge peaks at 1 along the canyon line; a higher CanyonWallSteepness
            // makes it fall off faster to the sides.
            float canyonSharp = MathF.Pow(1f - MathF.Abs(canyonVal), PlanetTerrainSettings.CanyonWallSteepness);
            float canyonMask = SmoothStep(canyonMaskVal, 0.55f, 0.75f);
            canyonCarve = -canyonSharp * canyonMask * PlanetTerrainSettings.GlobalCanyonDepth;
        }
        
        // === PLATEAU & MESA SYSTEM ===
        // Flat-topped terrain with stepped terraces
        float plateauDetail = 0f;
        float plateauMaskVal = _plateauMaskNoise.GetNoise(warpedX, warpedY, warpedZ);
        plateauMaskVal = (plateauMaskVal + 1f) * 0.5f;
        if (plateauMaskVal > 0.55f && continentVal > 0.4f)
        {
            float plateauVal = _plateauNoise.GetNoise(warpedX, warpedY, warpedZ);
            plateauVal = (plateauVal + 1f) * 0.5f;
            // ApplyTerracing snaps plateau heights into GlobalPlateauSharpness steps.
            float plateauTerrace = ApplyTerracing(plateauVal, PlanetTerrainSettings.GlobalPlateauSharpness);
            
            // Mesa formation - area around mesa peaks is elevated
            float mesaDist = _mesaNoise.GetNoise(warpedX * 1.2f, warpedY * 1.2f, warpedZ * 1.2f);
            mesaDist = (mesaDist + 1f) * 0.5f;
            // Mesa terrain creates flat-top features
            if (mesaDist < 0.25f * PlanetTerrainSettings.MesaFormation)
            {
                float mesaConvergence = 1f - (mesaDist / (0.25f * PlanetTerrainSettings.MesaFormation));
                // Power 0.3 keeps the value high across most of the core, which gives a flat top.
                // Halfway out it is 0.5^0.3 ≈ 0.81, scaled by 0.8 to 0.65, and Max keeps whichever
                // of terrace and mesa is higher.
                mesaConvergence = MathF.Pow(mesaConvergence, 0.3f);
                plateauTerrace = MathF.Max(plateauTerrace, mesaConvergence * 0.8f);
            }
            
            float plateauMask = SmoothStep(plateauMaskVal, 0.55f, 0.75f);
            plateauDetail = plateauTerrace * plateauMask * PlanetTerrainSettings.GlobalPlateauHeight;
        }
        
        // === DESERT DUNE SYSTEM ===
        // Wind-shaped desert landscapes
        float desertVariation = 0f;
        float desertMaskVal = _desertMaskNoise.GetNoise(warpedX, warpedY, warpedZ);
        desertMaskVal = (desertMaskVal + 1f) * 0.5f;
        // The value peaks at |Y| = 0.3 and drops by 3 per unit of |Y| away from it; the > 0.2 gate
        // below limits dunes to |Y| between about 0.033 and 0.567.
        float equatorProximity = 1f - MathF.Abs(absY - 0.3f) * 3f;
        equatorProximity = MathHelper.Clamp(equatorProximity, 0f, 1f);
        if (desertMaskVal > 0.5f && continentVal > 0.4f && equatorProximity > 0.2f)
        {
            float desertVal = _desertNoise.GetNoise(warpedX * 1.5f, warpedY * 1.5f, warpedZ * 1.5f);
            desertVal = 1f - MathF.Abs(desertVal);
            desertVal = MathF.Pow(desertVal, 0.6f);
            // equatorProximity also multiplies the dune strength, so dunes thin out toward the
            // edges of that band.
            float desertMask = SmoothStep(desertMaskVal, 0.5f, 0.7f) * equatorProximity;
            desertVariation = desertVal * desertMask * PlanetTerrainSettings.GlobalDesertDuneAmplitude;
        }
        
        // === VOLCANIC SYSTEM ===
        // Volcanic cones with caldera craters
        float volcanicHeight = 0f;
        float volcanicMaskVal = _volcanicMaskNoise.GetNoise(warpedX, warpedY, warpedZ);
        volcanicMaskVal = (volcanicMaskVal + 1f) * 0.5f;
        // Maps tectonicMask to 0.5 plus half its value, so volcanic features keep at least half
        // strength away from plate borders.
        float tectonicInfluenceVolc = tectonicMask * 0.5f + 0.5f;
        if (volcanicMaskVal > 0.65f && continentVal > 0.3f)
        {
            float volcanicVal = _volcanicNoise.GetNoise(
                warpedX * 1.2f, warpedY * 1.2f, warpedZ * 1.2f);
            volcanicVal = (volcanicVal + 1f) * 0.5f;
            
            float volcanoCone = 0f;
            float volcanoCaldera = 0f;
            // Cell-distance bands decide the shape: below 0.3 a cone, below 0.08 a caldera cut
            // into the cone's top, 0.3 to 0.5 a lava apron falling linearly from LavaFlowSpread ×
            // 0.2 to 0, and nothing beyond 0.5.
            if (volcanicVal < 0.3f)
            {
                // For example, volcanicVal 0.04 gives (0.26 / 0.3)^0.6 ≈ 0.92 of the cone height,
                // and the caldera then subtracts half of CalderaDepth.
                volcanoCone = MathF.Pow((0.3f - volcanicVal) / 0.3f, 0.6f) * PlanetTerrainSettings.GlobalVolcanicConeHeight;
                
                // Caldera crater
                if (volcanicVal < 0.08f)
                {
                    float calderaDist = volcanicVal / 0.08f;
                    float calderaRim = (1f - calderaDist) * PlanetTerrainSettings.CalderaDepth;
                    volcanoCaldera = -calderaRim;
                }
            }
            else if (volcanicVal < 0.5f)
            {
                // Lava plateau
                volcanoCone = (0.5f - volcanicVal) / 0.2f * PlanetTerrainSettings.LavaFlowSpread * 0.2f;
            }
            
            // The 0.65 gate matches SmoothStep's lower edge, so volcanic strength starts from zero
            // at the threshold.
            float volcanicMask = SmoothStep(volcanicMaskVal, 0.65f, 0.85f) * tectonicInfluenceVolc;
            volcanicHeight = (volcanoCone + volcanoCaldera) * volcanicMask * PlanetTerrainSettings.GlobalVolcanicIntensity;
        }
        
        // === CRATER SYSTEM ===
        // Impact craters (only on planets with little ocean)
        float craterDepth = 0f;
        // Craters are skipped whenever OceanLevel is 0.15 or more.
        if (_params.OceanLevel < 0.15f)
        {
            float craterVal = _craterNoise.GetNoise(
                warpedX * 0.4f, warpedY * 0.4f, warpedZ * 0.4f);
            craterVal = (craterVal + 1f) * 0.5f;
            if (craterVal > 0.6f)
            {
                // craterShape runs 0..1 as craterVal goes from 0.6 to 1, and the bowl deepens
                // quadratically to -0.6 at 1.
                float craterShape = (craterVal - 0.6f) / 0.4f;
                craterDepth = -craterShape * craterShape * 0.6f;
                // Between 0.6 and 0.68 a rim is added, 0.25 at 0.6 and 0 at 0.68; at 0.62, for
                // example, the rim is 0.1875 and the bowl -0.0015.
                if (craterVal < 0.68f)
                {
                    // Raised rim
                    float rimHeight = (0.68f - craterVal) / 0.08f;
                    craterDepth += rimHeight * 0.25f;
                }
            }
        }
        
        // === COMBINE ALL FEATURES ===
        float combinedHeight = 0f;
        
        // Continental base provides the foundation
        combinedHeight += continentVal * PlanetTerrainSettings.GlobalContinentAmplitude;
        
        // Mountains rise from the continents with biome amplitude
        float mountainHeight = finalMountain * _params.MountainAmplitude * PlanetTerrainSettings.GlobalMountainAmplitude;
        combinedHeight += mountainHeight * 0.5f;
        
        // Foothills between mountains and plains
        combinedHeight += foothillVal * 0.3f;
        
        // General detail overlays
        combinedHeight += terrainVal * 0.5f;
        // Each feature enters with a fixed weight. River, canyon and caldera contributions are
        // already negative, and erosion is subtracted.
        combinedHeight += (detailVal + microVal) * 0.5f;
        
        // Erosion creates valleys
        combinedHeight -= erosionVal * 0.5f;
        
        // River carving
        combinedHeight += riverCarve * 0.3f;
        
        // Sediment in low areas
        combinedHeight += sedimentAmount * 0.3f;
        
        // Canyon system
        combinedHeight += canyonCarve * 0.4f;
        
        // Plateau/Mesa terraces
        combinedHeight += plateauDetail * 0.5f;
        
        // Desert dunes
        combinedHeight += desertVariation * 0.3f;
        
        // Volcanic features
        combinedHeight += volcanicHeight * 0.4f;
        
        // Crater features
        combinedHeight += craterDepth * 0.3f;
        
        // The weighted sum can leave [0, 1], and clamping here gives cliff terracing and the ocean
        // test a normalized height.
        combinedHeight = MathHelper.Clamp(combinedHeight, 0f, 1f);
        
        // === CLIFF EFFECTS ===
        // Cliffs are blended in as terraced heights
        if (cliffMask > 0.6f && continentVal > 0.4f)
        {
            // cliffEffect blends terraced and original height; with CliffStrength 1, there is no
            // terracing at mask 0.6 and full terracing at 0.8 and above.
            float cliffEffect = SmoothStep(cliffMask, 0.6f, 0.8f) * PlanetTerrainSettings.CliffStrength;
            // Create steep terraced cliffs
            combinedHeight = ApplyTerracing(combinedHeight, PlanetTerrainSettings.TerraceCount) * cliffEffect + 
                            combinedHeight * (1f - cliffEffect);
        }
        
        // === OCEAN DEPTH ADJUSTMENT ===
        // Pull ocean areas deeper for more dramatic ocean floors
        if (_params.OceanLevel > 0f && combinedHeight < _params.OceanLevel)
        {
            // Deepen ocean areas
            float oceanDepth = (_params.OceanLevel - combinedHeight) / _params.OceanLevel;
            // oceanDepth is how far down from the ocean level toward 0 the point lies. For
            // example, OceanLevel 0.3 and height 0.15 give 0.5, which lowers the height by 0.0875
            // to 0.0625. Heights can drop below 0 here, and the final clamp pins them to
            // MinHeight. The OceanLevel > 0 test keeps the division away from zero.
            float oceanFloor = -oceanDepth * oceanDepth * 0.35f; // Additional depth below ocean
            combinedHeight += oceanFloor;
        }
        
        // === POLE TAPERING ===
        // Gradually reduce terrain toward poles for smooth transitions (no straight lines)
        if (absY > 0.72f)
        {
            float poleDistance = (absY - 0.72f) / 0.28f; // 0 at 0.72, 1 at pole
            poleDistance = MathF.Pow(poleDistance, 0.7f); // Smoother approach to poles
            // At a pole the height moves 40% of the way toward 0.4, so 1.0 becomes 0.76 and 0.0
            // becomes 0.16; the 0.7 power makes the blend rise quickly just past |Y| = 0.72.
            combinedHeight = MathHelper.Lerp(combinedHeight, 0.4f, poleDistance * 0.4f);
        }
        
        // === SCALE TO PLANET HEIGHT RANGE ===
        float normalizedRange = _params.MaxHeight - _params.MinHeight;
        // This clamp also catches ocean deepening, which can take the normalized height below 0.
        return MathHelper.Clamp(_params.MinHeight + combinedHeight * normalizedRange, _params.MinHeight, _params.MaxHeight);
    }
    
    /// <summary>
    /// Smooth step function for natural transitions.
    /// </summary>
    private static float SmoothStep(float value, float edge0, float edge1)
    {
        // Cubic Hermite ease: 0 at or below edge0, 1 at or above edge1, zero slope at both edges,
        // and 0.5 midway.
        float t = MathHelper.Clamp((value - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
    
    /// <summary>
    /// Applies terracing to create stepped/plateau effects.
    /// </summary>
    private static float ApplyTerracing(float height, float steps)
    {
        float scaledHeight = height * steps;
        float stepIndex = MathF.Floor(scaledHeight);
        // For example, with 4 steps and height 0.6, scaled is 2.4, the index 2 and the fraction
        // 0.4. The middle branch maps the fraction to 0.39, giving 2.39 / 4 = 0.5975. A fraction
        // within 0.1 of a band edge is pulled toward that edge; 0.05, for instance, becomes
        // 0.0125.
        float stepFraction = scaledHeight - stepIndex;
        // Sharp cliff at step boundaries
        float sharpenedFraction = stepFraction < 0.1f ? stepFraction * 5f * stepFraction :
                                  stepFraction > 0.9f ? 1f - (1f - stepFraction) * 5f * (1f - stepFraction) :
                                  0.5f + (stepFraction - 0.5f) * 1.1f;
        sharpenedFraction = MathHelper.Clamp(sharpenedFraction, 0f, 1f);
        return (stepIndex + sharpenedFraction) / steps;
    }
    
    /// <summary>
    /// Gets the biome-appropriate amplitude based on biome noise value.
    /// Lower biomeVal = plains, higher biomeVal = mountains
    /// </summary>
    private float GetBiomeAmplitude(float biomeValue)
    {
        // Map biome value to amplitude range
        if (biomeValue < 0.2f)
            return PlanetTerrainSettings.PlainsAmplitude;
        // Five bands with linear ramps between them keep amplitude continuous: Plains below 0.2, a
        // ramp to Highland by 0.4, Highland until 0.6, a ramp to 1.0 by 0.8, then up to 1.5 at
        // 1.0. For example, 0.3 gives the midpoint of Plains and Highland.
        if (biomeValue < 0.4f)
        {
            float t = (biomeValue - 0.2f) / 0.2f;
            return MathHelper.Lerp(PlanetTerrainSettings.PlainsAmplitude, PlanetTerrainSettings.HighlandAmplitude, t);
        }
        if (biomeValue < 0.6f)
            return PlanetTerrainSettings.HighlandAmplitude;
        if (biomeValue < 0.8f)
        {
            float t = (biomeValue - 0.6f) / 0.2f;
            return MathHelper.Lerp(PlanetTerrainSettings.HighlandAmplitude, 1.0f, t);
        }
        float t2 = (biomeValue - 0.8f) / 0.2f;
        return MathHelper.Lerp(1.0f, 1.5f, t2);
    }
    
    /// <summary>
    /// Gets terrain biome for a given direction and height.
    /// </summary>
    public TerrainBiome GetBiome(Vector3 direction, float heightOffset)
    {
        float absY = MathF.Abs(direction.Y);
        // Undoes SampleHeight's final mapping so the height is compared in the same [0, 1] terms
        // as OceanLevel; for example, Min 0, Max 100 and height 33 give 0.33.
        float normalizedHeight = (heightOffset - _params.MinHeight) / (_params.MaxHeight - _params.MinHeight);
        
        if (normalizedHeight < _params.OceanLevel)
            return TerrainBiome.Ocean;
        // Order sets precedence: anything below ocean level is Ocean even near the poles, and
        // every other point with |Y| > 0.75 is Snow before any height band is tested.
        if (absY > 0.75f)
            return TerrainBiome.Snow;
        if (normalizedHeight > 0.7f)
            return TerrainBiome.Mountain;
        if (normalizedHeight > 0.5f)
            return TerrainBiome.Highland;
        // This check is reached only at normalized heights of 0.5 or less; with OceanLevel 0.3,
        // for example, 0.30 to 0.36 is Beach and 0.36 to 0.5 is Lowland.
        if (normalizedHeight < _params.OceanLevel + 0.06f)
            return TerrainBiome.Beach;
        
        return TerrainBiome.Lowland;
    }
}
