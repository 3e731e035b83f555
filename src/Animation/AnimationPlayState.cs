/*
 * Playback states that AnimatedModel switches among through Play, Pause, Resume, Stop and clip
 * end.
 */
namespace StarmadeRemake.Animation;

public enum AnimationPlayState
{
    Stopped,
    Playing,
    Paused
}
