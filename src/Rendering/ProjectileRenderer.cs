/*
 * Draws each projectile's bolt line as two crossed quads that taper from a faint tail to a bright
 * head. Each frame they are built into reused CPU arrays and submitted with one indexed
 * user-primitive draw per effect pass. Draw resets the counters and calls AddProjectileVertices
 * per projectile until the arrays are nearly full. It then sets additive blending with no depth
 * test and restores blend and depth afterward. Vertex positions are written as offsets from the
 * camera position.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Combat;

namespace StarmadeRemake.Rendering;

/// <summary>
/// Renders projectiles as glowing billboarded bolt quads.
/// </summary>
public class ProjectileRenderer : IDisposable
{
    private readonly GraphicsDevice _device;
    private readonly BasicEffect _effect;
    
    // Vertex buffer for a billboarded quad along each projectile
    private VertexPositionColor[] _vertices;
    /// <summary>
    /// The arrays are sized for MaxProjectilesPerBatch bolts and reused across frames; the two
    /// counts record how much of each the current frame has filled.
    /// </summary>
    private int[] _indices;
    private int _vertexCount;
    private int _indexCount;
    
    private const int MaxProjectilesPerBatch = 500;
    private const int VerticesPerProjectile = 8; // 2 quads for glow effect
    private const int IndicesPerProjectile = 12;

    public ProjectileRenderer(GraphicsDevice device)
    {
        _device = device;

        _effect = new BasicEffect(device)
        {
            VertexColorEnabled = true,
            LightingEnabled = false,
            FogEnabled = false,
            TextureEnabled = false
        };

        _vertices = new VertexPositionColor[MaxProjectilesPerBatch * VerticesPerProjectile];
        _indices = new int[MaxProjectilesPerBatch * IndicesPerProjectile];
    }

    /// <summary>
    /// Draw all active projectiles as glowing bolt quads.
    /// </summary>
    public void Draw(IReadOnlyList<Projectile> projectiles, Camera3D camera)
    {
        if (projectiles.Count == 0) return;
        
        _vertexCount = 0;
        _indexCount = 0;

        foreach (var proj in projectiles)
        {
            // Stops before a bolt could overrun the arrays. With 500 * 8 = 4000 vertex slots, the
            // loop ends once 3992 are filled, so at most 499 bolts are drawn per call and the rest
            // are not drawn.
            if (_vertexCount >= _vertices.Length - VerticesPerProjectile) break;
            AddProjectileVertices(proj, camera);
        }

        // Every bolt may have been skipped as degenerate, leaving nothing to draw.
        if (_vertexCount == 0) return;
        
        // Additive blending weighted by source alpha lets the alpha-0 tail fade to nothing while
        // the head brightens whatever lies behind. With depth off, scene geometry does not hide
        // the bolts, and with culling off, each quad shows from both sides.
        _device.BlendState = BlendState.Additive;
        _device.DepthStencilState = DepthStencilState.None;
        _device.RasterizerState = RasterizerState.CullNone;
        
        _effect.View = camera.ViewMatrix;
        _effect.Projection = camera.ProjectionMatrix;
        _effect.World = Matrix.Identity;

        foreach (var pass in _effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            _device.DrawUserIndexedPrimitives(
                PrimitiveType.TriangleList,
                _vertices, 0, _vertexCount,
                _indices, 0, _indexCount / 3
            );
        }
        
        // Puts blend and depth back to their defaults so later opaque draws are not affected.
        _device.BlendState = BlendState.Opaque;
        _device.DepthStencilState = DepthStencilState.Default;
    }

    private void AddProjectileVertices(Projectile projectile, Camera3D camera)
    {
        var (start, end) = projectile.GetBoltLine();

        // Bolt endpoints relative to the camera
        var toStart = start - camera.Position;
        // Subtracting the camera position makes every vertex built below camera-relative.
        var toEnd = end - camera.Position;

        Vector3 boltDir = toEnd - toStart;
        float boltLength = boltDir.Length();
        if (boltLength < 0.01f) return;
        // Bolts shorter than 0.01 units are skipped, which also avoids dividing by zero.
        boltDir /= boltLength;

        // Camera-facing view direction
        Vector3 viewDir = -toEnd;
        // Points from the bolt's head back toward the camera. A head closer than about 0.03 units
        // (squared length under 0.001) is skipped.
        if (viewDir.LengthSquared() < 0.001f) return;
        viewDir.Normalize();

        // Perpendicular to both bolt and view = billboard width direction
        Vector3 width = Vector3.Cross(boltDir, viewDir);
        if (width.LengthSquared() < 0.001f)
        {
            // Fallback: bolt is pointing at camera, use an arbitrary perpendicular
            width = Vector3.Cross(boltDir, Vector3.Up);
        }
        width.Normalize();

        // Height direction (perpendicular to bolt and width)
        Vector3 height = Vector3.Cross(width, boltDir);
        height.Normalize();

        float boltSize = projectile.Size * 0.5f;
        Color boltColor = projectile.Color;
        // The head color is the bolt color brightened by 50 per channel, capped at 255; for
        // example, (230, 40, 40) becomes (255, 90, 90).
        Color coreColor = new Color(
            Math.Min(255, boltColor.R + 50),
            Math.Min(255, boltColor.G + 50),
            Math.Min(255, boltColor.B + 50),
            255
        );
        // The tail color is 10% of the bolt color with alpha 0.
        Color transparent = new Color(
            (int)(boltColor.R * 0.1f),
            (int)(boltColor.G * 0.1f),
            (int)(boltColor.B * 0.1f),
            0
        );

        int baseVertex = _vertexCount;

        // Quad 1: width-direction billboard (glow)
        _vertices[_vertexCount++] = new VertexPositionColor(toStart - width * boltSize, transparent);
        _vertices[_vertexCount++] = new VertexPositionColor(toStart + width * boltSize, transparent);
        // The head end is 30% of the tail's width, so each quad narrows from tail to head; the
        // tail's full width equals projectile.Size.
        _vertices[_vertexCount++] = new VertexPositionColor(toEnd + width * boltSize * 0.3f, coreColor);
        _vertices[_vertexCount++] = new VertexPositionColor(toEnd - width * boltSize * 0.3f, coreColor);

        // Quad 2: height-direction billboard (glow)
        _vertices[_vertexCount++] = new VertexPositionColor(toStart - height * boltSize, transparent);
        _vertices[_vertexCount++] = new VertexPositionColor(toStart + height * boltSize, transparent);
        _vertices[_vertexCount++] = new VertexPositionColor(toEnd + height * boltSize * 0.3f, coreColor);
        _vertices[_vertexCount++] = new VertexPositionColor(toEnd - height * boltSize * 0.3f, coreColor);

        // Indices for both quads
        _indices[_indexCount++] = baseVertex + 0;
        _indices[_indexCount++] = baseVertex + 1;
        _indices[_indexCount++] = baseVertex + 2;

        // Each quad is two triangles, (0, 1, 2) and (0, 2, 3), sharing the 0-2 diagonal.
        _indices[_indexCount++] = baseVertex + 0;
        _indices[_indexCount++] = baseVertex + 2;
        _indices[_indexCount++] = baseVertex + 3;

        _indices[_indexCount++] = baseVertex + 4;
        _indices[_indexCount++] = baseVertex + 5;
        _indices[_indexCount++] = baseVertex + 6;

        _indices[_indexCount++] = baseVertex + 4;
        _indices[_indexCount++] = baseVertex + 6;
        _indices[_indexCount++] = baseVertex + 7;
    }

    public void DrawHitSparks(IReadOnlyList<Vector3> hitPoints, Camera3D camera, float deltaTime)
    {
    }

    public void Dispose()
    {
        // Only the effect holds a GPU resource; the vertex and index arrays are managed memory.
        _effect?.Dispose();
    }
}
