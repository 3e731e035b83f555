using StarmadeRemake.Voxels;

namespace StarmadeRemake.Interaction;

/// <summary>
/// Interface for block interaction handlers.
/// Each interactive block type (doors, lights, etc.) implements this.
/// </summary>
public interface IBlockInteraction
{
    /// <summary>
    /// Display prompt shown when player looks at interactive block.
    /// E.g., "Press E to Open" or "Press E to Turn On"
    /// </summary>
    string InteractionPrompt { get; }
    
    /// <summary>
    /// Maximum distance (in world units) at which this block can be interacted with.
    /// Default is 3 meters converted to world units.
    /// </summary>
    float MaxDistance { get; }
    
    /// <summary>
    /// Check if this block can currently be interacted with.
    /// E.g., a locked door cannot be opened.
    /// </summary>
    /// <param name="ship">The ship containing the block.</param>
    /// <param name="blockCoord">Position of the block within the ship.</param>
    /// <param name="block">The block instance.</param>
    /// <returns>True if interaction is allowed.</returns>
    bool CanInteract(Ship ship, Point3 blockCoord, Block block);
    
    /// <summary>
    /// Called when player performs interaction.
    /// </summary>
    /// <param name="ship">The ship containing the block.</param>
    /// <param name="blockCoord">Position of the block within the ship.</param>
    /// <param name="block">The block instance.</param>
    void OnInteract(Ship ship, Point3 blockCoord, Block block);
    
    /// <summary>
    /// Gets the interaction prompt, optionally modified by current state.
    /// Default implementation returns InteractionPrompt.
    /// </summary>
    string GetPromptForState(Ship ship, Point3 blockCoord, Block block)
    {
        // Implementations that do not override this show a fixed prompt for every state.
        return InteractionPrompt;
    }
}

/// <summary>
/// Result of a block interaction raycast.
/// </summary>
public struct BlockInteractionTarget
{
    public bool HasTarget;
    public Ship Ship;
    public Point3 BlockCoord;
    public Block Block;
    public IBlockInteraction? Interaction;
    public float Distance;
    public Microsoft.Xna.Framework.Vector3 HitPoint;
    
    /// <summary>
    /// Other fields keep default values; check HasTarget before reading them.
    /// </summary>
    public static BlockInteractionTarget None => new() { HasTarget = false };
}
