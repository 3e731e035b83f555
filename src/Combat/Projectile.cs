using Microsoft.Xna.Framework;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;

namespace StarmadeRemake.Combat;

/// <summary>
/// Represents a projectile (bolt) fired by a turret.
/// </summary>
public class Projectile
{
    /// <summary>
    /// Current world position of the projectile.
    /// </summary>
    public Vector3 Position { get; set; }

    /// <summary>
    /// Previous frame's position for swept collision detection.
    /// </summary>
    public Vector3 PreviousPosition { get; set; }

    /// <summary>
    /// Velocity vector (direction * speed).
    /// </summary>
    public Vector3 Velocity { get; set; }

    /// <summary>
    /// Normalized direction of travel.
    /// </summary>
    public Vector3 Direction { get; }

    /// <summary>
    /// Speed in world units per second.
    /// </summary>
    public float Speed { get; }

    /// <summary>
    /// Damage dealt on hit.
    /// </summary>
    public float Damage { get; }

    /// <summary>
    /// Maximum travel distance before despawning.
    /// </summary>
    public float MaxRange { get; }

    /// <summary>
    /// Distance traveled so far.
    /// </summary>
    public float DistanceTraveled { get; set; }

    /// <summary>
    /// Lifetime in seconds since spawn.
    /// </summary>
    public float Lifetime { get; set; }

    /// <summary>
    /// Maximum lifetime before despawning (safety).
    /// </summary>
    public float MaxLifetime { get; set; } = 5f;

    /// <summary>
    /// Whether this projectile has expired.
    /// </summary>
    public bool IsExpired { get; set; }

    /// <summary>
    /// Visual color of the bolt.
    /// </summary>
    public Color Color { get; }

    /// <summary>
    /// Owner ship (for friendly fire filtering).
    /// </summary>
    public Ship? Owner { get; }

    /// <summary>
    /// Size of the bolt (half-width).
    /// </summary>
    public float Size { get; set; } = 0.001f;

    /// <summary>
    /// Length of the trail/streak.
    /// </summary>
    public float TrailLength { get; set; } = 0.015f;

    /// <summary>
    /// A zero direction normalizes to NaN, which then spreads through Velocity and Position.
    /// </summary>
    public Projectile(Vector3 position, Vector3 direction, float speed, float damage, float maxRange, Color color, Ship? owner = null)
    {
        Position = position;
        PreviousPosition = position;
        Direction = Vector3.Normalize(direction);
        Speed = speed;
        // Velocity is set only here from Direction and speed; changing Velocity later does not
        // update Direction, which GetBoltLine uses for the trail.
        Velocity = Direction * speed;
        Damage = damage;
        MaxRange = maxRange;
        Color = color;
        Owner = owner;
        DistanceTraveled = 0f;
        Lifetime = 0f;
        IsExpired = false;
    }

    /// <summary>
    /// Update projectile position and check for despawn.
    /// </summary>
    public void Update(float deltaTime)
    {
        // Captured before moving so the swept collision test covers the whole step taken in this
        // frame.
        PreviousPosition = Position;
        
        var movement = Velocity * deltaTime;
        Position += movement;
        // Distance is added each frame, so with speed 0.15 and MaxRange R the bolt expires after R
        // / 0.15 seconds, unless the 5-second lifetime cap ends it first.
        DistanceTraveled += movement.Length();
        Lifetime += deltaTime;

        // Check range/lifetime despawn
        if (DistanceTraveled >= MaxRange || Lifetime >= MaxLifetime)
        {
            IsExpired = true;
        }
    }

    /// <summary>
    /// Gets the line segment representing this bolt for rendering and collision.
    /// </summary>
    public (Vector3 Start, Vector3 End) GetBoltLine()
    {
        // The trail extends backwards from the head along Direction, for TrailLength units.
        var start = Position - Direction * TrailLength;
        var end = Position;
        return (start, end);
    }
}
