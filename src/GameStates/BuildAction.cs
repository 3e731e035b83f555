/*
 * Holds one block edit as its position with the block before and after it, plus optional mirrored
 * edits made in the same step.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Voxels;
using System.Collections.Generic;

namespace StarmadeRemake.GameStates;

public struct BuildAction
{
    public Point3 Position;
    public Block OldBlock;
    public Block NewBlock;
    /// <summary>
    /// Additional mirrored positions for symmetry mode.
    /// </summary>
    public List<(Point3 pos, Block oldBlock, Block newBlock)>? SymmetryBlocks;
}
