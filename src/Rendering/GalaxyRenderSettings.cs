namespace StarmadeRemake.Rendering;

/// <summary>
/// Tunable settings for galaxy star rendering.
/// </summary>
public static class GalaxyRenderSettings
{
    // Star count limits per category
    public static int MaxFarStars = 50000;
    /// <summary>
    /// Caps are filled in catalogue order, not by distance, so once a band is full any later stars
    /// in that band are dropped for the frame.
    /// </summary>
    public static int MaxMediumStars = 2000;

    // Distance thresholds (light-years)
    public static float NearStarDistance = 1f;
    /// <summary>
    /// Stars closer than NearStarDistance go to the near band, those below this value to the medium
    /// band, and everything else out to MaxRenderDistance to the far band.
    /// </summary>
    public static float MediumStarMinDistance = 50f;
    public static float MaxRenderDistance = 500f;

    // Size
    public static float BaseStarSize = 100f;
    public static float StarVisualScale = 1000f;
    public static float FarStarSizeMultiplier = 0.8f;
    public static float MediumStarSizeMultiplier = 1.6f;
    public static float BrightnessToSizeScale = 0.5f;

    // Brightness
    public static float MinBrightness = 0.3f;
    public static float MaxBrightness = 2f;

    // Alpha
    public static float BaseAlpha = 1f;
    public static float MinAlpha = 0.7f;
    public static float MaxAlpha = 1f;

    // Color
    public static float ColorBoost = 2.5f;

    // Size limits
    public static float MinStarSize = 1f;
    public static float MaxStarSize = 50f;

    // Warp
    public static float WarpStarStretch = 1f;
    /// <summary>
    /// Used both as a size multiplier and as a colour multiplier while warping, so a change affects
    /// both.
    /// </summary>
    public static float WarpBrightnessBoost = 1.2f;
}
