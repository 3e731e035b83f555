using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.Rendering;

/// <summary>
/// Procedural block textures: a 256×256 atlas of 16×16 tiles in a 16-column grid. Tiles 0-13 are,
/// in order, hull, glass, thruster, reactor, battery, laser, shield, cargo, cockpit, sensor, light,
/// heavy armor, light armor and mining laser (the order Game1.RegisterProceduralTextures cuts them
/// in). The block tints multiply these colours, so the tiles stay light and carry the pattern.
/// </summary>
public static class TextureGenerator
{
    private const int AtlasSize = 256;
    private const int TileSize = 16;
    private const int TilesPerRow = AtlasSize / TileSize;

    /// <summary>
    /// Returned texture is owned by the caller and must be disposed.
    /// </summary>
    public static Texture2D GenerateBlockAtlas(GraphicsDevice device)
    {
        Func<int, int, Color>[] tiles =
        {
            Hull, Glass, Thruster, Reactor, Battery, Laser, Shield,
            Cargo, Cockpit, Sensor, Light, HeavyArmor, LightArmor, MiningLaser
        };

        var data = new Color[AtlasSize * AtlasSize];
        // Magenta marks the unused tiles, as in BlockTextureAtlas.
        Array.Fill(data, Color.Magenta);

        for (int i = 0; i < tiles.Length; i++)
        {
            int originX = (i % TilesPerRow) * TileSize;
            int originY = (i / TilesPerRow) * TileSize;
            for (int y = 0; y < TileSize; y++)
            {
                for (int x = 0; x < TileSize; x++)
                {
                    data[(originY + y) * AtlasSize + originX + x] = tiles[i](x, y);
                }
            }
        }

        var texture = new Texture2D(device, AtlasSize, AtlasSize);
        texture.SetData(data);
        return texture;
    }

    // ------------------------------------------------------------------------
    // Tiles: each returns the colour of pixel (x, y), both 0..15
    // ------------------------------------------------------------------------

    /// <summary>
    /// Grey plate with a light top-left and dark bottom-right bevel and four corner rivets.
    /// </summary>
    private static Color Hull(int x, int y)
    {
        if (x == 0 || y == 0) return Shade(215, Noise(x, y, 1));
        if (x == 15 || y == 15) return Shade(120, Noise(x, y, 1));
        if ((x == 2 || x == 13) && (y == 2 || y == 13)) return Shade(105, 0.5f);
        return Shade(180, Noise(x, y, 1));
    }

    /// <summary>
    /// Bright frame around a half-transparent pane with a diagonal glint.
    /// </summary>
    private static Color Glass(int x, int y)
    {
        if (IsBorder(x, y, 1)) return new Color(225, 235, 245);
        if (x + y == 9 || x + y == 11) return new Color(255, 255, 255, 200);
        return new Color(150, 175, 200, 110);
    }

    /// <summary>
    /// Round nozzle: dark rim rings around a hot core.
    /// </summary>
    private static Color Thruster(int x, int y)
    {
        float d = DistanceFromCenter(x, y);
        if (d < 2.5f) return new Color(255, 245, 200);
        if (d < 4.5f) return new Color(255, 170, 70);
        if (d < 6.5f) return (int)d % 2 == 0 ? Shade(70, 0.5f) : Shade(110, 0.5f);
        return Shade(140, Noise(x, y, 3));
    }

    /// <summary>
    /// Glowing diamond core inside a dark casing crossed by a grid.
    /// </summary>
    private static Color Reactor(int x, int y)
    {
        int diamond = Math.Abs(x - 8) + Math.Abs(y - 8);
        if (diamond < 3) return Color.White;
        if (diamond < 6) return new Color(170, 255, 210);
        if (IsBorder(x, y, 1) || x % 5 == 0 || y % 5 == 0) return Shade(90, 0.5f);
        return Shade(150, Noise(x, y, 4));
    }

    /// <summary>
    /// Three horizontal cells with a terminal on top.
    /// </summary>
    private static Color Battery(int x, int y)
    {
        if (y <= 1) return x >= 6 && x <= 9 ? Shade(200, 0.5f) : Shade(80, 0.5f);
        if (x <= 1 || x >= 14 || y >= 14 || (y - 2) % 4 == 3) return Shade(80, 0.5f);
        return Shade(230, Noise(x, y, 5));
    }

    /// <summary>
    /// Lens with a cross-hair inside a dark housing.
    /// </summary>
    private static Color Laser(int x, int y)
    {
        float d = DistanceFromCenter(x, y);
        if (d < 5f && (x == 7 || x == 8 || y == 7 || y == 8)) return Color.White;
        if (d < 5f) return new Color(210, 170, 255);
        if (d < 6.5f) return Shade(60, 0.5f);
        return Shade(130, Noise(x, y, 6));
    }

