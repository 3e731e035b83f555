// Stand-in for the outside noise library this class is named after, which no package registry
// serves. Written for this project from the way World/PlanetTerrainSampler.cs calls it; it holds only the
// members and enum values the sampler uses, with its own noise code (simplex-lattice gradient noise,
// cellular noise, FBm and ridged fractal sums). Output of the real library is not reproduced: the
// same seed and settings give the same field, different seeds give different fields, and every
// value lies in -1..1.
using System;

namespace StarmadeRemake.World;

/// <summary>
/// Seeded 3-D noise: two smooth gradient noises, cellular (Worley) noise and fractal sums of them.
/// Configure with the setters, then sample with <see cref="GetNoise"/>.
/// </summary>
public class FastNoiseLite
{
    /// <summary>Base noise sampled at every octave.</summary>
    public enum NoiseType
    {
        /// <summary>Gradient noise on the simplex lattice with a small kernel (4 nearest points).</summary>
        OpenSimplex2,
        /// <summary>Gradient noise on the simplex lattice with a wider, smoother kernel.</summary>
        OpenSimplex2S,
        /// <summary>Worley noise around one jittered feature point per cell.</summary>
        Cellular
    }

    /// <summary>How octaves are summed.</summary>
    public enum FractalType
    {
        /// <summary>Fractional Brownian motion: plain weighted sum of octaves.</summary>
        FBm,
        /// <summary>Sum of folded octaves (1 - |n|), giving sharp crests where the noise crosses zero.</summary>
        Ridged
    }

    /// <summary>Distance measure between a sample point and the cell feature points.</summary>
    public enum CellularDistanceFunction
    {
        Euclidean,
        EuclideanSq,
        Manhattan,
        /// <summary>Mean of the Euclidean and Manhattan distances.</summary>
        Hybrid
    }

    /// <summary>What the cellular noise returns.</summary>
    public enum CellularReturnType
    {
        /// <summary>A constant random value per cell of the nearest feature point.</summary>
        CellValue,
        /// <summary>Distance d to the nearest feature point, as 2d - 1 (so (n + 1) / 2 = d).</summary>
        Distance,
        /// <summary>Ratio of nearest to second-nearest distance, as 2 d1/d2 - 1.</summary>
        Distance2Div
    }

    // Squared kernel radii of the two gradient noises. Up to 0.5 every lattice point that reaches a
    // sample lies on a corner of its skewed unit cube; the wider kernel also needs the ring around it.
    private const float SmallKernelSq = 0.5f;
    private const float WideKernelSq = 0.75f;

    // Skew/unskew factors of the 3-D simplex lattice.
    private const float Skew = 1f / 3f;
    private const float Unskew = 1f / 6f;

    // Scale bringing each gradient noise to about -1..1 (measured peak of the raw kernel sum).
    private const float SmallKernelScale = 76f;
    private const float WideKernelScale = 9f;

    /// <summary>The 12 cube-edge directions used as lattice gradients.</summary>
    private static readonly float[] Gradients =
    {
        1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1, 0,
        1, 0, 1, -1, 0, 1, 1, 0, -1, -1, 0, -1,
        0, 1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1
    };

    private readonly int _seed;
    private NoiseType _noiseType = NoiseType.OpenSimplex2;
    private float _frequency = 0.01f;

    // Without SetFractalType/SetFractalOctaves the sum is a single FBm octave, i.e. the plain noise.
    private FractalType _fractalType = FractalType.FBm;
    private int _octaves = 1;
    private float _lacunarity = 2f;
    private float _gain = 0.5f;

    private CellularDistanceFunction _distanceFunction = CellularDistanceFunction.Euclidean;
    private CellularReturnType _returnType = CellularReturnType.Distance;
    private float _jitter = 1f;

    public FastNoiseLite(int seed)
    {
        _seed = seed;
    }

    public void SetNoiseType(NoiseType noiseType) => _noiseType = noiseType;

