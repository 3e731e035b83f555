/*
 * Distinguishes the inner and outer asteroid belts.
 */
namespace StarmadeRemake.World;

public enum AsteroidBeltType
{
    Inner,
    Outer
}
