/*
 * Wraps a model so that one keyframe clip at a time can pose its bones. Clips come from a
 * "<asset>.anim.json" file through LoadAnimations, or are handed in through SetAnimationData. Play
 * must follow one of these. Each Update call advances the clip time and resamples every bone. Each
 * bone's local matrix comes from the clip or from its bind transform, and the local matrices are
 * then chained parent-first into the absolute array that BoneTransforms exposes. Play, Stop,
 * Pause, Resume and SetTime all change the same clip, time and state fields that Update reads.
 */
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.Animation;

/// <summary>
/// Wrapper for a Model that supports bone-based keyframe animations.
/// </summary>
public class AnimatedModel
{
    private readonly Model _model;
    /// <summary>
    /// Stays null until LoadAnimations succeeds or SetAnimationData is called, and Play returns
    /// false while it is null.
    /// </summary>
    private ModelAnimationData? _animationData;
    private AnimationClip? _currentClip;
    /// <summary>
    /// Clip-local playback position; Update keeps it within 0..Duration, wrapping or clamping it at
    /// either end.
    /// </summary>
    private float _currentTime;
    private AnimationPlayState _playState = AnimationPlayState.Stopped;
    private bool _looping;
    /// <summary>
    /// A negative speed runs the clip backwards, which the below-zero branch in Update handles.
    /// </summary>
    private float _playbackSpeed = 1f;
    
    // Computed bone transforms
    private Matrix[] _boneTransforms;
    /// <summary>
    /// Absolute (model-space) matrices, rebuilt from the local array on each resample; this live
    /// array is what BoneTransforms hands out.
    /// </summary>
    private Matrix[] _absoluteBoneTransforms;

    public Model Model => _model;
    public ModelAnimationData? AnimationData => _animationData;
    public AnimationClip? CurrentClip => _currentClip;
    public AnimationPlayState PlayState => _playState;
    public float CurrentTime => _currentTime;
    public bool Looping { get => _looping; set => _looping = value; }
    public float PlaybackSpeed { get => _playbackSpeed; set => _playbackSpeed = value; }
    /// <summary>
    /// Returns the absolute matrices, not the local ones, and later updates overwrite the array in
    /// place.
    /// </summary>
    public Matrix[] BoneTransforms => _absoluteBoneTransforms;

    public AnimatedModel(Model model)
    {
        _model = model;
        
        // Initialize bone transforms
        _boneTransforms = new Matrix[model.Bones.Count];
        // Both arrays are sized to the model's bone count and start as the bind pose, so
        // BoneTransforms is usable before any clip plays.
        _absoluteBoneTransforms = new Matrix[model.Bones.Count];
        model.CopyBoneTransformsTo(_boneTransforms);
        model.CopyAbsoluteBoneTransformsTo(_absoluteBoneTransforms);
    }

    /// <summary>
    /// Load animations from a JSON file alongside the model.
    /// </summary>
    public bool LoadAnimations(ContentManager contentManager, string modelAssetName)
    {
        try
        {
            var jsonPath = Path.Combine(contentManager.RootDirectory, modelAssetName + ".anim.json");
            if (!File.Exists(jsonPath))
            {
                // Try the default content directory
                jsonPath = Path.Combine("Content", modelAssetName + ".anim.json");
            }
            
            // Reached after also trying the plain "Content" folder; a missing file returns false
            // and keeps any earlier animation data.
            if (!File.Exists(jsonPath)) return false;

            var json = File.ReadAllText(jsonPath);
            // Case-insensitive matching lets "clips" and "Clips" bind to the same property.
            var data = JsonSerializer.Deserialize<AnimationDataRaw>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            
            // Deserialize yields null when the file holds the JSON literal null.
            if (data == null) return false;

            // Replaces earlier data, but a clip already playing keeps running because _currentClip
            // holds its own reference.
            _animationData = ConvertFromRaw(data);
            return true;
        }
        catch (Exception)
        {
            // Any read or parse exception is reported as false, and _animationData is left as it
            // was.
            return false;
        }
    }

    /// <summary>
    /// Set animation data directly (not from file).
    /// </summary>
    public void SetAnimationData(ModelAnimationData data)
    {
        // Does not reset the current clip or the time.
        _animationData = data;
    }

    /// <summary>
    /// Play a named animation clip.
    /// </summary>
    public bool Play(string clipName, bool loop = false)
    {
        // An unknown name or missing data returns false and leaves the current playback untouched.
        if (_animationData == null || !_animationData.Clips.TryGetValue(clipName, out var clip))
            return false;

        _currentClip = clip;
        // Bones are not resampled here, so the old pose stays until the next Update or SetTime.
        _currentTime = 0;
        // The loop argument overwrites any value set through Looping.
        _looping = loop;
        _playState = AnimationPlayState.Playing;
        return true;
    }

