/*
 * Defines a vertex layout with position, packed color and normal for lit geometry; the static
 * declaration tells the graphics device how each vertex's bytes are laid out.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.Rendering;

/// <summary>
/// Custom vertex type with position, color, and normal.
/// Used for lit geometry rendering.
/// </summary>
public struct VertexPositionColorNormal : IVertexType
{
    public Vector3 Position;
    public Color Color;
    public Vector3 Normal;

    /// <summary>
    /// The offsets must follow the field order: Position fills bytes 0–11, the 4-byte packed Color
    /// fills 12–15, and Normal starts at 16, for a 28-byte stride.
    /// </summary>
    public static readonly VertexDeclaration VertexDeclaration = new(
        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
        new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0),
        new VertexElement(16, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0)
    );

    VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;

    public VertexPositionColorNormal(Vector3 position, Color color, Vector3 normal)
    {
        Position = position;
        Color = color;
        Normal = normal;
    }
}
