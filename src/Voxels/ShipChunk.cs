using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.Voxels
{
    /// <summary>
    /// 16×16×16 block container for ship blocks.
    /// Optimized for sparse storage with quick empty checks.
    /// </summary>
    public class ShipChunk
    {
        /// <summary>Chunk size in blocks (16×16×16).</summary>
        public const int Size = 16;
        
        /// <summary>Total blocks per chunk (4096).</summary>
        public const int TotalBlocks = Size * Size * Size;
        
        /// <summary>Position in chunk-local coordinates.</summary>
        public Point3 ChunkCoord { get; }
        
        /// <summary>Block storage - 3D array for fast access.</summary>
        public Block[,,] Blocks { get; }
        
        /// <summary>GPU mesh for rendering (null until first build).</summary>
        public ChunkMesh? Mesh { get; set; }
        
        /// <summary>True if block data has changed and mesh needs rebuild.</summary>
        public bool IsDirty { get; set; } = true;
        
        /// <summary>True if chunk has a mesh build queued.</summary>
        public bool IsMeshBuildQueued { get; set; }
        
        /// <summary>Number of non-air blocks (for quick empty detection).</summary>
        public int BlockCount { get; private set; }
        
        /// <summary>Does this chunk have any transparent blocks? (Performance optimization)</summary>
        public bool HasTransparentBlocks { get; private set; }
        
        /// <summary>True if chunk has no blocks (skip rendering).</summary>
        public bool IsEmpty => BlockCount == 0;
        
        /// <summary>
        /// Create a new empty chunk.
        /// </summary>
        public ShipChunk(Point3 chunkCoord)
        {
            ChunkCoord = chunkCoord;
            // New Block entries start as default(Block), which the counters treat as empty,
            // matching BlockCount = 0.
            Blocks = new Block[Size, Size, Size];
            BlockCount = 0;
            HasTransparentBlocks = false;
        }
        
        /// <summary>
        /// Get block at local coordinates (0-15 range).
        /// Returns Air for out-of-bounds coordinates.
        /// </summary>
        public Block GetBlock(int x, int y, int z)
        {
            // Out-of-range reads return air instead of throwing, so neighbor checks at chunk edges
            // need no extra bounds tests.
            if (!IsInBounds(x, y, z))
                return Block.Air;
            return Blocks[x, y, z];
        }
        
        /// <summary>
        /// Get block at local coordinate.
        /// Returns Air for out-of-bounds coordinates.
        /// </summary>
        public Block GetBlock(Point3 localCoord)
        {
            return GetBlock(localCoord.X, localCoord.Y, localCoord.Z);
        }
        
        /// <summary>
        /// Set block at local coordinates (0-15 range).
        /// Updates BlockCount and marks chunk dirty.
        /// </summary>
        public void SetBlock(int x, int y, int z, Block block)
        {
            // Out-of-range writes are silently ignored.
            if (!IsInBounds(x, y, z))
                return;
            
            Block oldBlock = Blocks[x, y, z];
            
            // Update block count
            if (oldBlock.IsAir && !block.IsAir)
                BlockCount++;
            else if (!oldBlock.IsAir && block.IsAir)
                BlockCount--;
            
            Blocks[x, y, z] = block;
            IsDirty = true;
            
            // Update transparent flag (per-chunk optimization)
            var oldType = BlockDatabase.GetBlockType(oldBlock.TypeId);
            var newType = BlockDatabase.GetBlockType(block.TypeId);
            
            // Adding a transparent block can only set the flag, so no scan is needed; only
            // removing one can clear it.
            if (newType?.IsTransparent == true)
            {
                HasTransparentBlocks = true;
            }
            else if (oldType?.IsTransparent == true && !block.IsAir)
            {
                // Transparent block replaced with non-transparent, recalculate
                UpdateTransparentBlocksFlag();
            }
            else if (block.IsAir && oldType?.IsTransparent == true)
            {
                // Transparent block removed, recalculate
                UpdateTransparentBlocksFlag();
            }
        }
        
        /// <summary>
        /// Recalculate HasTransparentBlocks flag by scanning all blocks.
        /// Called when transparent blocks are removed.
        /// </summary>
        private void UpdateTransparentBlocksFlag()
        {
            HasTransparentBlocks = false;
            
            // Scan all blocks to see if any are transparent
            for (int x = 0; x < Size && !HasTransparentBlocks; x++)
            {
                for (int y = 0; y < Size && !HasTransparentBlocks; y++)
                {
                    for (int z = 0; z < Size && !HasTransparentBlocks; z++)
                    {
                        var block = Blocks[x, y, z];
                        // Type id 0 counts as air here; this must agree with Block.IsAir, or the
                        // flag and BlockCount will disagree.
                        if (block.TypeId != 0) // Skip air
                        {
                            var blockType = BlockDatabase.GetBlockType(block.TypeId);
                            if (blockType?.IsTransparent == true)
                            {
                                HasTransparentBlocks = true;
                                return;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Set block at local coordinate.
        /// </summary>
        public void SetBlock(Point3 localCoord, Block block)
        {
            SetBlock(localCoord.X, localCoord.Y, localCoord.Z, block);
        }
        
        /// <summary>
        /// Check if local coordinates are within chunk bounds.
        /// </summary>
        public static bool IsInBounds(int x, int y, int z)
        {
            return x >= 0 && x < Size && 
                   y >= 0 && y < Size && 
                   z >= 0 && z < Size;
        }
        
        /// <summary>
        /// Check if local coordinate is within chunk bounds.
        /// </summary>
        public static bool IsInBounds(Point3 localCoord)
        {
            return IsInBounds(localCoord.X, localCoord.Y, localCoord.Z);
        }
        
        /// <summary>
        /// Fill entire chunk with a specific block type.
        /// </summary>
        public void Fill(ushort blockTypeId)
        {
            Block block = Block.Create(blockTypeId);
            
            for (int x = 0; x < Size; x++)
            {
                for (int y = 0; y < Size; y++)
                {
                    for (int z = 0; z < Size; z++)
                    {
                        Blocks[x, y, z] = block;
                    }
                }
            }
            
            // Every cell holds the same block, so the count is all 4096 blocks or none, with no
            // per-cell counting.
            BlockCount = block.IsAir ? 0 : TotalBlocks;
            IsDirty = true;
            
            // Update transparent flag
            var blockType = BlockDatabase.GetBlockType(blockTypeId);
            HasTransparentBlocks = blockType?.IsTransparent ?? false;
        }
        
        /// <summary>
        /// Clear all blocks to air.
        /// </summary>
        public void Clear()
        {
            // Works only while type id 0 is air; Fill relies on block.IsAir to get a count of 0.
            Fill(0);
        }
        
        /// <summary>
        /// Dispose GPU resources.
        /// </summary>
        public void DisposeMesh()
        {
            // Null-conditional, so calling this more than once, or before any mesh was built, is
            // harmless.
            Mesh?.Dispose();
            Mesh = null;
        }
    }
}
