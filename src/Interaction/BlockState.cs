using System;
using System.Collections.Generic;
using StarmadeRemake.Voxels;
using StarmadeRemake.Animation;

namespace StarmadeRemake.Interaction;

/// <summary>
/// Tracks interactive state for blocks (doors open/closed, lights on/off).
/// State is sparse - only blocks with interaction state are tracked.
/// </summary>
public class BlockState
{
    /// <summary>
    /// Flags for common interaction states.
    /// </summary>
    public const uint FLAG_OPEN = 1 << 0;       // Door/hatch is open
    /// <summary>
    /// Flags are separate bits, so a block can be open, powered and locked at once.
    /// </summary>
    public const uint FLAG_POWERED = 1 << 1;   // Light is on
    public const uint FLAG_LOCKED = 1 << 2;    // Locked/disabled
    
    /// <summary>
    /// The position of this block.
    /// </summary>
    public Point3 Coord { get; set; }
    
    /// <summary>
    /// Bit flags for common interaction states.
    /// </summary>
    public uint Flags { get; set; }
    
    /// <summary>
    /// Animation time for smooth open/close animations.
    /// 0 = closed, 1 = open
    /// </summary>
    public float AnimationTime { get; set; }
    
    /// <summary>
    /// Whether the block is currently animating.
    /// </summary>
    public bool IsAnimating { get; set; }
    
    /// <summary>
    /// Target animation state (true = opening, false = closing).
    /// </summary>
    public bool AnimationTarget { get; set; }
    
    /// <summary>
    /// Animated model for this block instance (created lazily on first interaction).
    /// </summary>
    public AnimatedModel? AnimatedModel { get; set; }
    
    /// <summary>
    /// Checks if a specific flag is set.
    /// </summary>
    public bool HasFlag(uint flag) => (Flags & flag) != 0;
    
    /// <summary>
    /// Sets or clears a specific flag.
    /// </summary>
    public void SetFlag(uint flag, bool value)
    {
        // Setting or clearing leaves the other bits unchanged.
        if (value) Flags |= flag;
        else Flags &= ~flag;
    }
    
    /// <summary>
    /// Toggles a specific flag.
    /// </summary>
    public bool ToggleFlag(uint flag)
    {
        // Returns the new state: true means the flag is now set.
        Flags ^= flag;
        return HasFlag(flag);
    }
}

/// <summary>
/// Manages interactive block states for a ship.
/// </summary>
public class BlockStateManager
{
    /// <summary>
    /// Keyed by block position; one state per coordinate.
    /// </summary>
    private readonly Dictionary<Point3, BlockState> _states = new();
    
    /// <summary>
    /// Gets or creates state for a block position.
    /// </summary>
    public BlockState GetOrCreate(Point3 coord)
    {
        // Repeated calls for one coordinate return the same instance.
        if (!_states.TryGetValue(coord, out var state))
        {
            // New states start with no flags, closed, and not animating.
            state = new BlockState { Coord = coord };
            _states[coord] = state;
        }
        return state;
    }
    
    /// <summary>
    /// Gets state for a block position, or null if none exists.
    /// </summary>
    public BlockState? Get(Point3 coord)
    {
        return _states.TryGetValue(coord, out var state) ? state : null;
    }
    
    /// <summary>
    /// Checks if a block position has interaction state.
    /// </summary>
    public bool HasState(Point3 coord)
    {
        return _states.ContainsKey(coord);
    }
    
    /// <summary>
    /// Removes state for a block position (e.g., when block is destroyed).
    /// </summary>
    public void Remove(Point3 coord)
    {
        // Removing an absent coordinate does nothing.
        _states.Remove(coord);
    }
    
    /// <summary>
    /// Clears all block states.
    /// </summary>
    public void Clear()
    {
        _states.Clear();
    }
    
    /// <summary>
    /// Gets all blocks with active animations.
    /// </summary>
    public IEnumerable<BlockState> GetAnimatingBlocks()
    {
        // Lazily evaluated; changing the dictionary during enumeration throws.
        foreach (var state in _states.Values)
        {
            if (state.IsAnimating)
                yield return state;
        }
    }
    
    /// <summary>
    /// Updates all states and their animations.
    /// </summary>
    public void Update(float deltaTime)
    {
        // Models advance even when the state is not animating, so non-looping clips can finish.
        foreach (var state in _states.Values)
        {
            // Update animated model
            state.AnimatedModel?.Update(deltaTime);
            
            // Update animation time
            if (state.IsAnimating)
            {
                float target = state.AnimationTarget ? 1f : 0f;
                // At 3 per second a full 0 to 1 change takes about 0.33 s; at 60 fps each frame
                // moves 0.05.
                float speed = 3f; // Animation speed (full transition in about a third of a second)
                
                // Min and Max clamp to the target so a large deltaTime never overshoots.
                if (state.AnimationTime < target)
                    state.AnimationTime = MathF.Min(state.AnimationTime + deltaTime * speed, target);
                else if (state.AnimationTime > target)
                    state.AnimationTime = MathF.Max(state.AnimationTime - deltaTime * speed, target);
                
                // Check if animation complete
                if (MathF.Abs(state.AnimationTime - target) < 0.001f)
                {
                    // Snaps exactly to the target so later comparisons see a clean 0 or 1.
                    state.AnimationTime = target;
                    state.IsAnimating = false;
                }
            }
        }
    }
    
    /// <summary>
    /// Gets the animated model for a block if it has one.
    /// </summary>
    public AnimatedModel? GetAnimatedModel(Point3 coord)
    {
        return _states.TryGetValue(coord, out var state) ? state.AnimatedModel : null;
    }
}
