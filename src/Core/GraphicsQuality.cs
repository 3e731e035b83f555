/*
 * Four graphics quality levels, declared in order from Off to High.
 */
namespace StarmadeRemake.Core;

public enum GraphicsQuality
{
    Off,
    Low,
    Medium,
    High
}
