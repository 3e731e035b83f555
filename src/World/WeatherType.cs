using Microsoft.Xna.Framework;

namespace StarmadeRemake.World;

/// <summary>
/// Weather type present on a planet's surface.
/// </summary>
public enum WeatherType
{
    /// <summary>Clear sky, no precipitation.</summary>
    Clear,
    /// <summary>Scattered clouds, no precipitation.</summary>
    Cloudy,
    /// <summary>Thick clouds, overcast, no precipitation.</summary>
    Overcast,
    /// <summary>Light to moderate precipitation (water world or acid world).</summary>
    Rain,
    /// <summary>Heavy, severe precipitation.</summary>
    HeavyRain,
    /// <summary>Storm with rain/lightning.</summary>
    Thunderstorm,
    /// <summary>Snowfall.</summary>
    Snow,
    /// <summary>Blizzard-like snow and wind.</summary>
    Blizzard,
    /// <summary>Dust or sand storm (desert or barren).</summary>
    Dust,
    /// <summary>Radiation/dust storm on dead worlds.</summary>
    Sandstorm,
    /// <summary>Mist/fog layer near surface.</summary>
    Fog,
    /// <summary>Toxic particulate cloud (tainted).</summary>
    Toxic,
    /// <summary>Rain mixed with acid.</summary>
    AcidRain,
}
