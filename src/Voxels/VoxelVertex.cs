/*
 * Defines the per-vertex layout for voxel meshes: position, normal, packed color and texture
 * coordinate. IVertexType exposes this layout to the graphics device.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.Voxels;

/// <summary>
/// Custom vertex format for voxel rendering
/// </summary>
public struct VoxelVertex : IVertexType
{
    public Vector3 Position;
    public Vector3 Normal;
    public Color Color;
    public Vector2 TextureCoordinate;

    public VoxelVertex(Vector3 position, Vector3 normal, Color color, Vector2 textureCoordinate)
    {
        Position = position;
        Normal = normal;
        Color = color;
        TextureCoordinate = textureCoordinate;
    }

    /// <summary>
    /// Offsets follow the field order: two 12-byte Vector3 values, a 4-byte packed Color, then an
    /// 8-byte Vector2, for 36 bytes per vertex. Reordering the fields means changing these offsets.
    /// </summary>
    public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
        new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
        new VertexElement(24, VertexElementFormat.Color, VertexElementUsage.Color, 0),
        new VertexElement(28, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0)
    );

    VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;
}
