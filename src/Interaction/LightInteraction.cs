using StarmadeRemake.Voxels;

namespace StarmadeRemake.Interaction;

/// <summary>
/// Interaction handler for lights and spotlights.
/// Toggles light on/off when activated.
/// </summary>
public class LightInteraction : IBlockInteraction
{
    public string InteractionPrompt => "Press E to Toggle Light";
    
    public float MaxDistance => World.WorldConstants.MetersToWorld(3f);
    
    public bool CanInteract(Ship ship, Point3 blockCoord, Block block)
    {
        // Lights can always be toggled
        return true;
    }
    
    public void OnInteract(Ship ship, Point3 blockCoord, Block block)
    {
        // A new state has FLAG_POWERED clear, so the first press sets it.
        var state = ship.BlockStates.GetOrCreate(blockCoord);
        
        // Toggle powered state
        state.ToggleFlag(BlockState.FLAG_POWERED);
    }
    
    public string GetPromptForState(Ship ship, Point3 blockCoord, Block block)
    {
        var state = ship.BlockStates.Get(blockCoord);
        // A missing state is reported as off, matching a newly created state that starts with the powered
        // bit clear.
        bool isOn = state?.HasFlag(BlockState.FLAG_POWERED) ?? false; // Default to off
        return isOn ? "Press E to Turn Off" : "Press E to Turn On";
    }
}
