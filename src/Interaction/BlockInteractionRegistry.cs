using System.Collections.Generic;
using StarmadeRemake.Voxels;

namespace StarmadeRemake.Interaction;

/// <summary>
/// Registry for block interaction handlers.
/// Maps block type IDs to their interaction implementations.
/// </summary>
public static class BlockInteractionRegistry
{
    private static readonly Dictionary<ushort, IBlockInteraction> _handlers = new();
    private static bool _initialized = false;
    
    /// <summary>
    /// Registers a handler for a block type.
    /// </summary>
    public static void Register(ushort blockTypeId, IBlockInteraction handler)
    {
        // Registering a type id again replaces its earlier handler.
        _handlers[blockTypeId] = handler;
    }
    
    /// <summary>
    /// Registers a new handler instance of the given type for a block type.
    /// </summary>
    public static void Register<T>(ushort blockTypeId) where T : IBlockInteraction, new()
    {
        // Creates one shared instance per registration; all blocks of this type use it.
        _handlers[blockTypeId] = new T();
    }
    
    /// <summary>
    /// Gets the interaction handler for a block type ID.
    /// Returns null if no handler is registered.
    /// </summary>
    public static IBlockInteraction? GetHandler(ushort blockTypeId)
    {
        // Unregistered types return null rather than throwing.
        return _handlers.TryGetValue(blockTypeId, out var handler) ? handler : null;
    }
    
    /// <summary>
    /// Checks if a block type has an interaction handler.
    /// </summary>
    public static bool HasInteraction(ushort blockTypeId)
    {
        return _handlers.ContainsKey(blockTypeId);
    }
    
    /// <summary>
    /// Gets the interaction handler for a block.
    /// </summary>
    public static IBlockInteraction? GetHandler(Block block)
    {
        return GetHandler(block.TypeId);
    }
    
    /// <summary>
    /// Initializes the default handlers.
    /// Should be called once at game startup after BlockDatabase is initialized.
    /// </summary>
    public static void Initialize()
    {
        // Guard makes repeated calls do nothing until Clear resets it.
        if (_initialized) return;
        _initialized = true;
        
        // Register default handlers using block type IDs
        // 16 = Door
        Register(16, new DoorInteraction());
        
        // 11 = Light
        Register(11, new LightInteraction());
    }
    
    /// <summary>
    /// Clears all registered handlers.
    /// </summary>
    public static void Clear()
    {
        // Clearing the flag lets Initialize register the defaults again.
        _handlers.Clear();
        _initialized = false;
    }
}
