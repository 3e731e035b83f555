using System.Collections.Concurrent;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using StarmadeRemake.Core;

namespace StarmadeRemake.World;

    /// <summary>
    /// Represents a patch on the surface of a procedural planet as a quadtree node.
    /// Each node generates its own vertex and index buffers on the GPU
    /// (disposing them when being merged or replaced by its children).
    /// </summary>
    public class PlanetPatch : IDisposable
    {
        /// <summary>
        /// The build counter and frame number are static, so the per-frame build limit is shared by
        /// every patch of every planet.
        /// </summary>
        private static int _patchesBuiltThisFrame = 0;
        /// <summary>
        /// At least 4 builds per frame; on a 16-core machine the limit is 8.
        /// </summary>
        private static readonly int MaxPatchesPerFrame = Math.Max(4, Environment.ProcessorCount / 2);
        private static long _lastFrameNumber = -1;
        
        private bool _disposed;
        
        // Данные предварительно сгенерированного меша для асинхронной загрузки
        private PlanetVertexPositionNormalTexture[] _preGeneratedVertices;
        private int[] _preGeneratedIndices;
        /// <summary>
        /// Volatile because a background thread sets this after filling the arrays, and the render
        /// thread reads it before using them; the arrays are assigned first so they are in place
        /// when the flag reads true.
        /// </summary>
        private volatile bool _hasPendingMeshData;

        // Parent planet this patch belongs to  
        public MeshPlanet Planet { get; }

        // Cube face index (0-5) that this patch resides on
        public CubeFace Face { get; }

        // Parent patch in the quadtree
        public PlanetPatch? Parent { get; }

        // LOD level (0..MaxLodLevel)
        public int LodLevel { get; }

        // Patch coordinates inside the grid of the current LOD level
        public int X { get; }
        public int Y { get; }

        // Child nodes of the quadtree (if != null, there are 4 children)
        public PlanetPatch[]? Children { get; private set; }

        // Flag that the node has any children
        public bool IsSubdivided => Children != null;

        // Flag that there are no children, and we need to render it
        public bool IsLeaf => Children == null;

        // GPU vertex buffer (VertexBuffer)  
        public VertexBuffer? VertexBuffer { get; private set; }

        // GPU index buffer (IndexBuffer)  
        public IndexBuffer? IndexBuffer { get; private set; }

        // Number of indices to draw
        public int IndexCount { get; private set; }

        // Flag that the patch has generated a mesh
        public bool HasMesh => VertexBuffer != null;

        // Flag that there is pre-generated mesh data waiting to be uploaded to the GPU
        public bool HasPendingMeshData => _hasPendingMeshData;

        // Bounding sphere for this patch
        public BoundingSphere BoundingSphere { get; private set; }

        // Center Up direction of this patch on the unit sphere (without noise)
        public Vector3 CenterDirection { get; private set; }

        // UV coordinates of the patch in [0,1] range for its cube face
        public float UvSize { get; }

        public Vector2 UvOrigin { get; }

        #region Constructor and LOD Updates

        /// <summary>
        /// The constructor only computes geometry and bounds; no mesh is built until BuildMesh or
        /// PreGenerateMeshData runs.
        /// </summary>
        public PlanetPatch(MeshPlanet planet, CubeFace face, PlanetPatch? parent, int lodLevel, int x, int y)
        {
            Planet = planet;
            Face = face;
            Parent = parent;
            LodLevel = lodLevel;
            X = x;
            Y = y;

            // Uv dimensions on the face cube: each LOD level divides the side into 2^lodLevel parts
            int res = 1 << lodLevel;
            UvSize = 1.0f / res;
            UvOrigin = new Vector2(x * UvSize, y * UvSize);

            // Compute the center of the patch on the sphere (without noise)
            Vector2 centerUv = UvOrigin + new Vector2(UvSize * 0.5f, UvSize * 0.5f);
            CenterDirection = CubeToSphere(Face, centerUv.X, centerUv.Y);

            // The bounding sphere depends on Planet.Body.Position at construction time and is not
            // refreshed here when the body moves.
            UpdateBoundingSphere();
        }

        /// <summary>
        /// Splitting and merging use separate thresholds; when MergeThreshold is below
        /// SplitThreshold, errors between the two keep the current state, which prevents flicker at
        /// one distance.
        /// </summary>
        public void UpdateLod(DVector3 cameraWorldPosition, Matrix viewProjection, GraphicsDevice device)
        {
            float screenSpaceError = CalculateScreenSpaceError(cameraWorldPosition, viewProjection);

            if (IsLeaf)
            {
                // If the node is a leaf and the error is high, split it
                if (screenSpaceError > Planet.LodConfig.SplitThreshold && LodLevel < Planet.LodConfig.MaxLodLevel)
                {
                    // After a split the parent keeps its mesh, and the children are built on later
                    // calls, so the surface never shows a hole.
                    Split(device);
                    // Do not merge child meshes into the parent until the entire patch is displayed on the GPU
                }
                else if (!HasMesh)
                {
                    // Build the leaf node's mesh (limited number of builds per frame)
                    BuildMesh(device);
                }
            }
            else
            {
                // If the node has children and the error is low, merge it
                if (screenSpaceError < Planet.LodConfig.MergeThreshold)
                {
                    // Merge disposes the whole child subtree, including meshes that are already
                    // uploaded.
                    Merge();
                    // If the patch does not have a mesh yet (after merge), attempt to build it
                    if (!HasMesh)
                    {
                        // This may be skipped by the per-frame limit, so the merged patch can stay
                        // meshless for a few frames.
                        BuildMesh(device);
                    }
                }
                else
                {
                    // Otherwise, recursively update the child nodes
                    foreach (var child in Children!)
                    {
                        child.UpdateLod(cameraWorldPosition, viewProjection, device);
                    }
                }
            }
        }
        
        /// <summary>
        /// Splits the patch into 4 child patches for asynchronous mesh generation.
        /// Public method to allow splitting from PlanetChunkLoader.
        /// </summary>
        public void SplitForAsync(GraphicsDevice device)
        {
            Split(device);
        }
        
        /// <summary>
        /// Computes the screen-space error for LOD decisions.
        /// Public method to allow calculation from PlanetChunkLoader.
        /// </summary>
        public float CalculateScreenSpaceErrorPublic(DVector3 cameraWorldPosition, Matrix viewProjection)
        {
            return CalculateScreenSpaceError(cameraWorldPosition, viewProjection);
        }
        
        /// <summary>
        /// Disposes the patch's GPU mesh data.
        /// Public method to allow disposal from PlanetChunkLoader.
        /// </summary>
        public void DisposeMeshPublic()
        {
            DisposeMesh();
        }
        
        /// <summary>
        /// Merges child patches back into the parent (for LOD culling from PlanetChunkLoader).
        /// </summary>
        public void MergeChildren()
        {
            Merge();
        }

        /// <summary>
        /// Computes the screen-space error for this node in world space.
        /// </summary>
        private float CalculateScreenSpaceError(DVector3 cameraWorldPosition, Matrix viewProjection)
        {
            // World position of the patch center point
            DVector3 patchCenterDouble = new DVector3(Planet.Body.Position) + new DVector3(CenterDirection * Planet.Radius);

            DVector3 toCamera = patchCenterDouble - cameraWorldPosition;
            float distance = (float)toCamera.Length();
            // Clamped so a camera sitting on the patch center does not divide by zero.
            if (distance < 0.001f)
                distance = 0.001f;

            // The geometric error depends on the product of the patch size and the planet radius
            // The closer the camera, the greater the error must be for the patch to split
            float geometricError = Planet.Radius * UvSize * (float)Math.PI * 0.5f;
            // Example: error 1571 at distance 100000 gives 15.7; the same patch at distance 10000
            // gives 157. viewProjection is not used.
            var ssError = geometricError / distance * 1000f;
            return ssError;
        }

        /// <summary>
        /// Splits the current node into 4 children at (LodLevel + 1).
        /// Child meshes will be generated on the next LOD iteration.
        /// </summary>
        private void Split(GraphicsDevice device)
        {
            // Calling this again on a subdivided node is a no-op, so existing children and their
            // meshes are kept.
            if (IsSubdivided)
                return;
            
            Children = new PlanetPatch[4];
            int newLevel = LodLevel + 1;
            int baseX = X * 2;
            int baseY = Y * 2;

            // Create children sequentially
            Children[0] = new PlanetPatch(Planet, Face, this, newLevel, baseX, baseY);
            Children[1] = new PlanetPatch(Planet, Face, this, newLevel, baseX + 1, baseY);
            Children[2] = new PlanetPatch(Planet, Face, this, newLevel, baseX, baseY + 1);
            Children[3] = new PlanetPatch(Planet, Face, this, newLevel, baseX + 1, baseY + 1);
            
            // The parent's mesh will be disposed only after all children are loaded into the GPU
        }
        
        /// <summary>
        /// Checks whether all children (including those nested in subdivided children) 
        /// have generated and uploaded their meshes to the GPU.
        /// </summary>
        public bool AllChildrenHaveMeshes()
        {
            // A leaf returns false, so TryDisposeParentMesh never removes a mesh from a node
            // without children.
            if (Children == null)
                return false;
                
            foreach (var child in Children)
            {
                if (child == null)
                    return false;
                    
                // If the child is subdivided, recursively check its children
                if (child.IsSubdivided)
                {
                    if (!child.AllChildrenHaveMeshes())
                        return false;
                }
                else
                {
                    // The child is a leaf; it must have its mesh uploaded or pending upload
                    if (!child.HasMesh && !child.HasPendingMeshData)
                        return false;
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// Attempts to dispose the parent's mesh if all children are now ready.
        /// This should be called after child meshes are uploaded to the GPU.
        /// </summary>
        public bool TryDisposeParentMesh()
        {
            if (!IsSubdivided)
                return false;
                
            if (!HasMesh)
                return false;
                
            if (AllChildrenHaveMeshes())
            {
                DisposeMesh();
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Merges child patches back into this parent (for LOD culling).
        /// </summary>
        private void Merge()
        {
            if (!IsSubdivided)
                return;
            
            foreach (var child in Children!)
            {
                child.Dispose();
            }

            // Only the children are dropped; this node's own mesh, if it still has one, is kept.
            Children = null;
        }

        /// <summary>
        /// Pre-generates mesh data without creating GPU buffers.
        /// This method can be called from background threads to prepare mesh data
        /// that will be uploaded to the GPU later using UploadMeshToGPU().
        /// </summary>
        public void PreGenerateMeshData()
        {
            // Returns early when data is already pending or uploaded, so a patch is never
            // generated twice.
            if (_disposed || _hasPendingMeshData || HasMesh)
                return;

            var gridSize = Planet.LodConfig.BasePatchGridSize;
            // With a grid size of 33: 1089 vertices and 32*32*6 = 6144 indices. A grid size below
            // 2 gives no triangles.
            var vertexCount = gridSize * gridSize;
            var indexCount = (gridSize - 1) * (gridSize - 1) * 6;

            var vertices = new PlanetVertexPositionNormalTexture[vertexCount];
            var indices = new int[indexCount];

            for (var y = 0; y < gridSize; y++)
            {
                for (var x = 0; x < gridSize; x++)
                {
                    var index = y * gridSize + x;

                    // UV coordinates of the vertex
                    var u = UvOrigin.X + (double)x / (gridSize - 1) * UvSize;
                    var v = UvOrigin.Y + (double)y / (gridSize - 1) * UvSize;
                    var uf = (float)u;
                    var vf = (float)v;

                    // Direction on the unit sphere
                    var direction = CubeToSphere(Face, uf, vf);

                    // Get the elevation at this point using FBM noise
                    var heightOffset = Planet.TerrainSampler.SampleHeight(direction);

                    // Compute the actual vertex position (radius + noise)
                    var actualRadius = Planet.Radius * (1.0 + heightOffset);
                    var position = new Vector3(
                        (float)(direction.X * actualRadius),
                        (float)(direction.Y * actualRadius),
                        (float)(direction.Z * actualRadius)
                    );

                    // Normal vector
                    var normal = CalculateNormal(direction, heightOffset);

                    // Texture coordinates
                    var texture = CalculateTextureCoordinates(position, direction, Face);

                    vertices[index] = new PlanetVertexPositionNormalTexture(position, normal, texture);
                }
            }

            // Generate indices
            var indexIndex = 0;
            for (var y = 0; y < gridSize - 1; y++)
            {
                for (var x = 0; x < gridSize - 1; x++)
                {
                    var topLeft = y * gridSize + x;
                    var topRight = topLeft + 1;
                    var bottomLeft = topLeft + gridSize;
                    var bottomRight = bottomLeft + 1;

                    // Triangle 1
                    indices[indexIndex++] = topLeft;
                    indices[indexIndex++] = bottomLeft;
                    indices[indexIndex++] = topRight;

                    // Triangle 2
                    indices[indexIndex++] = topRight;
                    indices[indexIndex++] = bottomLeft;
                    indices[indexIndex++] = bottomRight;
                }
            }

            _preGeneratedVertices = vertices;
            _preGeneratedIndices = indices;
            // The flag is set last so a reader that sees true also finds both arrays assigned.
            _hasPendingMeshData = true;
        }

        /// <summary>
        /// Uploads pre-generated mesh data to the GPU.
        /// Returns true if upload was successful.
        /// </summary>
        public bool UploadMeshToGPU(GraphicsDevice device)
        {
            if (_disposed || !_hasPendingMeshData)
                return false;
                
            if (_preGeneratedVertices == null || _preGeneratedIndices == null)
                return false;
            
            // Releases any existing buffers first so a re-upload does not leak the previous GPU
            // memory.
            DisposeMesh();

            try
            {
                VertexBuffer = new VertexBuffer(device,
                    PlanetVertexPositionNormalTexture.VertexDeclaration,
                    _preGeneratedVertices.Length,
                    BufferUsage.WriteOnly);

                VertexBuffer.SetData(_preGeneratedVertices);

                IndexBuffer = new IndexBuffer(device,
                    IndexElementSize.ThirtyTwoBits,
                    _preGeneratedIndices.Length,
                    BufferUsage.WriteOnly);

                IndexBuffer.SetData(_preGeneratedIndices);

                IndexCount = _preGeneratedIndices.Length;
                
                // Clear pre-generated data after upload
                _preGeneratedVertices = null;
                _preGeneratedIndices = null;
                _hasPendingMeshData = false;
                
                return true;
            }
            catch (Exception)
            {
                DisposeMesh();
                _preGeneratedVertices = null;
                _preGeneratedIndices = null;
                _hasPendingMeshData = false;
                return false;
            }
        }

        /// <summary>
        /// Generates a grid mesh for this patch.
        /// The patch is divided into gridSize x gridSize vertices,
        /// then projected onto the unit sphere and scaled by the planet radius.
        /// </summary>
        public void BuildMesh(GraphicsDevice device)
        {
            if (_disposed)
                return;

            // If pre-generated mesh data is available, upload it to the GPU instead of generating
            if (_hasPendingMeshData)
            {
                UploadMeshToGPU(device);
                return;
            }

            // Limit how many meshes can be built per frame to prevent FPS drops
            // Game time moves on once per frame, so a build that outlasts 16 ms can't reset the count.
            var currentFrame = Time.TotalGameTime.Ticks;
            if (currentFrame != _lastFrameNumber)
            {
                _patchesBuiltThisFrame = 0;
                _lastFrameNumber = currentFrame;
            }
            
            if (_patchesBuiltThisFrame >= MaxPatchesPerFrame)
            {
                // Skip building this patch; it will be built in the next frame
                return;
            }

            // Only runs after the limit check, so a skipped patch keeps whatever mesh it already
            // had.
            DisposeMesh();

            var gridSize = Planet.LodConfig.BasePatchGridSize;
            var vertexCount = gridSize * gridSize;
            var indexCount = (gridSize - 1) * (gridSize - 1) * 6;

            // Generate vertices
            var vertices = new PlanetVertexPositionNormalTexture[vertexCount];
            var indices = new int[indexCount];

            for (var y = 0; y < gridSize; y++)
            {
                for (var x = 0; x < gridSize; x++)
                {
                    var index = y * gridSize + x;

                    // UV coordinates of the vertex
                    var u = UvOrigin.X + (double)x / (gridSize - 1) * UvSize;
                    var v = UvOrigin.Y + (double)y / (gridSize - 1) * UvSize;
                    var uf = (float)u;
                    var vf = (float)v;

                    // Direction on the unit sphere
                    var direction = CubeToSphere(Face, uf, vf);

                    // Get the elevation at this point using FBM noise
                    var heightOffset = Planet.TerrainSampler.SampleHeight(direction);

                    // Compute the actual vertex position (radius + noise)
                    var actualRadius = Planet.Radius * (1.0 + heightOffset);
                    var position = new Vector3(
                        (float)(direction.X * actualRadius),
                        (float)(direction.Y * actualRadius),
                        (float)(direction.Z * actualRadius)
                    );

                    // Normal vector computed from neighboring terrain heights
                    var normal = CalculateNormal(direction, heightOffset);

                    // Texture coordinates: use world coordinates to map the texture onto the sphere
                    var texture = CalculateTextureCoordinates(position, direction, Face);

                    vertices[index] = new PlanetVertexPositionNormalTexture(position, normal, texture);
                }
            }

            // Generate indices for the grid (triangulation)
            var indexIndex = 0;
            for (var y = 0; y < gridSize - 1; y++)
            {
                for (var x = 0; x < gridSize - 1; x++)
                {
                    var topLeft = y * gridSize + x;
                    var topRight = topLeft + 1;
                    var bottomLeft = topLeft + gridSize;
                    var bottomRight = bottomLeft + 1;

                    // Triangle 1
                    indices[indexIndex++] = topLeft;
                    indices[indexIndex++] = bottomLeft;
                    indices[indexIndex++] = topRight;

                    // Triangle 2
                    indices[indexIndex++] = topRight;
                    indices[indexIndex++] = bottomLeft;
                    indices[indexIndex++] = bottomRight;
                }
            }

            // Create VertexBuffer and IndexBuffer on the GPU
            try
            {
                VertexBuffer = new VertexBuffer(device,
                    PlanetVertexPositionNormalTexture.VertexDeclaration,
                    vertexCount,
                    BufferUsage.WriteOnly);

                VertexBuffer.SetData(vertices);

                IndexBuffer = new IndexBuffer(device,
                    IndexElementSize.ThirtyTwoBits,
                    indexCount,
                    BufferUsage.WriteOnly);

                IndexBuffer.SetData(indices);

                IndexCount = indexCount;
                _patchesBuiltThisFrame++;
            }
            catch (Exception)
            {
                DisposeMesh();
                // Mark as disposed - GPU context might be lost
                _disposed = true;
                return;
            }
        }

        /// <summary>
        /// Computes the normal vector at a point by sampling neighboring terrain heights.
        /// Used for lighting during rendering.
        /// </summary>
        private Vector3 CalculateNormal(Vector3 direction, float height)
        {
            // Sample elevation values at neighbors to compute the normal
            const float eps = 0.001f;

            // Compute tangent vectors (perpendicular to direction on the sphere)
            var tangent1 = Vector3.Normalize(Vector3.Cross(
                Math.Abs(direction.Y) < 0.99f ? Vector3.Up : Vector3.Right,
                direction));
            var tangent2 = Vector3.Normalize(Vector3.Cross(direction, tangent1));

            // Sample height at neighbors
            var dir1 = Vector3.Normalize(direction + tangent1 * eps);
            var dir2 = Vector3.Normalize(direction + tangent2 * eps);

            var h1 = Planet.TerrainSampler.SampleHeight(dir1);
            var h2 = Planet.TerrainSampler.SampleHeight(dir2);

            // Compute actual positions
            var p1 = Planet.Radius;
            // Uses the same radius-times-(1+height) formula as the vertex positions, so the normal
            // matches the displaced mesh.
            var pos0 = direction * p1 * (1 + height);
            var pos1 = dir1 * p1 * (1 + h1);
            var pos2 = dir2 * p1 * (1 + h2);

            var edge1 = pos1 - pos0;
            var edge2 = pos2 - pos0;
            var normal = Vector3.Normalize(Vector3.Cross(edge1, edge2));

            // Ensure normal points outward (away from planet center)
            if (Vector3.Dot(normal, direction) < 0)
                normal = -normal;

            return normal;
        }

        /// <summary>
        /// Computes the texture coordinates for a vertex by projecting its world position.
        /// </summary>
        private Vector2 CalculateTextureCoordinates(Vector3 worldPos, Vector3 direction, CubeFace face)
        {
            // Projection-based mapping depending on the cube face
            float u, v;
            
            switch (face)
            {
                case CubeFace.PositiveX:
                case CubeFace.NegativeX:
                    u = worldPos.Z * 2;
                    v = worldPos.Y * 2;
                    break;
                case CubeFace.PositiveY:
                case CubeFace.NegativeY:
                    u = worldPos.X * 2;
                    v = worldPos.Z * 2;
                    break;
                case CubeFace.PositiveZ:
                case CubeFace.NegativeZ:
                    u = worldPos.X * 2;
                    v = worldPos.Y * 2;
                    break;
                default:
                    u = worldPos.X * 2;
                    v = worldPos.Z * 2;
                    break;
            }

            return new Vector2(u, v);
        }

        /// <summary>
        /// Computes the terrain color based on elevation.
        /// Uses a more realistic color scheme that works with textures.
        /// </summary>
        private Color CalculateTerrainColor(float heightOffset, Vector3 normal, Vector3 direction)
        {
            var colors = Planet.Colors;
            
            // Normalize height for color blending
            // Use actual min/max heights from noise parameters
            var normalizedHeight = (heightOffset - Planet.NoiseParams.MinHeight) / 
                                   (Planet.NoiseParams.MaxHeight - Planet.NoiseParams.MinHeight);
            normalizedHeight = MathHelper.Clamp(normalizedHeight, 0f, 1f);
            
            // Calculate slope (steepness) - steeper surfaces should show more rock
            var slope = 1.0f - Math.Abs(Vector3.Dot(normal, direction));
            
            // Vertical component (higher latitude = more snow)
            var verticalComponent = Math.Abs(direction.Y);
            
            // Biome-specific color blending
            var biome = Planet.TerrainSampler.GetBiome(direction, heightOffset);
            Color finalColor;
            
            switch (biome)
            {
                case TerrainBiome.Ocean:
                    // Blend between deep and shallow ocean based on depth
                    var oceanDepth = normalizedHeight / Planet.NoiseParams.OceanLevel;
                    oceanDepth = MathHelper.Clamp(oceanDepth, 0f, 1f);
                    finalColor = Color.Lerp(colors.DeepOcean, colors.ShallowOcean, oceanDepth);
                    // Add subtle noise-based variation
                    var oceanNoise = (float)Math.Sin(direction.X * 20f + direction.Z * 15f) * 0.05f;
                    finalColor = new Color(
                        MathHelper.Clamp(finalColor.R + (int)(oceanNoise * 20), 0, 255),
                        MathHelper.Clamp(finalColor.G + (int)(oceanNoise * 15), 0, 255),
                        MathHelper.Clamp(finalColor.B + (int)(oceanNoise * 10), 0, 255)
                    );
                    break;
                    
                case TerrainBiome.Beach:
                    finalColor = colors.Beach;
                    // Add sand variation
                    var beachNoise = (float)Math.Sin(direction.X * 30f + direction.Z * 25f) * 0.1f;
                    finalColor = new Color(
                        MathHelper.Clamp(finalColor.R + (int)(beachNoise * 15), 0, 255),
                        MathHelper.Clamp(finalColor.G + (int)(beachNoise * 12), 0, 255),
                        MathHelper.Clamp(finalColor.B + (int)(beachNoise * 8), 0, 255)
                    );
                    break;
                    
                case TerrainBiome.Lowland:
                    // Blend from beach to lowland
                    var lowlandBlend = (normalizedHeight - Planet.NoiseParams.OceanLevel - 0.05f) / 0.1f;
                    lowlandBlend = MathHelper.Clamp(lowlandBlend, 0f, 1f);
                    finalColor = Color.Lerp(colors.Beach, colors.Lowland, lowlandBlend);
                    // Add vegetation variation using noise
                    var vegetationNoise = (float)Math.Sin(direction.X * 25f + direction.Z * 20f) * 0.08f;
                    var darkGreen = new Color(10, 20, 5);
                    // The blend weight vegetationNoise can be negative, which moves the colour
                    // slightly away from dark green.
                    finalColor = Color.Lerp(finalColor, Color.Lerp(finalColor, darkGreen, 0.3f), vegetationNoise);
                    break;
                    
                case TerrainBiome.Highland:
                    // Blend from lowland to highland
                    var highlandBlend = (normalizedHeight - 0.3f) / 0.4f;
                    highlandBlend = MathHelper.Clamp(highlandBlend, 0f, 1f);
                    finalColor = Color.Lerp(colors.Lowland, colors.Highland, highlandBlend);
                    // Add rock variation
                    var rockNoise = (float)Math.Sin(direction.X * 18f + direction.Z * 22f) * 0.12f;
                    finalColor = new Color(
                        MathHelper.Clamp(finalColor.R + (int)(rockNoise * 20), 0, 255),
                        MathHelper.Clamp(finalColor.G + (int)(rockNoise * 15), 0, 255),
                        MathHelper.Clamp(finalColor.B + (int)(rockNoise * 10), 0, 255)
                    );
                    break;
                    
                case TerrainBiome.Mountain:
                    // Blend from highland to mountain
                    var mountainBlend = (normalizedHeight - 0.5f) / 0.3f;
                    mountainBlend = MathHelper.Clamp(mountainBlend, 0f, 1f);
                    finalColor = Color.Lerp(colors.Highland, colors.Mountain, mountainBlend);
                    
                    // Steep slopes show more rock
                    if (slope > 0.4f)
                    {
                        var rockBlend = (slope - 0.4f) / 0.6f;
                        rockBlend = MathHelper.Clamp(rockBlend, 0f, 1f);
                        finalColor = Color.Lerp(finalColor, 
                            new Color((int)(finalColor.R * 0.7f), (int)(finalColor.G * 0.7f), (int)(finalColor.B * 0.7f)), 
                            rockBlend * 0.5f);
                    }
                    
                    // Add mountain variation
                    var mountainNoise = (float)Math.Sin(direction.X * 15f + direction.Z * 18f) * 0.15f;
                    finalColor = new Color(
                        MathHelper.Clamp(finalColor.R + (int)(mountainNoise * 25), 0, 255),
                        MathHelper.Clamp(finalColor.G + (int)(mountainNoise * 20), 0, 255),
                        MathHelper.Clamp(finalColor.B + (int)(mountainNoise * 15), 0, 255)
                    );
                    break;
                    
                case TerrainBiome.Snow:
                default:
                    // Blend from mountain to snow
                    var snowBlend = (normalizedHeight - 0.75f) / 0.25f;
                    snowBlend = MathHelper.Clamp(snowBlend, 0f, 1f);
                    finalColor = Color.Lerp(colors.Mountain, colors.Snow, snowBlend);
                    // Add snow variation
                    var snowNoise = (float)Math.Sin(direction.X * 12f + direction.Z * 10f) * 0.05f;
                    finalColor = new Color(
                        MathHelper.Clamp(finalColor.R + (int)(snowNoise * 10), 0, 255),
                        MathHelper.Clamp(finalColor.G + (int)(snowNoise * 8), 0, 255),
                        MathHelper.Clamp(finalColor.B + (int)(snowNoise * 5), 0, 255)
                    );
                    break;
            }
            
            // Add snow accumulation on vertical surfaces at high elevations
            if (verticalComponent > 0.7f && normalizedHeight > Planet.NoiseParams.OceanLevel)
            {
                var snowAccumulation = (verticalComponent - 0.7f) / 0.3f;
                snowAccumulation = MathHelper.Clamp(snowAccumulation, 0f, 1f);
                finalColor = Color.Lerp(finalColor, colors.Snow, snowAccumulation * 0.6f);
            }
            
            // Darken steep slopes slightly for shadow effect
            if (slope > 0.6f)
            {
                var shadowFactor = (slope - 0.6f) / 0.4f;
                shadowFactor = MathHelper.Clamp(shadowFactor, 0f, 1f);
                finalColor = new Color(
                    (int)(finalColor.R * (1f - shadowFactor * 0.4f)),
                    (int)(finalColor.G * (1f - shadowFactor * 0.4f)),
                    (int)(finalColor.B * (1f - shadowFactor * 0.4f))
                );
            }

            return finalColor;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Updates the patch's bounding sphere.
        /// The radius covers the patch extent plus the maximum terrain height.
        /// </summary>
        private void UpdateBoundingSphere()
        {
            // Approximate radius of the patch on the sphere surface
            var patchRadiusOnSphere = Planet.Radius * UvSize * MathF.Sqrt(2f) * 0.6f;
            
            // Add height to ensure we cover the whole patch
            var heightMargin = Planet.Radius * Planet.NoiseParams.MaxHeight;
            
            DVector3 patchCenterDouble = new DVector3(Planet.Body.Position) + new DVector3(CenterDirection * Planet.Radius);
            var patchCenterFloat = patchCenterDouble.ToVector3();

            var boundingRadius = patchRadiusOnSphere + heightMargin;
            BoundingSphere = new BoundingSphere(patchCenterFloat, boundingRadius);
        }

        /// <summary>
        /// Returns all leaf nodes in this subtree (recursively).
        /// </summary>
        public IEnumerable<PlanetPatch> GetLeafPatches()
        {
            if (IsLeaf)
            {
                yield return this;
                yield break;
            }

            foreach (var child in Children!)
            {
                foreach (var leaf in child.GetLeafPatches())
                {
                    yield return leaf;
                }
            }
        }

        /// <summary>
        /// Cube-sphere projection: maps UV on a cube face to a point on the unit sphere.
        /// Uses an analytic cube-to-sphere mapping for a more uniform distribution.
        /// </summary>
        public static Vector3 CubeToSphere(CubeFace face, float u, float v)
        {
            // Convert to double for precision
            double u_d = u;
            double v_d = v;

            // Normalize coordinates to [-1, 1]
            double ud = u_d * 2.0 - 1.0;
            double vd = v_d * 2.0 - 1.0;

            // Map to a unit cube depending on the face
            double cubeX, cubeY, cubeZ;

            switch (face)
            {
                case CubeFace.PositiveX:
                    cubeX = 1.0;
                    cubeY = vd;
                    cubeZ = -ud;
                    break;
                case CubeFace.NegativeX:
                    cubeX = -1.0;
                    cubeY = vd;
                    cubeZ = ud;
                    break;
                case CubeFace.PositiveY:
                    cubeX = ud;
                    cubeY = 1.0;
                    cubeZ = -vd;
                    break;
                case CubeFace.NegativeY:
                    cubeX = ud;
                    cubeY = -1.0;
                    cubeZ = vd;
                    break;
                case CubeFace.PositiveZ:
                    cubeX = ud;
                    cubeY = vd;
                    cubeZ = 1.0;
                    break;
                case CubeFace.NegativeZ:
                    cubeX = -ud;
                    cubeY = vd;
                    cubeZ = -1.0;
                    break;
                default:
                    cubeX = 0; cubeY = 0; cubeZ = 1;
                    break;
            }

            // Cube-to-sphere projection formulas
            double x2 = cubeX * cubeX;
            double y2 = cubeY * cubeY;
            double z2 = cubeZ * cubeZ;

            // The standard cube-to-sphere mapping: for a point on the cube it already returns unit
            // length and spreads vertices more evenly than plain normalisation. Example: the face
            // centre (1,0,0) maps to (1,0,0).
            double x = cubeX * Math.Sqrt(1.0 - y2 / 2.0 - z2 / 2.0 + y2 * z2 / 3.0);
            double y = cubeY * Math.Sqrt(1.0 - x2 / 2.0 - z2 / 2.0 + x2 * z2 / 3.0);
            double z = cubeZ * Math.Sqrt(1.0 - x2 / 2.0 - y2 / 2.0 + x2 * y2 / 3.0);

            // Normalize to the unit sphere (for numerical stability)
            double len = Math.Sqrt(x * x + y * y + z * z);
            if (len > 1e-10)
            {
                x /= len;
                y /= len;
                z /= len;
            }

            return new Vector3((float)x, (float)y, (float)z);
        }

        /// <summary>
        /// Disposes GPU buffers.
        /// </summary>
        private void DisposeMesh()
        {
            VertexBuffer?.Dispose();
            VertexBuffer = null;

            IndexBuffer?.Dispose();
            IndexBuffer = null;

            IndexCount = 0;
        }

        /// <summary>
        /// Disposing is recursive and final: later BuildMesh or upload calls on this node do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            
            _disposed = true;
            
            DisposeMesh();

            if (Children != null)
            {
                foreach (var child in Children)
                {
                    child.Dispose();
                }

                Children = null;
            }
        }

        #endregion
    }
