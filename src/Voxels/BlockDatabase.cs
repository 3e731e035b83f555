/*
 * Keeps a process-wide registry of block types keyed by ushort id, filled once by Initialize and
 * read by Block.Create and the other lookups. Register stores each type and, for types with
 * HasSlopes, adds three derived variant types at ids offset by multiples of 1000. GetBaseBlockId,
 * IsSlopeVariant and GetSlopeVariants map those ids back to their base. Most types carry texture
 * names rather than face rectangles, so UpdateTexturesFromAtlas has to run after registration to
 * fill FaceTextures; SetBlockModel likewise changes registered types in place. Air (id 0) is never
 * stored, yet the lookups treat it as a valid id that has no type.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using StarmadeRemake.World;

namespace StarmadeRemake.Voxels
{
    /// <summary>
    /// All state is static, so every caller shares one dictionary; Block.Create reads MaxHealth
    /// from it, and before Initialize runs every lookup returns null, which gives created blocks a
    /// Health of 0.
    /// </summary>
    public static class BlockDatabase
    {
        /// <summary>
        /// Initialize registers types with literal ids that match these constants. AIR_ID is never
        /// put in the dictionary; GetBlockType and IsValidBlockType special-case it.
        /// </summary>
        public const ushort AIR_ID = 0;
        public const ushort HULL_ID = 1;
        public const ushort GLASS_ID = 2;
        public const ushort THRUSTER_ID = 3;
        public const ushort REACTOR_ID = 4;
        public const ushort BATTERY_ID = 5;
        public const ushort LASER_ID = 6;
        public const ushort SHIELD_ID = 7;
        public const ushort CARGO_ID = 8;
        public const ushort COCKPIT_ID = 9;
        public const ushort SENSOR_ID = 10;
        public const ushort LIGHT_ID = 11;
        public const ushort HEAVY_ARMOR_ID = 12;
        public const ushort LIGHT_ARMOR_ID = 13;
        public const ushort MINING_LASER_ID = 14;
        /// <summary>
        /// Extension is registered after Door in Initialize; order does not matter because the
        /// dictionary is keyed by id.
        /// </summary>
        public const ushort EXTENSION_ID = 15;
        public const ushort DOOR_ID = 16;

        /// <summary>
        /// Size of one atlas tile, used to turn tile coordinates into rectangles; tile (2, 1)
        /// becomes Rectangle(32, 16, 16, 16).
        /// </summary>
        private const int TILE_SIZE = 16;

        // Slope variant ID offset - variants are stored as BASE_ID + 1000 * (variantIndex + 1)
        private const ushort SLOPE_VARIANT_OFFSET = 1000;
        /// <summary>
        /// Caps the variant loop in GenerateSlopeVariants and GetSlopeVariants, so a base gets at
        /// most ids base+1000, base+2000 and base+3000.
        /// </summary>
        private const ushort MAX_SLOPE_VARIANTS = 3; // Slope, Corner, InnerCorner

        /// <summary>
        /// Holds base types and generated variants side by side; a later Register with the same id
        /// replaces the earlier entry without any error.
        /// </summary>
        private static readonly Dictionary<ushort, BlockType> _blockTypes = new();
        /// <summary>
        /// Set before any registration, so a second call to Initialize returns at once even if the
        /// first one is still running.
        /// </summary>
        private static bool _initialized = false;

        public static void Initialize()
        {
            if (_initialized) return;
            // Hull, registered just below, is one of three slope-capable types (with Heavy and
            // Light Armor), so it also creates 1001, 2001 and 3001. It is the only type given both
            // tile-based FaceTextures and TextureNames, and the atlas update later replaces its
            // tile faces.
            _initialized = true;

            // Use programmatically generated textures with appropriate base colors
            Register(new BlockType
            {
                Id = 1, Name = "Hull", IsSolid = true, IsTransparent = false,
                MaxHealth = 100, Mass = 1.0f,
                Tint = new Color(190, 190, 200),
                FaceTextures = CreateUniformFaces(0, 0),
                TextureNames = Rendering.BlockFaceTextures.Uniform("Hull/hull_plate"),
                HasSlopes = true
            });

            // Types from here on get no FaceTextures, so their face array stays empty until
            // UpdateTexturesFromAtlas fills it from TextureNames.
            Register(new BlockType
            {
                Id = 2, Name = "Glass", IsSolid = true, IsTransparent = true,
                MaxHealth = 50, Mass = 0.5f,
                Tint = new Color(140, 185, 255),
                TextureNames = Rendering.BlockFaceTextures.Uniform("procedural/glass")
            });

            // The single occupied offset means a thruster also claims the cell directly behind its
            // own position at z - 1.
            Register(new BlockType
            {
                Id = 3, Name = "Thruster", IsSolid = true, IsTransparent = false,
                MaxHealth = 75, Mass = 2.0f,
                ThrustPower = 100.0f,
                ThrustDirection = new Vector3(0, 0, -1),
                Tint = new Color(255, 140, 80),
                TextureNames = Rendering.BlockFaceTextures.Uniform("procedural/thruster"),
                OccupiedOffsets = new[] {
                    new Point3(0, 0, -1),
                },
            });

            // The 26 offsets plus the master cell make a full 3x3x3 cube: x and z run from -1 to
            // 1, y from 0 to 2, with the master at the bottom centre.
            Register(new BlockType
            {
                Id = 4, Name = "Reactor", IsSolid = true, IsTransparent = true,
                MaxHealth = 150, Mass = 5.0f,
                PowerGeneration = 100.0f,
                Tint = new Color(80, 255, 180),
                TextureNames = Rendering.BlockFaceTextures.Uniform("procedural/reactor"),
                OccupiedOffsets = new[] {
                    new Point3(1, 0, 1),
                    new Point3(1, 0, 0),
                    new Point3(1, 0, -1),
                    new Point3(0, 0, 1),
                    new Point3(0, 0, -1),
                    new Point3(-1, 0, 1),
                    new Point3(-1, 0, 0),
                    new Point3(-1, 0, -1),
                    new Point3(1, 1, 1),
                    new Point3(1, 1, 0),
                    new Point3(1, 1, -1),
                    new Point3(0, 1, 1),
                    new Point3(0, 1, -1),
                    new Point3(-1, 1, 1),
                    new Point3(-1, 1, 0),
                    new Point3(-1, 1, -1),
                    new Point3(0, 1, 0),
                    new Point3(1, 2, 1),
                    new Point3(1, 2, 0),
                    new Point3(1, 2, -1),
                    new Point3(0, 2, 1),
                    new Point3(0, 2, 0),
                    new Point3(0, 2, -1),
                    new Point3(-1, 2, 1),
                    new Point3(-1, 2, 0),
                    new Point3(-1, 2, -1),
                },
            });

            Register(new BlockType
            {
                Id = 5, Name = "Battery", IsSolid = true, IsTransparent = false,
                MaxHealth = 80, Mass = 2.0f,
                PowerStorage = 1000.0f,
                Tint = new Color(250, 220, 90),
                TextureNames = Rendering.BlockFaceTextures.Uniform("procedural/battery")
            });

            // Only this range goes through WorldConstants.MetersToWorld; the sensor and mining
            // ranges below are stored as written.
            Register(new BlockType
            {
                Id = 6, Name = "Laser Turret", IsSolid = true, IsTransparent = false,
                MaxHealth = 60, Mass = 1.5f,
                WeaponDamage = 25.0f,
                WeaponRange = WorldConstants.MetersToWorld(10000f),
                PowerConsumption = 20.0f,
                Tint = new Color(190, 120, 255),
                TextureNames = Rendering.BlockFaceTextures.Uniform("procedural/laser")
            });

            // The seven offsets plus the master form a 2x2x2 cube, with x from -1 to 0, y from 0
            // to 1 and z from -1 to 0, so the master sits at a corner.
            Register(new BlockType
            {
                Id = 7, Name = "Shield Generator", IsSolid = true, IsTransparent = false,
                MaxHealth = 100, Mass = 3.0f,
                ShieldStrength = 100.0f,
                PowerConsumption = 10.0f,
                Tint = new Color(140, 215, 255),
                TextureNames = Rendering.BlockFaceTextures.Uniform("procedural/shield"),
                OccupiedOffsets = new[] {
                    new Point3(-1, 0, 0),
                    new Point3(-1, 0, -1),
                    new Point3(0, 0, -1),
                    new Point3(0, 1, 0),
                    new Point3(-1, 1, 0),
                    new Point3(-1, 1, -1),
                    new Point3(0, 1, -1),
                },
            });

            Register(new BlockType
            {
                Id = 8, Name = "Cargo Container", IsSolid = true, IsTransparent = false,
                MaxHealth = 80, Mass = 0.5f,
                CargoCapacity = 100,
                Tint = new Color(205, 170, 110),
                TextureNames = Rendering.BlockFaceTextures.Uniform("procedural/cargo")
            });

            // Cockpit is one of three transparent types, along with Glass and Reactor.
            Register(new BlockType
            {
                Id = 9, Name = "Cockpit", IsSolid = true, IsTransparent = true,
                MaxHealth = 75, Mass = 1.0f,
                IsCockpit = true,
                Tint = new Color(140, 235, 220),
                TextureNames = Rendering.BlockFaceTextures.Uniform("procedural/cockpit")
            });

            Register(new BlockType
            {
                Id = 10, Name = "Sensor", IsSolid = true, IsTransparent = false,
                MaxHealth = 50, Mass = 0.8f,
                SensorRange = 2000f,
                PowerConsumption = 5.0f,
                Tint = new Color(170, 210, 255),
                TextureNames = Rendering.BlockFaceTextures.Uniform("procedural/sensor")
            });

            // LightColor is set to White, which is already the BlockType default.
            Register(new BlockType
            {
                Id = 11, Name = "Light", IsSolid = true, IsTransparent = false,
                MaxHealth = 30, Mass = 0.3f,
                LightRadius = 50f,
                LightColor = Color.White,
                PowerConsumption = 1.0f,
                Tint = new Color(255, 240, 180),
                TextureNames = Rendering.BlockFaceTextures.Uniform("procedural/light")
            });
            
            Register(new BlockType
            {
                Id = 12, Name = "Heavy Armor", IsSolid = true, IsTransparent = false,
                MaxHealth = 200, Mass = 3.0f,
                Tint = new Color(110, 110, 120),
                TextureNames = Rendering.BlockFaceTextures.Uniform("procedural/heavy_armor"),
                HasSlopes = true
            });

            Register(new BlockType
            {
                Id = 13, Name = "Light Armor", IsSolid = true, IsTransparent = false,
                MaxHealth = 75, Mass = 0.5f,
                Tint = new Color(210, 210, 220),
                TextureNames = Rendering.BlockFaceTextures.Uniform("procedural/light_armor"),
                HasSlopes = true
            });

            Register(new BlockType
            {
                Id = 14, Name = "Mining Laser", IsSolid = true, IsTransparent = false,
                MaxHealth = 60, Mass = 1.2f,
                MiningPower = 10.0f,
                MiningRange = 100f,
                PowerConsumption = 15.0f,
                Tint = new Color(255, 180, 110),
                TextureNames = Rendering.BlockFaceTextures.Uniform("procedural/mining_laser")
            });

            // The three offsets plus the master give a 2-wide, 2-tall, 1-deep footprint spanning x
            // from -1 to 0 and y from 0 to 1.
            Register(new BlockType
            {
                Id = 16, Name = "Door", IsSolid = true, IsTransparent = false,
                MaxHealth = 100, Mass = 1.0f,
                TextureNames = Rendering.BlockFaceTextures.Uniform("procedural/door"),
                Tint = new Color(255, 180, 110),
                PowerConsumption = 10.0f,
                OccupiedOffsets = new[] { 
                    new Point3(-1, 0, 0),
                    new Point3(0, 1, 0),
                    new Point3(-1, 1, 0),
                },
            });

            // Transparent tint makes Block.GetTint return White for untinted extension cells. With
            // no TextureNames, its tile-(0,0) faces survive the atlas update, and a MaxHealth of 1
            // gives Block.Create a health of 1.
            Register(new BlockType
            {
                Id = 15, Name = "Extension", IsSolid = true, IsTransparent = false,
                MaxHealth = 1, Mass = 0.0f,
                Tint = Color.Transparent,
                FaceTextures = CreateUniformFaces(0, 0),
                IsExtensionBlock = true
            });
        }

        /// <summary>
        /// Registering a HasSlopes type also overwrites any entries already stored at its three
        /// variant ids.
        /// </summary>
        public static void Register(BlockType blockType)
        {
            _blockTypes[blockType.Id] = blockType;
            
            // Auto-generate slope variants if this block type has slopes
            if (blockType.HasSlopes)
            {
                // Variants copy the base's values at this moment, so changes made to the base
                // afterwards, such as a model set by SetBlockModel, do not reach them.
                GenerateSlopeVariants(blockType);
            }
        }

        /// <summary>
        /// Generates slope, corner, and inner corner variants for a block type.
        /// </summary>
        private static void GenerateSlopeVariants(BlockType baseBlock)
        {
            ushort baseId = baseBlock.Id;
            
            // Variant naming convention
            string[] variantSuffixes = { "Slope", "Corner", "Inner Corner" };
            
            // Both bounds are 3, so exactly three variants are made, with SlopeVariant values 1, 2
            // and 3.
            for (byte variant = 0; variant < variantSuffixes.Length && variant < MAX_SLOPE_VARIANTS; variant++)
            {
                // Variant ids are base id + 1000 * (index + 1), so neighbouring bases never share
                // one. For example Hull (1) uses 1001, 2001 and 3001, and Heavy Armor (12) 1012,
                // 2012 and 3012.
                ushort variantId = (ushort)(SLOPE_VARIANT_OFFSET * (variant + 1) + baseId);
                
                // The arrays and the TextureNames object are copied by reference, so a variant
                // shares them with its base until UpdateTexturesFromAtlas assigns new FaceTextures
                // to each type.
                var slopeBlock = new BlockType
                {
                    Id = variantId,
                    Name = $"{baseBlock.Name} - {variantSuffixes[variant]}",
                    IsSolid = baseBlock.IsSolid,
                    IsTransparent = baseBlock.IsTransparent,
                    MaxHealth = baseBlock.MaxHealth,
                    Mass = baseBlock.Mass,
                    ThrustPower = baseBlock.ThrustPower,
                    ThrustDirection = baseBlock.ThrustDirection,
                    PowerGeneration = baseBlock.PowerGeneration,
                    PowerStorage = baseBlock.PowerStorage,
                    PowerConsumption = baseBlock.PowerConsumption,
                    ShieldStrength = baseBlock.ShieldStrength,
                    CargoCapacity = baseBlock.CargoCapacity,
                    WeaponDamage = baseBlock.WeaponDamage,
                    WeaponRange = baseBlock.WeaponRange,
                    MiningPower = baseBlock.MiningPower,
                    MiningRange = baseBlock.MiningRange,
                    SensorRange = baseBlock.SensorRange,
                    LightRadius = baseBlock.LightRadius,
                    LightColor = baseBlock.LightColor,
                    IsCockpit = baseBlock.IsCockpit,
                    Tint = baseBlock.Tint,
                    TextureNames = baseBlock.TextureNames,
                    FaceTextures = baseBlock.FaceTextures,
                    OccupiedOffsets = baseBlock.OccupiedOffsets,
                    IsExtensionBlock = baseBlock.IsExtensionBlock,
                    HasSlopes = false, // Variants don't have slopes
                    BaseBlockId = baseId,
                    SlopeVariant = (byte)(variant + 1) // 1-3
                };
                
                _blockTypes[variantId] = slopeBlock;
            }
        }

        /// <summary>
        /// Gets the base block ID for a slope variant or returns the block ID itself if not a variant.
        /// </summary>
        public static ushort GetBaseBlockId(ushort blockId)
        {
            // Ids below 1000 are treated as base ids without any lookup, even when they are not
            // registered.
            if (blockId < SLOPE_VARIANT_OFFSET)
                return blockId;
            
            var blockType = GetBlockType(blockId);
            // When the type is null, the lifted comparison with a null BaseBlockId is false, so
            // unregistered ids fall through to the modulo below.
            if (blockType?.BaseBlockId > 0)
                return blockType.BaseBlockId;
            
            // Extract base from variant ID
            return (ushort)(blockId % SLOPE_VARIANT_OFFSET);
        }

        /// <summary>
        /// Checks if a block ID is a slope variant.
        /// </summary>
        public static bool IsSlopeVariant(ushort blockId)
        {
            // Unlike GetBaseBlockId, there is no modulo fallback: an unregistered id of 1000 or
            // more is not a variant.
            if (blockId < SLOPE_VARIANT_OFFSET)
                return false;
            
            var blockType = GetBlockType(blockId);
            return blockType?.BaseBlockId > 0;
        }

        /// <summary>
        /// Gets all slope variant IDs for a base block.
        /// </summary>
        public static IEnumerable<ushort> GetSlopeVariants(ushort baseBlockId)
        {
            // This assumes the same id layout as GenerateSlopeVariants.
            ushort variantStartId = (ushort)(baseBlockId + SLOPE_VARIANT_OFFSET);
            // The id pattern matches GenerateSlopeVariants. For base 12 it checks 1012, 2012 and
            // 3012. A base without slopes yields nothing, and because this is an iterator, the
            // check happens only when the result is enumerated.
            for (byte variant = 0; variant < MAX_SLOPE_VARIANTS; variant++)
            {
                ushort variantId = (ushort)(variantStartId + SLOPE_VARIANT_OFFSET * variant);
                if (_blockTypes.ContainsKey(variantId))
                    yield return variantId;
            }
        }

        public static BlockType? GetBlockType(ushort id)
        {
            // Air returns null even if something was registered at id 0, so Block.Create gives air
            // a Health of 0.
            if (id == AIR_ID) return null;
            return _blockTypes.TryGetValue(id, out var type) ? type : null;
        }

        /// <summary>
        /// Returns the live dictionary view, with variants included. Calling Register while this is
        /// being enumerated makes the enumeration throw.
        /// </summary>
        public static IEnumerable<BlockType> GetAllBlockTypes() => _blockTypes.Values;

        /// <summary>
        /// Air counts as valid even though it never has a BlockType.
        /// </summary>
        public static bool IsValidBlockType(ushort id) =>
            id == AIR_ID || _blockTypes.ContainsKey(id);

        /// <summary>
        /// Assigns a 3D model to a block type.
        /// </summary>
        /// <param name="blockId">Block type ID</param>
        /// <param name="model">The 3D model to assign</param>
        /// <param name="pivotOffset">Optional pivot offset to center the model</param>
        public static void SetBlockModel(ushort blockId, Microsoft.Xna.Framework.Graphics.Model model, Vector3? pivotOffset = null)
        {
            // An unknown id, including air, is ignored without any error.
            if (_blockTypes.TryGetValue(blockId, out var blockType))
            {
                blockType.Model = model;
                // A null pivot keeps the previous ModelPivotOffset instead of resetting it to
                // zero.
                if (pivotOffset.HasValue)
                {
                    blockType.ModelPivotOffset = pivotOffset.Value;
                }
            }
        }

        /// <summary>
        /// Gets the 3D model for a block type, or null if not assigned.
        /// </summary>
        public static Microsoft.Xna.Framework.Graphics.Model? GetBlockModel(ushort blockId)
        {
            // Air is not special-cased here, but because it is never stored, it returns null like
            // any other unknown id.
            if (_blockTypes.TryGetValue(blockId, out var blockType))
            {
                return blockType.Model;
            }
            return null;
        }

        /// <summary>
        /// Every face holds the same rectangle; Hull and Extension call this with tile (0, 0),
        /// which gives six copies of Rectangle(0, 0, 16, 16).
        /// </summary>
        private static Rectangle[] CreateUniformFaces(int tileX, int tileY)
        {
            var rect = new Rectangle(tileX * TILE_SIZE, tileY * TILE_SIZE, TILE_SIZE, TILE_SIZE);
            return new[] { rect, rect, rect, rect, rect, rect };
        }

        /// <summary>
        /// Creates face textures with different sides, top and bottom
        /// </summary>
        public static Rectangle[] CreateFaces(int sideX, int sideY,
                                               int topX, int topY,
                                               int bottomX, int bottomY)
        {
            // Each rectangle is one TILE_SIZE square at the given tile coordinates, so bottom tile
            // (3, 0) maps to Rectangle(48, 0, 16, 16).
            var sideRect = new Rectangle(sideX * TILE_SIZE, sideY * TILE_SIZE, TILE_SIZE, TILE_SIZE);
            var topRect = new Rectangle(topX * TILE_SIZE, topY * TILE_SIZE, TILE_SIZE, TILE_SIZE);
            var bottomRect = new Rectangle(bottomX * TILE_SIZE, bottomY * TILE_SIZE, TILE_SIZE, TILE_SIZE);

            // Order: Right, Left, Top, Bottom, Front, Back
            return new[] { sideRect, sideRect, topRect, bottomRect, sideRect, sideRect };
        }

        /// <summary>
        /// Updates all block textures from a generated texture atlas.
        /// </summary>
        public static void UpdateTexturesFromAtlas(Rendering.BlockTextureAtlas atlas)
        {
            // Covers variants as well; types registered after this call keep their old faces until
            // the atlas is applied again.
            foreach (var blockType in _blockTypes.Values)
            {
                // Types with no TextureNames, here only Extension, keep their existing
                // FaceTextures.
                if (blockType.TextureNames != null)
                {
                    blockType.FaceTextures = atlas.GetFaceRegions(blockType.TextureNames);
                }
            }
        }
    }

    /// <summary>
    /// Mostly init-only data set at registration; FaceTextures, Model and ModelPivotOffset stay
    /// settable because BlockDatabase fills them in after registration.
    /// </summary>
    public class BlockType
    {
        /// <summary>
        /// Used as the dictionary key by Register, so two types with the same Id cannot both be
        /// stored.
        /// </summary>
        public ushort Id { get; init; }
        public string Name { get; init; } = "Unknown";
        public bool IsSolid { get; init; } = true;
        public bool IsTransparent { get; init; }
        /// <summary>
        /// A byte, so health values are limited to 0 to 255; Block.Create copies this into
        /// Block.Health.
        /// </summary>
        public byte MaxHealth { get; init; } = 100;
        /// <summary>
        /// Starts empty, so a type without tile faces or an atlas update has no face rectangles.
        /// CreateFaces documents the six-face order as Right, Left, Top, Bottom, Front, Back.
        /// </summary>
        public Rectangle[] FaceTextures { get; set; } = Array.Empty<Rectangle>();
        /// <summary>
        /// Block.GetTint swaps a Transparent tint for White and uses any other tint as it is,
        /// unless the block has a custom tint.
        /// </summary>
        public Color Tint { get; init; } = Color.White;
        public float Mass { get; init; } = 1.0f;

        // Textured procedural descriptors for runtime atlas generation.
        public Rendering.BlockFaceTextures? TextureNames { get; init; }

        // Functional block properties
        
        public float ThrustPower { get; init; }
        /// <summary>
        /// Only Thruster sets a direction here, (0, 0, -1); slope variants copy it from their base.
        /// </summary>
        public Vector3 ThrustDirection { get; init; } = Vector3.Zero;
        
        public float PowerGeneration { get; init; }
        public float PowerStorage { get; init; }
        public float PowerConsumption { get; init; }
        
        public float ShieldStrength { get; init; }
        
        public int CargoCapacity { get; init; }
        
        public float WeaponDamage { get; init; }
        public float WeaponRange { get; init; }
        
        public float MiningPower { get; init; }
        public float MiningRange { get; init; }
        
        public float SensorRange { get; init; }
        
        public float LightRadius { get; init; }
        public Color LightColor { get; init; } = Color.White;
        
        public bool IsCockpit { get; init; }
        
        /// <summary>
        /// Optional 3D model for non-cube geometry.
        /// </summary>
        public Microsoft.Xna.Framework.Graphics.Model? Model { get; set; }
        
        /// <summary>
        /// Pivot point offset for the model to center it properly within the block.
        /// </summary>
        public Microsoft.Xna.Framework.Vector3 ModelPivotOffset { get; set; } = Microsoft.Xna.Framework.Vector3.Zero;
        
        /// <summary>
        /// Cells relative to the master position that a multi-cell type also fills; empty means a
        /// single cell.
        /// </summary>
        public Point3[] OccupiedOffsets { get; init; } = Array.Empty<Point3>();

        // Functional Blocks
        public bool IsExtensionBlock { get; init; } = false;
        
        /// <summary>
        /// Generates slope, corner, and inner corner variants for this block type.
        /// </summary>
        public bool HasSlopes { get; init; } = false;
        
        /// <summary>
        /// For slope variants, this is the original block type ID.
        /// </summary>
        public ushort BaseBlockId { get; init; } = 0;
        
        /// <summary>
        /// For slope variants:
        /// 0 = Base/Solid block
        /// 1 = Slope
        /// 2 = Corner
        /// 3 = Inner Corner
        /// </summary>
        public byte SlopeVariant { get; init; } = 0;
    }
}
