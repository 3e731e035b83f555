/*
 * Builds five biome textures on the CPU: each pixel's noise is shaped into a biome-specific color,
 * multiplied by an optional tint, and the whole Color array is uploaded to a new Texture2D.
 * GenerateDefault calls each biome generator once with the same size and tint and bundles the five
 * results. All generators share the private noise chain: ValueNoise hashes integer lattice points,
 * SmoothValueNoise interpolates between them, and FractalNoise sums several scaled layers of that.
 * The seeds are constants, so a given size and tint always produce the same pixels.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.Rendering;

/// <summary>
/// Procedural planet biome textures (sand, grass, rock, water, snow).
/// These are simple multi-octave value noise images.
/// </summary>
public static class PlanetTextureGenerator
{
    /// <summary>
    /// Generate a stack of 5 biome textures at the target size. The default
    /// <paramref name="size"/> is 256.
    /// Returned textures are owned by the caller and must be disposed.
    /// </summary>
    public static PlanetTextures GenerateDefault(GraphicsDevice device, int size = 256, Color? tint = null)
    {
        // A null tint becomes white, which leaves each biome's own colors unchanged when
        // multiplied in.
        var t = tint ?? Color.White;
        return new PlanetTextures
        {
            Sand = GenerateSandTexture(device, size, t),
            Grass = GenerateGrassTexture(device, size, t),
            Rock = GenerateRockTexture(device, size, t),
            Water = GenerateWaterTexture(device, size, t),
            Snow = GenerateSnowTexture(device, size, t),
        };
    }

    /// <summary>
    /// Simple create-only container. Callers own the lifetime.
    /// </summary>
    public sealed class PlanetTextures
    {
        /// <summary>
        /// Each texture is a separate GPU resource and this container has no Dispose of its own, so
        /// the caller disposes all five.
        /// </summary>
        public required Texture2D Sand { get; init; }
        public required Texture2D Grass { get; init; }
        public required Texture2D Rock { get; init; }
        public required Texture2D Water { get; init; }
        public required Texture2D Snow { get; init; }
    }

    // ------------------------------------------------------------------------
    // Individual biome generators
    // ------------------------------------------------------------------------

    public static Texture2D GenerateSandTexture(GraphicsDevice device, int size = 256, Color tint = default)
    {
        // Color's default is transparent black, so an omitted tint, or an explicit
        // Color.Transparent, is replaced by white; every generator below does the same.
        if (tint == default) tint = Color.White;
        var tex = new Texture2D(device, size, size);
        // Row-major pixel array of size * size entries, indexed y * size + x, and handed to
        // SetData in one call.
        var data = new Color[size * size];

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel coordinates are normalized to [0, 1). The factor they are multiplied by
                // sets how many noise lattice cells span the texture: 32 gives fine grain and 4
                // gives broad patches.
                float nx = x / (float)size;
                float ny = y / (float)size;

                float fine = FractalNoise(nx * 32f, ny * 32f, 1234, octaves: 3, lacunarity: 2f, gain: 0.5f);
                float broad = FractalNoise(nx * 4f, ny * 4f, 1251, octaves: 2, lacunarity: 2f, gain: 0.5f);

                var baseTone = new Vector3(0.86f, 0.78f, 0.6f);
                float contrast = MathHelper.Lerp(0.85f, 1.15f, broad);
                float grain = MathHelper.Lerp(0.9f, 1.1f, fine);
                // contrast ranges from 0.85 to 1.15 and grain from 0.9 to 1.1, so their product
                // spans about 0.765 to 1.265. At the top, red is 0.86 * 1.265 ≈ 1.09, which the
                // clamp cuts to 1.
                float mulFactor = contrast * grain;

                var rgb = baseTone * mulFactor;
                rgb.X *= tint.R / 255f;
                rgb.Y *= tint.G / 255f;
                rgb.Z *= tint.B / 255f;
                rgb = Vector3.Clamp(rgb, Vector3.Zero, Vector3.One);

                int idx = y * size + x;
                // The Vector3 Color constructor maps 0..1 to 0..255 and sets alpha to 255, so
                // every texel in these textures is opaque.
                data[idx] = new Color(rgb);
            }
        }

        tex.SetData(data);
        return tex;
    }

    public static Texture2D GenerateGrassTexture(GraphicsDevice device, int size = 256, Color tint = default)
    {
        if (tint == default) tint = Color.White;
        var tex = new Texture2D(device, size, size);
        var data = new Color[size * size];

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float nx = x / (float)size;
                float ny = y / (float)size;

                float broad = FractalNoise(nx * 6f, ny * 6f, 2345, octaves: 3, lacunarity: 2f, gain: 0.5f);
                float fine = FractalNoise(nx * 32f, ny * 32f, 2353, octaves: 2, lacunarity: 2f, gain: 0.5f);

                var dark = new Vector3(0.12f, 0.38f, 0.15f);
                var bright = new Vector3(0.35f, 0.7f, 0.3f);
                // The broad noise picks a point between the dark and bright greens, giving patchy
                // light and shadow across the texture.
                var green = Vector3.Lerp(dark, bright, broad);

                float grain = MathHelper.Lerp(0.9f, 1.1f, fine);
                var rgb = green * grain;
                // Slight blue shift.
                rgb = Vector3.Lerp(rgb, new Vector3(rgb.X, rgb.Y, rgb.Z + 0.05f), 0.15f);
                rgb.X *= tint.R / 255f;
                rgb.Y *= tint.G / 255f;
                rgb.Z *= tint.B / 255f;
                rgb = Vector3.Clamp(rgb, Vector3.Zero, Vector3.One);

                int idx = y * size + x;
                data[idx] = new Color(rgb);
            }
        }

        tex.SetData(data);
        return tex;
    }

    public static Texture2D GenerateRockTexture(GraphicsDevice device, int size = 256, Color tint = default)
    {
        if (tint == default) tint = Color.White;
        var tex = new Texture2D(device, size, size);
        var data = new Color[size * size];

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float nx = x / (float)size;
                float ny = y / (float)size;

                // Four octaves give this base pattern more detail than the two- or three-octave
                // base layers of the other biomes.
                float pat = FractalNoise(nx * 4f, ny * 4f, 3456, octaves: 4, lacunarity: 2f, gain: 0.5f);
                float detail = FractalNoise(nx * 32f, ny * 32f, 3468, octaves: 3, lacunarity: 2f, gain: 0.5f);

                // stone-gray   0.45, 0.47, 0.5
                var baseRock = new Vector3(0.45f, 0.47f, 0.5f);
                var lo = baseRock * 0.7f;
                var hi = baseRock * 1.3f;
                // Stone brightness runs from 0.7 to 1.3 times the gray base as pat goes from 0 to
                // 1.
                var stone = Vector3.Lerp(lo, hi, pat);

                // crack is 0 where detail equals 0.5 and 1 where detail is 0 or 1, and squaring
                // narrows the dark band. The multiplier 0.5 + 0.5 * crack then darkens those
                // mid-value lines: detail 0.5 gives 0.5x, and detail 0.25 gives crack 0.25 and
                // 0.625x.
                float crack = MathF.Abs(detail - 0.5f) * 2f;
                crack = MathF.Pow(crack, 2f);
                var rockTone = stone * (0.5f + 0.5f * crack);

                rockTone.X *= tint.R / 255f;
                rockTone.Y *= tint.G / 255f;
                rockTone.Z *= tint.B / 255f;

                rockTone = Vector3.Clamp(rockTone, Vector3.Zero, Vector3.One);

                int idx = y * size + x;
                data[idx] = new Color(rockTone);
            }
        }

        tex.SetData(data);
        return tex;
    }

    public static Texture2D GenerateWaterTexture(GraphicsDevice device, int size = 256, Color tint = default)
    {
        if (tint == default) tint = Color.White;
        var tex = new Texture2D(device, size, size);
        var data = new Color[size * size];

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float nx = x / (float)size;
                float ny = y / (float)size;

                // Scaling x and y by different factors (4 and 8, then 8 and 4) stretches the two
                // layers in crossing directions. Averaging them keeps ripple within 0..1.
                float wave = FractalNoise(nx * 4f, ny * 8f, 4567, octaves: 3, lacunarity: 2f, gain: 0.5f);
                float swell = FractalNoise(nx * 8f, ny * 4f, 4582, octaves: 3, lacunarity: 2f, gain: 0.5f);
                float ripple = (wave + swell) * 0.5f;

                // deep navy   0.02, 0.1, 0.2
                // surface     0.06, 0.35, 0.5
                var rippleLo = new Vector3(0.02f, 0.1f, 0.2f);
                var rippleHi = new Vector3(0.06f, 0.35f, 0.5f);
                var deep = Vector3.Lerp(rippleLo, rippleHi, ripple);

                // A diagonal sine band over nx + ny. Since nx + ny runs from 0 to nearly 2, the
                // argument covers almost four full periods. After remapping to 0..1 and raising to
                // the fourth power, it stays near zero except close to each crest; for example,
                // 0.5 becomes 0.0625.
                float caustic = MathF.Sin((nx + ny) * MathF.PI * 4f);
                caustic = caustic * 0.5f + 0.5f;
                caustic = MathF.Pow(caustic, 4f);
                var highlight = new Vector3(0.8f, 0.9f, 1f);
                // At most 15% of the way toward the pale highlight, reached where caustic is 1.
                var waterTone = Vector3.Lerp(deep, highlight, caustic * 0.15f);

                waterTone.X *= tint.R / 255f;
                waterTone.Y *= tint.G / 255f;
                waterTone.Z *= tint.B / 255f;
                waterTone = Vector3.Clamp(waterTone, Vector3.Zero, Vector3.One);

                int idx = y * size + x;
                data[idx] = new Color(waterTone);
            }
        }

        tex.SetData(data);
        return tex;
    }

    public static Texture2D GenerateSnowTexture(GraphicsDevice device, int size = 256, Color tint = default)
    {
        if (tint == default) tint = Color.White;
        var tex = new Texture2D(device, size, size);
        var data = new Color[size * size];

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float nx = x / (float)size;
                float ny = y / (float)size;

                // Subtle slab/ripple noise for a crusted surface.
                float cells = FractalNoise(nx * 40f, ny * 40f, 5678, octaves: 3, lacunarity: 2f, gain: 0.5f);
                float undulation = FractalNoise(nx * 8f, ny * 8f, 5698, octaves: 2, lacunarity: 2f, gain: 0.5f);

                // bright snow-white   0.95, 0.96, 0.98
                var baseSnow = new Vector3(0.95f, 0.96f, 0.98f);
                // cell varies only from 0.92 to 1.0 and crust from 0.95 to 1.0, so snow never
                // drops below about 0.874 of its base color.
                float cell = MathHelper.Lerp(0.92f, 1.0f, cells);
                float crust = MathHelper.Lerp(0.95f, 1.0f, undulation);
                var snowTone = baseSnow * cell * crust;

                // The tint is applied at only 30% strength: a black tint leaves 0.7 of the tone
                // and white leaves it unchanged, so snow stays pale under any tint.
                snowTone.X = MathHelper.Lerp(snowTone.X, snowTone.X * (tint.R / 255f), 0.3f);
                snowTone.Y = MathHelper.Lerp(snowTone.Y, snowTone.Y * (tint.G / 255f), 0.3f);
                snowTone.Z = MathHelper.Lerp(snowTone.Z, snowTone.Z * (tint.B / 255f), 0.3f);
                snowTone = Vector3.Clamp(snowTone, Vector3.Zero, Vector3.One);

                int idx = y * size + x;
                data[idx] = new Color(snowTone);
            }
        }

        tex.SetData(data);
        return tex;
    }

    // ------------------------------------------------------------------------
    // Noise primitives (keep private, use the public generators above).
    // ------------------------------------------------------------------------

    private static float ValueNoise(int x, int y, int seed)
    {
        // Hashes a lattice point and seed to a repeatable value. The multiplications wrap on
        // overflow in C#'s default unchecked context, and the xor-shifts fold high bits into low
        // ones.
        int n = x * 374761393 + y * 668265263 + seed * 7000189;
        int h = (n ^ (n >> 13)) * 1274126177;
        int result = h ^ (h >> 16);
        // Masking off the sign bit makes result non-negative before dividing by int.MaxValue, so
        // the return value lies in [0, 1].
        return ((result & 0x7fffffff) / 2147483647f);
    }

    private static float SmoothValueNoise(float x, float y, int seed)
    {
        // Corners of the lattice cell containing (x, y). Floor rather than a plain cast keeps
        // negative coordinates in the correct cell.
        int x0 = (int)MathF.Floor(x);
        int y0 = (int)MathF.Floor(y);
        int x1 = x0 + 1;
        int y1 = y0 + 1;
        float tx = x - x0;
        float ty = y - y0;

        // Smoothstep 3t² − 2t³ gives the blend zero slope at cell edges, so neighbouring cells
        // join without creases; for example, t = 0.25 gives 0.15625.
        float ux = tx * tx * (3f - 2f * tx);
        float uy = ty * ty * (3f - 2f * ty);

        float v00 = ValueNoise(x0, y0, seed);
        float v10 = ValueNoise(x1, y0, seed);
        float v01 = ValueNoise(x0, y1, seed);
        float v11 = ValueNoise(x1, y1, seed);

        // Bilinear blend of the four corner hashes with the eased weights. The result stays within
        // the corner values' range, so within 0 to 1.
        float a = MathHelper.Lerp(v00, v10, ux);
        float b = MathHelper.Lerp(v01, v11, ux);
        return MathHelper.Lerp(a, b, uy);
    }

    /// <summary>
    /// Each octave uses lacunarity times the previous frequency and gain times the previous
    /// amplitude. Dividing by the summed amplitudes keeps the result in 0..1: with three octaves
    /// and gain 0.5, the weights are 1, 0.5 and 0.25, totalling 1.75.
    /// </summary>
    private static float FractalNoise(
        float x, float y, int seed,
        int octaves = 4, float lacunarity = 2f, float gain = 0.5f)
    {
        float freq = 1f;
        float amp = 1f;
        float sum = 0f;
        float total = 0f;

        for (int o = 0; o < octaves; o++)
        {
            // Shifting the seed by 17 per octave gives each layer its own hash pattern instead of
            // a scaled copy of the first.
            float value = SmoothValueNoise(x * freq, y * freq, seed + o * 17);
            sum += value * amp;
            total += amp;
            freq *= lacunarity;
            amp *= gain;
        }

        // With zero octaves, total stays 0, the division is skipped and the result is 0.
        if (total > 0f)
            sum /= total;
        return MathHelper.Clamp(sum, 0f, 1f);
    }
}