    /// <summary>
    /// Stop the current animation.
    /// </summary>
    public void Stop()
    {
        _currentClip = null;
        _currentTime = 0;
        _playState = AnimationPlayState.Stopped;
        
        // Reset to bind pose
        _model.CopyBoneTransformsTo(_boneTransforms);
        // Restores the bind pose from the model, discarding the last animated pose.
        _model.CopyAbsoluteBoneTransformsTo(_absoluteBoneTransforms);
    }

    /// <summary>
    /// Pause the animation.
    /// </summary>
    public void Pause()
    {
        // Only a playing clip can pause, so a stopped one stays stopped.
        if (_playState == AnimationPlayState.Playing)
            _playState = AnimationPlayState.Paused;
    }

    /// <summary>
    /// Resume playing.
    /// </summary>
    public void Resume()
    {
        if (_playState == AnimationPlayState.Paused)
            _playState = AnimationPlayState.Playing;
    }

    /// <summary>
    /// Set the playback time directly (for animation blending/controlling).
    /// </summary>
    public void SetTime(float time)
    {
        // Works in any play state and resamples at once; it clamps rather than wraps, e.g.
        // Duration 2 and SetTime(3) gives time 2.
        _currentTime = time;
        if (_currentClip != null)
            _currentTime = MathHelper.Clamp(_currentTime, 0, _currentClip.Duration);
        
        UpdateBoneTransforms();
    }

    /// <summary>
    /// Update the animation. Call this every frame.
    /// </summary>
    public void Update(float deltaTime)
    {
        // While paused or stopped, time does not advance and the pose is not recomputed.
        if (_playState != AnimationPlayState.Playing || _currentClip == null)
            return;

        // E.g. deltaTime 0.016 at speed 2 advances 0.032.
        _currentTime += deltaTime * _playbackSpeed;

        if (_currentTime >= _currentClip.Duration)
        {
            if (_looping)
            {
                // Wraps past the end, e.g. Duration 2 and time 2.5 becomes 0.5.
                _currentTime = _currentTime % _currentClip.Duration;
            }
            else
            {
                _currentTime = _currentClip.Duration;
                // Stops at the last frame; the resample below still poses it before playback
                // halts.
                _playState = AnimationPlayState.Stopped;
            }
        }
        else if (_currentTime < 0)
        {
            if (_looping)
            {
                // C# % keeps the dividend's sign, so Duration is added: time -0.5 with Duration 2
                // becomes 2 + (-0.5) = 1.5.
                _currentTime = _currentClip.Duration + (_currentTime % _currentClip.Duration);
            }
            else
            {
                _currentTime = 0;
                _playState = AnimationPlayState.Stopped;
            }
        }

        // Also runs on the frame that stops the clip, so the clamped end or start pose is applied.
        UpdateBoneTransforms();
    }

    private void UpdateBoneTransforms()
    {
        // With no clip the arrays are kept, which after Stop is the bind pose.
        if (_currentClip == null) return;

        // Compute local bone transforms from animation
        for (int i = 0; i < _model.Bones.Count; i++)
        {
            var bone = _model.Bones[i];
            
            // Bones are matched by name, and clip entries for names the model lacks are ignored.
            if (_currentClip.BoneAnimations.TryGetValue(bone.Name, out var boneAnim))
            {
                var keyframe = boneAnim.GetKeyframeAtTime(_currentTime);
                // The sampled keyframe becomes the bone's whole local transform rather than being
                // combined with its bind transform.
                _boneTransforms[i] = keyframe.ToMatrix();
            }
            else
            {
                // No animation - use bind transform
                _boneTransforms[i] = bone.Transform;
            }
        }

        // Compute absolute transforms
        for (int i = 0; i < _model.Bones.Count; i++)
        {
            var bone = _model.Bones[i];
            // A parent's absolute matrix from this pass is used only if its index is lower than
            // its child's, so Bones must list parents first.
            if (bone.Parent == null)
            {
                _absoluteBoneTransforms[i] = _boneTransforms[i];
            }
            else
            {
                // The local matrix comes first (row-vector order), so the child is posed in its
                // parent's space.
                _absoluteBoneTransforms[i] = _boneTransforms[i] * _absoluteBoneTransforms[bone.Parent.Index];
            }
        }
    }

    /// <summary>
    /// Get all available animation clip names.
    /// </summary>
    public IEnumerable<string> GetClipNames()
    {
        if (_animationData == null)
            return Array.Empty<string>();
        // Returns the live key collection, which reflects later changes to the clip dictionary.
        return _animationData.Clips.Keys;
    }

    /// <summary>
    /// Check if an animation clip exists.
    /// </summary>
    public bool HasClip(string clipName)
    {
        // False when no animation data is loaded.
        return _animationData?.Clips.ContainsKey(clipName) ?? false;
    }

