/*
 * Kinds of celestial body, from stars to specific planet classes.
 */
namespace StarmadeRemake.World;

public enum CelestialBodyType
{
    Star,
    Planet,
    Moon,
    Asteroid,
    Station,
    GasGiant,
    IceGiant,
    DwarfPlanet,
    TerrestrialPlanet,
    OceanPlanet
}
