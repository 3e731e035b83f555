using Microsoft.Xna.Framework;

namespace StarmadeRemake.Voxels;

/// <summary>
/// Result of a ray cast against voxel blocks.
/// </summary>
public struct VoxelRaycastHit
{
    /// <summary>
    /// A default instance has Hit false and every other field zeroed.
    /// </summary>
    public bool Hit;
    public Point3 BlockCoord;
    public Vector3 HitPosition;
    public Vector3 HitNormal;
    public Point3 AdjacentBlockCoord;
    public float Distance;
    public Block HitBlock;
}
