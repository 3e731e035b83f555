namespace StarmadeRemake.Rendering;

using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Core;
using StarmadeRemake.World;

/// <summary>
/// Renders voxel planets by drawing their PlanetChunks.
/// Replaces the simple sphere rendering for voxel planets.
/// </summary>
public class VoxelPlanetRenderer : IDisposable
{
    private readonly GraphicsDevice _graphicsDevice;
    private BasicEffect? _effect;
    private bool _disposed;
    private int _frameCount = 0;

    /// <summary>
    /// Voxel units are scaled to world units by this factor: a 16-voxel chunk edge becomes 0.00032
    /// world units.
    /// </summary>
    private static readonly float VoxelToWorldScale = 2e-05f;

    public VoxelPlanetRenderer(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;

        // Create basic effect for voxel rendering
        _effect = new BasicEffect(graphicsDevice)
        {
            VertexColorEnabled = true,
            LightingEnabled = true,
            PreferPerPixelLighting = true
        };

        // Set up lighting from star
        _effect.EnableDefaultLighting();
        // Fixed light direction and colours; the light does not follow the actual star position.
        _effect.DirectionalLight0.Direction = Vector3.Normalize(new Vector3(1, -1, 1));
        _effect.DirectionalLight0.DiffuseColor = new Vector3(1f, 0.95f, 0.9f);
        _effect.DirectionalLight0.SpecularColor = new Vector3(0.1f, 0.1f, 0.1f);
        _effect.AmbientLightColor = new Vector3(0.2f, 0.2f, 0.25f);
    }

    /// <summary>
    /// Draw a voxel planet.
    /// </summary>
    public void Draw(VoxelPlanet planet, Camera3D camera)
    {
        if (planet == null)
            return;

        // Update chunks based on camera position
        BoundingFrustum? frustum = new BoundingFrustum(camera.WorldViewMatrix * camera.ProjectionMatrix);
        // The planet loads and unloads chunks around the camera before anything is counted or
        // drawn.
        planet.UpdateChunks(camera.Position, frustum, _graphicsDevice);

        // Frame counter for periodic debug
        if (planet.LoadedChunks.Count > 0 && _frameCount % 60 == 0)
        {
            int nonEmpty = 0;
            foreach (PlanetChunk chunk in planet.LoadedChunks.Values)
                if (!chunk.IsEmpty) nonEmpty++;
            Console.WriteLine($"[VoxelPlanet] {planet.Body.Name}: {planet.LoadedChunks.Count} chunks loaded, {nonEmpty} non-empty");
        }
        _frameCount++;

        // Nothing to draw until at least one chunk is loaded.
        if (planet.LoadedChunks.Count == 0)
            return;

        // Calculate planet world matrix relative to the camera (large positions never passed to GPU raw)
        // Scale: voxel coordinates are scaled down into world units
        Matrix worldMatrix = Matrix.CreateScale(VoxelToWorldScale)
            * Matrix.CreateTranslation(planet.Body.WorldPosition.ToRelativeVector3(camera.WorldPosition));

        // Set effect parameters
        _effect.View = camera.ViewMatrix;
        _effect.Projection = camera.ProjectionMatrix;

        _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        _graphicsDevice.DepthStencilState = DepthStencilState.Default;
        _graphicsDevice.BlendState = BlendState.Opaque;

        // Draw each chunk - iterate over loaded chunks
        foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
        {
            pass.Apply();

            // Iterate over PlanetChunk objects directly
            foreach (PlanetChunk chunk in planet.LoadedChunks.Values)
            {
                // Empty chunks and chunks outside the frustum are skipped.
                if (chunk.IsEmpty || !ChunkInView(planet, chunk, frustum))
                    continue;

                // Set world matrix for this chunk
                Matrix chunkWorldMatrix = Matrix.CreateTranslation(
                    chunk.Coord.X * 16,
                    chunk.Coord.Y * 16,
                    chunk.Coord.Z * 16
                ) * worldMatrix;

                _effect.World = chunkWorldMatrix;
                // The pass is applied again so the new World matrix reaches the GPU before the
                // chunk draws.
                pass.Apply();
                chunk.Draw(_graphicsDevice);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        _effect?.Dispose();
    }

    /// <summary>
    /// Check if a chunk is in the camera frustum.
    /// </summary>
    private static bool ChunkInView(VoxelPlanet planet, PlanetChunk chunk, BoundingFrustum? frustum)
    {
        if (frustum == null)
            return true;

        // Simple box check using the same scale as the world matrix
        float scale = VoxelToWorldScale;

        // The cull box spans one chunk edge of 16 voxels in world units.
        Vector3 chunkSize = new Vector3(16f * scale);

        // Cull box is placed from Body.Position, while drawing uses the camera-relative
        // WorldPosition.
        Vector3 chunkCenter = new Vector3(
            chunk.Coord.X * 16,
            chunk.Coord.Y * 16,
            chunk.Coord.Z * 16) * scale + planet.Body.Position;

        // Check if chunk is roughly in front of camera
        BoundingBox chunkBox = new BoundingBox(chunkCenter, chunkCenter + chunkSize);
        return frustum.Intersects(chunkBox);
    }
}
