/*
 * Draws one solar system each frame: glow sprites, body spheres, atmosphere and cloud shells,
 * rings and asteroids, all placed in camera-relative space. The constructor builds every vertex
 * and index buffer once, and LoadShader optionally attaches three shader effects; where a shader
 * is missing or turned off, BasicEffect is used instead. Update advances the animation clocks.
 * Draw caches the camera, the star and the body list in fields, then sets blend, depth and cull
 * state before each pass. Later passes and the eclipse test read those cached fields and the light
 * direction left behind by the body pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StarmadeRemake.World;
using StarmadeRemake.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.Rendering
{
    /// <summary>
    /// Renders celestial bodies with Minecraft-style voxel aesthetics
    /// </summary>
    public class CelestialRenderer : IDisposable
    {
        private readonly GraphicsDevice _device;
        /// <summary>
        /// Used by the fallback body path and by the asteroid pass. Its ambient colour, diffuse
        /// colour and DirectionalLight0 stay set between calls, so each body inherits whatever the
        /// previous draw left behind.
        /// </summary>
        private readonly BasicEffect _solidEffect;
        /// <summary>
        /// Unlit and vertex-coloured, shared by the glow billboards, the fallback atmosphere and
        /// the fallback clouds. Each of those callers sets World, View, Projection, DiffuseColor
        /// and Alpha itself before drawing.
        /// </summary>
        private readonly BasicEffect _glowEffect;
        /// <summary>
        /// Fallback ring effect with per-pixel lighting and no vertex colour, so ring colour comes
        /// only from DiffuseColor and Alpha.
        /// </summary>
        private readonly BasicEffect _ringEffect;
        /// <summary>
        /// The three shader effects stay null until LoadShader loads them, and every path that uses
        /// one checks for null first.
        /// </summary>
        private Effect? _planetShader; // Now nullable since shader might not be available
        private Effect? _starShader;
        private Effect? _ringShader;
        /// <summary>
        /// Gates the planet-shader paths for bodies, atmospheres and clouds. Those paths also check
        /// that _planetShader is non-null, so this flag alone never selects a missing effect.
        /// </summary>
        private bool _useShaders = false; // Track shader availability
        /// <summary>
        /// Set true by a successful ring-shader load or by Medium-or-higher quality. DrawRings also
        /// needs _ringShader to be non-null before it uses the shader.
        /// </summary>
        private bool _ringShadersEnabled = false;
        
        // Geometry
        private VertexBuffer? _sphereVertexBuffer;
        /// <summary>
        /// Smooth unit-sphere mesh with colour and normals, used by the fallback body path and by
        /// the depth pass for both bodies and asteroids.
        /// </summary>
        private IndexBuffer? _sphereIndexBuffer;
        private int _spherePrimitiveCount;
        /// <summary>
        /// Also sets the resolution of the atmosphere and cloud meshes. At 48 the grid has 49 × 49
        /// = 2401 vertices, which fits the 16-bit indices those meshes use. Values above 180 would
        /// give more than 32767 vertices, past what a short index can hold.
        /// </summary>
        private const int SphereSegments = 48;
        
        // Shader geometry (with normals and UVs for better parallax)
        private VertexBuffer? _shaderSphereVertexBuffer;
        /// <summary>
        /// Higher-resolution unit sphere with normals and texture coordinates. The star, planet,
        /// shader-atmosphere and shader-cloud draws all use it, each with its own scale.
        /// </summary>
        private IndexBuffer? _shaderSphereIndexBuffer;
        private int _shaderSpherePrimitiveCount;
        /// <summary>
        /// 65 × 65 = 4225 vertices and 64 × 64 × 2 = 8192 triangles, stored with 32-bit indices.
        /// </summary>
        private const int ShaderSphereSegments = 64;
        
        // Ring geometry
        private VertexBuffer? _ringVertexBuffer;
        /// <summary>
        /// Flat unit annulus in the XZ plane, from radius 0.6 to 1.0, drawn with both faces visible
        /// in the ring pass.
        /// </summary>
        private IndexBuffer? _ringIndexBuffer;
        private int _ringPrimitiveCount;
        /// <summary>
        /// 49 vertex pairs give 98 vertices; 48 quads give 96 triangles.
        /// </summary>
        private const int RingSegments = 48;
        
        // Billboard quad (for glow)
        private VertexBuffer? _billboardVertexBuffer;
        
        // Atmosphere geometry (sphere slightly larger than planet)
        private VertexBuffer? _atmosphereVertexBuffer;
        /// <summary>
        /// Unit sphere whose per-vertex alpha is highest at the poles; the fallback atmosphere draw
        /// scales it to 1.05 × the body radius.
        /// </summary>
        private IndexBuffer? _atmosphereIndexBuffer;
        private int _atmospherePrimitiveCount;
        
        // Cloud layer geometry
        private VertexBuffer? _cloudVertexBuffer;
        /// <summary>
        /// Unit sphere with noise-based alpha patches; the fallback cloud draw scales it to 1.08 ×
        /// the body radius.
        /// </summary>
        private IndexBuffer? _cloudIndexBuffer;
        private int _cloudPrimitiveCount;
        
        // Asteroid geometry (pre-generated variations)
        private const int AsteroidVariations = 8;
        /// <summary>
        /// Each variation is a 13 × 13 vertex grid (169 vertices, 288 triangles), displaced by
        /// noise.
        /// </summary>
        private const int AsteroidSegments = 12;
        /// <summary>
        /// Indexed by variation number 0 to 7; slot i holds the mesh built from random seed i ×
        /// 12345, so every run produces the same shapes.
        /// </summary>
        private VertexBuffer?[] _asteroidVertexBuffers = new VertexBuffer?[AsteroidVariations];
        private IndexBuffer?[] _asteroidIndexBuffers = new IndexBuffer?[AsteroidVariations];
        private int[] _asteroidPrimitiveCounts = new int[AsteroidVariations];
        
        // Time for animations
        private float _time;
        /// <summary>
        /// Accumulated cloud spin angle in radians, kept within about one turn by Update. Both
        /// cloud paths add it to the body's own rotation.
        /// </summary>
        private float _cloudRotation;
        /// <summary>
        /// Tests depth but does not write it, so atmosphere shells are hidden behind nearer opaque
        /// geometry without blocking later transparent layers.
        /// </summary>
        private readonly DepthStencilState _atmosphereDepthState;
        
        // Nearest star position for shadow calculations
        private Vector3 _starPosition;
        /// <summary>
        /// Turn the atmosphere and cloud passes on or off for all bodies; set through
        /// SetAtmosphereEnabled and SetCloudsEnabled.
        /// </summary>
        private bool _atmosphereEnabled = true;
        private bool _cloudsEnabled = true;
        /// <summary>
        /// When true, DrawBody returns before drawing any Star-type or light-emitting body. The
        /// glow pass is not affected.
        /// </summary>
        private bool _skipStarRendering = false;
        
        // Current light direction (toward star/light source)
        private Vector3 _currentLightDirection;
        
        // Current camera position for floating origin transformations
        private DVector3 _cameraPosition;
        /// <summary>
        /// Star colour, intensity and radius cached by Draw for the shader parameters and ring
        /// lighting. They keep these defaults only until the first Draw.
        /// </summary>
        private Color _starColor = Color.White;
        private float _starIntensity = 1f;
        private float _starRadius = 1f;
        /// <summary>
        /// Replaced by system.Bodies on each Draw. CalculateEclipseShadow takes its possible shadow
        /// casters from this list, so asteroids never cast eclipse shadows.
        /// </summary>
        private List<CelestialBody> _allBodies = new();

        /// <summary>
        /// Builds every mesh at once, so the device passed in must be ready for buffer creation.
        /// The effects need no loaded content; shaders come later through LoadShader.
        /// </summary>
        public CelestialRenderer(GraphicsDevice device)
        {
            _device = device;
            
            _solidEffect = new BasicEffect(device)
            {
                VertexColorEnabled = true,
                LightingEnabled = true,
                PreferPerPixelLighting = true
            };
            // EnableDefaultLighting turns on the standard three-light rig; Draw later reconfigures
            // DirectionalLight0 to follow the star.
            _solidEffect.EnableDefaultLighting();
            
            _glowEffect = new BasicEffect(device)
            {
                VertexColorEnabled = true,
                LightingEnabled = false
            };
            
            _ringEffect = new BasicEffect(device)
            {
                LightingEnabled = true,
                PreferPerPixelLighting = true,
                VertexColorEnabled = false
            };
            _ringEffect.EnableDefaultLighting();
            // Very low ambient, so the unlit side of a fallback ring stays almost black. The ring
            // shader path is given the same value as AmbientColor.
            _ringEffect.AmbientLightColor = new Vector3(0.04f, 0.05f, 0.06f);

            // Used only by the atmosphere pass: LessEqual test with depth writes off.
            _atmosphereDepthState = new DepthStencilState
            {
                DepthBufferEnable = true,
                DepthBufferWriteEnable = false,
                DepthBufferFunction = CompareFunction.LessEqual
            };
            
            // The generators touch no shared state other than their own fields, so this order is
            // free. All of them must finish before any Draw call binds their buffers.
            GenerateSphereMesh();
            GenerateShaderSphereMesh();
            GenerateRingMesh();
            GenerateBillboardMesh();
            GenerateAtmosphereMesh();
            GenerateCloudMesh();
            GenerateAsteroidMeshes();
        }
        
        /// <summary>
        /// Try to load the planet shader for enhanced rendering
        /// </summary>
        public void LoadShader(ContentManager content)
        {
            // Each of the three loads is tried on its own, so a missing file disables only its
            // feature. A failed planet shader leaves _planetShader null and _useShaders false.
            try
            {
                _planetShader = content.Load<Effect>("Effects/PlanetShader");
                // Set regardless of quality. If SetShaderQuality ran earlier with Low quality,
                // this load turns planet shaders back on; call SetShaderQuality after LoadShader
                // for the quality choice to hold.
                _useShaders = true;
            }
            catch (Exception)
            {
                _useShaders = false;
            }
            
            try
            {
                _starShader = content.Load<Effect>("Effects/StarShader");
            }
            catch (Exception)
            {
                _starShader = null;
            }

            try
            {
                _ringShader = content.Load<Effect>("Effects/PlanetRings");
                // A failed ring load leaves _ringShadersEnabled unchanged; DrawRings then falls
                // back because _ringShader is null.
                _ringShadersEnabled = true;
            }
            catch (Exception)
            {
                _ringShader = null;
            }
        }

        public void SetShaderQuality(GraphicsQuality quality)
        {
            // Medium or higher is required, and planet shaders also need a loaded effect. Low
            // quality switches off both shader paths, leaving the BasicEffect fallbacks.
            _useShaders = quality >= GraphicsQuality.Medium && _planetShader != null;
            // Set from quality alone; a missing ring shader is covered by the null check in
            // DrawRings.
            _ringShadersEnabled = quality >= GraphicsQuality.Medium;
        }

        public void SetAtmosphereEnabled(bool enabled)
        {
            _atmosphereEnabled = enabled;
        }

        public void SetCloudsEnabled(bool enabled)
        {
            _cloudsEnabled = enabled;
        }
        
        /// <summary>
        /// Lets the caller hide stars drawn by DrawBody, leaving glow billboards and other bodies
        /// unchanged.
        /// </summary>
        public void SetSkipStarRendering(bool skip)
        {
            _skipStarRendering = skip;
        }
        
        #region Mesh Generation
        
        /// <summary>
        /// Builds a latitude-longitude unit sphere. Theta steps from pole to pole and phi steps
        /// once around, and the last column repeats the first so the seam closes. Every position is
        /// on the unit sphere, so it doubles as the outward normal; world matrices then only apply
        /// scale, rotation and translation.
        /// </summary>
        private void GenerateSphereMesh()
        {
            var vertices = new List<VertexPositionColorNormal>();
            var indices = new List<short>();
            
            // Generate smooth sphere for display
            for (int y = 0; y <= SphereSegments; y++)
            {
                float theta = y * MathF.PI / SphereSegments;
                float sinTheta = MathF.Sin(theta);
                float cosTheta = MathF.Cos(theta);
                
                for (int x = 0; x <= SphereSegments; x++)
                {
                    float phi = x * 2 * MathF.PI / SphereSegments;
                    float sinPhi = MathF.Sin(phi);
                    float cosPhi = MathF.Cos(phi);
                    
                    float xPos = cosPhi * sinTheta;
                    float yPos = cosTheta;
                    float zPos = sinPhi * sinTheta;
                    
                    var position = new Vector3(xPos, yPos, zPos);
                    var normal = position; // For unit sphere, position = normal
                    
                    vertices.Add(new VertexPositionColorNormal(
                        position,
                        Color.White,
                        normal
                    ));
                }
            }
            
            for (int y = 0; y < SphereSegments; y++)
            {
                for (int x = 0; x < SphereSegments; x++)
                {
                    // Row-major grid index: i0 is the vertex at (y, x) and i1 the vertex directly
                    // below it in the next ring. For y = 1, x = 0 that gives i0 = 49 and i1 = 98.
                    int i0 = y * (SphereSegments + 1) + x;
                    int i1 = i0 + SphereSegments + 1;
                    
                    // Each grid cell becomes two triangles in the order (i0, i1, i0+1) and (i0+1,
                    // i1, i1+1). The shader sphere, atmosphere and cloud meshes list their cells
                    // in the opposite order, so their triangles wind the other way.
                    indices.Add((short)i0);
                    indices.Add((short)i1);
                    indices.Add((short)(i0 + 1));
                    
                    indices.Add((short)(i0 + 1));
                    indices.Add((short)i1);
                    indices.Add((short)(i1 + 1));
                }
            }
            
            _sphereVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionColorNormal), vertices.Count, BufferUsage.WriteOnly);
            _sphereVertexBuffer.SetData(vertices.ToArray());
            
            _sphereIndexBuffer = new IndexBuffer(_device, IndexElementSize.SixteenBits, indices.Count, BufferUsage.WriteOnly);
            _sphereIndexBuffer.SetData(indices.ToArray());
            // 48 × 48 cells × 2 triangles = 4608 primitives.
            _spherePrimitiveCount = indices.Count / 3;
        }
        
        /// <summary>
        /// Same parameterisation as GenerateSphereMesh, at 64 segments, adding UVs. U follows
        /// longitude and V runs from 0 at the top pole to 1 at the bottom, so the seam column
        /// carries U = 1 while the first column has U = 0.
        /// </summary>
        private void GenerateShaderSphereMesh()
        {
            var vertices = new List<VertexPositionNormalTexture>();
            var indices = new List<int>();
            
            // Higher resolution sphere for better shader parallax
            for (int y = 0; y <= ShaderSphereSegments; y++)
            {
                float theta = y * MathF.PI / ShaderSphereSegments;
                float sinTheta = MathF.Sin(theta);
                float cosTheta = MathF.Cos(theta);
                
                float v = y / (float)ShaderSphereSegments;
                
                for (int x = 0; x <= ShaderSphereSegments; x++)
                {
                    float phi = x * 2 * MathF.PI / ShaderSphereSegments;
                    float sinPhi = MathF.Sin(phi);
                    float cosPhi = MathF.Cos(phi);
                    
                    float u = x / (float)ShaderSphereSegments;
                    
                    float xPos = cosPhi * sinTheta;
                    float yPos = cosTheta;
                    float zPos = sinPhi * sinTheta;
                    
                    var position = new Vector3(xPos, yPos, zPos);
                    var normal = position;
                    
                    vertices.Add(new VertexPositionNormalTexture(
                        position,
                        normal,
                        new Vector2(u, v)
                    ));
                }
            }
            
            for (int y = 0; y < ShaderSphereSegments; y++)
            {
                for (int x = 0; x < ShaderSphereSegments; x++)
                {
                    int i0 = y * (ShaderSphereSegments + 1) + x;
                    int i1 = i0 + ShaderSphereSegments + 1;
                    
                    // Cells are listed as (i0, i0+1, i1) and (i0+1, i1+1, i1), the opposite
                    // winding from GenerateSphereMesh.
                    indices.Add(i0);
                    indices.Add(i0 + 1);
                    indices.Add(i1);
                    
                    indices.Add(i0 + 1);
                    indices.Add(i1 + 1);
                    indices.Add(i1);
                }
            }
            
            _shaderSphereVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionNormalTexture), vertices.Count, BufferUsage.WriteOnly);
            _shaderSphereVertexBuffer.SetData(vertices.ToArray());
            
            _shaderSphereIndexBuffer = new IndexBuffer(_device, IndexElementSize.ThirtyTwoBits, indices.Count, BufferUsage.WriteOnly);
            _shaderSphereIndexBuffer.SetData(indices.ToArray());
            _shaderSpherePrimitiveCount = indices.Count / 3;
        }
        
        /// <summary>
        /// Builds a unit annulus as a strip of quads. Each step around the circle adds an outer
        /// vertex, then an inner one, so even indices are outer and odd indices are inner. UV.x is
        /// 1 on the outer edge and 0 on the inner edge; UV.y is the fraction of a full turn.
        /// </summary>
        private void GenerateRingMesh()
        {
            var vertices = new List<VertexPositionNormalTexture>();
            var indices = new List<short>();
            
            float innerRadius = 0.6f;
            float outerRadius = 1.0f;
            
            for (int i = 0; i <= RingSegments; i++)
            {
                float angle = i * MathF.PI * 2 / RingSegments;
                float cos = MathF.Cos(angle);
                float sin = MathF.Sin(angle);
                
                // At the last step the angle is 2π, so UV.y reaches 1 while the position repeats
                // step 0.
                var outerUV = new Vector2(1.0f, angle / (MathF.PI * 2));
                var innerUV = new Vector2(0.0f, angle / (MathF.PI * 2));
                
                vertices.Add(new VertexPositionNormalTexture(
                    new Vector3(cos * outerRadius, 0, sin * outerRadius),
                    Vector3.Up,
                    outerUV
                ));
                
                vertices.Add(new VertexPositionNormalTexture(
                    new Vector3(cos * innerRadius, 0, sin * innerRadius),
                    Vector3.Up,
                    innerUV
                ));
            }
            
            for (int i = 0; i < RingSegments; i++)
            {
                // For step i = 3: i0 = 6 and i2 = 8 are outer vertices, i1 = 7 and i3 = 9 are
                // inner, giving triangles (6, 7, 8) and (7, 9, 8).
                int i0 = i * 2;
                int i1 = i * 2 + 1;
                int i2 = (i + 1) * 2;
                int i3 = (i + 1) * 2 + 1;
                
                indices.Add((short)i0);
                indices.Add((short)i1);
                indices.Add((short)i2);
                
                indices.Add((short)i1);
                indices.Add((short)i3);
                indices.Add((short)i2);
            }
            
            _ringVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionNormalTexture), vertices.Count, BufferUsage.WriteOnly);
            _ringVertexBuffer.SetData(vertices.ToArray());
            
            _ringIndexBuffer = new IndexBuffer(_device, IndexElementSize.SixteenBits, indices.Count, BufferUsage.WriteOnly);
            _ringIndexBuffer.SetData(indices.ToArray());
            _ringPrimitiveCount = indices.Count / 3;
        }
        
        /// <summary>
        /// Two triangles covering the square from −1 to 1 in the XY plane. DrawGlow supplies the
        /// world matrix that turns it toward the camera and scales it, and draws it without an
        /// index buffer.
        /// </summary>
        private void GenerateBillboardMesh()
        {
            var vertices = new VertexPositionColor[]
            {
                new VertexPositionColor(new Vector3(-1, -1, 0), Color.White),
                new VertexPositionColor(new Vector3(1, -1, 0), Color.White),
                new VertexPositionColor(new Vector3(1, 1, 0), Color.White),
                new VertexPositionColor(new Vector3(-1, -1, 0), Color.White),
                new VertexPositionColor(new Vector3(1, 1, 0), Color.White),
                new VertexPositionColor(new Vector3(-1, 1, 0), Color.White),
            };
            
            _billboardVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionColor), vertices.Length, BufferUsage.WriteOnly);
            _billboardVertexBuffer.SetData(vertices);
        }
        
        /// <summary>
        /// Generate atmosphere mesh - clean sphere with gradient opacity
        /// </summary>
        private void GenerateAtmosphereMesh()
        {
            // Built with the same grid, index order and 16-bit limit as the cloud mesh, but with a
            // fixed blue vertex colour.
            var vertices = new List<VertexPositionColor>();
            var indices = new List<short>();
            
            // Create a clean sphere with slightly increased resolution for smoothness
            for (int y = 0; y <= SphereSegments; y++)
            {
                float theta = y * MathF.PI / SphereSegments;
                float sinTheta = MathF.Sin(theta);
                float cosTheta = MathF.Cos(theta);
                
                for (int x = 0; x <= SphereSegments; x++)
                {
                    float phi = x * 2 * MathF.PI / SphereSegments;
                    float sinPhi = MathF.Sin(phi);
                    float cosPhi = MathF.Cos(phi);
                    
                    // Unit sphere; scaled to 1.05x the planet radius when drawn
                    float xPos = cosPhi * sinTheta;
                    float yPos = cosTheta;
                    float zPos = sinPhi * sinTheta;
                    
                    // Atmosphere opacity peaks at the poles
                    float viewAngle = MathF.Abs(cosTheta); // 0 at equator, 1 at poles
                    // Alpha grows linearly with |cos θ|: 0.3 on the equator, 0.5 at 60° from a
                    // pole (cos = 0.5), and 0.7 at the poles.
                    float alpha = 0.3f + viewAngle * 0.4f;
                    
                    var color = new Color(100, 150, 255, alpha * 255);
                    
                    vertices.Add(new VertexPositionColor(
                        new Vector3(xPos, yPos, zPos),
                        color
                    ));
                }
            }
            
            for (int y = 0; y < SphereSegments; y++)
            {
                for (int x = 0; x < SphereSegments; x++)
                {
                    int i0 = y * (SphereSegments + 1) + x;
                    int i1 = i0 + SphereSegments + 1;
                    
                    indices.Add((short)i0);
                    indices.Add((short)(i0 + 1));
                    indices.Add((short)i1);
                    
                    indices.Add((short)(i0 + 1));
                    indices.Add((short)(i1 + 1));
                    indices.Add((short)i1);
                }
            }
            
            _atmosphereVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionColor), vertices.Count, BufferUsage.WriteOnly);
            _atmosphereVertexBuffer.SetData(vertices.ToArray());
            
            _atmosphereIndexBuffer = new IndexBuffer(_device, IndexElementSize.SixteenBits, indices.Count, BufferUsage.WriteOnly);
            _atmosphereIndexBuffer.SetData(indices.ToArray());
            _atmospherePrimitiveCount = indices.Count / 3;
        }
        
        /// <summary>
        /// Generate cloud layer mesh - moon-like surface with noise pattern
        /// </summary>
        private void GenerateCloudMesh()
        {
            // Same grid as the atmosphere mesh, with white vertex colour and alpha taken from a
            // noise term, so cloud patches are baked into the mesh, not textured.
            var vertices = new List<VertexPositionColor>();
            var indices = new List<short>();
            
            // Create cloud layer sphere with increased resolution for smoothness
            for (int y = 0; y <= SphereSegments; y++)
            {
                float theta = y * MathF.PI / SphereSegments;
                float sinTheta = MathF.Sin(theta);
                float cosTheta = MathF.Cos(theta);
                
                for (int x = 0; x <= SphereSegments; x++)
                {
                    float phi = x * 2 * MathF.PI / SphereSegments;
                    float sinPhi = MathF.Sin(phi);
                    float cosPhi = MathF.Cos(phi);
                    
                    // Unit sphere; scaled to 1.08x the planet radius when drawn
                    float xPos = cosPhi * sinTheta;
                    float yPos = cosTheta;
                    float zPos = sinPhi * sinTheta;
                    
                    // Simple noise to create cloud patches
                    float noise = (MathF.Sin(xPos * 10f) * MathF.Cos(yPos * 8f) * MathF.Sin(zPos * 12f) + 1.0f) * 0.5f;
                    float cloudCoverage = 0.2f + noise * 0.4f;
                    
                    var color = new Color(255, 255, 255, cloudCoverage * 255);
                    
                    vertices.Add(new VertexPositionColor(
                        new Vector3(xPos, yPos, zPos),
                        color
                    ));
                }
            }
            
            for (int y = 0; y < SphereSegments; y++)
            {
                for (int x = 0; x < SphereSegments; x++)
                {
                    int i0 = y * (SphereSegments + 1) + x;
                    int i1 = i0 + SphereSegments + 1;
                    
                    indices.Add((short)i0);
                    indices.Add((short)(i0 + 1));
                    indices.Add((short)i1);
                    
                    indices.Add((short)(i0 + 1));
                    indices.Add((short)(i1 + 1));
                    indices.Add((short)i1);
                }
            }
            
            _cloudVertexBuffer = new VertexBuffer(_device, typeof(VertexPositionColor), vertices.Count, BufferUsage.WriteOnly);
            _cloudVertexBuffer.SetData(vertices.ToArray());
            
            _cloudIndexBuffer = new IndexBuffer(_device, IndexElementSize.SixteenBits, indices.Count, BufferUsage.WriteOnly);
            _cloudIndexBuffer.SetData(indices.ToArray());
            _cloudPrimitiveCount = indices.Count / 3;
        }
        
        /// <summary>
        /// Generate detailed asteroid mesh variations with proper normals
        /// </summary>
        private void GenerateAsteroidMeshes()
        {
            // Create multiple asteroid variations with different noise patterns
            for (int variation = 0; variation < AsteroidVariations; variation++)
            {
                // Each variation gets new lists, which become its own buffers at the end of the
                // loop pass.
                var vertices = new List<VertexPositionColorNormal>();
                var indices = new List<short>();
                
                // Create noise field for this variation
                var rand = new Random(variation * 12345);
                // First pass: a radius multiplier for every grid point. Normals in the second pass
                // need neighbouring values, so the whole field must be filled first.
                var noiseField = new float[AsteroidSegments + 1, AsteroidSegments + 1];
                
                for (int y = 0; y <= AsteroidSegments; y++)
                {
                    for (int x = 0; x <= AsteroidSegments; x++)
                    {
                        float theta = y * MathF.PI / AsteroidSegments;
                        float phi = x * 2 * MathF.PI / AsteroidSegments;
                        
                        float xPos = MathF.Cos(phi) * MathF.Sin(theta);
                        float yPos = MathF.Cos(theta);
                        float zPos = MathF.Sin(phi) * MathF.Sin(theta);
                        
                        // Three sine octaves at rising frequency; the variation index shifts their
                        // phases so each variation has its own shape.
                        float noise1 = MathF.Sin(xPos * 3f + variation) * MathF.Cos(yPos * 4f) * MathF.Sin(zPos * 3f);
                        float noise2 = MathF.Sin(xPos * 7f) * MathF.Cos(yPos * 8f + variation * 2) * MathF.Sin(zPos * 6f);
                        float noise3 = MathF.Sin(xPos * 15f + variation * 3) * MathF.Cos(yPos * 12f) * MathF.Sin(zPos * 14f);
                        
                        // With weights 0.3, 0.15 and 0.08 the combined noise stays within ±0.53.
                        // The random factor lies in [0.8, 1.2], so each radius stays roughly
                        // between 0.36 and 1.64.
                        float combinedNoise = noise1 * 0.3f + noise2 * 0.15f + noise3 * 0.08f;
                        float individualRandom = 1.0f + ((float)rand.NextDouble() - 0.5f) * 0.4f;
                        // The last column copies column 0 so the seam vertices coincide.
                        // NextDouble is still called for those points, which keeps the random
                        // sequence the same for every variation.
                        noiseField[y, x] = x == AsteroidSegments ? noiseField[y, 0] : 1.0f + combinedNoise * individualRandom;
                    }
                }
                
                // Generate vertices with computed normals
                for (int y = 0; y <= AsteroidSegments; y++)
                {
                    float theta = y * MathF.PI / AsteroidSegments;
                    float sinTheta = MathF.Sin(theta);
                    float cosTheta = MathF.Cos(theta);
                    
                    for (int x = 0; x <= AsteroidSegments; x++)
                    {
                        float phi = x * 2 * MathF.PI / AsteroidSegments;
                        float sinPhi = MathF.Sin(phi);
                        float cosPhi = MathF.Cos(phi);
                        
                        float xPos = cosPhi * sinTheta;
                        float yPos = cosTheta;
                        float zPos = sinPhi * sinTheta;
                        
                        // Second pass: move each unit-sphere point outward by its field value.
                        float radiusNoise = noiseField[y, x];
                        var position = new Vector3(xPos, yPos, zPos) * radiusNoise;
                        
                        // Compute normal from neighboring vertices
                        float rDiff = (y < AsteroidSegments ? noiseField[y + 1, x] : noiseField[y, x]) - 
                                      (y > 0 ? noiseField[y - 1, x] : noiseField[y, x]);
                        // Column AsteroidSegments duplicates column 0, so across the seam the
                        // neighbours are columns 1 and AsteroidSegments - 1 for both seam columns.
                        float phiDiff = noiseField[y, x < AsteroidSegments ? x + 1 : 1] - 
                                        noiseField[y, x > 0 ? x - 1 : AsteroidSegments - 1];
                        
                        // Partial derivatives of the unit-sphere position with respect to theta
                        // and phi. tangentPhi scales with sin θ, so it becomes zero at the poles,
                        // and there only rDiff tilts the normal.
                        var tangentTheta = new Vector3(
                            MathF.Cos(phi) * MathF.Cos(theta),
                            -MathF.Sin(theta),
                            MathF.Sin(phi) * MathF.Cos(theta)
                        );
                        
                        var tangentPhi = new Vector3(
                            -MathF.Sin(phi) * MathF.Sin(theta),
                            0,
                            MathF.Cos(phi) * MathF.Sin(theta)
                        );
                        
                        Vector3 normal = Vector3.Normalize(position);
                        // Tilts the radial normal against the slope of the radius field: where the
                        // radius grows toward +theta or +phi, the normal leans the other way. The
                        // 0.5 turns the two-step difference into a per-step slope.
                        normal = Vector3.Normalize(normal - tangentTheta * rDiff * 0.5f - tangentPhi * phiDiff * 0.5f);
                        
                        // Each vertex gets a random grey in [0.4, 0.7] with slightly lower green
                        // and blue, so the rock colour varies across the surface.
                        float brightness = 0.4f + (float)rand.NextDouble() * 0.3f;
                        var color = new Color(brightness, brightness * 0.95f, brightness * 0.9f);
                        
                        vertices.Add(new VertexPositionColorNormal(position, color, normal));
                    }
                }
                
                for (int y = 0; y < AsteroidSegments; y++)
                {
                    for (int x = 0; x < AsteroidSegments; x++)
                    {
                        // Same grid indexing and winding as GenerateSphereMesh, with a row width
                        // of 13 vertices.
                        int i0 = y * (AsteroidSegments + 1) + x;
                        int i1 = i0 + AsteroidSegments + 1;
                        
                        indices.Add((short)i0);
                        indices.Add((short)i1);
                        indices.Add((short)(i0 + 1));
                        
                        indices.Add((short)(i0 + 1));
                        indices.Add((short)i1);
                        indices.Add((short)(i1 + 1));
                    }
                }
                
                _asteroidVertexBuffers[variation] = new VertexBuffer(_device, typeof(VertexPositionColorNormal), vertices.Count, BufferUsage.WriteOnly);
                _asteroidVertexBuffers[variation]!.SetData(vertices.ToArray());
                
                _asteroidIndexBuffers[variation] = new IndexBuffer(_device, IndexElementSize.SixteenBits, indices.Count, BufferUsage.WriteOnly);
                _asteroidIndexBuffers[variation]!.SetData(indices.ToArray());
                _asteroidPrimitiveCounts[variation] = indices.Count / 3;
            }
        }
        
        #endregion
        
        #region Update
        
        /// <summary>
        /// Advances the clock that drives the shader Time parameters and the cloud spin. Frame rate
        /// affects only how smoothly these change, not how fast.
        /// </summary>
        public void Update(float deltaTime)
        {
            _time += deltaTime;
            // At 0.02 radians per second, one full cloud turn takes about 314 seconds.
            _cloudRotation += deltaTime * 0.02f; // Slow cloud movement
            
            // Wraps with a single subtraction; a deltaTime large enough to pass 4π in one step
            // would leave a value above 2π until later frames.
            if (_cloudRotation > MathF.PI * 2)
                _cloudRotation -= MathF.PI * 2;
        }
        
        #endregion
        
        #region Rendering
        
        /// <summary>
        /// Runs the frame in a fixed order: glow, opaque bodies, atmospheres, clouds, rings,
        /// asteroids. The camera and star fields must be refreshed first, because every helper
        /// converts positions with _cameraPosition and lights with the cached star data.
        /// </summary>
        public void Draw(SolarSystem system, Camera3D camera)
        {
            // Store camera position for floating origin transformations
            _cameraPosition = camera.WorldPosition;
            
            // Star position is critical for star surface, corona, and planet lighting.
            _starPosition = system.Star.Position;
            _starColor = system.Star.PrimaryColor;
            _starIntensity = system.Star.LightIntensity;
            _starRadius = system.Star.Radius;
            _allBodies = system.Bodies;
            
            // Reset every frame. DrawBody's fallback path blends AmbientLightColor toward each
            // body's colour, and DrawAsteroids overwrites it, so without this reset the previous
            // frame's last value would carry over.
            _solidEffect.DirectionalLight0.Enabled = true;
            _solidEffect.DirectionalLight0.SpecularColor = new Vector3(0.35f);
            _solidEffect.DiffuseColor = system.Star.PrimaryColor.ToVector3();
            _solidEffect.AmbientLightColor = new Vector3(0.06f);
            
            // Pass 1: additive glow with depth read only, so billboards add light but never block
            // later geometry. Star-type bodies are excluded even when they emit light.
            _device.BlendState = BlendState.Additive;
            _device.DepthStencilState = DepthStencilState.DepthRead;
            foreach (var body in system.Bodies)
            {
                if (body.BodyType != CelestialBodyType.Star && (body.GlowIntensity > 0 || body.EmitsLight))
                {
                    DrawGlow(body, camera);
                }
            }

            // Pass 2: opaque bodies with depth writes. Star-type bodies are kept only if they emit
            // light, and bodies with a MeshPlanet are left out of every pass here.
            _device.BlendState = BlendState.Opaque;
            _device.DepthStencilState = DepthStencilState.Default;
            _device.RasterizerState = RasterizerState.CullCounterClockwise;
            // Sorted nearest first by squared distance to camera.Position, so the last body drawn
            // is the farthest; its light direction is the one left in _currentLightDirection for
            // the later passes.
            var drawableBodies = system.Bodies
                .Where(b => b.BodyType != CelestialBodyType.Star || b.EmitsLight)
                .Where(b => b.MeshPlanet == null)
                .OrderBy(b => Vector3.DistanceSquared(camera.Position, b.Position))
                .ToList();
            foreach (var body in drawableBodies)
            {
                DrawBody(body, camera);
            }
            
            // Pass 3: Draw atmospheres (with lighting)
            if (_atmosphereEnabled)
            {
                _device.BlendState = BlendState.NonPremultiplied;
                _device.DepthStencilState = _atmosphereDepthState;
                _device.RasterizerState = RasterizerState.CullCounterClockwise;
                foreach (var body in system.Bodies)
                {
                    // Only planets, moons and dwarf planets that emit no light get an atmosphere,
                    // and the shader path needs both the shader flag and a loaded planet shader.
                    if (body.MeshPlanet == null && (body.BodyType == CelestialBodyType.Planet || body.BodyType == CelestialBodyType.Moon || body.BodyType == CelestialBodyType.DwarfPlanet) && !body.EmitsLight)
                    {
                        if (_useShaders && _planetShader != null)
                        {
                            DrawAtmosphereWithShader(body, camera);
                        }
                        else
                        {
                            DrawAtmosphere(body, camera);
                        }
                    }
                }
            }
            
            // Pass 4: Draw cloud layers (with lighting)
            if (_cloudsEnabled)
            {
                _device.BlendState = BlendState.AlphaBlend;
                _device.DepthStencilState = DepthStencilState.Default;
                _device.RasterizerState = RasterizerState.CullCounterClockwise;
                
                foreach (var body in system.Bodies)
                {
                    // Clouds go only on Planet-type bodies. The fallback DrawClouds switches the
                    // depth state to DepthRead, and that state stays in place for the ring pass
                    // that follows.
                    if (body.MeshPlanet == null && body.BodyType == CelestialBodyType.Planet && !body.EmitsLight)
                    {
                        if (_useShaders && _planetShader != null)
                        {
                            DrawCloudsWithShader(body, camera);
                        }
                        else
                        {
                            DrawClouds(body, camera);
                        }
                    }
                }
            }
            
            // Pass 5: Draw rings (semi-transparent, after planets)
            _device.BlendState = BlendState.AlphaBlend;
            _device.RasterizerState = RasterizerState.CullNone;
            foreach (var body in system.Bodies)
            {
                if (body.HasRings)
                {
                    DrawRings(body, camera);
                }
            }
            
            // Pass 6: Draw asteroids
            _device.BlendState = BlendState.Opaque;
            _device.RasterizerState = RasterizerState.CullCounterClockwise;
            DrawAsteroids(system.Asteroids, camera);
        }

        /// <summary>
        /// Writes depth for every non-star body without a MeshPlanet, and for every asteroid, using
        /// the effect's WriteDepth technique. Nothing is drawn when no effect is given. Asteroids
        /// use the smooth sphere here, not their noisy variation meshes.
        /// </summary>
        public void DrawDepthPass(SolarSystem system, Camera3D camera, Effect? depthEffect)
        {
            if (depthEffect == null)
            {
                return;
            }

            _cameraPosition = camera.WorldPosition;
            // View-projection is computed once per call and combined with each body's world matrix
            // in DrawBodyDepth.
            var viewProj = camera.ViewMatrix * camera.ProjectionMatrix;
            _device.DepthStencilState = DepthStencilState.Default;
            _device.BlendState = BlendState.Opaque;
            _device.RasterizerState = RasterizerState.CullCounterClockwise;
            depthEffect.CurrentTechnique = depthEffect.Techniques["WriteDepth"];

            foreach (var body in system.Bodies)
            {
                // Skipped by body type, so a light-emitting body that is not Star-type still
                // writes depth.
                if (body.BodyType == CelestialBodyType.Star)
                {
                    continue;
                }

                if (body.MeshPlanet != null)
                {
                    continue;
                }

                DrawBodyDepth(body, camera, depthEffect, viewProj);
            }

            foreach (var asteroid in system.Asteroids)
            {
                DrawBodyDepth(asteroid, camera, depthEffect, viewProj);
            }
        }

        /// <summary>
        /// Uses the same scale, spin, tilt and translation order as the visible body paths, so
        /// depth matches the fallback sphere surface.
        /// </summary>
        private void DrawBodyDepth(CelestialBody body, Camera3D camera, Effect depthEffect, Matrix viewProj)
        {
            var relativePos = GetRelativePosition(body.Position);
            
            // Row-vector order: scale the unit sphere to the radius, spin about Y, tilt about X,
            // then move to the camera-relative position.
            Matrix world = Matrix.CreateScale(body.Radius)
                         * Matrix.CreateRotationY(body.RotationAngle)
                         * Matrix.CreateRotationX(body.AxialTilt)
                         * Matrix.CreateTranslation(relativePos);
            
            depthEffect.Parameters["WorldViewProjection"]?.SetValue(world * viewProj);
            
            _device.SetVertexBuffer(_sphereVertexBuffer);
            _device.Indices = _sphereIndexBuffer;
            
            foreach (var pass in depthEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _spherePrimitiveCount);
            }
        }
        
        /// <summary>
        /// Draw a Minecraft-style atmospheric blue glow
        /// </summary>
        private void DrawAtmosphere(CelestialBody body, Camera3D camera)
        {
            // Fallback atmosphere: the vertex-coloured shell scaled to 1.05 × radius, with
            // brightness and alpha from the viewing geometry. It draws nothing when the body sits
            // at the camera origin.
            var relativePos = GetRelativePosition(body.Position);
            
            var atmosphereWorld = Matrix.CreateScale(body.Radius * 1.05f)
                                * Matrix.CreateRotationY(body.RotationAngle)
                                * Matrix.CreateRotationX(body.AxialTilt)
                                * Matrix.CreateTranslation(relativePos);
            
            _glowEffect.World = atmosphereWorld;
            _glowEffect.View = camera.ViewMatrix;
            _glowEffect.Projection = camera.ProjectionMatrix;
            
            var atmosphereColor = GetAtmosphereColor(body);
            // relativePos is the body's position with the camera at the origin, so this vector
            // points from the body back toward the camera.
            Vector3 toLight = -relativePos;
            // Returns before drawing when the body is essentially at the camera, because the
            // direction could not be normalised.
            if (toLight.LengthSquared() < 0.001f)
            {
                return;
            }
            toLight = Vector3.Normalize(toLight);
            // toParent points toward the parent body, or toward the world origin when there is no
            // parent.
            Vector3 toParent = body.Parent != null
                ? Vector3.Normalize(body.Parent.Position - body.Position)
                : Vector3.Normalize(-body.Position);
            // 1 minus the cosine between the two directions gives a value from 0 to 2, and the
            // power curve raises that to about 5.28 at the top. With a dot product of 0 this gives
            // 1 and brightness 1.0; with 1 it gives 0 and brightness 0.38; with −1 it gives about
            // 5.28 and brightness about 3.65.
            float facingSun = MathF.Max(0f, 1f - Vector3.Dot(toLight, toParent));
            facingSun = MathF.Pow(facingSun, 2.4f);
            float brightness = 0.38f + facingSun * 0.62f;
            
            _glowEffect.DiffuseColor = atmosphereColor.ToVector3() * brightness;
            // Alpha follows brightness: 0.171 at the lowest brightness and 0.45 at brightness 1.
            // The effect's Alpha keeps whatever value this yields at higher brightness.
            _glowEffect.Alpha = brightness * 0.45f;
            
            _device.SetVertexBuffer(_atmosphereVertexBuffer);
            _device.Indices = _atmosphereIndexBuffer;
            
            foreach (var pass in _glowEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _atmospherePrimitiveCount);
            }
        }
        
        /// <summary>
        /// Draw cloud layer with Minecraft-style aesthetic
        /// </summary>
        private void DrawClouds(CelestialBody body, Camera3D camera)
        {
            // Fallback clouds: the noise-alpha shell at 1.08 × radius, spun by the body's rotation
            // plus the shared cloud angle, so the clouds drift over the surface.
            var relativePos = GetRelativePosition(body.Position);
            
            var cloudWorld = Matrix.CreateScale(body.Radius * 1.08f)
                           * Matrix.CreateRotationY(body.RotationAngle + _cloudRotation)
                           * Matrix.CreateRotationX(body.AxialTilt)
                           * Matrix.CreateTranslation(relativePos);
            
            _glowEffect.World = cloudWorld;
            _glowEffect.View = camera.ViewMatrix;
            _glowEffect.Projection = camera.ProjectionMatrix;
            
            // Very subtle cloud color with minimal tint
            var cloudColor = Color.Lerp(Color.White, body.GlowColor, 0.2f);
            
            _glowEffect.DiffuseColor = cloudColor.ToVector3();
            _glowEffect.Alpha = 0.3f; // Much more transparent
            
            _device.SetVertexBuffer(_cloudVertexBuffer);
            _device.Indices = _cloudIndexBuffer;
            
            // Use depth read only for clouds
            _device.DepthStencilState = DepthStencilState.DepthRead;
            
            foreach (var pass in _glowEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _cloudPrimitiveCount);
            }
        }
        
        /// <summary>
        /// Get atmosphere color based on planet color and type
        /// </summary>
        private Color GetAtmosphereColor(CelestialBody body)
        {
            // Analyze primary color to determine atmosphere type
            Color primary = body.PrimaryColor;
            float r = primary.R / 255f;
            float g = primary.G / 255f;
            float b = primary.B / 255f;
            
            // Determine atmosphere color based on planet colors
            // Blue dominant = blue atmosphere
            if (b > r && b > g)
            {
                return new Color(100, 150, 255); // Nice blue
            }
            // Red/orange = orange/red atmosphere  
            else if (r > 0.7f && g > 0.5f)
            {
                return new Color(255, 180, 120); // Orange/amber
            }
            // Volcanic = reddish atmosphere
            else if (body.GlowIntensity > 0.3f)
            {
                return new Color(255, 120, 80); // Reddish glow
            }
            // Default subtle blue
            else
            {
                return new Color(150, 180, 255);
            }
        }
        
        /// <summary>
        /// Converts a single-precision world position through DVector3 against the cached camera
        /// position. Every draw path places geometry with the result, treating the camera as the
        /// origin.
        /// </summary>
        private Vector3 GetRelativePosition(Vector3 worldPosition)
        {
            var dVec = new DVector3(worldPosition);
            return dVec.ToRelativeVector3(_cameraPosition);
        }
        
        /// <summary>
        /// Overload for positions already held as DVector3, with the same camera-relative result.
        /// </summary>
        private Vector3 GetRelativePosition(DVector3 worldPosition)
        {
            return worldPosition.ToRelativeVector3(_cameraPosition);
        }
        
        /// <summary>
        /// Calculate eclipse shadow factor using Sun-Earth-Moon geometry.
        /// Returns 1.0 for full lighting, 0.0 for full shadow (inside umbra).
        /// </summary>
        private float CalculateEclipseShadow(CelestialBody body)
        {
            // Don't calculate shadows for stars
            if (body.EmitsLight || body.BodyType == CelestialBodyType.Star)
                return 1f;

            // Uses world-space positions and the cached star position, not camera-relative values,
            // since only distances and directions between bodies matter here.
            Vector3 bodyPos = body.Position;
            Vector3 toStar = _starPosition - bodyPos;
            float distanceToStar = toStar.Length();
            
            if (distanceToStar < 0.001f)
                return 1f;

            Vector3 toStarNorm = toStar / distanceToStar;
            
            // Check shadow from all bodies (especially moons)
            float minShadowFactor = 1f;
            
            // Every non-star body other than the receiver counts as a possible occluder. The
            // darkest result is kept, so overlapping casters do not stack.
            foreach (var shadowCaster in _allBodies)
            {
                if (shadowCaster == body || shadowCaster.BodyType == CelestialBodyType.Star)
                    continue;
                
                // Vector from body to shadow caster
                Vector3 toShadowCaster = shadowCaster.Position - bodyPos;
                float distanceToShadowCaster = toShadowCaster.Length();
                
                // Project shadow caster onto line between body and star
                float projection = Vector3.Dot(toShadowCaster, toStarNorm);
                
                // Only check shadows if shadow caster is between body and star
                if (projection <= 0f || projection >= distanceToStar)
                    continue;
                
                // Calculate closest point on line to shadow caster
                Vector3 projectedPoint = bodyPos + toStarNorm * projection;
                float perpDistance = Vector3.Distance(projectedPoint, shadowCaster.Position);
                
                // Shadow caster radius
                float casterRadius = shadowCaster.Radius;
                
                // Shadow widens with distance (penumbra)
                float penumbraScale = 1f + (projection / distanceToStar) * 0.1f;
                float effectiveShadowRadius = casterRadius * penumbraScale;
                
                // Check if inside shadow cone
                if (perpDistance < effectiveShadowRadius)
                {
                    // Calculate shadow intensity (stronger in center, weaker at edge - penumbra)
                    float shadowIntensity = 1f - (perpDistance / effectiveShadowRadius);
                    shadowIntensity = MathF.Pow(shadowIntensity, 0.5f); // Softer penumbra
                    
                    // Darkest in umbra
                    if (perpDistance < casterRadius * 0.7f)
                    {
                        // Inside 70% of the caster radius the intensity moves toward 1 as the
                        // centre gets closer. Continuing the example, t = 0.5 / 0.7 = 0.714 gives
                        // about 0.803, and at distance 0 it reaches 1.
                        shadowIntensity = MathHelper.Lerp(1f, shadowIntensity, perpDistance / (casterRadius * 0.7f));
                    }
                    
                    // Apply shadow - moons cast lighter shadows
                    float bodyShadowFactor = 1f - (shadowIntensity * 0.9f); // 90% max shadow
                    minShadowFactor = MathF.Min(minShadowFactor, bodyShadowFactor);
                }
            }
            
            return minShadowFactor;
        }
        
        /// <summary>
        /// Public, so it can be called outside Draw; it then uses the camera position and star data
        /// cached by the last Draw or DrawDepthPass. It picks a light direction, then draws with
        /// the star shader, the planet shader, or BasicEffect, in that order of preference.
        /// </summary>
        public void DrawBody(CelestialBody body, Camera3D camera)
        {
            // Find the emitted-light source that should illuminate this body.
            Vector3? lightTarget = null;
            CelestialBody? currentBody = body;
            // Walks up the Parent chain to the nearest light emitter. For a moon whose parent
            // planet orbits an emitting star, the walk goes moon, planet, star.
            while (currentBody != null && !currentBody.EmitsLight)
            {
                currentBody = currentBody.Parent;
            }

            // A body that emits light itself gets no target; it falls through to the world-origin
            // direction below.
            if (currentBody != null && currentBody.EmitsLight && currentBody != body)
            {
                lightTarget = currentBody.Position;
            }

            Vector3 lightDirection;
            if (lightTarget.HasValue)
            {
                lightDirection = Vector3.Normalize(lightTarget.Value - body.Position);
            }
            else if (body.Position.LengthSquared() > 0.001f)
            {
                lightDirection = Vector3.Normalize(-body.Position);
            }
            else
            {
                lightDirection = Vector3.Down;
            }

            // Store for use in atmosphere and cloud drawing
            _currentLightDirection = lightDirection;

            // Skip star rendering when requested
            if ((body.BodyType == CelestialBodyType.Star || body.EmitsLight))
            {
                if (_skipStarRendering)
                    return;
            }

            // Try star shader first for star rendering with mesh
            if ((body.BodyType == CelestialBodyType.Star || body.EmitsLight) && _starShader != null)
            {
                DrawStarWithShader(body, camera);
                return;
            }
            
            // Try shader for planets and gas giants
            if (_useShaders && _planetShader != null && !body.EmitsLight)
            {
                DrawBodyWithShader(body, camera);
                return;
            }
            
            // Fallback to legacy rendering
            var relativePos = GetRelativePosition(body.Position);
            
            // Same transform order as the depth pass, using the 48-segment colour-and-normal
            // sphere.
            var worldMatrix = Matrix.CreateScale(body.Radius)
                            * Matrix.CreateRotationY(body.RotationAngle)
                            * Matrix.CreateRotationX(body.AxialTilt)
                            * Matrix.CreateTranslation(relativePos);
            
            _solidEffect.World = worldMatrix;
            _solidEffect.View = camera.ViewMatrix;
            _solidEffect.Projection = camera.ProjectionMatrix;
            _solidEffect.DiffuseColor = body.PrimaryColor.ToVector3();
            // Highlights are 35% of the way from the star colour to the body's secondary colour.
            _solidEffect.SpecularColor = Vector3.Lerp(_starColor.ToVector3(), body.SecondaryColor.ToVector3(), 0.35f);
            _solidEffect.SpecularPower = 96f;
            // Halves the distance between the current ambient and 8% of the body colour. Since the
            // value carries over from the previous call, each body's ambient depends on the bodies
            // drawn before it in the frame.
            _solidEffect.AmbientLightColor = Vector3.Lerp(_solidEffect.AmbientLightColor, body.PrimaryColor.ToVector3() * 0.08f, 0.5f);
            _solidEffect.DirectionalLight0.Direction = lightDirection;
            
            if (body.EmitsLight)
            {
                // Stars look brightest and simplest, but now with mesh
                _solidEffect.LightingEnabled = false;
                // With lighting off this is the final colour. At intensity 1 it is three times the
                // primary colour, which drives most channels to full brightness.
                _solidEffect.DiffuseColor = body.PrimaryColor.ToVector3() * body.LightIntensity * 3f;
            }
            else
            {
                _solidEffect.LightingEnabled = true;
                // Set only for lit bodies; an emitter keeps whatever emissive colour the previous
                // lit body left behind.
                _solidEffect.EmissiveColor = body.SecondaryColor.ToVector3() * 0.05f;
            }
            
            _device.SetVertexBuffer(_sphereVertexBuffer);
            _device.Indices = _sphereIndexBuffer;
            
            foreach (var pass in _solidEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _spherePrimitiveCount);
            }
            
            // Reset lighting
            _solidEffect.LightingEnabled = true;
        }
        
        /// <summary>
        /// Draw a star using the star shader for better visual quality
        /// </summary>
        private void DrawStarWithShader(CelestialBody body, Camera3D camera)
        {
            // Two passes over the shader sphere: an opaque StarSurface pass that writes depth,
            // then an additive StarCorona pass with depth read only. Render state is reset
            // afterwards.
            if (_starShader == null) return;
            
            var relativePos = GetRelativePosition(body.Position);
            
            // Create world matrix for star
            var world = Matrix.CreateScale(body.Radius)
                      * Matrix.CreateRotationY(body.RotationAngle)
                      * Matrix.CreateRotationX(body.AxialTilt)
                      * Matrix.CreateTranslation(relativePos);
            
            // The shader gets both the full transform and the world matrix, with the camera fixed
            // at the origin of camera-relative space.
            var wvp = world * camera.ViewMatrix * camera.ProjectionMatrix;
            
            // Set shader parameters
            _starShader.Parameters["WorldViewProjection"]?.SetValue(wvp);
            _starShader.Parameters["World"]?.SetValue(world);
            _starShader.Parameters["CameraPosition"]?.SetValue(Vector3.Zero); // Camera is at origin in relative space
            _starShader.Parameters["Time"]?.SetValue(_time);
            _starShader.Parameters["StarRadius"]?.SetValue(body.Radius);
            
            // Star colors
            var starColor = body.PrimaryColor.ToVector3();
            _starShader.Parameters["StarColor"]?.SetValue(starColor);
            
            // Corona and glow colors derived from star color
            var coronaColor = Vector3.Lerp(starColor, new Vector3(1f, 0.7f, 0.4f), 0.3f);
            var glowColor = Vector3.Lerp(starColor, new Vector3(1f, 0.4f, 0.2f), 0.4f);
            _starShader.Parameters["CoronaColor"]?.SetValue(coronaColor);
            _starShader.Parameters["GlowColor"]?.SetValue(glowColor);
            
            // Star content configuration
            _starShader.Parameters["Brightness"]?.SetValue(body.LightIntensity);
            _starShader.Parameters["CoronaIntensity"]?.SetValue(1.5f);
            _starShader.Parameters["SurfaceDetail"]?.SetValue(1.0f);
            
            // Enable depth testing with opaque blending for the surface
            _device.DepthStencilState = DepthStencilState.Default;
            _device.BlendState = BlendState.Opaque;
            
            // Draw star surface
            _starShader.CurrentTechnique = _starShader.Techniques["StarSurface"];
            
            _device.SetVertexBuffer(_shaderSphereVertexBuffer);
            _device.Indices = _shaderSphereIndexBuffer;
            
            foreach (var pass in _starShader.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _shaderSpherePrimitiveCount);
            }
            
            // Draw corona/glow as a separate additive pass
            var coronaWorld = Matrix.CreateScale(body.Radius)
                            * Matrix.CreateRotationY(body.RotationAngle)
                            * Matrix.CreateRotationX(body.AxialTilt)
                            * Matrix.CreateTranslation(relativePos);
            
            var coronaWvp = coronaWorld * camera.ViewMatrix * camera.ProjectionMatrix;
            _starShader.Parameters["WorldViewProjection"]?.SetValue(coronaWvp);
            _starShader.Parameters["World"]?.SetValue(coronaWorld);
            
            // Additive blend with depth read only, so the corona brightens what is behind it and
            // does not hide bodies drawn later.
            _device.BlendState = BlendState.Additive;
            _device.DepthStencilState = DepthStencilState.DepthRead;
            _device.RasterizerState = RasterizerState.CullCounterClockwise;
            
            _starShader.CurrentTechnique = _starShader.Techniques["StarCorona"];
            
            foreach (var pass in _starShader.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _shaderSpherePrimitiveCount);
            }
            
            // Reset render states
            _device.BlendState = BlendState.Opaque;
            _device.DepthStencilState = DepthStencilState.Default;
            _device.RasterizerState = RasterizerState.CullCounterClockwise;
        }
        
        /// <summary>
        /// Draw a body using the planet shader for better visuals
        /// </summary>
        private void DrawBodyWithShader(CelestialBody body, Camera3D camera)
        {
            // Draws an opaque lit body on the shader sphere. The technique depends on the body:
            // Star when it emits light, GasGiant for gas and ice giants, and PlanetSurface
            // otherwise.
            if (_planetShader == null) return;
            
            var relativePos = GetRelativePosition(body.Position);
            
            // Create world matrix
            var world = Matrix.CreateScale(body.Radius)
                      * Matrix.CreateRotationY(body.RotationAngle)
                      * Matrix.CreateRotationX(body.AxialTilt)
                      * Matrix.CreateTranslation(relativePos);
            
            // Calculate inverse transpose for normal transformation
            var worldInverseTranspose = Matrix.Transpose(Matrix.Invert(world));
            
            // Calculate eclipse shadow factor
            float shadowFactor = CalculateEclipseShadow(body);
            
            // Set shader parameters
            _planetShader.Parameters["World"]?.SetValue(world);
            _planetShader.Parameters["View"]?.SetValue(camera.ViewMatrix);
            _planetShader.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);
            _planetShader.Parameters["WorldInverseTranspose"]?.SetValue(worldInverseTranspose);
            _planetShader.Parameters["CameraPosition"]?.SetValue(Vector3.Zero); // Camera is at origin in relative space
            _planetShader.Parameters["LightDirection"]?.SetValue(_currentLightDirection);
            _planetShader.Parameters["LightColor"]?.SetValue(_starColor.ToVector3());
            // The shader clock runs at a tenth of the real animation time.
            _planetShader.Parameters["Time"]?.SetValue(_time / 10f); // Slow cloud movement
            _planetShader.Parameters["PlanetCenter"]?.SetValue(relativePos);
            _planetShader.Parameters["PlanetRadius"]?.SetValue(body.Radius);
            _planetShader.Parameters["PrimaryColor"]?.SetValue(body.PrimaryColor.ToVector3());
            _planetShader.Parameters["SecondaryColor"]?.SetValue(body.SecondaryColor.ToVector3());
            _planetShader.Parameters["ShadowFactor"]?.SetValue(shadowFactor);
            // The star position is converted to the same camera-relative space as PlanetCenter, so
            // the shader can compare the two directly.
            _planetShader.Parameters["StarPosition"]?.SetValue(GetRelativePosition(_starPosition));
            _planetShader.Parameters["StarColor"]?.SetValue(_starColor.ToVector3());
            _planetShader.Parameters["StarIntensity"]?.SetValue(_starIntensity);
            
            // Choose shader technique based on body type
            string technique = body.EmitsLight
                ? "Star"
                : (body.BodyType == CelestialBodyType.GasGiant || body.BodyType == CelestialBodyType.IceGiant) 
                    ? "GasGiant" 
                    : "PlanetSurface";
            
            _planetShader.CurrentTechnique = _planetShader.Techniques[technique];
            
            // Enable depth and no blending for opaque planets
            _device.DepthStencilState = DepthStencilState.Default;
            _device.BlendState = BlendState.Opaque;
            
            _device.SetVertexBuffer(_shaderSphereVertexBuffer);
            _device.Indices = _shaderSphereIndexBuffer;
            
            foreach (var pass in _planetShader.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _shaderSpherePrimitiveCount);
            }
        }
        
        /// <summary>
        /// Draw atmosphere using shader (with normal transparency for skylight)
        /// </summary>
        private void DrawAtmosphereWithShader(CelestialBody body, Camera3D camera)
        {
            // Shader atmosphere: the shader sphere scaled to the radius chosen by
            // GetAtmosphereParameters, with scattering coefficients for the Atmosphere technique.
            // It relies on the NonPremultiplied blend and no-write depth state set by Draw.
            if (_planetShader == null) return;
            
            var relativePos = GetRelativePosition(body.Position);
            
            // Calculate eclipse shadow factor
            float shadowFactor = CalculateEclipseShadow(body);
            GetAtmosphereParameters(body, out float atmosphereScale, out var betaRayleigh, out var betaMie, out float rayleighHeight, out float mieHeight, out float mieG, out float density, out float rayleighStrength, out float mieStrength);
            // For example, a blue planet of radius 10 gets a shell of radius 12.2 from the 1.22
            // scale.
            float atmosphereRadius = body.Radius * atmosphereScale;

            var world = Matrix.CreateScale(atmosphereRadius * 1f)
                      * Matrix.CreateRotationY(body.RotationAngle)
                      * Matrix.CreateRotationX(body.AxialTilt)
                      * Matrix.CreateTranslation(relativePos);

            var worldInverseTranspose = Matrix.Transpose(Matrix.Invert(world));

            // Set shader parameters
            _planetShader.Parameters["World"]?.SetValue(world);
            _planetShader.Parameters["View"]?.SetValue(camera.ViewMatrix);
            _planetShader.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);
            _planetShader.Parameters["WorldInverseTranspose"]?.SetValue(worldInverseTranspose);
            _planetShader.Parameters["CameraPosition"]?.SetValue(Vector3.Zero); // Camera is at origin in relative space
            _planetShader.Parameters["LightDirection"]?.SetValue(_currentLightDirection);
            _planetShader.Parameters["LightColor"]?.SetValue(_starColor.ToVector3());
            _planetShader.Parameters["StarColor"]?.SetValue(_starColor.ToVector3());
            _planetShader.Parameters["StarIntensity"]?.SetValue(_starIntensity);
            _planetShader.Parameters["ShadowFactor"]?.SetValue(shadowFactor);
            _planetShader.Parameters["PlanetCenter"]?.SetValue(relativePos);
            _planetShader.Parameters["PlanetRadius"]?.SetValue(body.Radius);
            _planetShader.Parameters["AtmosphereRadius"]?.SetValue(atmosphereRadius);
            _planetShader.Parameters["BetaRayleigh"]?.SetValue(betaRayleigh);
            _planetShader.Parameters["BetaMie"]?.SetValue(betaMie);
            _planetShader.Parameters["RayleighScaleHeight"]?.SetValue(rayleighHeight);
            _planetShader.Parameters["MieScaleHeight"]?.SetValue(mieHeight);
            _planetShader.Parameters["MieG"]?.SetValue(mieG);
            _planetShader.Parameters["AtmosphereDensity"]?.SetValue(density);
            _planetShader.Parameters["RayleighStrength"]?.SetValue(rayleighStrength);
            _planetShader.Parameters["MieStrength"]?.SetValue(mieStrength);

            _planetShader.CurrentTechnique = _planetShader.Techniques["Atmosphere"];
            
            _device.SetVertexBuffer(_shaderSphereVertexBuffer);
            _device.Indices = _shaderSphereIndexBuffer;
            
            foreach (var pass in _planetShader.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _shaderSpherePrimitiveCount);
            }
        }
        
        /// <summary>
        /// Fills every output with defaults, then lets the first matching case return its own set.
        /// The order is Moon, volcanic glow above 0.25, blue-dominant, orange, red, then white.
        /// Only when none of those match do the GasGiant and IceGiant types change the defaults.
        /// </summary>
        private void GetAtmosphereParameters(CelestialBody body,
                                            out float atmosphereScale,
                                            out Vector3 betaRayleigh,
                                            out Vector3 betaMie,
                                            out float rayleighHeight,
                                            out float mieHeight,
                                            out float mieG,
                                            out float density,
                                            out float rayleighStrength,
                                            out float mieStrength)
        {
            // Default Earth-like atmosphere
            atmosphereScale = 1.2f;
            // The Rayleigh and Mie vectors are per-channel RGB coefficients; blue is largest for
            // Rayleigh here, and Mie is the same in every channel.
            betaRayleigh = new Vector3(0.0058f, 0.0135f, 0.0331f);
            betaMie = new Vector3(0.021f, 0.021f, 0.021f);
            rayleighHeight = 0.25f;
            mieHeight = 0.08f;
            mieG = 0.8f;
            density = 1.0f;
            rayleighStrength = 1.0f;
            mieStrength = 0.8f;
            
            // Get atmosphere characteristics from body and its properties
            Color primary = body.PrimaryColor;
            float r = primary.R / 255f;
            float g = primary.G / 255f;
            float b = primary.B / 255f;
            
            // Blue-dominant means blue is strictly greater than both red and green; ties fall
            // through to the later tests.
            bool isBlue = b > r && b > g;
            bool isOrange = r > 0.65f && g > 0.45f && b < 0.55f;
            bool isVolcanic = body.GlowIntensity > 0.25f;
            // Example: (230, 80, 60) gives r = 0.90, g = 0.31 and b = 0.24. That fails the orange
            // test because green is not above 0.45, and passes red, so a non-volcanic planet of
            // this colour gets the 1.08 shell.
            bool isRed = r > 0.55f && g < 0.45f && b < 0.4f;
            bool isWhite = r > 0.8f && g > 0.8f && b > 0.85f;
            
            // Base configuration by body type
            if (body.BodyType == CelestialBodyType.Moon)
            {
                // Thin atmosphere for moons
                atmosphereScale = 1.03f;
                betaRayleigh = new Vector3(0.001f, 0.0015f, 0.002f);
                betaMie = new Vector3(0.005f, 0.005f, 0.005f);
                rayleighHeight = 0.15f;
                mieHeight = 0.05f;
                mieG = 0.6f;
                density = 0.15f;
                rayleighStrength = 0.3f;
                mieStrength = 0.2f;
                return;
            }
            else if (isVolcanic)
            {
                // Volcanic planets - thick reddish atmosphere
                atmosphereScale = 1.18f;
                betaRayleigh = new Vector3(0.012f, 0.006f, 0.003f); // Strong red-orange tint
                betaMie = new Vector3(0.035f, 0.025f, 0.015f);
                rayleighHeight = 0.2f;
                mieHeight = 0.12f;
                mieG = 0.65f;
                density = 1.8f;
                rayleighStrength = 1.2f;
                mieStrength = 1.5f;
                return;
            }
            else if (isBlue)
            {
                // Blue atmosphere (Earth-like)
                atmosphereScale = 1.22f;
                betaRayleigh = new Vector3(0.0055f, 0.013f, 0.035f);
                betaMie = new Vector3(0.018f, 0.018f, 0.018f);
                rayleighHeight = 0.28f;
                mieHeight = 0.08f;
                mieG = 0.82f;
                density = 1.1f;
                rayleighStrength = 1.2f;
                mieStrength = 0.7f;
                return;
            }
            else if (isOrange)
            {
                // Orange/amber atmosphere
                atmosphereScale = 1.15f;
                betaRayleigh = new Vector3(0.008f, 0.009f, 0.012f);
                betaMie = new Vector3(0.03f, 0.025f, 0.018f);
                rayleighHeight = 0.22f;
                mieHeight = 0.1f;
                mieG = 0.72f;
                density = 0.9f;
                rayleighStrength = 0.8f;
                mieStrength = 1.3f;
                return;
            }
            else if (isRed)
            {
                // Red atmosphere
                atmosphereScale = 1.08f;
                betaRayleigh = new Vector3(0.01f, 0.005f, 0.003f);
                betaMie = new Vector3(0.025f, 0.018f, 0.012f);
                rayleighHeight = 0.18f;
                mieHeight = 0.06f;
                mieG = 0.7f;
                density = 0.4f;
                rayleighStrength = 0.6f;
                mieStrength = 1.0f;
                return;
            }
            else if (isWhite)
            {
                // White/thin atmosphere
                atmosphereScale = 1.10f;
                betaRayleigh = new Vector3(0.004f, 0.008f, 0.02f);
                betaMie = new Vector3(0.012f, 0.012f, 0.014f);
                rayleighHeight = 0.2f;
                mieHeight = 0.06f;
                mieG = 0.75f;
                density = 0.5f;
                rayleighStrength = 0.9f;
                mieStrength = 0.5f;
                return;
            }
            
            // Default gas giant atmosphere (thicker haze)
            if (body.BodyType == CelestialBodyType.GasGiant)
            {
                // Reached only by gas giants that match no colour case; a blue gas giant takes the
                // blue set above.
                atmosphereScale = 1.35f;
                betaRayleigh = new Vector3(0.004f, 0.008f, 0.018f);
                betaMie = new Vector3(0.04f, 0.035f, 0.03f);
                rayleighHeight = 0.3f;
                mieHeight = 0.15f;
                mieG = 0.85f;
                density = 2.0f;
                rayleighStrength = 0.6f;
                mieStrength = 1.8f;
            }
            else if (body.BodyType == CelestialBodyType.IceGiant)
            {
                atmosphereScale = 1.3f;
                betaRayleigh = new Vector3(0.003f, 0.012f, 0.03f);
                betaMie = new Vector3(0.02f, 0.022f, 0.025f);
                rayleighHeight = 0.28f;
                mieHeight = 0.12f;
                mieG = 0.78f;
                density = 1.6f;
                rayleighStrength = 1.0f;
                mieStrength = 1.2f;
            }
        }
        
        /// <summary>
        /// Draw clouds using shader (with normal transparency)
        /// </summary>
        private void DrawCloudsWithShader(CelestialBody body, Camera3D camera)
        {
            // Shader clouds: the shader sphere scaled just above the surface and spun by the
            // shared cloud angle times a per-body speed. It returns early when the chosen density
            // is below 0.05.
            if (_planetShader == null) return;
            
            var relativePos = GetRelativePosition(body.Position);
            
            // Get cloud parameters based on planet type
            GetCloudParameters(body, out float cloudHeight, out float cloudDensity, out float cloudSpeed);
            
            // Skip cloud rendering if no clouds
            if (cloudDensity < 0.05f)
                return;
            
            // Clouds render slightly larger than planet for layering effect
            var world = Matrix.CreateScale(body.Radius * cloudHeight)
                      * Matrix.CreateRotationY(body.RotationAngle + _cloudRotation * cloudSpeed)
                      * Matrix.CreateRotationX(body.AxialTilt)
                      * Matrix.CreateTranslation(relativePos);
            
            var worldInverseTranspose = Matrix.Transpose(Matrix.Invert(world));

            // Set shader parameters
            _planetShader.Parameters["World"]?.SetValue(world);
            _planetShader.Parameters["View"]?.SetValue(camera.ViewMatrix);
            _planetShader.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);
            _planetShader.Parameters["WorldInverseTranspose"]?.SetValue(worldInverseTranspose);
            _planetShader.Parameters["CameraPosition"]?.SetValue(Vector3.Zero); // Camera is at origin in relative space
            _planetShader.Parameters["LightDirection"]?.SetValue(_currentLightDirection);
            _planetShader.Parameters["Time"]?.SetValue(_time / 10f);
            _planetShader.Parameters["CloudDensity"]?.SetValue(cloudDensity);
            // The shader's own cloud speed is a fixed constant, unrelated to the per-body speed
            // used for the mesh rotation.
            _planetShader.Parameters["CloudSpeed"]?.SetValue(0.002f);

            // Use Clouds technique for cloud layer (with proper transparency)
            _planetShader.CurrentTechnique = _planetShader.Techniques["Clouds"];
            
            _device.SetVertexBuffer(_shaderSphereVertexBuffer);
            _device.Indices = _shaderSphereIndexBuffer;
            
            foreach (var pass in _planetShader.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _shaderSpherePrimitiveCount);
            }
        }
        
        /// <summary>
        /// Defaults of 1.018 × radius, density 0.45 and speed 0.25 apply to any non-moon that
        /// matches no case, for example a white rocky planet. Moons return density 0 straight away;
        /// the other cases are tested in order volcanic, blue, orange, red, then gas or ice giant.
        /// </summary>
        private void GetCloudParameters(CelestialBody body, 
                                        out float cloudHeight, 
                                        out float cloudDensity, 
                                        out float cloudSpeed)
        {
            // Default cloud settings
            cloudHeight = 1.018f; // Just above planet surface
            cloudDensity = 0.45f; // Moderate clouds
            cloudSpeed = 0.25f; // Slow movement
            
            Color primary = body.PrimaryColor;
            float r = primary.R / 255f;
            float g = primary.G / 255f;
            float b = primary.B / 255f;
            
            // Determine cloud characteristics based on color
            bool isBlue = b > r && b > g;
            bool isOrange = r > 0.65f && g > 0.45f && b < 0.55f;
            bool isVolcanic = body.GlowIntensity > 0.25f;
            bool isRed = r > 0.55f && g < 0.45f && b < 0.4f;
            
            if (body.BodyType == CelestialBodyType.Moon)
            {
                // Moons typically have no atmosphere/clouds
                cloudDensity = 0f;
                return;
            }
            
            if (isVolcanic)
            {
                // Volcanic planets have thick ash/smoke clouds
                cloudHeight = 1.025f;
                cloudDensity = 0.7f;
                cloudSpeed = 0.4f;
            }
            else if (isBlue)
            {
                // Earth-like with white clouds
                cloudHeight = 1.015f;
                cloudDensity = 0.55f;
                cloudSpeed = 0.2f;
            }
            else if (isOrange)
            {
                // Orange atmospheres typically have fewer/thin clouds
                cloudHeight = 1.02f;
                cloudDensity = 0.25f;
                cloudSpeed = 0.35f;
            }
            else if (isRed)
            {
                // Red planets may have dust clouds
                cloudHeight = 1.012f;
                cloudDensity = 0.15f;
                cloudSpeed = 0.3f;
            }
            else if (body.BodyType == CelestialBodyType.GasGiant || 
                     body.BodyType == CelestialBodyType.IceGiant)
            {
                // Gas giants have band patterns handled in shader
                cloudDensity = 0f;
            }
        }
        
        /// <summary>
        /// Draw glow effect as a camera-facing billboard
        /// </summary>
        private void DrawGlow(CelestialBody body, Camera3D camera)
        {
            // Draws a camera-facing quad whose size falls with distance and is capped at 11 × the
            // body radius. Emitters get a fixed strength; other bodies get one taken from their
            // glow intensity.
            var relativePos = GetRelativePosition(body.Position);
            float distanceFromCamera = relativePos.Length();
            // Extra size that fades with distance: at distance 10 the factor is 12, at 1000 it is
            // 1.11, and any distance up to 1 gives the maximum of 111.
            float perspectiveScale = 1f + 110f / MathF.Max(distanceFromCamera, 1f);
            float glowSize = body.Radius * (body.EmitsLight ? 3.6f : 1.8f) * perspectiveScale;
            // Example: an emitter at distance 10 would get 3.6 × 12 = 43.2 × radius, which the cap
            // brings down to 11 × radius.
            glowSize = MathF.Min(glowSize, body.Radius * 11f);
            
            // Face camera
            Vector3 forward = -relativePos;
            if (forward.LengthSquared() < 0.001f) return;
            forward = Vector3.Normalize(forward);
            
            Vector3 right = Vector3.Normalize(Vector3.Cross(Vector3.Up, forward));
            Vector3 up = Vector3.Cross(forward, right);
            
            // Rows are the scaled right and up axes, the unscaled facing axis, and the
            // translation. The quad has z = 0, so the third row does not affect its size. The quad
            // spans ±1, so its full width is twice glowSize.
            var billboardWorld = new Matrix(
                right.X * glowSize, right.Y * glowSize, right.Z * glowSize, 0,
                up.X * glowSize, up.Y * glowSize, up.Z * glowSize, 0,
                forward.X, forward.Y, forward.Z, 0,
                relativePos.X, relativePos.Y, relativePos.Z, 1
            );
            
            _glowEffect.World = billboardWorld;
            _glowEffect.View = camera.ViewMatrix;
            _glowEffect.Projection = camera.ProjectionMatrix;
            
            var glowColor = body.GlowColor;
            // Non-emitters are clamped to [0.1, 1]: glow 0.5 gives 0.325, with alpha 0.2925.
            float glowIntensity = body.EmitsLight
                ? 0.9f
                : MathHelper.Clamp(body.GlowIntensity * 0.65f, 0.1f, 1f);
            
            _glowEffect.DiffuseColor = glowColor.ToVector3() * glowIntensity;
            _glowEffect.Alpha = glowIntensity * 0.9f;
            
            _device.SetVertexBuffer(_billboardVertexBuffer);
            
            foreach (var pass in _glowEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Draws the six unindexed vertices as two triangles.
                _device.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
            }
        }
        
        /// <summary>
        /// Draws the unit annulus tilted with the body and centred on it, with no spin. The ring
        /// shader path passes the radii as parameters and leaves the mesh unscaled. The fallback
        /// path scales the mesh by the outer radius, so its inner edge is fixed at 0.6 of it and
        /// RingInnerRadius is not used.
        /// </summary>
        private void DrawRings(CelestialBody body, Camera3D camera)
        {
            var relativePos = GetRelativePosition(body.Position);
            var ringMatrix = Matrix.CreateRotationX(body.AxialTilt)
                           * Matrix.CreateTranslation(relativePos);
            
            // Inner and outer ring colors derived from the body's ring color
            var ringColorRgb = body.RingColor.ToVector3();
            // Both colours are clamped to [0, 1]. A ring colour of (0.8, 0.7, 0.6) gives an inner
            // colour of (0.90, 0.79, 0.68) and an outer colour of (0.73, 0.64, 0.55).
            var ringColorInner = Vector3.Clamp(ringColorRgb * 1.1f + new Vector3(0.02f), Vector3.Zero, Vector3.One);
            var ringColorOuter = Vector3.Clamp(ringColorRgb * 0.9f + new Vector3(0.01f), Vector3.Zero, Vector3.One);
            // Opacity comes from the alpha byte of the ring colour; 128 gives about 0.50.
            float ringOpacity = body.RingColor.A / 255f;

            _device.SetVertexBuffer(_ringVertexBuffer);
            _device.Indices = _ringIndexBuffer;
            
            // Both the loaded effect and the quality flag are needed. The ring shader draws with
            // whatever technique is current on it, since none is selected here.
            if (_ringShader != null && _ringShadersEnabled)
            {
                _ringShader.Parameters["World"]?.SetValue(ringMatrix);
                _ringShader.Parameters["View"]?.SetValue(camera.ViewMatrix);
                _ringShader.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);
                _ringShader.Parameters["CameraPosition"]?.SetValue(Vector3.Zero); // Camera is at origin in relative space
                _ringShader.Parameters["PlanetCenter"]?.SetValue(relativePos);
                _ringShader.Parameters["PlanetRadius"]?.SetValue(body.Radius);
                _ringShader.Parameters["RingInnerRadius"]?.SetValue(body.RingInnerRadius);
                _ringShader.Parameters["RingOuterRadius"]?.SetValue(body.RingOuterRadius);
                _ringShader.Parameters["RingColorInner"]?.SetValue(ringColorInner);
                _ringShader.Parameters["RingColorOuter"]?.SetValue(ringColorOuter);
                _ringShader.Parameters["RingOpacity"]?.SetValue(ringOpacity);
                _ringShader.Parameters["LightDirection"]?.SetValue(_currentLightDirection);
                // Light strength is the cached star colour times its intensity, and the light
                // direction is the one left by the last body drawn in the body pass.
                _ringShader.Parameters["LightColor"]?.SetValue(_starColor.ToVector3() * _starIntensity);
                _ringShader.Parameters["AmbientColor"]?.SetValue(new Vector3(0.04f, 0.05f, 0.06f));
                _ringShader.Parameters["BackscatterStrength"]?.SetValue(2.0f);
                _ringShader.Parameters["BackscatterSharpness"]?.SetValue(4.0f);
                _ringShader.Parameters["BandFrequency"]?.SetValue(220f);
                _ringShader.Parameters["BandContrast"]?.SetValue(3f);
                _ringShader.Parameters["FineNoiseAmount"]?.SetValue(0.20f);
                _ringShader.Parameters["Time"]?.SetValue(_time);
                
                foreach (var pass in _ringShader.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _ringPrimitiveCount);
                }
            }
            else
            {
                _ringEffect.World = Matrix.CreateScale(body.RingOuterRadius) * ringMatrix;
                _ringEffect.View = camera.ViewMatrix;
                _ringEffect.Projection = camera.ProjectionMatrix;
                _ringEffect.DiffuseColor = ringColorRgb;
                _ringEffect.Alpha = ringOpacity;
                _ringEffect.DirectionalLight0.Direction = _currentLightDirection;
                
                foreach (var pass in _ringEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _ringPrimitiveCount);
                }
            }
        }
        
        /// <summary>
        /// Draw asteroids with varied shapes and realistic lighting
        /// </summary>
        private void DrawAsteroids(List<CelestialBody> asteroids, Camera3D camera)
        {
            // Draws each asteroid close enough to be seen with one of the eight baked meshes,
            // chosen from its name, using _solidEffect with the lighting left from the body pass.
            // Asteroids further than 1000 units from the camera are skipped.
            float maxRenderDistance = 1000f; // Only render asteroids within 1000 units of camera
            
            foreach (var asteroid in asteroids)
            {
                // Distance culling for performance
                float distToCamera = Vector3.Distance(camera.Position, asteroid.Position);
                if (distToCamera > maxRenderDistance) continue;
                
                // Skip tiny asteroids (can't be seen)
                if (asteroid.Radius / distToCamera < 0.001f) continue;
                
                var relativePos = GetRelativePosition(asteroid.Position);
                
                // Pick asteroid variation based on name hash for consistency
                int variation = Math.Abs(asteroid.Name.GetHashCode()) % AsteroidVariations;
                
                // Rotation axis and angle (tumbling)
                float rotX = (asteroid.Name.GetHashCode() * 0.1f) % (MathF.PI * 2);
                float rotZ = (asteroid.Name.GetHashCode() * 0.17f) % (MathF.PI * 2);
                
                // Fixed X tilt first, then the live spin about Y, then the fixed Z tilt and
                // translation, so each asteroid tumbles about its own tilted axis.
                var world = Matrix.CreateScale(asteroid.Radius)
                          * Matrix.CreateRotationX(rotX)
                          * Matrix.CreateRotationY(asteroid.RotationAngle)
                          * Matrix.CreateRotationZ(rotZ)
                          * Matrix.CreateTranslation(relativePos);
                
                _solidEffect.World = world;
                _solidEffect.View = camera.ViewMatrix;
                _solidEffect.Projection = camera.ProjectionMatrix;
                
                var color = asteroid.PrimaryColor.ToVector3();
                _solidEffect.DiffuseColor = color;
                // Overwrites the shared ambient for every asteroid; Draw resets it at the start of
                // the next frame.
                _solidEffect.AmbientLightColor = color * 0.15f;
                
                // Use pre-generated mesh variation
                _device.SetVertexBuffer(_asteroidVertexBuffers[variation]);
                _device.Indices = _asteroidIndexBuffers[variation];
                
                foreach (var pass in _solidEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _asteroidPrimitiveCounts[variation]);
                }
            }
        }
        
        #endregion
        
        #region Cleanup
        
        /// <summary>
        /// Releases the three BasicEffects, the planet and ring shader effects, and every vertex
        /// and index buffer built by the generators, including each asteroid variation.
        /// </summary>
        public void Dispose()
        {
            _solidEffect?.Dispose();
            _glowEffect?.Dispose();
            _ringEffect?.Dispose();
            _planetShader?.Dispose();
            _ringShader?.Dispose();
            
            _sphereVertexBuffer?.Dispose();
            _sphereIndexBuffer?.Dispose();
            _shaderSphereVertexBuffer?.Dispose();
            _shaderSphereIndexBuffer?.Dispose();
            _ringVertexBuffer?.Dispose();
            _ringIndexBuffer?.Dispose();
            _billboardVertexBuffer?.Dispose();
            _atmosphereVertexBuffer?.Dispose();
            _atmosphereIndexBuffer?.Dispose();
            _cloudVertexBuffer?.Dispose();
            _cloudIndexBuffer?.Dispose();
            
            if (_asteroidVertexBuffers != null)
            {
                foreach (var buffer in _asteroidVertexBuffers)
                {
                    buffer?.Dispose();
                }
            }
            
            if (_asteroidIndexBuffers != null)
            {
                foreach (var buffer in _asteroidIndexBuffers)
                {
                    buffer?.Dispose();
                }
            }
            
            GC.SuppressFinalize(this);
        }
        
        #endregion
    }
}
