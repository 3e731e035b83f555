/*
 * Converts game state to indented camelCase JSON files and back. CreateSaveData copies the ship's
 * chunks block by block, its origin-adjusted position, rotation, galaxy position, active star name
 * and seed, and inventory into a SaveData. Save writes that object under a sanitized name in a
 * per-user application data folder, and Load and ListSaves read files back. ApplyToShip and
 * ApplyToInventory then replace the live ship chunks and inventory contents with the loaded
 * values. The static constructor builds the folder and the shared serializer options before any
 * member runs, and Save, Load and DeleteSave report failures as false or null rather than
 * throwing.
 */
using System.Text.Json;
using Microsoft.Xna.Framework;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;

namespace StarmadeRemake.Core;

/// <summary>
/// Manages saving and loading game state (ship blocks, player position, inventory, and galaxy state).
/// </summary>
public static class SaveManager
{
    /// <summary>
    /// Set once in the static constructor; it is the default location for every listing and save.
    /// </summary>
    private static readonly string SaveDirectory;
    private static readonly JsonSerializerOptions JsonOptions;

    static SaveManager()
    {
        // Save directory: ApplicationData/StarmadeRemake/saves
        SaveDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "StarmadeRemake",
            "saves");

        // Ensure directory exists
        Directory.CreateDirectory(SaveDirectory);

        // Shared by every call here, so files written by Save parse with the same property names
        // in Load and ListSaves.
        JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    /// <summary>
    /// Gets the save directory path.
    /// </summary>
    public static string GetSaveDirectory() => SaveDirectory;

    /// <summary>
    /// Gets the full path for a save file.
    /// </summary>
    public static string GetSavePath(string saveName)
    {
        // Sanitize filename
        var safeName = string.Join("_", saveName.Split(Path.GetInvalidFileNameChars()));
        // Each invalid file-name character becomes an underscore-joined split point, so "a/b" and
        // "a_b" can map to the same file where '/' is invalid.
        return Path.Combine(SaveDirectory, safeName + ".json");
    }

    /// <summary>
    /// Lists all available save files.
    /// </summary>
    public static List<(string name, DateTime time, string path)> ListSaves()
    {
        var saves = new List<(string, DateTime, string)>();

        // Only top-level .json files are scanned, and the listed name comes from the file
        // contents, not the file name.
        foreach (var filePath in Directory.GetFiles(SaveDirectory, "*.json"))
        {
            // Each file is parsed in full just to read its name and time, so one broken file does
            // not abort the whole listing.
            try
            {
                var json = File.ReadAllText(filePath);
                var data = JsonSerializer.Deserialize<SaveData>(json, JsonOptions);
                // A file holding the JSON literal null deserializes to null and is left out as
                // well.
                if (data != null)
                {
                    saves.Add((data.SaveName, data.SaveTime, filePath));
                }
            }
            catch
            {
                // Skip invalid save files
            }
        }

        // Sort by save time, newest first
        saves.Sort((a, b) => b.Item2.CompareTo(a.Item2));

        return saves;
    }

    /// <summary>
    /// Creates a save data object from current game state.
    /// </summary>
    public static SaveData CreateSaveData(
        Ship ship,
        Vector3 galaxyPosition,
        StarData? activeStar,
        Inventory inventory,
        string saveName)
    {
        var saveData = new SaveData
        {
            SaveName = saveName,
            SaveTime = DateTime.UtcNow,
            ShipPosition = new Vector3SaveData(WorldOrigin.LocalToWorld(ship.WorldPosition).ToVector3()),
            ShipRotation = new QuaternionSaveData(ship.Rotation),
            GalaxyPosition = new Vector3SaveData(galaxyPosition)
        };

        // Save active star reference
        if (activeStar != null)
        {
            saveData.ActiveStarName = activeStar.Name;
            saveData.ActiveStarSeed = activeStar.Seed;
        }

        // Save ship chunks
        foreach (var kvp in ship.Chunks)
        {
            var chunk = kvp.Value;
            var chunkData = new ChunkSaveData
            {
                ChunkX = chunk.ChunkCoord.X,
                ChunkY = chunk.ChunkCoord.Y,
                ChunkZ = chunk.ChunkCoord.Z,
                Blocks = new BlockSaveData[16][][]
            };

            // Every chunk is written as a full 16x16x16 jagged array, air included, so each chunk
            // stores 4096 entries however few blocks are solid.
            for (int x = 0; x < 16; x++)
            {
                chunkData.Blocks[x] = new BlockSaveData[16][];
                for (int y = 0; y < 16; y++)
                {
                    chunkData.Blocks[x][y] = new BlockSaveData[16];
                    for (int z = 0; z < 16; z++)
                    {
                        var block = chunk.Blocks[x, y, z];
                        // A tint is stored only for custom-tinted blocks; null tells ApplyToShip
                        // to use the untinted Block.Create overload.
                        chunkData.Blocks[x][y][z] = new BlockSaveData
                        {
                            TypeId = block.TypeId,
                            Health = block.Health,
                            Rotation = block.Rotation,
                            TintPacked = block.HasCustomTint ? block.CustomTintPacked : null
                        };
                    }
                }
            }

            saveData.ShipChunks.Add(chunkData);
        }

        // Save inventory
        foreach (var (resourceType, amount) in inventory.GetAllResources())
        {
            // Resources are keyed by enum name so ApplyToInventory can turn them back with
            // Enum.TryParse.
            saveData.Inventory[resourceType.ToString()] = amount;
        }

        return saveData;
    }

