using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Xna.Framework;
using StarmadeRemake.Core;

namespace StarmadeRemake.Voxels
{
    /// <summary>
    /// Represents a saved ship blueprint that can be loaded and spawned into a world.
    /// Contains all block data (including colors) and metadata for ship information.
    /// </summary>
    public class ShipBlueprint
    {
        /// <summary>
        /// Every blueprint name maps to a file under this folder; the static constructor creates it
        /// on first use of the type, so later reads and writes can assume it exists.
        /// </summary>
        private static readonly string BlueprintDirectory;
        private static readonly JsonSerializerOptions JsonOptions;

        static ShipBlueprint()
        {
            var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            BlueprintDirectory = Path.Combine(appDataFolder, "StarmadeRemake", "blueprints");
            // CreateDirectory does nothing if the folder is already there, so this is fine on
            // every launch.
            Directory.CreateDirectory(BlueprintDirectory);

                // Camel-case naming must stay the same for reading and writing, or saved property
                // names stop matching on load.
                JsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };
        }
        
        /// <summary>
        /// Reads JSON string from a file, automatically detecting and handling gzip compression.
        /// Gzip magic bytes 0x1F 0x8B are checked to determine if decompression is needed.
        /// </summary>
        private static string ReadJsonFromFile(string path)
        {
            using var fileStream = File.OpenRead(path);
            
            // Check first 2 bytes for gzip magic (0x1F 0x8B)
            Span<byte> header = stackalloc byte[2];
            int bytesRead = fileStream.Read(header);
            // Rewind so both branches read the file from its first byte; the two-byte peek must
            // not be consumed.
            fileStream.Position = 0;
            
            // A file shorter than two bytes, including an empty one, falls through to the
            // plain-text branch.
            if (bytesRead == 2 && header[0] == 0x1F && header[1] == 0x8B)
            {
                // Gzip compressed file (new format)
                using var gzipStream = new GZipStream(fileStream, CompressionMode.Decompress, leaveOpen: false);
                using var reader = new StreamReader(gzipStream);
                return reader.ReadToEnd();
            }
            else
            {
                // Plain text file (old format - will be converted on next save)
                using var reader = new StreamReader(fileStream);
                return reader.ReadToEnd();
            }
        }
        
        /// <summary>
        /// Writes JSON string to a file using gzip compression for smaller file size.
        /// </summary>
        private static void WriteJsonToFile(string path, string json)
        {
            // File.Create truncates any existing file, so saving under an existing name overwrites
            // it.
            using var fileStream = File.Create(path);
            using var gzipStream = new GZipStream(fileStream, CompressionLevel.SmallestSize);
            // Disposal runs in reverse order (writer, gzip, file), which flushes the gzip footer
            // before the file closes; a file closed earlier would be truncated and unreadable.
            using var writer = new StreamWriter(gzipStream);
            writer.Write(json);
        }

        /// <summary>
        /// Gets the directory where blueprints are stored.
        /// </summary>
        public static string GetBlueprintDirectory() => BlueprintDirectory;
        
        /// <summary>
        /// Gets the path for a specific blueprint by name.
        /// </summary>
        public static string GetBlueprintPath(string name)
        {
            // Each invalid filename character becomes an underscore, so different names can map to
            // one path, for example "a/b" and "a:b" both become "a_b" on a system where both
            // characters are invalid.
            var safeName = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(BlueprintDirectory, safeName + ".blueprint");
        }
        
        /// <summary>
        /// Lists all available blueprints with their metadata.
        /// </summary>
        public static List<(string Name, BlueprintMetadata Metadata, string Path)> ListBlueprints()
        {
            var result = new List<(string, BlueprintMetadata, string)>();
            // Only the top folder is searched; subfolders are not listed.
            foreach (var file in Directory.GetFiles(BlueprintDirectory, "*.blueprint"))
            {
                try
                {
                    // Each file is read and decompressed in full just for its metadata, so listing
                    // cost grows with the total blueprint size.
                    var json = ReadJsonFromFile(file);
                    var bp = JsonSerializer.Deserialize<ShipBlueprint>(json, JsonOptions);
                    // A file that deserializes to null is skipped, and the empty catch below also
                    // skips files that fail to read or parse, so one bad file never stops the
                    // listing.
                    if (bp != null)
                        result.Add((bp.Metadata.Name, bp.Metadata, file));
                }
                catch { }
            }
            // Sorted by the name stored in the metadata rather than the file name, ignoring case.
            result.Sort((a, b) => string.Compare(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase));
            return result;
        }

