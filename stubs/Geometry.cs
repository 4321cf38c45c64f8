// Stand-in for the AutoCAD .NET geometry API (Autodesk.AutoCAD.Geometry): only the members SmartLib calls.
// Written from SmartLib's calls; members that no job reaches throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public double X, Y;
        public Point2d(double x, double y) { X = x; Y = y; }
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public override string ToString() => $"({X},{Y})";
    }

    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Point3d operator -(Point3d a, Vector3d v) => new Point3d(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public static Vector3d operator *(Vector3d v, double f) => new Vector3d(v.X * f, v.Y * f, v.Z * f);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        /// <summary>
        /// Transforming, measuring angles and projecting each throw NotSupportedException in this
        /// stub, while AutoCAD's Vector3d computes a result for each.
        /// </summary>
        public Vector3d TransformBy(Matrix3d m) => throw new NotSupportedException();
        public double GetAngleTo(Vector3d v, Vector3d reference) => throw new NotSupportedException();
        public Vector3d ProjectTo(Vector3d normal, Vector3d direction) => throw new NotSupportedException();
    }

    public struct Matrix3d
    {
        /// <summary>
        /// Every Matrix3d member throws NotSupportedException here, whereas AutoCAD builds,
        /// multiplies and inverts real transformation matrices.
        /// </summary>
        public static Matrix3d PlaneToWorld(Plane plane) => throw new NotSupportedException();
        public static Matrix3d PlaneToWorld(Vector3d normal) => throw new NotSupportedException();
        public static Matrix3d Displacement(Vector3d v) => throw new NotSupportedException();
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center) => throw new NotSupportedException();
        public static Matrix3d operator *(Matrix3d a, Matrix3d b) => throw new NotSupportedException();
        public Matrix3d Inverse() => throw new NotSupportedException();
    }

    public class Plane
    {
        /// <summary>
        /// The stub drops the origin and normal, which AutoCAD's Plane keeps.
        /// </summary>
        public Plane(Point3d origin, Vector3d normal) { }
    }

    public class Point3dCollection : Collection<Point3d>
    {
    }

    public class Point2dCollection : Collection<Point2d>
    {
    }

    public struct Extents3d
    {
        public Point3d MinPoint, MaxPoint;
        /// <summary>
        /// Both calls throw NotSupportedException here, while AutoCAD transforms the box or grows
        /// it to cover another.
        /// </summary>
        public void TransformBy(Matrix3d m) => throw new NotSupportedException();
        public void AddExtents(Extents3d e) => throw new NotSupportedException();
    }

    public class PointOnCurve3d
    {
        public PointOnCurve3d(Point3d p) { Point = p; }
        public Point3d Point { get; }
    }

    public abstract class Curve3d
    {
        /// <summary>
        /// Distance and closest-point queries between curves throw here, unlike AutoCAD, which
        /// computes them.
        /// </summary>
        public double GetDistanceTo(Curve3d other) => throw new NotSupportedException();
        public PointOnCurve3d[] GetClosestPointTo(Curve3d other) => throw new NotSupportedException();
    }

    public abstract class LinearEntity3d : Curve3d
    {
        protected LinearEntity3d(Point3d a, Point3d b) { StartPoint = a; EndPoint = b; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        /// <summary>
        /// Intersection throws NotSupportedException in this stub, unlike AutoCAD, which returns
        /// the intersection points.
        /// </summary>
        public Point3d[] IntersectWith(LinearEntity3d other) => throw new NotSupportedException();
    }

    public class Line3d : LinearEntity3d
    {
        public Line3d(Point3d a, Point3d b) : base(a, b) { }
    }

    public class LineSegment3d : LinearEntity3d
    {
        public LineSegment3d(Point3d a, Point3d b) : base(a, b) { }

        // The point of the segment closest to p when both are seen along direction.
        public PointOnCurve3d GetProjectedClosestPointTo(Point3d p, Vector3d direction)
        {
            Vector3d n = direction * (1 / direction.Length);
            Vector3d d = EndPoint - StartPoint, q = p - StartPoint;
            d = d - n * d.DotProduct(n);
            q = q - n * q.DotProduct(n);
            double dd = d.DotProduct(d);
            double t = dd == 0 ? 0 : Math.Clamp(q.DotProduct(d) / dd, 0, 1);
            return new PointOnCurve3d(StartPoint + (EndPoint - StartPoint) * t);
        }
    }

    public class CircularArc3d : Curve3d
    {
        // The arc from start through mid to end.
        public CircularArc3d(Point3d start, Point3d mid, Point3d end)
        {
            StartPoint = start; EndPoint = end;
            Vector3d a = start - end, b = mid - end;
            Vector3d axb = Cross(a, b);
            double den = 2 * axb.DotProduct(axb);
            if (den == 0) throw new ArgumentException("The three points lie on a line.");
            Vector3d c = Cross(b * a.DotProduct(a) - a * b.DotProduct(b), axb) * (1 / den);
            Center = end + c;
            Radius = c.Length;
        }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public Point3d Center { get; }
        public double Radius { get; }
        static Vector3d Cross(Vector3d u, Vector3d v) => new Vector3d(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X);
    }
}
