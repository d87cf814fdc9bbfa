// Stand-in for Autodesk.AutoCAD.Geometry (AutoCAD .NET API): points, vectors, matrices, extents; real arithmetic.
using System.Globalization;
namespace Autodesk.AutoCAD.Geometry;

public struct Point2d : IEquatable<Point2d>
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public static Point2d Origin => new Point2d(0, 0);
    public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
    public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
    public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
    public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
    public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Point2d a, Point2d b) => !(a == b);
    public bool Equals(Point2d o) => this == o;
    public override bool Equals(object o) => o is Point2d p && this == p;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
}

public struct Vector2d : IEquatable<Vector2d>
{
    public Vector2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public static Vector2d XAxis => new Vector2d(1, 0);
    public double Length => Math.Sqrt(X * X + Y * Y);
    public double Angle => Math.Atan2(Y, X) is var a && a < 0 ? a + 2 * Math.PI : Math.Atan2(Y, X);
    public Vector2d GetNormal() { var l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
    public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
    public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
    public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
    public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
    public static Vector2d operator *(Vector2d a, double s) => new Vector2d(a.X * s, a.Y * s);
    public static Vector2d operator *(double s, Vector2d a) => new Vector2d(a.X * s, a.Y * s);
    public static Vector2d operator /(Vector2d a, double s) => new Vector2d(a.X / s, a.Y / s);
    public static bool operator ==(Vector2d a, Vector2d b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);
    public bool Equals(Vector2d o) => this == o;
    public override bool Equals(object o) => o is Vector2d p && this == p;
    public override int GetHashCode() => HashCode.Combine(X, Y);
}

public struct Point3d : IEquatable<Point3d>
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Point3d Origin => new Point3d(0, 0, 0);
    public double DistanceTo(Point3d p) => (p - this).Length;
    public Point3d TransformBy(Matrix3d m) => m.Apply(this);
    public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator *(Matrix3d m, Point3d p) => m.Apply(p);
    public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Point3d a, Point3d b) => !(a == b);
    public bool Equals(Point3d o) => this == o;
    public override bool Equals(object o) => o is Point3d p && this == p;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
}

public struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Vector3d XAxis => new Vector3d(1, 0, 0);
    /// <summary>
    /// YAxis is internal in this stub. In AutoCAD, Vector3d.YAxis is public, like XAxis and ZAxis.
    /// </summary>
    internal static Vector3d YAxis => new Vector3d(0, 1, 0);
    public static Vector3d ZAxis => new Vector3d(0, 0, 1);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public Vector3d GetNormal() { var l = Length; return l == 0 ? this : this / l; }
    public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
    /// <summary>
    /// CrossProduct is internal here but public in AutoCAD, so code outside this assembly cannot
    /// call it.
    /// </summary>
    internal Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    public bool IsParallelTo(Vector3d v) => CrossProduct(v).Length <= 1e-10 * Math.Max(1, Length * v.Length);
    public Vector3d TransformBy(Matrix3d m) => m.ApplyVector(this);
    public Vector3d Negate() => -this;
    public Vector3d RotateBy(double angle, Vector3d axis) => Matrix3d.Rotation(angle, axis, Point3d.Origin).ApplyVector(this);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
    public static Vector3d operator *(double s, Vector3d a) => a * s;
    public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
    public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
    public bool Equals(Vector3d o) => this == o;
    public override bool Equals(object o) => o is Vector3d p && this == p;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
}

