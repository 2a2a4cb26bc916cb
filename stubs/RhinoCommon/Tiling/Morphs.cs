// Stand-in of Rhino's space morphs (Rhino.Geometry.Morphs.SporphSpaceMorph, SpaceMorph.Morph): points go exactly through MorphPoint; meshes by their vertices; curves and surfaces by their control points (refined first unless PreserveStructure); a brep's faces are rebuilt one by one (trims kept in parameter space, edges not re-joined).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Morphs
{
    /// <summary>Surface to surface morph: a point's normalized (u,v) on the source and its height along the source normal are carried to the target.</summary>
    public partial class SporphSpaceMorph : SpaceMorph
    {
        readonly Surface _source, _target;
        public SporphSpaceMorph(Surface surface0, Surface surface1) { _source = surface0; _target = surface1; }

        public override Point3d MorphPoint(Point3d point)
        {
            GeometrySampling.SurfaceClosest(_source, point, out var u, out var v, out var onSource);
            double h = (point - onSource) * Normal(_source, u, v);
            double tu = _target.Domain(0).ParameterAt(_source.Domain(0).NormalizedParameterAt(u));
            double tv = _target.Domain(1).ParameterAt(_source.Domain(1).NormalizedParameterAt(v));
            return _target.PointAt(tu, tv) + Normal(_target, tu, tv) * h;
        }

        static Vector3d Normal(Surface s, double u, double v)
        {
            var n = s.NormalAt(u, v);
            if (s is BrepFace f && f.OrientationIsReversed) n.Reverse();
            return n;
        }
    }
}

namespace Rhino.Geometry
{
    public static class RhinoCommonTilingMorphExtensions
    {
        /// <summary>Morphs the geometry in place; false for a kind it can't carry (or a brep face that can't be rebuilt).</summary>
        public static bool Morph(this SpaceMorph morph, GeometryBase geometry)
        {
            switch (geometry)
            {
                case Point pt: pt.Location = morph.MorphPoint(pt.Location); return true;
                case Mesh mesh:
                    for (int i = 0; i < mesh.Vertices.Count; i++) mesh.Vertices.SetVertex(i, morph.MorphPoint(mesh.Vertices[i]));
                    mesh.FaceNormals.ComputeFaceNormals();
                    mesh.Normals.ComputeNormals();
                    return true;
                case PolylineCurve pc:
                    for (int i = 0; i < pc.PointCount; i++) pc.SetPoint(i, morph.MorphPoint(pc.Point(i)));
                    return true;
                case NurbsCurve nc:
                    for (int i = 0; i < nc.Points.Count; i++) { var cp = nc.Points[i]; cp.Location = morph.MorphPoint(cp.Location); nc.Points[i] = cp; }
                    return true;
                case Brep brep: return MorphBrep(morph, brep);
                default: return false;
            }
        }

        static bool MorphBrep(SpaceMorph morph, Brep brep)
        {
            var parts = new List<Brep>();
            foreach (var face in brep.Faces)
            {
                var part = MorphFace(morph, face);
                if (part == null) return false;
                parts.Add(part);
            }
            while (brep.Faces.Count > 0) brep.Faces.RemoveAt(brep.Faces.Count - 1);
            brep.Compact();
            foreach (var p in parts) brep.Append(p);
            return true;
        }

        /// <summary>The face's surface morphed by its (refined) control points; an untrimmed face becomes that surface, a trimmed one keeps its 2d trims with edges on the new surface.</summary>
        static Brep MorphFace(SpaceMorph morph, BrepFace face)
        {
            var srf = face.UnderlyingSurface()?.ToNurbsSurface();
            if (srf == null) return null;
            if (!morph.PreserveStructure) Refine(srf);
            for (int i = 0; i < srf.Points.CountU; i++)
                for (int j = 0; j < srf.Points.CountV; j++)
                {
                    var cp = srf.Points.GetControlPoint(i, j);
                    cp.Location = morph.MorphPoint(cp.Location);
                    srf.Points.SetControlPoint(i, j, cp);
                }
            Brep nb;
            if (face.Loops.Count == 1 && face.OuterLoop.IsSurfaceBoundary) nb = Brep.CreateFromSurface(srf);
            else nb = TrimmedFace(srf, face);
            if (nb != null && face.OrientationIsReversed) nb.Flip();
            return nb;
        }

        /// <summary>Degree 3 and at least 8 spans each way, so the control net can follow a curved target.</summary>
        static void Refine(NurbsSurface srf)
        {
            if (srf.OrderU < 4) srf.IncreaseDegreeU(3);
            if (srf.OrderV < 4) srf.IncreaseDegreeV(3);
            for (int dir = 0; dir < 2; dir++)
            {
                var d = srf.Domain(dir);
                int spans = srf.SpanCount(dir);
                if (spans >= 8) continue;
                var knots = dir == 0 ? srf.KnotsU : srf.KnotsV;
                for (int k = 1; k < 8; k++)
                {
                    var t = d.ParameterAt(k / 8.0);
                    if (!knots.Any(x => Math.Abs(x - t) < 1e-9 * Math.Max(1, d.Length))) knots.InsertKnot(t);
                }
            }
        }

        static Brep TrimmedFace(NurbsSurface srf, BrepFace face)
        {
            double tol = GeometrySampling.Tolerance;
            var nb = new Brep();
            var nf = nb.Faces.Add(nb.AddSurface(srf));
            foreach (var loop in face.Loops)
            {
                var nl = nb.Loops.Add(loop.LoopType, nf);
                var trims = loop.Trims.Where(t => t.TrimType != BrepTrimType.Singular).ToList();
                var c3 = trims.Select(t =>
                {
                    var c2 = t.TrimCurve;
                    var pts = Enumerable.Range(0, 17).Select(k => { var p = c2.PointAt(c2.Domain.ParameterAt(k / 16.0)); return srf.PointAt(p.X, p.Y); });
                    return (Curve)new PolylineCurve(pts);
                }).ToList();
                var verts = c3.Select(c => nb.Vertices.Add(c.PointAtStart, tol)).ToList();
                for (int k = 0; k < trims.Count; k++)
                {
                    var edge = nb.Edges.Add(verts[k], verts[(k + 1) % trims.Count], nb.AddEdgeCurve(c3[k]), c3[k].Domain, tol);
                    var trim = nb.Trims.Add(edge, false, nl, nb.AddTrimCurve(trims[k].TrimCurve.DuplicateCurve()));
                    trim.TrimType = BrepTrimType.Boundary;
                    trim.SetTolerances(tol, tol);
                }
            }
            nb.SetTrimIsoFlags();
            nb.SetTolerancesBoxesAndFlags(true, false, false, false, true, true, true, true);
            return nb;
        }
    }
}
