using Microsoft.Xna.Framework;

namespace StarmadeRemake.Voxels;

/// <summary>
/// Result of a collision test between a point and ship blocks.
/// </summary>
public struct ShipCollisionResult
{
    /// <summary>
    /// A default instance reports no collision, with all vectors zeroed.
    /// </summary>
    public bool HasCollision;
    public Point3 HitBlockCoord;
    public float PenetrationDepth;
    public Vector3 SurfaceNormal;
    public Vector3 PushOutVector;
}

/// <summary>
/// Interface for accessing blocks from a collision-capable entity.
/// </summary>
public interface IBlockAccessor
{
    /// <summary>
    /// Takes integer block coordinates, not world positions.
    /// </summary>
    Block GetBlockAt(Point3 blockCoord);
}
