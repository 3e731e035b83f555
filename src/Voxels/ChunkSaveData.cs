namespace StarmadeRemake.Voxels
{
    /// <summary>
    /// One ship chunk in a save file or blueprint. Blocks is jagged ([x][y][z]) because
    /// System.Text.Json cannot write a [,,] array.
    /// </summary>
    public class ChunkSaveData
    {
        public int ChunkX { get; set; }
        public int ChunkY { get; set; }
        public int ChunkZ { get; set; }
        public BlockSaveData[][][] Blocks { get; set; } = Array.Empty<BlockSaveData[][]>();
    }

    /// <summary>
    /// The four fields of a Block; TintPacked is null for a block in its own colour.
    /// </summary>
    public class BlockSaveData
    {
        public ushort TypeId { get; set; }
        public byte Health { get; set; }
        public byte Rotation { get; set; }
        public uint? TintPacked { get; set; }
    }
}
