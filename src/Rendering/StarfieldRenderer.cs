/*
 * Builds a fixed starfield once and draws it each frame. The constructor sets up an unlit,
 * vertex-coloured BasicEffect and calls GenerateStars. GenerateStars places every star on a sphere
 * of radius StarFieldRadius around the world origin and picks a tinted colour from a weighted
 * random roll. It uploads six vertices per star into one write-only vertex buffer. Draw renders
 * that buffer as a triangle list with depth reads only and additive blending, then resets depth
 * and blend state.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.Rendering;

/// <summary>
/// Renders a deep space starfield using billboard quads to make stars visible at any distance.
/// </summary>
public class StarfieldRenderer : IDisposable
{
    private readonly GraphicsDevice _device;
    private readonly BasicEffect _effect;
    private VertexBuffer _starVertexBuffer;
    private int _starCount;

    private const int DefaultStarCount = 3000;
    private const float StarFieldRadius = 500.0f;  // Bigger radius for distant background
    private const float MinStarSize = 0.5f;
    private const float MaxStarSize = 2.0f;

    public StarfieldRenderer(GraphicsDevice device, int starCount = DefaultStarCount)
    {
        _device = device;
        _starCount = starCount;

        _effect = new BasicEffect(device)
        {
            VertexColorEnabled = true,
            LightingEnabled = false,
            FogEnabled = false
        };

        GenerateStars();
    }

    private void GenerateStars()
    {
        // The fixed seed gives the same sky layout on every run for a given star count.
        var random = new Random(12345);
        // 6 vertices per star (2 triangles forming a billboard quad)
        var vertices = new VertexPositionColor[_starCount * 6];

        for (int i = 0; i < _starCount; i++)
        {
            // Random position on a sphere
            float theta = (float)(random.NextDouble() * Math.PI * 2);
            // Taking the arccosine of a uniform value in [-1, 1] spreads stars evenly over the
            // sphere instead of bunching them at the poles; a draw of 0.5 gives acos(0) = π/2, on
            // the equator.
            float phi = (float)Math.Acos(2.0 * random.NextDouble() - 1.0);

            // This is a spherical-to-Cartesian conversion, so every star lies exactly
            // StarFieldRadius from the origin.
            float x = StarFieldRadius * MathF.Sin(phi) * MathF.Cos(theta);
            float y = StarFieldRadius * MathF.Sin(phi) * MathF.Sin(theta);
            float z = StarFieldRadius * MathF.Cos(phi);

            var position = new Vector3(x, y, z);

            // Base size with variation
            float starSize = MinStarSize + (float)random.NextDouble() * (MaxStarSize - MinStarSize);

            // The roll is tested against rising cumulative thresholds; for example, 0.8 passes
            // 0.7645 but not 0.8855, so it takes the second branch.
            float roll = (float)random.NextDouble();
            float brightness;

            if (roll < 0.7645f) // Class G - Yellow suns (0-76.45%)
            {
                // Channels are truncated by the byte cast; at brightness 0.15 this colour becomes
                // (38, 30, 16).
                brightness = (float)(0.15 + random.NextDouble() * 0.25);
                // Slot i*6 temporarily holds only the chosen colour; the quad code below reads it
                // back for all six corners.
                vertices[i * 6 + 0] = new VertexPositionColor(position, new Color(
                    (byte)(255 * brightness), 
                    (byte)(204 * brightness), 
                    (byte)(111 * brightness))); // Yellow-orange
            }
            else if (roll < 0.8855f) // Class K - Orange (76.45-88.55%)
            {
                brightness = (float)(0.30 + random.NextDouble() * 0.40);
                vertices[i * 6 + 0] = new VertexPositionColor(position, new Color(
                    (byte)(255 * brightness), 
                    (byte)(210 * brightness), 
                    (byte)(161 * brightness))); // Orange
            }
            else if (roll < 0.9615f) // Class M - Red dwarfs (88.55-96.15%)
            {
                brightness = (float)(0.50 + random.NextDouble() * 0.40);
                vertices[i * 6 + 0] = new VertexPositionColor(position, new Color(
                    (byte)(255 * brightness), 
                    (byte)(244 * brightness), 
                    (byte)(234 * brightness))); // Warm white
            }
            else if (roll < 0.9915f) // Class B - Blue giants (96.15-99.15%)
            {
                brightness = (float)(0.60 + random.NextDouble() * 0.35);
                vertices[i * 6 + 0] = new VertexPositionColor(position, new Color(
                    (byte)(248 * brightness), 
                    (byte)(247 * brightness), 
                    (byte)(255 * brightness))); // Blue-white
            }
            else if (roll < 0.9976f) // Class A - White stars (99.15-99.76%)
            {
                brightness = (float)(0.70 + random.NextDouble() * 0.30);
                vertices[i * 6 + 0] = new VertexPositionColor(position, new Color(
                    (byte)(202 * brightness), 
                    (byte)(215 * brightness), 
                    (byte)(255 * brightness))); // White-blue
            }
            else if (roll < 0.9988f) // Class L - Brown dwarfs (99.76-99.88%)
            {
                brightness = (float)(0.8 + random.NextDouble() * 0.2);
                // Make brown dwarfs slightly larger
                starSize *= 1.2f;
                vertices[i * 6 + 0] = new VertexPositionColor(position, new Color(
                    (byte)(170 * brightness), 
                    (byte)(191 * brightness), 
                    (byte)(255 * brightness))); // Pale blue
            }
            else // Neutron (99.88%-100%)
            {
                brightness = 1.0f; // Always full brightness for neutron stars
                // Neutron stars are pulsars - make them slightly larger
                starSize *= 1.5f;
                vertices[i * 6 + 0] = new VertexPositionColor(position, new Color(
                    (byte)(155 * brightness), 
                    (byte)(176 * brightness), 
                    (byte)(255 * brightness))); // Neutron star (blue)
            }

            // Create billboard quad vertices (2 triangles)
            int baseIndex = i * 6;
            // The right axis is perpendicular to the star's direction from the origin, so the quad
            // lies tangent to the sphere and faces the origin.
            Vector3 right = Vector3.Normalize(Vector3.Cross(position, Vector3.Up));
            if (right.LengthSquared() < 0.01f)
                right = Vector3.Normalize(Vector3.Cross(position, Vector3.Forward));
            // The up axis is perpendicular to both right and the star's direction, completing the
            // quad's in-plane axes.
            Vector3 up = Vector3.Normalize(Vector3.Cross(right, position));

            // Triangle 1
            vertices[baseIndex + 0] = new VertexPositionColor(position - right * starSize - up * starSize, vertices[i * 6].Color);
            vertices[baseIndex + 1] = new VertexPositionColor(position + right * starSize - up * starSize, vertices[i * 6].Color);
            vertices[baseIndex + 2] = new VertexPositionColor(position + right * starSize + up * starSize, vertices[i * 6].Color);

            // Triangle 2
            vertices[baseIndex + 3] = new VertexPositionColor(position - right * starSize - up * starSize, vertices[i * 6].Color);
            vertices[baseIndex + 4] = new VertexPositionColor(position + right * starSize + up * starSize, vertices[i * 6].Color);
            vertices[baseIndex + 5] = new VertexPositionColor(position - right * starSize + up * starSize, vertices[i * 6].Color);
        }

        // The vertex count is starCount × 6; the default 3000 stars give 18000 vertices.
        _starVertexBuffer = new VertexBuffer(
            _device,
            typeof(VertexPositionColor),
            vertices.Length,
            BufferUsage.WriteOnly
        );

        _starVertexBuffer.SetData(vertices);
    }

    public void Draw(Camera3D camera)
    {
        // An identity world matrix uses the generated positions unchanged.
        _effect.World = Matrix.Identity;
        _effect.View = camera.ViewMatrix;
        _effect.Projection = camera.ProjectionMatrix;

        var previousDepthState = _device.DepthStencilState;
        // Stars are depth-tested but write no depth, so they never hide geometry drawn after them.
        _device.DepthStencilState = DepthStencilState.DepthRead;
        // With no culling, each quad draws whatever its winding looks like from the camera.
        _device.RasterizerState = RasterizerState.CullNone;
        // Additive blending adds star colour to what is already on screen, so overlapping stars
        // brighten.
        _device.BlendState = BlendState.Additive;

        _device.SetVertexBuffer(_starVertexBuffer);

        foreach (var pass in _effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            // The count is in triangles, not vertices: 3000 stars give 6000 triangles.
            _device.DrawPrimitives(
                PrimitiveType.TriangleList,
                0,
                _starCount * 2  // 6 vertices / 3 = 2 triangles per star
            );
        }

        // Only depth state is restored from the saved value. Blend is set to Opaque rather than
        // restored, and the rasterizer is left as CullNone.
        _device.DepthStencilState = previousDepthState;
        _device.BlendState = BlendState.Opaque;
    }

    public void Dispose()
    {
        // Null-conditional calls let Dispose skip any member that was never created.
        _effect?.Dispose();
        _starVertexBuffer?.Dispose();
        GC.SuppressFinalize(this);
    }
}