    /// <summary>Scales the input coordinates; features are about 1/frequency units across.</summary>
    public void SetFrequency(float frequency) => _frequency = frequency;

    public void SetFractalType(FractalType fractalType) => _fractalType = fractalType;

    public void SetFractalOctaves(int octaves) => _octaves = Math.Max(1, octaves);

    /// <summary>Frequency multiplier from one octave to the next.</summary>
    public void SetFractalLacunarity(float lacunarity) => _lacunarity = lacunarity;

    /// <summary>Amplitude multiplier from one octave to the next.</summary>
    public void SetFractalGain(float gain) => _gain = gain;

    public void SetCellularDistanceFunction(CellularDistanceFunction function) => _distanceFunction = function;

    public void SetCellularReturnType(CellularReturnType returnType) => _returnType = returnType;

    /// <summary>How far feature points may stray from their cell centres: 0 = regular grid, 1 = anywhere in the cell.</summary>
    public void SetCellularJitter(float jitter) => _jitter = jitter;

    /// <summary>
    /// Samples the configured noise at a 3-D point. Octave k uses seed + k, frequency
    /// frequency * lacunarity^k and weight gain^k; the weighted sum is divided by the total weight,
    /// so the result stays in -1..1.
    /// </summary>
    public float GetNoise(float x, float y, float z)
    {
        x *= _frequency;
        y *= _frequency;
        z *= _frequency;

        float sum = 0f;
        float amplitude = 1f;
        float totalAmplitude = 0f;
        for (int octave = 0; octave < _octaves; octave++)
        {
            float n = Single(_seed + octave, x, y, z);
            if (_fractalType == FractalType.Ridged)
                n = 1f - MathF.Abs(n);
            sum += n * amplitude;
            totalAmplitude += amplitude;

            x *= _lacunarity;
            y *= _lacunarity;
            z *= _lacunarity;
            amplitude *= _gain;
        }

        sum /= totalAmplitude;
        // Ridged octaves lie in 0..1; stretch the sum back to -1..1.
        return _fractalType == FractalType.Ridged ? sum * 2f - 1f : sum;
    }

    /// <summary>One octave of the base noise at already scaled coordinates, in -1..1.</summary>
    private float Single(int seed, float x, float y, float z)
    {
        float n = _noiseType switch
        {
            NoiseType.OpenSimplex2 => SimplexGradient(seed, x, y, z, SmallKernelSq) * SmallKernelScale,
            NoiseType.OpenSimplex2S => SimplexGradient(seed, x, y, z, WideKernelSq) * WideKernelScale,
            _ => Cellular(seed, x, y, z)
        };
        return Math.Clamp(n, -1f, 1f);
    }

    /// <summary>
    /// Gradient noise on the 3-D simplex lattice: every lattice point within the kernel radius adds
    /// (r² - d²)^4 · (gradient · offset). The kernel falls to zero with a smooth slope at the radius,
    /// so the field is continuous with continuous derivatives.
    /// </summary>
    private static float SimplexGradient(int seed, float x, float y, float z, float radiusSq)
    {
        // Cell of the skewed lattice that holds the point.
        float s = (x + y + z) * Skew;
        int i = FastFloor(x + s);
        int j = FastFloor(y + s);
        int k = FastFloor(z + s);

        // Point relative to the cell's base corner, in real space.
        float t = (i + j + k) * Unskew;
        float x0 = x - (i - t);
        float y0 = y - (j - t);
        float z0 = z - (k - t);

        int lo = radiusSq <= SmallKernelSq ? 0 : -1;
        int hi = 1 - lo;
        float sum = 0f;
        for (int di = lo; di <= hi; di++)
        for (int dj = lo; dj <= hi; dj++)
        for (int dk = lo; dk <= hi; dk++)
        {
            // Offset from the lattice point (i+di, j+dj, k+dk) to the sample point.
            float u = (di + dj + dk) * Unskew;
            float dx = x0 - di + u;
            float dy = y0 - dj + u;
            float dz = z0 - dk + u;
            float falloff = radiusSq - (dx * dx + dy * dy + dz * dz);
            if (falloff <= 0f)
                continue;

            int g = (int)((uint)Hash(seed, i + di, j + dj, k + dk) % 12u) * 3;
            float dot = Gradients[g] * dx + Gradients[g + 1] * dy + Gradients[g + 2] * dz;
            falloff *= falloff;
            sum += falloff * falloff * dot;
        }
        return sum;
    }

