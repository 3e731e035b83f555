using System;
using System.Collections.Generic;
using StarmadeRemake.Voxels;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.World;

/// <summary>
/// Layout is 12 bytes of position, 4 of packed colour and 12 of normal; the offsets in
/// VertexDeclaration must match this field order.
/// </summary>
public struct VertexPositionColorNormal : IVertexType
{
    public Vector3 Position;
    public Color Color;
    public Vector3 Normal;

    VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;

    public VertexPositionColorNormal(Vector3 position, Color color, Vector3 normal)
    {
        Position = position;
        Color = color;
        Normal = normal;
    }

    public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
        new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0),
        new VertexElement(16, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0)
    );
}

public class PlanetChunk : IDisposable
{
    public Point3 Coord { get; }
    public Block[,,] Blocks { get; } // 16x16x16

    public bool IsDirty { get; set; } = true;
    public bool IsEmpty { get; private set; } = true;

    private VertexBuffer? _vertexBuffer;
    private IndexBuffer? _indexBuffer;
    private int _primitiveCount;
    
    private bool _disposed;

    private readonly VoxelPlanet _planet;

    public PlanetChunk(Point3 coord, VoxelPlanet planet)
    {
        Coord = coord;
        _planet = planet;
        Blocks = new Block[16, 16, 16];
    }

    public void SetBlock(int x, int y, int z, Block block)
    {
        // Writes outside 0..15 on any axis are silently dropped.
        if (x < 0 || x >= 16 || y < 0 || y >= 16 || z < 0 || z >= 16) return;
        Blocks[x, y, z] = block;
        IsDirty = true;
        // IsEmpty is only cleared here; writing air never sets it back, which waits for the next
        // BuildMesh.
        if (!block.IsAir) IsEmpty = false;
    }
    
    public void BuildMesh(GraphicsDevice device)
    {
        // Clean chunks keep their existing GPU buffers, so callers must set IsDirty after editing
        // Blocks directly.
        if (!IsDirty) return;

        List<VertexPositionColorNormal> vertices = new List<VertexPositionColorNormal>();
        List<ushort> indices = new List<ushort>();

        int size = 16;
        
        for (int x = 0; x < size; x++)
        {
            for (int y = 0; y < size; y++)
            {
                for (int z = 0; z < size; z++)
                {
                    Block block = Blocks[x, y, z];
                    if (block.IsAir) continue;

                    // World position of block based on chunk coordinate
                    Vector3 worldPos = new Vector3(
                        Coord.X * size + x,
                        Coord.Y * size + y,
                        Coord.Z * size + z
                    );

                    Color blockColor = GetBlockColor(block, worldPos);

                    // Check neighbors to determine if faces are visible
                    for (int face = 0; face < 6; face++)
                    {
                        int nx = x + FaceOffsets[face, 0];
                        int ny = y + FaceOffsets[face, 1];
                        int nz = z + FaceOffsets[face, 2];

                        bool isFaceVisible = false;

                        // Faces are only culled against neighbours in this chunk; faces on the
                        // chunk border are always emitted, even when a solid block lies in the
                        // next chunk.
                        if (nx >= 0 && nx < size && ny >= 0 && ny < size && nz >= 0 && nz < size)
                        {
                            // Inside the chunk
                            isFaceVisible = Blocks[nx, ny, nz].IsAir;
                        }
                        else
                        {
                            // On the boundary: always show the face
                            isFaceVisible = true;
                        }

                        if (isFaceVisible)
                        {
                            // Vertices use local block coordinates, not worldPos, so the draw call
                            // must apply the chunk offset; worldPos is used only for colour.
                            AddFace(vertices, indices, new Vector3(x, y, z), face, blockColor);
                        }
                    }
                }
            }
        }

        // Upload to GPU
        _vertexBuffer?.Dispose();
        // The previous buffers are freed before replacement; a rebuild that finds nothing leaves
        // the fields null so Draw skips the chunk.
        _indexBuffer?.Dispose();

        if (vertices.Count > 0)
        {
            _vertexBuffer = new VertexBuffer(device, VertexPositionColorNormal.VertexDeclaration, vertices.Count, BufferUsage.WriteOnly);
            _vertexBuffer.SetData(vertices.ToArray());

            // 16-bit indices cap a chunk at 65,536 vertices. The worst case, a 3D checkerboard of
            // 2,048 blocks with all 6 faces, needs 49,152 vertices and fits.
            _indexBuffer = new IndexBuffer(device, IndexElementSize.SixteenBits, indices.Count, BufferUsage.WriteOnly);
            _indexBuffer.SetData(indices.ToArray());

            // Each face adds 6 indices, so primitives equal two triangles per face.
            _primitiveCount = indices.Count / 3;
            IsEmpty = false;
        }
        else
        {
            _vertexBuffer = null;
            _indexBuffer = null;
            _primitiveCount = 0;
            IsEmpty = true;
        }

        IsDirty = false;
    }

