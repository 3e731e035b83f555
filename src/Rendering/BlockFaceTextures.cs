/*
 * Holds one texture name per block face in a six-slot array indexed by the integer value of
 * BlockFace. The static factories fill every slot for common layouts, and WithFace overrides one
 * slot on the same instance so calls can be chained, e.g. Uniform("stone").WithFace(BlockFace.Top,
 * "grass").
 */
namespace StarmadeRemake.Rendering
{
    public class BlockFaceTextures
    {
        /// <summary>
        /// Slots that are never set stay null, and the atlas resolves a null name to its fallback
        /// tile.
        /// </summary>
        public string[] Faces { get; } = new string[6];

        public static BlockFaceTextures Uniform(string textureName)
        {
            var faces = new BlockFaceTextures();
            for (int i = 0; i < 6; i++)
                faces.Faces[i] = textureName;
            return faces;
        }

        public static BlockFaceTextures TopBottomSides(string top, string bottom, string sides)
        {
            var faces = new BlockFaceTextures();
            faces.Faces[(int)BlockFace.Top] = top;
            faces.Faces[(int)BlockFace.Bottom] = bottom;
            faces.Faces[(int)BlockFace.Right] = sides;
            faces.Faces[(int)BlockFace.Left] = sides;
            faces.Faces[(int)BlockFace.Front] = sides;
            faces.Faces[(int)BlockFace.Back] = sides;
            return faces;
        }

        public static BlockFaceTextures AllFaces(string front, string back, string top, string bottom, string right, string left)
        {
            var faces = new BlockFaceTextures();
            faces.Faces[(int)BlockFace.Front] = front;
            faces.Faces[(int)BlockFace.Back] = back;
            faces.Faces[(int)BlockFace.Top] = top;
            faces.Faces[(int)BlockFace.Bottom] = bottom;
            faces.Faces[(int)BlockFace.Right] = right;
            faces.Faces[(int)BlockFace.Left] = left;
            return faces;
        }

        /// <summary>
        /// Changes this instance rather than a copy, so every holder of the same object sees the
        /// new face texture.
        /// </summary>
        public BlockFaceTextures WithFace(BlockFace face, string textureName)
        {
            Faces[(int)face] = textureName;
            return this;
        }
    }
}
