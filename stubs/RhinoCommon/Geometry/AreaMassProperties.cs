// Part of the Rhino stand-in (RhinoCommon): AreaMassProperties (exact for planar polygons, circles and meshes; faces measured on their stand-in mesh).
using System;
using System.Linq;

namespace Rhino.Geometry;

/// <summary>
/// Returns area and centroid, or null on failure: curves by a circle test or a planar shoelace sum,
/// meshes by summing triangles, and breps, faces, surfaces and hatches through that mesh sum.
/// </summary>
public class AreaMassProperties : IDisposable
{
    AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }
    public double Area { get; }
    public Point3d Centroid { get; }
    public void Dispose() { }

    public static AreaMassProperties Compute(Curve closedPlanarCurve) => Compute(closedPlanarCurve, StandInGeo.Tol);

    public static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
    {
        if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
        if (closedPlanarCurve.TryGetCircle(out Circle c, 1e-9)) return new AreaMassProperties(Math.PI * c.Radius * c.Radius, c.Center);
        if (!closedPlanarCurve.TryGetPlane(out Plane pl, Math.Max(planarTolerance, StandInGeo.Tol))) return null;
        var p = StandInGeo.To2d(StandInGeo.Poly(closedPlanarCurve, StandInGeo.Tol * 0.1), pl);
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var u = p[i]; var v = p[(i + 1) % p.Count]; double cr = u.X * v.Y - v.X * u.Y;
            a += cr; cx += (u.X + v.X) * cr; cy += (u.Y + v.Y) * cr;
        }
        a *= 0.5; if (Math.Abs(a) < 1e-300) return null;
        return new AreaMassProperties(Math.Abs(a), pl.PointAt(cx / (6 * a), cy / (6 * a)));
    }

    public static AreaMassProperties Compute(Mesh mesh) => Compute(mesh, true, true, false, false);

    /// <summary>
    /// The four flags are ignored here, whereas RhinoCommon uses them to choose what to compute.
    /// </summary>
    public static AreaMassProperties Compute(Mesh mesh, bool area, bool firstMoments, bool secondMoments, bool productMoments)
    {
        if (mesh == null) return null;
        double A = 0; var c = new Vector3d(); var v = mesh.Vertices;
        foreach (var t in StandInGeo.Triangles(mesh))
        {
            Point3d a = v[t.i0], b = v[t.i1], d = v[t.i2];
            double ar = 0.5 * Vector3d.CrossProduct(b - a, d - a).Length;
            A += ar; c += (new Vector3d(a) + new Vector3d(b) + new Vector3d(d)) * (ar / 3);
        }
        return A > 0 ? new AreaMassProperties(A, new Point3d(c / A)) : null;
    }

    public static AreaMassProperties Compute(Brep brep) => brep == null ? null : Compute(StandInGeo.BrepMesh(brep, StandInGeo.Tol));
    public static AreaMassProperties Compute(BrepFace face) => face == null ? null : Compute(StandInGeo.FaceMesh(face, StandInGeo.Tol));
    public static AreaMassProperties Compute(Surface surface) => surface == null ? null : surface is BrepFace f ? Compute(f) : Compute(surface.ToBrep());
    public static AreaMassProperties Compute(Hatch hatch) => hatch == null ? null : Compute(hatch.ToBrep());

    public static AreaMassProperties Compute(GeometryBase geometry)
    {
        switch (geometry)
        {
            case Curve c: return Compute(c);
            case Brep b: return Compute(b);
            case Surface s: return Compute(s);
            case Mesh m: return Compute(m);
            case Hatch h: return Compute(h);
            default: return null;
        }
    }
}
