namespace StarmadeRemake.Rendering;

/// <summary>
/// Same axis order as BlockFacing; CubeFace orders its faces differently.
/// </summary>
public enum BlockFace
{
    Front,   // +Z (forward)
    Back,    // -Z (backward)
    Top,     // +Y (up)
    Bottom,  // -Y (down)
    Right,   // +X (right)
    Left     // -X (left)
}
