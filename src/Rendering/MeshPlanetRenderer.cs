/*
 * Draws a planet built from level-of-detail triangle patches, together with a ray-marched
 * atmosphere shell seen from space and a sky dome seen from inside the air. The constructor sets
 * up the fallback lighting and builds two unit-sphere meshes. LoadContent then loads the shaders
 * and the rock albedo and normal layers, scaled to the quality setting, and builds atlases from
 * them. Each Draw call derives the sun from the star and measures the camera-relative distance to
 * choose among surface, ground sky, space halo and distant-body rendering. The sun and shadow
 * fields are shared state that the setters write and the draw methods read on the next frame.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.World;
using StarmadeRemake.Core;

namespace StarmadeRemake.Rendering
{
    /// <summary>
    /// Renderer for planets using triangle mesh geometry with quadtree LOD.
    /// </summary>
    public class MeshPlanetRenderer : IDisposable
    {
        /// <summary>
        /// Device on which every buffer, render target and texture here is created; the draw
        /// methods also change its blend, depth and rasterizer state and reset it afterwards.
        /// </summary>
        private readonly GraphicsDevice _graphicsDevice;
        /// <summary>
        /// Fixed-function fallback, used for the surface when the terrain shader is missing and
        /// always for the wireframe view; its lights are set in the constructor and partly
        /// rewritten by SetSunLight on each Draw.
        /// </summary>
        private BasicEffect _effect;
        /// <summary>
        /// Holds both the SpaceAtmosphere and GroundAtmosphere techniques; it stays null if loading
        /// failed, and then both atmosphere draw methods return without drawing.
        /// </summary>
        private Effect _atmosphereEffect;
        /// <summary>
        /// When null after LoadContent, DrawSurface takes the BasicEffect path with a single albedo
        /// texture per planet.
        /// </summary>
        private Effect _terrainEffect;
        /// <summary>
        /// Makes Dispose run its body once; later calls return at once.
        /// </summary>
        private bool _disposed;
        
        /// <summary>
        /// Built at the end of LoadContent from the eight layer arrays, in 2 columns by 4 rows.
        /// </summary>
        private Texture2D _albedoAtlas;
        private Texture2D _normalAtlas;
        private Texture2D _pbrAtlas;
        /// <summary>
        /// Either the loaded cube texture or a dark placeholder gradient; only the terrain shader
        /// binds it.
        /// </summary>
        private TextureCube _environmentMap;
        
        // Atmosphere sphere mesh for ray marching
        private VertexBuffer _atmosphereVertexBuffer;
        /// <summary>
        /// Triangle count for drawing is this value divided by 3.
        /// </summary>
        private IndexBuffer _atmosphereIndexBuffer;
        /// <summary>
        /// With the 32 by 16 mesh from the constructor this is 3072, which is 1024 triangles.
        /// </summary>
        private int _atmosphereIndexCount;
        
        // Sky dome for ground atmosphere rendering
        private VertexBuffer _skyDomeVertexBuffer;
        /// <summary>
        /// Built by CreateSkyDome with the reverse winding of the atmosphere sphere; the sky dome
        /// is drawn centered on the camera, not on the planet.
        /// </summary>
        private IndexBuffer _skyDomeIndexBuffer;
        /// <summary>
        /// Same count as the atmosphere sphere for the same segment and ring numbers.
        /// </summary>
        private int _skyDomeIndexCount;
        
        // Shadow mapping for planet terrain
        private Texture2D _shadowMap;
        /// <summary>
        /// Stays Identity until SetShadowMap; DrawSurface compares against Identity before logging
        /// its zero-scale warning.
        /// </summary>
        private Matrix _lightViewProjection = Matrix.Identity;
        /// <summary>
        /// Passed through to the terrain shader unchanged as ShadowCameraPosition.
        /// </summary>
        private Vector3 _shadowCameraPosition;
        /// <summary>
        /// True only while SetShadowMap last received a non-null map; ClearShadowMap sets it false.
        /// </summary>
        private bool _shadowsEnabled;
        /// <summary>
        /// One-shot flag so the bound-texture line is logged on the first terrain-shader frame
        /// only.
        /// </summary>
        private bool _hasLoggedTextureInfo;
        
        // Distance thresholds for rendering
        private const float SurfaceRenderDistance = 2.5f;
        /// <summary>
        /// The atmosphere shell radius is planet radius times this, so a radius of 1000 gives a
        /// shell of 1250; Draw uses the same radius both for the inside test and for the blend
        /// bands.
        /// </summary>
        public const float AtmosphereScale = 1.25f;
        
        // High-Fidelity Texture Embedding
        private SpriteBatch _spriteBatch;
        /// <summary>
        /// Eight layers, indexed in step with RockTextureNames and RockNormalNames; an entry stays
        /// null when its asset failed to load.
        /// </summary>
        private readonly Texture2D[] _rockAlbedos = new Texture2D[8];
        private readonly Texture2D[] _rockNormals = new Texture2D[8];
        /// <summary>
        /// Every entry is a flat placeholder made in LoadContent, with metallic in red, roughness
        /// in green and ambient occlusion in blue.
        /// </summary>
        private readonly Texture2D[] _rockPBRMaps = new Texture2D[8];
        
        // Dynamic sun light parameters (update from planet's primary star)
        private Vector3 _sunDirection = Vector3.Normalize(new Vector3(1, -1, 1));
        /// <summary>
        /// Overwritten on each Draw through UpdateSunFromStar, so these start values only matter
        /// before the first Draw.
        /// </summary>
        private Vector3 _sunColor = new Vector3(1.0f, 0.98f, 0.95f);
        /// <summary>
        /// 20 is the reference level: SetSunLight and DrawSurface both divide by 20, so 20 gives an
        /// ambient scale and shader intensity of 1.
        /// </summary>
        private float _sunIntensity = 20.0f;
        private bool _useTriplanarMapping = true;  // Enable to eliminate seams/pinching
        /// <summary>
        /// Read only by ScaleTexture while LoadContent runs; changing it afterwards does not
        /// rescale layers already loaded.
        /// </summary>
        private GraphicsQuality _terrainTextureQuality = GraphicsQuality.High; // Texture quality setting

        /// <summary>
        /// Creates the SpriteBatch, sets up the three-light BasicEffect and builds both sphere
        /// meshes, so the renderer can draw with fallbacks even before LoadContent.
        /// </summary>
        public MeshPlanetRenderer(GraphicsDevice graphicsDevice)
        {
            _graphicsDevice = graphicsDevice;
            // This batch is used only to render textures into render targets, in DecompressTexture
            // and ScaleTexture.
            _spriteBatch = new SpriteBatch(graphicsDevice);
            
            // Initialize basic effect for planet surface
            _effect = new BasicEffect(graphicsDevice)
            {
                TextureEnabled = true,
                VertexColorEnabled = false,  // Use texture atlas instead
                LightingEnabled = true,
                PreferPerPixelLighting = true
            };
            
            // 3-Point Studio Lighting setup
            _effect.EnableDefaultLighting();
            // Key light; SetSunLight replaces its direction and diffuse color from the star every
            // frame.
            _effect.DirectionalLight0.Enabled = true;
            _effect.DirectionalLight0.Direction = Vector3.Normalize(new Vector3(1.0f, -0.6f, 0.8f));
            _effect.DirectionalLight0.DiffuseColor = new Vector3(1.1f, 1.0f, 0.9f); // Key Light
            _effect.DirectionalLight0.SpecularColor = new Vector3(0.15f, 0.15f, 0.12f); // Reduced to minimize glare
            
            // SetSunLight also recomputes this light's direction and color, aiming it roughly
            // opposite the sun.
            _effect.DirectionalLight1.Enabled = true;
            _effect.DirectionalLight1.Direction = Vector3.Normalize(new Vector3(-0.5f, 0.2f, -0.8f));
            _effect.DirectionalLight1.DiffuseColor = new Vector3(0.15f, 0.18f, 0.25f); // Fill Light
            // Disable specular for fill lights to prevent glare
            _effect.DirectionalLight1.SpecularColor = Vector3.Zero;
            
            // SetSunLight leaves this light alone, so its straight-down bounce stays constant.
            _effect.DirectionalLight2.Enabled = true;
            _effect.DirectionalLight2.Direction = Vector3.Normalize(new Vector3(0.0f, -1.0f, 0.0f));
            _effect.DirectionalLight2.DiffuseColor = new Vector3(0.08f, 0.08f, 0.1f); // Underside/Bounce
            // Disable specular for fill lights to prevent glare
            _effect.DirectionalLight2.SpecularColor = Vector3.Zero;
            
            // Global Ambient base
            _effect.AmbientLightColor = new Vector3(0.12f, 0.12f, 0.15f);
            // With the low specular colors above, this gives a broad, dim highlight.
            _effect.SpecularPower = 16.0f; // Softer, less reflective surfaces
            
            // Create atmosphere sphere mesh
            CreateAtmosphereSphere(32, 16);
            
            // Create sky dome for ground atmosphere
            CreateSkyDome(32, 16);
        }

        /// <summary>
        /// Each load sits in its own try block, so one missing asset leaves the rest loaded and the
        /// renderer falls back where needed. The atlases are built last because they read the
        /// finished layer arrays.
        /// </summary>
        public void LoadContent(ContentManager content)
        {
             try
             {
                 // On failure the field is left null and both atmosphere passes are skipped.
                 _atmosphereEffect = content.Load<Effect>("Effects/PlanetAtmosphere");
             }
             catch (Exception ex)
             {
                 StarmadeRemake.UI.DebugConsole.WriteLine($"ERROR loading PlanetAtmosphere: {ex.Message}");
                 _atmosphereEffect = null;
             }
             // Initialize Terrain Shader
            try
            {
                // On failure DrawSurface switches to the BasicEffect path.
                _terrainEffect = content.Load<Effect>("Effects/TerrainShader");
            }
            catch(Exception ex)
            {
                StarmadeRemake.UI.DebugConsole.WriteLine($"ERROR loading TerrainShader: {ex.Message}");
                _terrainEffect = null;
            }
            
            // Load 8 rock textures (Primary + Secondary layers)
            int rocksLoaded = 0;
            // Runs over all eight names; the layer arrays have the same length of 8.
            for (int i = 0; i < RockTextureNames.Length; i++)
            {
                try
                {
                    // Each layer is scaled to the quality setting. The raw asset is disposed only
                    // when ScaleTexture returned a new texture, since it may return the same
                    // instance, and no later layer loads the same cached asset.
                    var rawAlbedo = content.Load<Texture2D>(RockTextureNames[i]);
                    // ScaleTexture returns the very same instance at High quality or when
                    // resampling fails, so the reference check on the next line decides ownership.
                    _rockAlbedos[i] = ScaleTexture(rawAlbedo);
                    // The content manager caches by name, and the last name repeats the first. At
                    // i = 0 the search from index 1 finds that repeat at 7, so the raw asset is
                    // kept for reuse. At i = 7 the search from 8 finds nothing, so it is disposed
                    // there.
                    if (_rockAlbedos[i] != rawAlbedo && Array.IndexOf(RockTextureNames, RockTextureNames[i], i + 1) < 0) rawAlbedo.Dispose();
                    rocksLoaded++;
                }
                catch (Exception) 
                { 
                    // A null layer is skipped by the atlas builder and by the shader bindings.
                    _rockAlbedos[i] = null; 
                }
                
                try
                {
                    // Normal layers follow the same scale-then-dispose rule as the albedo layers,
                    // with their own name list.
                    var rawNormal = content.Load<Texture2D>(RockNormalNames[i]);
                    _rockNormals[i] = ScaleTexture(rawNormal);
                    // For the normal list too, the last name repeats the first, so its raw asset
                    // is disposed only at i = 7.
                    if (_rockNormals[i] != rawNormal && Array.IndexOf(RockNormalNames, RockNormalNames[i], i + 1) < 0) rawNormal.Dispose();
                }
                catch { _rockNormals[i] = null; } 
                
                // Each layer gets its own 64 by 64 placeholder whether or not its textures loaded:
                // metallic 0, roughness 0.7 truncated to byte 178, occlusion 1 giving 255.
                _rockPBRMaps[i] = CreatePlaceholderPBRMap(_graphicsDevice, 64, 0.0f, 0.7f, 1.0f);
            }
            
            // Load Environment Map
            try
            {
                // If the asset is missing or fails to load, the catch builds a placeholder cube
                // instead.
                _environmentMap = content.Load<TextureCube>("Textures/Skybox/DefaultEnvMap");
            }
            catch
            {
                // 64 pixels per face is enough for a smooth gradient.
                _environmentMap = CreatePlaceholderCubemap(_graphicsDevice, 64);
            }

            // Layer i lands in column i % 2 and row i / 2, so layer 5 sits in column 1, row 2.
            _albedoAtlas = CreateTextureAtlas(_graphicsDevice, _rockAlbedos, 2, 4);
            _normalAtlas = CreateTextureAtlas(_graphicsDevice, _rockNormals, 2, 4);
            _pbrAtlas = CreateTextureAtlas(_graphicsDevice, _rockPBRMaps, 2, 4);
        }

        // Helper method to get the first non-null texture from the rock textures
        // Used to avoid per-planet texture warnings - all planets share the rock textures
        private Texture2D GetFallbackTexture()
        {
            // Returns the first loaded albedo in index order; DrawSurface treats null as the
            // signal to generate a procedural texture for the planet.
            for (int i = 0; i < 8; i++)
            {
                if (_rockAlbedos[i] != null)
                    return _rockAlbedos[i];
            }
            return null; // No rock textures could be loaded
        }

        /// <summary>
        /// Fills a square Color texture with a single value. Each 0 to 1 input is scaled to 255 and
        /// truncated by the byte cast, so roughness 0.5 becomes 127. Alpha is always 255.
        /// </summary>
        private Texture2D CreatePlaceholderPBRMap(GraphicsDevice device, int size, float metallic, float roughness, float ao)
        {
            // Opaque Color for SurfaceFormat.Color textures
            var tex = new Texture2D(device, size, size, false, SurfaceFormat.Color);
            // One Color per texel, row-major.
            Color[] pixels = new Color[size * size];
            byte m = (byte)(metallic * 255);
            byte r = (byte)(roughness * 255);
            byte a = (byte)(ao * 255);
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color(m, r, a, (byte)255);
            tex.SetData(pixels);
            return tex;
        }

        /// <summary>
        /// Builds a cube whose six faces carry the same dark, slightly blue vertical gradient, used
        /// when the environment map asset can't be loaded.
        /// </summary>
        private TextureCube CreatePlaceholderCubemap(GraphicsDevice device, int size)
        {
            var cube = new TextureCube(device, size, false, SurfaceFormat.Color);
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Dark vertical gradient
                    float b = 0.1f + (float)y / size * 0.2f;
                    // b runs from 0.1 on the first row toward 0.3 on the last. For size 64 at y =
                    // 32, b = 0.2, giving (0.2, 0.22, 0.26) for red, green and blue.
                    pixels[y * size + x] = new Color(b, b * 1.1f, b * 1.3f);
                }
            }
            // The casts of 0 through 5 cover all six CubeMapFace values.
            for (int i = 0; i < 6; i++)
            {
                // The same pixel array is written to every face.
                cube.SetData((CubeMapFace)i, pixels);
            }
            return cube;
        }

        /// <summary>
        /// Draws a block-compressed texture into a plain Color render target, reads it back and
        /// copies it into a new Color texture, which the caller then owns. On any exception it
        /// returns the input itself, so callers detect failure by reference equality, as
        /// ScaleTexture does. A null input gives null.
        /// </summary>
        private Texture2D DecompressTexture(Texture2D compressed)
        {
            if (compressed == null) return null;
            
            // Both are declared outside the try block so the catch can dispose whichever was
            // created.
            RenderTarget2D rt = null;
            // Set only after the render target has been read back.
            Texture2D uncompressed = null;
            
            try
            {
                // Render-to-decompress technique at full size
                rt = new RenderTarget2D(_graphicsDevice, compressed.Width, compressed.Height, false, SurfaceFormat.Color, DepthFormat.None);
                
                // Save current render targets
                var oldRTs = _graphicsDevice.GetRenderTargets();
                
                // The previous targets were captured just before this so they can be put back once
                // the copy is drawn.
                _graphicsDevice.SetRenderTarget(rt);
                // Texels not covered by the draw would read as transparent black.
                _graphicsDevice.Clear(Color.Transparent);
                
                // Opaque blending with point sampling at the same size copies each texel 1:1
                // without filtering. If the batch were null, nothing would be drawn and the result
                // would be transparent.
                _spriteBatch?.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
                _spriteBatch?.Draw(compressed, new Rectangle(0, 0, compressed.Width, compressed.Height), Color.White);
                _spriteBatch?.End();

                // Restore render targets
                _graphicsDevice.SetRenderTargets(oldRTs);
                
                // Extract pixel data safely
                var data = new Color[compressed.Width * compressed.Height];
                // The Color format and width times height buffer match the render target exactly.
                rt.GetData(data);
                
                // Create a fresh uncompressed Texture2D in standard Color format
                uncompressed = new Texture2D(_graphicsDevice, compressed.Width, compressed.Height, false, SurfaceFormat.Color);
                // A standalone texture is needed because the render target is disposed right
                // after.
                uncompressed.SetData(data);

                // On success only the intermediate target is released; the caller still owns the
                // original compressed texture.
                rt.Dispose();
                
                return uncompressed;
            }
            catch (Exception)
            {
                // Releases any partial objects, then returns the caller's original texture
                // unchanged.
                rt?.Dispose();
                uncompressed?.Dispose();
                return compressed;
            }
        }

        /// <summary>
        /// Packs up to cols times rows textures into one Color texture. The cell size comes from
        /// the first non-null texture, and every layer is nearest-neighbor resampled to fill its
        /// cell. For eight 1024 by 1024 layers in 2 by 4 cells the result is 2048 by 4096.
        /// Compressed inputs are first decompressed into temporary copies.
        /// </summary>
        private Texture2D CreateTextureAtlas(GraphicsDevice device, Texture2D[] textures, int cols, int rows)
        {
             // A missing or empty array still yields a usable 64 by 64 texture rather than null.
             if (textures == null || textures.Length == 0) return CreatePlaceholderPBRMap(device, 64, 0, 0.5f, 1f);
             
             Texture2D firstTexture = null;
             foreach(var t in textures) if (t != null) { firstTexture = t; break; }
             // When every slot is null, the same flat placeholder is returned.
             if (firstTexture == null) return CreatePlaceholderPBRMap(device, 64, 0, 0.5f, 1f);
             
             // If the format is block-compressed, we MUST decompress it before reading its pixel data.
             bool isCompressed = firstTexture.Format == SurfaceFormat.Dxt1 ||
                                 firstTexture.Format == SurfaceFormat.Dxt3 ||
                                 firstTexture.Format == SurfaceFormat.Dxt5;

             // For uncompressed inputs the caller's array is read directly and nothing is copied.
             var processedTextures = textures;
             var decompressedList = new List<Texture2D>();

             // Compressed pixel data can't be read as Color, hence the detour through
             // DecompressTexture.
             if (isCompressed)
             {
                 // The new array keeps the same indices, so null slots stay null.
                 processedTextures = new Texture2D[textures.Length];
                 for (int i = 0; i < textures.Length; i++)
                 {
                     if (textures[i] != null)
                     {
                         // Each result is tracked in decompressedList so the temporary copies are
                         // disposed once the atlas is filled.
                         var decompressed = DecompressTexture(textures[i]);
                         processedTextures[i] = decompressed;
                         decompressedList.Add(decompressed);
                     }
                 }
                 // The cell size below then comes from the decompressed slot 0.
                 firstTexture = processedTextures[0];
             }

             // Every cell takes this size; layers of other sizes are stretched or shrunk into it.
             int cellWidth = firstTexture.Width;
             int cellHeight = firstTexture.Height;
             int width = cellWidth * cols;
             // For example, cells of 1024 pixels with cols 2 and rows 4 give 2048 by 4096.
             int height = cellHeight * rows;
             
             // Manual tiled copy: construct a single large Texture2D and sample the processed textures into it.
             Texture2D combined = new Texture2D(device, width, height, false, SurfaceFormat.Color);
             // Cells with no texture keep the default Color, which is transparent black.
             Color[] pixelData = new Color[width * height];
             
             // Fill the combined array manually
             for (int i = 0; i < processedTextures.Length && i < (cols * rows); i++)
             {
                 // Slots beyond cols times rows are ignored by the loop condition.
                 var tex = processedTextures[i];
                 if (tex == null) continue;

                 int cx = i % cols;
                 // For i = 5 with 2 columns: cx = 1, cy = 2, so the cell starts at (cellWidth, 2 *
                 // cellHeight).
                 int cy = i / cols;

                 int startX = cx * cellWidth;
                 int startY = cy * cellHeight;

                 // Get source pixels
                 int srcWidth = tex.Width;
                 int srcHeight = tex.Height;
                 Color[] srcPixels = new Color[srcWidth * srcHeight];
                 // Reads the whole source texture, which must be in a Color-compatible format at
                 // this point.
                 tex.GetData(srcPixels);

                 // Scale source into position using Nearest-Neighbor (Forces Sharpness)
                 for (int y = 0; y < cellHeight; y++)
                 {
                     for (int x = 0; x < cellWidth; x++)
                     {
                         // Nearest neighbor mapping
                         int srcX = (srcWidth == cellWidth) ? x : (x * srcWidth) / cellWidth;
                         // Integer scaling floors. With a 512-pixel source in a 1024 cell, x = 3
                         // maps to srcX = 1; with equal sizes the index passes through unchanged.
                         int srcY = (srcHeight == cellHeight) ? y : (y * srcHeight) / cellHeight;
                         
                         int srcIndex = srcY * srcWidth + srcX;
                         
                         int dstPixelX = startX + x;
                         int dstPixelY = startY + y;
                         // Row-major index into the full atlas, so the atlas width, not the cell
                         // width, is the stride.
                         int dstIndex = (dstPixelY * width) + dstPixelX;
                         
                         pixelData[dstIndex] = srcPixels[srcIndex];
                     }
                 }
             }
             
             // One upload for the whole atlas after every cell is filled.
             combined.SetData(pixelData);
             
             // Dispose intermediate uncompressed textures
             if (isCompressed && decompressedList.Count > 0)
             {
                // Only the temporary decompressed copies are released; the input textures stay
                // with the caller.
                foreach (var tex in decompressedList) tex?.Dispose();
             }

             return combined;
        }
        
        /// <summary>
        /// Builds a unit UV sphere for the space atmosphere, to be scaled to the atmosphere radius
        /// at draw time. Rings run from the +Y pole (phi 0) to the -Y pole (phi pi). Each ring
        /// holds segments + 1 vertices so the seam column is duplicated. With 32 and 16 that gives
        /// 33 * 17 = 561 vertices and 3072 indices.
        /// </summary>
        private void CreateAtmosphereSphere(int segments, int rings)
        {
            int vertexCount = (segments + 1) * (rings + 1);
            int indexCount = segments * rings * 6;
            
            var vertices = new VertexPositionNormalTexture[vertexCount];
            var indices = new int[indexCount];
            
            int vi = 0;
            for (int ring = 0; ring <= rings; ring++)
            {
                // phi steps evenly over pi, so the first and last rings collapse to the poles.
                float phi = MathF.PI * ring / rings;
                float y = MathF.Cos(phi);
                // Ring radius is sin(phi), so every vertex lies at distance 1 from the center.
                float ringRadius = MathF.Sin(phi);
                
                for (int seg = 0; seg <= segments; seg++)
                {
                    // theta reaches 2 pi at the last segment, which repeats the first vertex
                    // position.
                    float theta = MathF.PI * 2f * seg / segments;
                    float x = ringRadius * MathF.Cos(theta);
                    float z = ringRadius * MathF.Sin(theta);
                    
                    Vector3 pos = new Vector3(x, y, z);
                    // On a unit sphere the position already is the unit outward normal.
                    Vector3 normal = pos; // Outward facing for ray marching
                    vertices[vi++] = new VertexPositionNormalTexture(pos, normal, Vector2.Zero);
                }
            }
            
            int ii = 0;
            for (int ring = 0; ring < rings; ring++)
            {
                for (int seg = 0; seg < segments; seg++)
                {
                    int current = ring * (segments + 1) + seg;
                    // next is the same column one ring further down, offset by the ring's vertex
                    // count of segments + 1.
                    int next = current + segments + 1;
                    
                    // Winding is (current, next, current + 1), the reverse of the sky dome's;
                    // DrawAtmosphere uses CullNone, so both faces are drawn regardless.
                    indices[ii++] = current;
                    indices[ii++] = next;
                    indices[ii++] = current + 1;
                    
                    indices[ii++] = current + 1;
                    indices[ii++] = next;
                    indices[ii++] = next + 1;
                }
            }
            
            // 32-bit indices match the int array; WriteOnly buffers are never read back.
            _atmosphereVertexBuffer = new VertexBuffer(_graphicsDevice, typeof(VertexPositionNormalTexture), vertexCount, BufferUsage.WriteOnly);
            _atmosphereVertexBuffer.SetData(vertices);
            
            _atmosphereIndexBuffer = new IndexBuffer(_graphicsDevice, IndexElementSize.ThirtyTwoBits, indexCount, BufferUsage.WriteOnly);
            _atmosphereIndexBuffer.SetData(indices);
            // Stored so DrawAtmosphere can derive the triangle count.
            _atmosphereIndexCount = indexCount;
        }
        
        /// <summary>
        /// Builds the same unit grid as CreateAtmosphereSphere, using 32-bit indices and a stored
        /// index count; DrawGroundAtmosphere scales it to enclose the camera.
        /// </summary>
        private void CreateSkyDome(int segments, int rings)
        {
            // Sky dome - sphere that encloses the camera for ground atmosphere rendering

            int vertexCount = (segments + 1) * (rings + 1);
            int indexCount = segments * rings * 6;

            var vertices = new VertexPositionNormalTexture[vertexCount];
            var indices = new int[indexCount];

            int vi = 0;
            for (int ring = 0; ring <= rings; ring++)
            {
                float phi = MathF.PI * ring / rings;
                float y = MathF.Cos(phi);
                float ringRadius = MathF.Sin(phi);

                for (int seg = 0; seg <= segments; seg++)
                {
                    float theta = MathF.PI * 2f * seg / segments;
                    float x = ringRadius * MathF.Cos(theta);
                    float z = ringRadius * MathF.Sin(theta);

                    Vector3 pos = new Vector3(x, y, z);
                    // The position is already unit length, so Normalize only guards against
                    // rounding.
                    Vector3 normal = Vector3.Normalize(pos);
                    vertices[vi++] = new VertexPositionNormalTexture(pos, normal, Vector2.Zero);
                }
            }

            int ii = 0;
            for (int ring = 0; ring < rings; ring++)
            {
                for (int seg = 0; seg < segments; seg++)
                {
                    int current = ring * (segments + 1) + seg;
                    // Same vertex layout as the atmosphere sphere: next is one ring down in the
                    // same column.
                    int next = current + segments + 1;

                    // Clockwise winding to render inside
                    indices[ii++] = current;
                    // Reverses the atmosphere sphere's order (current, next, current + 1) so the
                    // triangles face inward.
                    indices[ii++] = current + 1;
                    indices[ii++] = next;

                    indices[ii++] = current + 1;
                    indices[ii++] = next + 1;
                    indices[ii++] = next;
                }
            }

            // Same buffer setup as the atmosphere sphere.
            _skyDomeVertexBuffer = new VertexBuffer(_graphicsDevice, typeof(VertexPositionNormalTexture), vertexCount, BufferUsage.WriteOnly);
            _skyDomeVertexBuffer.SetData(vertices);

            _skyDomeIndexBuffer = new IndexBuffer(_graphicsDevice, IndexElementSize.ThirtyTwoBits, indexCount, BufferUsage.WriteOnly);
            _skyDomeIndexBuffer.SetData(indices);
            _skyDomeIndexCount = indexCount;
            
            // Logs the mesh size once at construction.
            StarmadeRemake.UI.DebugConsole.Debug($"SKY_DOME_CREATED: vertices={vertexCount}, indices={indexCount}");
        }
        
        /// <summary>
        /// Set the sun light direction, keeping the current color and intensity.
        /// </summary>
        public void SetSunDirection(Vector3 direction)
        {
            // Routes through SetSunLight so the BasicEffect lights and ambient are recomputed with
            // the current color and intensity.
            SetSunLight(direction, _sunColor, _sunIntensity);
        }

        public void SetTriplanarMapping(bool enabled)
        {
            // Only stores the flag.
            _useTriplanarMapping = enabled;
        }
        
        public void SetTerrainTextureQuality(GraphicsQuality quality)
        {
            // Takes effect only for layers scaled by a later LoadContent call.
            _terrainTextureQuality = quality;
        }
        
        /// <summary>
        /// Set both direction AND color/intensity of the sun light.
        /// </summary>
        public void SetSunLight(Vector3 direction, Vector3 color, float intensity)
        {
            // The direction must be non-zero to normalize. It is stored as the direction light
            // travels, from the sun toward the planet.
            _sunDirection = Vector3.Normalize(direction);
            _sunColor = color;
            _sunIntensity = intensity;
            
            // Update the effect's primary light
            _effect.DirectionalLight0.Direction = _sunDirection;
            // Each channel is multiplied by 1.1 and clamped to 0 through 1.5; color (1, 0.9, 0.8)
            // gives (1.1, 0.99, 0.88), and (2, 2, 2) gives (1.5, 1.5, 1.5).
            _effect.DirectionalLight0.DiffuseColor = Vector3.Clamp(color * 1.1f, Vector3.Zero, Vector3.One * 1.5f);
            
            // Fill light roughly opposite to the sun, tilted upward
            Vector3 fillDir = Vector3.Normalize(-_sunDirection + new Vector3(0f, 0.3f, 0f));
            // The fill points against the sun with a 0.3 upward lift before normalizing; a sun
            // direction of (1, 0, 0) gives (-1, 0.3, 0) normalized, about (-0.958, 0.287, 0).
            _effect.DirectionalLight1.Direction = fillDir;
            _effect.DirectionalLight1.DiffuseColor = new Vector3(0.12f, 0.14f, 0.2f); // Cool fill
            
            // Ambient base derived from intensity
            float ambientScale = Math.Clamp(intensity / 20.0f, 0.5f, 1.2f);
            // The scale is intensity / 20, clamped to 0.5 through 1.2. Intensity 10 gives 0.5 and
            // ambient (0.05, 0.05, 0.065); intensity 30 gives 1.5, clamped to 1.2.
            _effect.AmbientLightColor = new Vector3(0.1f, 0.1f, 0.13f) * ambientScale;
        }
        
        /// <summary>
        /// Update sun light from a CelestialBody star based on its luminosity.
        /// </summary>
        private void UpdateSunFromStar(MeshPlanet planet, CelestialBody star)
        {
            // Planet minus star gives the direction from the star to the planet, which is the
            // direction the light travels. The star must not be null here.
            Vector3 dir = Vector3.Normalize(planet.Body.Position - star.Position);

            // The star's color is scaled by its luminosity, floored at 0.5, so dim stars still
            // give a visible tint.
            Vector3 color = star.PrimaryColor.ToVector3() * Math.Max(star.LightIntensity, 0.5f);

            float baseIntensity = star.LightIntensity; // Use star's luminosity
            // Luminosity times 15, clamped to 5 through 30: luminosity 1 gives 15, 0.2 gives 5,
            // and 3 gives 30.
            float intensity = Math.Clamp(baseIntensity * 15.0f, 5.0f, 30.0f);

            SetSunLight(dir, color, intensity);
        }

        /// <summary>
        /// Main draw method for MeshPlanet rendering with quadtree LOD.
        /// </summary>
        public void Draw(MeshPlanet planet, Camera3D camera, CelestialBody star)
        {
            // A null planet draws nothing; the star is still used unchecked by UpdateSunFromStar.
            if (planet == null) return;

            // Get sun direction from the provided star, not the body field
            UpdateSunFromStar(planet, star);

            // The camera sits at the origin in render space, so this vector is the planet center
            // as seen from the camera.
            Vector3 relativePosition = planet.Body.WorldPosition.ToRelativeVector3(camera.WorldPosition);

            float distanceToCenter = relativePosition.Length();
            // Distances in planet radii drive the surface cutoff (SurfaceRenderDistance, 2.5) and
            // the far-body switch.
            float distanceInRadii = distanceToCenter / planet.Radius;
            float atmosphereRadius = planet.Radius * AtmosphereScale;
            // Inside means within the 1.25-radius shell, which is a wider test than DrawSurface's
            // own 1.8-radius fog test.
            bool insideAtmosphere = distanceToCenter < atmosphereRadius;

            // Atmosphere blends in only very late while approaching the surface.
            float blendSpan = Math.Max((atmosphereRadius - planet.Radius) * 0.15f, planet.Radius * 0.02f);
            
            // Atmosphere blend is 0 until we are extremely close, then quickly reaches 1.
            float atmosphereBlend = MathHelper.Clamp((distanceToCenter - (atmosphereRadius - blendSpan)) / blendSpan, 0f, 1f);
            // With radius 1000 the shell is 1250 and blendSpan is max(37.5, 20) = 37.5, so
            // atmosphereBlend rises from 0 at d = 1212.5 to 1 at d = 1250. surfaceBlend is its
            // inverse: 1 deep inside the shell and 0 at and beyond the shell edge.
            float surfaceBlend = 1f - atmosphereBlend;

            // Outer atmosphere halo starts very late to maintain surface definition.
            float outerLimitBlend = MathHelper.Clamp(
                (distanceToCenter - (atmosphereRadius - (blendSpan * 0.5f))) / blendSpan,
                0f,
                1f);
            
            // Render surface mesh
            if (distanceInRadii < SurfaceRenderDistance)
                DrawSurface(planet, camera, relativePosition);
                        
            // Render ground atmosphere sky dome when inside or transitioning
            // This is rendered BEFORE the outer space atmosphere
            if (insideAtmosphere || surfaceBlend > 0.01f)
                DrawGroundAtmosphere(planet, star, camera, atmosphereRadius, relativePosition, surfaceBlend);
            
            // Render outer atmosphere glow when blending into view from space
            if (outerLimitBlend > 0.01f && distanceInRadii < planet.LodConfig.MaxRenderDistance)
            {
                // The halo band is shifted half a span outward. With the numbers above,
                // outerLimitBlend = (d - 1231.25) / 37.5, which is 0.5 at the shell edge and 1
                // from d = 1268.75 on. It is also limited to distances inside the LOD config's
                // maximum.
                DrawAtmosphere(planet, star, camera, relativePosition, distanceInRadii, atmosphereRadius, outerLimitBlend);
            }
            
            // When far away, render using standard celestial renderer with square mesh
            if (distanceInRadii > planet.LodConfig.MaxRenderDistance)
            {
                // Past the maximum distance the planet is handed to the shared celestial renderer,
                // and none of the mesh passes above draw at that range.
                Game1.Instance.CelestialRenderer.DrawBody(planet.Body, camera);
            }
        }
        
        /// <summary>
        /// Draws the unit sphere scaled to the atmosphere radius and centered on the planet, with
        /// additive blending. Its opacity depends both on distance in radii and on the halo blend
        /// that Draw passes in.
        /// </summary>
        private void DrawAtmosphere(MeshPlanet planet, CelestialBody star, Camera3D camera, Vector3 relativePosition, float distanceInRadii, float atmosphereRadius, float blend)
        {
            if (_atmosphereEffect == null || _atmosphereVertexBuffer == null || _atmosphereIndexBuffer == null)
                return;
            
            // Clamped again in case a caller passes a value outside 0 through 1; at zero nothing
            // is drawn.
            blend = MathHelper.Clamp(blend, 0f, 1f);
            if (blend <= 0f)
                return;
            
            // Atmosphere mesh at larger radius
            Matrix atmosphereWorld = Matrix.CreateScale(atmosphereRadius) * Matrix.CreateTranslation(relativePosition);
            
            float maxBlendDist = SurfaceRenderDistance;  // Match planet limit
            float minBlendDist = 1.2f;
            // Distance in radii is mapped from 1.2 through 2.5 onto 0 through 1, then clamped to
            // 0.1 through 0.7. At 2.0 radii this gives 0.8 / 1.3 = 0.615; at 1.25 radii it is
            // floored at 0.1; from 2.5 radii on it is 0.7.
            float skyOpacity = distanceInRadii < maxBlendDist ? 
                MathHelper.Clamp((distanceInRadii - minBlendDist) / (maxBlendDist - minBlendDist), 0.1f, 0.7f) : 
                0.7f;
            
            // The halo blend then fades the whole result, so at the shell edge (blend 0.5) a base
            // of 0.7 becomes 0.35.
            skyOpacity *= blend;
            
            // Sets the shared shader inputs with SkyOpacity 1. The SunIntensity written here is
            // overwritten just below.
            ApplyAtmosphereParameters(planet, star, relativePosition, atmosphereRadius, atmosphereWorld, camera, 1.0f);
            
            // Uses the renderer's own sun intensity rather than the star-derived one, clamped to 5
            // through 30.
            float effectiveIntensity = MathHelper.Clamp(_sunIntensity, 5f, 30f);
            effectiveIntensity *= skyOpacity;
            // For example, intensity 15 with opacity 0.615 gives about 9.2.
            _atmosphereEffect.Parameters["SunIntensity"]?.SetValue(effectiveIntensity);
            
            // Additive blending lets the glow brighten whatever is behind it. DepthRead lets
            // terrain hide the shell without the shell writing depth.
            _graphicsDevice.BlendState = BlendState.Additive;
            _graphicsDevice.RasterizerState = RasterizerState.CullNone;
            _graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            
            _graphicsDevice.SetVertexBuffer(_atmosphereVertexBuffer);
            _graphicsDevice.Indices = _atmosphereIndexBuffer;
            
            // Every pass of the SpaceAtmosphere technique draws the whole sphere.
            foreach (var pass in _atmosphereEffect.Techniques["SpaceAtmosphere"].Passes)
            {
                pass.Apply();
                _graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _atmosphereIndexCount / 3);
            }
            // Resets to the states the rest of the frame expects, matching those DrawSurface sets.
            _graphicsDevice.BlendState = BlendState.Opaque;
            _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            _graphicsDevice.DepthStencilState = DepthStencilState.Default;
        }
        
        /// <summary>
        /// The skyOpacity argument is Draw's surfaceBlend, so the dome is fully opaque deep inside
        /// the air and fades to nothing at the shell edge.
        /// </summary>
        private void DrawGroundAtmosphere(MeshPlanet planet, CelestialBody star, Camera3D camera, float atmosphereRadius, Vector3 relativePosition, float skyOpacity)
        {
            // Ground-based atmosphere sky dome - renders sky around camera when inside atmosphere
            
            if (_atmosphereEffect == null || _skyDomeVertexBuffer == null || _skyDomeIndexBuffer == null)
                return;
            
            skyOpacity = MathHelper.Clamp(skyOpacity, 0f, 1f);
            if (skyOpacity <= 0f)
                return;
            
            // Use sky dome mesh scaled to atmosphere radius - small enough to fit within view
            Matrix atmosphereWorld = Matrix.CreateScale(MathF.Min(atmosphereRadius * 0.95f, camera.FarPlane * 0.8f));

            // The dome has no translation, so it stays centered on the camera. Its radius is
            // min(0.95 × atmosphere radius, 0.8 × far plane), which keeps it inside the far clip;
            // a shell of 1250 with a far plane of 1000 gives 800.
            ApplyAtmosphereParameters(planet, star, relativePosition, atmosphereRadius, atmosphereWorld, camera, skyOpacity);

            // Ground sky uses alpha blend
            _graphicsDevice.BlendState = BlendState.AlphaBlend;
            // CullNone together with DepthRead lets the sky show from inside wherever terrain
            // hasn't already written depth.
            _graphicsDevice.RasterizerState = RasterizerState.CullNone;
            _graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;

            _graphicsDevice.SetVertexBuffer(_skyDomeVertexBuffer);
            _graphicsDevice.Indices = _skyDomeIndexBuffer;

            // Only the ground pass sets Time; the space pass leaves whatever value was set last.
            _atmosphereEffect.Parameters["Time"]?.SetValue(Time.TotalTime);
            
            // Every pass of the GroundAtmosphere technique draws the full dome.
            foreach (var pass in _atmosphereEffect.Techniques["GroundAtmosphere"].Passes)
            {
                pass.Apply();
                _graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _skyDomeIndexCount / 3);
            }
            
            _graphicsDevice.BlendState = BlendState.Opaque;
            _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            _graphicsDevice.DepthStencilState = DepthStencilState.Default;
        }

        /// <summary>
        /// Picks one of three fixed tints from the planet's DeepOcean color: red above blue gives a
        /// warm tint, otherwise blue below 80 gives grey, and otherwise light blue. DeepOcean (20,
        /// 40, 120) falls through to (140, 180, 255).
        /// </summary>
        private Color GetAtmosphereColor(MeshPlanet planet)
        {
            var colors = planet.Colors;
            if (colors.DeepOcean.R > colors.DeepOcean.B)
                return new Color(200, 150, 100); 
            else if (colors.DeepOcean.B < 80)
                return new Color(150, 150, 160); 
            else
                return new Color(140, 180, 255); 
        }
        
        /// <summary>
        /// Fills every shared atmosphere input. With a star, the sun values are recomputed here as
        /// luminosity times 20, clamped to 10 through 30, which differs from UpdateSunFromStar's
        /// times 15, clamped to 5 through 30. Without a star it falls back to the stored sun
        /// fields.
        /// </summary>
        private void ApplyAtmosphereParameters(MeshPlanet planet, CelestialBody star, Vector3 planetCenterRelative, float atmosphereRadius, Matrix worldMatrix, Camera3D camera, float skyOpacity = 1f)
        {
            if (_atmosphereEffect == null) return;

            Vector3 sunDir = _sunDirection;
            Vector3 sunColor = _sunColor;
            float sunIntensity = _sunIntensity;

            if (star != null)
            {
                sunDir = Vector3.Normalize(planet.Body.Position - star.Position);
                sunColor = star.PrimaryColor.ToVector3() * Math.Max(star.LightIntensity, 0.5f);
                // Luminosity 1 gives 20 and 0.3 gives 6, raised to 10.
                sunIntensity = MathHelper.Clamp(star.LightIntensity * 20.0f, 10f, 30f);
            }

            Color atmColor = GetAtmosphereColor(planet);
            // The Rayleigh value below works out to base × (0.7 + 0.6 × colorFactor). For the
            // light-blue tint the factor is about (0.549, 0.706, 1.0), so the channels scale by
            // about (1.03, 1.12, 1.30).
            Vector3 colorFactor = atmColor.ToVector3();
            
            // Calculate Rayleigh scattering coefficients based on planet color
            // Base Rayleigh coefficients for Earth-like atmosphere (scaled for game)
            Vector3 baseRayleighEarth = new Vector3(5.8e-6f, 13.5e-6f, 33.1e-6f);
            // Scale scattering based on planet color - bluer planets have stronger blue scattering
            Vector3 rayleighScattering = Vector3.Lerp(baseRayleighEarth, baseRayleighEarth * colorFactor * 2.0f, 0.3f);
            
            _atmosphereEffect.Parameters["World"]?.SetValue(worldMatrix);
            _atmosphereEffect.Parameters["View"]?.SetValue(camera.ViewMatrix);
            _atmosphereEffect.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);
            
            // Every position passed to the shader is camera-relative, so the camera is the origin.
            _atmosphereEffect.Parameters["CameraPosition"]?.SetValue(Vector3.Zero);
            // For the ground dome the world matrix is centered on the camera, yet this still gives
            // the true planet center for the ray march.
            _atmosphereEffect.Parameters["PlanetCenter"]?.SetValue(planetCenterRelative);
            _atmosphereEffect.Parameters["PlanetRadius"]?.SetValue(planet.Radius);
            _atmosphereEffect.Parameters["AtmosphereRadius"]?.SetValue(atmosphereRadius);
            _atmosphereEffect.Parameters["LightDirection"]?.SetValue(sunDir);
            _atmosphereEffect.Parameters["LightColor"]?.SetValue(sunColor);
            _atmosphereEffect.Parameters["SunIntensity"]?.SetValue(sunIntensity);
            // Clamped here as well so every caller's opacity reaches the shader within 0 through
            // 1.
            _atmosphereEffect.Parameters["SkyOpacity"]?.SetValue(MathHelper.Clamp(skyOpacity, 0f, 1f));
            
            // Rayleigh scattering for atmospheric glow - color-dependent and planet-specific
            _atmosphereEffect.Parameters["RayleighScattering"]?.SetValue(rayleighScattering);
            // The scale heights and Mie terms are the same for every planet; only
            // RayleighScattering and the sun values vary per planet.
            _atmosphereEffect.Parameters["RayleighScaleHeight"]?.SetValue(8000f);
            
            _atmosphereEffect.Parameters["MieScattering"]?.SetValue(2.1e-6f);
            _atmosphereEffect.Parameters["MieScaleHeight"]?.SetValue(1200f);
            _atmosphereEffect.Parameters["MieG"]?.SetValue(0.76f);
            
            // Sample counts for the shader's scattering and optical-depth loops.
            _atmosphereEffect.Parameters["ScatteringSamples"]?.SetValue(16);
            _atmosphereEffect.Parameters["OpticalDepthSamples"]?.SetValue(8);
            
            _atmosphereEffect.Parameters["ExposureMultiplier"]?.SetValue(1.0f);
        }
        
        /// <summary>
        /// Updates the planet's LOD, sets per-frame parameters once on either the terrain shader or
        /// the BasicEffect, then draws each visible patch that passes distance, horizon and frustum
        /// tests. The rotation and tilt in the world matrix are applied again to patch directions
        /// for culling, so the two must stay in sync.
        /// </summary>
        private void DrawSurface(MeshPlanet planet, Camera3D camera, Vector3 relativePosition)
        {
            // Camera3D handles ONLY rotation, so camera is at origin (0,0,0) in view space.
            // All positions including planet must be relative to camera.
            
            // Update LOD based on camera position
            Matrix viewProjection = camera.ViewMatrix * camera.ProjectionMatrix;
            // The LOD update receives the full-precision camera world position plus the
            // camera-relative view-projection.
            planet.UpdateLod(camera.WorldPosition, viewProjection, _graphicsDevice);
            
            // World matrix: planet rotation and position relative to camera at origin
            Matrix worldMatrix = Matrix.CreateRotationY(planet.Body.RotationAngle) * 
                                 Matrix.CreateRotationX(planet.Body.AxialTilt) *
                                 Matrix.CreateTranslation(relativePosition);
            
            // Calculate distance to planet for fog/culling
            float distanceToCenter = relativePosition.Length();
            // This 1.8-radius test only turns fog on; it is separate from Draw's 1.25-radius shell
            // test.
            bool insideAtmosphere = distanceToCenter / planet.Radius < 1.8f;  // Only extra close
            
            // Atmosphere fog settings
            float fogStart = 0f;
            float fogEnd = 1000f;
            // These defaults are only used when fog ends up disabled.
            Vector3 fogColor = Vector3.One;
            
            if (insideAtmosphere)
            {
                // Narrow atmosphere layer - ground only visible very close to surface
                float heightAboveSurface = distanceToCenter - planet.Radius;
                float atmosphereHeight = planet.Radius * 0.25f;
                // Height is measured against a quarter of the radius: with radius 1000 and d =
                // 1100, the height of 100 over 250 gives 0.4.
                float normalizedHeight = MathHelper.Clamp(heightAboveSurface / atmosphereHeight, 0f, 1f);
                
                // Fog - only near ground
                fogStart = MathHelper.Lerp(planet.Radius * 0.02f, planet.Radius * 0.3f, normalizedHeight);
                // At 0.4 the fog starts at 20 + 0.4 × 280 = 132 and ends at 150 + 0.4 × 650 = 410,
                // so it thins out as the camera climbs.
                fogEnd = MathHelper.Lerp(planet.Radius * 0.15f, planet.Radius * 0.8f, normalizedHeight);
                
                Color atmosphereColor = GetAtmosphereColor(planet);
                // 60 percent of the tint plus a fixed blue; the light-blue tint gives about (0.48,
                // 0.60, 0.85).
                fogColor = atmosphereColor.ToVector3() * 0.6f + new Vector3(0.15f, 0.18f, 0.25f);
            }
            
            // Set rasterizer state - back face culling for closed sphere mesh
            _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            // Drawing the surface first with depth writes lets the later atmosphere passes
            // depth-test against the terrain.
            _graphicsDevice.DepthStencilState = DepthStencilState.Default;
            _graphicsDevice.BlendState = BlendState.Opaque;
            
            // Use LinearWrap for seamless cube-to-sphere projection
            _graphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
            // Samplers 0 and 1 both wrap so tiled UVs repeat.
            _graphicsDevice.SamplerStates[1] = SamplerState.LinearWrap;
            
            // Create frustum for culling (view-projection in view space)
            var frustum = new BoundingFrustum(camera.ViewMatrix * camera.ProjectionMatrix);

            // Calculate rotation for this planet
            Matrix planetRotation = Matrix.CreateRotationY(planet.Body.RotationAngle) *
                                    Matrix.CreateRotationX(planet.Body.AxialTilt);

            // Use shared fallback texture instead of generating unique ones per planet
            PlanetTextureGenerator.PlanetTextures textureSet = null;
            // A per-planet procedural texture is made only when no rock albedo loaded at all; it
            // is cached on the planet so it is generated once.
            if (GetFallbackTexture() == null)
            {
                // Only generate if no rock textures were loaded
                textureSet = planet.Textures;
                if (textureSet == null)
                {
                    // A 256-pixel default from the planet's lowland color.
                    textureSet = PlanetTextureGenerator.GenerateDefault(_graphicsDevice, 256, planet.Colors.Lowland);
                    planet.Textures = textureSet; // Cache it so we don't regenerate
                }
            }

            bool useTerrainShader = _terrainEffect != null;
            if (useTerrainShader)
            {
                // Calculate matrices
                Matrix worldTranspose = Matrix.Transpose(Matrix.Invert(worldMatrix));

                // The inverse transpose of the world matrix keeps normals perpendicular to the
                // surface; for this rotation-plus-translation world matrix it reduces to the
                // rotation.
                _terrainEffect.Parameters["World"]?.SetValue(worldMatrix);
                _terrainEffect.Parameters["View"]?.SetValue(camera.ViewMatrix);
                _terrainEffect.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);
                _terrainEffect.Parameters["WorldInverseTranspose"]?.SetValue(worldTranspose);
                _terrainEffect.Parameters["CameraPosition"]?.SetValue(Vector3.Zero);
                // The terrain shader receives the direction toward the sun, the negation of the
                // stored light-travel direction that the BasicEffect uses.
                _terrainEffect.Parameters["LightDirection"]?.SetValue(-_sunDirection);
                _terrainEffect.Parameters["LightColor"]?.SetValue(_sunColor);
                // Intensity over 20, clamped to 0.5 through 1.5, so 15 becomes 0.75.
                _terrainEffect.Parameters["SunIntensity"]?.SetValue(Microsoft.Xna.Framework.MathHelper.Clamp(_sunIntensity / 20.0f, 0.5f, 1.5f));
                
                // Texture tiling scales
                _terrainEffect.Parameters["TextureScale"]?.SetValue(5000.0f); 
                // The tiling and blend settings are fixed values for every planet.
                _terrainEffect.Parameters["NormalScale"]?.SetValue(500.0f); 
                // Tweak shading for depth
                _terrainEffect.Parameters["NormalStrength"]?.SetValue(1.5f); 
                _terrainEffect.Parameters["BlendNoiseScale"]?.SetValue(3.0f);
                _terrainEffect.Parameters["BlendSharpness"]?.SetValue(2.0f); 

                // Shadow map parameters
                _terrainEffect.Parameters["ShadowsEnabled"]?.SetValue(_shadowsEnabled);
                // The map and matrix are bound only when shadows are on and a map exists;
                // otherwise only the disabled flag is sent.
                if (_shadowsEnabled && _shadowMap != null)
                {
                    _terrainEffect.Parameters["ShadowMap"]?.SetValue(_shadowMap);
                    _terrainEffect.Parameters["LightViewProjection"]?.SetValue(_lightViewProjection);
                    
                    // Logged on every frame in which both diagonal scales are zero on a
                    // non-identity matrix.
                    if (_lightViewProjection != Matrix.Identity && _lightViewProjection.M11 == 0f && _lightViewProjection.M22 == 0f)
                    {
                        StarmadeRemake.UI.DebugConsole.WriteLine($"[PlanetShadow WARNING] LightVP includes zero scales? M11: {_lightViewProjection.M11}");
                    }

                    // The bias and strength are fixed values.
                    _terrainEffect.Parameters["ShadowBias"]?.SetValue(0.00001f); 
                    _terrainEffect.Parameters["ShadowStrength"]?.SetValue(0.7f);
                    _terrainEffect.Parameters["ShadowCameraPosition"]?.SetValue(_shadowCameraPosition);
                }
                
                // Set Albedo Layers
                if (_rockAlbedos.Length > 0 && _rockAlbedos[0] != null) _terrainEffect.Parameters["AlbedoTex0"]?.SetValue(_rockAlbedos[0]);
                // Only the first four layers are bound to the shader; a null layer leaves the
                // previous binding in place.
                if (_rockAlbedos.Length > 1 && _rockAlbedos[1] != null) _terrainEffect.Parameters["AlbedoTex1"]?.SetValue(_rockAlbedos[1]);
                if (_rockAlbedos.Length > 2 && _rockAlbedos[2] != null) _terrainEffect.Parameters["AlbedoTex2"]?.SetValue(_rockAlbedos[2]);
                if (_rockAlbedos.Length > 3 && _rockAlbedos[3] != null) _terrainEffect.Parameters["AlbedoTex3"]?.SetValue(_rockAlbedos[3]);
                
                // Set Normal Layers
               if (_rockNormals.Length > 0 && _rockNormals[0] != null) _terrainEffect.Parameters["NormalTex0"]?.SetValue(_rockNormals[0]);
               // Normal layers are bound by the same first-four, skip-null rule.
               if (_rockNormals.Length > 1 && _rockNormals[1] != null) _terrainEffect.Parameters["NormalTex1"]?.SetValue(_rockNormals[1]);
               if (_rockNormals.Length > 2 && _rockNormals[2] != null) _terrainEffect.Parameters["NormalTex2"]?.SetValue(_rockNormals[2]);
               if (_rockNormals.Length > 3 && _rockNormals[3] != null) _terrainEffect.Parameters["NormalTex3"]?.SetValue(_rockNormals[3]);

                // Set global PBR Layers
                if (_rockPBRMaps.Length > 0 && _rockPBRMaps[0] != null) _terrainEffect.Parameters["PBRTex0"]?.SetValue(_rockPBRMaps[0]);
                // The PBR placeholders always exist once LoadContent has run, so these bindings
                // normally all happen.
                if (_rockPBRMaps.Length > 1 && _rockPBRMaps[1] != null) _terrainEffect.Parameters["PBRTex1"]?.SetValue(_rockPBRMaps[1]);
                if (_rockPBRMaps.Length > 2 && _rockPBRMaps[2] != null) _terrainEffect.Parameters["PBRTex2"]?.SetValue(_rockPBRMaps[2]);
                if (_rockPBRMaps.Length > 3 && _rockPBRMaps[3] != null) _terrainEffect.Parameters["PBRTex3"]?.SetValue(_rockPBRMaps[3]);

                
                // Either the loaded cube or the placeholder cube; null only before LoadContent.
                if (_environmentMap != null)
                   _terrainEffect.Parameters["EnvironmentMap"]?.SetValue(_environmentMap);
                
                // Debug log
                if (!_hasLoggedTextureInfo)
                {
                    // The flag is set before logging, so the line appears once even if formatting
                    // throws.
                    _hasLoggedTextureInfo = true;
                    StarmadeRemake.UI.DebugConsole.WriteLine($"[Renderer] Textures Bound: AlbedoTex0={_rockAlbedos[0]?.Name ?? "NULL"}, NormalTex0={_rockNormals[0]?.Name ?? "NULL"}, PBRTex0={_rockPBRMaps[0]?.Name ?? "NULL"}");
                }

                // Fog follows the 1.8-radius test, with the start, end and color computed above.
                _terrainEffect.Parameters["FogEnabled"]?.SetValue(insideAtmosphere);
                _terrainEffect.Parameters["FogStart"]?.SetValue(fogStart);
                _terrainEffect.Parameters["FogEnd"]?.SetValue(fogEnd);
                _terrainEffect.Parameters["FogColor"]?.SetValue(fogColor);
            }
            else
            {
                // World is set per patch further down; here only the camera matrices and fog are
                // set.
                _effect.View = camera.ViewMatrix;
                _effect.Projection = camera.ProjectionMatrix;
                _effect.FogEnabled = insideAtmosphere;
                // Fog values are only pushed when enabled, and fog is switched off again at the
                // end of this method.
                if (insideAtmosphere)
                {
                    _effect.FogStart = fogStart;
                    _effect.FogEnd = fogEnd;
                    _effect.FogColor = fogColor;
                }
            }
            // Optimizations: Horizon and Distance Culling
            var planetWorldPos = planet.Body.WorldPosition;
            var cameraWorldPos = camera.WorldPosition;
            DVector3 toPlanet = planetWorldPos - cameraWorldPos;
            // This distance is computed from the DVector3 world positions, not from the float
            // relativePosition.
            double distanceToPlanet = toPlanet.Length();
            
            // Surface visibility heuristic: If we are "surface-ish", cull the back half of the planet
            bool isSurfaceVisible = (distanceToPlanet - planet.Radius) < planet.Radius * 0.1;
            // -1 means no horizon threshold; it is raised only near the surface.
            double minVisibilityDot = -1.0;
            
            // Near the surface means an altitude below a tenth of the radius: with radius 1000, a
            // distance under 1100.
            if (isSurfaceVisible && distanceToPlanet > 0.001)
            {
                // Planet angular radius: sin(θ) = R / d
                double angularRadius = planet.Radius / distanceToPlanet;
                // R over d is the sine of the planet's angular radius; at d = 1050 it is about
                // 0.952.
                minVisibilityDot = angularRadius;
            }

            // Distance culling: Buffered surface view
            // Adaptive view distance: tight near surface for performance, full for orbital view
            float maxSurfaceVisDist;
            if (isSurfaceVisible)
            {
                // Horizon distance approximation: sqrt(2 * R * h) where h = height above surface
                // Add buffer for atmosphere visibility and LOD transitions
                float heightAboveSurface = (float)(distanceToPlanet - planet.Radius);
                // Horizon distance is sqrt(2Rh) with h floored at 1. With R = 1000 and h = 50 this
                // is about 316, times 1.5 is about 474, above the 100 minimum.
                float horizonDist = (float)Math.Sqrt(2.0 * planet.Radius * Math.Max(heightAboveSurface, 1.0));
                maxSurfaceVisDist = (float)(horizonDist * 1.5); // 50% extra for atmosphere/LOD
                maxSurfaceVisDist = Math.Max(maxSurfaceVisDist, planet.Radius * 0.1f); // Minimum 10% of radius
            }
            else 
            {
                // From orbit the limit is three radii, which reaches across the whole planet.
                maxSurfaceVisDist = planet.Radius * 3f; // Orbital view: see entire hemisphere
            }

            foreach (var patch in planet.GetVisiblePatches())
            {
                // Patches whose mesh isn't ready yet are skipped this frame.
                if (!patch.HasMesh) continue;

                // Horizon Culling: If patch center is geometrically behind the planet's curvature, discard
                // Center direction in world space
                var rotatedDir = Vector3.Transform(patch.CenterDirection, planetRotation);
                // The patch center is placed on the bare sphere at the planet radius, ignoring
                // terrain height, after the same rotation and tilt as the world matrix.
                var patchWorldPos = planetWorldPos + new DVector3(rotatedDir * planet.Radius);
                
                // Relative positioning for rendering
                Vector3 patchRelativePos = patchWorldPos.ToRelativeVector3(camera.WorldPosition);
                // Anything farther from the camera than the limit above is skipped before the more
                // costly tests.
                if (patchRelativePos.Length() > maxSurfaceVisDist)
                    continue;

                if (isSurfaceVisible && distanceToPlanet > 0.001)
                {
                    if ((patchWorldPos - cameraWorldPos).Length() > 0.001)
                    {
                        Vector3 patchDir = rotatedDir;
                        DVector3 cameraDirToPlanet = toPlanet / distanceToPlanet;
                        // Dots the patch's outward direction with the unit direction from camera
                        // to planet; a patch facing the camera points against that direction and
                        // gives a negative value.
                        double dot = patchDir.X * cameraDirToPlanet.X + patchDir.Y * cameraDirToPlanet.Y + patchDir.Z * cameraDirToPlanet.Z;
                        
                        // Patches facing away from the camera beyond the horizon threshold are culled
                        if (dot > minVisibilityDot + 0.1) // slightly larger buffer for non-spherical patches
                            continue;
                    }
                }

                // Frustum culling check (position adjusted for camera-relative)
                var boundingSphere = new BoundingSphere(patchRelativePos, patch.BoundingSphere.Radius);
                // Both the frustum and the sphere are in camera-relative space; the sphere uses
                // the patch's own bounding radius around the rotated center.
                if (!frustum.Intersects(boundingSphere))
                {
                    continue;
                }

                // Set vertex/index buffers
                _graphicsDevice.SetVertexBuffer(patch.VertexBuffer);
                // Buffers are switched per patch, since each patch owns its own vertex and index
                // data.
                _graphicsDevice.Indices = patch.IndexBuffer;

                // The null check is repeated so the draw stays on the BasicEffect path if the
                // shader is missing.
                if (useTerrainShader && _terrainEffect != null)
                {
                    // Loop technique passes for proper shader application
                    foreach (var pass in _terrainEffect.CurrentTechnique.Passes)
                    {
                        // Parameters were set once before the loop; each pass is applied again per
                        // patch before its draw.
                        pass.Apply();
                        _graphicsDevice.DrawIndexedPrimitives(
                            PrimitiveType.TriangleList,
                            0, 0,
                            patch.IndexCount / 3);
                    }
                }
                else
                {
                    // Fallback to BasicEffect
                     var planetTex = GetFallbackTexture();
                     // Prefers a loaded rock layer, then the planet's procedural Rock texture.
                     if (planetTex == null && textureSet != null) planetTex = textureSet.Rock; // Fallback to procedural default

                     // With neither texture available, the patch is not drawn.
                     if (planetTex != null)
                     {
                         // The world matrix is the same for every patch of this planet.
                         _effect.World = worldMatrix;
                         _effect.Texture = planetTex;
                         
                         foreach (var pass in _effect.CurrentTechnique.Passes)
                         {
                             pass.Apply();
                             _graphicsDevice.DrawIndexedPrimitives(
                                 PrimitiveType.TriangleList,
                                 0, 0,
                                 patch.IndexCount / 3);
                         }
                     }
                }
            }
            
            // Leaves fog off so later users of the shared BasicEffect, such as DrawWireframe,
            // don't inherit it.
            _effect.FogEnabled = false;
        }
        
        /// <summary>
        /// Draw planet as wireframe for debugging.
        /// </summary>
        public void DrawWireframe(MeshPlanet planet, Camera3D camera)
        {
            // Draws every meshed visible patch as lines after updating LOD, within the same
            // 2.5-radius limit as the surface.
            if (planet == null) return;
            
            Vector3 relativePosition = planet.Body.WorldPosition.ToRelativeVector3(camera.WorldPosition);
            float distance = relativePosition.Length() / planet.Radius;
            
            // At or beyond 2.5 radii nothing is drawn, matching Draw's surface cutoff.
            if (distance >= SurfaceRenderDistance)
                return;
            
            Matrix viewProjection = camera.ViewMatrix * camera.ProjectionMatrix;
            // The LOD update is run here as in DrawSurface, so the patch set matches the current
            // camera.
            planet.UpdateLod(camera.WorldPosition, viewProjection, _graphicsDevice);
            
            // Translation only: unlike DrawSurface, no rotation or tilt is applied here.
            Matrix worldMatrix = Matrix.CreateTranslation(relativePosition);
            
            _effect.View = camera.ViewMatrix;
            _effect.Projection = camera.ProjectionMatrix;
            
            var rasterizerState = new RasterizerState
            {
                FillMode = FillMode.WireFrame,
                CullMode = CullMode.None
            };
            // A fresh rasterizer state is made on each call and disposed at the end.
            _graphicsDevice.RasterizerState = rasterizerState;
            _graphicsDevice.DepthStencilState = DepthStencilState.Default;
            _graphicsDevice.BlendState = BlendState.Opaque;
            
            foreach (var patch in planet.GetVisiblePatches())
            {
                if (!patch.HasMesh) continue;
                
                // Set per patch, though the value is the same for all patches.
                _effect.World = worldMatrix;
                _graphicsDevice.SetVertexBuffer(patch.VertexBuffer);
                _graphicsDevice.Indices = patch.IndexBuffer;
                foreach (var pass in _effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _graphicsDevice.DrawIndexedPrimitives(
                        PrimitiveType.TriangleList,
                        0, 0,
                        patch.IndexCount / 3);
                }
            }
            
            // The default state is restored before the wireframe state is disposed, so the device
            // never holds a disposed state object.
            _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            rasterizerState.Dispose();
        }
        /// <summary>
        /// Resize a texture to the specified resolution based on quality setting.
        /// </summary>
        private Texture2D ScaleTexture(Texture2D original)
        {
            // Scales a layer by the quality setting. High returns the input itself; Medium halves
            // the width and Low or other settings quarter it. The size is then floored at 256 and
            // capped by the graphics profile. The texture is resampled on the GPU into a square,
            // then given a CPU box-filtered mip chain. On failure the input itself is returned,
            // which LoadContent checks by reference.
            if (original == null) return null;

            bool isCompressed = original.Format == SurfaceFormat.Dxt1 ||
                                original.Format == SurfaceFormat.Dxt3 ||
                                original.Format == SurfaceFormat.Dxt5;

            // Determine target resolution based on quality setting
            int targetSize = _terrainTextureQuality switch
            {
                GraphicsQuality.High => original.Width,      // Full 4K resolution
                GraphicsQuality.Medium => original.Width / 2,  // 2K resolution (50% of 4K)
                GraphicsQuality.Low => original.Width / 4,     // 1K resolution (25% of 4K)
                _ => original.Width / 4
            };

            // At High the target equals the width, so the original is returned unchanged; at
            // Medium a 1024 source targets 512.
            if (targetSize >= original.Width) return original; // No need to resize

            Texture2D sourceForScaling = original;
            bool shouldDisposeSource = false;

            // Compressed sources are first copied to a Color texture, since SpriteBatch output is
            // read back as Color data.
            if (isCompressed)
            {
                sourceForScaling = DecompressTexture(original);
                // DecompressTexture signals failure by returning its input, and then no scaling is
                // attempted.
                if (sourceForScaling == original) return original; // Decompression failed
                // The temporary copy is released after the mips are built.
                shouldDisposeSource = true;
            }
            
            // Ensure minimum resolution maintained
            targetSize = Math.Max(targetSize, 256);
            
            // Cap max resolution by graphics profile
            int maxAllowed = _graphicsDevice.GraphicsProfile == GraphicsProfile.HiDef ? 4096 : 2048;
            // Capped at 4096 on HiDef and 2048 otherwise.
            if (targetSize > maxAllowed) targetSize = maxAllowed;

            RenderTarget2D rt = null;
            Texture2D resized = null;

            try
            {
                int actualSize = targetSize;
                // Only the width sets the size, so a non-square source is drawn stretched into a
                // square target.
                rt = new RenderTarget2D(_graphicsDevice, actualSize, actualSize, false, SurfaceFormat.Color, DepthFormat.None);
                
                var oldRTs = _graphicsDevice.GetRenderTargets();
                // The caller's render targets were saved on the previous line and are restored
                // after the draw.
                _graphicsDevice.SetRenderTarget(rt);
                _graphicsDevice.Clear(Color.Transparent);
                
                // Linear sampling here averages source texels while downscaling, unlike the point
                // copy in DecompressTexture.
                _spriteBatch?.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
                _spriteBatch?.Draw(sourceForScaling, new Rectangle(0, 0, actualSize, actualSize), Color.White);
                _spriteBatch?.End();

                _graphicsDevice.SetRenderTargets(oldRTs);
                
                // Safety Check: Ensure render target actually has the requested dimensions
                int actualWidth = rt.Width;
                int actualHeight = rt.Height;
                
                // If the device created a different size, the rest of the method follows the real
                // width.
                if (actualWidth != actualSize || actualHeight != actualSize)
                {
                    actualSize = actualWidth;
                }

                // Read back scaled data
                var data = new Color[actualWidth * actualHeight];
                // The pixels are read back into a Color array sized from the target's real
                // dimensions.
                rt.GetData(data);
                rt.Dispose();

                // 1. Create the final texture with Mipmaps enabled
                resized = new Texture2D(_graphicsDevice, actualSize, actualSize, true, SurfaceFormat.Color);
                // Level 0 holds the resampled pixels; true for mipmap above allocates the full
                // chain.
                resized.SetData(0, null, data, 0, data.Length);
                
                // 2. Generate box-filtered Mipmaps (CPU-Side)
                int currWidth = actualSize;
                int currHeight = actualSize;
                int level = 0;
                Color[] currMip = data;

                // Halves until 1 by 1: a 1024 texture fills levels 1 through 10 here.
                while (currWidth > 1 || currHeight > 1)
                {
                    int prevWidth = currWidth;
                    int prevHeight = currHeight;
                    
                    currWidth = Math.Max(1, currWidth / 2);
                    currHeight = Math.Max(1, currHeight / 2);
                    level++;
                    
                    Color[] nextMip = new Color[currWidth * currHeight];
                    for (int y = 0; y < currHeight; y++)
                    {
                        for (int x = 0; x < currWidth; x++)
                        {
                            // Box average 2x2 block from previous level
                            int px = x * 2;
                            int py = y * 2;
                            
                            // The Min clamps reuse the last row or column when a level has an odd
                            // or single-pixel size.
                            Color c1 = currMip[py * prevWidth + px];
                            Color c2 = currMip[py * prevWidth + Math.Min(px + 1, prevWidth - 1)];
                            Color c3 = currMip[Math.Min(py + 1, prevHeight - 1) * prevWidth + px];
                            Color c4 = currMip[Math.Min(py + 1, prevHeight - 1) * prevWidth + Math.Min(px + 1, prevWidth - 1)];
                            
                            // Integer averaging truncates: red values 10, 11, 11, 11 sum to 43 and
                            // give 10.
                            nextMip[y * currWidth + x] = new Color(
                                (c1.R + c2.R + c3.R + c4.R) / 4,
                                (c1.G + c2.G + c3.G + c4.G) / 4,
                                (c1.B + c2.B + c3.B + c4.B) / 4,
                                (c1.A + c2.A + c3.A + c4.A) / 4
                            );
                        }
                    }
                    
                    // Each level is written directly from the previous level's array, not read
                    // back from the GPU.
                    resized.SetData(level, null, nextMip, 0, nextMip.Length);
                    currMip = nextMip;
                }

                StarmadeRemake.UI.DebugConsole.WriteLine($"[MeshPlanetRenderer] Pre-Filtered {isCompressed}: {original.Width}x{original.Height} -> {actualSize}x{actualSize}");

                // Only the decompressed copy made here is released; the original stays with the
                // caller.
                if (shouldDisposeSource && sourceForScaling != original)
                {
                    sourceForScaling?.Dispose();
                }

                return resized;
            }
            catch (Exception ex)
            {
                // After logging, partial objects are disposed and the original input is returned
                // in place of a scaled copy.
                StarmadeRemake.UI.DebugConsole.WriteLine($"Resampling failed: {ex.Message}");
                rt?.Dispose();
                resized?.Dispose();
                return original;
            }
        }
        
        /// <summary>
        /// Pairs by index with RockNormalNames. The eighth entry repeats the first, which is why
        /// LoadContent checks later indices before disposing a raw asset.
        /// </summary>
        private static readonly string[] RockTextureNames = 
        {
            "Textures/Planets/Rock010_4K-JPG_Color",
            "Textures/Planets/Rock014_4K-JPG_Color",
            "Textures/Planets/Rock026_4K-JPG_Color",
            "Textures/Planets/Rock030_4K-JPG_Color",
            "Textures/Planets/Rock031_4K-JPG_Color",
            "Textures/Planets/Rock050_4K-JPG_Color",
            "Textures/Planets/Rock061_4K-JPG_Color",
            "Textures/Planets/Rock010_4K-JPG_Color" // 8th filler
        };

        /// <summary>
        /// Must stay the same length and order as RockTextureNames, since both are read with the
        /// same index.
        /// </summary>
        private static readonly string[] RockNormalNames = 
        {
            "Textures/Planets/Rock010_4K-JPG_NormalGL",
            "Textures/Planets/Rock014_4K-JPG_NormalGL",
            "Textures/Planets/Rock026_4K-JPG_NormalGL",
            "Textures/Planets/Rock030_4K-JPG_NormalGL",
            "Textures/Planets/Rock031_4K-JPG_NormalGL",
            "Textures/Planets/Rock050_4K-JPG_NormalGL",
            "Textures/Planets/Rock061_4K-JPG_NormalGL",
            "Textures/Planets/Rock010_4K-JPG_NormalGL"
        };
        
        /// <summary>
        /// Set shadow map for planet terrain shadows.
        /// Called before planet drawing to enable shadow rendering.
        /// </summary>
        public void SetShadowMap(Texture2D shadowMap, Matrix lightViewProjection, Vector3 cameraWorldPosition)
        {
            // Stored only; DrawSurface binds these on its next call.
            _shadowMap = shadowMap;
            _lightViewProjection = lightViewProjection;
            _shadowCameraPosition = cameraWorldPosition;
            // A null map turns shadows off even when a matrix is given.
            _shadowsEnabled = shadowMap != null;
        }
        
        /// <summary>
        /// Clear shadow map to disable terrain shadows.
        /// </summary>
        public void ClearShadowMap()
        {
            // The matrix and camera position are kept but not sent while shadows are off.
            _shadowMap = null;
            _shadowsEnabled = false;
        }

        public void Dispose()
        {
            // The flag is set first so a repeated or re-entrant call returns early.
            if (_disposed) return;
            _disposed = true;
            
            // Releases the effects, both sphere meshes and the sprite batch created or loaded by
            // this renderer.
            _effect?.Dispose();
            _atmosphereEffect?.Dispose();

            _atmosphereVertexBuffer?.Dispose();
            _atmosphereIndexBuffer?.Dispose();
            _skyDomeVertexBuffer?.Dispose();
            _skyDomeIndexBuffer?.Dispose();
            _spriteBatch?.Dispose();
        }
    }
}
