using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Core;
using StarmadeRemake.World;

namespace StarmadeRemake.Rendering;

/// <summary>
/// Handles rendering of stars from galactic perspective.
/// Renders camera-facing disc billboards with a radial glow that grow when close,
/// scale with brightness, and are boosted while warping.
/// </summary>
public class GalaxyRenderer : IDisposable
{
    private readonly GraphicsDevice _device;
    private readonly BasicEffect _billboardEffect;
    
    // Billboard geometry (radial gradient disc)
    private VertexBuffer? _billboardVertexBuffer;
    private IndexBuffer? _billboardIndexBuffer;
    private int _starPrimitiveCount;

    // Rendering data
    private readonly List<StarRenderData> _farStars = new();
    private readonly List<StarRenderData> _mediumStars = new();
    private readonly List<StarRenderData> _nearStars = new();

    // Cached player position for rendering
    private DVector3 _playerGalaxyPosition;
    private bool _isWarping;

    /// <summary>
    /// Data for rendering a star.
    /// </summary>
    private struct StarRenderData
    {
        public StarData Star;
        public float DistanceLY;
        public DVector3 GalaxyPosition;
        public float Brightness;
    }

    public GalaxyRenderer(GraphicsDevice device)
    {
        _device = device;

        // Create billboard effect for star rendering
        _billboardEffect = new BasicEffect(device)
        {
            VertexColorEnabled = true,
            LightingEnabled = false,
            FogEnabled = false
        };

        // Create star billboard geometry
        CreateBillboardGeometry();
    }

