using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using StarmadeRemake.Networking;
using StarmadeRemake.Voxels;

namespace StarmadeRemake.GameStates;

/// <summary>
/// The editing rules of build mode: placing and removing blocks (with the extension cells of
/// multi-cell blocks), mirror planes, undo/redo, the block palette and blueprints. It works on the
/// ship alone, with no window or graphics device, and BuildModeState drives it from input.
/// </summary>
public class ShipEditor
{
    /// <summary>
    /// The palette used when no palette file exists or none of its ids is known: one block per
    /// hotbar slot, keys 1 to 0.
    /// </summary>
    private static readonly ushort[] DefaultPalette =
    {
        BlockDatabase.HULL_ID, BlockDatabase.GLASS_ID, BlockDatabase.THRUSTER_ID, BlockDatabase.REACTOR_ID,
        BlockDatabase.BATTERY_ID, BlockDatabase.LASER_ID, BlockDatabase.SHIELD_ID, BlockDatabase.CARGO_ID,
        BlockDatabase.COCKPIT_ID, BlockDatabase.LIGHT_ID
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly Ship _ship;
    private readonly NetworkManager? _network;
    private readonly Stack<BuildAction> _undoStack = new();
    private readonly Stack<BuildAction> _redoStack = new();

    /// <summary>
    /// Mirror planes on the ship's X, Y and Z axes (index 0, 1, 2). A plane runs through the
    /// centre of the cells at MirrorPlane[axis], so cell p maps to 2 * plane - p and the cells on
    /// the plane map onto themselves.
    /// </summary>
    public bool[] MirrorEnabled { get; } = new bool[3];
    public int[] MirrorPlane { get; } = new int[3];

    /// <summary>
    /// Block ids in hotbar order.
    /// </summary>
    public List<ushort> Palette { get; private set; } = new(DefaultPalette);

    public int UndoCount => _undoStack.Count;
    public int RedoCount => _redoStack.Count;

    /// <summary>
    /// With a network manager every changed cell is also sent to the other players (removal as
    /// id 0); the manager itself sends nothing while no session is running.
    /// </summary>
    public ShipEditor(Ship ship, NetworkManager? network = null)
    {
        _ship = ship;
        _network = network;
    }

    /// <summary>
    /// The palette file sits beside the game's saves and blueprints. The path is worked out on
    /// every use, so a changed ApplicationData folder is followed.
    /// </summary>
    public static string PalettePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StarmadeRemake",
        "palette.json");

    // ------------------------------------------------------------------------------------------
    // Placing and removing
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// Places a block with its master cell at pos, and again at every mirrored cell. A copy is
    /// placed only where all of its cells are empty; if the player's own copy can't be placed
    /// nothing changes. All changed cells become one undo entry. Returns false when nothing
    /// changed.
    /// </summary>
    public bool PlaceBlock(Point3 pos, ushort typeId, BlockFacing facing = BlockFacing.Forward, int roll = 0, Color? tint = null)
    {
        if (BlockDatabase.GetBlockType(typeId) == null)
            return false;

        var changes = new List<(Point3 pos, Block oldBlock, Block newBlock)>();
        foreach (var (cell, mirrorFacing) in GetMirroredCells(pos, facing))
        {
            var block = Block.Create(typeId, mirrorFacing, roll, tint);
            bool placed = TryPlace(changes, cell, block);
            // The first cell is the player's own; when it is taken the mirrored copies are skipped
            // too.
            if (!placed && changes.Count == 0)
                return false;
        }
        return Commit(changes);
    }

    /// <summary>
    /// Removes the block at pos, or the block it is an extension cell of, with all its extension
    /// cells, and the blocks at the mirrored cells. Returns false when the cell is empty.
    /// </summary>
    public bool RemoveBlock(Point3 pos)
    {
        var master = ResolveMaster(pos);
        if (master == null)
            return false;

        var changes = new List<(Point3 pos, Block oldBlock, Block newBlock)>();
        foreach (var (cell, _) in GetMirroredCells(master.Value, BlockFacing.Forward))
        {
            var target = ResolveMaster(cell);
            if (target != null)
                RemoveAt(changes, target.Value);
        }
        return Commit(changes);
    }

    /// <summary>
    /// The cell holding the master of the block at pos: pos itself for an ordinary block, the
    /// cell its offset points to for an extension cell. Null for air. An extension whose master
    /// is gone stands for itself, so it can still be removed.
    /// </summary>
    public Point3? ResolveMaster(Point3 pos)
    {
        var block = _ship.GetBlockAt(pos);
        if (block.IsAir)
            return null;
        if (!block.IsExtension)
            return pos;

        var master = pos + block.GetMasterOffset();
        return _ship.GetBlockAt(master).IsAir ? pos : master;
    }

