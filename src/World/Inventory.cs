using System;
using System.Collections.Generic;
using System.Linq;

namespace StarmadeRemake.World;

/// <summary>
/// Player inventory that stores mined resources.
/// </summary>
public class Inventory
{
    /// <summary>
    /// Every enum value gets a key in the constructor, so the dictionary holds all types and
    /// GetAllResources enumerates them.
    /// </summary>
    private readonly Dictionary<ResourceType, int> _resources = new();
    
    /// <summary>
    /// Maximum capacity (0 = unlimited).
    /// </summary>
    public int MaxCapacity { get; set; } = 0;
    
    /// <summary>
    /// Event raised when inventory contents change.
    /// </summary>
    public event Action? OnInventoryChanged;
    
    public Inventory()
    {
        // Initialize all resource types with 0
        foreach (ResourceType type in Enum.GetValues<ResourceType>())
        {
            _resources[type] = 0;
        }
    }
    
    /// <summary>
    /// Get amount of a specific resource.
    /// </summary>
    public int GetAmount(ResourceType type)
    {
        return _resources.TryGetValue(type, out int amount) ? amount : 0;
    }
    
    /// <summary>
    /// Get total amount of all resources.
    /// </summary>
    public int GetTotalAmount() => _resources.Values.Sum();
    
    /// <summary>
    /// Get remaining capacity (returns int.MaxValue if unlimited).
    /// </summary>
    public int GetRemainingCapacity()
    {
        // Zero or negative capacity means unlimited.
        if (MaxCapacity <= 0) return int.MaxValue;
        // Clamped at 0 so a capacity lowered below the current total does not report a negative
        // remainder.
        return Math.Max(0, MaxCapacity - GetTotalAmount());
    }
    
    /// <summary>
    /// Check if we can add more resources.
    /// </summary>
    public bool CanAdd(int amount)
    {
        if (MaxCapacity <= 0) return true;
        // Unlike AddResource, a negative amount is not rejected here and can return true.
        return GetTotalAmount() + amount <= MaxCapacity;
    }
    
    /// <summary>
    /// Add resources. Returns actual amount added (may be less if at capacity).
    /// </summary>
    public int AddResource(ResourceType type, int amount)
    {
        // Zero or negative amounts are refused, so RemoveResource is the only way to reduce a
        // count.
        if (amount <= 0) return 0;
        
        int toAdd = amount;
        
        if (MaxCapacity > 0)
        {
            int remainingCapacity = GetRemainingCapacity();
            // Partial adds are allowed: with 10 slots left, adding 25 stores 10 and returns 10.
            toAdd = Math.Min(toAdd, remainingCapacity);
        }
        
        if (toAdd > 0)
        {
            _resources[type] = GetAmount(type) + toAdd;
            // Raised only when something actually changed.
            OnInventoryChanged?.Invoke();
        }
        
        return toAdd;
    }
    
    /// <summary>
    /// Remove resources. Returns actual amount removed.
    /// </summary>
    public int RemoveResource(ResourceType type, int amount)
    {
        if (amount <= 0) return 0;
        
        int current = GetAmount(type);
        // Never removes more than is held, so counts stay at zero or above through this method.
        int toRemove = Math.Min(amount, current);
        
        if (toRemove > 0)
        {
            _resources[type] = current - toRemove;
            OnInventoryChanged?.Invoke();
        }
        
        return toRemove;
    }
    
    /// <summary>
    /// Check if has enough of a resource.
    /// </summary>
    public bool HasResource(ResourceType type, int amount)
    {
        return GetAmount(type) >= amount;
    }
    
    /// <summary>
    /// Clear all resources.
    /// </summary>
    public void Clear()
    {
        // Keys are copied first because assigning while enumerating the live dictionary would
        // throw.
        foreach (var type in _resources.Keys.ToList())
        {
            _resources[type] = 0;
        }
        // Raised even when the inventory was already empty.
        OnInventoryChanged?.Invoke();
    }
    
    /// <summary>
    /// Get all resources as enumerable.
    /// </summary>
    public IEnumerable<(ResourceType type, int amount)> GetAllResources()
    {
        foreach (var kvp in _resources)
        {
            if (kvp.Value > 0)
            {
                yield return (kvp.Key, kvp.Value);
            }
        }
    }
    
    /// <summary>
    /// Get total value of inventory.
    /// </summary>
    public int GetTotalValue()
    {
        int total = 0;
        foreach (var kvp in _resources)
        {
            // Not checked for overflow; large counts times value can wrap.
            total += kvp.Value * ResourceProperties.GetValue(kvp.Key);
        }
        return total;
    }

    /// <summary>
    /// Serialize inventory to dictionary for JSON.
    /// </summary>
    public Dictionary<ResourceType, int> ToDict()
    {
        // Copy so callers cannot mutate the internal store.
        return new Dictionary<ResourceType, int>(_resources);
    }

    /// <summary>
    /// Load inventory from dictionary.
    /// </summary>
    public void FromDict(Dictionary<ResourceType, int> data)
    {
        foreach (var kvp in data)
        {
            // Merges rather than replaces: types absent from data keep their current amounts, and
            // values, including negative ones or totals above MaxCapacity, are taken unchecked.
            _resources[kvp.Key] = kvp.Value;
        }
        // Raised once after the whole load, not per entry.
        OnInventoryChanged?.Invoke();
    }
}