        // --- Instance Properties ---
        public int FileVersion { get; set; } = 2; // v2: Added color support
        public BlueprintMetadata Metadata { get; set; } = new();
        public List<ChunkSaveData> Chunks { get; set; } = new();

        // --- Save/Load Methods ---

        /// <summary>
        /// Creates a blueprint from an existing ship.
        /// </summary>
        public static ShipBlueprint CreateFromShip(Ship ship, string name, string author = "Player", string description = "")
        {
            var bp = new ShipBlueprint
            {
                Metadata = new BlueprintMetadata
                {
                    Name = name,
                    Author = author,
                    Description = description,
                    CreatedTime = DateTime.UtcNow,
                    ModifiedTime = DateTime.UtcNow
                }
            };
            
            // Compute stats and store in metadata
            var stats = ShipStats.ComputeFromShip(ship);
            // Stats are copied as they are when the blueprint is made; later changes to the ship
            // do not update them.
            bp.Metadata.BlockCount = stats.BlockCount;
            bp.Metadata.Mass = stats.Mass;
            bp.Metadata.ThrusterCount = stats.ThrusterCount;
            bp.Metadata.PowerGeneration = stats.PowerGeneration;
            bp.Metadata.ShieldStrength = stats.ShieldStrength;
            bp.Metadata.CargoCapacity = stats.CargoCapacity;
            
            // Copy ship chunks to blueprint
            foreach (var kvp in ship.Chunks)
            {
                var chunk = kvp.Value;
                var chunkData = new ChunkSaveData
                {
                    ChunkX = chunk.ChunkCoord.X,
                    ChunkY = chunk.ChunkCoord.Y,
                    ChunkZ = chunk.ChunkCoord.Z,
                    Blocks = new BlockSaveData[ShipChunk.Size][][]
                };
                
                // Copy blocks including color (using relative rotation for consistency)
                for (int x = 0; x < ShipChunk.Size; x++)
                {
                    // Jagged arrays are used instead of Block[,,] so System.Text.Json can
                    // serialize them; it does not handle multidimensional arrays.
                    chunkData.Blocks[x] = new BlockSaveData[ShipChunk.Size][];
                    for (int y = 0; y < ShipChunk.Size; y++)
                    {
                        chunkData.Blocks[x][y] = new BlockSaveData[ShipChunk.Size];
                        for (int z = 0; z < ShipChunk.Size; z++)
                        {
                            // Every cell is written, air included, so each chunk always stores
                            // Size³ = 4096 entries.
                            var block = chunk.Blocks[x, y, z];
                            chunkData.Blocks[x][y][z] = new BlockSaveData
                            {
                                TypeId = block.TypeId,
                                Health = block.Health,
                                Rotation = block.Rotation, // Block's relative rotation
                                TintPacked = block.HasCustomTint ? block.CustomTintPacked : null
                            };
                        }
                    }
                }
                
                bp.Chunks.Add(chunkData);
            }
            
            return bp;
        }
        
        /// <summary>
        /// Applies this blueprint to a ship, replacing all existing blocks.
        /// Blocks are restored to their saved state (including rotation and color).
        /// </summary>
        public void ApplyToShip(Ship ship)
        {
            // Existing chunks are dropped without calling DisposeMesh, so any GPU meshes they hold
            // are not released here.
            ship.Chunks.Clear();
            
            foreach (var chunkData in Chunks)
            {
                var coord = new Point3(chunkData.ChunkX, chunkData.ChunkY, chunkData.ChunkZ);
                // Blocks are set through SetBlock, so BlockCount and HasTransparentBlocks follow them.
                var chunk = new ShipChunk(coord);
                
                for (int x = 0; x < ShipChunk.Size; x++)
                {
                    for (int y = 0; y < ShipChunk.Size; y++)
                    {
                        for (int z = 0; z < ShipChunk.Size; z++)
                        {
                            // Expects a complete Size×Size×Size jagged array; a file with shorter
                            // rows throws an index error here.
                            var bd = chunkData.Blocks[x][y][z];
                            // Restore block with its exact rotation and color from blueprint
                            chunk.SetBlock(x, y, z, Block.Create(bd.TypeId, bd.Health, bd.Rotation, 
                                bd.TintPacked.HasValue ? new Color(bd.TintPacked.Value) : null));
                        }
                    }
                }
                
                // If the file holds two chunks with the same coordinate, the later one replaces
                // the earlier one.
                ship.Chunks[coord] = chunk;
            }
        }
        
