/*
 * Holds terrain-generation parameters as process-wide static float properties. Each one starts
 * from an inline default, and ResetToDefaults restores them all together. Nothing here reads or
 * range-checks the values: any caller can set any float, including zero or negative numbers. Every
 * later reader sees the change, because there is only one shared copy per process.
 */
using Microsoft.Xna.Framework;

namespace StarmadeRemake.World
{
    /// <summary>
    /// Configuration constants for static planetary terrain generation.
    /// These values control the layered multi-scale heightmap synthesis.
    /// </summary>
    public static class PlanetTerrainSettings
    {
        // Domain Warping
        public static float DomainWarpStrength { get; set; } = 1.2f;
        /// <summary>
        /// Each setter is public and static, so a change made by one system applies to every reader
        /// from then on. Values already used before the change are not recomputed here.
        /// </summary>
        public static float DomainWarpFrequency { get; set; } = 0.25f;

        // Tectonic Ridge Control
        public static float TectonicInfluence { get; set; } = 0.8f;
        public static float TectonicScale { get; set; } = 0.12f;
        public static float SubductionMountainBoost { get; set; } = 1.5f;

        // Mountain System (Masked Ridge Noise)
        public static float GlobalMountainFrequencyMultiplier { get; set; } = 0.35f;
        public static float GlobalMountainAmplitude { get; set; } = 1.2f;
        public static float GlobalMountainMaskThreshold { get; set; } = 0.22f;
        public static float GlobalFoothillAmplitude { get; set; } = 0.5f;
        public static float RidgeSharpness { get; set; } = 2.2f;

        // Multi-Scale Base Layer Amplitudes
        public static float GlobalContinentAmplitude { get; set; } = 0.5f;
        public static float GlobalTerrainAmplitude { get; set; } = 0.2f;
        public static float GlobalValleyAmplitude { get; set; } = 0.4f;
        public static float GlobalDetailAmplitude { get; set; } = 0.15f;

        // River Valley Carving
        public static float RiverChannelDepth { get; set; } = 0.45f;
        public static float RiverChannelFrequency { get; set; } = 0.6f;

        // Erosion & Smoothing
        public static float SedimentSmoothing { get; set; } = 0.3f;
        public static float ThermalErosionStrength { get; set; } = 0.25f;

        // Biome Shaping
        public static float CliffStrength { get; set; } = 0.35f;
        /// <summary>
        /// TerraceCount is a float rather than an integer, and nothing here rounds it, so a
        /// fractional count such as 8.5 is stored as given.
        /// </summary>
        public static float TerraceCount { get; set; } = 8.0f;
        public static float CliffRegionFrequency { get; set; } = 0.15f;
        public static float PlainsAmplitude { get; set; } = 0.08f;
        public static float HighlandAmplitude { get; set; } = 0.25f;
        public static float BiomeBlendSharpness { get; set; } = 3.0f;

        /// <summary>
        /// GlobalNoiseScale sits outside the named groups but is reset with them; its default of
        /// 8.0 is repeated in ResetToDefaults like every other value.
        /// </summary>
        public static float GlobalNoiseScale { get; set; } = 8.0f;

        // Biome Canyon Penetration
        public static float GlobalCanyonDepth { get; set; } = 0.85f;
        public static float GlobalCanyonFrequency { get; set; } = 0.4f;
        public static float GlobalCanyonWidth { get; set; } = 0.8f;
        public static float CanyonWallSteepness { get; set; } = 3.5f;

        // Biome Plateau Penetration
        public static float GlobalPlateauHeight { get; set; } = 0.4f;
        public static float GlobalPlateauFrequency { get; set; } = 0.2f;
        public static float GlobalPlateauSharpness { get; set; } = 6.0f;
        public static float MesaFormation { get; set; } = 0.4f;

        // Desert Dune Penetration
        public static float GlobalDesertDuneAmplitude { get; set; } = 0.15f;
        public static float GlobalDesertDuneFrequency { get; set; } = 3.0f;

        // Biome Volcano Penetration
        public static float GlobalVolcanicIntensity { get; set; } = 0.9f;
        public static float GlobalVolcanicConeHeight { get; set; } = 1.0f;
        public static float GlobalVolcanicFrequency { get; set; } = 0.18f;
        public static float CalderaDepth { get; set; } = 0.5f;
        public static float LavaFlowSpread { get; set; } = 0.35f;

        /// <summary>
        /// Reassigns all forty properties to the same literals their initializers use, undoing any
        /// runtime changes. A new property needs both an initializer and a matching line here;
        /// otherwise a reset leaves it at whatever value it was last set to.
        /// </summary>
        public static void ResetToDefaults()
        {
            // Assignment order does not matter, since no property reads another; the block follows
            // declaration order, so each line can be checked against its initializer.
            DomainWarpStrength = 1.2f;
            DomainWarpFrequency = 0.25f;
            TectonicInfluence = 0.8f;
            TectonicScale = 0.12f;
            SubductionMountainBoost = 1.5f;
            GlobalMountainFrequencyMultiplier = 0.35f;
            GlobalMountainAmplitude = 1.2f;
            GlobalMountainMaskThreshold = 0.22f;
            GlobalFoothillAmplitude = 0.5f;
            RidgeSharpness = 2.2f;
            GlobalContinentAmplitude = 0.5f;
            GlobalTerrainAmplitude = 0.2f;
            GlobalValleyAmplitude = 0.4f;
            GlobalDetailAmplitude = 0.15f;
            RiverChannelDepth = 0.45f;
            RiverChannelFrequency = 0.6f;
            SedimentSmoothing = 0.3f;
            ThermalErosionStrength = 0.25f;
            CliffStrength = 0.35f;
            TerraceCount = 8.0f;
            CliffRegionFrequency = 0.15f;
            PlainsAmplitude = 0.08f;
            HighlandAmplitude = 0.25f;
            BiomeBlendSharpness = 3.0f;
            GlobalNoiseScale = 8.0f;
            GlobalCanyonDepth = 0.85f;
            GlobalCanyonFrequency = 0.4f;
            GlobalCanyonWidth = 0.8f;
            CanyonWallSteepness = 3.5f;
            GlobalPlateauHeight = 0.4f;
            GlobalPlateauFrequency = 0.2f;
            GlobalPlateauSharpness = 6.0f;
            MesaFormation = 0.4f;
            GlobalDesertDuneAmplitude = 0.15f;
            GlobalDesertDuneFrequency = 3.0f;
            GlobalVolcanicIntensity = 0.9f;
            GlobalVolcanicConeHeight = 1.0f;
            GlobalVolcanicFrequency = 0.18f;
            CalderaDepth = 0.5f;
            // After this last assignment every property again equals its declared default, so
            // calling ResetToDefaults twice in a row has the same effect as calling it once.
            LavaFlowSpread = 0.35f;
        }
    }
}
