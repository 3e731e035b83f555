using Microsoft.Xna.Framework;

namespace StarmadeRemake.World;

/// <summary>
/// Result of a collision test between a point and a celestial body.
/// </summary>
public struct CollisionInfo
{
    /// <summary>
    /// Whether a collision was detected.
    /// </summary>
    public bool HasCollision;
    
    /// <summary>
    /// Penetration depth (how deep the point is inside the terrain).
    /// </summary>
    public float PenetrationDepth;
    
    /// <summary>
    /// Surface normal at the collision point.
    /// </summary>
    public Vector3 SurfaceNormal;
    
    /// <summary>
    /// Recommended minimum distance to push the point out of terrain.
    /// </summary>
    public Vector3 PushOutVector;
    
    /// <summary>
    /// Actual 3D world position where the collision occurred.
    /// </summary>
    public Vector3 CollisionPoint;
}
