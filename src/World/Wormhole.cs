using Microsoft.Xna.Framework;
using StarmadeRemake.Core;

namespace StarmadeRemake.World;

/// <summary>
/// A portal at the edge of a star system. A ship that comes within Radius is sent to the star
/// whose id ConnectedWormholeId holds, and leaves that system's wormhole along its travel
/// direction. After a passage the portal rests for a few seconds so an arriving ship is not
/// thrown straight back.
/// </summary>
public class Wormhole
{
    /// <summary>
    /// Seconds a portal rests after a passage; FlightModeState holds the ship back for the same
    /// time.
    /// </summary>
    private const float TeleportCooldown = 3f;

    /// <summary>
    /// The exit point lies this many radii from the centre, outside the teleport radius but
    /// inside the three-radius warning zone.
    /// </summary>
    private const float ExitDistanceInRadii = 2f;

    private float _cooldownRemaining;

    public int Id { get; set; }
    public string Name { get; set; } = "Wormhole";

    // Position as DVector3 for universe positioning
    public DVector3 WorldPosition { get; set; } = DVector3.Zero;

    // Position converted to Vector3 (for rendering relative to nearby objects)
    public Vector3 Position
    {
        get => WorldPosition.ToVector3();
        set => WorldPosition = new DVector3(value);
    }

    /// <summary>
    /// Id of the star whose system holds this wormhole.
    /// </summary>
    public int SystemId { get; set; }

    /// <summary>
    /// Id of the destination star (not of a wormhole).
    /// </summary>
    public int ConnectedWormholeId { get; set; }

    public int Seed { get; set; }

    /// <summary>
    /// Teleport radius, in world units.
    /// </summary>
    public float Radius { get; set; }

    /// <summary>
    /// Radius of the outer glow drawn around the core.
    /// </summary>
    public float VisualRadius => Radius * 1.5f;

    public float SwirlSpeed { get; set; } = 1f;
    public float GlowIntensity { get; set; } = 1f;
    public Color PrimaryColor { get; set; } = new Color(180, 100, 255);
    public Color SecondaryColor { get; set; } = new Color(100, 180, 255);

    /// <summary>
    /// An inactive wormhole is neither drawn nor passable.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public void Update(float deltaTime)
    {
        if (_cooldownRemaining > 0f)
            _cooldownRemaining -= deltaTime;
    }

    public float GetDistanceTo(Vector3 position) => Vector3.Distance(Position, position);

    public bool IsPositionInsideRadius(Vector3 position) => GetDistanceTo(position) < Radius;

    public bool CanTeleport() => IsActive && _cooldownRemaining <= 0f;

    /// <summary>
    /// Called on the portal a ship entered and on the one it came out of.
    /// </summary>
    public void OnTeleport()
    {
        _cooldownRemaining = TeleportCooldown;
    }

    /// <summary>
    /// Where a ship moving with this velocity comes out: ahead of the portal along the travel
    /// direction, or outwards from the star when the ship is at rest.
    /// </summary>
    public Vector3 GetExitPosition(Vector3 velocity)
    {
        Vector3 direction;
        if (velocity.LengthSquared() > 1e-12f)
            direction = Vector3.Normalize(velocity);
        else if (Position.LengthSquared() > 1e-12f)
            direction = Vector3.Normalize(Position);
        else
            direction = Vector3.Forward;

        return Position + direction * (Radius * ExitDistanceInRadii);
    }
}
