// Stand-in pieces the shared geometry layer uses for the tiling commands: a brep face morphed through its refined control net with its trims kept (a valid brep), a closed surface's seam moved for real, a brep mesh refined to the meshing parameters' maximum edge length.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    internal static class TilingGeometry
    {
        /// <summary>The face's surface morphed by its (refined) control points; an untrimmed face becomes that surface, a trimmed one keeps its 2d trims with edges on the new surface.</summary>
        internal static Brep MorphFace(SpaceMorph morph, BrepFace face)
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

        /// <summary>Degree 3 and at least 16 spans each way, so the control net can follow a curved target.</summary>
        static void Refine(NurbsSurface srf)
        {
            if (srf.OrderU < 4) srf.IncreaseDegreeU(3);
            if (srf.OrderV < 4) srf.IncreaseDegreeV(3);
            for (int dir = 0; dir < 2; dir++)
            {
                var d = srf.Domain(dir);
                int spans = srf.SpanCount(dir);
                if (spans >= 16) continue;
                var knots = dir == 0 ? srf.KnotsU : srf.KnotsV;
                for (int k = 1; k < 16; k++)
                {
                    var t = d.ParameterAt(k / 16.0);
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
        /// <summary>The face's closed surface split at the parameter and put together again from there: the same shape with its seam moved (domain starts at the parameter).</summary>
        internal static Brep ChangeSeam(BrepFace face, int direction, double parameter, double tolerance)
        {
            var s = face.UnderlyingSurface();
            var dom = s.Domain(direction);
            if (!s.IsClosed(direction)) return null;
            if (parameter <= dom.Min || parameter >= dom.Max) return Brep.CreateFromSurface(s.Duplicate() as Surface);
            var parts = s.Split(direction, parameter);
            if (parts == null || parts.Length != 2) return null;
            NurbsSurface a = parts[0].ToNurbsSurface(), b = parts[1].ToNurbsSurface();
            if (a.IsRational || b.IsRational) { a.MakeRational(); b.MakeRational(); }
            int deg = a.Degree(direction);
            int na = direction == 0 ? a.Points.CountU : a.Points.CountV, nb = direction == 0 ? b.Points.CountU : b.Points.CountV;
            int other = direction == 0 ? a.Points.CountV : a.Points.CountU, n = na + nb - 1;
            var r = NurbsSurface.Create(3, a.IsRational, a.OrderU, a.OrderV, direction == 0 ? n : other, direction == 0 ? other : n);
            var ka = direction == 0 ? a.KnotsU : a.KnotsV; var kb = direction == 0 ? b.KnotsU : b.KnotsV;
            var kr = direction == 0 ? r.KnotsU : r.KnotsV; var ko = direction == 0 ? r.KnotsV : r.KnotsU; var kOther = direction == 0 ? a.KnotsV : a.KnotsU;
            double shift = dom.Length;
            var knots = kb.ToList().Concat(ka.Skip(deg).Select(k => k + shift)).ToList();
            for (int i = 0; i < kr.Count; i++) kr[i] = knots[i];
            for (int i = 0; i < ko.Count; i++) ko[i] = kOther[i];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < other; j++)
                {
                    var src = i < nb ? b : a; int k = i < nb ? i : i - nb + 1;
                    var cp = direction == 0 ? src.Points.GetControlPoint(k, j) : src.Points.GetControlPoint(j, k);
                    if (direction == 0) r.Points.SetControlPoint(i, j, cp); else r.Points.SetControlPoint(j, i, cp);
                }
            return Brep.CreateFromSurface(r);
        }


        /// <summary>Splits the mesh's triangles into four until no edge is longer than the maximum (a planar mesh stays exact); at most 6 rounds and 100000 faces.</summary>
        internal static Mesh Refine(Mesh m, MeshingParameters mp)
        {
            double max = mp?.MaximumEdgeLength ?? 0;
            if (m == null || max <= 0) return m;
            for (int round = 0; round < 6; round++)
            {
                if (m.Faces.Count > 25000 || !m.Faces.Any(f => m.Vertices[f.A].DistanceTo(m.Vertices[f.B]) > max || m.Vertices[f.B].DistanceTo(m.Vertices[f.C]) > max || m.Vertices[f.C].DistanceTo(m.Vertices[f.D]) > max || m.Vertices[f.D].DistanceTo(m.Vertices[f.A]) > max)) break;
                var r = new Mesh(); var mids = new Dictionary<(int, int), int>();
                foreach (var v in m.Vertices) r.Vertices.Add(v);
                int Mid(int a, int b) { var k = (Math.Min(a, b), Math.Max(a, b)); if (!mids.TryGetValue(k, out var i)) mids[k] = i = r.Vertices.Add(new Point3d((new Vector3d(m.Vertices[a]) + new Vector3d(m.Vertices[b])) * 0.5)); return i; }
                foreach (var f in m.Faces)
                    foreach (var t in f.IsQuad ? new[] { new[] { f.A, f.B, f.C }, new[] { f.A, f.C, f.D } } : new[] { new[] { f.A, f.B, f.C } })
                    {
                        int ab = Mid(t[0], t[1]), bc = Mid(t[1], t[2]), ca = Mid(t[2], t[0]);
                        r.Faces.AddFace(t[0], ab, ca); r.Faces.AddFace(ab, t[1], bc); r.Faces.AddFace(ca, bc, t[2]); r.Faces.AddFace(ab, bc, ca);
                    }
                m = r;
            }
            m.Normals.ComputeNormals();
            return m;
        }
    }
}
