using Microsoft.Xna.Framework;

namespace StarmadeRemake.Core;

/// <summary>
/// Centralized time management.
/// Always use these values instead of manually converting gameTime.ElapsedGameTime.TotalSeconds.
/// </summary>
public static class Time
{
    /// <summary>
    /// Delta time in seconds since the last frame.
    /// </summary>
    public static float DeltaTime { get; private set; }

    /// <summary>
    /// Total time in seconds since the game started.
    /// </summary>
    public static float TotalTime { get; private set; }

    /// <summary>
    /// Total game time as TimeSpan.
    /// </summary>
    public static TimeSpan TotalGameTime { get; private set; }

    /// <summary>
    /// Update the time values from GameTime. Must be called once per frame at the start of Update().
    /// </summary>
    public static void Update(GameTime gameTime)
    {
        // ElapsedGameTime is cast to float once here, so all systems reading DeltaTime in a frame
        // see the same value.
        DeltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        // As a float, TotalTime loses sub-millisecond resolution after a few hours of play;
        // TotalGameTime keeps the full value.
        TotalTime = (float)gameTime.TotalGameTime.TotalSeconds;
        TotalGameTime = gameTime.TotalGameTime;
    }
}