    /// <summary>
    /// Saves game data to a file.
    /// </summary>
    public static bool Save(SaveData saveData, string? customPath = null)
    {
        try
        {
            // A custom path skips both name sanitizing and the save folder.
            var path = customPath ?? GetSavePath(saveData.SaveName);
            var json = JsonSerializer.Serialize(saveData, JsonOptions);
            // An existing file at the same path is overwritten.
            File.WriteAllText(path, json);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Loads game data from a file.
    /// </summary>
    public static SaveData? Load(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            var saveData = JsonSerializer.Deserialize<SaveData>(json, JsonOptions);
            return saveData;
        }
        catch (Exception)
        {
            // Missing, unreadable and malformed files all give null, the same result as a file
            // containing JSON null.
            return null;
        }
    }

    /// <summary>
    /// Applies loaded save data to a ship.
    /// </summary>
    public static void ApplyToShip(SaveData saveData, Ship ship)
    {
        // Clear existing chunks
        ship.Chunks.Clear();

        // Load chunks
        foreach (var chunkData in saveData.ShipChunks)
        {
            var chunkCoord = new Point3(chunkData.ChunkX, chunkData.ChunkY, chunkData.ChunkZ);
            var chunk = new ShipChunk(chunkCoord);

            for (int x = 0; x < 16; x++)
            {
                for (int y = 0; y < 16; y++)
                {
                    for (int z = 0; z < 16; z++)
                    {
                        // Expects the full 16x16x16 layout that CreateSaveData writes; a shorter
                        // or null array throws here, since this method catches nothing.
                        var blockData = chunkData.Blocks[x][y][z];
                        var typeId = blockData.TypeId;
                        var health = blockData.Health;
                        var rotation = blockData.Rotation;

                        Block block;
                        if (blockData.TintPacked != null)
                        {
                            var tint = new Color(blockData.TintPacked.Value);
                            block = Block.Create(typeId, health, rotation, tint);
                        }
                        else
                        {
                            block = Block.Create(typeId, health, rotation);
                        }
                        
                        chunk.SetBlock(x, y, z, block);
                    }
                }
            }

            // Indexer assignment means a later entry with the same chunk coordinates replaces an
            // earlier one.
            ship.Chunks[chunkCoord] = chunk;
        }

        // Load position and rotation
        ship.Position = saveData.ShipPosition.ToVector3();
        ship.Rotation = saveData.ShipRotation.ToQuaternion();
        // The saved position is not beside the body the ship was tied to before the load.
        ship.ClearReferenceBody();
    }

    /// <summary>
    /// Applies loaded save data to inventory.
    /// </summary>
    public static void ApplyToInventory(SaveData saveData, Inventory inventory)
    {
        // Cleared first so the inventory ends up holding only the saved resources.
        inventory.Clear();
        foreach (var (resourceTypeStr, amount) in saveData.Inventory)
        {
            // Names that do not parse as a ResourceType are skipped without error.
            if (Enum.TryParse<ResourceType>(resourceTypeStr, out var resourceType))
            {
                inventory.AddResource(resourceType, amount);
            }
        }
    }

    /// <summary>
    /// Deletes a save file.
    /// </summary>
    public static bool DeleteSave(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                return true;
            }
            // False covers both a missing file and, below, a deletion that threw.
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Quick save with auto-generated name based on time.
    /// </summary>
    public static bool QuickSave(Ship ship, Vector3 galaxyPosition, StarData? activeStar, Inventory inventory)
    {
        // The name uses local time to the second, so two quick saves in the same second share a
        // file and the second overwrites the first; SaveTime inside still records UTC.
        var saveName = $"QuickSave_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
        var saveData = CreateSaveData(ship, galaxyPosition, activeStar, inventory, saveName);
        return Save(saveData);
    }
}
