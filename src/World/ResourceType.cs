/*
 * Resource kinds, with default integer values 0 to 4.
 */
namespace StarmadeRemake.World;

public enum ResourceType
{
    Iron,
    Copper,
    Silicon,
    Gold,
    Fuel
}
