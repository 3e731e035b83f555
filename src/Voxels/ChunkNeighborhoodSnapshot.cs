/*
 * Copies the center chunk and its six face neighbors out of a Ship into a dictionary and answers
 * block lookups from those copies. A chunk for which CopyChunkBlocks returns null is left out.
 * Lookups into a missing chunk, or into any chunk beyond the seven, read as air. BuildMeshData
 * only looks one block across a face, so the six face neighbors cover all of its lookups.
 */
using System.Collections.Generic;

namespace StarmadeRemake.Voxels;

/// <summary>
/// Immutable snapshot of a chunk and its six neighbors, used off the render thread
/// so the mesher never touches live ship data while the main thread is editing blocks.
/// </summary>
public class ChunkNeighborhoodSnapshot : IBlockAccessor
{
    private readonly Dictionary<Point3, Block[,,]> _chunkBlocks;

    public Point3 CenterChunk { get; }

    private ChunkNeighborhoodSnapshot(Point3 centerChunk, Dictionary<Point3, Block[,,]> chunkBlocks)
    {
        CenterChunk = centerChunk;
        _chunkBlocks = chunkBlocks;
    }

    public static ChunkNeighborhoodSnapshot Capture(Ship ship, Point3 chunkCoord)
    {
        var neighborOffsets = new[]
        {
            new Point3(0, 0, 0),
            new Point3(1, 0, 0), new Point3(-1, 0, 0),
            new Point3(0, 1, 0), new Point3(0, -1, 0),
            new Point3(0, 0, 1), new Point3(0, 0, -1),
        };

        var dict = new Dictionary<Point3, Block[,,]>();
        foreach (var offset in neighborOffsets)
        {
            var coord = chunkCoord + offset;
            var blocks = ship.CopyChunkBlocks(coord);
            if (blocks != null)
                dict[coord] = blocks;
        }

        return new ChunkNeighborhoodSnapshot(chunkCoord, dict);
    }

    public Block[,,]? GetChunkBlocks(Point3 chunkCoord)
    {
        return _chunkBlocks.TryGetValue(chunkCoord, out var blocks) ? blocks : null;
    }

    public Block GetBlockAt(Point3 blockCoord)
    {
        var (chunkCoord, localPos) = Ship.BlockToChunkCoord(blockCoord);
        // A missing chunk or out-of-range local position returns Block.Air, so faces bordering an
        // absent neighbor chunk are treated as exposed.
        if (_chunkBlocks.TryGetValue(chunkCoord, out var blocks) && ShipChunk.IsInBounds(localPos))
            return blocks[localPos.X, localPos.Y, localPos.Z];

        return Block.Air;
    }
}