    /// <summary>
    /// The cells a block occupies with its master at pos: the master first, then its type's
    /// OccupiedOffsets turned with the block's facing and roll.
    /// </summary>
    public static List<Point3> GetOccupiedCells(Point3 pos, Block block)
    {
        var cells = new List<Point3> { pos };
        var offsets = BlockDatabase.GetBlockType(block.TypeId)?.OccupiedOffsets;
        if (offsets == null || offsets.Length == 0)
            return cells;

        Matrix rotation = block.GetRotationMatrix();
        foreach (var offset in offsets)
        {
            // Quarter turns keep the offsets on the grid; rounding removes the float error.
            Vector3 turned = Vector3.Transform(offset.ToVector3(), rotation);
            cells.Add(pos + new Point3((int)MathF.Round(turned.X), (int)MathF.Round(turned.Y), (int)MathF.Round(turned.Z)));
        }
        return cells;
    }

    /// <summary>
    /// The cell itself first, then its images in every combination of the enabled planes, each
    /// with the facing mirrored on the axes it was reflected in. Cells that coincide appear once.
    /// </summary>
    private List<(Point3 cell, BlockFacing facing)> GetMirroredCells(Point3 pos, BlockFacing facing)
    {
        var result = new List<(Point3, BlockFacing)>();
        var seen = new HashSet<Point3>();
        // Each bit of the mask reflects in one plane: 1 = X, 2 = Y, 4 = Z.
        for (int mask = 0; mask < 8; mask++)
        {
            bool usable = true;
            for (int axis = 0; axis < 3; axis++)
            {
                if ((mask & (1 << axis)) != 0 && !MirrorEnabled[axis])
                    usable = false;
            }
            if (!usable)
                continue;

            int x = pos.X, y = pos.Y, z = pos.Z;
            var mirroredFacing = facing;
            if ((mask & 1) != 0) { x = 2 * MirrorPlane[0] - x; mirroredFacing = MirrorFacing(mirroredFacing, 0); }
            if ((mask & 2) != 0) { y = 2 * MirrorPlane[1] - y; mirroredFacing = MirrorFacing(mirroredFacing, 1); }
            if ((mask & 4) != 0) { z = 2 * MirrorPlane[2] - z; mirroredFacing = MirrorFacing(mirroredFacing, 2); }

            var cell = new Point3(x, y, z);
            if (seen.Add(cell))
                result.Add((cell, mirroredFacing));
        }
        return result;
    }

    private static BlockFacing MirrorFacing(BlockFacing facing, int axis) => (axis, facing) switch
    {
        (0, BlockFacing.Right) => BlockFacing.Left,
        (0, BlockFacing.Left) => BlockFacing.Right,
        (1, BlockFacing.Up) => BlockFacing.Down,
        (1, BlockFacing.Down) => BlockFacing.Up,
        (2, BlockFacing.Forward) => BlockFacing.Back,
        (2, BlockFacing.Back) => BlockFacing.Forward,
        _ => facing
    };

    private bool TryPlace(List<(Point3 pos, Block oldBlock, Block newBlock)> changes, Point3 pos, Block block)
    {
        var cells = GetOccupiedCells(pos, block);
        // Only empty cells are filled; cells written earlier in the same edit count as taken.
        if (cells.Any(c => !_ship.GetBlockAt(c).IsAir))
            return false;

        SetCell(changes, pos, block);
        for (int i = 1; i < cells.Count; i++)
        {
            var cell = cells[i];
            var extension = Block.Create(BlockDatabase.EXTENSION_ID);
            extension.MasterOffset = Block.PackMasterOffset(new Point3(pos.X - cell.X, pos.Y - cell.Y, pos.Z - cell.Z));
            SetCell(changes, cell, extension);
        }
        return true;
    }

    private void RemoveAt(List<(Point3 pos, Block oldBlock, Block newBlock)> changes, Point3 master)
    {
        var block = _ship.GetBlockAt(master);
        if (block.IsAir)
            return;

        var cells = GetOccupiedCells(master, block);
        SetCell(changes, master, Block.Air);
        _ship.BlockStates.Remove(master);
        for (int i = 1; i < cells.Count; i++)
        {
            // Only extension cells that point back at this master are cleared, so a block built
            // without its extensions never takes a neighbour with it.
            var cell = cells[i];
            var ext = _ship.GetBlockAt(cell);
            if (ext.IsExtension && (cell + ext.GetMasterOffset()).Equals(master))
                SetCell(changes, cell, Block.Air);
        }
    }

