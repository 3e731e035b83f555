using StarmadeRemake.Voxels;
using StarmadeRemake.Animation;
using Microsoft.Xna.Framework.Content;

namespace StarmadeRemake.Interaction;

/// <summary>
/// Interaction handler for doors and hatches.
/// Toggles open/closed state when activated.
/// </summary>
public class DoorInteraction : IBlockInteraction
{
    /// <summary>
    /// Shared by all doors; until it is set, doors toggle state but get no model.
    /// </summary>
    private static ContentManager? _contentManager;
    
    /// <summary>
    /// Sets the content manager for loading animation models.
    /// </summary>
    public static void SetContentManager(ContentManager content)
    {
        _contentManager = content;
    }
    
    private const string ANIM_OPEN = "Open";
    /// <summary>
    /// Must match the clip names inside the door animation asset.
    /// </summary>
    private const string ANIM_CLOSE = "Closing";
    
    public string InteractionPrompt => "Press E to Open";
    
    /// <summary>
    /// Three meters, converted to world units.
    /// </summary>
    public float MaxDistance => World.WorldConstants.MetersToWorld(3f);
    
    public bool CanInteract(Ship ship, Point3 blockCoord, Block block)
    {
        // Can always interact with a door (for now, no locking)
        return true;
    }
    
    public void OnInteract(Ship ship, Point3 blockCoord, Block block)
    {
        // Creates state on first use, so a new door starts closed and the first press opens it.
        var state = ship.BlockStates.GetOrCreate(blockCoord);
        
        // Lazily create animated model on first interaction
        EnsureAnimatedModel(state, block);
        
        // Toggle open state
        bool opening = state.ToggleFlag(BlockState.FLAG_OPEN);
        
        // Start animation
        state.AnimationTarget = opening;
        // Animation time is driven by BlockStateManager.Update toward the target.
        state.IsAnimating = true;
        
        // Play the animation if model exists
        if (state.AnimatedModel != null)
        {
            string animName = opening ? ANIM_OPEN : ANIM_CLOSE;
            // Reset each time in case the shared model's speed was changed elsewhere.
            state.AnimatedModel.PlaybackSpeed = 1f; // Normal open and close
            state.AnimatedModel.Play(animName, loop: false);
        }
    }
    
    /// <summary>
    /// Ensures the block state has an animated model with animations loaded.
    /// </summary>
    private void EnsureAnimatedModel(BlockState state, Block block)
    {
        // Built once per block; later interactions reuse the model.
        if (state.AnimatedModel != null)
            return;
        
        // Without a content manager the door still toggles, only without an animated model.
        if (_contentManager == null)
            return;
        
        // Get the block's model
        var blockType = BlockDatabase.GetBlockType(block.TypeId);
        // Blocks with no model get no animation, but their open flag still changes.
        if (blockType?.Model == null)
            return;
        
        // Create animated model and load animations
        state.AnimatedModel = new AnimatedModel(blockType.Model);
        // The model is kept even if loading fails, so loading is not attempted again.
        bool loaded = state.AnimatedModel.LoadAnimations(_contentManager, "Models/Door");
        
        if (loaded)
        {
            _ = state.AnimatedModel.AnimationData;
        }
    }
    
    public string GetPromptForState(Ship ship, Point3 blockCoord, Block block)
    {
        var state = ship.BlockStates.Get(blockCoord);
        // A door with no stored state is treated as closed.
        bool isOpen = state?.HasFlag(BlockState.FLAG_OPEN) ?? false;
        return isOpen ? "Press E to Close" : "Press E to Open";
    }
}
