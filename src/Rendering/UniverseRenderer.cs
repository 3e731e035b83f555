/*
 * Draws distant galaxies as camera-facing discs. Update collects the galaxies within range of the
 * player's universe position, skips the one the player is in, computes distance and clamped
 * brightness, and keeps the nearest ones ordered from far to near. Draw then renders each as a
 * shared 81-vertex disc mesh, placed and scaled by a billboard matrix. Size, alpha, tilt
 * flattening and tint are worked out per galaxy on each draw, and device states are restored
 * afterwards. UniverseRenderSettings holds the static tuning values both steps read.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.World;

namespace StarmadeRemake.Rendering
{
    /// <summary>
    /// Global tuning values. Distances are in the same units as DistanceMpc, and GalaxyVisualScale
    /// turns those offsets into render units.
    /// </summary>
    public static class UniverseRenderSettings
    {
        public static int MaxVisibleGalaxies = 200;
        public static float NearGalaxyDistance = 1f;
        public static float MediumGalaxyDistance = 20f;
        /// <summary>
        /// Used both as the search radius in Update and as the distance where fade-out reaches its
        /// floor in DrawGalaxy.
        /// </summary>
        public static float MaxRenderDistance = 100f;
        public static float BaseGalaxySize = 500f;
        public static float MinGalaxySize = 20f;
        public static float MaxGalaxySize = 2000f;
        public static float GalaxyVisualScale = 5000f;
        public static float BaseBrightness = 1.5f;
        public static float MinBrightness = 0.3f;
        public static float MaxBrightness = 3f;
        public static float BaseAlpha = 0.9f;
        public static float MinAlpha = 0.3f;
    }

    public class UniverseRenderer : IDisposable
    {
        private readonly GraphicsDevice _device;
        private readonly BasicEffect _billboardEffect;
        
        private VertexBuffer _spiralVertexBuffer;
        private VertexBuffer _ellipticalVertexBuffer;
        private IndexBuffer _galaxyIndexBuffer;
        /// <summary>
        /// 144 once the mesh is built: 16 center triangles plus 4 ring bands of 32.
        /// </summary>
        private int _galaxyPrimitiveCount;
        
        /// <summary>
        /// Copied from the universe on each Update; relative galaxy positions are measured from it.
        /// </summary>
        private Vector3 _playerUniversePosition;
        private readonly List<GalaxyRenderData> _visibleGalaxies = new List<GalaxyRenderData>();
        
        private struct GalaxyRenderData
        {
            public GalaxyData Galaxy;
            public float DistanceMpc;
            public Vector3 RelativePosition;
            public float Brightness;
        }
        
        public UniverseRenderer(GraphicsDevice device)
        {
            _device = device;
            
            _billboardEffect = new BasicEffect(device)
            {
                VertexColorEnabled = true,
                LightingEnabled = false,
                FogEnabled = false
            };
            
            CreateGalaxyGeometry();
        }
        
        /// <summary>
        /// Builds a unit-radius disc: one center vertex and five rings of 16. The vertex gray level
        /// falls from 1 at the center to 0 at the rim, so under additive blending the edge adds
        /// nothing.
        /// </summary>
        private void CreateGalaxyGeometry()
        {
            float[] radii = { 0f, 0.1f, 0.3f, 0.6f, 0.85f, 1f };
            float[] brightness = { 1f, 0.95f, 0.7f, 0.4f, 0.15f, 0f };
            
            var vertices = new List<VertexPositionColor>();
            var indices = new List<short>();
            
            for (int ring = 0; ring <= 5; ring++)
            {
                float r = radii[ring];
                // Only RGB carries the falloff, with alpha fixed at 255; BasicEffect multiplies
                // this vertex color by DiffuseColor.
                byte bright = (byte)(brightness[ring] * 255);
                Color color = new Color(bright, bright, bright, (byte)255);
                
                if (ring == 0)
                {
                    vertices.Add(new VertexPositionColor(Vector3.Zero, color));
                }
                else
                {
                    for (int i = 0; i < 16; i++)
                    {
                        float angle = i * MathHelper.TwoPi / 16f;
                        float x = MathF.Cos(angle) * r;
                        float y = MathF.Sin(angle) * r;
                        vertices.Add(new VertexPositionColor(new Vector3(x, y, 0), color));
                    }
                }
            }
            
            // Triangle fan from the center vertex 0 to ring 1, which occupies vertices 1 to 16.
            for (int i = 0; i < 16; i++)
            {
                int next = (i + 1) % 16;
                indices.Add(0);
                indices.Add((short)(1 + i));
                indices.Add((short)(1 + next));
            }
            
            // Ring r starts at vertex 1 + (r - 1) * 16; for example, ring=1 joins vertices 1 to 16
            // with 17 to 32 using two triangles per segment.
            for (int ring = 1; ring < 5; ring++)
            {
                int innerStart = 1 + (ring - 1) * 16;
                int outerStart = 1 + ring * 16;
                
                for (int i = 0; i < 16; i++)
                {
                    int next = (i + 1) % 16;
                    
                    indices.Add((short)(innerStart + i));
                    indices.Add((short)(outerStart + i));
                    indices.Add((short)(outerStart + next));
                    
                    indices.Add((short)(innerStart + i));
                    indices.Add((short)(outerStart + next));
                    indices.Add((short)(innerStart + next));
                }
            }
            
            _spiralVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionColor), vertices.Count, BufferUsage.WriteOnly);
            _spiralVertexBuffer.SetData(vertices.ToArray());
            // Both names refer to one buffer; Dispose compares them so it is released only once.
            _ellipticalVertexBuffer = _spiralVertexBuffer;
            
            _galaxyIndexBuffer = new IndexBuffer(_device, IndexElementSize.SixteenBits, indices.Count, BufferUsage.WriteOnly);
            _galaxyIndexBuffer.SetData(indices.ToArray());
            _galaxyPrimitiveCount = indices.Count / 3;
        }
        
        public void Update(Universe universe, float deltaTime)
        {
            _playerUniversePosition = universe.PlayerUniversePosition;
            _visibleGalaxies.Clear();
            
            foreach (var galaxy in universe.GetGalaxiesNear(_playerUniversePosition, UniverseRenderSettings.MaxRenderDistance))
            {
                // The galaxy the player is currently in is excluded from the backdrop.
                if (galaxy == universe.CurrentGalaxyData)
                    continue;
                
                float distanceMpc = Vector3.Distance(galaxy.UniversePosition, _playerUniversePosition);
                
                float brightness = galaxy.GetApparentBrightness(distanceMpc) * UniverseRenderSettings.BaseBrightness;
                brightness = MathHelper.Clamp(brightness, UniverseRenderSettings.MinBrightness, UniverseRenderSettings.MaxBrightness);
                
                // The offset is multiplied by GalaxyVisualScale; a difference of 0.1 becomes 500
                // render units.
                Vector3 relativePos = (galaxy.UniversePosition - _playerUniversePosition) * UniverseRenderSettings.GalaxyVisualScale;
                
                _visibleGalaxies.Add(new GalaxyRenderData
                {
                    Galaxy = galaxy,
                    DistanceMpc = distanceMpc,
                    RelativePosition = relativePos,
                    Brightness = brightness
                });
            }
            
            // Sorted farthest first, so RemoveRange from index 0 drops the farthest galaxies and
            // the draw order runs from far to near.
            _visibleGalaxies.Sort((a, b) => b.DistanceMpc.CompareTo(a.DistanceMpc));
            
            if (_visibleGalaxies.Count > UniverseRenderSettings.MaxVisibleGalaxies)
            {
                _visibleGalaxies.RemoveRange(0, _visibleGalaxies.Count - UniverseRenderSettings.MaxVisibleGalaxies);
            }
        }
        
        public void Draw(Universe universe, Camera3D camera)
        {
            if (_visibleGalaxies.Count == 0 || _spiralVertexBuffer == null)
                return;
            
            // Device states are saved here and restored at the end, unlike renderers that reset to
            // defaults.
            var oldDepthState = _device.DepthStencilState;
            var oldBlendState = _device.BlendState;
            var oldRasterizer = _device.RasterizerState;
            
            _device.DepthStencilState = DepthStencilState.DepthRead;
            _device.BlendState = BlendState.Additive;
            _device.RasterizerState = RasterizerState.CullNone;
            
            // Every galaxy reuses the same disc buffers; only the effect settings change per
            // galaxy.
            _device.SetVertexBuffer(_spiralVertexBuffer);
            _device.Indices = _galaxyIndexBuffer;
            
            Vector3 camUp = camera.Up;
            Vector3 camRight = camera.Right;
            
            foreach (var data in _visibleGalaxies)
            {
                DrawGalaxy(data, camera, camRight, camUp);
            }
            
            _device.DepthStencilState = oldDepthState;
            _device.BlendState = oldBlendState;
            _device.RasterizerState = oldRasterizer;
        }
        
        private void DrawGalaxy(GalaxyRenderData data, Camera3D camera, Vector3 camRight, Vector3 camUp)
        {
            GalaxyData galaxy = data.Galaxy;
            
            float apparentSize = galaxy.GetApparentSize(data.DistanceMpc);
            // Clamped to 20 to 2000 before the type multiplier, so ellipticals can reach 2400 and
            // dwarfs go down to 10.
            float size = UniverseRenderSettings.BaseGalaxySize * apparentSize;
            size = MathHelper.Clamp(size, UniverseRenderSettings.MinGalaxySize, UniverseRenderSettings.MaxGalaxySize);
            size *= galaxy.Type switch
            {
                GalaxyType.Elliptical => 1.2f,
                GalaxyType.Dwarf => 0.5f,
                _ => 1f
            };
            
            // Fades linearly with distance: at 50 the alpha is 0.45, and at 80 it would be 0.18
            // but is floored at 0.3.
            float distanceRatio = 1f - (data.DistanceMpc / UniverseRenderSettings.MaxRenderDistance);
            float alpha = UniverseRenderSettings.BaseAlpha * distanceRatio;
            alpha = MathF.Max(alpha, UniverseRenderSettings.MinAlpha);
            
            Color galaxyColor = GetGalaxyColor(galaxy, data.Brightness);
            
            Vector3 adjustedRight = camRight;
            Vector3 adjustedUp = camUp;
            
            // Tilt is compared with PiOver2; a tilt of PiOver2 scales the up axis to 0.3 and
            // squashes the disc vertically.
            if (galaxy.TiltAngle != 0)
            {
                float tiltFactor = MathF.Abs(galaxy.TiltAngle) / MathHelper.PiOver2;
                float viewPerspective = 1f - (tiltFactor * 0.7f);
                adjustedUp *= viewPerspective;
            }
            
            // The unit disc's x and y axes are scaled by size along the camera axes, so it always
            // faces the viewer.
            Matrix world = CreateBillboardMatrix(data.RelativePosition, adjustedRight * size, adjustedUp * size);
            
            _billboardEffect.World = world;
            _billboardEffect.View = camera.ViewMatrix;
            _billboardEffect.Projection = camera.ProjectionMatrix;
            _billboardEffect.DiffuseColor = galaxyColor.ToVector3();
            _billboardEffect.Alpha = alpha;
            
            foreach (var pass in _billboardEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _galaxyPrimitiveCount);
            }
        }
        
        private Color GetGalaxyColor(GalaxyData galaxy, float brightness)
        {
            // The tint sits 30% of the way from the primary to the secondary color before
            // brightness scales it.
            Color baseColor = Color.Lerp(galaxy.PrimaryColor, galaxy.SecondaryColor, 0.3f);
            
            // Channels are clamped after scaling; for example, 200 times a brightness of 1.5 gives
            // 300, which is stored as 255.
            int r = (int)MathHelper.Clamp(baseColor.R * brightness, 0, 255);
            int g = (int)MathHelper.Clamp(baseColor.G * brightness, 0, 255);
            int b = (int)MathHelper.Clamp(baseColor.B * brightness, 0, 255);
            
            return new Color(r, g, b, 255);
        }
        
        private Matrix CreateBillboardMatrix(Vector3 position, Vector3 right, Vector3 up)
        {
            // The third axis is the unit normal scaled by right's length. Both inputs must be
            // non-zero for Normalize to give a direction.
            Vector3 forward = Vector3.Cross(Vector3.Normalize(right), Vector3.Normalize(up));
            forward *= right.Length();
            
            // XNA matrices use row vectors: rows one to three are the x, y and z axes, and row
            // four is the translation.
            return new Matrix(
                right.X, right.Y, right.Z, 0,
                up.X, up.Y, up.Z, 0,
                forward.X, forward.Y, forward.Z, 0,
                position.X, position.Y, position.Z, 1
            );
        }
        
        /// <summary>
        /// Scans the list from the last Update; when it is empty, the result is (null,
        /// float.MaxValue).
        /// </summary>
        public (GalaxyData galaxy, float distanceMpc) GetNearestVisibleGalaxy()
        {
            GalaxyData nearest = null;
            float nearestDist = float.MaxValue;
            
            foreach (var data in _visibleGalaxies)
            {
                if (data.DistanceMpc < nearestDist)
                {
                    nearestDist = data.DistanceMpc;
                    nearest = data.Galaxy;
                }
            }
            
            return (nearest, nearestDist);
        }
        
        public void Dispose()
        {
            _billboardEffect?.Dispose();
            _spiralVertexBuffer?.Dispose();
            if (_ellipticalVertexBuffer != _spiralVertexBuffer)
                _ellipticalVertexBuffer?.Dispose();
            _galaxyIndexBuffer?.Dispose();
            // Tells the runtime no finalizer needs to run for this object once its resources are
            // released.
            GC.SuppressFinalize(this);
        }
    }
}