    private void SetCell(List<(Point3 pos, Block oldBlock, Block newBlock)> changes, Point3 pos, Block block)
    {
        changes.Add((pos, _ship.GetBlockAt(pos), block));
        WriteCell(pos, block);
    }

    private void WriteCell(Point3 pos, Block block)
    {
        _ship.SetBlockAt(pos, block);
        _network?.SendShipBlockChange(new Vector3(pos.X, pos.Y, pos.Z), block.TypeId);
    }

    /// <summary>
    /// The first changed cell becomes the entry's Position; every other cell of the edit
    /// (extension cells and mirrored copies) goes into SymmetryBlocks.
    /// </summary>
    private bool Commit(List<(Point3 pos, Block oldBlock, Block newBlock)> changes)
    {
        if (changes.Count == 0)
            return false;

        _undoStack.Push(new BuildAction
        {
            Position = changes[0].pos,
            OldBlock = changes[0].oldBlock,
            NewBlock = changes[0].newBlock,
            SymmetryBlocks = changes.Count > 1 ? changes.GetRange(1, changes.Count - 1) : null
        });
        // A new edit starts a new branch of history.
        _redoStack.Clear();
        return true;
    }

    // ------------------------------------------------------------------------------------------
    // Undo / redo
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// Puts back the cells of the last edit, in reverse order of writing.
    /// </summary>
    public bool Undo()
    {
        if (_undoStack.Count == 0)
            return false;

        var action = _undoStack.Pop();
        if (action.SymmetryBlocks != null)
        {
            for (int i = action.SymmetryBlocks.Count - 1; i >= 0; i--)
                WriteCell(action.SymmetryBlocks[i].pos, action.SymmetryBlocks[i].oldBlock);
        }
        WriteCell(action.Position, action.OldBlock);
        _redoStack.Push(action);
        return true;
    }

    public bool Redo()
    {
        if (_redoStack.Count == 0)
            return false;

        var action = _redoStack.Pop();
        WriteCell(action.Position, action.NewBlock);
        if (action.SymmetryBlocks != null)
        {
            foreach (var (pos, _, newBlock) in action.SymmetryBlocks)
                WriteCell(pos, newBlock);
        }
        _undoStack.Push(action);
        return true;
    }

    public void ClearHistory()
    {
        _undoStack.Clear();
        _redoStack.Clear();
    }

    // ------------------------------------------------------------------------------------------
    // Palette
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// Puts a block id into a palette slot; an index outside the palette is ignored.
    /// </summary>
    public void SetPaletteSlot(int index, ushort blockId)
    {
        if (index >= 0 && index < Palette.Count)
            Palette[index] = blockId;
    }

    /// <summary>
    /// Reads the palette file. Ids the block database doesn't know are dropped; a missing or
    /// unreadable file, or one with no known id left, gives the default palette.
    /// </summary>
    public void LoadPalette()
    {
        Palette = new List<ushort>(DefaultPalette);
        try
        {
            var path = PalettePath;
            if (!File.Exists(path))
                return;

            var data = JsonSerializer.Deserialize<PaletteSaveData>(File.ReadAllText(path), JsonOptions);
            var ids = data?.BlockIds.Where(BlockDatabase.IsValidBlockType).ToList();
            if (ids != null && ids.Count > 0)
                Palette = ids;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Could not read palette: {ex.Message}");
        }
    }

    public void SavePalette()
    {
        try
        {
            var path = PalettePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var data = new PaletteSaveData { BlockIds = new List<ushort>(Palette) };
            File.WriteAllText(path, JsonSerializer.Serialize(data, JsonOptions));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Could not save palette: {ex.Message}");
        }
    }

    // ------------------------------------------------------------------------------------------
    // Blueprints
    // ------------------------------------------------------------------------------------------

    public bool SaveBlueprint(string name) => ShipBlueprint.CreateFromShip(_ship, name).Save();

    /// <summary>
    /// Replaces the ship's blocks with a saved blueprint. The history is cleared, since its cells
    /// no longer match the ship, and the meshes, block states, stats and turrets are refreshed.
    /// </summary>
    public bool LoadBlueprint(string path)
    {
        var blueprint = ShipBlueprint.Load(path);
        if (blueprint == null)
            return false;

        // ApplyToShip drops the old chunks without releasing their meshes.
        _ship.DisposeMeshes();
        blueprint.ApplyToShip(_ship);
        _ship.BlockStates.Clear();
        _ship.MarkAllDirty();
        _ship.MarkStatsDirty();
        _ship.MarkTurretsDirty();
        ClearHistory();
        return true;
    }
}
