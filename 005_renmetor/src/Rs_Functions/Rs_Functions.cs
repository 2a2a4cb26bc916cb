/*
 * Static geometry and utility helpers for Rhino code: centred rectangles and offsets, face picking
 * by height, stable index-keeping sorts, tangent and pattern construction, point scattering on
 * meshes, mesh tweening and colour shading, attractor-driven parameter remapping, and a hashed
 * machine identifier. The SortList overloads are the common core: face planes, beam directions and
 * closest-Brep lookup all rank lengths, heights or distances through them and then index back into
 * their own lists. Several helpers read the active document's absolute tolerance or unit system,
 * so they need an open document. The machine identifier is a chain: hardware queries are screened
 * by IsValidHardwareId and hashed by ComputeSha256, with a persisted local GUID as the last
 * resort. Some methods change their inputs in place: RawPopulate triangulates the mesh,
 * GetBrepCenterPlane reshapes a face, and attractorCrvRemapTVaule flattens and reparameterises the
 * remap curve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino;
using System.Drawing;


namespace Rs_Functions
{
    /// <summary>
    /// The class holds only static members and no fields. Each call is independent apart from the
    /// document tolerance it reads and the identifier file that the machine-id helpers may create.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Rs_Functions
    {
        //rectangle based on midpoint>
        public static Rectangle3d rec2d(Plane p, double a, double b)

        {
            // Intervals are symmetric about zero, so the plane origin becomes the rectangle
            // centre; for example a = 4 and b = 2 give X from -2 to 2 and Y from -1 to 1 in plane
            // coordinates.
            Interval x = new Interval(-0.5 * a, 0.5 * a);
            Interval y = new Interval(-0.5 * b, 0.5 * b);

            return new Rectangle3d(p, x, y);

        }
        //planesrfrectangle based on midpoint>
        public static PlaneSurface planeSrf2d(Plane p, double a, double b)

        {
            // Uses the same centred intervals as rec2d, but builds a trimmed-free planar surface
            // instead of a curve rectangle.
            Interval x = new Interval(-0.5 * a, 0.5 * a);
            Interval y = new Interval(-0.5 * b, 0.5 * b);

            return new PlaneSurface(p, x, y);

        }
        //offsetBrepToOneSide
        public static Brep OffsetBrep(Brep srf, double dis, bool bs) {

            Brep new2DBolt2DselectedPanel = new Brep();
            Brep[] split_offset, split_sel;
            Brep bolt1 = new Brep();
            // With bs true, the first pass moves the surface +dis, and the second makes a solid
            // from that copy to -2·dis beyond it. The slab therefore spans from +dis to -dis about
            // srf, so dis = 2 gives a body 4 thick centred on the input.
            if (bs)
            {
                // 内偏
                // - 第一步：正向外偏 dis
                Brep main = Brep.CreateOffsetBrep(srf, dis, false, true,
                                                  RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, out split_offset, out split_sel)[0];
                // - 第二步：沿法线方向“再外偏 -2 * dis”，即向内偏 dis 并完成闭合补面（solid=true）
                //   注意这里我们把方向取反，真正实现“向内 dis”；这样最终就是一个整体向内收缩的 Brep
                bolt1 = Brep.CreateOffsetBrep(main, -dis * 2.0, true, true,
                                              RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, out split_offset, out split_sel)[0];
            }
            else {

                // With bs false there is a single solid offset, so the body lies on one side only,
                // between srf and srf moved by dis along its normals.
                bolt1 = Brep.CreateOffsetBrep(srf, dis, true, true,
                                              RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, out split_offset, out split_sel)[0];
            }
            // Only the first Brep of the offset result is kept. An empty result makes the [0]
            // index throw before this return is reached.
            return bolt1;
        
        
        }

        public static Brep OffsetBrep(Brep srf, double dis)
        {

            Brep new2DBolt2DselectedPanel = new Brep();
            Brep bolt1 = new Brep();
            Brep[] split_offset, split_sel;
            // This overload has solid set to false, so it returns only the shifted surface with no
            // closing walls, again taking just the first result.
            return Brep.CreateOffsetBrep(srf, dis, false, true,
                                              RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, out split_offset, out split_sel)[0];
            

        }

        public static BrepFace FindLowestBrepFace(Brep cb) {

            List < BrepFace > facelist = new List<BrepFace>(); //save the face
            List<Point3d> allptlist = new List<Point3d>(); //save the centroid of every face


            //get the mass centroid for each face
            for (int i = 0; i < cb.Faces.Count; i++)
            {
                BrepFace face = cb.Faces[i];
                facelist.Add(face);
                // Each face is ranked by its area centroid, not by its lowest vertex, so a sloped
                // face counts at the height of its middle.
                AreaMassProperties mp = AreaMassProperties.Compute(face);
                allptlist.Add(mp.Centroid);
            }

            //get the 2d list from all the ptlist
            List<PointIndex> ptindexlist = new List<PointIndex>();
            for (int i = 0; i < allptlist.Count; i++)
            {
                PointIndex pi = new PointIndex();
                pi.pt = allptlist[i];
                pi.index = i;
                ptindexlist.Add(pi);

            }

            //sorting this 2d list
            for (int k = 0; k < ptindexlist.Count - 1; k++)
            {
                // The bubble sort swaps only when the left Z is strictly greater, which keeps
                // equal heights in face order. Among faces with the same centroid Z, the one with
                // the smaller index ends up first.
                for (int j = 0; j < ptindexlist.Count - 1 - k; j++)
                {
                    if (ptindexlist[j].pt.Z > ptindexlist[j + 1].pt.Z)
                    {
                        PointIndex pi = ptindexlist[j];
                        ptindexlist[j] = ptindexlist[j + 1];
                        ptindexlist[j + 1] = pi;

                    }
                }
            }

            //get the separate list
            List<Point3d> ptlistfinal = new List<Point3d>();
            List<int> indexlistfinal = new List<int>();
            for (int i = 0; i < ptindexlist.Count; i++)
            {
                ptlistfinal.Add(ptindexlist[i].pt);
                indexlistfinal.Add(ptindexlist[i].index);
            }


            // After the ascending sort, the first entry is the face with the lowest centroid. A
            // Brep with no faces leaves the list empty, and this index throws.
            return facelist[indexlistfinal[0]];

        }

        /// <summary>
        /// Turns the plane about its own normal so its X axis points along the guide vector
        /// projected into the plane. The origin and normal are unchanged.
        /// </summary>
        public static Plane AlignPlaneToVector(Plane p, Vector3d guideVector)
        {
            Plane plane = p;
            double u, v;

            // ClosestParameter on origin + guide gives the guide's X and Y components in plane
            // coordinates, as u and v.
            plane.ClosestParameter(plane.Origin + guideVector, out u, out v);
            var angle = Math.Atan2(u, v);

            // Atan2 is called with (u, v), so the turn equals atan2(v, u). A guide along plane Y
            // (u=0, v=1) gives angle 0 and a turn of π/2, which brings X onto Y. A guide along X
            // (u=1, v=0) gives angle π/2 and no turn.
            plane.Rotate(-angle + (Math.PI / 2.0), plane.ZAxis, plane.Origin);
            return plane;
        }


        /// <summary>
        /// This repeats the lowest-face ranking, including the stable ascending sort by centroid Z,
        /// but reads the opposite end of the result.
        /// </summary>
        public static BrepFace FindHighestBrepFace(Brep cb)
        {

            List<BrepFace> facelist = new List<BrepFace>(); //save the face
            List<Point3d> allptlist = new List<Point3d>(); //save the centroid of every face


            //get the mass centroid for each face
            for (int i = 0; i < cb.Faces.Count; i++)
            {
                BrepFace face = cb.Faces[i];
                facelist.Add(face);
                AreaMassProperties mp = AreaMassProperties.Compute(face);
                allptlist.Add(mp.Centroid);
            }

            //get the 2d list from all the ptlist
            List<PointIndex> ptindexlist = new List<PointIndex>();
            for (int i = 0; i < allptlist.Count; i++)
            {
                PointIndex pi = new PointIndex();
                pi.pt = allptlist[i];
                pi.index = i;
                ptindexlist.Add(pi);

            }

            //sorting this 2d list
            for (int k = 0; k < ptindexlist.Count - 1; k++)
            {
                for (int j = 0; j < ptindexlist.Count - 1 - k; j++)
                {
                    if (ptindexlist[j].pt.Z > ptindexlist[j + 1].pt.Z)
                    {
                        PointIndex pi = ptindexlist[j];
                        ptindexlist[j] = ptindexlist[j + 1];
                        ptindexlist[j + 1] = pi;

                    }
                }
            }

            //get the separate list
            List<Point3d> ptlistfinal = new List<Point3d>();
            List<int> indexlistfinal = new List<int>();
            for (int i = 0; i < ptindexlist.Count; i++)
            {
                ptlistfinal.Add(ptindexlist[i].pt);
                indexlistfinal.Add(ptindexlist[i].index);
            }


            // The last entry after the ascending sort is the highest centroid. Because the sort is
            // stable, ties resolve to the face with the largest index.
            return facelist[indexlistfinal[indexlistfinal.Count-1]];

        }

        /// <summary>
        /// Returns both the ascending values and their original positions. For example, {3, 1, 2}
        /// gives {1, 2, 3} and indices {1, 2, 0}. The cost is quadratic in the list length.
        /// </summary>
        public static void SortList(List<double> va, out List<double> vaO, out List<int> indexO)
        {

            //this function sorts a double list ascending and keeps the original indices
            List<ValueIndex> valueIndexList = new List<ValueIndex>();
            for (int i = 0; i < va.Count; i++)
            {
                ValueIndex vi = new ValueIndex();
                vi.va = va[i];
                vi.index = i;
                valueIndexList.Add(vi);
            }

            for (int j = 0; j < valueIndexList.Count - 1; j++)
            {
                for (int k = 0; k < valueIndexList.Count - 1 - j; k++)
                {
                    // A strict comparison keeps equal values in input order, so {5, 5} yields
                    // indices {0, 1}.
                    if (valueIndexList[k].va > valueIndexList[k + 1].va)
                    {
                        ValueIndex vi = valueIndexList[k];
                        valueIndexList[k] = valueIndexList[k + 1];
                        valueIndexList[k + 1] = vi;

                    }
                }
            }

            //get the separate list
            List<double> vaOut = new List<double>();
            List<int> viOut = new List<int>();
            for (int i = 0; i < valueIndexList.Count; i++)
            {
                vaOut.Add(valueIndexList[i].va);
                viOut.Add(valueIndexList[i].index);
            }
            vaO = vaOut;
            indexO = viOut;

        }

        /// <summary>
        /// Returns only the surface normal at the Brep point closest to p. The closest point,
        /// component and parameters are discarded.
        /// </summary>
        public static Vector3d BrepClosestPtNormal(Brep b, Point3d p)
        {
            //this function get the closet point normal from a brep
            Point3d closetpt;
            ComponentIndex ci;
            double u;
            double v;
            Vector3d normal;
            // A maximum distance of 0 is passed, which in RhinoCommon means the search is not
            // distance-limited.
            b.ClosestPoint(p, out closetpt, out ci, out u, out v, 0, out normal);
            return normal;


        }

        /// <summary>
        /// Same stable bubble sort as the overload above, but only the permutation is returned.
        /// Callers use it to index back into their own parallel lists.
        /// </summary>
        public static void SortList(List<double> va,  out List<int> indexO)
        {

            //this function sorts a double list ascending and returns the original indices
            List<ValueIndex> valueIndexList = new List<ValueIndex>();
            for (int i = 0; i < va.Count; i++)
            {
                ValueIndex vi = new ValueIndex();
                vi.va = va[i];
                vi.index = i;
                valueIndexList.Add(vi);
            }

            for (int j = 0; j < valueIndexList.Count - 1; j++)
            {
                for (int k = 0; k < valueIndexList.Count - 1 - j; k++)
                {
                    if (valueIndexList[k].va > valueIndexList[k + 1].va)
                    {
                        ValueIndex vi = valueIndexList[k];
                        valueIndexList[k] = valueIndexList[k + 1];
                        valueIndexList[k + 1] = vi;

                    }
                }
            }

            //get the separate list
            
            List<int> viOut = new List<int>();
            for (int i = 0; i < valueIndexList.Count; i++)
            {
                
                viOut.Add(valueIndexList[i].index);
            }
            indexO = viOut;

        }
        /// <summary>
        /// Returns the original index of the smallest value, and the earliest such index when
        /// values tie. An empty list makes viOut[0] throw.
        /// </summary>
        public static int SortList(List<double> va)
        {
            
                //this function returns the index of the smallest value
                List<ValueIndex> valueIndexList = new List<ValueIndex>();
                for (int i = 0; i < va.Count; i++)
                {
                    ValueIndex vi = new ValueIndex();
                    vi.va = va[i];
                    vi.index = i;
                    valueIndexList.Add(vi);
                }

                for (int j = 0; j < valueIndexList.Count - 1; j++)
                {
                    for (int k = 0; k < valueIndexList.Count - 1 - j; k++)
                    {
                        if (valueIndexList[k].va > valueIndexList[k + 1].va)
                        {
                            ValueIndex vi = valueIndexList[k];
                            valueIndexList[k] = valueIndexList[k + 1];
                            valueIndexList[k + 1] = vi;

                        }
                    }
                }

                //get the separate list
                List<double> vaOut = new List<double>();
                List<int> viOut = new List<int>();
                for (int i = 0; i < valueIndexList.Count; i++)
                {
                    vaOut.Add(valueIndexList[i].va);
                    viOut.Add(valueIndexList[i].index);
                }
                // The sorted values list is built but only the first index is read.
                return viOut[0];
              
        }

        /// <summary>
        /// Builds a plane at the face's area centroid from its edge directions. The face needs at
        /// least three edges, because the third-shortest edge is read.
        /// </summary>
        public static Plane GetClosetFacePlane(BrepFace closetFace) {
            //get the vertical dir
            List<Curve> clist = new List<Curve>();
            List<double> len_clist = new List<double>();

            // ToBrep is called on every access, so the edges come from a standalone copy of the
            // face, not from the parent Brep's edge list.
            for (int i = 0; i < closetFace.ToBrep().Edges.Count; i++)
            {
                clist.Add(closetFace.ToBrep().Edges[i]);
                len_clist.Add(closetFace.ToBrep().Edges[i].GetLength());
            }

            List<int> indexList = new List<int>();
            // indexList now orders edges from shortest to longest. For a rectangle with sides 2
            // and 5, indices 0 and 1 are the short sides, and 2 and 3 are the long ones.
            SortList(len_clist, out indexList);






            List<double> zList1 = new List<double>();
            List<Point3d> ptList1 = new List<Point3d>();
            // Index 2 is the third-shortest edge. On a rectangular face this is a long side, which
            // gives the second axis.
            ptList1.Add(clist[indexList[2]].PointAtStart);
            ptList1.Add(clist[indexList[2]].PointAtEnd);
            zList1.Add(clist[indexList[2]].PointAtStart.Z);
            zList1.Add(clist[indexList[2]].PointAtEnd.Z);
            List<int> indexl1 = new List<int>();
            // Sorting the two end heights orients the vector from the lower end to the higher one.
            // On a vertical panel the long-edge vector therefore points upward. When the ends have
            // equal Z, the stable sort keeps start-to-end.
            SortList(zList1, out indexl1);
            Vector3d v1 = new Vector3d(ptList1[indexl1[1]] - ptList1[indexl1[0]]);


            List<double> zList2 = new List<double>();
            List<Point3d> ptList2 = new List<Point3d>();
            ptList2.Add(clist[indexList[0]].PointAtStart);
            ptList2.Add(clist[indexList[0]].PointAtEnd);
            zList2.Add(clist[indexList[0]].PointAtStart.Z);
            zList2.Add(clist[indexList[0]].PointAtEnd.Z);
            List<int> indexl2 = new List<int>();
            SortList(zList2, out indexl2);
            Vector3d v2 = new Vector3d(ptList2[indexl2[1]] - ptList2[indexl2[0]]);

            Point3d centeroid = AreaMassProperties.Compute(closetFace).Centroid;


            // The shortest edge becomes the plane's X direction and the third-shortest supplies
            // the Y direction. The Plane constructor makes the axes orthogonal if the edges are
            // not exactly perpendicular.
            return new Plane(centeroid, v2, v1);

        }

        /// <summary>
        /// Returns the unit tangent of b2's longest edge, oriented so it starts at the end nearer
        /// to b1 and so points away from b1.
        /// </summary>
        public static Vector3d FindBeamStartExtrudeDirection(Brep b1, Brep b2)
        {
            //find the direction for the first connector 
            List<Curve> clist = new List<Curve>();
            List<double> len_clist = new List<double>();
            for (int i = 0; i < b2.Edges.Count; i++)
            {
                clist.Add(b2.Edges[i]);
                len_clist.Add(b2.Edges[i].GetLength());
            }
            List<int> indexList = new List<int>();
            SortList(len_clist, out indexList);
            // The last sorted index is the longest edge. A NURBS copy is taken, so the Reverse
            // call below does not touch b2's edges.
            Curve c1 = clist[indexList[indexList.Count - 1]].ToNurbsCurve();
            double dis1 = b1.ClosestPoint(c1.PointAtStart).DistanceTo(c1.PointAtStart);
            double dis2 = b1.ClosestPoint(c1.PointAtEnd).DistanceTo(c1.PointAtEnd);
            // If both ends are equally far from b1, the edge keeps its own direction.
            if (dis1 > dis2)
            {
                c1.Reverse();
            }
            // TangentAtStart is unit length, so the result carries direction only.
            return c1.TangentAtStart;

        }

        /// <summary>
        /// Finds the two outer tangent lines of two circles. The circles are solved in world XY
        /// with circle 0 at the origin and circle 1 on +X, and the lines are then mapped back into
        /// circle 0's plane and turned toward circle 1. On failure, both lines stay Unset and
        /// failure holds the reason.
        /// </summary>
        public static bool SolveExteriorTangents(Circle circle0, Circle circle1, out Line tan0, out Line tan1, out string failure)
        {
            // Fail & bail if no solution exists for exterior tangents.
            tan0 = tan1 = Line.Unset;
            failure = null;

            double r0 = circle0.Radius, r1 = circle1.Radius;
            double dist = circle0.Center.DistanceTo(circle1.Center);
            // Containment is tested with <=, so internally touching circles are rejected too. For
            // example, r0 = 1, r1 = 3 and centres 2 apart give 2 + 1 <= 3.
            if (dist + r0 <= r1)
            {
                failure = "Circle B contains circle A, no external tangents are possible";
                return false;
            }
            if (dist + r1 <= r0)
            {
                failure = "Circle A contains circle B, no external tangents are possible";
                return false;
            }

            // Place both circles on world XY, circle 1 on the X axis at the centre distance
            var c0s = new Circle(Plane.WorldXY, r0);
            var c1s = new Circle(Plane.WorldXY, r1);
            c1s.Center = new Point3d(dist, 0, 0);

            // Find tangent lines
            if (Math.Abs(r0 - r1) < 1e-9)
            {
                // With equal radii, the tangents are parallel to the centre line at heights +r and
                // -r. The 1e-9 threshold keeps the Acos branches from handling this case.
                tan0 = new Line(0.0, r0, 0.0, dist, r1, 0.0);
                tan1 = new Line(0.0, -r0, 0.0, dist, -r1, 0.0);
            }
            // r0 < r1
            else if (r0 < r1)
            {
                // The tangent points lie on both circles at the same angle, π ± β, where cos β =
                // (r1 - r0) / d. For example, r0 = 1, r1 = 2 and d = 2 give β = π/3, so the points
                // sit at 120° and 240° on each circle.
                double ratio = (r1 - r0) / dist;
                // Clamping keeps rounding from pushing the ratio just outside [-1, 1], where Acos
                // would return NaN.
                if (ratio <= -1.0) ratio = -1.0;
                else if (ratio >= 1.0) ratio = 1.0;
                var beta = Math.Acos(ratio);
                tan0.From = c0s.PointAt(Math.PI - beta);
                tan0.To = c1s.PointAt(Math.PI - beta);
                tan1.From = c0s.PointAt(Math.PI + beta);
                tan1.To = c1s.PointAt(Math.PI + beta);

            }
            else // r0 > r1
            {
                double ratio = (r0 - r1) / dist;
                if (ratio <= -1.0) ratio = -1.0;
                else if (ratio >= 1.0) ratio = 1.0;
                var beta = Math.Acos(ratio);
                // When circle 0 is the larger one, the tangent points sit at ±β measured from +X,
                // which mirrors the r0 < r1 branch.
                tan0.From = c0s.PointAt(beta);
                tan0.To = c1s.PointAt(beta);
                tan1.From = c0s.PointAt(-beta);
                tan1.To = c1s.PointAt(-beta);
            }

            // Bring straight solution lines back to circle 0's plane.
            if (circle0.Plane != Plane.WorldXY)
            {
                // ChangeBasis from world XY to circle 0's plane re-expresses the lines, which were
                // solved at the world origin, in that plane's frame about circle 0's centre.
                var tr = Transform.ChangeBasis(circle0.Plane, Plane.WorldXY);
                tan0.Transform(tr);
                tan1.Transform(tr);
            }

            // Rotate solution lines towards circle 1's centre
            circle0.Plane.ClosestParameter(circle1.Center, out var x, out var y);
            // Circle 1's centre is rotated into circle 0's plane by the angle atan2(y, x), so the
            // solution's +X axis lands on the centre line. Coincident centres skip the rotation,
            // and containment has already been rejected for them.
            if ((x != 0) || (y != 0))
            {
                var tr = Transform.Rotation(Math.Atan2(y, x), circle0.Normal, circle0.Center);
                tan0.Transform(tr);
                tan1.Transform(tr);
            }
            return true;
        }

        /// <summary>
        /// Builds a plus-shaped outline from two bars of thickness t through the world origin, one
        /// spanning 0.8·x along X and one spanning 0.8·y along Y. c is their boolean union, and p
        /// is a closed polyline through the bars' eight end corners.
        /// </summary>
        public static void CrossPatternGenerator(double x, double y, double t, out Curve c, out Curve p) {

            //generate the bar along x
            Point3d cptx1 = new Point3d(0.4*x,0,0);
            Point3d cptx2 = new Point3d(-0.4*x,0,0);
            Line lineursxpt = new Line(cptx1, cptx2);
            List<Curve> clist1 = new List<Curve>();
            // Offsetting the centre line by +t/2 and -t/2 gives the bar's long sides. For example,
            // x = 10 and t = 1 give sides from -4 to 4 at Y = ±0.5.
            Curve curveoffsetx1 = lineursxpt.ToNurbsCurve().Offset(Plane.WorldXY, t * 0.5, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp)[0];
            Curve curveoffsetx2 = lineursxpt.ToNurbsCurve().Offset(Plane.WorldXY, -t * 0.5, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp)[0];
            clist1.Add(curveoffsetx1);
            clist1.Add(curveoffsetx2);
            // The two end caps join matching ends of the offsets, so JoinCurves can close the four
            // pieces into one rectangle.
            Line linesj1 = new Line(curveoffsetx1.PointAtStart, curveoffsetx2.PointAtStart);
            Line linesj2 = new Line(curveoffsetx1.PointAtEnd, curveoffsetx2.PointAtEnd);
            clist1.Add(linesj1.ToNurbsCurve());
            clist1.Add(linesj2.ToNurbsCurve());
            // Only the first joined curve is kept. If the four pieces did not join, the indexing
            // would fail.
            Curve crosx = Curve.JoinCurves(clist1)[0];

            //generate the bar along y
            Point3d cpty1 = new Point3d(0, 0.4*y, 0);
            Point3d cpty2 = new Point3d(0, -0.4*y, 0);
            Line lineursypt = new Line(cpty1, cpty2);
            List<Curve> clist2 = new List<Curve>();
            Curve curveoffsety1 = lineursypt.ToNurbsCurve().Offset(Plane.WorldXY, t * 0.5, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp)[0];
            Curve curveoffsety2 = lineursypt.ToNurbsCurve().Offset(Plane.WorldXY, -t * 0.5, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp)[0];
            clist2.Add(curveoffsety1);
            clist2.Add(curveoffsety2);
            Line linesj3 = new Line(curveoffsety1.PointAtStart, curveoffsety2.PointAtStart);
            Line linesj4 = new Line(curveoffsety1.PointAtEnd, curveoffsety2.PointAtEnd);
            clist2.Add(linesj3.ToNurbsCurve());
            clist2.Add(linesj4.ToNurbsCurve());
            Curve crosy = Curve.JoinCurves(clist2)[0];
            //get boolean list
            List<Curve> clistBoolean = new List<Curve>();
            clistBoolean.Add(crosx);
            clistBoolean.Add(crosy);

            //boolean curve
            c = Curve.CreateBooleanUnion(clistBoolean, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)[0];

            //polyline curve
            Polyline crosP = new Polyline(new List<Point3d> { 

                curveoffsetx1.PointAtStart,//0
                curveoffsety2.PointAtStart,//1
                curveoffsety1.PointAtStart,//2
                curveoffsetx1.PointAtEnd,//3
                curveoffsetx2.PointAtEnd,//4
                curveoffsety1.PointAtEnd,//5
                curveoffsety2.PointAtEnd,//6
                curveoffsetx2.PointAtStart,//7
                curveoffsetx1.PointAtStart//0
            });
            // p skips the four inner corners where the bars cross, so it traces only the bar ends
            // in the order listed, returning to the first point.
            p = crosP.ToNurbsCurve();

        }

        /// <summary>
        /// Returns the surface frame at the middle of the first face's parameter domain. This is
        /// the parametric middle, which on a stretched surface need not be the area centroid.
        /// </summary>
        public static Plane GetBrepCenterPlane(Brep b) {
            BrepFace baseface = b.Faces[0];
            // This call and the SetDomain calls change b's first face in place, so the caller's
            // Brep is altered.
            baseface.ShrinkSurfaceToEdge();
            baseface.SetDomain(0, new Interval(0, 1));
            baseface.SetDomain(1, new Interval(0, 1));
            Plane outp;
            // The result of FrameAt is ignored. If it fails, outp is returned as the method left
            // it.
            baseface.FrameAt(0.5, 0.5, out outp);
            return outp;

        }
        /*其他*/

        /// <summary>
        /// 在给定 Mesh 表面上均匀（面积上均匀）撒出 N 个点。
        /// </summary>
        /// <param name="M">输入的 Mesh（会在内部 ConvertQuadsToTriangles）</param>
        /// <param name="N">期望的采样点数，函数不保证精确返回 N 个点，但返回值 >= N</param>
        /// <returns>撒出的点列表</returns>
        public static List<Point3d> RawPopulate(Rhino.Geometry.Mesh M, int N)
        {
            // 转为三角网
            var F = M.Faces;
            // The conversion acts on M's own face list, so the caller's mesh is changed. The face
            // indices used by PointAt below then refer to the triangulated faces.
            F.ConvertQuadsToTriangles();
            var V = M.Vertices;

            // 每个三角面的面积列表
            var areaList = new List<double>(F.Count);
            for (int i = 0; i < F.Count; i++)
            {
                var fi = F[i];
                double area = 0;
                // The triangle area is half the cross-product length of two edges from B. For
                // example, legs of 3 and 4 at a right angle give 6.
                if (fi.IsTriangle)
                {
                    var a = (Point3d)V[fi.A];
                    var b = (Point3d)V[fi.B];
                    var c = (Point3d)V[fi.C];
                    var u = a - b;
                    var v = c - b;
                    var cross = Vector3d.CrossProduct(u, v);
                    area = 0.5 * cross.Length;
                }
                else if (fi.IsQuad)
                {
                    // 如果在前面做过 ConvertQuadsToTriangles()，这里不一定会遇到四边面，保留以防万一
                    var a = (Point3d)V[fi.A];
                    var b = (Point3d)V[fi.B];
                    var c = (Point3d)V[fi.C];
                    var d = (Point3d)V[fi.D];
                    var u = a - b;
                    var v = c - b;
                    var w = a - d;
                    var x = c - d;
                    var c1 = Vector3d.CrossProduct(u, v);
                    var c2 = Vector3d.CrossProduct(w, x);
                    // A quad is split at the B–D diagonal into triangles ABC and ADC, and their
                    // areas are summed.
                    area = 0.5 * c1.Length + 0.5 * c2.Length;
                }
                areaList.Add(area);
            }

            // 随机数
            var random = new Random();
            // 结果点列
            var result = new List<Point3d>(N);

            // 平均面积份额
            double totalArea = 0.999999999 * AreaMassProperties.Compute(M, true, false, false, false).Area; // 加一点保险系数
            // Each point is assigned an equal share of the total area. Scaling the total down by a
            // tiny fraction makes the share slightly smaller, so rounding in the running sum does
            // not drop the final point. With N = 0 the share becomes infinite and no points are
            // produced.
            double avgArea = totalArea / N;

            // The carry-over area is what lets small faces add up to a point. For example, with
            // face areas 3, 1 and 2, N = 3 and a share of about 2, the faces get 1, 1 and 1
            // points, with carries of 1, 0 and about 0.
            double remainder = 0.0;
            for (int i = 0; i < F.Count; i++)
            {
                // (面积 + 余量) 除以“平均面积份额”，向下取整，看这个面能均分出多少点
                double n = Math.Floor((areaList[i] + remainder) / avgArea);
                // n may be zero for faces smaller than the remaining share, which then only add to
                // the carry.
                for (int j = 0; j < n; j++)
                {
                    // 用三个 [0,1) 随机数做加权比例，保证内部随机分布
                    // 用 ^1.5 可以让权重均值偏向大一些（避免全靠近面中心）；想更均匀就改成 1.0
                    double weightA = Math.Pow(random.NextDouble(), 1.5);
                    double weightB = Math.Pow(random.NextDouble(), 1.5);
                    double weightC = Math.Pow(random.NextDouble(), 1.5);
                    // Normalising the three weights makes them sum to 1, so they act as
                    // barycentric coordinates and every point falls inside the triangle.
                    double sum = weightA + weightB + weightC;

                    // 归一化成比例
                    double ratioA = weightA / sum;
                    double ratioB = weightB / sum;
                    double ratioC = weightC / sum;

                    // Rhino 的 mesh.PointAt 可以在第 i 个三角面上取参数点
                    // 这里最后一个参数 t=0 表示取 A-B-C 组合后的点
                    var pt = M.PointAt(i, ratioA, ratioB, ratioC, 0.0);

                    result.Add(pt);
                }

                // 把这个面没用完的面积带入下一个面
                remainder = areaList[i] + remainder - n * avgArea;
            }

            return result;
        }

        public static double Remap(double value, double from1, double to1, double from2, double to2)
        {
            // Linear map from one range to another, which can also invert the direction: Remap(5,
            // 0, 10, 1, 0) gives 0.5, and Remap(2, 0, 10, 1, 0) gives 0.8. The input range must
            // not be empty, or the division is by zero.
            return (value - from1) / (to1 - from1) * (to2 - from2) + from2;
        }

        public static List<Curve> splitCrvByCrvs(Curve targetCrv, List<Curve> cuttingCurves)
        {
            // 创建用于存储交点的列表
            List<double> intersectionParameters = new List<double>();

            // 遍历每条用于切割的曲线
            for (int i = 0; i < cuttingCurves.Count; i++)
            {
                Curve cuttingCurve = cuttingCurves[i];
                // The document tolerance is used both for intersection and for overlap detection.
                // Every cutter is tested against the same target, so the parameters from all
                // cutters collect into a single list.
                var events = Intersection.CurveCurve(targetCrv, cuttingCurve, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                // 将交点的参数值添加到列表中
                foreach (var e in events)
                {
                    // Only ParameterA, on the target curve, is kept. For an overlap event this is
                    // the overlap's start on the target.
                    intersectionParameters.Add(e.ParameterA);
                }
            }

            // 使用交点的参数值切割目标曲线
            return targetCrv.Split(intersectionParameters).ToList();
        }

        /// <summary>
        /// Greedy de-duplication: a point is kept only if it lies at least tolerance from every
        /// point kept before it. The result depends on input order and the cost is quadratic.
        /// </summary>
        public static List<Point3d> RemoveClosePoints(List<Point3d> points, double tolerance)
        {
            // 创建一个新的列表用于存储最终筛选后的点集
            List<Point3d> filteredPoints = new List<Point3d>();

            // 遍历输入的点集
            foreach (Point3d point in points)
            {
                // 检查是否已经存在足够接近的点
                bool isClose = false;
                foreach (Point3d filteredPoint in filteredPoints)
                {
                    // For example, with tolerance 1, the points 0, 0.5 and 1.2 on a line keep 0
                    // and 1.2. The point 1.2 is tested only against kept points, not against the
                    // dropped 0.5.
                    if (point.DistanceTo(filteredPoint) < tolerance)
                    {
                        isClose = true;
                        break;
                    }
                }

                // 如果不存在足够接近的点，则将当前点添加到筛选后的列表中
                if (!isClose)
                {
                    filteredPoints.Add(point);
                }
            }

            return filteredPoints;
        }

        /// <summary>
        /// Ranks the Breps by their distance to the point and returns the surface normal at the
        /// closest point on the nearest one.
        /// </summary>
        public static Vector3d FindNormalAtClosestBrep(Point3d point, List<Brep> breps)
        {
            if (breps == null || breps.Count == 0)
            {
                throw new ArgumentException("Brep 列表不能为空");
            }

            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            Vector3d normal = Vector3d.Unset; // 初始化返回的法线
            List<double> disList = new List<double>(); // 存储每个Brep的最小距离

            // 遍历所有Brep以找到最近的一个
            foreach (Brep brep in breps)
            {
                if (brep == null)
                {
                    // A null entry gets the maximum distance so it sorts last but still keeps its
                    // index aligned with breps.
                    disList.Add(double.MaxValue);
                    continue;
                }
                Point3d closestPt = brep.ClosestPoint(point);
                double dis = point.DistanceTo(closestPt);
                disList.Add(dis);
            }

            //get the sorted index
            int minIndex = Rs_Functions.SortList(disList);

            // 获取最近Brep上的点及其法线
            Brep closestBrep = breps[minIndex];
            // If every entry was null, the chosen one is null too, and the normal stays Unset.
            if (closestBrep != null && closestBrep.IsValid)
            {
                Point3d closestPtOnBrep;
                ComponentIndex ci;
                double s, t;
                Vector3d surfaceNormal;

                // The search is unlimited in distance, so the closest point is always looked for
                // on the chosen Brep, however far away it is.
                closestBrep.ClosestPoint(point, out closestPtOnBrep, out ci, out s, out t, double.MaxValue, out surfaceNormal);
                normal = surfaceNormal;
            }

            return normal;
        }

        /// <summary>
        /// Same ranking as the overload above, and the chosen Brep is also handed back, which may
        /// be null when every entry was null.
        /// </summary>
        public static Vector3d FindNormalAtClosestBrep(Point3d point, List<Brep> breps, out Brep closetBrep)
        {
            if (breps == null || breps.Count == 0)
            {
                throw new ArgumentException("Brep 列表不能为空");
            }

            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            Vector3d normal = Vector3d.Unset; // 初始化返回的法线
            List<double> disList = new List<double>(); // 存储每个Brep的最小距离

            // 遍历所有Brep以找到最近的一个
            foreach (Brep brep in breps)
            {
                if (brep == null)
                {
                    disList.Add(double.MaxValue);
                    continue;
                }
                Point3d closestPt = brep.ClosestPoint(point);
                double dis = point.DistanceTo(closestPt);
                disList.Add(dis);
            }

            //get the sorted index
            int minIndex = Rs_Functions.SortList(disList);

            // 获取最近Brep上的点及其法线
            closetBrep = breps[minIndex];
            // The out Brep is assigned before this check, so the caller receives it even when it
            // is invalid and the normal stays Unset.
            if (closetBrep != null && closetBrep.IsValid)
            {
                Point3d closestPtOnBrep;
                ComponentIndex ci;
                double s, t;
                Vector3d surfaceNormal;

                closetBrep.ClosestPoint(point, out closestPtOnBrep, out ci, out s, out t, double.MaxValue, out surfaceNormal);
                normal = surfaceNormal;
            }

            return normal;
        }

        /// <summary>
        /// 在两个拓扑一致 / Mesh 拓扑完全一样（顶点数量一样 & face 拓扑一样）
        /// 的 Mesh 之间做逐顶点线性插值，得到一个 “中间状态” Mesh 拓扑仍然一样。
        /// 插值参数 t=0 返回 meshA 的副本，t=1 返回 meshB 的副本，
        /// 0&lt;t&lt;1 时返回中间状态。
        /// </summary>
        public static Mesh RsTweenMesh(Mesh meshA, Mesh meshB, double t, double tol)
        {
            // Returns null rather than throwing on missing meshes or a topology mismatch. The tol
            // parameter is not read.
            if (meshA == null || meshB == null) return null;

            // 拓扑必须一致：顶点数量、面数量都要一样
            if (meshA.Vertices.Count != meshB.Vertices.Count) return null;
            if (meshA.Faces.Count != meshB.Faces.Count) return null;

            // 逐面检查拓扑是否相同
            for (int i = 0; i < meshA.Faces.Count; i++)
            {
                var fA = meshA.Faces[i];
                var fB = meshB.Faces[i];

                // Triangle-versus-quad type must match face by face, because a triangle and a quad
                // with the same first three indices would otherwise pass.
                if (fA.IsQuad != fB.IsQuad) return null; // 四边面/三角面类型必须一致

                if (fA.IsQuad)
                {
                    // 四边面：A,B,C,D 顶点索引完全一致
                    if (fA.A != fB.A || fA.B != fB.B || fA.C != fB.C || fA.D != fB.D)
                        return null;
                }
                else
                {
                    // 三角面：A,B,C 顶点索引完全一致
                    if (fA.A != fB.A || fA.B != fB.B || fA.C != fB.C)
                        return null;
                }
            }

            Mesh r = new Mesh();
            int vertexCount = meshA.Vertices.Count;

            // --- 1. 顶点插值 ---
            for (int i = 0; i < vertexCount; i++)
            {
                Point3f vA = meshA.Vertices[i];
                Point3f vB = meshB.Vertices[i];

                // Each coordinate is blended as A + (B − A)·t. Values of t outside 0 to 1
                // extrapolate past either mesh, for example t = 2 gives 2B − A.
                Point3f vInterp = new Point3f(
                    (float)(vA.X + (vB.X - vA.X) * t),
                    (float)(vA.Y + (vB.Y - vA.Y) * t),
                    (float)(vA.Z + (vB.Z - vA.Z) * t)
                );

                r.Vertices.Add(vInterp);
            }

            // --- 2. 拓扑（面）完全照搬 meshA ---
            for (int i = 0; i < meshA.Faces.Count; i++)
            {
                var fA = meshA.Faces[i];

                if (fA.IsQuad)
                {
                    // The faces index the new vertices directly, which works because vertex i of r
                    // was built from vertex i of both inputs.
                    r.Faces.AddFace(fA.A, fA.B, fA.C, fA.D);
                }
                else
                {
                    r.Faces.AddFace(fA.A, fA.B, fA.C);
                }
            }

            // --- 3. 纹理坐标（如果两个 Mesh 都有，就插值）---
            if (meshA.TextureCoordinates.Count == meshB.TextureCoordinates.Count &&
                meshA.TextureCoordinates.Count == vertexCount)
            {
                // Texture coordinates are blended only when both meshes carry exactly one per
                // vertex. Otherwise r is left without them.
                for (int i = 0; i < vertexCount; i++)
                {
                    var uvA = meshA.TextureCoordinates[i];
                    var uvB = meshB.TextureCoordinates[i];

                    float u = (float)(uvA.X + (uvB.X - uvA.X) * t);
                    float v = (float)(uvA.Y + (uvB.Y - uvA.Y) * t);

                    r.TextureCoordinates.Add(u, v);
                }
            }

            // --- 4. 顶点颜色（如果两个 Mesh 都有，就插值）---
            if (meshA.VertexColors.Count == meshB.VertexColors.Count &&
                meshA.VertexColors.Count == vertexCount)
            {
                for (int i = 0; i < vertexCount; i++)
                {
                    Color cA = meshA.VertexColors[i];
                    Color cB = meshB.VertexColors[i];

                    // For t between 0 and 1 each channel stays between its endpoints, and the byte
                    // cast truncates. For example, 100 to 200 at t = 0.25 gives 125, and at t =
                    // 0.33 gives 133.
                    byte r1 = (byte)(cA.R + (cB.R - cA.R) * t);
                    byte g1 = (byte)(cA.G + (cB.G - cA.G) * t);
                    byte b1 = (byte)(cA.B + (cB.B - cA.B) * t);
                    byte a1 = (byte)(cA.A + (cB.A - cA.A) * t);

                    r.VertexColors.Add(Color.FromArgb(a1, r1, g1, b1));
                }
            }

            // --- 5. 顶点法线：优先插值，如果不一样就自己算一次 ---
            if (meshA.Normals.Count == meshB.Normals.Count &&
                meshA.Normals.Count == vertexCount)
            {
                // Setting Count first sizes the list, so the indexed writes below have slots to
                // fill.
                r.Normals.Count = vertexCount; // 预分配

                for (int i = 0; i < vertexCount; i++)
                {
                    Vector3f nA = meshA.Normals[i];
                    Vector3f nB = meshB.Normals[i];

                    float x = (float)(nA.X + (nB.X - nA.X) * t);
                    float y = (float)(nA.Y + (nB.Y - nA.Y) * t);
                    float z = (float)(nA.Z + (nB.Z - nA.Z) * t);

                    Vector3f nInterp = new Vector3f(x, y, z);
                    // A blend of two unit normals is shorter than unit. For example, perpendicular
                    // normals at t = 0.5 have length about 0.707, so they are rescaled.
                    nInterp.Unitize();
                    r.Normals[i] = nInterp;
                }
            }
            else
            {
                // 没有顶点法线或不匹配 → 自己重新算
                r.Normals.ComputeNormals();
            }

            // 面法线总是自己算，避免不一致导致显示异常
            r.FaceNormals.ComputeFaceNormals();

            // Compact removes unused vertices and bad faces after construction.
            r.Compact();
            return r;
        }

        // remap crv T value based on attractor point and panels
        public static List<double> attractorCrvRemapTVaule(List<Curve> attractorCrvs, Curve remapCrv, List<Brep> panelBreps, double tol)
        {
            // The remap curve is flattened onto world XY and its domain set to 0 to 1 on the
            // caller's own object. It then serves as a graph of output against input inside its
            // bounding box.
            remapCrv.Transform(Transform.PlanarProjection(Plane.WorldXY));
            remapCrv.Domain = new Interval(0, 1);
            var bbox = remapCrv.GetBoundingBox(true);

            // Edge 0 of the box runs along X from the minimum corner, and edge 1 runs along Y.
            // Inputs are read along the first edge and outputs measured along the second.
            var Xline = bbox.GetEdges()[0];
            var Yline = bbox.GetEdges()[1];

            List<double> disList = new List<double>();

            //末变换参数值到0~1
            List<Point3d> ptCenPtList = new List<Point3d>();
            for (int i = 0; i < panelBreps.Count; i++)
            {
                // Each panel is represented by its area centroid.
                Point3d cenpt = AreaMassProperties.Compute(panelBreps[i]).Centroid;
                ptCenPtList.Add(cenpt);

                double dis = double.MaxValue;
                // Only the smallest distance to any attractor curve is kept. With no attractor
                // curves it stays at the maximum double.
                for (int j = 0; j < attractorCrvs.Count; j++)
                {
                    double t;
                    attractorCrvs[j].ClosestPoint(cenpt, out t);
                    Point3d closetPt = attractorCrvs[j].PointAt(t);
                    double d = closetPt.DistanceTo(cenpt);
                    if (d < dis)
                    {
                        dis = d;
                    }
                }
                disList.Add(dis);
            }

            //disNmz
            List<double> disNmzList = new List<double>();
            for (int i = 0; i < disList.Count; i++)
            {
                // The nearest panel maps to 1 and the farthest to 0. If all distances are equal,
                // every panel gets the middle value 0.5.
                double d_n = disList.Max() > disList.Min() ? Remap(disList[i], disList.Min(), disList.Max(), 1, 0) : 0.5;
                disNmzList.Add(d_n);
            }

            //get the t value
            List<double> tValueList = new List<double>();
            for (int i = 0; i < disNmzList.Count; i++)
            {
                double T = disNmzList[i];
                // For example, a remap curve that is a straight diagonal from (0,0) to (10,10),
                // with T = 0.3, gives mapPt at X = 3. The vertical line then meets the curve at Y
                // = 3, and the output is 0.3.
                Point3d mapPt = Xline.PointAt(T);
                // The line starts on the bottom edge of the box and runs in +Y for twice the curve
                // length, which covers the box height.
                Line ytem = new Line(mapPt, Vector3d.YAxis, remapCrv.GetLength() * 2);
                // Only the first intersection is read. The curve must therefore be crossed by
                // every vertical line inside its box, or the indexing throws.
                var X = Intersection.CurveLine(remapCrv, ytem, tol, tol)[0];
                Point3d closetPt1 = X.PointA;

                Point3d ptLoc1 = Yline.ToNurbsCurve().PointAtStart;
                Point3d ptLoc2 = Yline.ToNurbsCurve().PointAtEnd;

                // The hit's height becomes a fraction of the box height, from 0 at the bottom edge
                // to 1 at the top.
                double pT = (closetPt1.Y - ptLoc1.Y) / (ptLoc2.Y - ptLoc1.Y);
                tValueList.Add(pT);
            }

            return tValueList;

        }


        // remap crv T value based on attractor point and mesh
        public static List<double> attractorCrvRemapTVaule(List<Curve> attractorCrvs, Curve remapCrv, Mesh targetMesh, double tol)
        {
            // This overload repeats the panel version, including the flattening and
            // reparameterising of remapCrv. The only difference is that each mesh face stands in
            // for a panel.
            remapCrv.Transform(Transform.PlanarProjection(Plane.WorldXY));
            remapCrv.Domain = new Interval(0, 1);
            var bbox = remapCrv.GetBoundingBox(true);

            var Xline = bbox.GetEdges()[0];
            var Yline = bbox.GetEdges()[1];

            List<double> disList = new List<double>();

            //末变换参数值到0~1
            List<Point3d> ptCenPtList = new List<Point3d>();
            for (int i = 0; i < targetMesh.Faces.Count; i++)
            {
                // Each face is copied into its own one-face mesh, so AreaMassProperties gives that
                // face's centroid and not the whole mesh's.
                Mesh newPanel = new Mesh();
                // 取出第 i 个面
                MeshFace face = targetMesh.Faces[i];

                // 依旧先把原面的顶点放到电脸“副本”里：
                // 注意这里要先把面的顶点创建到 newPanel 里，保证后续面的顶点索引是正确的

                // 先把这个面的 3 或 4 个顶点加到副本里
                Point3f[] pts = new Point3f[face.IsTriangle ? 3 : 4];
                pts[0] = targetMesh.Vertices[face.A];
                pts[1] = targetMesh.Vertices[face.B];
                pts[2] = targetMesh.Vertices[face.C];
                if (!face.IsTriangle) pts[3] = targetMesh.Vertices[face.D];

                // 给这些顶点在副本里建立索引（简化写法：一个一个加）
                int[] idx = new int[pts.Length];
                for (int k = 0; k < pts.Length; k++)
                {
                    idx[k] = newPanel.Vertices.Add(pts[k]);
                }
                // 现在把这个面建立起来（只有一个面，所以索引就是 0,1,2(,3) 重新映射到副本的索引）
                if (face.IsTriangle)
                {
                    newPanel.Faces.AddFace(idx[0], idx[1], idx[2]);
                }
                else
                {
                    newPanel.Faces.AddFace(idx[0], idx[1], idx[2], idx[3]);
                }

                var meshCent = AreaMassProperties.Compute(newPanel).Centroid;
                ptCenPtList.Add(meshCent);

                double dis = double.MaxValue;
                for (int j = 0; j < attractorCrvs.Count; j++)
                {
                    double t;
                    attractorCrvs[j].ClosestPoint(meshCent, out t);
                    Point3d closetPt = attractorCrvs[j].PointAt(t);
                    double d = closetPt.DistanceTo(meshCent);
                    if (d < dis)
                    {
                        dis = d;
                    }
                }
                disList.Add(dis);
            
            
            }

            //disNmz
            List<double> disNmzList = new List<double>();
            for (int i = 0; i < disList.Count; i++)
            {
                // For example, face distances 2, 5 and 8 map to 1, 0.5 and 0.
                double d_n = disList.Max() > disList.Min() ? Remap(disList[i], disList.Min(), disList.Max(), 1, 0) : 0.5;
                disNmzList.Add(d_n);
            }

            //get the t value
            List<double> tValueList = new List<double>();
            for (int i = 0; i < disNmzList.Count; i++)
            {
                double T = disNmzList[i];
                Point3d mapPt = Xline.PointAt(T);
                Line ytem = new Line(mapPt, Vector3d.YAxis, remapCrv.GetLength() * 2);
                // As in the panel version, the first intersection is taken and its Y fraction
                // within the box is returned.
                var X = Intersection.CurveLine(remapCrv, ytem, tol, tol)[0];
                Point3d closetPt1 = X.PointA;

                Point3d ptLoc1 = Yline.ToNurbsCurve().PointAtStart;
                Point3d ptLoc2 = Yline.ToNurbsCurve().PointAtEnd;

                double pT = (closetPt1.Y - ptLoc1.Y) / (ptLoc2.Y - ptLoc1.Y);
                tValueList.Add(pT);
            }

            return tValueList;

        }

        /// <summary>
        /// 依据顶点的 Value 列表生成一个渐变着色的 Mesh。
        /// - 如果未提供 <paramref name="vauleList"/> 或长度不匹配，则默认使用 m.Vertices.Z（顶点 Z 值）。
        /// - 颜色被归一化到 [min(values), max(values)] 区间，并通过分段线性插值映射到 <paramref name="colors"/>。
        /// </summary>
        /// <param name="m">输入 Mesh。</param>
        /// <param name="vauleList">可选，顶点值序列；若为 null 或长度不匹配，将回退到 m.Vertices[i].Z。</param>
        /// <param name="colors">渐变色带（下限→上限，至少 2 种颜色）。</param>
        /// <returns>写入 VertexColors 的新 Mesh（不修改原始 Mesh）。</returns>
        public static Mesh ShadeMeshByVaule(Mesh m, List<double> vauleList, IList<Color> colors)
        {
            // Builds per-vertex colours on a copy of the mesh, working from the values to their
            // range, then to a 0–1 parameter, then through LerpColor.
            if (m == null)
                return null;

            // 复制网格，避免修改原始数据
            Mesh result = m.DuplicateMesh();

            int vertexCount = result.Vertices.Count;
            if (vertexCount == 0)
                return result;

            // 1) 计算归一化所用的值序列（优先用传入的 values；否则默认用顶点 Z）
            List<double> valueForNorm;
            if (vauleList != null && vauleList.Count == vertexCount)
            {
                valueForNorm = new List<double>(vauleList);
            }
            else
            {
                // 使用顶点 Z 作为归一化依据
                valueForNorm = new List<double>(vertexCount);
                for (int i = 0; i < vertexCount; i++)
                    valueForNorm.Add(result.Vertices[i].Z);
            }

            // 2) 求范围
            double min = valueForNorm.Min();
            double max = valueForNorm.Max();
            double range = max - min;
            // When all values are equal, range becomes 1 and every t is 0, so the whole mesh takes
            // the first colour.
            if (Math.Abs(range) < 1e-12)
            {
                // 所有值相同：避免除零，给个最小可见范围
                range = 1.0;
            }

            // 3) 生成顶点色
            result.VertexColors.Clear();
            for (int i = 0; i < vertexCount; i++)
            {
                // 归一化到 [0,1]
                double t = (valueForNorm[i] - min) / range;
                // For example, values 0, 5 and 10 give t of 0, 0.5 and 1.
                t = Math.Max(0.0, Math.Min(1.0, t));

                // The default easing is applied, so colours change more slowly near each key
                // colour than midway between them.
                Color c = LerpColor(colors, t);
                result.VertexColors.Add(c);
            }

            // 可选：更新法线让着色视觉更平滑（不影响顶点色数据）
            result.Normals.ComputeNormals();
            result.Compact();

            return result;
        }

        /// <summary>
        /// 在给定颜色带上做分段线性插值（可选带缓动）。
        /// </summary>
        /// <param name="colors">颜色带：下限→上限，至少 2 种颜色。</param>
        /// <param name="t">归一化参数：0=下限颜色，1=上限颜色。</param>
        /// <param name="useEasing">是否使用缓动（先减速再加速，显示更自然）。</param>
        /// <returns>插值得到的颜色（含 Alpha）。</returns>
        public static Color LerpColor(IList<Color> colors, double t, bool useEasing = true)
        {
            // Places t on a band of colours.count − 1 equal segments and blends the two key
            // colours that bound its segment.
            if (colors == null || colors.Count < 2)
                throw new ArgumentException("colors 至少需要两个颜色。");

            // 边界夹紧
            if (t <= 0.0) return colors[0];
            if (t >= 1.0) return colors[colors.Count - 1];

            // 1) 定位所在区间
            // n 个关键点 => n-1 个分段
            double segCountD = (double)(colors.Count - 1);
            // For example, with three colours and t = 0.6, seg is 1.2, so i = 1 and localT = 0.2.
            // The easing turns that into 0.104, giving a colour close to colours[1].
            double seg = t * segCountD;                 // [0, n-1)
            int i = (int)Math.Floor(seg);               // 区间索引 0..(n-2)
            double localT = seg - i;                    // [0,1) 段内归一化参数

            // 边界处理（浮点精度保护）
            if (i < 0) { i = 0; localT = 0.0; }
            // This guard covers seg landing on the last key after rounding, and blends fully to
            // the final colour.
            if (i >= colors.Count - 1) { i = colors.Count - 2; localT = 1.0; }

            // 2) 可选缓动（减速-加速过渡），Smoothstep：t*t*(3-2t)
            if (useEasing)
                localT = SmoothStep(localT);

            // 3) 逐通道线性插值（A/R/G/B）
            Color a = colors[i];
            Color b = colors[i + 1];

            // Alpha is blended as well, so a band with transparent keys yields transparent vertex
            // colours.
            int aInner = LerpInt(a.A, b.A, localT);
            int r = LerpInt(a.R, b.R, localT);
            int g = LerpInt(a.G, b.G, localT);
            int bl = LerpInt(a.B, b.B, localT);

            return Color.FromArgb(aInner, r, g, bl);
        }

        /// <summary>
        /// 平滑步进（缓动）函数：先减速再加速的过渡（S 曲线）。
        /// </summary>
        /// <param name="t">[0,1] 区间内的线性比例。</param>
        private static double SmoothStep(double t)
        {
            // The curve gives 0 at t = 0, 0.5 at t = 0.5 and 1 at t = 1, with zero slope at both
            // ends.
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>
        /// 线性插值两个 byte 通道，并夹紧到 [0,255]。
        /// </summary>
        private static int LerpInt(int a, int b, double t)
        {
            // a,b 为 0..255
            double v = a + (b - a) * t;
            // For example, a = 100, b = 200 and t = 0.104 give 110.4, which rounds to 110.
            return ClampToByte(v);
        }

        /// <summary>
        /// 把 double 夹紧到 [0,255] 并四舍五入为 int。
        /// </summary>
        private static int ClampToByte(double v)
        {
            if (v <= 0) return 0;
            if (v >= 255) return 255;
            // Math.Round uses banker's rounding here, so 126.5 becomes 126 and 127.5 becomes 128.
            return (int)Math.Round(v);
        }

        // 优先用 BIOS 系列号；失败则逐级回退
        public static string GetMachineSerial()
        {
            // 1) 首选 BIOS 序列号：加入“黑名单”过滤，防止厂商填通用字符
            try
            {
                // Every path returns a 64-character lowercase hex SHA-256. Any failure of a
                // hardware query is swallowed and falls through to the next source, ending with
                // the local token file.
                using (var s = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (System.Management.ManagementBaseObject o in s.Get())
                    {
                        // A missing property becomes an empty string, which IsValidHardwareId
                        // rejects.
                        string raw = (((System.Management.ManagementObject)o)["SerialNumber"] ?? "").ToString().Trim();
                        if (IsValidHardwareId(raw))
                        {
                            return ComputeSha256(raw);
                        }
                    }
                }
            }
            catch { }

            // 2) 回退：BIOS UUID（虚拟机/部分笔记本也有）
            try
            {
                // A UUID must also be 36 characters long, the canonical hyphenated GUID form, to
                // be accepted.
                using (var s = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (System.Management.ManagementBaseObject o in s.Get())
                    {
                        string uuid = (((System.Management.ManagementObject)o)["UUID"] ?? "").ToString().Trim();
                        // 虚拟机的BIOS UUID也是随机的且唯一
                        if (IsValidHardwareId(uuid) && uuid.Length == 36)
                        {
                            return ComputeSha256(uuid);
                        }
                    }
                }
            }
            catch { }

            // 3) 兜底：使用用户文件夹下的持久化 GUID
            string localId = GetOrCreateLocalGuid();
            // The prefix makes the hashed input differ from a bare GUID, so the local token hashes
            // differently from a hardware UUID with the same text.
            return ComputeSha256("LOCAL-" + localId);
        }

        /// <summary>
        /// 检查硬件 ID 是否有效（非厂商通用字符、非重复字符）
        /// </summary>
        private static bool IsValidHardwareId(string id)
        {
            // Ids of four characters or fewer are rejected outright.
            if (string.IsNullOrEmpty(id) || id.Length <= 4) return false;

            // 扩充的厂商 / OEM 通用黑名单 (包含全小写方便匹配)
            string[] badWords = {
        "to be filled by o.e.m.", "system serial number", "default string",
        "default", "none", "00000000", "12345678", "fuck", "na"
    };

            // The words are matched as substrings of the lowercased id, so any id that contains a
            // listed word anywhere is rejected. After that, an id made entirely of one repeated
            // character is rejected as well.
            string lowerId = id.ToLowerInvariant();

            // 检查是否包含黑名单关键词
            if (badWords.Any(bad => lowerId.Contains(bad)))
            {
                return false;
            }

            // 检查是否为单一字符重复构成，例如 "OOOOOOOO" 或 "--------" 或 "xxxxxxxx"
            if (lowerId.Distinct().Count() == 1)
            {
                return false;
            }

            return true; // 通过所有测试，是一个合法的序列号
        }

        /// <summary>
        /// 在 %AppData%\RenmeTor 下维护一个随机 GUID，实际相当于“本机种子”
        /// </summary>
        private static string GetOrCreateLocalGuid()
        {
            // A random GUID is created once and stored in a file in a subfolder of the roaming
            // application-data folder. Later calls return that file's text exactly as stored,
            // untrimmed.
            try
            {
                string appData = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "RenmeTor");
                string idFile = System.IO.Path.Combine(appData, "device_token.dat");

                if (!System.IO.Directory.Exists(appData))
                    System.IO.Directory.CreateDirectory(appData);

                // An existing file is trusted as-is, so its contents, even if empty, feed the hash
                // from then on.
                if (System.IO.File.Exists(idFile))
                    return System.IO.File.ReadAllText(idFile);

                string guid = System.Guid.NewGuid().ToString();
                System.IO.File.WriteAllText(idFile, guid);
                return guid;
            }
            catch
            {
                // 连文件都写不了基本可以认为环境已经不可用
                return System.Environment.MachineName + System.Environment.UserName;
            }
        }

        /// <summary>
        /// 计算 SHA256 并转成小写十六进制字符串
        /// </summary>
        private static string ComputeSha256(string input)
        {
            // Hashes the UTF-8 bytes of the input.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(input);
                byte[] hash = sha.ComputeHash(bytes);
                // BitConverter yields pairs such as "AB-CD". Removing the dashes and lowercasing
                // gives 64 hex characters.
                return System.BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        public static double ConvertFromMeters(double meters)
        {
            // The scale runs from metres to the document's model units. For example, a millimetre
            // model turns 2.5 into 2500.
            double scale = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
            return meters * scale;
        }

        /// <summary>
        /// Pairs a face centroid with the face's original index, so the index survives the bubble
        /// sort.
        /// </summary>
        private class PointIndex
        {
            public Point3d pt;
            public int index;
        }

        /// <summary>
        /// Pairs a value with its original position, so the SortList overloads can report where
        /// each sorted value came from.
        /// </summary>
        private class ValueIndex
        {
            public double va;
            public int index;
        }
    }

}
