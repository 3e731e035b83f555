/*
 * Composites cloud shading over an already rendered scene for one planet lit by one star. The
 * constructor builds a clip-space quad once. LoadContent must run before Draw; if the effect fails
 * to load, every Draw call returns at once and leaves the scene target untouched. Draw picks
 * coverage and density from the body type and passes camera, planet and sun data to the effect. It
 * renders the quad into the destination target while sampling the source, then copies the result
 * back into the source so the caller keeps reading one target.
 */
namespace StarmadeRemake.Rendering;

using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Core;

/// <summary>
/// Renders volumetric raymarched clouds for planets with atmospheres.
/// </summary>
public class VolumetricCloudRenderer : IDisposable
{
    private Effect? _cloudEffect;
    private readonly GraphicsDevice _graphicsDevice;
    private readonly VertexBuffer _fullscreenVertexBuffer;
    private readonly IndexBuffer _fullscreenIndexBuffer;
    /// <summary>
    /// Guards Dispose so that a second call does not dispose the quad buffers twice.
    /// </summary>
    private bool _disposed;

    public bool IsReady => _cloudEffect != null;

    public VolumetricCloudRenderer(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
        (_fullscreenVertexBuffer, _fullscreenIndexBuffer) = CreateFullscreenQuad(graphicsDevice);
    }

    public void LoadContent(ContentManager content)
    {
        try
        {
            _cloudEffect = content.Load<Effect>("Effects/VolumetricClouds");
        }
        catch (Exception)
        {
            // Any load failure, not only a missing asset, leaves the renderer inactive; IsReady
            // then reports false and Draw does nothing.
            _cloudEffect = null;
        }
    }

    public void Draw(
        RenderTarget2D source,
        RenderTarget2D destination,
        SpriteBatch spriteBatch,
        Camera3D camera,
        World.CelestialBody star,
        World.MeshPlanet planet)
    {
        if (_cloudEffect == null) return;

        Matrix viewProjection = camera.WorldViewMatrix * camera.ProjectionMatrix;
        // The shader receives the inverse so it can turn each screen position back into a
        // world-space ray from the camera.
        Matrix inverseViewProjection = Matrix.Invert(viewProjection);

        Vector3 planetCenter = planet.Body.Position;
        float planetRadius = planet.Radius;

        float cloudCoverage = 0.55f;
        float cloudDensity = 0.75f;

        switch (planet.Body.BodyType)
        {
            case World.CelestialBodyType.Moon:
                cloudCoverage = 0.25f;
                cloudDensity = 0.35f;
                break;

            case World.CelestialBodyType.TerrestrialPlanet:
            case World.CelestialBodyType.OceanPlanet:
                cloudCoverage = 0.65f;
                cloudDensity = 0.9f;
                break;

            default:
                // Bodies that are neither moons nor terrestrial or ocean planets get a size bonus
                // capped at 0.15 each. For radius 3000, coverage gets 3000/6000 = 0.5 clamped to
                // 0.15, giving 0.70, and density gets 0.375 clamped to 0.15, giving 0.90. Radius
                // 300 gives 0.60 and 0.7875.
                cloudCoverage += MathHelper.Clamp(planetRadius / 6000f, -0.1f, 0.15f);
                cloudDensity += MathHelper.Clamp(planetRadius / 8000f, -0.05f, 0.15f);
                break;
        }

        // Points from the camera toward the star, not from the planet, so the shader gets one
        // light direction for the whole view.
        Vector3 sunDirection = Vector3.Normalize(star.Position - camera.Position);
        // Each channel is kept within 0 to 2; a color of (1, 0.9, 0.8) at intensity 3 gives (3,
        // 2.7, 2.4) and ends as (2, 2, 2).
        Vector3 sunColor = Vector3.Clamp(
            star.PrimaryColor.ToVector3() * star.LightIntensity,
            Vector3.Zero,
            Vector3.One * 2f);

        // The null-conditional calls skip any parameter the compiled effect does not expose
        // instead of throwing.
        _cloudEffect.Parameters["SceneTexture"]?.SetValue(source);
        _cloudEffect.Parameters["InverseViewProjection"]?.SetValue(inverseViewProjection);
        _cloudEffect.Parameters["CameraPosition"]?.SetValue(camera.Position);
        _cloudEffect.Parameters["PlanetCenter"]?.SetValue(planetCenter);
        _cloudEffect.Parameters["PlanetRadius"]?.SetValue(planetRadius);
        _cloudEffect.Parameters["SunDirection"]?.SetValue(sunDirection);
        _cloudEffect.Parameters["SunColor"]?.SetValue(sunColor);
        _cloudEffect.Parameters["Time"]?.SetValue(Core.Time.TotalTime);
        // These final clamps keep coverage in 0.1 to 0.95 and density in 0.25 to 1.5, whichever
        // branch above produced them.
        _cloudEffect.Parameters["CloudCoverage"]?.SetValue(MathHelper.Clamp(cloudCoverage, 0.1f, 0.95f));
        _cloudEffect.Parameters["CloudDensity"]?.SetValue(MathHelper.Clamp(cloudDensity, 0.25f, 1.5f));

        // Source and destination must be different targets, because source is read as a texture by
        // the shader while destination receives the output.
        _graphicsDevice.SetRenderTarget(destination);
        _graphicsDevice.Viewport = new Viewport(0, 0, destination.Width, destination.Height);
        _graphicsDevice.Clear(Color.Transparent);
        _graphicsDevice.SetVertexBuffer(_fullscreenVertexBuffer);
        _graphicsDevice.Indices = _fullscreenIndexBuffer;
        // Opaque blending with no depth test lets the quad overwrite every pixel of the
        // destination, whatever was there before.
        _graphicsDevice.BlendState = BlendState.Opaque;
        _graphicsDevice.DepthStencilState = DepthStencilState.None;
        _graphicsDevice.RasterizerState = RasterizerState.CullNone;

        _cloudEffect.CurrentTechnique = _cloudEffect.Techniques["CloudComposite"];

        foreach (EffectPass pass in _cloudEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            // Draws the six indices of the quad as two triangles covering the whole target.
            _graphicsDevice.DrawIndexedPrimitives(
                PrimitiveType.TriangleList,
                0,
                0,
                2  // 2 triangles
            );
        }

        // Rebinding source as the target and blitting destination into it with opaque blending
        // replaces the scene with the composited image, so later passes keep using source.
        _graphicsDevice.SetRenderTarget(source);
        _graphicsDevice.Viewport = new Viewport(0, 0, source.Width, source.Height);

        spriteBatch.Begin(
            SpriteSortMode.Immediate,
            BlendState.Opaque,
            SamplerState.LinearClamp,
            DepthStencilState.None,
            RasterizerState.CullNone
        );
        spriteBatch.Draw(destination, new Rectangle(0, 0, source.Width, source.Height), Color.White);
        spriteBatch.End();

        // Sets fixed default states rather than the states in effect before Draw, so later code
        // that expects other states must set them itself.
        _graphicsDevice.DepthStencilState = DepthStencilState.Default;
        _graphicsDevice.BlendState = BlendState.Opaque;
        _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
    }

