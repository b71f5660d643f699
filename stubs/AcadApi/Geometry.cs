// AutoCAD stand-in: the geometry types of the AutoCAD .NET API that the plug-in calls (points,
// vectors, 4x4 matrices), with their real maths.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// Coordinates here are public writable fields, unlike AutoCAD, where X and Y (and Z on the 3d
    /// types) are read-only properties, so a value can only be changed by building a new one.
    /// </summary>
    public struct Point2d
    {
        public double X, Y;
        public Point2d(double x, double y) { X = x; Y = y; }
        public static Point2d Origin { get { return new Point2d(0, 0); } }
        public double GetDistanceTo(Point2d p) { return Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y)); }
        public override string ToString() { return "(" + F(X) + "," + F(Y) + ")"; }
        internal static string F(double v) { return v.ToString("0.######", CultureInfo.InvariantCulture); }
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis { get { return new Vector3d(1, 0, 0); } }
        public static Vector3d YAxis { get { return new Vector3d(0, 1, 0); } }
        public static Vector3d ZAxis { get { return new Vector3d(0, 0, 1); } }
        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        public Vector3d TransformBy(Matrix3d m) { return m.Apply(X, Y, Z, 0).ToVector(); }
        public static Vector3d operator *(double s, Vector3d v) { return new Vector3d(v.X * s, v.Y * s, v.Z * s); }
        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    }

    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin { get { return new Point3d(0, 0, 0); } }
        public Point3d TransformBy(Matrix3d m) { return m.Apply(X, Y, Z, 1).ToPoint(); }
        public double DistanceTo(Point3d p) { return (p - this).Length; }
        public static Vector3d operator -(Point3d a, Point3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Point3d operator +(Point3d a, Vector3d v) { return new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z); }
        public static bool operator ==(Point3d a, Point3d b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
        public static bool operator !=(Point3d a, Point3d b) { return !(a == b); }
        public override bool Equals(object o) { return o is Point3d && (Point3d)o == this; }
        public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode(); }
        public override string ToString() { return "(" + Point2d.F(X) + "," + Point2d.F(Y) + "," + Point2d.F(Z) + ")"; }
    }

    public struct Scale3d
    {
        public double X, Y, Z;
        public Scale3d(double s) { X = Y = Z = s; }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public struct CoordinateSystem3d
    {
        public Point3d Origin;
        public Vector3d Xaxis, Yaxis;
    }

    /// <summary>Row-major 4x4 affine matrix; points are column vectors.</summary>
    public struct Matrix3d
    {
        readonly double[] m;
        Matrix3d(double[] v) { m = v; }
        /// <summary>
        /// A matrix whose array is null, such as Identity or a default-constructed value, reads as
        /// the identity, because every member goes through this property.
        /// </summary>
        double[] V { get { return m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }; } }

        public static Matrix3d Identity { get { return new Matrix3d(null); } }
        public static Matrix3d Displacement(Vector3d v)
        { return new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 }); }
        /// <summary>Rotation about an axis through a centre (the plug-in's drawings rotate about Z).</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            double l = axis.Length, x = axis.X / l, y = axis.Y / l, z = axis.Z / l, c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new Matrix3d(new double[] {
                t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
                0, 0, 0, 1 });
            Vector3d d = center - Point3d.Origin;
            return Displacement(d) * r * Displacement(-1 * d);
        }
        public static Matrix3d Scaling(Scale3d s)
        { return new Matrix3d(new double[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 }); }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.V, y = b.V, r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3d(r);
        }

        internal Quad Apply(double x, double y, double z, double w)
        {
            double[] v = V;
            return new Quad(v[0] * x + v[1] * y + v[2] * z + v[3] * w, v[4] * x + v[5] * y + v[6] * z + v[7] * w,
                            v[8] * x + v[9] * y + v[10] * z + v[11] * w);
        }

        public CoordinateSystem3d CoordinateSystem3d
        {
            get
            {
                double[] v = V;
                return new CoordinateSystem3d { Origin = new Point3d(v[3], v[7], v[11]),
                    Xaxis = new Vector3d(v[0], v[4], v[8]), Yaxis = new Vector3d(v[1], v[5], v[9]) };
            }
        }

        /// <summary>Inverse of the affine part by cofactors, then the translation.</summary>
        public Matrix3d Inverse()
        {
            double[] v = V;
            double a = v[0], b = v[1], c = v[2], d = v[4], e = v[5], f = v[6], g = v[8], h = v[9], i = v[10];
            double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            if (Math.Abs(det) < 1e-300) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            double[] r = {
                (e * i - f * h) / det, (c * h - b * i) / det, (b * f - c * e) / det, 0,
                (f * g - d * i) / det, (a * i - c * g) / det, (c * d - a * f) / det, 0,
                (d * h - e * g) / det, (b * g - a * h) / det, (a * e - b * d) / det, 0,
                0, 0, 0, 1 };
            for (int k = 0; k < 3; k++) r[k * 4 + 3] = -(r[k * 4] * v[3] + r[k * 4 + 1] * v[7] + r[k * 4 + 2] * v[11]);
            return new Matrix3d(r);
        }
    }

    internal struct Quad
    {
        public double X, Y, Z;
        public Quad(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d ToPoint() { return new Point3d(X, Y, Z); }
        public Vector3d ToVector() { return new Vector3d(X, Y, Z); }
    }
}