public struct Scale3d
{
    public Scale3d(double s) : this(s, s, s) { }
    /// <summary>
    /// The three-factor constructor is internal here. AutoCAD's Scale3d has a public constructor
    /// for non-uniform scales.
    /// </summary>
    internal Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

/// Row-major 4x4 affine matrix, column vectors (p' = M p).
public struct Matrix3d
{
    private readonly double[] _m;
    private Matrix3d(double[] m) { _m = m; }
    private double[] M => _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    public static Matrix3d Identity => new Matrix3d(null);
    internal Point3d Apply(Point3d p)
    {
        var m = M;
        return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3], m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7], m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
    }
    internal Vector3d ApplyVector(Vector3d p)
    {
        var m = M;
        return new Vector3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z, m[4] * p.X + m[5] * p.Y + m[6] * p.Z, m[8] * p.X + m[9] * p.Y + m[10] * p.Z);
    }
    internal static Matrix3d FromAxes(Vector3d x, Vector3d y, Vector3d z, Vector3d t) =>
        new Matrix3d(new[] { x.X, y.X, z.X, t.X, x.Y, y.Y, z.Y, t.Y, x.Z, y.Z, z.Z, t.Z, 0, 0, 0, 1 });
    public static Matrix3d Displacement(Vector3d v) => FromAxes(Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, v);
    public static Matrix3d Scaling(double s, Point3d c) =>
        Displacement(c - Point3d.Origin) * FromAxes(Vector3d.XAxis * s, Vector3d.YAxis * s, Vector3d.ZAxis * s, default) * Displacement(Point3d.Origin - c);
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var a = axis.GetNormal(); double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        var r = new Matrix3d(new[] {
            t*a.X*a.X + c, t*a.X*a.Y - s*a.Z, t*a.X*a.Z + s*a.Y, 0,
            t*a.X*a.Y + s*a.Z, t*a.Y*a.Y + c, t*a.Y*a.Z - s*a.X, 0,
            t*a.X*a.Z - s*a.Y, t*a.Y*a.Z + s*a.X, t*a.Z*a.Z + c, 0, 0, 0, 0, 1 });
        return Displacement(center - Point3d.Origin) * r * Displacement(Point3d.Origin - center);
    }
    /// Arbitrary-axis algorithm of AutoCAD (OCS from a normal).
    public static Matrix3d PlaneToWorld(Vector3d normal)
    {
        var z = normal.GetNormal();
        var x = Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(z).GetNormal() : Vector3d.ZAxis.CrossProduct(z).GetNormal();
        return FromAxes(x, z.CrossProduct(x).GetNormal(), z, default);
    }
    public Matrix3d PreMultiplyBy(Matrix3d left) => left * this;
    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var x = a.M; var y = b.M; var r = new double[16];
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += x[i * 4 + k] * y[k * 4 + j]; r[i * 4 + j] = s; }
        return new Matrix3d(r);
    }
    internal double Determinant { get { var m = M; return m[0] * (m[5] * m[10] - m[6] * m[9]) - m[1] * (m[4] * m[10] - m[6] * m[8]) + m[2] * (m[4] * m[9] - m[5] * m[8]); } }
    public Matrix3d Inverse()
    {
        var m = M; double d = Determinant;
        if (Math.Abs(d) < 1e-300) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
        var r = new double[16];
        r[0] = (m[5] * m[10] - m[6] * m[9]) / d; r[1] = (m[2] * m[9] - m[1] * m[10]) / d; r[2] = (m[1] * m[6] - m[2] * m[5]) / d;
        r[4] = (m[6] * m[8] - m[4] * m[10]) / d; r[5] = (m[0] * m[10] - m[2] * m[8]) / d; r[6] = (m[2] * m[4] - m[0] * m[6]) / d;
        r[8] = (m[4] * m[9] - m[5] * m[8]) / d; r[9] = (m[1] * m[8] - m[0] * m[9]) / d; r[10] = (m[0] * m[5] - m[1] * m[4]) / d;
        for (int i = 0; i < 3; i++) r[i * 4 + 3] = -(r[i * 4] * m[3] + r[i * 4 + 1] * m[7] + r[i * 4 + 2] * m[11]);
        r[15] = 1;
        return new Matrix3d(r);
    }
    internal double ScaleFactor => Math.Pow(Math.Abs(Determinant), 1.0 / 3);
}

