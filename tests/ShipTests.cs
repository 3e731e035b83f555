using Microsoft.Xna.Framework;
using StarmadeRemake.Combat;
using StarmadeRemake.Core;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;
using Xunit;

namespace Game.Tests;

public class ShipTests
{
    /// <summary>
    /// Cells of a small ship across three chunks (negative coordinates included), with a rotated
    /// and tinted block at (1, 0, 0).
    /// </summary>
    private static readonly Point3[] Cells =
    {
        new(0, 0, 0), new(1, 0, 0), new(-1, 0, 0), new(0, 17, 0), new(2, 0, 0),
    };

    private static Ship BuildShip()
    {
        var ship = new Ship();
        foreach (var cell in Cells)
            ship.SetBlockAt(cell, Block.Create(BlockDatabase.HULL_ID));
        ship.SetBlockAt(new Point3(1, 0, 0),
            Block.Create(BlockDatabase.HULL_ID, BlockFacing.Up, 2, new Color(200, 30, 40)));
        var damaged = Block.Create(BlockDatabase.HULL_ID);
        damaged.Health = 37;
        ship.SetBlockAt(new Point3(2, 0, 0), damaged);
        return ship;
    }

    private static void AssertSameBlocks(Ship expected, Ship actual)
    {
        foreach (var cell in Cells)
        {
            var a = expected.GetBlockAt(cell);
            var b = actual.GetBlockAt(cell);
            Assert.Equal(a.TypeId, b.TypeId);
            Assert.Equal(a.Health, b.Health);
            Assert.Equal(a.Rotation, b.Rotation);
            Assert.Equal(a.HasCustomTint, b.HasCustomTint);
            Assert.Equal(a.CustomTintPacked, b.CustomTintPacked);
        }
        Assert.True(actual.GetBlockAt(new Point3(5, 5, 5)).IsAir);
        Assert.Equal(expected.GetTotalBlockCount(), actual.GetTotalBlockCount());
    }

    [Fact]
    public void QuickSaveThenQuickLoadRestoresShipAndInventory()
    {
        var ship = BuildShip();
        ship.Position = new Vector3(1.25f, -2.5f, 3.75f);
        ship.Rotation = Quaternion.CreateFromAxisAngle(Vector3.Normalize(new Vector3(1, 2, 3)), 0.7f);
        var inventory = new Inventory();
        inventory.AddResource(ResourceType.Copper, 42);
        inventory.AddResource(ResourceType.Fuel, 7);

        var saveData = SaveManager.CreateSaveData(ship, new Vector3(4, 5, 6), null, inventory, "QuickSave_test");
        Assert.True(SaveManager.Save(saveData));
        Assert.StartsWith(TestEnvironment.ConfigHome, SaveManager.GetSaveDirectory());

        // Quick load takes the newest entry of the listing, as Game1 does.
        var saves = SaveManager.ListSaves();
        Assert.Equal("QuickSave_test", saves[0].name);
        var loaded = SaveManager.Load(saves[0].path);
        Assert.NotNull(loaded);

        var target = new Ship();
        target.SetBlockAt(new Point3(5, 5, 5), Block.Create(BlockDatabase.HULL_ID));
        var targetInventory = new Inventory();
        targetInventory.AddResource(ResourceType.Iron, 3);
        SaveManager.ApplyToShip(loaded!, target);
        SaveManager.ApplyToInventory(loaded!, targetInventory);

        AssertSameBlocks(ship, target);
        Assert.Equal(ship.Position, target.Position);
        Assert.Equal(ship.Rotation, target.Rotation);
        Assert.Equal(new Vector3(4, 5, 6), loaded!.GalaxyPosition.ToVector3());
        foreach (var type in Enum.GetValues<ResourceType>())
            Assert.Equal(inventory.GetAmount(type), targetInventory.GetAmount(type));

        // The loaded chunks count their blocks, so tidying up keeps the whole ship.
        target.RemoveEmptyChunks();
        Assert.Equal(ship.GetTotalBlockCount(), target.GetTotalBlockCount());
    }

    /// <summary>
    /// What crosses a recentre: a ship saved after the floating origin has moved loads back at the
    /// same system position, once the load resets the origin as Game1 does after rebuilding the
    /// system, even when the ship was tied to a planet before the load.
    /// </summary>
    [Fact]
    public void ShipSavedAfterARecentreLoadsBackAtTheSameSystemPosition()
    {
        var systemPosition = new DVector3(5300.25, -12.5, 800.75);
        var ship = new Ship();
        try
        {
            WorldOrigin.Recenter(new DVector3(5300, 0, 800));
            ship.WorldPosition = WorldOrigin.WorldToLocal(systemPosition);
            var saveData = SaveManager.CreateSaveData(ship, Vector3.Zero, null, new Inventory(), "QuickSave_far");

            WorldOrigin.Reset();
            // Tied to a planet by earlier play, as after New Game; the next frame's controller
            // update must not carry it back beside that planet.
            var loaded = new Ship();
            loaded.SetReferenceBody(new CelestialBody { WorldPosition = new DVector3(100, 0, 0) });
            SaveManager.ApplyToShip(saveData, loaded);
            new ShipController(loaded).Update(1f / 60f);
            Assert.Equal(systemPosition.ToVector3(), loaded.Position);
        }
        finally
        {
            WorldOrigin.Reset();
        }
    }

