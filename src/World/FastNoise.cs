/*
 * Generates 3D Perlin gradient noise from a seeded permutation table. The constructor shuffles
 * 0..255 into a doubled table, and SetFrequency scales the input coordinates. GetNoise hashes the
 * eight corners of the unit cube around the point through that table, takes each corner gradient's
 * dot product with the offset to the point, and blends the eight results with faded trilinear
 * interpolation.
 */
using System;

namespace StarmadeRemake.World;

/// <summary>
/// Fast 3D Perlin gradient noise implementation.
/// </summary>
public class FastNoise
{
    private readonly int _seed;
    private readonly int[] _perm;
    /// <summary>
    /// Multiplies every coordinate in GetNoise; at the default 0.01, x = 250 becomes 2.5, which is
    /// cell 2 with fraction 0.5.
    /// </summary>
    private float _frequency = 0.01f;
    
    private static readonly float[][] Grad3 = new float[][]
    {
        new float[] { 1, 1, 0 }, new float[] { -1, 1, 0 }, new float[] { 1, -1, 0 }, new float[] { -1, -1, 0 },
        new float[] { 1, 0, 1 }, new float[] { -1, 0, 1 }, new float[] { 1, 0, -1 }, new float[] { -1, 0, -1 },
        new float[] { 0, 1, 1 }, new float[] { 0, -1, 1 }, new float[] { 0, 1, -1 }, new float[] { 0, -1, -1 }
    };
    
    public FastNoise(int seed = 1337)
    {
        _seed = seed;
        // The table holds 512 entries: the 256 shuffled values repeated. GetNoise's chained
        // lookups can reach index 511, so they never need to wrap.
        _perm = new int[512];
        
        var random = new Random(seed);
        var p = new int[256];
        for (int i = 0; i < 256; i++)
            p[i] = i;
            
        for (int i = 255; i >= 0; i--)
        {
            // j is drawn from the not-yet-taken prefix p[0..i], and p[i] then moves into the freed
            // slot, so each value 0..255 is placed exactly once.
            int j = random.Next(i + 1);
            _perm[i] = _perm[i + 256] = p[j];
            p[j] = p[i];
        }
    }
    
    public void SetFrequency(float freq) => _frequency = freq;
    
    public float GetNoise(float x, float y, float z)
    {
        x *= _frequency;
        y *= _frequency;
        z *= _frequency;
        
        int xi = FastFloor(x);
        int yi = FastFloor(y);
        int zi = FastFloor(z);
        
        x -= xi;
        y -= yi;
        z -= zi;
        
        // The fractional offsets are taken before this wrap, so wrapping changes only which table
        // entries are hashed.
        xi &= 255;
        yi &= 255;
        zi &= 255;
        
        float u = Fade(x);
        float v = Fade(y);
        float w = Fade(z);
        
        int a = _perm[xi] + yi;
        int aa = _perm[a] + zi;
        int ab = _perm[a + 1] + zi;
        int b = _perm[xi + 1] + yi;
        int ba = _perm[b] + zi;
        int bb = _perm[b + 1] + zi;
        
        return Lerp(w,
            Lerp(v,
                Lerp(u, Grad(_perm[aa], x, y, z),
                       Grad(_perm[ba], x - 1, y, z)),
                Lerp(u, Grad(_perm[ab], x, y - 1, z),
                       Grad(_perm[bb], x - 1, y - 1, z))),
            Lerp(v,
                Lerp(u, Grad(_perm[aa + 1], x, y, z - 1),
                       Grad(_perm[ba + 1], x - 1, y, z - 1)),
                Lerp(u, Grad(_perm[ab + 1], x, y - 1, z - 1),
                       Grad(_perm[bb + 1], x - 1, y - 1, z - 1))));
    }
    
    private static int FastFloor(float x) => x > 0 ? (int)x : (int)x - 1;
    
    /// <summary>
    /// The quintic 6t^5 - 15t^4 + 10t^3 has zero slope and zero curvature at 0 and 1, which keeps
    /// cell borders smooth; Fade(0.5) = 0.5.
    /// </summary>
    private static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
    
    private static float Lerp(float t, float a, float b) => a + t * (b - a);
    
    private static float Grad(int hash, float x, float y, float z)
    {
        // Hash values are table entries 0..255, so the remainder is never negative and always
        // selects one of the twelve cube-edge gradients.
        int h = hash % 12;
        float[] g = Grad3[h];
        return g[0] * x + g[1] * y + g[2] * z;
    }
}
