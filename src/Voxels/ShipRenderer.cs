using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Rendering;

namespace StarmadeRemake.Voxels;

/// <summary>
/// Draws voxel ships: the cube faces of every chunk from its ChunkMesh, and the blocks that carry a
/// model with that model. Dirty chunks are remeshed here, on the first build on the calling thread
/// and afterwards through ChunkMeshingJobQueue, so an edited chunk keeps its old mesh until the new
/// one is uploaded.
/// </summary>
public class ShipRenderer : IDisposable
{
    /// <summary>
    /// Size of one block in world units (2 cm in the 1e-5 world scale). Chunk meshes are built in
    /// block units and scaled by this in the ship's world matrix.
    /// </summary>
    public static float RenderScale => 0.00002f;

    /// <summary>
    /// Models are authored at 100 units per block; this matches the block matrix the turret code
    /// uses to find its barrels (TurretController.FireTurret).
    /// </summary>
    private const float ModelScale = 0.01f;

    private readonly GraphicsDevice _device;
    private readonly BasicEffect _basicEffect;
    private Effect? _shipEffect;
    private Texture2D? _blockTexture;
    private int _atlasSize = 256;
    private Vector3 _sunDirection = Vector3.Forward;
    private Vector3 _sunColor = Vector3.One * 0.5f;
    private readonly Vector3 _ambientColor = new Vector3(0.25f, 0.25f, 0.28f);
    private bool _disposed;

    /// <summary>
    /// Ship block coordinates of the model blocks in each chunk, gathered when the chunk is
    /// remeshed, so the blocks need not be scanned every frame.
    /// </summary>
    private readonly ConditionalWeakTable<ShipChunk, List<Point3>> _modelBlocks = new();

    public ShipRenderer(GraphicsDevice device)
    {
        _device = device;
        _basicEffect = new BasicEffect(device)
        {
            TextureEnabled = true,
            VertexColorEnabled = true,
            LightingEnabled = true,
            PreferPerPixelLighting = true,
        };
        ApplyLighting();
    }

    /// <summary>
    /// A missing ship shader leaves the BasicEffect path in use.
    /// </summary>
    public void LoadShader(ContentManager content)
    {
        try
        {
            _shipEffect = content.Load<Effect>("Effects/ShipShader");
        }
        catch (Exception)
        {
            _shipEffect = null;
        }
    }

    /// <summary>
    /// atlasSize is the atlas width in pixels; the mesher divides tile rectangles by it. Ships
    /// meshed before a size change keep their old coordinates until their chunks are marked dirty.
    /// </summary>
    public void SetBlockTexture(Texture2D texture, int atlasSize)
    {
        _blockTexture = texture;
        _atlasSize = atlasSize;
        _basicEffect.Texture = texture;
    }

    /// <summary>
    /// Takes the texture and its size from a built atlas.
    /// </summary>
    public void SetBlockTextureAtlas(BlockTextureAtlas atlas)
    {
        SetBlockTexture(atlas.Atlas, atlas.Atlas.Width);
    }

    /// <summary>
    /// direction is the way the light travels (from the sun toward the ship).
    /// </summary>
    public void SetSunLight(Vector3 direction, Vector3 color)
    {
        if (direction.LengthSquared() > 0f)
            _sunDirection = Vector3.Normalize(direction);
        _sunColor = color;
        ApplyLighting();
    }

    private void ApplyLighting()
    {
        _basicEffect.AmbientLightColor = _ambientColor;
        _basicEffect.DirectionalLight0.Enabled = true;
        _basicEffect.DirectionalLight0.Direction = _sunDirection;
        _basicEffect.DirectionalLight0.DiffuseColor = _sunColor;
        _basicEffect.DirectionalLight0.SpecularColor = _sunColor * 0.1f;
        _basicEffect.DirectionalLight1.Enabled = false;
        _basicEffect.DirectionalLight2.Enabled = false;
        _basicEffect.SpecularPower = 32f;
    }

