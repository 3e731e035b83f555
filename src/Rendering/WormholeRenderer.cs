/*
 * Draws each active wormhole as two spheres centred at its camera-relative position: first a
 * larger, coarser glow sphere scaled by VisualRadius with additive blending, then the main sphere
 * scaled by Radius with alpha blending. Both meshes are built once in the constructor as unit
 * spheres. One shader serves both passes, using different techniques and halved glow and swirl
 * values for the glow. When the shader fails to load, or SetShaderQuality picks a level below
 * High, both spheres are drawn with a flat-colored BasicEffect instead. Update advances the
 * animation clock that every shader draw reads.
 */
namespace StarmadeRemake.Rendering;

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Core;
using StarmadeRemake.World;

/// <summary>
/// Renders wormholes in space with swirling portal effects.
/// </summary>
public class WormholeRenderer : IDisposable
{
    private readonly GraphicsDevice _device;
    private Effect? _wormholeShader;
    /// <summary>
    /// Set only by LoadContent; together with _shadersEnabled it decides between the shader path
    /// and the BasicEffect path on each draw.
    /// </summary>
    private bool _shaderLoaded;

    // Sphere geometry for wormhole rendering
    private VertexBuffer? _sphereVertexBuffer;
    private IndexBuffer? _sphereIndexBuffer;
    /// <summary>
    /// Triangle counts passed to DrawIndexedPrimitives, equal to each mesh's index count divided by
    /// three.
    /// </summary>
    private int _spherePrimitiveCount;
    private VertexBuffer? _glowSphereVertexBuffer;
    private IndexBuffer? _glowSphereIndexBuffer;
    private int _glowSpherePrimitiveCount;

    // Animation time
    private float _time = 0f;

    // Wormhole sphere segments
    private const int SphereSegments = 64;
    // Glow sphere uses fewer segments
    private const int GlowSphereSegments = 32;

    // BasicEffect for fallback rendering
    private BasicEffect _fallbackEffect;

    // Quality settings - use basic effects below HIGH quality
    private bool _shadersEnabled = true;

    /// <summary>
    /// Geometry and the fallback effect are created here, so drawing works even when LoadContent is
    /// never called or the shader fails to load.
    /// </summary>
    public WormholeRenderer(GraphicsDevice device)
    {
        _device = device;
        GenerateSphere();
        GenerateGlowSphere();

        // With lighting, vertex color and texture off, the fallback draws each sphere in one
        // uniform DiffuseColor at the chosen Alpha.
        _fallbackEffect = new BasicEffect(device)
        {
            LightingEnabled = false,
            VertexColorEnabled = false,
            TextureEnabled = false
        };
    }

    /// <summary>
    /// Set shader quality to disable shaders below HIGH quality.
    /// </summary>
    public void SetShaderQuality(GraphicsQuality quality)
    {
        // Only affects which path later draws take; the loaded shader is kept, so raising the
        // quality again re-enables it at once.
        _shadersEnabled = quality >= GraphicsQuality.High;
    }

    public void LoadContent(ContentManager content)
    {
        try
        {
            _wormholeShader = content.Load<Effect>("Effects/WormholeShader");
            _shaderLoaded = true;
        }
        catch (Exception)
        {
            // Any exception during loading switches every later draw to the fallback path.
            _shaderLoaded = false;
        }
    }

    /// <summary>
    /// Update wormhole animation time.
    /// </summary>
    public void Update(float deltaTime)
    {
        _time += deltaTime;
        // Under ordinary frame times this keeps the clock between 0 and 1000: 1000.25 becomes
        // 0.25, so the Time value the shader sees jumps back once per 1000 units of accumulated
        // time.
        if (_time > 1000f) _time -= 1000f;  // Prevent overflow
    }

    /// <summary>
    /// Draw all wormholes in the scene.
    /// </summary>
    public void Draw(IEnumerable<Wormhole> wormholes, Camera3D camera)
    {
        // A null sequence draws nothing.
        if (wormholes == null)
            return;

        foreach (Wormhole wormhole in wormholes)
        {
            // Inactive wormholes are skipped entirely, including their glow.
            if (!wormhole.IsActive)
                continue;

            DrawWormhole(wormhole, camera);
        }
    }

