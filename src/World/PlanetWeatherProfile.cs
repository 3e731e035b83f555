using Microsoft.Xna.Framework;

namespace StarmadeRemake.World;

/// <summary>
/// Weather intensity and variable profile for a planet type.
/// </summary>
public struct PlanetWeatherProfile
{
    /// <summary>Base wind speed in m/s.</summary>
    public float BaseWindSpeed;
    /// <summary>Maximum gust wind speed in m/s.</summary>
    public float MaxWindSpeed;
    /// <summary>Base cloud cover percentage (0-1).</summary>
    public float BaseCloudCover;
    /// <summary>Whether precipitation (rain) is possible.</summary>
    public bool CanRain;
    /// <summary>Whether snow is possible.</summary>
    public bool CanSnow;
    /// <summary>Whether storms/severe weather is possible.</summary>
    public bool CanStorm;
    /// <summary>Whether dust/sandstorms are possible.</summary>
    public bool HasDust;
    /// <summary>Whether fog/mist is present.</summary>
    public bool HasFog;
    /// <summary>Whether toxic particles are present.</summary>
    public bool HasToxic;
    /// <summary>Whether acidic rain is possible.</summary>
    public bool HasAcidRain;
}
