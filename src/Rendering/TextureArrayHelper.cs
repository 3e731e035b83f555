using System;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.Rendering;

/// <summary>
/// Helper methods for working with texture arrays (2D texture atlases/arrays).
/// </summary>
public static class TextureArrayHelper
{
    /// <summary>
    /// Creates a mipmapped Texture2D matching the dimensions and format of the given textures.
    /// All textures must have the same dimensions and format.
    /// </summary>
    public static Texture2D CreateTextureArray(GraphicsDevice device, Texture2D[] textures)
    {
        // A null or empty array is rejected before textures[0] is read.
        if (textures == null || textures.Length == 0)
            throw new ArgumentException("Must provide at least one texture");

        // The first texture sets the reference size and format that all the others must match.
        int width = textures[0].Width;
        int height = textures[0].Height;
        SurfaceFormat format = textures[0].Format;

        // Validate all textures have the same properties
        for (int i = 1; i < textures.Length; i++)
        {
            if (textures[i].Width != width || textures[i].Height != height)
                throw new ArgumentException($"All textures must have same dimensions. Texture 0: {width}x{height}, Texture {i}: {textures[i].Width}x{textures[i].Height}");
            if (textures[i].Format != format)
                throw new ArgumentException($"All textures must have same format. Texture 0: {format}, Texture {i}: {textures[i].Format}");
        }

        // The new texture is created with mipmaps enabled and has the shared size and format. No
        // pixel data from the inputs is copied into it.
        return new Texture2D(device, width, height, true, format);
    }
}