    public void Draw(Ship ship, Camera3D camera)
    {
        if (ship == null || camera == null)
            return;

        ChunkMeshingJobQueue.ProcessCompleted(_device);

        var chunks = ship.GetChunksSnapshot();
        foreach (var chunk in chunks)
            UpdateChunkMesh(ship, chunk);

        Matrix shipWorld = ship.GetWorldMatrix(camera.WorldPosition);

        _device.DepthStencilState = DepthStencilState.Default;
        _device.RasterizerState = RasterizerState.CullCounterClockwise;
        // Point sampling keeps the atlas tiles crisp and stops neighbouring tiles bleeding in.
        _device.SamplerStates[0] = SamplerState.PointClamp;

        // Chunks holding transparent blocks (glass) go last and blended, over the rest of the ship
        // and its models.
        _device.BlendState = BlendState.Opaque;
        DrawChunks(chunks, shipWorld, camera, transparent: false);
        DrawModelBlocks(ship, chunks, shipWorld, camera);
        _device.BlendState = BlendState.AlphaBlend;
        _device.SamplerStates[0] = SamplerState.PointClamp;
        DrawChunks(chunks, shipWorld, camera, transparent: true);
        _device.BlendState = BlendState.Opaque;
    }

    private void DrawChunks(List<ShipChunk> chunks, Matrix shipWorld, Camera3D camera, bool transparent)
    {
        foreach (var chunk in chunks)
        {
            var mesh = chunk.Mesh;
            if (mesh == null || !mesh.HasGeometry || chunk.HasTransparentBlocks != transparent)
                continue;

            Matrix chunkWorld = Matrix.CreateTranslation(new Vector3(
                chunk.ChunkCoord.X * ShipChunk.Size,
                chunk.ChunkCoord.Y * ShipChunk.Size,
                chunk.ChunkCoord.Z * ShipChunk.Size)) * shipWorld;

            Effect effect = PrepareChunkEffect(chunkWorld, camera);
            _device.SetVertexBuffer(mesh.VertexBuffer);
            _device.Indices = mesh.IndexBuffer;
            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mesh.PrimitiveCount);
            }
        }
    }

    /// <summary>
    /// Draws the chunk meshes with a caller's effect, e.g. the depth pre-pass. The effect gets the
    /// chunk's offset folded into WorldViewProjection. No meshes are built here.
    /// </summary>
    public void DrawMeshOnly(Ship ship, Effect effect, Matrix worldViewProjection)
    {
        if (ship == null || effect == null)
            return;

        foreach (var chunk in ship.GetChunksSnapshot())
        {
            var mesh = chunk.Mesh;
            if (mesh == null || !mesh.HasGeometry)
                continue;

            Matrix chunkWvp = Matrix.CreateTranslation(new Vector3(
                chunk.ChunkCoord.X * ShipChunk.Size,
                chunk.ChunkCoord.Y * ShipChunk.Size,
                chunk.ChunkCoord.Z * ShipChunk.Size)) * worldViewProjection;

            effect.Parameters["WorldViewProjection"]?.SetValue(chunkWvp);
            _device.SetVertexBuffer(mesh.VertexBuffer);
            _device.Indices = mesh.IndexBuffer;
            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mesh.PrimitiveCount);
            }
        }
    }

    /// <summary>
    /// A chunk with no mesh yet is built at once so a ship never appears with holes; later edits
    /// go to the worker. A chunk whose job is still out waits for it, so an older result can't
    /// overwrite a newer build.
    /// </summary>
    private void UpdateChunkMesh(Ship ship, ShipChunk chunk)
    {
        if (!chunk.IsDirty || chunk.IsMeshBuildQueued)
        {
            if (!_modelBlocks.TryGetValue(chunk, out _))
                _modelBlocks.AddOrUpdate(chunk, FindModelBlocks(chunk));
            return;
        }

        _modelBlocks.AddOrUpdate(chunk, FindModelBlocks(chunk));

        if (chunk.Mesh == null)
            ChunkMesher.RebuildIfDirty(chunk, ship, _device, _atlasSize);
        else
            ChunkMeshingJobQueue.QueueChunk(ship, chunk, _atlasSize);
    }

    /// <summary>
    /// The blocks the mesher leaves out because their type has a model.
    /// </summary>
    private static List<Point3> FindModelBlocks(ShipChunk chunk)
    {
        var result = new List<Point3>();
        if (chunk.IsEmpty)
            return result;

        for (int x = 0; x < ShipChunk.Size; x++)
        for (int y = 0; y < ShipChunk.Size; y++)
        for (int z = 0; z < ShipChunk.Size; z++)
        {
            var block = chunk.Blocks[x, y, z];
            if (block.IsAir)
                continue;
            var blockType = BlockDatabase.GetBlockType(block.TypeId);
            if (blockType?.Model != null && !blockType.IsExtensionBlock)
                result.Add(Ship.ChunkToBlockCoord(chunk.ChunkCoord, new Point3(x, y, z)));
        }
        return result;
    }

    private Effect PrepareChunkEffect(Matrix world, Camera3D camera)
    {
        if (_shipEffect != null)
        {
            _shipEffect.Parameters["World"]?.SetValue(world);
            _shipEffect.Parameters["View"]?.SetValue(camera.ViewMatrix);
            _shipEffect.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);
            _shipEffect.Parameters["WorldInverseTranspose"]?.SetValue(Matrix.Transpose(Matrix.Invert(world)));
            _shipEffect.Parameters["LightDirection"]?.SetValue(_sunDirection);
            _shipEffect.Parameters["LightColor"]?.SetValue(_sunColor);
            _shipEffect.Parameters["AmbientColor"]?.SetValue(_ambientColor);
            if (_blockTexture != null)
                _shipEffect.Parameters["BlockTexture"]?.SetValue(_blockTexture);
            return _shipEffect;
        }

        _basicEffect.World = world;
        _basicEffect.View = camera.ViewMatrix;
        _basicEffect.Projection = camera.ProjectionMatrix;
        _basicEffect.TextureEnabled = _blockTexture != null;
        _basicEffect.Texture = _blockTexture;
        return _basicEffect;
    }

    /// <summary>
    /// A block with an animated model in its block state (an opening door) is drawn in that pose,
    /// any other with its type's model. Lighting comes from the BasicEffect's sun light.
    /// </summary>
    private void DrawModelBlocks(Ship ship, List<ShipChunk> chunks, Matrix shipWorld, Camera3D camera)
    {
        foreach (var chunk in chunks)
        {
            if (!_modelBlocks.TryGetValue(chunk, out var positions))
                continue;

            foreach (var blockPos in positions)
            {
                var block = ship.GetBlockAt(blockPos);
                var blockType = BlockDatabase.GetBlockType(block.TypeId);
                if (blockType?.Model == null)
                    continue;

                Matrix blockWorld = Matrix.CreateScale(ModelScale) *
                                    Matrix.CreateTranslation(blockType.ModelPivotOffset) *
                                    block.GetRotationMatrix() *
                                    Matrix.CreateTranslation(blockPos.X + 0.5f, blockPos.Y + 0.5f, blockPos.Z + 0.5f) *
                                    shipWorld;
                // The model's effects keep what is set on them, so the tint is always passed.
                Color tint = block.GetTint(blockType.Tint);

                var animated = ship.BlockStates.GetAnimatedModel(blockPos);
                if (animated != null)
                    ModelRenderer.DrawAnimatedModel(animated, blockWorld, camera, tint, _basicEffect);
                else
                    ModelRenderer.DrawModel(blockType.Model, blockWorld, camera, tint, _basicEffect);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _basicEffect.Dispose();
    }
}
