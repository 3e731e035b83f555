using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.World;

namespace StarmadeRemake.Rendering;

/// <summary>
/// Renders nebula skyboxes with shader-based volumetric clouds,
/// with a simple billboard fallback when the shader is unavailable.
/// </summary>
public class NebulaRenderer : IDisposable
{
    private readonly GraphicsDevice _device;
    private Effect? _nebulaShader;
    /// <summary>
    /// This stays false until LoadContent succeeds, so Draw uses the billboard fallback before
    /// loading or when the shader fails.
    /// </summary>
    private bool _useShaders;

    // Skybox geometry (inverted sphere)
    private VertexBuffer? _skyboxVertexBuffer;
    private IndexBuffer? _skyboxIndexBuffer;
    private int _skyboxPrimitiveCount;

    // Fallback rendering
    private BasicEffect _fallbackEffect;
    private Texture2D _fallbackTexture;

    // Time for animation
    private float _time;

    public NebulaRenderer(GraphicsDevice device)
    {
        _device = device;

        // Initialize fallback rendering
        _fallbackEffect = new BasicEffect(device)
        {
            VertexColorEnabled = true,
            LightingEnabled = false,
            TextureEnabled = false
        };

        // Create fallback gradient texture
        _fallbackTexture = new Texture2D(device, 64, 64);
        // The texture holds a white radial falloff that is 1 at the center and 0 at radius 32. It
        // is squared for a softer edge, e.g. halfway out it is 0.25.
        var pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                float dist = Vector2.Distance(new Vector2(x, y), new Vector2(32, 32)) / 32f;
                float alpha = MathHelper.Clamp(1f - dist, 0f, 1f);
                alpha = MathF.Pow(alpha, 2f);
                pixels[x + y * 64] = new Color(1f, 1f, 1f, alpha);
            }
        }
        _fallbackTexture.SetData(pixels);

        // Create skybox geometry
        CreateSkyboxGeometry();
    }

    /// <summary>
    /// Load shader content.
    /// </summary>
    public void LoadContent(ContentManager content)
    {
        try
        {
            // Any load failure switches to the fallback instead of stopping startup.
            _nebulaShader = content.Load<Effect>("Effects/NebulaShader");
            _useShaders = true;
        }
        catch (Exception)
        {
            _useShaders = false;
        }
    }

    /// <summary>
    /// Create inverted sphere geometry for skybox rendering.
    /// </summary>
    private void CreateSkyboxGeometry()
    {
        // The 33x17 grid gives 561 vertices, well within the 16-bit index range; raising the
        // segment counts past about 32767 vertices would overflow the short indices.
        int horizontalSegments = 32;
        int verticalSegments = 16;
        float radius = 1f;

        var vertices = new List<VertexPositionNormalTexture>();
        var indices = new List<short>();

        for (int v = 0; v <= verticalSegments; v++)
        {
            float phi = MathF.PI * v / verticalSegments;
            float y = MathF.Cos(phi);
            float ringRadius = MathF.Sin(phi);

            // The seam column is duplicated (h runs to the segment count), so U can reach 1
            // without wrapping back to 0.
            for (int h = 0; h <= horizontalSegments; h++)
            {
                float theta = MathF.PI * 2f * h / horizontalSegments;
                float x = ringRadius * MathF.Cos(theta);
                float z = ringRadius * MathF.Sin(theta);

                var position = new Vector3(x, y, z) * radius;
                // The normals point inward because the sphere is viewed from inside.
                var normal = -Vector3.Normalize(position); // Inverted normals
                var texCoord = new Vector2((float)h / horizontalSegments, (float)v / verticalSegments);

                vertices.Add(new VertexPositionNormalTexture(position, normal, texCoord));
            }
        }

        // Generate indices (inverted winding for inside-out sphere)
        for (int v = 0; v < verticalSegments; v++)
        {
            for (int h = 0; h < horizontalSegments; h++)
            {
                // Each ring has horizontalSegments + 1 vertices, so next is the same column one
                // ring down.
                int current = v * (horizontalSegments + 1) + h;
                int next = current + horizontalSegments + 1;

                // Each quad becomes two triangles. Draw disables culling, so the winding does not
                // hide faces.
                indices.Add((short)current);
                indices.Add((short)(current + 1));
                indices.Add((short)next);

                indices.Add((short)(current + 1));
                indices.Add((short)(next + 1));
                indices.Add((short)next);
            }
        }

        _skyboxVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionNormalTexture),
            vertices.Count, BufferUsage.WriteOnly);
        _skyboxVertexBuffer.SetData(vertices.ToArray());

        _skyboxIndexBuffer = new IndexBuffer(_device, IndexElementSize.SixteenBits,
            indices.Count, BufferUsage.WriteOnly);
        _skyboxIndexBuffer.SetData(indices.ToArray());

        // With 32x16 quads, this is 1024 triangles.
        _skyboxPrimitiveCount = indices.Count / 3;
    }

    /// <summary>
    /// Update time for animation.
    /// </summary>
    public void Update(float deltaTime)
    {
        _time += deltaTime;
    }

    /// <summary>
    /// Returns the nebula that the viewer is inside and that gives the strongest
    /// tint effect at the viewer's galaxy position, or null if none contains the viewer.
    /// </summary>
    public NebulaLocalEffect? GetLocalEffect(List<NebulaData>? nebulae, Vector3 viewerGalaxyPosition)
    {
        if (nebulae == null || nebulae.Count == 0) return null;

        NebulaLocalEffect? best = null;
        foreach (var nebula in nebulae)
        {
            float containment = nebula.GetContainment(viewerGalaxyPosition);
            // Nebulae that do not contain the viewer never produce an effect, so the result is
            // null outside all nebulae.
            if (containment <= 0f) continue;

            // Effect strength scales with containment AND nebula intensity, so dim wisps
            // barely tint while bright clouds dominate.
            float strength = containment
                             * (0.5f + nebula.Density * 0.6f)
                             * (0.6f + nebula.Brightness * 0.5f);

            // Tint blends the nebula's tri-color palette, weighted toward the secondary color.
            var tint = Color.Lerp(nebula.PrimaryColor, nebula.SecondaryColor, 0.4f);
            tint = Color.Lerp(tint, nebula.AccentColor, 0.15f);

            // Ties keep the earlier nebula in list order.
            if (best == null || strength > best.Value.Strength)
            {
                best = new NebulaLocalEffect
                {
                    Nebula = nebula,
                    Tint = tint,
                    Strength = MathHelper.Clamp(strength, 0f, 1.25f)
                };
            }
        }

        return best;
    }

    /// <summary>
    /// Draw all nebulae as skybox.
    /// </summary>
    public void Draw(List<NebulaData>? nebulae, Vector3 viewerGalaxyPosition, Camera3D camera)
    {
        if (nebulae == null || nebulae.Count == 0)
            return;

        // Save render state
        var prevBlendState = _device.BlendState;
        var prevDepthState = _device.DepthStencilState;
        var prevRasterizer = _device.RasterizerState;

        // Setup for skybox rendering: non-premultiplied alpha blending, no depth, no culling.
        _device.BlendState = BlendState.NonPremultiplied;
        // Depth is off so the far-scaled sky sphere or quad is not clipped by scene depth and does
        // not write depth itself. Nebulae are blended in list order.
        _device.DepthStencilState = DepthStencilState.None;
        // Culling is disabled because the sphere is drawn from inside.
        _device.RasterizerState = RasterizerState.CullNone;

        foreach (var nebula in nebulae)
        {
            // Get direction to nebula
            var direction = nebula.GetDirection(viewerGalaxyPosition);
            float angularSize = nebula.GetAngularSize(viewerGalaxyPosition);
            float containment = nebula.GetContainment(viewerGalaxyPosition);

            // Skip nebulae too small to see, and cap the angular size so a nebula
            // does not fill the whole screen; the cap is larger when the viewer is inside.
            if (angularSize < 0.005f) continue;

            // Outside a nebula, the size is capped at 0.35; inside, the cap rises to 2.0, large
            // enough to surround the viewer.
            float maxAngularSize = containment > 0.01f ? 2.0f : 0.35f;
            angularSize = MathF.Min(angularSize, maxAngularSize);

            // Smoothly interpolate toward the capped size when the viewer is inside
            // the nebula to avoid a visual "pop".
            if (containment > 0.01f) {
                // At full containment, the size moves 60% of the way to the 2.0 cap.
                angularSize = MathHelper.Lerp(angularSize, maxAngularSize, containment * 0.6f);
            }

            if (_useShaders && _nebulaShader != null)
            {
                DrawNebulaWithShader(nebula, direction, angularSize, camera);
            }
            else
            {
                DrawNebulaFallback(nebula, direction, angularSize, camera);
            }
        }

        // Restore render state
        _device.BlendState = prevBlendState;
        _device.DepthStencilState = prevDepthState;
        _device.RasterizerState = prevRasterizer;
    }

    /// <summary>
    /// Draw nebula using shader effects.
    /// </summary>
    private void DrawNebulaWithShader(NebulaData nebula, Vector3 direction, float angularSize, Camera3D camera)
    {
        if (_nebulaShader == null) return;

        // Create skybox transform (always centered on camera)
        var world = Matrix.CreateScale(camera.FarPlane * 0.9f) *
                    Matrix.CreateTranslation(Vector3.Zero);

        // Set shader parameters
        _nebulaShader.Parameters["World"]?.SetValue(world);
        _nebulaShader.Parameters["View"]?.SetValue(camera.ViewMatrix);
        _nebulaShader.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);
        _nebulaShader.Parameters["CameraPosition"]?.SetValue(Vector3.Zero);

        _nebulaShader.Parameters["NebulaCenter"]?.SetValue(direction);
        _nebulaShader.Parameters["NebulaAngularSize"]?.SetValue(angularSize);
        // Stretch axis points from the nebula toward its anchor star; without an
        // anchor star the view direction is used.
        Vector3 stretchDir = direction;
        // A zero anchor position means there is no anchor star.
        if (nebula.AnchorStarGalaxyPosition != Vector3.Zero) {
            var rawStretch = Vector3.Normalize(nebula.AnchorStarGalaxyPosition - nebula.GalaxyPosition);
            if (rawStretch.LengthSquared() > 1e-4f) stretchDir = Vector3.Normalize(rawStretch);
        }
        _nebulaShader.Parameters["NebulaStretchDir"]?.SetValue(stretchDir);

        _nebulaShader.Parameters["PrimaryColor"]?.SetValue(nebula.PrimaryColor.ToVector3());
        _nebulaShader.Parameters["SecondaryColor"]?.SetValue(nebula.SecondaryColor.ToVector3());
        _nebulaShader.Parameters["AccentColor"]?.SetValue(nebula.AccentColor.ToVector3());

        _nebulaShader.Parameters["Density"]?.SetValue(nebula.Density);
        _nebulaShader.Parameters["Turbulence"]?.SetValue(nebula.Turbulence);
        _nebulaShader.Parameters["Brightness"]?.SetValue(nebula.Brightness);
        _nebulaShader.Parameters["Time"]?.SetValue(_time);
        _nebulaShader.Parameters["NebulaSeed"]?.SetValue(nebula.Seed);
        _nebulaShader.Parameters["NebulaType"]?.SetValue((int)nebula.Type);

        // The technique name must match the one in the NebulaShader effect file.
        _nebulaShader.CurrentTechnique = _nebulaShader.Techniques["Nebula"];

        _device.SetVertexBuffer(_skyboxVertexBuffer);
        _device.Indices = _skyboxIndexBuffer;

        foreach (var pass in _nebulaShader.CurrentTechnique.Passes)
        {
            pass.Apply();
            // The whole sphere is redrawn once per nebula per pass; the shader uses the direction
            // and angular size to decide where the cloud appears.
            _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _skyboxPrimitiveCount);
        }
    }

    /// <summary>
    /// Fallback nebula rendering (simple colored quad).
    /// </summary>
    private void DrawNebulaFallback(NebulaData nebula, Vector3 direction, float angularSize, Camera3D camera)
    {
        // The quad sits at 80% of the far plane, in front of the shader sphere distance, so it is
        // not clipped.
        float dist = camera.FarPlane * 0.8f;
        var center = direction * dist;
        // The width is twice the tangent of the angle times the distance. Example: an angle of
        // 0.35 at distance 800 gives about 0.365 x 800 x 2 ≈ 584 units. An angular size near pi/2
        // makes the tangent grow without limit.
        float quadSize = MathF.Tan(angularSize) * dist * 2f;

        // Calculate perpendicular vectors for quad
        var right = Vector3.Cross(direction, Vector3.Up);
        // When the direction is almost straight up or down, the cross product with Up nearly
        // vanishes, so Right is used instead.
        if (right.LengthSquared() < 0.001f)
            right = Vector3.Cross(direction, Vector3.Right);
        right = Vector3.Normalize(right);

        // Right and direction are perpendicular unit vectors, so up is already unit length.
        var up = Vector3.Cross(right, direction);
        right *= quadSize * 0.5f;
        up *= quadSize * 0.5f;

        // Vertices for billboard quad (triangle strip order)
        var vertices = new VertexPositionColor[4];
        var baseColor = nebula.PrimaryColor * nebula.Brightness * 0.5f;
        // Alpha is set to density x 100, so a density of 1 gives alpha 100 out of 255. The
        // NonPremultiplied blend state set in Draw applies that alpha.
        baseColor.A = (byte)(nebula.Density * 100);

        // The vertices are in triangle strip order for two triangles; the winding does not matter
        // because culling is off.
        vertices[0] = new VertexPositionColor(center - right - up, baseColor);
        vertices[1] = new VertexPositionColor(center + right - up, baseColor);
        vertices[2] = new VertexPositionColor(center - right + up, baseColor);
        vertices[3] = new VertexPositionColor(center + right + up, baseColor);

        _fallbackEffect.World = Matrix.Identity;
        _fallbackEffect.View = camera.ViewMatrix;
        _fallbackEffect.Projection = camera.ProjectionMatrix;

        foreach (var pass in _fallbackEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            _device.DrawUserPrimitives(PrimitiveType.TriangleStrip, vertices, 0, 2);
        }
    }

    public void Dispose()
    {
        // The shader is loaded through ContentManager and is not disposed here.
        _skyboxVertexBuffer?.Dispose();
        _skyboxIndexBuffer?.Dispose();
        _fallbackEffect?.Dispose();
        _fallbackTexture?.Dispose();
    }

    /// <summary>
    /// Describes the nebula that tints nearby rendering when the viewer is inside it.
    /// Returned by <see cref="GetLocalEffect"/>.
    /// </summary>
    public struct NebulaLocalEffect
    {
        /// <summary>
        /// This holds the winning nebula so callers can read its other properties.
        /// </summary>
        public NebulaData Nebula;
        /// <summary>Tri-color blend representing this nebula's mid-tone color.</summary>
        public Color Tint;
        /// <summary>0 (no nearby nebula) → up to 1.25 (deep inside a bright nebula).</summary>
        public float Strength;
    }
}