    /// <summary>
    /// Creates a flat disc of concentric rings for star rendering.
    /// The vertex colors fade from a bright core to a dark rim, giving a soft glow.
    /// </summary>
    private void CreateBillboardGeometry()
    {
        // Ring radii and brightness from center to rim
        var ringRadii = new[] { 0f, 0.15f, 0.4f, 0.7f, 1f };
        // Intensity per ring matches ringRadii by index; the final zero makes the rim fade to
        // black, which under additive blending adds nothing.
        var ringIntensity = new[] { 1f, 0.9f, 0.5f, 0.2f, 0f };
        const int ringCount = 5;
        // Vertex count is 1 + (ringCount - 1) * segments = 49, well within the range of the 16-bit
        // indices used below.
        const int segments = 12;
        
        var vertices = new List<VertexPositionColor>();
        var indices = new List<short>();
        
        for (int ring = 0; ring < ringCount; ring++)
        {
            var radius = ringRadii[ring];
            var shade = (byte)(ringIntensity[ring] * 255f);
            var color = new Color(shade, shade, shade, (byte)255);

            if (ring == 0)
            {
                // Single center vertex
                vertices.Add(new VertexPositionColor(Vector3.Zero, color));
            }
            else
            {
                for (int seg = 0; seg < segments; seg++)
                {
                    var angle = seg * MathHelper.TwoPi / segments;
                    var x = MathF.Cos(angle) * radius;
                    var y = MathF.Sin(angle) * radius;
                    vertices.Add(new VertexPositionColor(new Vector3(x, y, 0f), color));
                }
            }
        }
        
        // Triangle fan from the center vertex to the first ring
        for (int seg = 0; seg < segments; seg++)
        {
            // Wraps the last segment back to the first so the fan closes without a gap.
            int next = (seg + 1) % segments;
            indices.Add((short)0);
            indices.Add((short)(1 + seg));
            indices.Add((short)(1 + next));
        }
        
        // Quads between consecutive rings
        for (int ring = 1; ring < ringCount - 1; ring++)
        {
            // Vertex 0 is the centre and each ring adds a block of `segments` vertices, so ring r
            // starts at 1 + (r - 1) * segments.
            int inner = 1 + (ring - 1) * segments;
            int outer = 1 + ring * segments;

            for (int seg = 0; seg < segments; seg++)
            {
                int next = (seg + 1) % segments;

                indices.Add((short)(inner + seg));
                indices.Add((short)(outer + seg));
                indices.Add((short)(outer + next));

                indices.Add((short)(inner + seg));
                indices.Add((short)(outer + next));
                indices.Add((short)(inner + next));
            }
        }

        // Create buffers
        _billboardVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionColor), vertices.Count, BufferUsage.WriteOnly);
        _billboardVertexBuffer.SetData(vertices.ToArray());

        _billboardIndexBuffer = new IndexBuffer(_device, IndexElementSize.SixteenBits, indices.Count, BufferUsage.WriteOnly);
        _billboardIndexBuffer.SetData(indices.ToArray());

        // Fan gives 12 triangles and three ring bands give 72, so 84 triangles per star.
        _starPrimitiveCount = indices.Count / 3;
    }

    /// <summary>
    /// Updates star visibility and catalogs stars by distance category.
    /// </summary>
    public void Update(Galaxy galaxy, Vector3 playerGalaxyPosition, float deltaTime)
    {
        // Kept for Draw, which positions stars relative to this same point.
        _playerGalaxyPosition = new DVector3(playerGalaxyPosition);
        _isWarping = galaxy.IsWarping;

        _farStars.Clear();
        _mediumStars.Clear();
        _nearStars.Clear();

        // All render distance constants are defined once in GalaxyRenderSettings.

        var stars = galaxy.GetStarsNear(playerGalaxyPosition, GalaxyRenderSettings.MaxRenderDistance);

        foreach (var star in stars)
        {
            var starPos = new DVector3(star.GalaxyPosition);
            var distanceLY = (float)DVector3.Distance(starPos, _playerGalaxyPosition);

            // Cull stars too close (will be rendered in 3D)
            // NOTE: Use only DISTANCE to determine near field, NOT warp state!
            // When close to a star, consecutive frames must keep it in near field.
            if (star == galaxy.ActiveStar && distanceLY < GalaxyRenderSettings.NearStarDistance)
                continue;

            // Calculate apparent brightness based on inverse square law.
            // We keep a base falloff but then clamp into a moderate range so the
            // galaxy shows a noticeable gradient near the clusters while still
            // remaining readable even with tens of thousands of stars.
            var brightness = star.GetApparentBrightness(distanceLY) * 100f;
            // With the multiply by 100, an apparent brightness of 0.01 maps to 1.0; results below
            // 0.003 floor at 0.3 and above 0.02 cap at 2.
            brightness = MathHelper.Clamp(brightness, GalaxyRenderSettings.MinBrightness, GalaxyRenderSettings.MaxBrightness);

            var renderData = new StarRenderData
            {
                Star = star,
                DistanceLY = distanceLY,
                GalaxyPosition = starPos,
                Brightness = brightness
            };

            if (distanceLY < GalaxyRenderSettings.NearStarDistance)
            {
                _nearStars.Add(renderData);
            }
            else if (distanceLY < GalaxyRenderSettings.MediumStarMinDistance)
            {
                if (_mediumStars.Count < GalaxyRenderSettings.MaxMediumStars)
                {
                    _mediumStars.Add(renderData);
                }
            }
            else
            {
                if (_farStars.Count < GalaxyRenderSettings.MaxFarStars)
                {
                    _farStars.Add(renderData);
                }
            }
        }
    }

    /// <summary>
    /// Renders all galaxy stars from the current galactic position.
    /// Far and medium stars are rendered as camera-facing disc billboards.
    /// </summary>
    public void Draw(Galaxy galaxy, Camera3D camera)
    {
        // Save render state
        var depthState = _device.DepthStencilState;
        // The previous states are restored at the end so that later draws are not left with
        // additive blending and no culling.
        var blendState = _device.BlendState;
        var rasterState = _device.RasterizerState;

        // Configure for star rendering
        _device.DepthStencilState = DepthStencilState.DepthRead; // Stars are behind other galaxy features
        _device.BlendState = BlendState.Additive; // Glowing stars
        // Billboards are flat discs, and CullNone avoids losing them if their winding appears
        // reversed after the basis flip.
        _device.RasterizerState = RasterizerState.CullNone;

        // Draw far stars (mesh rendering)
        DrawStars(_farStars, camera, GalaxyRenderSettings.FarStarSizeMultiplier);

        // Draw medium stars (mesh rendering)
        DrawStars(_mediumStars, camera, GalaxyRenderSettings.MediumStarSizeMultiplier);

        // Restore render state
        _device.DepthStencilState = depthState;
        _device.BlendState = blendState;
        _device.RasterizerState = rasterState;
    }

    /// <summary>
    /// Draws a batch of stars as camera-facing gradient disc billboards.
    /// </summary>
    private void DrawStars(List<StarRenderData> stars, Camera3D camera, float sizeMultiplier)
    {
        // Also returns when the vertex buffer is absent, so a star is never drawn without its
        // geometry.
        if (stars.Count == 0 || _billboardVertexBuffer == null)
            return;

        // Set up vertex buffer for star mesh rendering (all stars share same geometry)
        _device.SetVertexBuffer(_billboardVertexBuffer);
        _device.Indices = _billboardIndexBuffer;

        // Get camera vectors
        var camUp = camera.Up;
        var camRight = camera.Right;
        var camWorldPos = camera.WorldPosition;

        foreach (var star in stars)
        {
            // Calculate star position relative to camera using DOUBLE precision
            // This prevents jittering when stars are far away and camera rotates
            var deltaPos = (star.GalaxyPosition - _playerGalaxyPosition) * GalaxyRenderSettings.StarVisualScale;

            // Convert to float ONLY after subtracting camera position (keeps precision)
            var position = deltaPos.ToRelativeVector3(camWorldPos);

            // Calculate star size
            var size = CalculateStarSize(star, sizeMultiplier);

            // Calculate alpha
            var alpha = CalculateStarAlpha(star);

            // Get star color with brightness boost
            var color = GetStarColor(star);

            // Calculate billboard transformation matrix
            var billboardMatrix = CreateBillboardMatrix(position, camRight, camUp, size);

            // Apply effect parameters
            _billboardEffect.World = billboardMatrix;
            _billboardEffect.View = camera.ViewMatrix;
            _billboardEffect.Projection = camera.ProjectionMatrix;
            _billboardEffect.DiffuseColor = color.ToVector3();
            _billboardEffect.Alpha = alpha;

            // Draw star mesh
            foreach (var pass in _billboardEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(
                    PrimitiveType.TriangleList,
                    0,
                    0,
                    _starPrimitiveCount
                );
            }
        }
    }
    private float CalculateStarSize(StarRenderData star, float categoryMultiplier)
    {
        // Base size from category
        var size = GalaxyRenderSettings.BaseStarSize * categoryMultiplier;

        // Scale with brightness/luminosity
        // Brighter stars appear larger
        size *= 1f + (star.Brightness - 1f) * GalaxyRenderSettings.BrightnessToSizeScale;

        // Scale slightly with distance to make far stars visible
        // Farther stars need slightly larger size to be seen
        var distanceScale = star.DistanceLY * GalaxyRenderSettings.StarVisualScale;
        // With StarVisualScale 1000 this adds 1 per light-year, so stars reach the 3x cap from 2
        // ly onward.
        var distanceSizeMultiplier = MathHelper.Clamp(1f + distanceScale / 1000f, 1f, 3f);
        size *= distanceSizeMultiplier;

        // During warp, keep stars visible (boost them slightly)
        if (_isWarping)
        {
            // Takes effect only while warping, and the result still passes through the final
            // clamp.
            size *= GalaxyRenderSettings.WarpBrightnessBoost;
        }

        // Clamp final size to reasonable range
        return MathHelper.Clamp(size, GalaxyRenderSettings.MinStarSize, GalaxyRenderSettings.MaxStarSize);
    }

    /// <summary>
    /// Calculates star alpha/transparency with distance fade.
    /// Stars fade toward the horizon for depth perception.
    /// </summary>
    private float CalculateStarAlpha(StarRenderData star)
    {
        // Base alpha from brightness
        var alpha = GalaxyRenderSettings.BaseAlpha + (star.Brightness - 1f) * 0.2f;

        // Distance fade: fade stars as they approach the maximum distance
        var distanceFade = 1f - (star.DistanceLY / GalaxyRenderSettings.MaxRenderDistance) * 0.3f;

        // For example brightness 2 at 250 ly gives 1.2 * 0.85 = 1.02, which clamps to 1.
        return MathHelper.Clamp(alpha * distanceFade, GalaxyRenderSettings.MinAlpha, GalaxyRenderSettings.MaxAlpha);
    }

    /// <summary>
    /// Gets display color from star's spectral classification with brightness modulation.
    /// </summary>
    private Color GetStarColor(StarRenderData star)
    {
        // ColorBoost 2.5 times a brightness from 0.3 to 2 gives a multiplier of 0.75 to 5, so many
        // channels saturate at 255 in the clamps below.
        var boost = (_isWarping ? star.Brightness * GalaxyRenderSettings.WarpBrightnessBoost : star.Brightness) * GalaxyRenderSettings.ColorBoost;
        byte r = (byte)Math.Clamp((int)(star.Star.Color.R * boost), 0, 255);
        byte g = (byte)Math.Clamp((int)(star.Star.Color.G * boost), 0, 255);
        byte b = (byte)Math.Clamp((int)(star.Star.Color.B * boost), 0, 255);
        return new Color(r, g, b, (byte)255);
    }

    /// <summary>
    /// Creates a billboard transformation matrix to orient star mesh toward camera.
    /// </summary>
    private Matrix CreateBillboardMatrix(Vector3 position, Vector3 camRight, Vector3 camUp, float size)
    {
        // Create basis vectors scaled by star size
        var scaledRight = camRight * size;
        var scaledUp = camUp * size;
        // Forward is built from right and up so the disc's normal points along the camera axis;
        // its sign does not matter since culling is off.
        var scaledForward = Vector3.Cross(camRight, camUp) * size;

        // Build world matrix
        return new Matrix(
            scaledRight.X, scaledRight.Y, scaledRight.Z, 0,
            scaledUp.X, scaledUp.Y, scaledUp.Z, 0,
            scaledForward.X, scaledForward.Y, scaledForward.Z, 0,
            position.X, position.Y, position.Z, 1
        );
    }

    /// <summary>
    /// Returns the nearest star to player for system entry consideration.
    /// </summary>
    public (StarData? Star, float DistanceLY) GetNearestVisibleStar()
    {
        StarData? nearest = null;
        float nearestDist = float.MaxValue;

        // Only near and medium stars are considered; if both lists are empty the result is (null,
        // float.MaxValue).
        foreach (var star in _nearStars)
        {
            if (star.DistanceLY < nearestDist)
            {
                nearestDist = star.DistanceLY;
                nearest = star.Star;
            }
        }

        // Only the stars that fit under the medium cap are searched, so a closer star dropped by
        // the cap is never returned.
        foreach (var star in _mediumStars)
        {
            if (star.DistanceLY < nearestDist)
            {
                nearestDist = star.DistanceLY;
                nearest = star.Star;
            }
        }

        return (nearest, nearestDist);
    }

    public void Dispose()
    {
        _billboardEffect?.Dispose();
        _billboardVertexBuffer?.Dispose();
        _billboardIndexBuffer?.Dispose();
        GC.SuppressFinalize(this);
    }
}
