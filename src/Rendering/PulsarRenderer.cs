/*
 * Draws a pulsar with one shader effect in two ways: a unit sphere mesh, scaled and placed
 * relative to the camera, for the solid surface, and a fullscreen quad whose raymarch pass is
 * blended additively over the scene. Both meshes are built in the constructor, but neither draw
 * does anything until LoadContent has loaded the effect and the quality is at least Medium. Update
 * accumulates the time fed to the shader. Magnetic axis and spin rate are derived from the star's
 * seed, so a given star looks the same every frame. Each draw saves the device's rasterizer, depth
 * and blend states and restores them afterwards.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Core;
using StarmadeRemake.World;

namespace StarmadeRemake.Rendering;

public class PulsarRenderer : IDisposable
{
    private readonly GraphicsDevice _device;
    /// <summary>
    /// Set to null by SetShaderQuality below Medium; the draws then skip until LoadContent loads
    /// the effect again.
    /// </summary>
    private Effect _pulsarShader;
    private bool _shaderLoaded;
    private VertexBuffer _sphereVertexBuffer;
    private IndexBuffer _sphereIndexBuffer;
    private int _spherePrimitiveCount;
    private VertexBuffer _fullscreenQuadVB;
    /// <summary>
    /// Seconds summed by Update and passed as the shader's Time; it is never reset.
    /// </summary>
    private float _time;
    /// <summary>
    /// Rings and slices of the sphere; the mesh has (64+1)² = 4225 vertices and 64·64·2 = 8192
    /// triangles.
    /// </summary>
    private const int SphereSegments = 64;
    private CelestialBody _currentPulsar;
    private StarData _currentStarData;
    private bool _shadersEnabled = true;

    /// <summary>
    /// The buffers are created here, so the device must already be usable; the effect arrives later
    /// through LoadContent.
    /// </summary>
    public PulsarRenderer(GraphicsDevice device)
    {
        _device = device;
        GenerateStarSphere();
        GenerateFullscreenQuad();
    }

    /// <summary>
    /// The quad covers clip space from -1 to 1, and v is flipped so the top of the screen samples v
    /// = 0. Drawn as a triangle strip, the vertex order (-1,-1), (-1,1), (1,-1), (1,1) yields two
    /// triangles that cover the screen.
    /// </summary>
    private void GenerateFullscreenQuad()
    {
        var vertices = new[]
        {
            new VertexPositionTexture(new Vector3(-1, -1, 0), new Vector2(0, 1)),
            new VertexPositionTexture(new Vector3(-1, 1, 0), new Vector2(0, 0)),
            new VertexPositionTexture(new Vector3(1, -1, 0), new Vector2(1, 1)),
            new VertexPositionTexture(new Vector3(1, 1, 0), new Vector2(1, 0))
        };
        
        _fullscreenQuadVB = new VertexBuffer(_device, typeof(VertexPositionTexture), 4, BufferUsage.WriteOnly);
        _fullscreenQuadVB.SetData(vertices);
    }

    /// <summary>
    /// Raising the quality later sets the flag again, but the shader reference stays null until
    /// LoadContent runs again.
    /// </summary>
    public void SetShaderQuality(GraphicsQuality quality)
    {
        _shadersEnabled = quality >= GraphicsQuality.Medium;
        if (!_shadersEnabled)
        {
            _pulsarShader = null;
        }
    }

    /// <summary>
    /// A load failure is swallowed; _shaderLoaded stays false and both draw methods return at once.
    /// </summary>
    public void LoadContent(ContentManager content)
    {
        try
        {
            _pulsarShader = content.Load<Effect>("Effects/PulsarStar");
            _shaderLoaded = true;
        }
        catch (Exception)
        {
            _shaderLoaded = false;
        }
    }

    /// <summary>
    /// Builds a unit UV sphere. Latitude runs from the top pole (y = 1) to the bottom pole, and the
    /// seam column is duplicated at lon 0 and lon 64 so u can run from 0 to 1 without wrapping. On
    /// a unit sphere the normal equals the position.
    /// </summary>
    private void GenerateStarSphere()
    {
        var vertices = new List<VertexPositionNormalTexture>();
        var indices = new List<int>();

        for (int lat = 0; lat <= SphereSegments; lat++)
        {
            float theta = lat * MathF.PI / SphereSegments;
            float sinTheta = MathF.Sin(theta);
            float cosTheta = MathF.Cos(theta);
            float v = (float)lat / SphereSegments;

            for (int lon = 0; lon <= SphereSegments; lon++)
            {
                float phi = lon * 2 * MathF.PI / SphereSegments;
                float sinPhi = MathF.Sin(phi);
                float cosPhi = MathF.Cos(phi);
                float u = (float)lon / SphereSegments;

                float x = cosPhi * sinTheta;
                float y = cosTheta;
                float z = sinPhi * sinTheta;

                var position = new Vector3(x, y, z);
                var normal = position;
                vertices.Add(new VertexPositionNormalTexture(position, normal, new Vector2(u, v)));
            }
        }

        for (int lat = 0; lat < SphereSegments; lat++)
        {
            for (int lon = 0; lon < SphereSegments; lon++)
            {
                // Rows hold SphereSegments + 1 = 65 vertices. For lat 0 and lon 0, first = 0 and
                // second = 65, giving triangles (0,1,65) and (1,66,65).
                int first = lat * (SphereSegments + 1) + lon;
                int second = first + SphereSegments + 1;

                indices.Add(first);
                indices.Add(first + 1);
                indices.Add(second);

                indices.Add(first + 1);
                indices.Add(second + 1);
                indices.Add(second);
            }
        }

        _sphereVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionNormalTexture), vertices.Count, BufferUsage.WriteOnly);
        _sphereVertexBuffer.SetData(vertices.ToArray());

        _sphereIndexBuffer = new IndexBuffer(_device, IndexElementSize.ThirtyTwoBits, indices.Count, BufferUsage.WriteOnly);
        _sphereIndexBuffer.SetData(indices.ToArray());

        _spherePrimitiveCount = indices.Count / 3;
    }

    public void Update(float deltaTime)
    {
        _time += deltaTime;
    }

    public void DrawStarSurface(CelestialBody pulsar, StarData starData, Camera3D camera)
    {
        if (!_shaderLoaded || _pulsarShader == null || !_shadersEnabled)
        {
            return;
        }

        _currentPulsar = pulsar;
        _currentStarData = starData;

        // The position is relative to the camera, so the camera sits at the origin in shader
        // space, which is why CameraPosition is zero.
        Vector3 relativePosition = pulsar.WorldPosition.ToRelativeVector3(camera.WorldPosition);
        Vector3 magneticAxis = CalculateMagneticAxis(starData);
        float rotationSpeed = CalculateRotationSpeed(starData);

        _pulsarShader.Parameters["Time"]?.SetValue(_time);
        _pulsarShader.Parameters["PulsarPosition"]?.SetValue(relativePosition);
        _pulsarShader.Parameters["PulsarRadius"]?.SetValue(pulsar.Radius);
        _pulsarShader.Parameters["PulsarRotationSpeed"]?.SetValue(rotationSpeed);
        _pulsarShader.Parameters["MagneticAxis"]?.SetValue(magneticAxis);
        _pulsarShader.Parameters["CameraPosition"]?.SetValue(Vector3.Zero);
        // Fixed look parameters; the same values are used for every pulsar.
        _pulsarShader.Parameters["SurfaceTemperature"]?.SetValue(15000f);
        _pulsarShader.Parameters["HotspotIntensity"]?.SetValue(3.0f);
        _pulsarShader.Parameters["HotspotSharpness"]?.SetValue(15.0f);

        // Scale comes before translation, so the unit sphere grows to the pulsar's radius around
        // its own centre and is then moved.
        Matrix world = Matrix.CreateScale(pulsar.Radius) * Matrix.CreateTranslation(relativePosition);
        Matrix view = camera.ViewMatrix;
        Matrix projection = camera.ProjectionMatrix;

        _pulsarShader.Parameters["World"]?.SetValue(world);
        _pulsarShader.Parameters["View"]?.SetValue(view);
        _pulsarShader.Parameters["Projection"]?.SetValue(projection);
        _pulsarShader.Parameters["WorldViewProjection"]?.SetValue(world * view * projection);

        _pulsarShader.CurrentTechnique = _pulsarShader.Techniques["PulsarSurface"];

        var oldRasterizer = _device.RasterizerState;
        var oldDepth = _device.DepthStencilState;
        var oldBlend = _device.BlendState;

        // The sphere's triangles wind counter-clockwise seen from outside, so the clockwise ones
        // are the far side's.
        _device.RasterizerState = RasterizerState.CullClockwise;
        _device.DepthStencilState = DepthStencilState.Default;
        _device.BlendState = BlendState.Opaque;

        _device.SetVertexBuffer(_sphereVertexBuffer);
        _device.Indices = _sphereIndexBuffer;

        foreach (var pass in _pulsarShader.CurrentTechnique.Passes)
        {
            pass.Apply();
            _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _spherePrimitiveCount);
        }

        _device.RasterizerState = oldRasterizer;
        _device.DepthStencilState = oldDepth;
        _device.BlendState = oldBlend;
    }

    /// <summary>
    /// Draws the beams and magnetosphere as a fullscreen raymarch over the scene. Depth testing is
    /// off and blending is additive, so the result adds light over whatever is already drawn,
    /// including nearer objects.
    /// </summary>
    public void DrawFullscreenRaymarch(
        CelestialBody pulsar,
        StarData starData,
        Camera3D camera,
        RenderTarget2D skyTexture
    )
    {
        if (!_shaderLoaded || _pulsarShader == null || !_shadersEnabled)
        {
            return;
        }

        _currentPulsar = pulsar;
        _currentStarData = starData;

        Vector3 relativePosition = pulsar.WorldPosition.ToRelativeVector3(camera.WorldPosition);
        Vector3 magneticAxis = CalculateMagneticAxis(starData);
        float rotationSpeed = CalculateRotationSpeed(starData);

        _pulsarShader.Parameters["Time"]?.SetValue(_time);
        _pulsarShader.Parameters["PulsarPosition"]?.SetValue(relativePosition);
        _pulsarShader.Parameters["PulsarRadius"]?.SetValue(pulsar.Radius);
        _pulsarShader.Parameters["PulsarRotationSpeed"]?.SetValue(rotationSpeed);
        _pulsarShader.Parameters["MagneticAxis"]?.SetValue(magneticAxis);
        _pulsarShader.Parameters["CameraPosition"]?.SetValue(Vector3.Zero);
        _pulsarShader.Parameters["CameraForward"]?.SetValue(camera.Forward);
        _pulsarShader.Parameters["CameraRight"]?.SetValue(camera.Right);
        _pulsarShader.Parameters["CameraUp"]?.SetValue(camera.Up);
        // For a perspective projection M22 = 1/tan(fov/2), so this recovers the vertical fov, and
        // the value passed on is 1/M22. For example, a 90° fov gives M22 = 1, and tan 45° = 1.
        float fov = 2.0f * MathF.Atan(1.0f / camera.ProjectionMatrix.M22);
        // M11 = M22 / aspect, so this ratio gives the aspect back. At 16:9 with M22 = 1, M11 =
        // 0.5625 and the aspect is 1.778.
        float aspect = camera.ProjectionMatrix.M22 / camera.ProjectionMatrix.M11;
        _pulsarShader.Parameters["CameraFOV"]?.SetValue(MathF.Tan(fov * 0.5f));
        _pulsarShader.Parameters["CameraAspect"]?.SetValue(aspect);
        // The screen size is taken from the sky texture, so it should match the target being drawn
        // to.
        _pulsarShader.Parameters["ScreenSize"]?.SetValue(
            new Vector2(skyTexture.Width, skyTexture.Height)
        );
        _pulsarShader.Parameters["SkyTexture"]?.SetValue(skyTexture);
        _pulsarShader.Parameters["BeamIntensity"]?.SetValue(6.0f);
        _pulsarShader.Parameters["BeamWidth"]?.SetValue(0.15f);
        _pulsarShader.Parameters["MagnetosphereStrength"]?.SetValue(1.2f);
        _pulsarShader.Parameters["MagnetosphereFalloff"]?.SetValue(2.0f);

        _pulsarShader.CurrentTechnique = _pulsarShader.Techniques["PulsarRaymarch"];

        var oldRasterizer = _device.RasterizerState;
        var oldDepth = _device.DepthStencilState;
        var oldBlend = _device.BlendState;

        _device.RasterizerState = RasterizerState.CullNone;
        _device.DepthStencilState = DepthStencilState.None;
        _device.BlendState = BlendState.Additive;

        _device.SetVertexBuffer(_fullscreenQuadVB);

        foreach (var pass in _pulsarShader.CurrentTechnique.Passes)
        {
            pass.Apply();
            // Two triangles from the four-vertex strip.
            _device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
        }

        _device.RasterizerState = oldRasterizer;
        _device.DepthStencilState = oldDepth;
        _device.BlendState = oldBlend;
    }

    /// <summary>
    /// Both helpers XOR the seed with a different constant, so the axis and the speed come from
    /// separate random streams. The up vector is tilted 0 to 90° about X and then turned 0 to 360°
    /// about Z. A null star gives straight up.
    /// </summary>
    private Vector3 CalculateMagneticAxis(StarData starData)
    {
        if (starData == null) return Vector3.Up;

        var rng = new Random(starData.Seed ^ 2134547501);
        float magX = (float)rng.NextDouble() * MathF.PI * 0.5f;
        float magZ = (float)rng.NextDouble() * MathF.PI * 2f;

        return Vector3.Normalize(
            Vector3.Transform(
                Vector3.Up,
                Matrix.CreateRotationX(magX) * Matrix.CreateRotationZ(magZ)
            )
        );
    }

    /// <summary>
    /// Returns a value in [1, 50) because NextDouble is in [0, 1), or 10 when there is no star
    /// data.
    /// </summary>
    private float CalculateRotationSpeed(StarData starData)
    {
        if (starData == null) return 10f;

        var rng = new Random(starData.Seed ^ 1250893371);
        return 1f + (float)rng.NextDouble() * 49f;
    }

    /// <summary>
    /// Only the star data decides; body is not read. A null starData makes the lifted comparison
    /// false.
    /// </summary>
    public bool IsPulsar(CelestialBody body, StarData starData)
    {
        return starData?.Type == StarType.Pulsar;
    }

    public void Dispose()
    {
        _sphereVertexBuffer?.Dispose();
        _sphereIndexBuffer?.Dispose();
        _fullscreenQuadVB?.Dispose();
        _pulsarShader?.Dispose();
        GC.SuppressFinalize(this);
    }
}
