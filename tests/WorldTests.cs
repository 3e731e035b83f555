using Microsoft.Xna.Framework;
using StarmadeRemake.World;
using Xunit;

namespace Game.Tests;

public class WorldTests
{
    /// <summary>
    /// New Game builds the fixed universe (seed 42) and places the ship beside the largest mesh
    /// planet of the home system; the same seed must give the same system every time.
    /// </summary>
    [Fact]
    public void NewGameUniverseHasTheSameHomeSystemWithMeshPlanets()
    {
        static (string System, string[] Planets, float Altitude) BuildHomeSystem()
        {
            var universe = Universe.Generate(seed: 42, galaxyCount: 75);
            universe.Initialize();
            var system = universe.CurrentGalaxy.ActiveSystem;
            Assert.NotNull(system);
            Assert.NotEmpty(system!.MeshPlanets);

            var largest = system.MeshPlanets.OrderByDescending(m => m.Radius).First();
            Assert.Same(largest, largest.Body.MeshPlanet);
            Vector3 probe = largest.Body.Position + Vector3.UnitY * largest.Radius * 1.5f;
            var planets = system.MeshPlanets
                .Select(m => $"{m.Body.Name} {m.Radius} {m.Body.Position} {m.NoiseParams.Seed}")
                .ToArray();
            // The outer asteroid belt lies beyond the outermost planet's orbit.
            float outermost = system.Bodies.Where(b => b.Parent == system.Star).Max(b => b.OrbitalRadius);
            Assert.True(system.Asteroids.Where(a => a.Id.StartsWith("asteroid_OA")).Min(a => a.OrbitalRadius) > outermost);
            return (system.Name, planets, largest.GetAltitude(probe));
        }

        var first = BuildHomeSystem();
        var second = BuildHomeSystem();

        Assert.Equal(first.System, second.System);
        Assert.Equal(first.Planets, second.Planets);
        Assert.Equal(first.Altitude, second.Altitude);
    }

    /// <summary>
    /// What landing rests on: altitude is zero on the sampled terrain (in the planet's turned
    /// frame, as the renderer turns the mesh), gravity pulls to the centre, and a ship under the
    /// ground collides and is pushed back on top while one above it does not.
    /// </summary>
    [Fact]
    public void MeshPlanetAltitudeGravityAndCollisionFollowTheTerrain()
    {
        var body = new CelestialBody
        {
            Name = "Testa",
            BodyType = CelestialBodyType.Planet,
            Position = new Vector3(300f, 10f, -200f),
            Radius = 40f,
            RotationAngle = 0.7f,
            AxialTilt = 0.3f
        };
        var planet = new MeshPlanet(body, body.Radius, PlanetNoiseParams.Default(1234)) { SurfaceGravity = 9.8e-5f };

        Matrix rotation = Matrix.CreateRotationY(body.RotationAngle) * Matrix.CreateRotationX(body.AxialTilt);
        Vector3 localDir = Vector3.Normalize(new Vector3(0.3f, 0.8f, -0.5f));
        Vector3 up = Vector3.TransformNormal(localDir, rotation);
        float surfaceRadius = planet.Radius * (1f + planet.TerrainSampler.SampleHeight(localDir));
        Vector3 surface = body.Position + up * surfaceRadius;

        Assert.InRange(planet.GetAltitude(surface), -1e-3f, 1e-3f);
        Assert.InRange(planet.GetAltitude(surface + up * 0.5f), 0.499f, 0.501f);

        Vector3 gravity = planet.GetGravity(surface + up * 0.5f);
        Assert.True(Vector3.Dot(Vector3.Normalize(gravity), -up) > 0.9999f);
        Assert.InRange(gravity.Length(), 0.9f * planet.SurfaceGravity, planet.SurfaceGravity);

        float shipRadius = 0.05f;
        var below = planet.CheckCollisionSphere(surface - up * 0.02f, shipRadius);
        Assert.True(below.HasValue && below.Value.HasCollision);
        Vector3 pushedOut = surface - up * 0.02f + below!.Value.PushOutVector;
        Assert.InRange(planet.GetAltitude(pushedOut), shipRadius - 1e-3f, shipRadius + 1e-3f);

        var above = planet.CheckCollisionSphere(surface + up * 0.1f, shipRadius);
        Assert.False(above.HasValue && above.Value.HasCollision);

        Vector3 half = new Vector3(shipRadius);
        var boxBelow = planet.CheckCollision(new BoundingBox(surface - half, surface + half));
        Assert.True(boxBelow.HasValue && boxBelow.Value.HasCollision);
        Vector3 lifted = surface + up * 0.2f;
        var boxAbove = planet.CheckCollision(new BoundingBox(lifted - half, lifted + half));
        Assert.False(boxAbove.HasValue && boxAbove.Value.HasCollision);

        // A ship landed there turns with the planet and keeps its heading on the surface.
        var ship = new StarmadeRemake.Voxels.Ship { Rotation = Quaternion.Normalize(Quaternion.CreateFromYawPitchRoll(0.3f, 0.9f, -0.2f)) };
        var heading = ship.Rotation;
        ship.SetReferenceBody(body, isLanded: true);
        ship.SyncWorldPositionFromReference();
        Assert.True(MathF.Abs(Quaternion.Dot(heading, ship.Rotation)) > 0.9999f);
    }

    /// <summary>
    /// A ship inside a system's wormhole passes once, the portal then rests while the system
    /// updates, and the exit lies outside the radius along the ship's travel.
    /// </summary>
    [Fact]
    public void WormholeTeleportsOnceAndExitsOutsideItsRadius()
    {
        var star = StarData.Generate(7, Vector3.Zero, 4242);
        star.HasWormhole = true;
        star.WormholeDestinationStarId = 12;
        var system = SolarSystem.GenerateFromStar(star);
        var wormhole = Assert.Single(system.Wormholes);
        Assert.Equal(12, wormhole.ConnectedWormholeId);

        Vector3 shipPos = wormhole.Position + Vector3.UnitX * wormhole.Radius * 0.5f;
        Assert.Same(wormhole, system.GetWormholeAtPosition(shipPos));
        Assert.Same(wormhole, system.GetNearestWormhole(shipPos));
        Assert.True(wormhole.GetDistanceTo(shipPos) < wormhole.Radius && wormhole.CanTeleport());

        wormhole.OnTeleport();
        Assert.False(wormhole.CanTeleport());
        system.Update(0.5f);
        Assert.False(wormhole.CanTeleport());

        Vector3 velocity = new Vector3(0f, 0.001f, -0.004f);
        Vector3 exit = wormhole.GetExitPosition(velocity);
        Assert.False(wormhole.IsPositionInsideRadius(exit));
        Assert.True(Vector3.Dot(Vector3.Normalize(exit - wormhole.Position), Vector3.Normalize(velocity)) > 0.999f);
        Assert.False(wormhole.IsPositionInsideRadius(wormhole.GetExitPosition(Vector3.Zero)));

        system.Update(3f);
        Assert.True(wormhole.CanTeleport());
    }
}