    /// <summary>
    /// Get the world transform for a specific bone.
    /// </summary>
    public Matrix GetBoneWorldTransform(string boneName, Matrix modelWorld)
    {
        // Linear search by name that takes the first match; an unknown bone yields modelWorld
        // unchanged.
        var bone = _model.Bones.FirstOrDefault(b => b.Name == boneName);
        if (bone == null) return modelWorld;
        
        return _absoluteBoneTransforms[bone.Index] * modelWorld;
    }

    // JSON deserialization model
    private class AnimationDataRaw
    {
        /// <summary>
        /// Raw JSON shape; BoneParents and BindPose are copied into the result but playback here
        /// never reads them.
        /// </summary>
        public Dictionary<string, ClipRaw>? Clips { get; set; }
        public Dictionary<string, string>? BoneParents { get; set; }
        public Dictionary<string, float[]>? BindPose { get; set; }
    }

    private class ClipRaw
    {
        public string? Name { get; set; }
        public float Duration { get; set; }
        public Dictionary<string, BoneAnimRaw>? BoneAnimations { get; set; }
    }

    private class BoneAnimRaw
    {
        public string? BoneName { get; set; }
        public List<KeyframeRaw>? Keyframes { get; set; }
    }

    private class KeyframeRaw
    {
        public float Time { get; set; }
        public float[]? Position { get; set; }
        public float[]? Rotation { get; set; }
        public float[]? Scale { get; set; }
    }

    /// <summary>
    /// Turns the loose JSON model into typed clips, filling defaults for absent or short arrays.
    /// </summary>
    private static ModelAnimationData ConvertFromRaw(AnimationDataRaw raw)
    {
        var data = new ModelAnimationData();
        
        if (raw.BoneParents != null)
        {
            foreach (var (key, val) in raw.BoneParents)
                data.BoneParents[key] = val;
        }
        
        if (raw.BindPose != null)
        {
            foreach (var (key, arr) in raw.BindPose)
            {
                // Only arrays of exactly 16 floats are kept, and all others are dropped without an
                // error.
                if (arr != null && arr.Length == 16)
                    data.BindPose[key] = ArrayToMatrix(arr);
            }
        }
        
        if (raw.Clips != null)
        {
            foreach (var (clipName, clipRaw) in raw.Clips)
            {
                var clip = new AnimationClip
                {
                    Name = clipRaw.Name ?? clipName,
                    Duration = clipRaw.Duration
                };
                
                if (clipRaw.BoneAnimations != null)
                {
                    foreach (var (boneName, boneRaw) in clipRaw.BoneAnimations)
                    {
                        var boneAnim = new BoneAnimation
                        {
                            BoneName = boneRaw.BoneName ?? boneName
                        };
                        
                        if (boneRaw.Keyframes != null)
                        {
                            foreach (var kfRaw in boneRaw.Keyframes)
                            {
                                // Absent or short arrays fall back to zero position, identity
                                // rotation and unit scale; rotation is read as x, y, z, w and
                                // extra elements are ignored.
                                var kf = new Keyframe(
                                    kfRaw.Time,
                                    kfRaw.Position != null && kfRaw.Position.Length >= 3 
                                        ? new Vector3(kfRaw.Position[0], kfRaw.Position[1], kfRaw.Position[2]) 
                                        : Vector3.Zero,
                                    kfRaw.Rotation != null && kfRaw.Rotation.Length >= 4 
                                        ? new Quaternion(kfRaw.Rotation[0], kfRaw.Rotation[1], kfRaw.Rotation[2], kfRaw.Rotation[3]) 
                                        : Quaternion.Identity,
                                    kfRaw.Scale != null && kfRaw.Scale.Length >= 3 
                                        ? new Vector3(kfRaw.Scale[0], kfRaw.Scale[1], kfRaw.Scale[2]) 
                                        : Vector3.One
                                );
                                // Keyframes stay in file order, and sampling expects ascending
                                // Time, so the file must list them sorted.
                                boneAnim.Keyframes.Add(kf);
                            }
                        }
                        
                        // The key must equal a model bone's name for UpdateBoneTransforms to use
                        // this track.
                        clip.BoneAnimations[boneAnim.BoneName] = boneAnim;
                    }
                }
                
                data.Clips[clip.Name] = clip;
            }
        }
        
        return data;
    }

    private static Matrix ArrayToMatrix(float[] arr)
    {
        // Filled row by row, so arr[12..14] land in M41..M43, the translation row in this
        // convention.
        return new Matrix(
            arr[0], arr[1], arr[2], arr[3],
            arr[4], arr[5], arr[6], arr[7],
            arr[8], arr[9], arr[10], arr[11],
            arr[12], arr[13], arr[14], arr[15]
        );
    }
}
