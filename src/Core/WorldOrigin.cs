using Microsoft.Xna.Framework;

namespace StarmadeRemake.Core;

/// <summary>
/// Manages world origin shifting to prevent floating-point precision issues at large distances.
/// When the camera exceeds a threshold, all positions are shifted toward the origin.
/// </summary>
public static class WorldOrigin
{
    /// <summary>
    /// Distance threshold beyond which world origin shifting occurs (10km, 0.1 world units).
    /// At this distance we have millimeter precision with floats, which is sufficient for rendering.
    /// </summary>
    public const double RecenterThreshold = 0.1;

    /// <summary>
    /// Current accumulated world origin offset.
    /// This is added to all local positions to get true world position.
    /// </summary>
    public static DVector3 Offset { get; private set; } = DVector3.Zero;

    /// <summary>
    /// Total number of times the world has been recentered in this session.
    /// </summary>
    public static int RecenterCount { get; private set; } = 0;

    /// <summary>
    /// Event fired when world origin is shifted.
    /// Subscribers should update their positions by subtracting the shift.
    /// </summary>
    public static event Action<DVector3>? OnWorldRecentered;

    /// <summary>
    /// Checks if the given world position exceeds the recenter threshold.
    /// </summary>
    public static bool CheckAndRecenter(DVector3 focalPoint)
    {
        // Only the distance from the current local origin is tested, so the shift happens once the
        // focal point passes 0.1 units (10 km) in any direction.
        if (focalPoint.Length() > RecenterThreshold)
        {
            Recenter(focalPoint);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Recenters the world origin around the given point.
    /// All subscribers will be notified to update their local positions.
    /// </summary>
    /// <param name="newCenter">The world position that should become the new local origin.</param>
    public static void Recenter(DVector3 newCenter)
    {
        // The shift equals the focal point's full local position, so after subscribers subtract it
        // that point sits exactly at the local origin.
        var shift = newCenter;
        Offset += shift;
        // Offset and RecenterCount are updated before the event fires, so handlers already see the
        // new offset.
        RecenterCount++;

        // Notify all systems to update their positions
        OnWorldRecentered?.Invoke(shift);
    }

    /// <summary>
    /// Converts a world position to a local position (relative to current origin).
    /// </summary>
    public static DVector3 WorldToLocal(DVector3 worldPosition)
    {
        // Example: with Offset (10000,0,0), world (10500,0,0) becomes local (500,0,0).
        return worldPosition - Offset;
    }

    /// <summary>
    /// Converts a local position to a world position.
    /// </summary>
    public static DVector3 LocalToWorld(DVector3 localPosition)
    {
        return localPosition + Offset;
    }

    /// <summary>
    /// Gets a render-safe position relative to the camera.
    /// Call this when you need to draw something at a specific world position.
    /// </summary>
    public static Vector3 GetRenderPosition(DVector3 localPosition, DVector3 cameraPosition)
    {
        // Subtracts the camera first, so the single-precision result is small near the camera and
        // keeps its precision.
        return localPosition.ToRelativeVector3(cameraPosition);
    }

    /// <summary>
    /// Resets the world origin to zero. Use when starting a new game or level.
    /// </summary>
    public static void Reset()
    {
        // Existing local positions are left as they are, so anything positioned before the reset
        // is still relative to the old origin.
        Offset = DVector3.Zero;
        RecenterCount = 0;
        // Note: Don't fire event on reset, as subscribers are being reset too
    }
}
