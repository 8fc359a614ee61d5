using System;

namespace StraightSkeletonAutoCAD
{
    /// <summary>
    /// Immutable 2D vector in the boundary plane's local coordinates. Cross(a, b) is
    /// a.X*b.Y - a.Y*b.X, so a counterclockwise turn, with Y up, is positive.
    /// </summary>
    internal readonly struct Vec2
    {
        public readonly double X;
        public readonly double Y;

        public Vec2(double x, double y) { X = x; Y = y; }

        public double LengthSquared { get { return X * X + Y * Y; } }
        public double Length { get { return Math.Sqrt(X * X + Y * Y); } }

        public double DistanceTo(Vec2 other) { return (other - this).Length; }

        /// <summary>
        /// The zero vector stays zero, as the engine's own edge tangents do, instead of becoming NaN.
        /// </summary>
        public Vec2 Normalized()
        {
            double length = Length;
            return length > 0.0 ? this / length : new Vec2(0, 0);
        }

        public static double Dot(Vec2 a, Vec2 b) { return a.X * b.X + a.Y * b.Y; }
        public static double Cross(Vec2 a, Vec2 b) { return a.X * b.Y - a.Y * b.X; }

        public static Vec2 operator +(Vec2 a, Vec2 b) { return new Vec2(a.X + b.X, a.Y + b.Y); }
        public static Vec2 operator -(Vec2 a, Vec2 b) { return new Vec2(a.X - b.X, a.Y - b.Y); }
        public static Vec2 operator *(Vec2 a, double s) { return new Vec2(a.X * s, a.Y * s); }
        public static Vec2 operator /(Vec2 a, double s) { return new Vec2(a.X / s, a.Y / s); }
    }

    /// <summary>
    /// One skeleton segment from A to B.
    /// </summary>
    internal readonly struct Segment2
    {
        public readonly Vec2 A;
        public readonly Vec2 B;

        public Segment2(Vec2 a, Vec2 b) { A = a; B = b; }
    }
}