    /// <summary>
    /// Builds a quad already in clip space, so the vertex shader needs no transform. Texture v runs
    /// downward, so the top-left corner (-1, 1) maps to (0, 0).
    /// </summary>
    private static (VertexBuffer vertexBuffer, IndexBuffer indexBuffer) CreateFullscreenQuad(GraphicsDevice device)
    {
        VertexPositionTexture[] vertices = new VertexPositionTexture[4];
        vertices[0] = new VertexPositionTexture(new Vector3(-1f, -1f, 0f), new Vector2(0f, 1f));
        vertices[1] = new VertexPositionTexture(new Vector3(-1f, 1f, 0f), new Vector2(0f, 0f));
        vertices[2] = new VertexPositionTexture(new Vector3(1f, 1f, 0f), new Vector2(1f, 0f));
        vertices[3] = new VertexPositionTexture(new Vector3(1f, -1f, 0f), new Vector2(1f, 1f));

        // The two triangles, 0-1-2 and 0-2-3, share the diagonal from bottom-left to top-right.
        short[] indices = new short[6];
        indices[0] = 0;
        indices[1] = 1;
        indices[2] = 2;
        indices[3] = 0;
        indices[4] = 2;
        indices[5] = 3;

        VertexBuffer vertexBuffer = new VertexBuffer(device, typeof(VertexPositionTexture), vertices.Length, BufferUsage.WriteOnly);
        vertexBuffer.SetData(vertices);

        IndexBuffer indexBuffer = new IndexBuffer(device, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
        indexBuffer.SetData(indices);

        return (vertexBuffer, indexBuffer);
    }

    /// <summary>
    /// Only the quad buffers are released here; the effect came from the ContentManager, which
    /// keeps ownership of the assets it loads.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _fullscreenVertexBuffer.Dispose();
        _fullscreenIndexBuffer.Dispose();
        _disposed = true;
    }
}
