/*
 * Turns one chunk's 16×16×16 block array into textured quads, one quad for each cube face whose
 * neighbor leaves it exposed, and optionally installs the result as the chunk's GPU mesh.
 * BuildMeshData visits every local cell and looks up each face neighbor through an IBlockAccessor
 * in ship block coordinates. For each exposed face it calls AddFace, which appends four vertices
 * and six indices to shared lists. RebuildIfDirty is the synchronous path: it captures a
 * neighborhood snapshot, meshes it, disposes the old mesh, and stores either a new ChunkMesh or
 * null.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace StarmadeRemake.Voxels;

/// <summary>
/// Builds visible chunk geometry from a snapshot of chunk data.
/// Only block faces against air, transparent, model or extension neighbors are emitted.
/// Leaves the chunk without a mesh when there is nothing to render.
/// </summary>
public static class ChunkMesher
{
    /// <summary>
    /// Neighbor offsets in face order +Z, −Z, +Y, −Y, +X, −X. The same faceIndex selects the
    /// normal, the corner set and the texture slot, so reordering one of these tables means
    /// reordering all of them.
    /// </summary>
    private static readonly Point3[] FaceOffsets = {
        new Point3(0, 0, 1), new Point3(0, 0, -1), new Point3(0, 1, 0),
        new Point3(0, -1, 0), new Point3(1, 0, 0), new Point3(-1, 0, 0)
    };

    /// <summary>
    /// Holds only plain vertex and index arrays with no graphics resources, so it can be built
    /// without a GraphicsDevice.
    /// </summary>
    public readonly struct ChunkMeshData
    {
        public VoxelVertex[] Vertices { get; }
        public ushort[] Indices { get; }

        /// <summary>
        /// A chunk with no exposed faces yields zero-length arrays, and callers then set the mesh
        /// to null instead of creating an empty ChunkMesh.
        /// </summary>
        public bool HasGeometry => Vertices.Length > 0 && Indices.Length > 0;

        public ChunkMeshData(VoxelVertex[] vertices, ushort[] indices)
        {
            Vertices = vertices;
            Indices = indices;
        }
    }

    private static readonly Vector3[] FaceNormals =
    [
        Vector3.Backward,
        Vector3.Forward,
        Vector3.Up,
        Vector3.Down,
        Vector3.Right,
        Vector3.Left,
    ];

    /// <summary>
    /// Unit-cube corners for each face, offset by the block's local position in AddFace. The corner
    /// order fixes both the triangle winding and which FaceUVs entry each corner receives.
    /// </summary>
    private static readonly Vector3[][] FaceVertices =
    [
        [new Vector3(0, 0, 1), new Vector3(1, 0, 1), new Vector3(1, 1, 1), new Vector3(0, 1, 1)],
        [new Vector3(1, 0, 0), new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0)],
        [new Vector3(0, 1, 1), new Vector3(1, 1, 1), new Vector3(1, 1, 0), new Vector3(0, 1, 0)],
        [new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 1), new Vector3(0, 0, 1)],
        [new Vector3(1, 0, 1), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(1, 1, 1)],
        [new Vector3(0, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 1, 1), new Vector3(0, 1, 0)],
    ];

    /// <summary>
    /// UV per corner index. On the side faces, corners 0 and 1 are the low-y corners and get V = 1,
    /// the bottom of the atlas tile, so tiles appear upright.
    /// </summary>
    private static readonly Vector2[] FaceUVs =
    [
        new Vector2(0, 1),
        new Vector2(1, 1),
        new Vector2(1, 0),
        new Vector2(0, 0),
    ];

    /// <summary>
    /// Loops assume a 16×16×16 array. The accessor must resolve ship block coordinates outside this
    /// chunk, because neighbor lookups use ship coordinates while vertex positions stay
    /// chunk-local.
    /// </summary>
    public static ChunkMeshData BuildMeshData(
        Block[,,] blocks,
        Point3 chunkCoord,
        IBlockAccessor blockAccessor,
        int atlasSize = 256)
    {
        var meshVertices = new List<VoxelVertex>();
        var meshIndices = new List<ushort>();
        // Converts atlas pixels to UV. For example, atlasSize 256 with a tile at X = 32 and width
        // 16 gives u0 = 0.125 and u1 = 0.1875.
        float uvScale = 1f / atlasSize;

        for (int lx = 0; lx < 16; lx++)
        {
            for (int ly = 0; ly < 16; ly++)
            {
                for (int lz = 0; lz < 16; lz++)
                {
                    var block = blocks[lx, ly, lz];
                    if (block.IsAir)
                        continue;

                    var blockType = BlockDatabase.GetBlockType(block.TypeId);
                    // Blocks with a Model, extension blocks, and type ids that BlockDatabase does
                    // not know produce no cube faces here.
                    if (blockType == null || blockType.Model != null || blockType.IsExtensionBlock)
                        continue;

                    var localPos = new Point3(lx, ly, lz);
                    // Ship coordinates let the +X lookup at lx = 15 land in the next chunk, which
                    // is only found if the accessor holds that chunk.
                    var blockPos = Ship.ChunkToBlockCoord(chunkCoord, localPos);

                    for (int faceIndex = 0; faceIndex < 6; faceIndex++)
                    {
                        var neighborPos = blockPos + FaceOffsets[faceIndex];
                        var neighborBlock = blockAccessor.GetBlockAt(neighborPos);
                        bool visible = neighborBlock.IsAir;

                        // A transparent block shows a face only toward air. An opaque block shows
                        // one toward air or toward transparent, model or extension neighbors. It
                        // hides the face against opaque neighbors and against neighbor type ids
                        // BlockDatabase does not know.
                        if (!visible && !blockType.IsTransparent)
                        {
                            var neighborType = BlockDatabase.GetBlockType(neighborBlock.TypeId);
                            visible = neighborType?.IsTransparent ?? false;
                            if (!visible && neighborType?.Model != null)
                                visible = true;

                            // Extension blocks are invisible marker blocks, so faces
                            // against them stay visible.
                            if (!visible && neighborType?.IsExtensionBlock == true)
                                visible = true;
                        }

                        if (visible)
                            AddFace(meshVertices, meshIndices, localPos, block, faceIndex, blockType, uvScale, atlasSize);
                    }
                }
            }
        }

        return new ChunkMeshData(meshVertices.ToArray(), meshIndices.ToArray());
    }

    private static void AddFace(
        List<VoxelVertex> vertices,
        List<ushort> indices,
        Point3 blockPos,
        Block block,
        int faceIndex,
        BlockType blockType,
        float uvScale,
        int atlasSize)
    {
        // The vertex count before this face, so the six indices below address this quad's four new
        // vertices.
        ushort startIndex = (ushort)vertices.Count;

        var normal = FaceNormals[faceIndex];
        var faceVertices = FaceVertices[faceIndex];
        // Uses the per-face rectangle when FaceTextures has more than faceIndex entries, otherwise
        // the first rectangle for every face, otherwise a 16×16 tile at the atlas origin. For
        // example, a type with one rectangle shows it on all six faces.
        Rectangle atlasTile = blockType.FaceTextures.Length > faceIndex
            ? blockType.FaceTextures[faceIndex]
            : blockType.FaceTextures.Length > 0
                ? blockType.FaceTextures[0]
                : new Rectangle(0, 0, 16, 16);

        float u0 = atlasTile.X * uvScale;
        float v0 = atlasTile.Y * uvScale;
        float u1 = (atlasTile.X + atlasTile.Width) * uvScale;
        float v1 = (atlasTile.Y + atlasTile.Height) * uvScale;
        var color = block.GetTint(blockType.Tint);

        for (int vertexIndex = 0; vertexIndex < 4; vertexIndex++)
        {
            // Positions are chunk-local, in the range 0 to 16, so the mesh has to be placed at the
            // chunk's position when drawn.
            var pos = faceVertices[vertexIndex] + blockPos.ToVector3();
            var baseUv = FaceUVs[vertexIndex];
            var uv = new Vector2(
                MathHelper.Lerp(u0, u1, baseUv.X),
                MathHelper.Lerp(v0, v1, baseUv.Y));

            vertices.Add(new VoxelVertex(pos, normal, color, uv));
        }

        // Two triangles, corners (0, 2, 1) and (0, 3, 2), split the quad along its 0–2 diagonal
        // with the same winding.
        indices.Add(startIndex);
        indices.Add((ushort)(startIndex + 2));
        indices.Add((ushort)(startIndex + 1));

        indices.Add(startIndex);
        indices.Add((ushort)(startIndex + 3));
        indices.Add((ushort)(startIndex + 2));
    }

    public static void RebuildIfDirty(ShipChunk chunk, Ship ship, GraphicsDevice device, int atlasSize = 256)
    {
        if (!chunk.IsDirty)
            return;

        var snapshot = ChunkNeighborhoodSnapshot.Capture(ship, chunk.ChunkCoord);
        // Falls back to the live chunk.Blocks when the snapshot holds no copy of the center chunk.
        var chunkBlocks = snapshot.GetChunkBlocks(chunk.ChunkCoord) ?? chunk.Blocks;
        var meshData = BuildMeshData(chunkBlocks, chunk.ChunkCoord, snapshot, atlasSize);

        // The old mesh is disposed even when the rebuild is empty, so the chunk never keeps stale
        // geometry.
        chunk.Mesh?.Dispose();

        if (meshData.HasGeometry)
        {
            var mesh = new ChunkMesh();
            mesh.SetData(device, meshData.Vertices, meshData.Indices);
            chunk.Mesh = mesh;
        }
        else
        {
            chunk.Mesh = null;
        }

        // Cleared only after the new mesh, or null, is in place.
        chunk.IsDirty = false;
    }
}