        /// <summary>
        /// Saves this blueprint to a file using gzip compression.
        /// </summary>
        public bool Save(string? customPath = null)
        {
            try
            {
                // ModifiedTime is changed even when the write fails and false is returned.
                Metadata.ModifiedTime = DateTime.UtcNow;
                
                // With no custom path, the file name comes from the metadata name, so renaming the
                // blueprint and saving makes a new file and leaves the old one in place.
                var path = customPath ?? GetBlueprintPath(Metadata.Name);
                var json = JsonSerializer.Serialize(this, JsonOptions);
                WriteJsonToFile(path, json);
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads a blueprint from a file (detects gzip vs plain text).
        /// </summary>
        public static ShipBlueprint? Load(string path)
        {
            try
            {
                var json = ReadJsonFromFile(path);
                // A missing file, a corrupt gzip stream and invalid JSON all end up as null;
                // callers cannot tell these cases apart.
                return JsonSerializer.Deserialize<ShipBlueprint>(json, JsonOptions);
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Deletes a blueprint file.
        /// </summary>
        public static bool Delete(string path)
        {
            try
            {
                // Returns false when there is no file, so false covers both "not found" and
                // "delete failed".
                if (File.Exists(path))
                {
                    File.Delete(path);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Creates a copy of this blueprint with a new name.
        /// </summary>
        public ShipBlueprint Clone(string newName)
        {
            // The block stats are copied over without being recomputed; this is valid only because
            // the chunk data below is copied exactly.
            var clone = new ShipBlueprint
            {
                FileVersion = FileVersion,
                Metadata = new BlueprintMetadata
                {
                    Name = newName,
                    Author = Metadata.Author,
                    Description = "Copy of " + Metadata.Name,
                    CreatedTime = DateTime.UtcNow,
                    ModifiedTime = DateTime.UtcNow,
                    BlockCount = Metadata.BlockCount,
                    Mass = Metadata.Mass,
                    ThrusterCount = Metadata.ThrusterCount,
                    PowerGeneration = Metadata.PowerGeneration,
                    ShieldStrength = Metadata.ShieldStrength,
                    CargoCapacity = Metadata.CargoCapacity
                }
            };
            
            // Deep copy chunks
            foreach (var sourceChunk in Chunks)
            {
                var chunkData = new ChunkSaveData
                {
                    ChunkX = sourceChunk.ChunkX,
                    ChunkY = sourceChunk.ChunkY,
                    ChunkZ = sourceChunk.ChunkZ,
                    Blocks = new BlockSaveData[ShipChunk.Size][][]
                };
                
                for (int x = 0; x < ShipChunk.Size; x++)
                {
                    chunkData.Blocks[x] = new BlockSaveData[ShipChunk.Size][];
                    for (int y = 0; y < ShipChunk.Size; y++)
                    {
                        chunkData.Blocks[x][y] = new BlockSaveData[ShipChunk.Size];
                        for (int z = 0; z < ShipChunk.Size; z++)
                        {
                            var bd = sourceChunk.Blocks[x][y][z];
                            // New BlockSaveData objects are made so that editing the clone never
                            // changes the source blueprint's blocks.
                            chunkData.Blocks[x][y][z] = new BlockSaveData
                            {
                                TypeId = bd.TypeId,
                                Health = bd.Health,
                                Rotation = bd.Rotation,
                                TintPacked = bd.TintPacked
                            };
                        }
                    }
                }
                
                clone.Chunks.Add(chunkData);
            }
            
            return clone;
        }
    }
}
