using Microsoft.Xna.Framework;
using StarmadeRemake.Voxels;

namespace StarmadeRemake.Combat;

/// <summary>
/// A projectile hit on a ship block.
/// </summary>
public struct ProjectileHit
{
    /// <summary>
    /// Ship is a reference, so a default instance holds null there.
    /// </summary>
    public Ship Ship;
    public Point3 BlockPosition;
    public Vector3 HitPoint;
    public float Damage;
}