    /// <summary>
    /// Draw a single wormhole.
    /// </summary>
    public void DrawWormhole(Wormhole wormhole, Camera3D camera)
    {
        // Calculate relative position for shader
        Vector3 relativePos = wormhole.WorldPosition.ToRelativeVector3(camera.WorldPosition);

        // Check if wormhole is close enough to see
        float distSq = relativePos.LengthSquared();
        // Culls by squared distance to avoid a square root; with VisualRadius 5 the cutoff is 500
        // units, compared as 250000 against distSq.
        float maxDistSq = (wormhole.VisualRadius * 100f) * (wormhole.VisualRadius * 100f);
        if (distSq > maxDistSq)
            return;

        // Draw outer glow ring
        DrawOuterGlow(wormhole, relativePos, camera);

        // Main wormhole sphere
        DrawMainSphere(wormhole, relativePos, camera);
    }

    /// <summary>
    /// Runs after DrawOuterGlow, so the translucent main sphere is blended over the glow that is
    /// already in the target.
    /// </summary>
    private void DrawMainSphere(Wormhole wormhole, Vector3 relativePos, Camera3D camera)
    {
        // The unit sphere is scaled by Radius and moved to the camera-relative position, so the
        // matrix holds only values near the camera.
        Matrix worldMatrix = Matrix.CreateScale(wormhole.Radius) * Matrix.CreateTranslation(relativePos);

        if (_shaderLoaded && _wormholeShader != null && _shadersEnabled)
        {
            _wormholeShader.Parameters["World"]?.SetValue(worldMatrix);
            _wormholeShader.Parameters["View"]?.SetValue(camera.ViewMatrix);
            _wormholeShader.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);
            // The camera is passed as the origin because the world matrix already places the
            // wormhole relative to the camera.
            _wormholeShader.Parameters["CameraPosition"]?.SetValue(Vector3.Zero);
            _wormholeShader.Parameters["WormholePosition"]?.SetValue(relativePos);
            _wormholeShader.Parameters["WormholeRadius"]?.SetValue(wormhole.Radius);
            _wormholeShader.Parameters["Time"]?.SetValue(_time);
            _wormholeShader.Parameters["PrimaryColor"]?.SetValue(wormhole.PrimaryColor.ToVector3());
            _wormholeShader.Parameters["SecondaryColor"]?.SetValue(wormhole.SecondaryColor.ToVector3());
            _wormholeShader.Parameters["GlowIntensity"]?.SetValue(wormhole.GlowIntensity);
            _wormholeShader.Parameters["SwirlSpeed"]?.SetValue(wormhole.SwirlSpeed);

            // Use the Wormhole technique with alpha blending for translucency
            _wormholeShader.CurrentTechnique = _wormholeShader.Techniques["Wormhole"];

            // Saves the three states so the rest of the frame sees them unchanged after this draw.
            BlendState originalBlend = _device.BlendState;
            DepthStencilState originalDepth = _device.DepthStencilState;
            RasterizerState originalRasterizer = _device.RasterizerState;

            _device.BlendState = BlendState.AlphaBlend;
            // Reads depth without writing it, so nearer opaque geometry still hides the sphere,
            // but the sphere writes no depth that would block later draws behind it.
            _device.DepthStencilState = DepthStencilState.DepthRead;
            // With culling off, both outer and inner faces are drawn, so the sphere still renders
            // when the camera is inside it.
            _device.RasterizerState = RasterizerState.CullNone;

            // Draw sphere proxy
            _device.SetVertexBuffer(_sphereVertexBuffer);
            _device.Indices = _sphereIndexBuffer;
            foreach (EffectPass pass in _wormholeShader.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(
                    PrimitiveType.TriangleList,
                    0,
                    0,
                    _spherePrimitiveCount
                );
            }

            _device.BlendState = originalBlend;
            _device.DepthStencilState = originalDepth;
            _device.RasterizerState = originalRasterizer;
        }
        else
        {
            // Fallback: draw with BasicEffect
            if (_fallbackEffect != null)
            {
                // Uses the same world matrix as the shader path; only blend state is changed and
                // restored here, so depth and culling come from whatever the device already had.
                _fallbackEffect.World = worldMatrix;
                _fallbackEffect.View = camera.ViewMatrix;
                _fallbackEffect.Projection = camera.ProjectionMatrix;
                _fallbackEffect.DiffuseColor = wormhole.PrimaryColor.ToVector3();
                // An alpha of 0.8 lets the scene and the glow show faintly through the main
                // sphere.
                _fallbackEffect.Alpha = 0.8f;

                BlendState originalBlend = _device.BlendState;
                _device.BlendState = BlendState.AlphaBlend;

                _device.SetVertexBuffer(_sphereVertexBuffer);
                _device.Indices = _sphereIndexBuffer;
                foreach (EffectPass pass in _fallbackEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _device.DrawIndexedPrimitives(
                        PrimitiveType.TriangleList,
                        0,
                        0,
                        _spherePrimitiveCount
                    );
                }

                _device.BlendState = originalBlend;
            }
        }
    }

    private void DrawOuterGlow(Wormhole wormhole, Vector3 relativePos, Camera3D camera)
    {
        // The glow sphere is scaled by VisualRadius, so it is larger than the main sphere whenever
        // VisualRadius exceeds Radius.
        Matrix worldMatrix = Matrix.CreateScale(wormhole.VisualRadius) * Matrix.CreateTranslation(relativePos);

        if (_shaderLoaded && _wormholeShader != null && _shadersEnabled)
        {
            _wormholeShader.Parameters["World"]?.SetValue(worldMatrix);
            _wormholeShader.Parameters["View"]?.SetValue(camera.ViewMatrix);
            _wormholeShader.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);
            _wormholeShader.Parameters["CameraPosition"]?.SetValue(Vector3.Zero);
            _wormholeShader.Parameters["WormholePosition"]?.SetValue(relativePos);
            // WormholeRadius still receives Radius, not VisualRadius, so the shader measures the
            // glow against the core size.
            _wormholeShader.Parameters["WormholeRadius"]?.SetValue(wormhole.Radius);
            _wormholeShader.Parameters["Time"]?.SetValue(_time);
            _wormholeShader.Parameters["PrimaryColor"]?.SetValue(wormhole.PrimaryColor.ToVector3());
            _wormholeShader.Parameters["SecondaryColor"]?.SetValue(wormhole.SecondaryColor.ToVector3());
            // Half glow intensity and half swirl speed make the glow fainter and slower than the
            // main sphere while using the same shader.
            _wormholeShader.Parameters["GlowIntensity"]?.SetValue(wormhole.GlowIntensity * 0.5f);
            _wormholeShader.Parameters["SwirlSpeed"]?.SetValue(wormhole.SwirlSpeed * 0.5f);
            _wormholeShader.CurrentTechnique = _wormholeShader.Techniques["OuterGlow"];

            BlendState originalBlend = _device.BlendState;
            DepthStencilState originalDepth = _device.DepthStencilState;
            RasterizerState originalRasterizer = _device.RasterizerState;

            // Additive blending only brightens what is behind, so the glow never darkens the
            // scene.
            _device.BlendState = BlendState.Additive;
            _device.DepthStencilState = DepthStencilState.DepthRead;
            _device.RasterizerState = RasterizerState.CullNone;

            _device.SetVertexBuffer(_glowSphereVertexBuffer);
            _device.Indices = _glowSphereIndexBuffer;
            foreach (EffectPass pass in _wormholeShader.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(
                    PrimitiveType.TriangleList,
                    0,
                    0,
                    _glowSpherePrimitiveCount
                );
            }

            _device.BlendState = originalBlend;
            _device.DepthStencilState = originalDepth;
            _device.RasterizerState = originalRasterizer;
        }
        else
        {
            // Fallback: draw with BasicEffect - additive blend for glow effect
            if (_fallbackEffect != null)
            {
                _fallbackEffect.World = worldMatrix;
                _fallbackEffect.View = camera.ViewMatrix;
                _fallbackEffect.Projection = camera.ProjectionMatrix;
                // Halved color at 0.3 alpha under additive blending adds at most 15 percent of
                // each primary channel: a channel of 1.0 adds 0.5 * 0.3 = 0.15.
                _fallbackEffect.DiffuseColor = wormhole.PrimaryColor.ToVector3() * 0.5f;
                _fallbackEffect.Alpha = 0.3f;

                BlendState originalBlend = _device.BlendState;
                _device.BlendState = BlendState.Additive;

                _device.SetVertexBuffer(_glowSphereVertexBuffer);
                _device.Indices = _glowSphereIndexBuffer;
                foreach (EffectPass pass in _fallbackEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _device.DrawIndexedPrimitives(
                        PrimitiveType.TriangleList,
                        0,
                        0,
                        _glowSpherePrimitiveCount
                    );
                }

                _device.BlendState = originalBlend;
            }
        }
    }

    /// <summary>
    /// Builds a unit sphere from latitude rings and longitude segments. With 64 segments there are
    /// 32 rings, (32+1)*(64+1) = 2145 vertices, 32*64*6 = 12288 indices and 4096 triangles.
    /// </summary>
    private void GenerateSphere()
    {
        int segments = SphereSegments;
        int rings = segments / 2;

        var vertices = new List<VertexPositionNormalTexture>();
        var indices = new List<short>();

        for (int i = 0; i <= rings; i++)
        {
            // phi runs from the +Y pole at 0 to the -Y pole at PI, one step per ring.
            float phi = MathF.PI * i / rings;
            float sinPhi = MathF.Sin(phi);
            float cosPhi = MathF.Cos(phi);

            // j runs up to segments inclusive, so the seam column appears twice, once with u = 0
            // and once with u = 1, and texture coordinates never jump from 1 back to 0 inside a
            // triangle.
            for (int j = 0; j <= segments; j++)
            {
                float theta = MathF.PI * 2 * j / segments;
                float sinTheta = MathF.Sin(theta);
                float cosTheta = MathF.Cos(theta);

                Vector3 position = new Vector3(sinPhi * cosTheta, cosPhi, sinPhi * sinTheta);
                // Positions lie on the unit sphere, so the normal equals the position; at each
                // pole all vertices of the row coincide.
                Vector3 normal = Vector3.Normalize(position);
                Vector2 texCoord = new Vector2((float)j / segments, (float)i / rings);

                vertices.Add(new VertexPositionNormalTexture(position, normal, texCoord));
            }
        }

        for (int i = 0; i < rings; i++)
        {
            for (int j = 0; j < segments; j++)
            {
                // Each ring holds segments + 1 vertices, so second is the same column one ring
                // further down; the two triangles below cover the quad between them.
                int first = i * (segments + 1) + j;
                int second = first + segments + 1;

                // Indices are cast to 16 bits, so the vertex count must stay under 32768; 2145
                // here and 561 in the glow sphere fit.
                indices.Add((short)first);
                indices.Add((short)second);
                indices.Add((short)(first + 1));

                indices.Add((short)(first + 1));
                indices.Add((short)second);
                indices.Add((short)(second + 1));
            }
        }

        _sphereVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionNormalTexture), vertices.Count, BufferUsage.WriteOnly);
        _sphereVertexBuffer.SetData<VertexPositionNormalTexture>(vertices.ToArray());

        _sphereIndexBuffer = new IndexBuffer(_device, IndexElementSize.SixteenBits, indices.Count, BufferUsage.WriteOnly);
        _sphereIndexBuffer.SetData<short>(indices.ToArray());

        _spherePrimitiveCount = indices.Count / 3;
    }

    /// <summary>
    /// Same construction as GenerateSphere with 32 segments: 16 rings, 17*33 = 561 vertices, 3072
    /// indices and 1024 triangles.
    /// </summary>
    private void GenerateGlowSphere()
    {
        // Glow sphere uses fewer segments than the main sphere.
        int segments = GlowSphereSegments;
        int rings = segments / 2;

        var vertices = new List<VertexPositionNormalTexture>();
        var indices = new List<short>();

        for (int i = 0; i <= rings; i++)
        {
            float phi = MathF.PI * i / rings;
            float sinPhi = MathF.Sin(phi);
            float cosPhi = MathF.Cos(phi);

            for (int j = 0; j <= segments; j++)
            {
                float theta = MathF.PI * 2 * j / segments;
                float sinTheta = MathF.Sin(theta);
                float cosTheta = MathF.Cos(theta);

                Vector3 position = new Vector3(sinPhi * cosTheta, cosPhi, sinPhi * sinTheta);
                Vector3 normal = Vector3.Normalize(position);
                Vector2 texCoord = new Vector2((float)j / segments, (float)i / rings);

                vertices.Add(new VertexPositionNormalTexture(position, normal, texCoord));
            }
        }

        for (int i = 0; i < rings; i++)
        {
            for (int j = 0; j < segments; j++)
            {
                int first = i * (segments + 1) + j;
                int second = first + segments + 1;

                indices.Add((short)first);
                indices.Add((short)second);
                indices.Add((short)(first + 1));

                indices.Add((short)(first + 1));
                indices.Add((short)second);
                indices.Add((short)(second + 1));
            }
        }

        _glowSphereVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionNormalTexture), vertices.Count, BufferUsage.WriteOnly);
        _glowSphereVertexBuffer.SetData<VertexPositionNormalTexture>(vertices.ToArray());

        _glowSphereIndexBuffer = new IndexBuffer(_device, IndexElementSize.SixteenBits, indices.Count, BufferUsage.WriteOnly);
        _glowSphereIndexBuffer.SetData<short>(indices.ToArray());

        _glowSpherePrimitiveCount = indices.Count / 3;
    }

    /// <summary>
    /// Releases both meshes and the fallback effect; the loaded shader is left to the
    /// ContentManager that created it.
    /// </summary>
    public void Dispose()
    {
        _sphereVertexBuffer?.Dispose();
        _sphereIndexBuffer?.Dispose();
        _glowSphereVertexBuffer?.Dispose();
        _glowSphereIndexBuffer?.Dispose();
        _fallbackEffect?.Dispose();
    }
}
