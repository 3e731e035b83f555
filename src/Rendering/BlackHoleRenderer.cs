/*
 * Renders a black hole with a single loaded effect, through three separate paths: an accretion
 * disk drawn before the scene, lensing plus an event-horizon sphere drawn over a finished scene
 * texture, and a fullscreen raymarch over a sky render target. Draw combines the lensing, sphere
 * and disk passes in one call. The constructor builds unit-scale meshes, a noise texture and a
 * fullscreen quad. LoadContent must succeed before any path draws, since each one returns early
 * while the effect is missing. Every path derives spin and axis from StarData.Seed and writes
 * effect parameters, then scales the unit meshes with world matrices. Update advances the time and
 * disk angle that later parameter writes read.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using StarmadeRemake.World;

namespace StarmadeRemake.Rendering
{
    /// <summary>
    /// Renders black holes with gravitational lensing, accretion disk, and event horizon effects
    /// </summary>
    public class BlackHoleRenderer : IDisposable
    {
        /// <summary>
        /// Every buffer and the noise texture are created on this device in the constructor, so it
        /// must already be usable when the renderer is built.
        /// </summary>
        private readonly GraphicsDevice _device;
        /// <summary>
        /// Stays null until LoadContent loads the asset; each draw method checks it before touching
        /// Parameters or Techniques.
        /// </summary>
        private Effect _blackHoleShader;
        /// <summary>
        /// Set true only after a successful load and reset to false when loading throws; the public
        /// draw paths test it together with the null check.
        /// </summary>
        private bool _shaderLoaded;
        
        // Sphere mesh for containment sphere
        private VertexBuffer _sphereVertexBuffer;
        /// <summary>
        /// Holds a unit sphere (radius 1, centred at the origin) that both the lensing pass and the
        /// event-horizon pass scale to their own radius.
        /// </summary>
        private IndexBuffer _sphereIndexBuffer;
        /// <summary>
        /// Index count divided by three: 96 × 96 quads × 2 triangles gives 18432 triangles.
        /// </summary>
        private int _spherePrimitiveCount;
        
        // Accretion disk mesh
        private VertexBuffer _diskVertexBuffer;
        /// <summary>
        /// Two-faced annulus with inner radius 0.3 and outer radius 1, rebuilt to world size only
        /// through the world matrix in DrawAccretionDisk.
        /// </summary>
        private IndexBuffer _diskIndexBuffer;
        /// <summary>
        /// 32 × 64 quads × 2 triangles × 2 faces gives 8192 triangles.
        /// </summary>
        private int _diskPrimitiveCount;
        
        // Jet meshes (for supermassive black holes)
        private VertexBuffer _jetVertexBuffer;
        /// <summary>
        /// Two cones meeting at the origin, one opening along +Y and one along -Y, sized by
        /// DrawJets.
        /// </summary>
        private IndexBuffer _jetIndexBuffer;
        /// <summary>
        /// 2 cones × 24 × 16 quads × 2 triangles gives 1536 triangles.
        /// </summary>
        private int _jetPrimitiveCount;
        
        // Fullscreen quad for raymarching
        private VertexBuffer _fullscreenQuadVB;
        
        // Noise texture for turbulence
        private Texture2D _noiseTexture;
        
        // Animation state
        private float _time;
        /// <summary>
        /// Kept within about one turn by Update and passed to the shader as DiskRotationSpeed.
        /// </summary>
        private float _diskRotation;
        /// <summary>
        /// Used for both latitude and longitude, so the sphere has (96 + 1)² = 9409 vertices,
        /// counting the duplicated seam column.
        /// </summary>
        private const int SphereSegments = 96;
        /// <summary>
        /// Rings from the inner to the outer disk edge; each face has (32 + 1) × (64 + 1) = 2145
        /// vertices.
        /// </summary>
        private const int DiskRadialSegments = 32;
        private const int DiskAngularSegments = 64;
        /// <summary>
        /// Rings along each jet cone; with 16 angular steps each cone has 25 × 17 = 425 vertices.
        /// </summary>
        private const int JetHeightSegments = 24;
        private const int JetAngularSegments = 16;
        
        // Current rendering state
        private CelestialBody _currentBlackHole;
        /// <summary>
        /// Overwritten by each draw call with the body and star data it was given.
        /// </summary>
        private StarData _currentStarData;
        
        // Quality settings
        private bool _shadersEnabled = true;

        /// <summary>
        /// Builds all geometry right away on the given device. The effect is loaded separately
        /// through LoadContent, so the renderer draws nothing until that call succeeds.
        /// </summary>
        public BlackHoleRenderer(GraphicsDevice device)
        {
            _device = device;
            GenerateContainmentSphere();
            GenerateAccretionDiskMesh();
            GenerateJetMesh();
            GenerateNoiseTexture();
            GenerateFullscreenQuad();
        }
        
        /// <summary>
        /// Four corners in clip space (-1..1), ordered so that a two-triangle strip covers the
        /// whole screen. The texture v coordinate is flipped, so the top edge (y = 1) samples v =
        /// 0.
        /// </summary>
        private void GenerateFullscreenQuad()
        {
            // Create a fullscreen quad for raymarching
            var vertices = new VertexPositionTexture[]
            {
                new VertexPositionTexture(new Vector3(-1, -1, 0), new Vector2(0, 1)),
                new VertexPositionTexture(new Vector3(-1, 1, 0), new Vector2(0, 0)),
                new VertexPositionTexture(new Vector3(1, -1, 0), new Vector2(1, 1)),
                new VertexPositionTexture(new Vector3(1, 1, 0), new Vector2(1, 0)),
            };
            
            // Written once here and only read by the GPU afterwards, hence WriteOnly.
            _fullscreenQuadVB = new VertexBuffer(_device, typeof(VertexPositionTexture), vertices.Length, BufferUsage.WriteOnly);
            _fullscreenQuadVB.SetData(vertices);
        }

        /// <summary>
        /// Sets shader quality based on graphics quality setting
        /// </summary>
        public void SetShaderQuality(StarmadeRemake.Core.GraphicsQuality quality)
        {
            // Disable expensive shaders on low quality
            _shadersEnabled = quality >= StarmadeRemake.Core.GraphicsQuality.High;
        }

        /// <summary>
        /// Draws the accretion disk as a background layer (called before 3D scene rendering)
        /// </summary>
        public void DrawAccretionDiskBackground(
            CelestialBody blackHole,
            StarData starData,
            Camera3D camera)
        {
            // Unlike the lensing and raymarch paths, this one also honours the quality flag, so
            // below High quality the background disk is skipped entirely.
            if (!_shaderLoaded || _blackHoleShader == null || !_shadersEnabled) return;

            _currentBlackHole = blackHole;
            _currentStarData = starData;

            // The black hole is expressed relative to the camera; SetShaderParameters places the
            // camera at the origin, so world positions never reach the shader.
            var camPos = camera.Position;
            var toBlackHole = blackHole.Position - camPos;
            float radius = blackHole.Radius;
            bool isSupermassive = starData?.IsSupermassiveBlackHole ?? false;
            
            // Calculate disk parameters
            float diskInner = radius * 1.5f;
            // The disk spans 1.5 to 6 radii; for example, radius 100 gives 150 to 600. Draw uses 4
            // radii for the outer edge instead.
            float diskOuter = radius * 6f;
            // Without star data the disk gets a fixed spin of 0.5 and an upright axis.
            float spin = 0.5f;
            Vector3 spinAxis = Vector3.Up;
            
            if (starData != null)
            {
                // A fresh Random seeded per star returns the same sequence on every call. Spin,
                // tilt and azimuth are therefore stable across frames and across all three draw
                // paths, as long as the three NextDouble calls stay in this order.
                var rng = new Random(starData.Seed);
                // Spin falls in [0.3, 0.9).
                spin = 0.3f + (float)rng.NextDouble() * 0.6f;
                // Tilt falls in [0, π/4) and azimuth in [0, 2π).
                float tiltAngle = (float)rng.NextDouble() * MathHelper.PiOver4;
                float azimuth = (float)rng.NextDouble() * MathHelper.TwoPi;
                // XNA row-vector matrices apply left to right, so Up is rotated about X by the
                // tilt and then about Z by the azimuth. For example, tilt 0 with azimuth π/2 gives
                // the axis (-1, 0, 0).
                spinAxis = Vector3.Transform(Vector3.Up, Matrix.CreateRotationX(tiltAngle) * Matrix.CreateRotationZ(azimuth));
            }
            
            // Set shader parameters
            SetShaderParameters(camera, toBlackHole, radius, spin, spinAxis, diskInner, diskOuter, isSupermassive, null);
            
            // Draw the accretion disk as a background layer (before 3D scene)
            DrawAccretionDisk(toBlackHole, diskInner, diskOuter, spinAxis, camera);
        }
        
        /// <summary>
        /// Draws gravitational lensing and event horizon (called after 3D scene rendering)
        /// </summary>
        public void DrawLensingAndEventHorizon(
            CelestialBody blackHole,
            StarData starData,
            Camera3D camera,
            RenderTarget2D sceneTexture)
        {
            // This path omits the quality check, so lensing and the horizon sphere still draw when
            // shaders are set below High.
            if (!_shaderLoaded || _blackHoleShader == null) return;

            _currentBlackHole = blackHole;
            _currentStarData = starData;

            var camPos = camera.Position;
            var toBlackHole = blackHole.Position - camPos;
            float radius = blackHole.Radius;
            bool isSupermassive = starData?.IsSupermassiveBlackHole ?? false;
            
            // Calculate disk parameters
            float diskInner = radius * 1.5f;
            // Uses the same radii as the background disk, so the disk parameters the shader reads
            // here match the disk drawn before the scene.
            float diskOuter = radius * 6f;
            float spin = 0.5f;
            Vector3 spinAxis = Vector3.Up;
            
            // Repeats the seeded derivation exactly, so the post-scene passes agree with the
            // background disk on spin and axis. After this block, parameters are set, then lensing
            // is drawn first and the opaque horizon sphere second, on top of it.
            if (starData != null)
            {
                var rng = new Random(starData.Seed);
                spin = 0.3f + (float)rng.NextDouble() * 0.6f;
                float tiltAngle = (float)rng.NextDouble() * MathHelper.PiOver4;
                float azimuth = (float)rng.NextDouble() * MathHelper.TwoPi;
                spinAxis = Vector3.Transform(Vector3.Up, Matrix.CreateRotationX(tiltAngle) * Matrix.CreateRotationZ(azimuth));
            }
            
            // Set shader parameters
            SetShaderParameters(camera, toBlackHole, radius, spin, spinAxis, diskInner, diskOuter, isSupermassive, sceneTexture);
            
            // Apply gravitational lensing effect over the scene
            DrawLensingSphere(toBlackHole, radius, isSupermassive, camera, sceneTexture);
            
            // Draw event horizon boundary
            DrawContainmentSphere(toBlackHole, radius, camera);
        }

        /// <summary>
        /// Draws the black hole using fullscreen raymarching
        /// This is applied AFTER the black sky is rendered, creating the dark sphere over it
        /// </summary>
        public void DrawFullscreenRaymarch(
            CelestialBody blackHole,
            StarData starData,
            Camera3D camera,
            RenderTarget2D skyTexture)
        {
            // Like the lensing path, this ignores the quality flag.
            if (!_shaderLoaded || _blackHoleShader == null) return;

            _currentBlackHole = blackHole;
            _currentStarData = starData;

            // skyTexture is dereferenced below for its size and bound as a texture, so it must not
            // be null.
            float radius = blackHole.Radius;
            bool isSupermassive = starData?.IsSupermassiveBlackHole ?? false;
            
            // Convert world position to camera-relative position
            var bhRelativePosition = blackHole.WorldPosition.ToRelativeVector3(camera.WorldPosition);
            
            // Set parameters for fullscreen raymarching
            _blackHoleShader.Parameters["Time"]?.SetValue(_time);
            // The position comes from WorldPosition converted relative to the camera's
            // WorldPosition, rather than from the Position subtraction the other paths use.
            _blackHoleShader.Parameters["BlackHolePosition"]?.SetValue(bhRelativePosition);
            _blackHoleShader.Parameters["BlackHoleRadius"]?.SetValue(radius);
            // The camera sits at the origin of the camera-relative space the position was
            // converted into.
            _blackHoleShader.Parameters["CameraPosition"]?.SetValue(Vector3.Zero);
            _blackHoleShader.Parameters["CameraForward"]?.SetValue(camera.Forward);
            _blackHoleShader.Parameters["CameraRight"]?.SetValue(camera.Right);
            _blackHoleShader.Parameters["CameraUp"]?.SetValue(camera.Up);
            
            // Calculate FOV from projection matrix
            float fovY = 2f * MathF.Atan(1f / camera.ProjectionMatrix.M22);
            // For a perspective projection M22 = 1/tan(fovY/2) and M11 = M22/aspect, so this
            // recovers the aspect. For example, M22 = 1 and M11 = 0.5625 give fovY = π/2 and
            // aspect ≈ 1.778.
            float aspect = camera.ProjectionMatrix.M22 / camera.ProjectionMatrix.M11;
            // tan(fovY/2) reduces to 1/M22, so M22 = 1 sends the shader 1.
            _blackHoleShader.Parameters["CameraFOV"]?.SetValue(MathF.Tan(fovY * 0.5f));
            _blackHoleShader.Parameters["CameraAspect"]?.SetValue(aspect);
            // The raymarch reads the sky at this resolution, taken from the sky target itself.
            _blackHoleShader.Parameters["ScreenSize"]?.SetValue(new Vector2(skyTexture.Width, skyTexture.Height));
            
            // Set sky texture
            _blackHoleShader.Parameters["SkyTexture"]?.SetValue(skyTexture);
            
            // Calculate disk parameters
            float spin = 0.5f;
            // No disk radii are set on this path; only spin and axis are derived, through the same
            // seeded sequence as the other paths.
            Vector3 spinAxis = Vector3.Up;
            
            if (starData != null)
            {
                var rng = new Random(starData.Seed);
                spin = 0.3f + (float)rng.NextDouble() * 0.6f;
                float tiltAngle = (float)rng.NextDouble() * MathHelper.PiOver4;
                float azimuth = (float)rng.NextDouble() * MathHelper.TwoPi;
                spinAxis = Vector3.Transform(Vector3.Up, Matrix.CreateRotationX(tiltAngle) * Matrix.CreateRotationZ(azimuth));
            }
            
            _blackHoleShader.Parameters["BlackHoleSpin"]?.SetValue(spin);
            _blackHoleShader.Parameters["BlackHoleSpinAxis"]?.SetValue(spinAxis);
            // Supermassive holes get a hotter, brighter disk: 10000 and 3 against 6500 and 2, the
            // same pairs SetShaderParameters uses.
            _blackHoleShader.Parameters["DiskTemperature"]?.SetValue(isSupermassive ? 10000f : 6500f);
            _blackHoleShader.Parameters["AccretionBrightness"]?.SetValue(isSupermassive ? 3f : 2f);
            // Both proximity effects are forced to zero on every raymarch.
            _blackHoleShader.Parameters["ProximityShake"]?.SetValue(0f);
            _blackHoleShader.Parameters["ProximityWarp"]?.SetValue(0f);
            
            // Set noise texture
            if (_noiseTexture != null)
            {
                // The texture is bound only once it exists; it is created in the constructor.
                _blackHoleShader.Parameters["NoiseTexture"]?.SetValue(_noiseTexture);
            }
            
            // Use the fullscreen technique
            _blackHoleShader.CurrentTechnique = _blackHoleShader.Techniques["BlackHoleRaymarch"];
            
            // Save current pipeline state
            var prevRasterizer = _device.RasterizerState;
            // The three states are captured so the overlay leaves the caller's pipeline as it
            // found it.
            var prevDepthStencil = _device.DepthStencilState;
            var prevBlend = _device.BlendState;
            
            // Set pipeline state for fullscreen overlay
            _device.RasterizerState = RasterizerState.CullNone;
            _device.DepthStencilState = DepthStencilState.None;
            // Depth testing is off and culling is disabled, so the quad covers every pixel
            // whatever the depth buffer holds.
            _device.BlendState = BlendState.Opaque; // Overwrite the black texture with raymarched result

            // Draw fullscreen quad
            _device.SetVertexBuffer(_fullscreenQuadVB);
            // The quad has no index buffer; a strip starting at vertex 0 with 2 primitives
            // consumes all four vertices.
            foreach (var pass in _blackHoleShader.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
            }
            
            // Restore pipeline state
            _device.RasterizerState = prevRasterizer;
            // Restored in the reverse role to the save above; this must happen after every pass
            // has drawn.
            _device.DepthStencilState = prevDepthStencil;
            _device.BlendState = prevBlend;
        }

        /// <summary>
        /// Loads the effect by asset name. Any exception is caught and logged, leaving the renderer
        /// in a no-draw state, or in the fallback state for Draw, instead of propagating.
        /// </summary>
        public void LoadContent(ContentManager content)
        {
            try
            {
                _blackHoleShader = content.Load<Effect>("Effects/BlackHoleShader");
                // Set only after Load returns, so a throwing load never marks the effect as
                // usable.
                _shaderLoaded = true;
                Console.WriteLine("[BlackHoleRenderer] Black hole shader loaded successfully!");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BlackHoleRenderer] Could not load black hole shader: {ex.Message}");
                // Ensures a failed reload also disables drawing, since the flag may have been true
                // from an earlier call.
                _shaderLoaded = false;
            }
        }

        /// <summary>
        /// Builds a latitude/longitude sphere. Each ring repeats its first vertex at lon =
        /// SphereSegments, so u reaches exactly 1 at the seam.
        /// </summary>
        private void GenerateContainmentSphere()
        {
            var vertices = new List<VertexPositionNormalTexture>();
            var indices = new List<int>();

            for (int lat = 0; lat <= SphereSegments; lat++)
            {
                // theta runs from 0 at +Y to π at -Y, so v = 0 is the top pole.
                float theta = lat * MathF.PI / SphereSegments;
                float sinTheta = MathF.Sin(theta);
                float cosTheta = MathF.Cos(theta);
                float v = (float)lat / SphereSegments;

                for (int lon = 0; lon <= SphereSegments; lon++)
                {
                    // phi sweeps a full turn around Y.
                    float phi = lon * 2 * MathF.PI / SphereSegments;
                    float sinPhi = MathF.Sin(phi);
                    float cosPhi = MathF.Cos(phi);
                    float u = (float)lon / SphereSegments;

                    var x = cosPhi * sinTheta;
                    var y = cosTheta;
                    var z = sinPhi * sinTheta;

                    // On a unit sphere the surface normal equals the position, so the same vector
                    // serves for both.
                    var normal = new Vector3(x, y, z);
                    var position = new Vector3(x, y, z);

                    vertices.Add(new VertexPositionNormalTexture(position, normal, new Vector2(u, v)));
                }
            }

            // Each cell becomes two triangles. Rows are SphereSegments + 1 vertices wide, so next
            // is the same longitude one ring down. For lat 0, lon 0 the triangles are (0, 1, 97)
            // and (1, 98, 97).
            for (int lat = 0; lat < SphereSegments; lat++)
            {
                for (int lon = 0; lon < SphereSegments; lon++)
                {
                    int current = lat * (SphereSegments + 1) + lon;
                    int next = current + SphereSegments + 1;

                    indices.Add(current);
                    indices.Add(current + 1);
                    indices.Add(next);

                    indices.Add(current + 1);
                    indices.Add(next + 1);
                    indices.Add(next);
                }
            }

            _sphereVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionNormalTexture), vertices.Count, BufferUsage.WriteOnly);
            _sphereVertexBuffer.SetData(vertices.ToArray());

            _sphereIndexBuffer = new IndexBuffer(_device, IndexElementSize.ThirtyTwoBits, indices.Count, BufferUsage.WriteOnly);
            _sphereIndexBuffer.SetData(indices.ToArray());

            // The lensing pass culls counter-clockwise and the horizon pass culls clockwise, so
            // they draw opposite faces of these same triangles.
            _spherePrimitiveCount = indices.Count / 3;
        }

        /// <summary>
        /// Builds the disk as two annulus faces in the XZ plane. Top and bottom are separate vertex
        /// sets so each can carry its own normal.
        /// </summary>
        private void GenerateAccretionDiskMesh()
        {
            var vertices = new List<VertexPositionNormalTexture>();
            var indices = new List<int>();
            
            // These unit values are multiplied by the outer radius in DrawAccretionDisk. An outer
            // radius of 600 therefore puts the mesh's inner edge at 180.
            float innerRadius = 0.3f;  // Screen space units
            float outerRadius = 1f;

            // Generate disk on XZ plane
            for (int r = 0; r <= DiskRadialSegments; r++)
            {
                float v = (float)r / DiskRadialSegments;
                // v = 0 lands on the inner edge and v = 1 on the outer edge.
                float radius = MathHelper.Lerp(innerRadius, outerRadius, v);
                
                for (int a = 0; a <= DiskAngularSegments; a++)
                {
                    float u = (float)a / DiskAngularSegments;
                    float angle = u * MathHelper.TwoPi;
                    
                    float x = MathF.Cos(angle) * radius;
                    float z = MathF.Sin(angle) * radius;
                    
                    // The ±0.01 y offset keeps the two faces from occupying the same plane.
                    var position = new Vector3(x, 0.01f, z); // Slightly above plane
                    var normal = Vector3.Up;
                    // The texture x coordinate runs along the radius and y around the ring.
                    var texCoord = new Vector2(v, u);
                    
                    vertices.Add(new VertexPositionNormalTexture(position, normal, texCoord));
                }
            }

            // Also add bottom face
            int baseIndex = vertices.Count;
            // The bottom face uses identical ring positions, offset downward, with vertices
            // starting at baseIndex = 2145.
            for (int r = 0; r <= DiskRadialSegments; r++)
            {
                float v = (float)r / DiskRadialSegments;
                float radius = MathHelper.Lerp(innerRadius, outerRadius, v);
                
                for (int a = 0; a <= DiskAngularSegments; a++)
                {
                    float u = (float)a / DiskAngularSegments;
                    float angle = u * MathHelper.TwoPi;
                    
                    float x = MathF.Cos(angle) * radius;
                    float z = MathF.Sin(angle) * radius;
                    
                    var position = new Vector3(x, -0.01f, z);
                    // The bottom normal points down so that lighting on that face is computed for
                    // the side it faces.
                    var normal = -Vector3.Up;
                    var texCoord = new Vector2(v, u);
                    
                    vertices.Add(new VertexPositionNormalTexture(position, normal, texCoord));
                }
            }

            // Indices for top face
            for (int r = 0; r < DiskRadialSegments; r++)
            {
                for (int a = 0; a < DiskAngularSegments; a++)
                {
                    // The top face winds (current, next, current + 1), the reverse of the bottom
                    // face's order, so the two faces point opposite ways. The disk pass disables
                    // culling anyway.
                    int current = r * (DiskAngularSegments + 1) + a;
                    int next = current + DiskAngularSegments + 1;
                    
                    indices.Add(current);
                    indices.Add(next);
                    indices.Add(current + 1);
                    
                    indices.Add(current + 1);
                    indices.Add(next);
                    indices.Add(next + 1);
                }
            }

            // Indices for bottom face
            for (int r = 0; r < DiskRadialSegments; r++)
            {
                for (int a = 0; a < DiskAngularSegments; a++)
                {
                    // baseIndex shifts the indices into the bottom face's vertex range.
                    int current = baseIndex + r * (DiskAngularSegments + 1) + a;
                    int next = current + DiskAngularSegments + 1;
                    
                    indices.Add(current);
                    indices.Add(current + 1);
                    indices.Add(next);
                    
                    indices.Add(current + 1);
                    indices.Add(next + 1);
                    indices.Add(next);
                }
            }

            _diskVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionNormalTexture), vertices.Count, BufferUsage.WriteOnly);
            _diskVertexBuffer.SetData(vertices.ToArray());

            _diskIndexBuffer = new IndexBuffer(_device, IndexElementSize.ThirtyTwoBits, indices.Count, BufferUsage.WriteOnly);
            _diskIndexBuffer.SetData(indices.ToArray());

            // Covers both faces, so each indexed draw renders the whole two-faced disk.
            _diskPrimitiveCount = indices.Count / 3;
        }

        /// <summary>
        /// Builds two open cones with their apex at the origin, one per direction along Y. Rings
        /// widen linearly up to a rim radius of 0.12 at height 1.
        /// </summary>
        private void GenerateJetMesh()
        {
            var vertices = new List<VertexPositionNormalTexture>();
            var indices = new List<int>();
            
            float jetRadius = 0.12f;
            float jetHeight = 1f;

            // Create two cylinders (pointing north and south)
            for (int side = 0; side < 2; side++)
            {
                // +1 builds the upward cone and -1 the downward one.
                float dir = side == 0 ? 1 : -1;
                // Records where this cone's vertices start, so its indices skip the 425 vertices
                // of the first cone.
                int baseIdx = vertices.Count;
                
                for (int h = 0; h <= JetHeightSegments; h++)
                {
                    float v = (float)h / JetHeightSegments;
                    float y = v * jetHeight * dir;
                    // The radius is zero at v = 0, so the first ring collapses to the apex and its
                    // triangles have no area.
                    float radius = v * jetHeight * jetRadius; // Flare out (nebula-like)
                    
                    for (int a = 0; a <= JetAngularSegments; a++)
                    {
                        float u = (float)a / JetAngularSegments;
                        float angle = u * MathHelper.TwoPi;
                        
                        float x = MathF.Cos(angle) * radius;
                        float z = MathF.Sin(angle) * radius;
                        
                        var position = new Vector3(x, y, z);
                        // The constant y term (±0.06) keeps the normal defined even at the apex,
                        // where x and z are zero; there it normalizes to straight up or down.
                        var normal = Vector3.Normalize(new Vector3(x, jetRadius * dir * 0.5f, z));
                        var texCoord = new Vector2(v, u);
                        
                        vertices.Add(new VertexPositionNormalTexture(position, normal, texCoord));
                    }
                }

                // Indices
                for (int h = 0; h < JetHeightSegments; h++)
                {
                    for (int a = 0; a < JetAngularSegments; a++)
                    {
                        // Offset by baseIdx so each cone indexes only its own vertices.
                        int current = baseIdx + h * (JetAngularSegments + 1) + a;
                        int next = current + JetAngularSegments + 1;
                        
                        indices.Add(current);
                        indices.Add(next);
                        indices.Add(current + 1);
                        
                        indices.Add(current + 1);
                        indices.Add(next);
                        indices.Add(next + 1);
                    }
                }
            }

            _jetVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionNormalTexture), vertices.Count, BufferUsage.WriteOnly);
            _jetVertexBuffer.SetData(vertices.ToArray());

            _jetIndexBuffer = new IndexBuffer(_device, IndexElementSize.ThirtyTwoBits, indices.Count, BufferUsage.WriteOnly);
            _jetIndexBuffer.SetData(indices.ToArray());

            // Counts both cones, since their indices share one buffer.
            _jetPrimitiveCount = indices.Count / 3;
        }

        /// <summary>
        /// Fills a 256 × 256 grayscale texture from a fixed seed, so the content is identical on
        /// every run. Each pixel draws its own random values, with no smoothing between neighbours.
        /// </summary>
        private void GenerateNoiseTexture()
        {
            int size = 256;
            var random = new Random(42);
            var pixels = new Color[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Multi-octave noise
                    float value = 0f;
                    float amplitude = 1f;

                    // Six samples weighted 1, 1/2 … 1/32 add up to less than 1.96875.
                    for (int octave = 0; octave < 6; octave++)
                    {
                        float noise = (float)random.NextDouble();
                        
                        value += noise * amplitude;
                        amplitude *= 0.5f;
                    }

                    // Halving keeps the sum under about 0.984, so the clamp only guards the range.
                    // Six samples of 0.5 give 0.984375 / 2 = 0.492, which becomes brightness 125.
                    value = MathHelper.Clamp(value / 2f, 0f, 1f);
                    byte brightness = (byte)(value * 255);
                    // Red, green and blue get the same value, with full alpha.
                    pixels[y * size + x] = new Color(brightness, brightness, brightness, (byte)255);
                }
            }

            _noiseTexture = new Texture2D(_device, size, size);
            _noiseTexture.SetData(pixels);
        }

        /// <summary>
        /// Time accumulates without limit. Disk rotation advances at 0.5 per unit of deltaTime and
        /// is reduced by one 2π turn at most once per call.
        /// </summary>
        public void Update(float deltaTime)
        {
            _time += deltaTime;
            _diskRotation += deltaTime * 0.5f; // Slow disk rotation
            
            if (_diskRotation > MathHelper.TwoPi)
                _diskRotation -= MathHelper.TwoPi;
        }

        /// <summary>
        /// The single-call path: lensing, then the horizon sphere, then the disk. When the effect
        /// is missing or quality is below High, it hands off to DrawFallback instead.
        /// </summary>
        public void Draw(CelestialBody blackHole, StarData starData, Camera3D camera, RenderTarget2D sceneTexture = null)
        {
            if (!_shaderLoaded || _blackHoleShader == null || !_shadersEnabled)
            {
                // Fallback rendering if shader not available or quality is too low
                DrawFallback(blackHole, camera);
                // Returns so that no effect parameter is touched while the shader is absent.
                return;
            }

            _currentBlackHole = blackHole;
            _currentStarData = starData;

            var camPos = camera.Position;
            // Camera-relative position, matching the other mesh paths.
            var toBlackHole = blackHole.Position - camPos;
            float radius = blackHole.Radius;
            
            // Determine if this is a supermassive black hole
            bool isSupermassive = starData?.IsSupermassiveBlackHole ?? false;
            
            // Calculate disk parameters based on star type
            float innerRadius = radius * 1.5f;
            // Here the outer edge is 4 radii; radius 100 gives a disk from 150 to 400.
            float outerRadius = radius * 4f;
            float spin = 0.5f;
            Vector3 spinAxis = Vector3.Up;
            
            if (starData != null)
            {
                var rng = new Random(starData.Seed);
                spin = 0.3f + (float)rng.NextDouble() * 0.6f;
                // Add random tilt to spin axis
                float tiltAngle = (float)rng.NextDouble() * MathHelper.PiOver4;
                float azimuth = (float)rng.NextDouble() * MathHelper.TwoPi;
                // Same seeded derivation as the other paths, so every path gives a star the same
                // axis.
                spinAxis = Vector3.Transform(Vector3.Up, Matrix.CreateRotationX(tiltAngle) * Matrix.CreateRotationZ(azimuth));
            }

            // Set shader parameters
            SetShaderParameters(camera, toBlackHole, radius, spin, spinAxis, innerRadius, outerRadius, isSupermassive, sceneTexture);

            // === RENDER PASSES ===

            // Pass 1: Gravitational lensing distortion (renders before containment sphere)
            if (sceneTexture != null)
            {
                // Lensing needs the scene as a texture, so without one this call draws only the
                // sphere and the disk.
                DrawLensingSphere(toBlackHole, radius, isSupermassive, camera, sceneTexture);
            }

            // Pass 2: Containment sphere (event horizon boundary)
            DrawContainmentSphere(toBlackHole, radius, camera);

            // Pass 3: Accretion disk
            DrawAccretionDisk(toBlackHole, innerRadius, outerRadius, spinAxis, camera);
        }

        /// <summary>
        /// Writes the shared effect parameters for the mesh paths. Parameters persist on the
        /// effect, so anything skipped here keeps its value from an earlier call. The scene
        /// texture, screen size and view-projection keep their previous values when sceneTexture is
        /// null. Parameters the effect lacks are skipped through the null-conditional.
        /// </summary>
        private void SetShaderParameters(Camera3D camera, Vector3 bhPosition, float radius, 
            float spin, Vector3 spinAxis, float diskInner, float diskOuter, bool isSupermassive,
            RenderTarget2D sceneTexture = null)
        {
            // The quality setting is checked by the callers that honour it, so this sets the
            // parameters whenever the shader exists.
            if (_blackHoleShader == null) return;

            // Time is read from the field that Update advances.
            _blackHoleShader.Parameters["Time"]?.SetValue(_time);
            _blackHoleShader.Parameters["CameraPosition"]?.SetValue(Vector3.Zero);
            _blackHoleShader.Parameters["CameraForward"]?.SetValue(camera.Forward);
            _blackHoleShader.Parameters["CameraRight"]?.SetValue(camera.Right);
            _blackHoleShader.Parameters["CameraUp"]?.SetValue(camera.Up);

            _blackHoleShader.Parameters["BlackHolePosition"]?.SetValue(bhPosition);
            _blackHoleShader.Parameters["BlackHoleRadius"]?.SetValue(radius);
            // Mass receives the radius value.
            _blackHoleShader.Parameters["BlackHoleMass"]?.SetValue(radius);
            _blackHoleShader.Parameters["BlackHoleSpin"]?.SetValue(spin);
            _blackHoleShader.Parameters["BlackHoleSpinAxis"]?.SetValue(spinAxis);

            _blackHoleShader.Parameters["DiskInnerRadius"]?.SetValue(diskInner);
            _blackHoleShader.Parameters["DiskOuterRadius"]?.SetValue(diskOuter);
            // Thickness is a tenth of the radius; radius 100 gives 10.
            _blackHoleShader.Parameters["DiskThickness"]?.SetValue(radius * 0.1f);
            // The disk normal and the spin axis are the same vector, so the disk plane is
            // perpendicular to the spin.
            _blackHoleShader.Parameters["DiskNormal"]?.SetValue(spinAxis);
            _blackHoleShader.Parameters["DiskTemperature"]?.SetValue(isSupermassive ? 10000f : 6500f);
            _blackHoleShader.Parameters["DiskDensity"]?.SetValue(isSupermassive ? 2f : 1.5f);
            // Passes the current rotation angle from Update.
            _blackHoleShader.Parameters["DiskRotationSpeed"]?.SetValue(_diskRotation);

            // 1.5 radii, the same distance as the disk's inner edge.
            _blackHoleShader.Parameters["PhotonSphereRadius"]?.SetValue(radius * 1.5f);
            _blackHoleShader.Parameters["DistortionStrength"]?.SetValue(isSupermassive ? 1.5f : 1f);
            _blackHoleShader.Parameters["AccretionBrightness"]?.SetValue(isSupermassive ? 3f : 2f);
            // Non-supermassive holes get zero jet strength.
            _blackHoleShader.Parameters["JetStrength"]?.SetValue(isSupermassive ? 1.5f : 0f);
            _blackHoleShader.Parameters["JetColor"]?.SetValue(new Vector3(0.7f, 0.8f, 1f));

            if (_noiseTexture != null)
            {
                _blackHoleShader.Parameters["NoiseTexture"]?.SetValue(_noiseTexture);
            }
            
            if (sceneTexture != null)
            {
                _blackHoleShader.Parameters["SceneTexture"]?.SetValue(sceneTexture);
                _blackHoleShader.Parameters["ScreenSize"]?.SetValue(new Vector2(sceneTexture.Width, sceneTexture.Height));
                // Row-vector order: view first, then projection.
                _blackHoleShader.Parameters["ViewProjection"]?.SetValue(camera.ViewMatrix * camera.ProjectionMatrix);
            }
        }

        /// <summary>
        /// Draws a sphere of up to 4 radii that samples the scene texture for the lensing
        /// technique. The sphere is capped at 0.8 of the camera distance so the camera stays
        /// outside it. For example, radius 100 at distance 300 gives 400, capped to 240.
        /// </summary>
        private void DrawLensingSphere(Vector3 bhPosition, float radius, bool isSupermassive,
            Camera3D camera, RenderTarget2D sceneTexture)
        {
            if (_blackHoleShader == null) return;

            float lensingRadius = radius * 4f;
            var distance = bhPosition.Length();
            if (lensingRadius > distance * 0.8f)
            {
                lensingRadius = distance * 0.8f;
            }

            // Scale happens before translation, so the unit sphere grows about its own centre.
            var world = Matrix.CreateScale(lensingRadius) * Matrix.CreateTranslation(bhPosition);
            var view = camera.ViewMatrix;
            var projection = camera.ProjectionMatrix;

            _blackHoleShader.Parameters["World"]?.SetValue(world);
            _blackHoleShader.Parameters["View"]?.SetValue(view);
            _blackHoleShader.Parameters["Projection"]?.SetValue(projection);
            // World-view-projection is supplied alongside the separate matrices, so techniques
            // reading either form agree.
            _blackHoleShader.Parameters["WorldViewProjection"]?.SetValue(world * view * projection);

            _blackHoleShader.CurrentTechnique = _blackHoleShader.Techniques["GravitationalLensing"];

            _device.SetVertexBuffer(_sphereVertexBuffer);
            // The indexed draw below reads the sphere's index buffer, which must be bound along
            // with its vertices.
            _device.Indices = _sphereIndexBuffer;

            // The caller's states are saved here and restored after the passes.
            var prevRasterizer = _device.RasterizerState;
            var prevDepthStencil = _device.DepthStencilState;
            var prevBlend = _device.BlendState;

            _device.RasterizerState = RasterizerState.CullCounterClockwise;
            // Default depth both tests and writes, so the lensing sphere occludes later geometry
            // behind it.
            _device.DepthStencilState = DepthStencilState.Default;
            _device.BlendState = BlendState.Opaque;

            foreach (var pass in _blackHoleShader.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Draws the whole sphere starting at vertex and index 0.
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _spherePrimitiveCount);
            }

            _device.RasterizerState = prevRasterizer;
            _device.DepthStencilState = prevDepthStencil;
            _device.BlendState = prevBlend;
        }

        /// <summary>
        /// Draws the sphere at exactly the black hole's radius with the horizon-only technique.
        /// </summary>
        private void DrawContainmentSphere(Vector3 bhPosition, float radius, Camera3D camera)
        {
            if (_blackHoleShader == null) return;

            var world = Matrix.CreateScale(radius) * Matrix.CreateTranslation(bhPosition);
            var view = camera.ViewMatrix;
            var projection = camera.ProjectionMatrix;

            _blackHoleShader.Parameters["World"]?.SetValue(world);
            _blackHoleShader.Parameters["View"]?.SetValue(view);
            _blackHoleShader.Parameters["Projection"]?.SetValue(projection);
            _blackHoleShader.Parameters["WorldViewProjection"]?.SetValue(world * view * projection);

            _blackHoleShader.CurrentTechnique = _blackHoleShader.Techniques["EventHorizonOnly"];

            _device.SetVertexBuffer(_sphereVertexBuffer);
            _device.Indices = _sphereIndexBuffer;

            var prevRasterizer = _device.RasterizerState;
            // Only the rasterizer state is restored afterwards, so callers continue with
            // DepthStencilState.Default and BlendState.Opaque.
            _device.RasterizerState = RasterizerState.CullClockwise;
            _device.DepthStencilState = DepthStencilState.Default;
            _device.BlendState = BlendState.Opaque;

            foreach (var pass in _blackHoleShader.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Uses the same buffers and primitive count as the lensing pass; only the scale
                // and culling differ.
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _spherePrimitiveCount);
            }

            _device.RasterizerState = prevRasterizer;
        }

        private void DrawAccretionDisk(Vector3 bhPosition, float innerRadius, float outerRadius, 
            Vector3 spinAxis, Camera3D camera)
        {
            // The unit annulus is turned into world space by the world matrix built below.
            if (_blackHoleShader == null) return;

            // The disk is already in XZ plane with radius going from inner to outer
            // We scale it by the outer radius so vertices are at unit scale
            float scale = outerRadius;

            // Build rotation to align disk normal with spin axis
            var alignToAxis = CreateRotationToVector(Vector3.Up, spinAxis);

            // Build world matrix: scale first, then align axis, then translate
            // Order: Scale -> Align -> Translate for proper transform
            var world = Matrix.CreateScale(scale) * 
                        alignToAxis *
                        Matrix.CreateTranslation(bhPosition);

            // World, view and projection are set separately here.
            _blackHoleShader.Parameters["World"]?.SetValue(world);
            _blackHoleShader.Parameters["View"]?.SetValue(camera.ViewMatrix);
            _blackHoleShader.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);

            // Disk shading comes from the parameters SetShaderParameters wrote before this call.
            _blackHoleShader.CurrentTechnique = _blackHoleShader.Techniques["AccretionDisk"];

            _device.SetVertexBuffer(_diskVertexBuffer);
            _device.Indices = _diskIndexBuffer;

            var prevBlend = _device.BlendState;
            var prevDepthStencil = _device.DepthStencilState;
            var prevRasterizer = _device.RasterizerState;

            // Additive blending with read-only depth lets the disk brighten whatever lies behind
            // it. The disk is hidden by nearer depth but writes no depth of its own.
            _device.BlendState = BlendState.Additive;
            _device.DepthStencilState = DepthStencilState.DepthRead;
            // Culling is off so both disk faces draw, whichever side the camera views from.
            _device.RasterizerState = RasterizerState.CullNone;

            foreach (var pass in _blackHoleShader.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _diskPrimitiveCount);
            }

            _device.BlendState = prevBlend;
            _device.DepthStencilState = prevDepthStencil;
            _device.RasterizerState = prevRasterizer;
        }

        /// <summary>
        /// Scales the unit cones to 10 radii along the spin axis. Radius 100 gives cones 1000 long
        /// with a rim radius of 120.
        /// </summary>
        private void DrawJets(Vector3 bhPosition, float radius, Vector3 spinAxis, Camera3D camera)
        {
            if (_blackHoleShader == null) return;

            float jetScale = radius * 10f; // Long jets pointing along spin axis

            var alignToAxis = CreateRotationToVector(Vector3.Up, spinAxis);
            // Same scale, align, translate order as the disk.
            var world = Matrix.CreateScale(jetScale) * alignToAxis * Matrix.CreateTranslation(bhPosition);

            _blackHoleShader.Parameters["World"]?.SetValue(world);
            _blackHoleShader.Parameters["View"]?.SetValue(camera.ViewMatrix);
            _blackHoleShader.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);

            _blackHoleShader.CurrentTechnique = _blackHoleShader.Techniques["RelativisticJets"];

            _device.SetVertexBuffer(_jetVertexBuffer);
            _device.Indices = _jetIndexBuffer;

            var prevBlend = _device.BlendState;
            var prevDepthStencil = _device.DepthStencilState;
            var prevRasterizer = _device.RasterizerState;

            // Additive blending over read-only depth, matching the disk pass.
            _device.BlendState = BlendState.Additive;
            _device.DepthStencilState = DepthStencilState.DepthRead;
            _device.RasterizerState = RasterizerState.CullNone;

            foreach (var pass in _blackHoleShader.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Draws both cones in one call, since they share a buffer.
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _jetPrimitiveCount);
            }

            _device.BlendState = prevBlend;
            _device.DepthStencilState = prevDepthStencil;
            _device.RasterizerState = prevRasterizer;
        }

        /// <summary>
        /// Returns the rotation that turns one direction into another, about their cross product by
        /// the angle between them. Both inputs are normalized first, so their lengths do not
        /// matter.
        /// </summary>
        private Matrix CreateRotationToVector(Vector3 from, Vector3 to)
        {
            from = Vector3.Normalize(from);
            to = Vector3.Normalize(to);
            
            float dot = Vector3.Dot(from, to);
            
            // Nearly parallel vectors have a vanishing cross product, so no rotation is returned
            // for them.
            if (dot > 0.9999f)
                return Matrix.Identity;
            
            // Nearly opposite vectors also have no usable cross product; a half turn about X is
            // used instead, which maps Up to -Up.
            if (dot < -0.9999f)
                return Matrix.CreateRotationX(MathF.PI);
            
            var axis = Vector3.Cross(from, to);
            // Clamping stops rounding just past ±1 from producing NaN in Acos.
            float angle = MathF.Acos(MathHelper.Clamp(dot, -1f, 1f));
            
            return Matrix.CreateFromAxisAngle(Vector3.Normalize(axis), angle);
        }

        private void DrawFallback(CelestialBody blackHole, Camera3D camera)
        {
        }

        /// <summary>
        /// Returns true only when starData is non-null and its Type is BlackHole; null starData
        /// yields false.
        /// </summary>
        public bool IsBlackHole(CelestialBody body, StarData starData)
        {
            return starData?.Type == StarType.BlackHole;
        }

        /// <summary>
        /// Releases every GPU resource the renderer created. The null-conditional calls also cover
        /// the effect when LoadContent failed or never ran.
        /// </summary>
        public void Dispose()
        {
            _sphereVertexBuffer?.Dispose();
            _sphereIndexBuffer?.Dispose();
            _diskVertexBuffer?.Dispose();
            _diskIndexBuffer?.Dispose();
            _jetVertexBuffer?.Dispose();
            _jetIndexBuffer?.Dispose();
            _fullscreenQuadVB?.Dispose();
            _noiseTexture?.Dispose();
            _blackHoleShader?.Dispose();
            // Suppresses finalization of this instance once disposal has run.
            GC.SuppressFinalize(this);
        }
    }
}