    /// <summary>
    /// Worley noise on the unit cubic grid: each cell holds one feature point, shifted from the
    /// cell centre by up to ±jitter/2 on each axis. Searches the 3×3×3 cells around the point.
    /// </summary>
    private float Cellular(int seed, float x, float y, float z)
    {
        int cx = FastFloor(x);
        int cy = FastFloor(y);
        int cz = FastFloor(z);

        float nearest = float.MaxValue;
        float second = float.MaxValue;
        int nearestHash = 0;
        for (int i = cx - 1; i <= cx + 1; i++)
        for (int j = cy - 1; j <= cy + 1; j++)
        for (int k = cz - 1; k <= cz + 1; k++)
        {
            int h = Hash(seed, i, j, k);
            float dx = i + 0.5f + (UnitValue(h) - 0.5f) * _jitter - x;
            float dy = j + 0.5f + (UnitValue(h * 0x2C1B3C6D + 1) - 0.5f) * _jitter - y;
            float dz = k + 0.5f + (UnitValue(h * 0x297A2D39 + 2) - 0.5f) * _jitter - z;
            float d = Distance(dx, dy, dz);

            if (d < nearest)
            {
                second = nearest;
                nearest = d;
                nearestHash = h;
            }
            else if (d < second)
            {
                second = d;
            }
        }

        return _returnType switch
        {
            CellularReturnType.CellValue => UnitValue(nearestHash ^ 0x5BD1E995) * 2f - 1f,
            CellularReturnType.Distance => nearest * 2f - 1f,
            _ => (second > 0f ? nearest / second : 0f) * 2f - 1f
        };
    }

    private float Distance(float dx, float dy, float dz)
    {
        switch (_distanceFunction)
        {
            case CellularDistanceFunction.EuclideanSq:
                return dx * dx + dy * dy + dz * dz;
            case CellularDistanceFunction.Manhattan:
                return MathF.Abs(dx) + MathF.Abs(dy) + MathF.Abs(dz);
            case CellularDistanceFunction.Hybrid:
                return 0.5f * (MathF.Sqrt(dx * dx + dy * dy + dz * dz)
                    + MathF.Abs(dx) + MathF.Abs(dy) + MathF.Abs(dz));
            default:
                return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    /// <summary>Mixes a seed and an integer lattice position into a well-spread 32-bit hash.</summary>
    private static int Hash(int seed, int i, int j, int k)
    {
        unchecked
        {
            uint h = (uint)seed * 0x9E3779B1u;
            h ^= (uint)i * 73856093u;
            h = (h ^ (h >> 15)) * 0x85EBCA77u;
            h ^= (uint)j * 19349663u;
            h = (h ^ (h >> 13)) * 0xC2B2AE3Du;
            h ^= (uint)k * 83492791u;
            h = (h ^ (h >> 16)) * 0x85EBCA77u;
            return (int)(h ^ (h >> 13));
        }
    }

    /// <summary>Turns a hash into a value in 0..1, re-mixing it first so derived hashes stay independent.</summary>
    private static float UnitValue(int hash)
    {
        unchecked
        {
            uint h = (uint)hash;
            h = (h ^ (h >> 16)) * 0x7FEB352Du;
            h = (h ^ (h >> 15)) * 0x846CA68Bu;
            h ^= h >> 16;
            return (h >> 8) * (1f / 16777216f);
        }
    }

    private static int FastFloor(float v)
    {
        int i = (int)v;
        return v < i ? i - 1 : i;
    }
}
