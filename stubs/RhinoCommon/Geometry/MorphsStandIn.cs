// Part of the Rhino stand-in (RhinoCommon): space morphs - a plain stand-in. Points are mapped for real (surface-to-surface,
// curve-to-curve); Morph(geometry) moves points, mesh vertices, line/polyline vertices and NURBS control points in place and
// rebuilds breps face by face as sampled grids (trimmed faces through their mesh; a surface-to-surface morph's through its refined control net, trims kept). Arcs and polycurves are not morphed (false).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Morph edits the geometry in place through MorphPoint and returns false for any type it has
    /// no case for. MorphBrep first rebuilds every face into a separate brep, one new brep per old
    /// face, and only then removes the old faces. If any face fails, it returns false before that
    /// removal, so the original brep is left unchanged. SporphSpaceMorph carries a point's
    /// normalized (u,v) and its height along the normal from one surface to the other.
    /// FlowSpaceMorph works on its own copies of the curves. A point whose scaled arc length runs
    /// past the end of curve1 is pushed along the end frame's Z axis by the excess.
    /// </summary>
    public static class SpaceMorphStandInMembers
    {
        public static bool Morph(this SpaceMorph morph, GeometryBase geometry)
        {
            switch (geometry)
            {
                case Point p: p.Location = morph.MorphPoint(p.Location); return true;
                case Mesh m:
                    for (int i = 0; i < m.Vertices.Count; i++) m.Vertices.SetVertex(i, morph.MorphPoint(m.Vertices[i]));
                    m.Normals.Clear(); m.Normals.ComputeNormals(); m.FaceNormals.ComputeFaceNormals(); return true;
                case LineCurve lc: var a = morph.MorphPoint(lc.PointAtStart); var b = morph.MorphPoint(lc.PointAtEnd); lc.SetStartPoint(a); lc.SetEndPoint(b); return true;
                case PolylineCurve pc: for (int i = 0; i < pc.PointCount; i++) pc.SetPoint(i, morph.MorphPoint(pc.Point(i))); return true;
                case NurbsCurve nc:
                    // Only control points move; knots and weights are kept. Rhino does this only
                    // when PreserveStructure is true; by default it may refine the curve first,
                    // which this stub never does.
                    for (int i = 0; i < nc.Points.Count; i++) { var cp = nc.Points[i]; nc.Points.SetPoint(i, morph.MorphPoint(cp.Location), cp.Weight); }
                    return true;
                case Brep br: return MorphBrep(morph, br);
                default: return false;
            }
        }

        static bool MorphBrep(SpaceMorph morph, Brep brep)
        {
            var nb = new Brep();
            foreach (var f in brep.Faces)
            {
                var loops = StandInGeo.Loops2d(f, StandInGeo.Tol);
                var du = f.Domain(0); var dv = f.Domain(1);
                bool full = loops.Count == 1 && Math.Abs(Math.Abs(StandInGeo.Area2d(loops[0])) - du.Length * dv.Length) <= 1e-9 * du.Length * dv.Length;
                if (full)
                {
                    int nu = Math.Max(8, Math.Min(40, f.SpanCount(0) * 4 + 1)), nv = Math.Max(8, Math.Min(40, f.SpanCount(1) * 4 + 1));
                    var rows = Enumerable.Range(0, nv + 1).Select(j => Enumerable.Range(0, nu + 1).Select(i => morph.MorphPoint(f.PointAt(du.ParameterAt((double)i / nu), dv.ParameterAt((double)j / nv)))).ToList()).ToList();
                    var s = StandInGeo.Grid(rows, 1, 1); if (s == null) return false;
                    var fb = Brep.CreateFromSurface(s); if (f.OrientationIsReversed) fb.Flip(); nb.Append(fb);
                }
                else if (morph is Morphs.SporphSpaceMorph)
                {
                    var fb = TilingGeometry.MorphFace(morph, f); if (fb == null) return false; nb.Append(fb);   // tiling panels: trims kept (Brep.CreateFromMesh gives no valid brep)
                }
                else
                {
                    var m = StandInGeo.FaceMesh(f, StandInGeo.Tol);
                    for (int i = 0; i < m.Vertices.Count; i++) m.Vertices.SetVertex(i, morph.MorphPoint(m.Vertices[i]));
                    var fb = Brep.CreateFromMesh(m, true); if (fb == null) return false; nb.Append(fb);
                }
            }
            for (int i = brep.Faces.Count - 1; i >= 0; i--) brep.Faces.RemoveAt(i);
            brep.Compact(); brep.Append(nb);
            return brep.Faces.Count > 0;
        }
    }
}

