// Stand-in for BricsCAD's .NET API (Teigha.Geometry): only the members the plug-in and its host call.
using System;

namespace Teigha.Geometry
{
    public struct Point2d
    {
        public readonly double X;
        public readonly double Y;

        public Point2d(double x, double y) { X = x; Y = y; }
    }

    public struct Point3d
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vector3d operator -(Point3d a, Point3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Point3d operator +(Point3d p, Vector3d v) { return new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z); }
    }

    public struct Vector3d
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

        public Vector3d GetNormal() { return MultiplyBy(1.0 / Length); }
        public Vector3d MultiplyBy(double factor) { return new Vector3d(X * factor, Y * factor, Z * factor); }
        public double DotProduct(Vector3d v) { return X * v.X + Y * v.Y + Z * v.Z; }
        public Vector3d CrossProduct(Vector3d v) { return new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X); }

        public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    }
}
