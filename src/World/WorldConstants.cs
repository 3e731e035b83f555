namespace StarmadeRemake.World;

/// <summary>
/// Conversion between metres and world units. The world is built at one hundred-thousandth of
/// real size, the scale of SolarSystem.WorldScale.
/// </summary>
public static class WorldConstants
{
    private const float WorldUnitsPerMeter = 0.00001f;

    public static float MetersToWorld(float meters) => meters * WorldUnitsPerMeter;

    public static float WorldToMeters(float world) => world / WorldUnitsPerMeter;
}
