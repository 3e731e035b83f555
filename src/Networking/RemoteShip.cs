using System.Collections.Generic;
using Microsoft.Xna.Framework;
using StarmadeRemake.Core;
using StarmadeRemake.Voxels;

namespace StarmadeRemake.Networking;

/// <summary>
/// Represents a remote player's ship with state interpolation.
/// </summary>
public class RemoteShip
{
    /// <summary>
    /// Gets the player ID this ship belongs to.
    /// </summary>
    public int PlayerId { get; }
    
    /// <summary>
    /// Gets the ship voxel data.
    /// </summary>
    public Ship Ship { get; }
    
    /// <summary>
    /// Gets the current display position (interpolated).
    /// </summary>
    public Vector3 DisplayPosition { get; private set; }
    
    /// <summary>
    /// Gets the current display rotation (interpolated).
    /// </summary>
    public Quaternion DisplayRotation { get; private set; }
    
    /// <summary>
    /// Gets the target position from server.
    /// </summary>
    public Vector3 TargetPosition { get; private set; }
    
    /// <summary>
    /// Gets the previous target position (for interpolation).
    /// </summary>
    public Vector3 PreviousPosition { get; private set; }
    
    /// <summary>
    /// Gets the target rotation from server.
    /// </summary>
    public Quaternion TargetRotation { get; private set; }
    
    /// <summary>
    /// Gets the previous target rotation (for interpolation).
    /// </summary>
    public Quaternion PreviousRotation { get; private set; }
    
    /// <summary>
    /// Gets the current velocity.
    /// </summary>
    public Vector3 Velocity { get; private set; }
    
    /// <summary>
    /// Gets the thruster state.
    /// </summary>
    public byte ThrusterState { get; private set; }
    
    /// <summary>
    /// Gets whether the ship needs mesh rebuild.
    /// </summary>
    public bool NeedsMeshRebuild => _needsMeshRebuild;
    
    // Interpolation timing
    private float _timeSinceUpdate;
    /// <summary>
    /// Not read anywhere in this class; timing comes only from InterpolationTime.
    /// </summary>
    private const float UpdateInterval = 1f / 30f; // 30Hz
    /// <summary>
    /// Each new target is reached 0.1 s after its packet arrives, then velocity extrapolation takes
    /// over.
    /// </summary>
    private const float InterpolationTime = 0.1f;  // 100ms behind
    
    private bool _needsMeshRebuild = true;
    
    /// <summary>
    /// Starts with an empty ship at the origin and identity rotation, so the first update lerps in
    /// from zero.
    /// </summary>
    public RemoteShip(int playerId)
    {
        PlayerId = playerId;
        Ship = new Ship();
        
        DisplayPosition = Vector3.Zero;
        DisplayRotation = Quaternion.Identity;
        TargetPosition = Vector3.Zero;
        TargetRotation = Quaternion.Identity;
        PreviousPosition = Vector3.Zero;
        PreviousRotation = Quaternion.Identity;
    }
    
    /// <summary>
    /// Called when network state is received.
    /// </summary>
    public void OnNetworkStateReceived(Vector3 position, Quaternion rotation, Vector3 velocity, byte thrusterState)
    {
        // Store previous for interpolation
        PreviousPosition = TargetPosition;
        // The previous target, not the current display pose, becomes the start point, so a late
        // packet can make the display jump back.
        PreviousRotation = TargetRotation;
        
        // Set new target
        TargetPosition = position;
        TargetRotation = rotation;
        Velocity = velocity;
        ThrusterState = thrusterState;
        
        // Resetting restarts the blend at t = 0 from PreviousPosition to the new target.
        _timeSinceUpdate = 0;
    }
    
    /// <summary>
    /// Updates interpolation.
    /// </summary>
    public void Update(float deltaTime)
    {
        _timeSinceUpdate += deltaTime;
        
        // Interpolate position
        float t = MathHelper.Clamp(_timeSinceUpdate / InterpolationTime, 0f, 1f);
        DisplayPosition = Vector3.Lerp(PreviousPosition, TargetPosition, t);
        
        // If no new data for a while, extrapolate using velocity
        if (t >= 1f)
        {
            // Only the time past the blend window is extrapolated; at 0.25 s, velocity is applied
            // for 0.15 s.
            float extrapolateTime = _timeSinceUpdate - InterpolationTime;
            DisplayPosition += Velocity * extrapolateTime;
        }
        
        // Interpolate rotation
        DisplayRotation = Quaternion.Slerp(PreviousRotation, TargetRotation, t);
        
        // Update ship transform; the network carries system positions, turned local here so the
        // ship follows this player's recentres.
        Ship.WorldPosition = WorldOrigin.WorldToLocal(new DVector3(DisplayPosition));
        // Writes the smoothed pose into the voxel ship so rendering uses it directly.
        Ship.Rotation = DisplayRotation;
    }
    
    /// <summary>
    /// Applies a block change.
    /// </summary>
    public void ApplyBlockChange(Point3 blockPosition, ushort blockTypeId)
    {
        // Type id 0 means removal and is mapped to air rather than a created block.
        if (blockTypeId == 0)
        {
            Ship.SetBlockAt(blockPosition, Block.Air);
        }
        else
        {
            Ship.SetBlockAt(blockPosition, Block.Create(blockTypeId));
        }
        // Any single edit marks the whole ship for rebuild; individual chunks are left to
        // SetBlockAt.
        _needsMeshRebuild = true;
    }
    
    /// <summary>
    /// Applies a full ship sync.
    /// </summary>
    public void ApplyFullSync(Dictionary<Point3, Block[,,]> chunks)
    {
        // Clear existing ship
        Ship.Chunks.Clear();
        
        // Apply each chunk
        foreach (var (chunkPos, blocks) in chunks)
        {
            // Each array must be at least 16x16x16, or indexing throws part way through the sync.
            var chunk = Ship.GetChunkOrCreate(chunkPos);
            for (int x = 0; x < 16; x++)
            for (int y = 0; y < 16; y++)
            for (int z = 0; z < 16; z++)
            {
                chunk.SetBlock(x, y, z, blocks[x, y, z]);
            }
        }
        
        // Chunks absent from the dictionary stay cleared, so the sync replaces the ship rather
        // than merging.
        _needsMeshRebuild = true;
    }
    
    /// <summary>
    /// Initializes with a default ship.
    /// </summary>
    public void InitializeDefaultShip()
    {
        // Create a default ship
        Ship.SetBlockAt(0, 0, 0, Block.Create(1));
        _needsMeshRebuild = true;
    }
    
    /// <summary>
    /// Marks meshes as built.
    /// </summary>
    public void MarkMeshesBuilt()
    {
        // Call only after the renderer has rebuilt meshes, or pending edits are never drawn.
        _needsMeshRebuild = false;
    }
    
    /// <summary>
    /// Marks for mesh rebuild.
    /// </summary>
    public void MarkForMeshRebuild()
    {
        _needsMeshRebuild = true;
        // Also mark all chunks dirty so meshes get rebuilt
        foreach (var chunk in Ship.Chunks.Values)
        {
            // Forces every chunk to remesh, not just those touched by edits.
            chunk.IsDirty = true;
        }
    }
    
    /// <summary>
    /// Releases the ship's meshes; the RemoteShip must not be drawn afterwards.
    /// </summary>
    public void Dispose()
    {
        Ship.DisposeMeshes();
    }
}
