using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Core;
using StarmadeRemake.Rendering;

namespace StarmadeRemake.World;

/// <summary>
/// A planet drawn as a terrain mesh: six quadtree roots, one per cube face, projected onto a
/// sphere and displaced by PlanetTerrainSampler. Heights are fractions of Radius, so the surface
/// lies at Radius * (1 + SampleHeight(direction)) in the planet's own frame; the renderer turns
/// that frame by the body's spin (Y) and then its axial tilt (X), and the ground queries here do
/// the same.
/// </summary>
public class MeshPlanet : IDisposable
{
    private readonly PlanetPatch[] _rootPatches;
    private bool _disposed;

    public CelestialBody Body { get; }

    public float Radius { get; }

    /// <summary>
    /// Pull at the surface in world units per second squared (the real value times 1e-5).
    /// </summary>
    public float SurfaceGravity { get; set; }

    public MeshPlanetColors Colors { get; set; } = MeshPlanetColors.Default;

    public PlanetNoiseParams NoiseParams { get; }

    public PlanetLodConfig LodConfig { get; } = PlanetLodConfig.Default;

    public PlanetTerrainSampler TerrainSampler { get; }

    public PlanetWeather Weather { get; }

    /// <summary>
    /// Procedural textures MeshPlanetRenderer generates for this planet when no rock texture
    /// loads; the planet keeps and disposes them.
    /// </summary>
    public PlanetTextureGenerator.PlanetTextures? Textures { get; set; }

    /// <summary>
    /// No mesh is built here: the roots build theirs on the first UpdateLod, which needs a
    /// GraphicsDevice.
    /// </summary>
    public MeshPlanet(CelestialBody body, float radius, PlanetNoiseParams noiseParams)
    {
        Body = body;
        Radius = radius;
        NoiseParams = noiseParams;
        TerrainSampler = new PlanetTerrainSampler(noiseParams);
        // Every mesh planet is drawn with an atmosphere shell, moons included (they get the thin
        // dusty profile).
        Weather = new PlanetWeather(noiseParams.Seed, body.BodyType, hasAtmosphere: true);

        // The patches read Body, Radius and NoiseParams in their constructor, so they come last.
        var faces = Enum.GetValues<CubeFace>();
        _rootPatches = new PlanetPatch[faces.Length];
        for (int i = 0; i < faces.Length; i++)
        {
            _rootPatches[i] = new PlanetPatch(this, faces[i], null, 0, 0, 0);
        }
    }

    public void Update(float deltaTime)
    {
        Weather.Update(deltaTime);
    }

    /// <summary>
    /// Splits and merges patches around the camera and builds the missing meshes (the patches
    /// limit builds per frame). A parent keeps its mesh after a split until every patch under it
    /// has one; it is then released, so the surface never shows a hole.
    /// </summary>
    public void UpdateLod(DVector3 cameraWorldPos, Matrix viewProjection, GraphicsDevice device)
    {
        if (_disposed)
            return;

        foreach (var root in _rootPatches)
        {
            root.UpdateLod(cameraWorldPos, viewProjection, device);
            ReleaseCoveredParentMeshes(root);
        }
    }

    private static void ReleaseCoveredParentMeshes(PlanetPatch patch)
    {
        if (patch.IsLeaf)
            return;

        foreach (var child in patch.Children!)
        {
            ReleaseCoveredParentMeshes(child);
        }
        patch.TryDisposeParentMesh();
    }

    /// <summary>
    /// The patches to draw: the leaves with a mesh, except that a subdivided patch still holding
    /// its mesh stands in for its whole subtree while the children are being built.
    /// </summary>
    public IEnumerable<PlanetPatch> GetVisiblePatches()
    {
        if (_disposed)
            yield break;

        var stack = new Stack<PlanetPatch>(_rootPatches);
        while (stack.Count > 0)
        {
            var patch = stack.Pop();
            if (patch.HasMesh)
            {
                yield return patch;
            }
            else if (patch.IsSubdivided)
            {
                foreach (var child in patch.Children!)
                {
                    stack.Push(child);
                }
            }
        }
    }

    /// <summary>
    /// Height above the terrain surface below the point (negative underground), in world units.
    /// </summary>
    public float GetAltitude(Vector3 worldPos)
    {
        Vector3 offset = worldPos - Body.Position;
        float distance = offset.Length();
        if (distance < 1e-6f)
            return -Radius;

        return distance - GetSurfaceRadius(offset / distance);
    }

    /// <summary>
    /// Points to the centre with SurfaceGravity at and below the surface radius, falling off with
    /// the square of the distance above it.
    /// </summary>
    public Vector3 GetGravity(Vector3 worldPos)
    {
        Vector3 toCenter = Body.Position - worldPos;
        float distance = toCenter.Length();
        if (distance < 1e-6f)
            return Vector3.Zero;

        float falloff = Radius / MathF.Max(distance, Radius);
        return toCenter / distance * (SurfaceGravity * falloff * falloff);
    }

    /// <summary>
    /// Tests a sphere against the terrain under its centre. Null when the sphere is out of reach
    /// of even the highest terrain (no sample is taken then); otherwise HasCollision tells whether
    /// it dips below the surface, and PushOutVector lifts it back on top along the local up.
    /// </summary>
    public CollisionInfo? CheckCollisionSphere(Vector3 center, float radius)
    {
        return CheckGround(center, radius);
    }

    /// <summary>
    /// Tests a box by its point nearest the planet centre, which is the first to touch the
    /// ground. Same result rules as CheckCollisionSphere.
    /// </summary>
    public CollisionInfo? CheckCollision(BoundingBox box)
    {
        Vector3 nearest = Vector3.Clamp(Body.Position, box.Min, box.Max);
        return CheckGround(nearest, 0f);
    }

    private CollisionInfo? CheckGround(Vector3 point, float radius)
    {
        Vector3 offset = point - Body.Position;
        float distance = offset.Length();
        if (distance - radius > Radius * (1f + NoiseParams.MaxHeight))
            return null;

        Vector3 up = distance > 1e-6f ? offset / distance : Vector3.Up;
        float surfaceRadius = GetSurfaceRadius(up);
        float penetration = surfaceRadius + radius - distance;
        if (penetration <= 0f)
            return new CollisionInfo { HasCollision = false, SurfaceNormal = up };

        return new CollisionInfo
        {
            HasCollision = true,
            PenetrationDepth = penetration,
            SurfaceNormal = up,
            PushOutVector = up * penetration,
            CollisionPoint = Body.Position + up * surfaceRadius
        };
    }

    /// <summary>
    /// Distance from the centre to the terrain along a world-space direction.
    /// </summary>
    private float GetSurfaceRadius(Vector3 worldDirection)
    {
        // The mesh is turned by rotation = RotY(spin) * RotX(tilt); its transpose undoes that.
        Matrix rotation = Matrix.CreateRotationY(Body.RotationAngle) * Matrix.CreateRotationX(Body.AxialTilt);
        Vector3 localDirection = Vector3.TransformNormal(worldDirection, Matrix.Transpose(rotation));
        return Radius * (1f + TerrainSampler.SampleHeight(localDirection));
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        foreach (var root in _rootPatches)
        {
            root.Dispose();
        }

        if (Textures != null)
        {
            Textures.Sand.Dispose();
            Textures.Grass.Dispose();
            Textures.Rock.Dispose();
            Textures.Water.Dispose();
            Textures.Snow.Dispose();
            Textures = null;
        }
    }
}
