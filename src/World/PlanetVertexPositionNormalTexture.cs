/*
 * Defines the vertex layout that planet meshes upload to the GPU: a position, a normal and a
 * texture coordinate packed into 32 bytes per vertex.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System.Runtime.CompilerServices;

namespace StarmadeRemake.World;

    /// <summary>
    /// Vertex type compatible with MonoGame's shader requirements.
    /// Contains position (x,y,z), normal (x,y,z), and texture coordinates (u,v).
    /// </summary>
    public struct PlanetVertexPositionNormalTexture : IVertexType
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TextureCoordinate;

        /// <summary>
        /// Returns the shared static declaration, so an instance and the type report the same
        /// layout.
        /// </summary>
        VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;

        public PlanetVertexPositionNormalTexture(Vector3 position, Vector3 normal, Vector2 textureCoordinate)
        {
            Position = position;
            Normal = normal;
            TextureCoordinate = textureCoordinate;
        }

        /// <summary>
        /// The byte offsets 0, 12 and 24 follow the field order, with each Vector3 taking 12 bytes,
        /// so any change to the fields must change these offsets as well.
        /// </summary>
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0)
        );
    }
