using Microsoft.Xna.Framework;
using StarmadeRemake.GameStates;
using StarmadeRemake.Voxels;
using Xunit;

namespace Game.Tests;

public class BuildModeTests
{
    private static (Ship ship, ShipEditor editor) NewShip()
    {
        BlockDatabase.Initialize();
        var ship = new Ship();
        ship.SetBlockAt(new Point3(0, 0, 0), Block.Create(BlockDatabase.HULL_ID));
        return (ship, new ShipEditor(ship));
    }

    [Fact]
    public void PlaceRemoveUndoRedo()
    {
        var (ship, editor) = NewShip();
        var cell = new Point3(1, 0, 0);

        Assert.True(editor.PlaceBlock(cell, BlockDatabase.GLASS_ID));
        Assert.Equal(BlockDatabase.GLASS_ID, ship.GetBlockAt(cell).TypeId);
        Assert.False(editor.PlaceBlock(cell, BlockDatabase.HULL_ID)); // only empty cells are filled

        Assert.True(editor.RemoveBlock(cell));
        Assert.True(ship.GetBlockAt(cell).IsAir);

        Assert.True(editor.Undo());
        Assert.Equal(BlockDatabase.GLASS_ID, ship.GetBlockAt(cell).TypeId);
        Assert.True(editor.Redo());
        Assert.True(ship.GetBlockAt(cell).IsAir);
        Assert.Equal(BlockDatabase.HULL_ID, ship.GetBlockAt(new Point3(0, 0, 0)).TypeId);
    }

    [Fact]
    public void MultiCellBlocksMirrorPlanesAndPalette()
    {
        // A reactor fills 27 cells; a hit on any extension cell removes the whole block.
        var (ship, editor) = NewShip();
        var master = new Point3(0, 1, 0);
        Assert.True(editor.PlaceBlock(master, BlockDatabase.REACTOR_ID));
        Assert.Equal(28, ship.GetTotalBlockCount());
        var top = ship.GetBlockAt(new Point3(1, 3, 1));
        Assert.Equal(BlockDatabase.EXTENSION_ID, top.TypeId);
        Assert.Equal(new Point3(-1, -2, -1), top.GetMasterOffset());
        // An extension cell would land on the hull at (0,0,0): nothing is placed.
        Assert.False(editor.PlaceBlock(new Point3(0, -2, 0), BlockDatabase.REACTOR_ID));
        Assert.Equal(28, ship.GetTotalBlockCount());
        Assert.True(editor.RemoveBlock(new Point3(1, 3, 1)));
        Assert.Equal(1, ship.GetTotalBlockCount());

        // With the X plane on, one edit changes both sides, facing mirrored, and one undo restores both.
        editor.MirrorEnabled[0] = true;
        Assert.True(editor.PlaceBlock(new Point3(3, 0, 0), BlockDatabase.HULL_ID, BlockFacing.Right));
        Assert.Equal(BlockFacing.Right, ship.GetBlockAt(new Point3(3, 0, 0)).Facing);
        Assert.Equal(BlockFacing.Left, ship.GetBlockAt(new Point3(-3, 0, 0)).Facing);
        // The block's model is turned so its forward (+Z) points where it faces, at every roll.
        foreach (var facing in Enum.GetValues<BlockFacing>())
            for (int roll = 0; roll < 4; roll++)
            {
                var block = Block.Create(BlockDatabase.HULL_ID, facing, roll);
                Assert.True(Vector3.Distance(block.GetFacingDirection(), Vector3.Transform(Vector3.UnitZ, block.GetRotationMatrix())) < 1e-4f, $"{facing} roll {roll}");
            }
        editor.MirrorPlane[0] = 1;
        Assert.True(editor.RemoveBlock(new Point3(3, 0, 0)));
        Assert.True(ship.GetBlockAt(new Point3(-1, 0, 0)).IsAir);
        Assert.False(ship.GetBlockAt(new Point3(-3, 0, 0)).IsAir);
        Assert.True(editor.Undo());
        Assert.True(editor.Undo());
        Assert.True(ship.GetBlockAt(new Point3(3, 0, 0)).IsAir);
        Assert.True(ship.GetBlockAt(new Point3(-3, 0, 0)).IsAir);

        // Each armor lists its own slope, corner and inner corner, with its own stats.
        foreach (var armor in new[] { BlockDatabase.HEAVY_ARMOR_ID, BlockDatabase.LIGHT_ARMOR_ID })
        {
            var variants = BlockDatabase.GetSlopeVariants(armor).Select(id => BlockDatabase.GetBlockType(id)!).ToList();
            Assert.Equal(new byte[] { 1, 2, 3 }, variants.Select(v => v.SlopeVariant));
            Assert.All(variants, v => Assert.Equal((armor, BlockDatabase.GetBlockType(armor)!.MaxHealth), (v.BaseBlockId, v.MaxHealth)));
        }

        // The palette comes back from its file without ids the block database doesn't know.
        string? oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // ApplicationData resolves only to a folder that exists.
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "buildmode-" + Guid.NewGuid())).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try
        {
            editor.LoadPalette(); // no file yet: the default palette
            Assert.Equal(10, editor.Palette.Count);
            editor.SetPaletteSlot(1, 9999);
            editor.SetPaletteSlot(2, BlockDatabase.DOOR_ID);
            editor.SavePalette();
            Assert.StartsWith(dir, ShipEditor.PalettePath);

            var other = new ShipEditor(ship);
            other.LoadPalette();
            Assert.Equal(9, other.Palette.Count);
            Assert.Equal(BlockDatabase.HULL_ID, other.Palette[0]);
            Assert.Equal(BlockDatabase.DOOR_ID, other.Palette[1]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            Directory.Delete(dir, true);
        }
    }
}
