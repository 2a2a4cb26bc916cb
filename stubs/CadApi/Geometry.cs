// Stand-in of the CAD API's Geometry namespace: points and the scaling transform the add-ins use.
#if ZWCAD
namespace ZwSoft.ZwCAD.Geometry
#else
namespace Autodesk.AutoCAD.Geometry
#endif
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R},{2:R}", X, Y, Z);
        internal static Point3d Parse(string text)
        {
            var v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0);
        }
    }

    /// <summary>An affine transform: a uniform scale about a base point.</summary>
    public struct Matrix3d
    {
        private readonly double scale;
        private readonly Point3d basePoint;
        private Matrix3d(double scale, Point3d basePoint) { this.scale = scale; this.basePoint = basePoint; }
        public static Matrix3d Scaling(double scaleAll, Point3d center) => new Matrix3d(scaleAll, center);
        internal double Scale => scale;
        internal Point3d Apply(Point3d p) => new Point3d(basePoint.X + (p.X - basePoint.X) * scale, basePoint.Y + (p.Y - basePoint.Y) * scale, basePoint.Z + (p.Z - basePoint.Z) * scale);
    }
}
