using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;

namespace StarmadeRemake.Voxels
{
    /// <summary>
    /// Block structure with rotation support.
    /// 
    /// Rotation encoding (Rotation byte):
    ///   Bits 0-2: Orientation (0-5): Forward, Back, Up, Down, Right, Left
    ///   Bits 3-4: Roll (0-3): 0°, 90°, 180°, 270° rotation around facing axis
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Block
    {
        public ushort TypeId;
        public byte Health;
        public byte Rotation;
        public int MasterOffset;
        
        // Optional custom tint
        public bool HasCustomTint;
        public uint CustomTintPacked;

        public static Block Air => new Block { TypeId = 0, Health = 0, Rotation = 0, MasterOffset = 0, HasCustomTint = false, CustomTintPacked = 0 };
        public readonly bool IsAir => TypeId == 0;
        /// <summary>
        /// Any nonzero packed offset marks a cell that belongs to a multi-cell part whose master
        /// sits elsewhere.
        /// </summary>
        public readonly bool IsExtension => MasterOffset != 0;

        /// <summary>
        /// Unpacks the master offset from the MasterOffset field.
        /// Returns offset from this block to the master block.
        /// </summary>
        public readonly Point3 GetMasterOffset()
        {
            // A packed value of zero means this block is its own master. A real offset of (0,0,0)
            // therefore cannot be told apart from "not an extension".
            if (MasterOffset == 0)
                return Point3.Zero;

            // Each axis is one signed byte, so offsets range from -128 to 127. The sbyte cast
            // restores the sign, so 0xFF reads back as -1.
            sbyte dx = (sbyte)((MasterOffset >> 0) & 0xFF);
            sbyte dy = (sbyte)((MasterOffset >> 8) & 0xFF);
            sbyte dz = (sbyte)((MasterOffset >> 16) & 0xFF);
            return new Point3(dx, dy, dz);
        }

        /// <summary>
        /// Packs an offset into an int for MasterOffset field.
        /// </summary>
        public static int PackMasterOffset(Point3 offset)
        {
            // Each component is truncated to a signed byte before masking. For example (-1, 2, 0)
            // packs to 0x0002FF, and an offset outside -128..127 wraps silently.
            return ((sbyte)offset.X & 0xFF) |
                   (((sbyte)offset.Y & 0xFF) << 8) |
                   (((sbyte)offset.Z & 0xFF) << 16);
        }

        /// <summary>
        /// Gets the block's facing direction from the rotation byte (bits 0-2).
        /// </summary>
        public readonly BlockFacing Facing => (BlockFacing)(Rotation & 0x07);

        /// <summary>
        /// Gets the block's roll from the rotation byte (bits 3-4).
        /// Returns 0-3 representing 0°, 90°, 180°, 270° rotation around the facing axis.
        /// </summary>
        public readonly int Roll => (Rotation >> 3) & 0x03;

        /// <summary>
        /// Gets the rotation matrix for this block's orientation (facing + roll).
        /// </summary>
        public readonly Matrix GetRotationMatrix()
        {
            Matrix facingRotation = Facing switch
            {
                BlockFacing.Forward => Matrix.Identity,
                BlockFacing.Back => Matrix.CreateRotationY(MathHelper.Pi),
                BlockFacing.Up => Matrix.CreateRotationX(-MathHelper.PiOver2),
                BlockFacing.Down => Matrix.CreateRotationX(MathHelper.PiOver2),
                BlockFacing.Right => Matrix.CreateRotationY(MathHelper.PiOver2),
                BlockFacing.Left => Matrix.CreateRotationY(-MathHelper.PiOver2),
                _ => Matrix.Identity
            };

            // Apply roll rotation around the facing axis
            float rollAngle = Roll * MathHelper.PiOver2;
            Matrix rollRotation = Facing switch
            {
                BlockFacing.Forward => Matrix.CreateRotationZ(rollAngle),
                BlockFacing.Back => Matrix.CreateRotationZ(-rollAngle),
                BlockFacing.Up => Matrix.CreateRotationZ(rollAngle),
                BlockFacing.Down => Matrix.CreateRotationZ(-rollAngle),
                BlockFacing.Right => Matrix.CreateRotationZ(rollAngle),
                BlockFacing.Left => Matrix.CreateRotationZ(-rollAngle),
                _ => Matrix.Identity
            };

            // Roll is applied first, in the block's local frame, and the facing rotation is
            // applied after it. The two matrices do not commute, so swapping this product would
            // spin the block around a world axis instead of its own facing axis.
            return rollRotation * facingRotation;
        }

        /// <summary>
        /// Gets the direction vector this block is facing.
        /// </summary>
        public readonly Vector3 GetFacingDirection()
        {
            return Facing switch
            {
                BlockFacing.Forward => Vector3.UnitZ,
                BlockFacing.Back => -Vector3.UnitZ,
                BlockFacing.Up => Vector3.UnitY,
                BlockFacing.Down => -Vector3.UnitY,
                BlockFacing.Right => Vector3.UnitX,
                BlockFacing.Left => -Vector3.UnitX,
                _ => Vector3.UnitZ
            };
        }

        public static Block Create(ushort typeId)
        {
            var blockType = BlockDatabase.GetBlockType(typeId);
            return new Block
            {
                TypeId = typeId,
                Health = blockType?.MaxHealth ?? 0,
                Rotation = 0,
                MasterOffset = 0,
                HasCustomTint = false,
                CustomTintPacked = 0
            };
        }

        public static Block Create(ushort typeId, BlockFacing facing, int roll = 0)
        {
            var blockType = BlockDatabase.GetBlockType(typeId);
            return new Block
            {
                TypeId = typeId,
                Health = blockType?.MaxHealth ?? 0,
                Rotation = (byte)(((roll & 0x03) << 3) | ((byte)facing & 0x07)),
                MasterOffset = 0,
                HasCustomTint = false,
                CustomTintPacked = 0
            };
        }

        /// <summary>
        /// These overloads take health and rotation as given and skip the catalogue, so the caller
        /// is responsible for giving them meaningful values.
        /// </summary>
        public static Block Create(ushort typeId, byte health)
        {
            return new Block
            {
                TypeId = typeId,
                Health = health,
                Rotation = 0,
                MasterOffset = 0,
                HasCustomTint = false,
                CustomTintPacked = 0
            };
        }

        public static Block Create(ushort typeId, byte health, byte rotation)
        {
            return new Block
            {
                TypeId = typeId,
                Health = health,
                Rotation = rotation,
                MasterOffset = 0,
                HasCustomTint = false,
                CustomTintPacked = 0
            };
        }

        public static Block Create(ushort typeId, byte health, byte rotation, Color? customTint)
        {
            var block = Create(typeId, health, rotation);
            if (customTint.HasValue)
            {
                block = block.WithTint(customTint.Value);
            }
            return block;
        }

        public static Block Create(ushort typeId, BlockFacing facing, int roll, Color? customTint)
        {
            var block = Create(typeId, facing, roll);
            if (customTint.HasValue)
            {
                block = block.WithTint(customTint.Value);
            }
            return block;
        }

        /// <summary>
        /// Returns a new block with custom tint applied.
        /// </summary>
        public Block WithTint(Color tint)
        {
            // Block is a struct, so this edits a copy and leaves the receiver unchanged. Callers
            // must use the returned value.
            var copy = this;
            copy.HasCustomTint = true;
            copy.CustomTintPacked = tint.PackedValue;
            return copy;
        }

        /// <summary>
        /// Gets the effective tint color for this block.
        /// Returns custom tint if set, otherwise returns White to use texture colors.
        /// </summary>
        public readonly Color GetTint(Color blockTypeTint)
        {
            if (HasCustomTint)
            {
                // A custom tint always wins over the type tint, including a fully transparent one.
                return new Color(CustomTintPacked);
            }
            // If block type has transparent tint (untinted), use white (original texture colors)
            if (blockTypeTint == Color.Transparent)
                return Color.White;
            return blockTypeTint;
        }

        public override readonly string ToString() =>
            $"Block({TypeId}, HP:{Health}, Rot:{Rotation})";
    }
}