    // 6 cube faces with precalculated normals and relative coordinates (CCW order for backface culling)
    // XNA default backface culling is Counter-Clockwise.
    // Neighbor offsets per face
    private static readonly int[,] FaceOffsets = new int[,]
    {
        { 0, 0, 1 }, // Front  (+Z)
        { 0, 0, -1 }, // Back   (-Z)
        { 0, 1, 0 }, // Top    (+Y)
        { 0, -1, 0 }, // Bottom (-Y)
        { 1, 0, 0 }, // Right  (+X)
        { -1, 0, 0 }  // Left   (-X)
    };

    /// <summary>
    /// In XNA, Backward is +Z and Forward is -Z, which is why the front face uses Backward.
    /// </summary>
    private static readonly Vector3[] FaceNormals = new Vector3[]
    {
        Vector3.Backward, // Front face normal (+Z)
        Vector3.Forward,  // Back face normal (-Z)
        Vector3.Up,       // Top face normal
        Vector3.Down,     // Bottom face normal
        Vector3.Right,    // Right face normal
        Vector3.Left      // Left face normal
    };

    private static readonly Vector3[][] FaceVertices = new Vector3[][]
    {
        // Front (+Z) - Viewed from outside (CCW: [0,0,1], [1,0,1], [1,1,1], [0,1,1])
        new Vector3[] 
        { 
            new Vector3(0, 0, 1), new Vector3(1, 0, 1), new Vector3(1, 1, 1), new Vector3(0, 1, 1) 
        },
        // Back (-Z) - Viewed from outside (CCW: [1,0,0], [0,0,0], [0,1,0], [1,1,0])
        new Vector3[] 
        { 
            new Vector3(1, 0, 0), new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0) 
        },
        // Top (+Y) - Viewed from outside/top
        new Vector3[] 
        { 
            new Vector3(0, 1, 1), new Vector3(1, 1, 1), new Vector3(1, 1, 0), new Vector3(0, 1, 0) 
        },
        // Bottom (-Y) - Viewed from outside/bottom
        new Vector3[] 
        { 
            new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 1), new Vector3(0, 0, 1) 
        },
        // Right (+X) - Viewed from outside
        new Vector3[] 
        { 
            new Vector3(1, 0, 1), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(1, 1, 1) 
        },
        // Left (-X) - Viewed from outside
        new Vector3[] 
        { 
            new Vector3(0, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 1, 1), new Vector3(0, 1, 0) 
        }
    };
    
    private Color GetBlockColor(Block block, Vector3 worldPos)
    {
        float r = worldPos.Length();
        // Elevation is measured from the planet's radius, so it is negative below that surface and
        // drives the water and seabed bands.
        float elevation = r - _planet.RadiusInBlocks;
        
        // 3D continuous normal
        Vector3 normal = r > 0.001f ? (worldPos / r) : Vector3.Up;
        // absY is near 1 at the poles and near 0 at the equator.
        float absY = MathF.Abs(normal.Y); // Slope factor: 0 = equator edge, 1 = poles
        
        // Calculate smooth coordinates for 3D noise simulation on the sphere
        float lon = MathF.Atan2(normal.Z, normal.X);
        
        // Fixed sine waves of world coordinates give a repeatable pseudo-noise in [0,1] with no
        // random state, so a rebuild always yields the same colours.
        float n1 = MathF.Sin(worldPos.X * 0.3f + worldPos.Z * 0.4f) * 0.5f + 0.5f;
        float n2 = MathF.Cos(worldPos.X * 0.7f - worldPos.Y * 0.5f) * 0.5f + 0.5f;
        float n3 = MathF.Sin(worldPos.Y * 0.6f + worldPos.Z * 0.8f) * 0.5f + 0.5f;
        float noise = (n1 + n2 + n3) / 3.0f; // Smooth noise [0, 1]
        
        // Calculate moisture noise to separate Grass (wet) from Dirt (arid)
        float humidity = MathF.Sin(lon * 3.0f + absY * 2.0f) * 0.5f + 0.5f;
        humidity = (humidity * 0.6f) + (noise * 0.4f); // Blend with noise
        
        PlanetColors pc = _planet.Colors;
        float maxH = _planet.MaxTerrainHeight;
        // MaxTerrainHeight of zero makes relHeight infinite or NaN, so the band checks below
        // depend on it being positive.
        float relHeight = elevation / maxH; // Relative to equator/sea level
        
        // 1. DEEP OCEAN / SEABED
        if (elevation < -maxH * 0.5f)
        {
            // Deep ocean / trenches
            float depthFactor = MathF.Min(1.0f, (-elevation - maxH * 0.5f) / (maxH * 0.5f));
            // Depth factor reaches 1 at a full maxH below the surface, so the darkening goes from
            // 20% at half depth to 50% at the bottom.
            return DarkenColor(pc.DeepRock, 0.2f + depthFactor * 0.3f);
        }
        else if (elevation < -maxH * 0.15f)
        {
            // Continental shelf / shallow seas
            float depthRatio = (-elevation - maxH * 0.15f) / (maxH * 0.35f);
            return Color.Lerp(pc.Rock, pc.DeepRock, depthRatio);
        }
        else if (elevation < -2.0f)
        {
            // Submerged slopes / beaches transition
            float slopeProg = noise * 0.4f;
            return Color.Lerp(pc.Dirt, pc.Rock, slopeProg);
        }
        
        // 2. WATER LEVEL / BEACH / COASTAL
        if (elevation < 0.0f)
        {
            // Intertidal zone / wet sands
            float coastalProg = -elevation / (maxH * 0.3f);
            // The coastal blend toward water is capped at 0.8, so the sand never fully disappears,
            // and the darkening grows with depth.
            return DarkenColor(Color.Lerp(pc.Sand, pc.Water, MathF.Min(coastalProg * 0.7f, 0.8f)), coastalProg * 0.4f);
        }
        
        // 3. MOUNTAIN PEAKS / SNOW CAPS (lat independent)
        if (absY > 0.72f)
        {
            // Maps absY from 0.72..1 onto 0..1; applying it before the height bands means blocks
            // near the poles get snow at any height above water.
            float snowInfluence = (absY - 0.72f) / 0.28f;
            
            // Easing curve for natural transition
            float snowMod = MathF.Pow(snowInfluence, 0.7f);
            
            if (snowMod > 0.6f)
            {
                return Color.Lerp(pc.Snow, new Color(220, 235, 255), noise * 0.3f);
            }
            else
            {
                // Below the snow threshold, terrain above 20% of max height fades from rock into
                // snow and lower terrain fades from dirt.
                return Color.Lerp(Color.Lerp(relHeight > 0.2f ? pc.Rock : pc.Dirt, pc.Snow, snowMod + noise * 0.2f), new Color(200, 220, 240), snowMod * 0.15f);
            }
        }
        
        // 4. ALPINE / TREELINE / TAIGA
        if (relHeight > 0.7f)
        {
            // Alpine bare rock and snow dusting (snow increases with height)
            float alpineHeight = (relHeight - 0.7f) / 0.3f;
            
            return Color.Lerp(
                Color.Lerp(pc.Rock, pc.Snow, alpineHeight),
                new Color(235, 245, 255), // pure cold alpine blueish snow
                alpineHeight * 0.2f
            );
        }
        else if (relHeight > 0.5f)
        {
            // Treeline / Dark slopes
            float midHeight = (relHeight - 0.5f) / 0.2f;
            // Only noise above 0.6 adds snow, reaching 1 at noise 1.0.
            float snowPatch = noise > 0.6f ? (noise - 0.6f) * 2.5f : 0.0f;
            
            return Color.Lerp(pc.Rock, pc.Snow, midHeight * 0.4f + snowPatch * 0.3f);
        }
        else if (relHeight > 0.35f)
        {
            // Foothills / Rocky cliffs
            float footHeight = (relHeight - 0.35f) / 0.15f;
            return Color.Lerp(DesaturateColor(LightenColor(pc.Grass, 0.1f), 0.2f), pc.Rock, footHeight * 0.7f + noise * 0.2f);
        }
        
        // 5. POLAR & TEMPERATE MEADOWS / FOREST SOIL / PLAINS
        float latBand = 0.72f - absY; // 0 at the snow line, 0.72 at the equator
        if (latBand < 0.25f) // Very high latitude (Polar region)
        {
            float polarTone = noise;
            // Polar tundra / permafrost / ice gaps
            if (relHeight < 0.08f)
            {
                float iceGap = relHeight / 0.08f;
                return Color.Lerp(pc.Sand, pc.Grass, iceGap * 0.3f);
            }
            if (humidity > 0.55f)
            {
                // Wet organic humus / polar moss / boreal lichen
                return Color.Lerp(
                    new Color((int)(pc.Grass.R * 0.7f), (int)MathF.Min(255, pc.Grass.G * 1.15f), (int)(pc.Grass.B * 0.8f)), // Target specific polar lichen color
                    pc.Grass, 
                    polarTone * 0.3f
                );
            }
            else if (humidity < 0.35f)
            {
                // Icy frost gravel / dry polar scrub
                return Color.Lerp(pc.Sand, pc.Dirt, polarTone * 0.4f);
            }
            else
            {
                // Frosty soil scrub
                return Color.Lerp(
                    Color.Lerp(pc.Grass, pc.Sand, 0.3f), 
                    pc.Dirt, 
                    (0.55f - humidity) * 2.0f * polarTone
                );
            }
        }
        else if (latBand < 0.55f) // Temperate Belt / Lower Coastal Plains
        {
            if (relHeight < 0.06f) // Sea-level coastal band
            {
                return pc.Sand;
            }
            
            if (humidity > 0.45f)
            {
                // Vibrant pasture meadows
                return pc.Grass;
            }
            else
            {
                // Light sandy soil meadows
                return Color.Lerp(Color.Lerp(pc.Grass, pc.Sand, 0.25f), pc.Grass, noise * 0.3f);
            }
        }
        
        // 6. TROPICAL / ARID EQUATORIAL BELT (latBand >= 0.55f)
        float tropicalTone = noise;
        // This branch only runs for latBand in 0.55..0.72, because absY is never negative,
        // so drynessFactor stays in 0..1.
        float drynessFactor = (latBand - 0.55f) / 0.17f; // 0 at 0.55 -> 1.0 at 0.72
        
        // Arid biome colors: goes from lush Grass (Jungle) to Dirt (Savanna/Sands)
        Color tropicalGrass = new Color((int)(pc.Grass.R * 0.75f), (int)(pc.Grass.G * 0.85f), (int)(pc.Grass.B * 0.7f));
        Color tropicalBase = Color.Lerp(tropicalGrass, pc.Dirt, drynessFactor * 0.5f);
        
        // Irregular bedrock exposures
        if (tropicalTone > 0.7f - drynessFactor * 0.3f)
        {
            tropicalBase = Color.Lerp(tropicalBase, pc.Rock, 0.4f);
        }
        
        return tropicalBase;
    }
    
    private static Color DarkenColor(Color color, float factor)
    {
        factor = MathHelper.Clamp(factor, 0f, 1f);
        return new Color(
            (int)(color.R * (1f - factor)),
            (int)(color.G * (1f - factor)),
            (int)(color.B * (1f - factor)),
            (int)color.A
        );
    }

    private static Color LightenColor(Color color, float factor)
    {
        factor = MathHelper.Clamp(factor, 0f, 1f);
        return new Color(
            (int)(color.R + (255 - color.R) * factor),
            (int)(color.G + (255 - color.G) * factor),
            (int)(color.B + (255 - color.B) * factor),
            (int)color.A
        );
    }

    private static Color DesaturateColor(Color color, float factor)
    {
        factor = MathHelper.Clamp(factor, 0f, 1f);
        // Gray uses weights 0.3, 0.59 and 0.11, which sum to 1, so a gray input stays unchanged.
        int gray = (int)(color.R * 0.3f + color.G * 0.59f + color.B * 0.11f);
        return new Color(
            (int)(color.R + (gray - color.R) * factor),
            (int)(color.G + (gray - color.G) * factor),
            (int)(color.B + (gray - color.B) * factor),
            (int)color.A
        );
    }
    private static void AddFace(List<VertexPositionColorNormal> vertices, List<ushort> indices, Vector3 blockPos, int faceIndex, Color color)
    {
        // Cast to ushort wraps past 65,535 vertices; the mesh limit above keeps the count below
        // that.
        ushort startIdx = (ushort)vertices.Count;

        Vector3 normal = FaceNormals[faceIndex];
        
        // Add 4 vertices of the face
        for (int i = 0; i < 4; i++)
        {
            // vertex offset + blockPos
            Vector3 vertPos = FaceVertices[faceIndex][i] + blockPos;
            // Add pure color and face normals for the lighting shader
            vertices.Add(new VertexPositionColorNormal(vertPos, color, normal));
        }

        // Triangle faces (front-facing culling is Counter-Clockwise in MonoGame)
        indices.Add(startIdx);
        // The winding is 0-2-1 and 0-3-2, the reverse of the listed vertex order, so it must match
        // the rasterizer's cull mode; flipping either one hides every face.
        indices.Add((ushort)(startIdx + 2));
        indices.Add((ushort)(startIdx + 1));

        indices.Add(startIdx);
        indices.Add((ushort)(startIdx + 3));
        indices.Add((ushort)(startIdx + 2));
    }

    public void Draw(GraphicsDevice device)
    {
        if (_vertexBuffer == null || _indexBuffer == null || _primitiveCount == 0) return;

        device.SetVertexBuffer(_vertexBuffer);
        device.Indices = _indexBuffer;
        // Offsets are zero because each chunk owns its own buffers and indices always start at
        // this chunk's first vertex.
        device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _primitiveCount);
    }
    
    public void Dispose()
    {
        if (_disposed) return;
        // The flag makes a second Dispose call a no-op; buffers freed here are not nulled, so Draw
        // must not run after Dispose.
        _disposed = true;
        _vertexBuffer?.Dispose();
        _indexBuffer?.Dispose();
    }
}
