using Microsoft.Xna.Framework;

namespace StarmadeRemake.Animation;

/// <summary>
/// Represents a single keyframe with time position and channel values.
/// </summary>
public struct Keyframe
{
    /// <summary>
    /// Time in seconds (or frame number) when this keyframe occurs.
    /// </summary>
    public float Time;
    
    /// <summary>
    /// Position offset from bind pose.
    /// </summary>
    public Vector3 Position;
    
    /// <summary>
    /// Rotation as quaternion.
    /// </summary>
    public Quaternion Rotation;
    
    /// <summary>
    /// Scale multiplier.
    /// </summary>
    public Vector3 Scale;
    
    public Keyframe(float time, Vector3 position, Quaternion rotation, Vector3 scale)
    {
        Time = time;
        Position = position;
        Rotation = rotation;
        Scale = scale;
    }
    
    /// <summary>
    /// Convert keyframe to a transform matrix.
    /// </summary>
    public Matrix ToMatrix()
    {
        // MonoGame uses row vectors, so a point is scaled, then rotated, then translated.
        return Matrix.CreateScale(Scale) * 
               Matrix.CreateFromQuaternion(Rotation) * 
               Matrix.CreateTranslation(Position);
    }
    
    /// <summary>
    /// Interpolate between two keyframes.
    /// </summary>
    public static Keyframe Lerp(Keyframe a, Keyframe b, float t)
    {
        // Time is interpolated as well; t of 0 gives a and t of 1 gives b.
        return new Keyframe(
            MathHelper.Lerp(a.Time, b.Time, t),
            Vector3.Lerp(a.Position, b.Position, t),
            Quaternion.Slerp(a.Rotation, b.Rotation, t),
            Vector3.Lerp(a.Scale, b.Scale, t)
        );
    }
}

/// <summary>
/// Animation data for a single bone.
/// </summary>
public class BoneAnimation
{
    /// <summary>
    /// Name of the bone this animation applies to.
    /// </summary>
    public string BoneName { get; set; } = "";
    
    /// <summary>
    /// Keyframes sorted by time.
    /// </summary>
    public List<Keyframe> Keyframes { get; set; } = new();
    
    /// <summary>
    /// Get the transform at a specific time by interpolating between keyframes.
    /// </summary>
    public Keyframe GetKeyframeAtTime(float time)
    {
        // No keys gives the identity pose; a single key is held for all times.
        if (Keyframes.Count == 0) return new Keyframe(0, Vector3.Zero, Quaternion.Identity, Vector3.One);
        if (Keyframes.Count == 1) return Keyframes[0];
        
        // Find keyframes we're between
        int index = 0;
        // Stops at the first key later than time, so keys must be sorted ascending.
        for (int i = 0; i < Keyframes.Count; i++)
        {
            if (Keyframes[i].Time > time)
            {
                index = i;
                break;
            }
            index = i;
        }
        
        // Before the first key, both indices are 0 and the first key is returned. After the last
        // key, t clamps to 1 and the last key is returned.
        int prevIndex = Math.Max(0, index - 1);
        
        if (prevIndex == index) return Keyframes[prevIndex];
        
        var prev = Keyframes[prevIndex];
        var next = Keyframes[index];
        
        float timeDelta = next.Time - prev.Time;
        // Example: keys at 1 and 3 with time 1.5 give t = 0.25. Keys with equal times return the
        // earlier one.
        float t = timeDelta > 0.0001f ? (time - prev.Time) / timeDelta : 0;
        t = MathHelper.Clamp(t, 0, 1);
        
        return Keyframe.Lerp(prev, next, t);
    }
}

/// <summary>
/// Animation clip containing bone animations.
/// </summary>
public class AnimationClip
{
    /// <summary>
    /// Name of the animation (e.g., "idle", "walk", "fire").
    /// </summary>
    public string Name { get; set; } = "";
    
    /// <summary>
    /// Duration in seconds.
    /// </summary>
    public float Duration { get; set; }
    
    /// <summary>
    /// Animations for each bone, keyed by bone name.
    /// </summary>
    public Dictionary<string, BoneAnimation> BoneAnimations { get; set; } = new();
    
    /// <summary>
    /// Get the transform for a specific bone at a given time.
    /// </summary>
    public Matrix GetBoneTransform(string boneName, float time)
    {
        if (BoneAnimations.TryGetValue(boneName, out var boneAnim))
        {
            return boneAnim.GetKeyframeAtTime(time).ToMatrix();
        }
        // Bones without a track get identity here, whereas AnimatedModel uses the bind transform.
        return Matrix.Identity;
    }
}

/// <summary>
/// Animation data loaded from a model file.
/// </summary>
public class ModelAnimationData
{
    /// <summary>
    /// Animation clips keyed by name.
    /// </summary>
    public Dictionary<string, AnimationClip> Clips { get; set; } = new();
    
    /// <summary>
    /// Bone hierarchy: child bone name -> parent bone name.
    /// </summary>
    public Dictionary<string, string> BoneParents { get; set; } = new();
    
    /// <summary>
    /// Original bind pose transforms.
    /// </summary>
    public Dictionary<string, Matrix> BindPose { get; set; } = new();
}
