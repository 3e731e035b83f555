using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.Voxels
{
    /// <summary>
    /// The GPU buffers of one ShipChunk, filled from the mesher's vertices and 16-bit indices.
    /// </summary>
    public class ChunkMesh : IDisposable
    {
        public VertexBuffer? VertexBuffer { get; private set; }
        public IndexBuffer? IndexBuffer { get; private set; }
        public int PrimitiveCount { get; private set; }
        public bool HasGeometry => PrimitiveCount > 0 && VertexBuffer != null && IndexBuffer != null;

        /// <summary>
        /// Uploads the mesh, replacing any buffers this mesh held before.
        /// </summary>
        public void SetData(GraphicsDevice device, VoxelVertex[] vertices, ushort[] indices)
        {
            Dispose();
            if (vertices.Length == 0 || indices.Length == 0)
                return;

            VertexBuffer = new VertexBuffer(device, VoxelVertex.VertexDeclaration, vertices.Length, BufferUsage.WriteOnly);
            VertexBuffer.SetData(vertices);
            IndexBuffer = new IndexBuffer(device, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
            IndexBuffer.SetData(indices);
            PrimitiveCount = indices.Length / 3;
        }

        public void Dispose()
        {
            VertexBuffer?.Dispose();
            IndexBuffer?.Dispose();
            VertexBuffer = null;
            IndexBuffer = null;
            PrimitiveCount = 0;
        }
    }
}