namespace Rhino.Geometry.Morphs
{
    /// <summary>Maps space around surface0 onto surface1 by normalized (u,v) and height along the normal.</summary>
    public class SporphSpaceMorph : SpaceMorph
    {
        readonly Surface m_s0, m_s1; readonly Point2d m_p0, m_p1;
        public SporphSpaceMorph(Surface surface0, Surface surface1) : this(surface0, surface1, Point2d.Unset, Point2d.Unset) { }
        public SporphSpaceMorph(Surface surface0, Surface surface1, Point2d surface0Param, Point2d surface1Param) { m_s0 = surface0; m_s1 = surface1; m_p0 = surface0Param; m_p1 = surface1Param; }

        public override Point3d MorphPoint(Point3d point)
        {
            StandInGeo.SurfaceClosest(m_s0, point, out double u, out double v);
            var b = m_s0.PointAt(u, v); var n0 = m_s0.NormalAt(u, v); double h = (point - b) * n0;
            double fu = m_s0.Domain(0).NormalizedParameterAt(u), fv = m_s0.Domain(1).NormalizedParameterAt(v);
            if (m_p0.IsValid && m_p1.IsValid)
            {
                fu += m_s1.Domain(0).NormalizedParameterAt(m_p1.X) - m_s0.Domain(0).NormalizedParameterAt(m_p0.X);
                fv += m_s1.Domain(1).NormalizedParameterAt(m_p1.Y) - m_s0.Domain(1).NormalizedParameterAt(m_p0.Y);
            }
            double u1 = m_s1.Domain(0).ParameterAt(fu), v1 = m_s1.Domain(1).ParameterAt(fv);
            return m_s1.PointAt(u1, v1) + m_s1.NormalAt(u1, v1) * h;
        }
    }

    /// <summary>Maps space along curve0 onto curve1 by arc length and perpendicular frames.</summary>
    public class FlowSpaceMorph : SpaceMorph
    {
        readonly Curve m_c0, m_c1; readonly bool m_keepLength; readonly double m_l0, m_l1;
        public FlowSpaceMorph(Curve curve0, Curve curve1, bool preventStretching) : this(curve0, curve1, false, false, preventStretching) { }
        public FlowSpaceMorph(Curve curve0, Curve curve1, bool reverseCurve0, bool reverseCurve1, bool preventStretching)
        {
            m_c0 = curve0.DuplicateCurve(); m_c1 = curve1.DuplicateCurve();
            if (reverseCurve0) m_c0.Reverse(); if (reverseCurve1) m_c1.Reverse();
            m_keepLength = preventStretching; m_l0 = StandInGeo.Length(m_c0); m_l1 = StandInGeo.Length(m_c1);
        }

        public override Point3d MorphPoint(Point3d point)
        {
            double t0 = StandInGeo.ClosestParameter(m_c0, point);
            m_c0.PerpendicularFrameAt(t0, out Plane f0);
            var d = point - f0.Origin; double x = d * f0.XAxis, y = d * f0.YAxis, z = d * f0.ZAxis;
            double s = StandInGeo.Length(m_c0, m_c0.Domain.Min, t0); if (!m_keepLength && m_l0 > 0) s *= m_l1 / m_l0;
            double over = Math.Max(0, s - m_l1); double t1 = StandInGeo.LengthParameter(m_c1, Math.Min(s, m_l1));
            m_c1.PerpendicularFrameAt(t1, out Plane f1);
            return f1.Origin + f1.XAxis * x + f1.YAxis * y + f1.ZAxis * (z + over);
        }
    }
}
