/*
 * Renders ship chunk meshes into a square render target from a directional light's orthographic
 * view, so other shaders can sample ShadowMap with LightViewProjection. The intended order is
 * LoadContent once, then each frame BeginShadowPass, RenderShipShadow for each ship, and
 * EndShadowPass with the target to return to. SetQuality picks the map size and frustum multiplier
 * and rebuilds the target.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Core;

namespace StarmadeRemake.Rendering;

public class ShadowMapRenderer : IDisposable
{
    private readonly GraphicsDevice _device;
    private Effect _shadowMapEffect;
    private RenderTarget2D _shadowMap;
    private bool _disposed;
    /// <summary>
    /// Starts at Medium, so a first SetQuality(Medium) returns early and FrustumMultiplier keeps
    /// its initial 3.0.
    /// </summary>
    private GraphicsQuality _quality = GraphicsQuality.Medium;
    private int _shadowMapSize = 2048;
    /// <summary>
    /// The light's depth range is only 0.02 deep. BeginShadowPass puts the eye half of that behind
    /// the focus point, so the focus lies at depth 0.01, mid-range.
    /// </summary>
    private readonly float _shadowNear = 0.000005f;
    private readonly float _shadowFar = 0.02f;
    private Matrix _lightViewMatrix;
    private Matrix _lightProjectionMatrix;
    private Matrix _lightViewProjectionMatrix;

    public Texture2D ShadowMap => _shadowMap;
    public Matrix LightViewProjection => _lightViewProjectionMatrix;
    public bool IsReady => _shadowMapEffect != null && _shadowMap != null;
    public float FrustumMultiplier { get; private set; } = 3.0f;

    public ShadowMapRenderer(GraphicsDevice device)
    {
        _device = device;
        CreateShadowMap();
    }

    public void SetQuality(GraphicsQuality quality)
    {
        if (_quality == quality) return;
        _quality = quality;

        // A value not listed here keeps the previous size and multiplier, but the target is still
        // rebuilt.
        switch (quality)
        {
            case GraphicsQuality.Off:
                _shadowMapSize = 512;
                FrustumMultiplier = 2.0f;
                break;
            case GraphicsQuality.Low:
                _shadowMapSize = 1024;
                FrustumMultiplier = 3.0f;
                break;
            case GraphicsQuality.Medium:
                _shadowMapSize = 2048;
                FrustumMultiplier = 4.0f;
                break;
            case GraphicsQuality.High:
                _shadowMapSize = 4096;
                FrustumMultiplier = 5.0f;
                break;
        }

        CreateShadowMap();
    }

    /// <summary>
    /// The old target is released first. HalfVector4 is tried first; if the device rejects it with
    /// an exception, an 8-bit Color target of the same size is used instead, which gives less depth
    /// precision.
    /// </summary>
    private void CreateShadowMap()
    {
        _shadowMap?.Dispose();

        SurfaceFormat surfaceFormat = SurfaceFormat.HalfVector4;
        try
        {
            _shadowMap = new RenderTarget2D(
                _device, _shadowMapSize, _shadowMapSize, false,
                surfaceFormat, DepthFormat.Depth24
            );
        }
        catch
        {
            surfaceFormat = SurfaceFormat.Color;
            _shadowMap = new RenderTarget2D(
                _device, _shadowMapSize, _shadowMapSize, false,
                surfaceFormat, DepthFormat.Depth24
            );
        }
    }

    /// <summary>
    /// On failure the effect is null, IsReady is false, and BeginShadowPass and RenderShipShadow do
    /// nothing.
    /// </summary>
    public void LoadContent(ContentManager content)
    {
        try
        {
            _shadowMapEffect = content.Load<Effect>("Effects/ShadowMap");
        }
        catch (Exception)
        {
            _shadowMapEffect = null;
        }
    }

    public void BeginShadowPass(Vector3 lightRayDirection, Vector3 focusPoint, float shadowSize = 200f)
    {
        if (_shadowMap == null || _shadowMapEffect == null) return;

        lightRayDirection = Vector3.Normalize(lightRayDirection);

        Vector3 lightEyePosition = focusPoint - lightRayDirection * _shadowFar * 0.5f;
        Vector3 lightTargetPosition = focusPoint;

        Vector3 upVector = Vector3.Up;
        // When the light is within about 8° of vertical (|dot| > 0.99), Up is nearly parallel to
        // the view direction and CreateLookAt would be degenerate, so Forward is used instead.
        if (Math.Abs(Vector3.Dot(lightRayDirection, Vector3.Up)) > 0.99f)
            upVector = Vector3.Forward;

        _lightViewMatrix = Matrix.CreateLookAt(lightEyePosition, lightTargetPosition, upVector);
        _lightProjectionMatrix = Matrix.CreateOrthographic(
            shadowSize, shadowSize, _shadowNear, _shadowFar);
        _lightViewProjectionMatrix = _lightViewMatrix * _lightProjectionMatrix;

        _device.SetRenderTarget(_shadowMap);
        // Clearing to white with depth 1 makes texels no ship covers read as farthest, meaning
        // unshadowed.
        _device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1f, 0);

        // These states are not saved; EndShadowPass sets fixed states rather than restoring the
        // caller's.
        _device.DepthStencilState = DepthStencilState.Default;
        _device.BlendState = BlendState.Opaque;
        _device.RasterizerState = RasterizerState.CullNone;
    }

    /// <summary>
    /// Reads the light matrix from the last BeginShadowPass; without one it is an all-zero matrix.
    /// The ship matrix is built relative to the camera position, so the focus point given to
    /// BeginShadowPass must be in that same space for the two to line up.
    /// </summary>
    public void RenderShipShadow(Voxels.Ship ship, Camera3D camera)
    {
        if (_shadowMapEffect == null)
        {
            return;
        }
        if (ship == null)
        {
            return;
        }

        Matrix shipWorldMatrix = ship.GetWorldMatrix(camera.WorldPosition);

        _shadowMapEffect.Parameters["LightViewProjection"]?.SetValue(_lightViewProjectionMatrix);

        foreach (var chunk in ship.Chunks.Values)
        {
            var mesh = chunk.Mesh;
            if (mesh == null) { continue; }
            if (!mesh.HasGeometry) { continue; }

            // Chunks are 16 blocks on a side, so chunk (1, 0, -2) is offset by (16, 0, -32) in
            // ship space before the ship transform is applied.
            Matrix chunkWorldMatrix = Matrix.CreateTranslation(new Vector3(
                chunk.ChunkCoord.X * 16,
                chunk.ChunkCoord.Y * 16,
                chunk.ChunkCoord.Z * 16)) * shipWorldMatrix;

            _shadowMapEffect.Parameters["World"]?.SetValue(chunkWorldMatrix);
            _device.SetVertexBuffer(mesh.VertexBuffer);
            _device.Indices = mesh.IndexBuffer;

            var technique = _shadowMapEffect.Techniques["ShadowMapTechnique"];
            if (technique == null)
            {
                continue;
            }
            foreach (var pass in technique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mesh.PrimitiveCount);
            }
        }
    }

    /// <summary>
    /// A null previousTarget returns drawing to the back buffer. Counter-clockwise culling is the
    /// device default.
    /// </summary>
    public void EndShadowPass(RenderTarget2D previousTarget)
    {
        _device.SetRenderTarget(previousTarget);
        _device.DepthStencilState = DepthStencilState.Default;
        _device.BlendState = BlendState.Opaque;
        _device.RasterizerState = RasterizerState.CullCounterClockwise;
    }

    /// <summary>
    /// The _disposed flag makes repeat calls harmless; only the shadow map target is released here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _shadowMap?.Dispose();
        _shadowMap = null;
    }
}