    /// <summary>
    /// Light field of diagonal lattice lines.
    /// </summary>
    private static Color Shield(int x, int y)
    {
        if (IsBorder(x, y, 1)) return Shade(110, 0.5f);
        if ((x + y) % 5 == 0 || (x - y + 15) % 5 == 0) return new Color(245, 250, 255);
        return new Color(150, 185, 215);
    }

    /// <summary>
    /// Crate: horizontal planks with an X brace.
    /// </summary>
    private static Color Cargo(int x, int y)
    {
        if (IsBorder(x, y, 2)) return Shade(120, Noise(x, y, 8));
        if (x == y || x == 15 - y || x + 1 == y || x == 14 - y) return Shade(150, 0.5f);
        if (y % 4 == 1) return Shade(170, 0.5f);
        return Shade(225, Noise(x, y, 8));
    }

    /// <summary>
    /// Wide window in the upper part of a plate, with a reflection stripe.
    /// </summary>
    private static Color Cockpit(int x, int y)
    {
        bool window = x >= 2 && x <= 13 && y >= 2 && y <= 9;
        if (window) return x - y == 3 || x - y == 4 ? new Color(235, 250, 255) : new Color(70, 110, 120);
        if (y == 12 && x >= 3 && x <= 12 && x % 3 == 0) return new Color(255, 255, 255);
        return Shade(175, Noise(x, y, 9));
    }

    /// <summary>
    /// Radar face: concentric rings and a centre dot.
    /// </summary>
    private static Color Sensor(int x, int y)
    {
        float d = DistanceFromCenter(x, y);
        if (d < 1.5f) return Color.White;
        if (d < 7f && (int)MathF.Round(d) % 3 == 0) return new Color(220, 240, 255);
        if (d < 7f) return Shade(70, 0.5f);
        return Shade(160, Noise(x, y, 10));
    }

    /// <summary>
    /// Bright centre fading out towards a thin frame.
    /// </summary>
    private static Color Light(int x, int y)
    {
        if (IsBorder(x, y, 1)) return Shade(150, 0.5f);
        float t = MathHelper.Clamp(DistanceFromCenter(x, y) / 8f, 0f, 1f);
        return Color.Lerp(Color.White, new Color(200, 190, 160), t);
    }

    /// <summary>
    /// Four thick plates split by deep seams.
    /// </summary>
    private static Color HeavyArmor(int x, int y)
    {
        if (x == 7 || x == 8 || y == 7 || y == 8 || IsBorder(x, y, 1)) return Shade(55, 0.5f);
        int lx = x % 8, ly = y % 8;
        if (lx == 1 || ly == 1) return Shade(200, 0.5f);
        if (lx == 6 || ly == 6) return Shade(110, 0.5f);
        return Shade(160, Noise(x, y, 12));
    }

    /// <summary>
    /// Pale plate with a single horizontal seam and a thin frame.
    /// </summary>
    private static Color LightArmor(int x, int y)
    {
        if (IsBorder(x, y, 1) || y == 8) return Shade(175, 0.5f);
        return Shade(235, Noise(x, y, 13));
    }

    /// <summary>
    /// Orange lens above two chevrons pointing up.
    /// </summary>
    private static Color MiningLaser(int x, int y)
    {
        float d = DistanceFromCenter(x, y + 3);
        if (d < 2f) return Color.White;
        if (d < 3.5f) return new Color(255, 200, 120);
        if (y >= 9 && y <= 13 && (Math.Abs(x - 7.5f) == y - 8.5f || Math.Abs(x - 7.5f) == y - 10.5f)) return new Color(255, 230, 170);
        if (IsBorder(x, y, 1)) return Shade(80, 0.5f);
        return Shade(140, Noise(x, y, 14));
    }

    // ------------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------------

    /// <summary>
    /// Grey of the given level, varied by ±12 with the noise value so plates are not flat.
    /// </summary>
    private static Color Shade(int level, float noise)
    {
        int v = Math.Clamp(level + (int)((noise - 0.5f) * 24f), 0, 255);
        return new Color(v, v, v);
    }

    private static bool IsBorder(int x, int y, int width) =>
        x < width || y < width || x >= TileSize - width || y >= TileSize - width;

    /// <summary>
    /// Distance from the tile centre (7.5, 7.5), so the four middle pixels are equally near.
    /// </summary>
    private static float DistanceFromCenter(int x, int y)
    {
        float dx = x - 7.5f;
        float dy = y - 7.5f;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Deterministic per-pixel value in [0, 1): the same tile looks the same every run.
    /// </summary>
    private static float Noise(int x, int y, int seed)
    {
        uint h = (uint)(x * 374761393 + y * 668265263 + seed * 144665);
        h = (h ^ (h >> 13)) * 1274126177u;
        h ^= h >> 16;
        return (h & 0xFFFF) / 65536f;
    }
}
