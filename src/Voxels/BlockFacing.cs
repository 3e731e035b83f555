using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.Voxels;

/// <summary>
/// Block facing direction enum (6 cardinal directions).
/// </summary>
public enum BlockFacing : byte
{
    /// <summary>
    /// Stored as a byte. Forward is 0, so a default value faces +Z.
    /// </summary>
    Forward = 0,    // +Z (default)
    Back = 1,       // -Z
    Up = 2,         // +Y
    Down = 3,       // -Y
    Right = 4,      // +X
    Left = 5        // -X
}
