using Microsoft.Xna.Framework;

namespace StarmadeRemake.Core;

/// <summary>
/// Double-precision position for the floating-origin world. Positions far from the origin keep
/// their precision here; rendering converts them to float relative to the camera.
/// </summary>
public struct DVector3
{
    public double X;
    public double Y;
    public double Z;

    public static DVector3 Zero => new DVector3(0, 0, 0);

    public DVector3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public DVector3(Vector3 v) : this(v.X, v.Y, v.Z) { }

    public static explicit operator DVector3(Vector3 v) => new DVector3(v);

    public double LengthSquared() => X * X + Y * Y + Z * Z;

    public double Length() => Math.Sqrt(LengthSquared());

    public Vector3 ToVector3() => new Vector3((float)X, (float)Y, (float)Z);

    /// <summary>
    /// This position relative to the origin, as a float vector: the subtraction happens in double
    /// precision, so the result stays precise near the origin.
    /// </summary>
    public Vector3 ToRelativeVector3(DVector3 origin) => (this - origin).ToVector3();

    public static double Distance(DVector3 a, DVector3 b) => (a - b).Length();

    public static DVector3 Lerp(DVector3 a, DVector3 b, float t) => a + (b - a) * t;

    public static DVector3 operator +(DVector3 a, DVector3 b) => new DVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static DVector3 operator -(DVector3 a, DVector3 b) => new DVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static DVector3 operator *(DVector3 v, double s) => new DVector3(v.X * s, v.Y * s, v.Z * s);

    public static DVector3 operator /(DVector3 v, double s) => new DVector3(v.X / s, v.Y / s, v.Z / s);

    public override string ToString() => $"({X:F2}, {Y:F2}, {Z:F2})";
}