    /// <summary>
    /// A turret's aim follows a target a few hundred metres away, sideways and up or down.
    /// </summary>
    [Fact]
    public void TurretAimFollowsATargetAFewHundredMetresAway()
    {
        var ship = new Ship();
        ship.SetBlockAt(new Point3(0, 0, 0), Block.Create(BlockDatabase.LASER_ID));
        ship.InitializeTurrets(new ProjectileManager());
        var turret = Assert.Single(ship.TurretController!.Turrets);
        var target = new Ship();
        ship.TurretController.PotentialTargets.Add(target);

        foreach (var (yaw, pitch) in new[] { (0.5f, 0.3f), (-1f, -0.1f) })
        {
            var direction = new Vector3(MathF.Cos(pitch) * MathF.Sin(yaw), MathF.Sin(pitch), MathF.Cos(pitch) * MathF.Cos(yaw));
            target.Position = direction * WorldConstants.MetersToWorld(300f);
            ship.TurretController.Update(0.016f);
            Assert.InRange(turret.TargetYaw, yaw - 0.01f, yaw + 0.01f);
            Assert.InRange(turret.TargetPitch, pitch - 0.01f, pitch + 0.01f);
        }
    }

    [Fact]
    public void BlueprintSaveThenLoadGivesBackTheBlocks()
    {
        var ship = BuildShip();
        Assert.True(ShipBlueprint.CreateFromShip(ship, "Test Cutter").Save());
        var path = ShipBlueprint.GetBlueprintPath("Test Cutter");
        Assert.StartsWith(TestEnvironment.ConfigHome, path);

        var blueprint = ShipBlueprint.Load(path);
        Assert.NotNull(blueprint);
        Assert.Equal(ship.GetTotalBlockCount(), blueprint!.Metadata.BlockCount);

        var target = new Ship();
        target.SetBlockAt(new Point3(5, 5, 5), Block.Create(BlockDatabase.HULL_ID));
        blueprint.ApplyToShip(target);
        AssertSameBlocks(ship, target);
    }

    [Fact]
    public void RaycastFindsHitCellAndTheEmptyCellInFront()
    {
        var ship = BuildShip();
        ship.WorldPosition = new DVector3(1234.5, -20.25, 700.125);
        float s = ShipRenderer.RenderScale;

        // From five blocks in front of (1, 0, 0), looking along +Z.
        var eye = ship.WorldPosition + new DVector3(new Vector3(1.5f, 0.5f, -4.5f) * s);
        var hit = VoxelRaycaster.Raycast(ship, eye, Vector3.UnitZ);
        Assert.True(hit.Hit);
        Assert.Equal(new Point3(1, 0, 0), hit.BlockCoord);
        Assert.Equal(new Point3(1, 0, -1), hit.AdjacentBlockCoord);
        Assert.Equal(new Vector3(0, 0, -1), hit.HitNormal);

        // Turned a quarter about Y (the ship's +X now points along world -Z), a ray along the
        // ship's +X from beyond its -X end meets the end block (-1, 0, 0) through its -X face.
        ship.Rotation = Quaternion.CreateFromAxisAngle(Vector3.Up, MathHelper.PiOver2);
        var local = new Vector3(-4.5f, 0.5f, 0.5f);
        eye = ship.WorldPosition + new DVector3(Vector3.Transform(local, ship.Rotation) * s);
        hit = VoxelRaycaster.Raycast(ship, eye, Vector3.Transform(Vector3.UnitX, ship.Rotation));
        Assert.True(hit.Hit);
        Assert.Equal(new Point3(-1, 0, 0), hit.BlockCoord);
        Assert.Equal(new Point3(-2, 0, 0), hit.AdjacentBlockCoord);

        // Pointing away from the ship finds nothing.
        Assert.False(VoxelRaycaster.Raycast(ship, eye, -Vector3.Transform(Vector3.UnitX, ship.Rotation)).Hit);

        // A small sphere resting on the far end of a ship that runs one way from its origin
        // touches that end block.
        var line = new Ship();
        for (int z = 0; z < 20; z++)
            line.SetBlockAt(new Point3(0, 0, z), Block.Create(BlockDatabase.HULL_ID));
        var touch = line.CheckSphereCollision(line.WorldPosition + new DVector3(new Vector3(0.5f, 1.1f, 19.5f) * s), 0.25f * s);
        Assert.Equal(new Point3(0, 0, 19), touch?.HitBlockCoord);
    }
}
