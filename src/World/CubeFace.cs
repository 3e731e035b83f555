/*
 * Names the six faces of a cube by signed axis.
 */
namespace StarmadeRemake.World;

public enum CubeFace
{
    PositiveX,
    NegativeX,
    PositiveY,
    NegativeY,
    PositiveZ,
    NegativeZ
}
