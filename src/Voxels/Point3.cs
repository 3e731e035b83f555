using Microsoft.Xna.Framework;

namespace StarmadeRemake.Voxels
{
    /// <summary>
    /// Integer 3-D cell coordinate: a block inside a chunk, a chunk inside a ship or planet, or a
    /// cell of a spatial grid. Compared by value, so it serves as a dictionary key.
    /// </summary>
    public readonly struct Point3 : IEquatable<Point3>
    {
        public readonly int X;
        public readonly int Y;
        public readonly int Z;

        public static Point3 Zero => new Point3(0, 0, 0);

        public Point3(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vector3 ToVector3() => new Vector3(X, Y, Z);

        public static Point3 operator +(Point3 a, Point3 b) => new Point3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public bool Equals(Point3 other) => X == other.X && Y == other.Y && Z == other.Z;

        public override bool Equals(object? obj) => obj is Point3 other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(X, Y, Z);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
