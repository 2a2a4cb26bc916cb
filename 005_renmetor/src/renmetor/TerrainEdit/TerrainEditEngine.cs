/*
 * Edits a terrain mesh in two ways: it punches a hole with walls and a floor beneath a closed
 * curve, and it cuts and fills so the ground inside closed curves sits on a target height and
 * blends back to the original terrain at a limited slope. Both operations work on a duplicate of
 * the input mesh and on curves projected to world XY polylines. Each operation runs a chain of
 * split or cut, band refinement, edge flipping and height steps, paced by face and millisecond
 * budgets. The caller's mesh reference is replaced only when the operation succeeds. The hole path
 * reads the cut rim back from the mesh, optionally lowers a mouth around it, builds a
 * wall-and-floor shell from that rim and welds the shell onto the terrain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MyAiRenderPlugin;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using RenmeTor.TerrainEdit.Geometry;
using RenmeTor.TerrainEdit.Geometry.MeshSplit;
using RenmeTor.TerrainEdit.Geometry.Remesh;
using RenmeTor.TerrainEdit.Geometry.Spatial;
using RenmeTor.TerrainEdit.Geometry.Triangulation;

namespace RenmeTor.TerrainEdit
{
    /// <summary>
    /// Stateless: every member is static and the class declares no fields, so each call depends
    /// only on its arguments and on the duplicates it makes.
    /// </summary>
    internal static class TerrainEditEngine
    {
        /// <summary>
        /// Returns false and leaves the caller's reference untouched on every failure; the input
        /// mesh object itself is never edited, and mesh is reassigned only at the very end to a
        /// newly assembled mesh.
        /// </summary>
        public static bool TryApplyHole(
            ref Mesh mesh,
            Curve boundaryCurve,
            double holeDepth,
            double tolerance)
        {
            if (mesh == null || boundaryCurve == null)
            {
                return false;
            }

            // A depth of zero passes this check but is then refused by the next one for any
            // non-negative tolerance.
            if (holeDepth < 0)
            {
                RhinoApp.WriteLine(T("HoleDepth 不能为负数。", "HoleDepth cannot be negative."));
                return false;
            }

            // The depth must exceed twice the tolerance: with tolerance 0.01, a depth of 0.02 is
            // refused and 0.021 is accepted.
            if (holeDepth <= tolerance * 2)
            {
                RhinoApp.WriteLine(T("HoleDepth 太小，无法生成洞壁和洞底。", "HoleDepth is too small to build walls and bottom."));
                return false;
            }

            // Produces a duplicate of the input mesh, a copy of the curve flattened to world XY,
            // and its 2D polyline, which is closed with its last point repeating the first.
            if (!TryCreateWorkContext(
                    mesh,
                    boundaryCurve,
                    tolerance,
                    out Transform toLocal,
                    out Transform toWorld,
                    out Mesh localMesh,
                    out Curve boundary2d,
                    out List<Point2d> boundaryPolyline2d))
            {
                RhinoApp.WriteLine(T("Hole：无法建立工作平面或曲线无效。", "Hole: failed to build work plane or curve is invalid."));
                return false;
            }

            // Hole always passes one loop, so the budget is the face-count tier alone (500, 900,
            // 1400 or 2000 ms), capped here at 900; a 100,000-face mesh would get 1400 and is cut
            // down to 900.
            int timeBudgetMs = Math.Min(900, GetDefaultTimeBudgetMs(localMesh!, loopCount: 1));
            // Face cap for refinement: the larger of three times the input count and the input
            // count plus 20,000, never above 250,000. For 10,000 faces that is 30,000; for 100,000
            // faces, 300,000 is capped to 250,000.
            int defaultFaceBudget = GetDefaultFaceBudget(localMesh!);
            // This stopwatch is shared by the split and the first band refinement, so both draw
            // from one budget; later refinements start their own stopwatches with small fixed
            // budgets.
            var stopwatch = Stopwatch.StartNew();

            LogHelper.Debug($"[TerrainEdit] Hole start: faces={localMesh!.Faces.Count}, budgetFaces={defaultFaceBudget}, timeBudgetMs={timeBudgetMs}, tol={tolerance:g6}, depth={holeDepth:g6}");

            LogHelper.Debug(
                $"[TerrainEdit] Hole split(cut+classify) start: faces={localMesh.Faces.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");
            // Cuts the duplicate along the boundary polyline into the two out meshes; the
            // stopwatch and budget let the splitter stop instead of running on.
            if (!CurveMeshSplitter2_5D.TrySplit(
                    localMesh,
                    boundaryPolyline2d!,
                    tolerance,
                    stopwatch,
                    timeBudgetMs,
                    out Mesh inside,
                    out Mesh outside))
            {
                RhinoApp.WriteLine(T("Hole：约束切割/分割失败或超时。", "Hole: split/cut failed or timed out."));
                LogHelper.Debug($"[TerrainEdit] Hole split(cut+classify) failed: faces={localMesh.Faces.Count}, verts={localMesh.Vertices.Count}, tol={tolerance:g6}, elapsedMs={stopwatch.ElapsedMilliseconds}");
                return false;
            }

            // Both parts must have faces: a curve that misses the mesh or encloses all of it
            // leaves one side empty, and then there is no rim to hang walls from.
            if (inside == null || outside == null || inside.Faces.Count == 0 || outside.Faces.Count == 0)
            {
                RhinoApp.WriteLine(T("Hole：曲线分割 Mesh 失败。", "Hole: failed to split mesh by boundary curve."));
                LogHelper.Debug($"[TerrainEdit] Hole split empty: insideFaces={inside?.Faces.Count ?? 0}, outsideFaces={outside?.Faces.Count ?? 0}, elapsedMs={stopwatch.ElapsedMilliseconds}");
                return false;
            }

            LogHelper.Debug(
                $"[TerrainEdit] Hole split(cut+classify) ok: insideFaces={inside.Faces.Count}, outsideFaces={outside.Faces.Count}, outsideVerts={outside.Vertices.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");

            // bandWidth scales with the outside part: a 512-unit diagonal gives 512/256 = 2, above
            // the 0.1 floor for tolerance 0.01. An invalid box falls back to 50 tolerances.
            BoundingBox outsideBbox = outside.GetBoundingBox(true);
            double outsideBboxDiagonal = outsideBbox.IsValid ? outsideBbox.Diagonal.Length : 0.0;
            double bandWidth = Math.Max(tolerance * 10.0, outsideBboxDiagonal > 0 ? outsideBboxDiagonal / 256.0 : tolerance * 50.0);

            // Query radii grow with depth: with tolerance 0.01 and depth 5, vertexQueryRadius =
            // max(0.8, 4) = 4, and edgeQueryRadius = max(max(0.8, 2 × bandWidth), 4), which is 4
            // when bandWidth is 2.
            double vertexQueryRadius = Math.Max(tolerance * 80.0, holeDepth * 0.8);
            double edgeQueryRadius = Math.Max(Math.Max(tolerance * 80.0, bandWidth * 2.0), vertexQueryRadius);

            // A single loop describing the refinement band around the boundary; its width is the
            // edge query radius, and the height fields stay at zero with plane height off.
            var loops = new List<Loop2dContext>
            {
                new Loop2dContext
                {
                    Polyline2d = boundaryPolyline2d!,
                    Width = edgeQueryRadius,
                    ZTarget = 0.0,
                    UsePlaneHeight = false
                }
            };

            LogHelper.Debug($"[TerrainEdit] Hole refine band start: faces={outside.Faces.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");
            // Refines only the outside part, restricted to the band around the boundary and to the
            // face budget, so that the edges along the future rim are short before the rim is read
            // back.
            BandCdtLikeRefiner.RefineInPlace(
                outside,
                loops,
                tolerance: tolerance,
                maxFaces: defaultFaceBudget,
                stopwatch: stopwatch,
                timeBudgetMs: timeBudgetMs,
                restrictToBand: true);
            LogHelper.Debug($"[TerrainEdit] Hole refine band done: faces={outside.Faces.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");

            // Refining the inside part is best effort: it has its own 140 ms stopwatch and a face
            // cap of its current count plus 5,000 (or the default budget if smaller), and any
            // exception is swallowed.
            try
            {
                if (inside != null && inside.IsValid && inside.Faces.Count > 0)
                {
                    var insideStopwatch = Stopwatch.StartNew();
                    BandCdtLikeRefiner.RefineInPlace(
                        inside,
                        loops,
                        tolerance: tolerance,
                        maxFaces: Math.Min(defaultFaceBudget, inside.Faces.Count + 5000),
                        stopwatch: insideStopwatch,
                        timeBudgetMs: 140,
                        restrictToBand: true);
                }
            }
            catch
            {
                // no-op
            }

            // The grid is built over the refined outside part, so it has to come after refinement;
            // only the fallback rim extraction below reads it, but the hole still aborts if the
            // grid cannot be made.
            if (!TryBuildVertexGridForBoundary(outside, boundaryPolyline2d!, tolerance, edgeQueryRadius, out PointGridIndex2d? outsideVertexGrid) || outsideVertexGrid == null)
            {
                RhinoApp.WriteLine(T("Hole：无法构建顶点索引（为避免破坏网格已中止）。", "Hole: failed to build vertex index (aborted)."));
                LogHelper.Debug($"[TerrainEdit] Hole vertexGrid build failed: outsideFaces={outside.Faces.Count}, outsideVerts={outside.Vertices.Count}, tol={tolerance:g6}");
                return false;
            }

            LogHelper.Debug($"[TerrainEdit] Hole rim start: outsideFaces={outside.Faces.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");
            // First choice: trace the rim as a closed chain of naked topology edges lying on the
            // boundary polyline, which yields the cut edges in walk order.
            bool ok = TryExtractRimFromMeshByConstraintTopoEdges(outside, boundaryPolyline2d!, tolerance, out List<Point3d> rimTop3d, out double rmsDist);
            if (!ok)
            {
                // Fallback when no such chain is found: collect mesh vertices within two
                // tolerances of each boundary segment, ordered along the segments.
                ok = TryExtractRimFromMeshByBoundaryPolyline(outside, boundaryPolyline2d!, tolerance, outsideVertexGrid, out rimTop3d, out rmsDist);
                if (ok)
                {
                    LogHelper.Debug($"[TerrainEdit] Hole rim(fallback-vertices) ok: rimPts={rimTop3d.Count}, rmsDist={rmsDist:g6}, elapsedMs={stopwatch.ElapsedMilliseconds}");
                }
            }

            // Three points is the smallest closed ring; with fewer there is nothing to build walls
            // from, and the mesh is left unchanged.
            if (!ok || rimTop3d == null || rimTop3d.Count < 3)
            {
                RhinoApp.WriteLine(T("Hole：无法提取可靠的洞口边界。", "Hole: failed to extract a reliable rim."));
                LogHelper.Debug($"[TerrainEdit] Hole rim extract failed: ok={ok}, rimPts={rimTop3d?.Count ?? 0}, rmsDist={rmsDist:g6}, elapsedMs={stopwatch.ElapsedMilliseconds}");
                return false;
            }

            // A closed 2D copy of the extracted rim; the later rim band and mouth steps use it in
            // place of the input curve, because it follows the mesh boundary that now exists. A
            // count of four means three distinct points plus the closing one.
            List<Point2d>? rimPolyline2d = BuildClosedPolyline2dFromRim(rimTop3d, tolerance);
            // workingMesh is the same object as outside, not a copy, so the in-place refinement,
            // mouth lowering and vertex snapping applied to outside below all end up in the
            // result.
            Mesh workingMesh = outside;
            // The wall top defaults to the extracted rim; the mouth step may replace it with the
            // lowered boundary loop.
            List<Point3d> wallRimTop3d = rimTop3d;
            if (rimPolyline2d != null && rimPolyline2d.Count >= 4)
            {
                try
                {
                    // Band width is the value MetersToModelLength returns for 3.0, raised to at
                    // least 80 tolerances (0.8 for tolerance 0.01).
                    double rimBandWidth = Shared.RhinoDocUnitHelper.MetersToModelLength(3.0, null);
                    if (rimBandWidth < tolerance * 80.0)
                    {
                        rimBandWidth = tolerance * 80.0;
                    }

                    var rimLoops = new List<Loop2dContext>
                    {
                        new Loop2dContext
                        {
                            Polyline2d = rimPolyline2d,
                            Width = rimBandWidth,
                            ZTarget = 0.0,
                            UsePlaneHeight = false
                        }
                    };

                    var rimStopwatch = Stopwatch.StartNew();
                    // Face cap for this pass: the current outside count plus 15,000, or the
                    // default budget if smaller; the pass runs under its own 160 ms stopwatch.
                    int rimMaxFaces = Math.Min(defaultFaceBudget, outside.Faces.Count + 15000);
                    LogHelper.Debug($"[TerrainEdit] Hole refine rim start: faces={outside.Faces.Count}, width={rimBandWidth:g6}, maxFaces={rimMaxFaces}, elapsedMs={stopwatch.ElapsedMilliseconds}");
                    BandCdtLikeRefiner.RefineInPlace(
                        outside,
                        rimLoops,
                        tolerance: tolerance,
                        maxFaces: rimMaxFaces,
                        stopwatch: rimStopwatch,
                        timeBudgetMs: 160,
                        restrictToBand: true);
                    LogHelper.Debug($"[TerrainEdit] Hole refine rim done: faces={outside.Faces.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");
                }
                catch
                {
                    // no-op
                }

                // tan 45° is 1 up to rounding; the guard keeps a slope of exactly 1 should the
                // value ever come out non-positive or non-finite.
                double tan45 = Math.Tan(RhinoMath.ToRadians(45.0));
                if (tan45 <= 0 || double.IsNaN(tan45) || double.IsInfinity(tan45))
                {
                    tan45 = 1.0;
                }

                // The mouth drop is the smaller of 45% of the hole depth and 95% of the height
                // reachable at slope tan45 across the mouth width. With a width value of 15 and
                // depth 10: min(4.5, 14.25) = 4.5.
                double mouthWidthOut = Shared.RhinoDocUnitHelper.MetersToModelLength(15.0, null);
                double mouthRimDrop = Math.Min(holeDepth * 0.45, mouthWidthOut * tan45 * 0.95);
                // The whole transition is skipped when the width or the drop is within a few
                // tolerances; the wall then starts at the unlowered rim.
                if (mouthWidthOut > tolerance * 4.0 && mouthRimDrop > tolerance * 2.0)
                {
                    try
                    {
                        // Grid width is at least 60 tolerances. Because mouthGridWidth is never
                        // below mouthWidthOut, the repeated min(mouthRimDrop, mouthGridWidth ×
                        // tan45 × 0.95) always equals mouthRimDrop.
                        double mouthGridWidth = Math.Max(tolerance * 60.0, mouthWidthOut);
                        PointGridIndex2d? rimGrid;
                        // The rim grid is built over outside with a cell size taken from
                        // mouthGridWidth, and its queries then reach the whole band around the
                        // rim.
                        if (mouthGridWidth > tolerance * 4.0
                            && Math.Min(mouthRimDrop, mouthGridWidth * tan45 * 0.95) > tolerance * 2.0
                            && TryBuildVertexGridForBoundary(outside, rimPolyline2d, tolerance, mouthGridWidth, out rimGrid)
                            && rimGrid != null)
                        {
                            LogHelper.Debug($"[TerrainEdit] Hole mouth outside slope start: widthOut={mouthGridWidth:g6}, rimDrop={Math.Min(mouthRimDrop, mouthGridWidth * tan45 * 0.95):g6}, tan={tan45:g6}, outsideFaces={outside.Faces.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");

                            // Lowers outside vertices within mouthGridWidth of the rim by a drop
                            // that is full at the rim and fades to zero at the band edge, limited
                            // by slope tan45; it has its own 220 ms budget.
                            ApplyHoleMouthTransitionInPlace(
                                outside,
                                rimPolyline2d,
                                rimGrid,
                                width: mouthGridWidth,
                                mouthDrop: Math.Min(mouthRimDrop, mouthGridWidth * tan45 * 0.95),
                                mouthTan: tan45,
                                tolerance: tolerance,
                                stopwatch: Stopwatch.StartNew(),
                                timeBudgetMs: 220);

                            try
                            {
                                // Edge flipping after the lowering: meshes over 80,000 faces get
                                // one pass and at most 1,200 flips, smaller ones two passes and
                                // 3,200.
                                int flipMaxFlips = outside.Faces.Count > 80000 ? 1200 : 3200;
                                int flipIters = outside.Faces.Count > 80000 ? 1 : 2;
                                LogHelper.Debug($"[TerrainEdit] Hole flip start: iters={flipIters}, maxFlips={flipMaxFlips}, elapsedMs={stopwatch.ElapsedMilliseconds}");
                                // The rim polyline is handed to the flipper as its only constraint
                                // loop.
                                ConstrainedDelaunayEdgeFlipper.ImproveTriangleQualityInPlace(
                                    outside,
                                    maxIterations: flipIters,
                                    maxFlips: flipMaxFlips,
                                    tolerance: tolerance,
                                    constraintLoops2d: new List<List<Point2d>> { rimPolyline2d });
                                LogHelper.Debug($"[TerrainEdit] Hole flip done: elapsedMs={stopwatch.ElapsedMilliseconds}");
                            }
                            catch
                            {
                                // no-op
                            }

                            // After the lowering, the wall top is taken from the naked boundary
                            // loop of outside nearest the rim polyline; that call also pulls those
                            // boundary vertices toward the polyline in XY and returns their final
                            // positions, so the wall top and the terrain edge share the same
                            // vertex positions.
                            if (TryGetOrderedBoundaryLoopClosestToPolyline2d(outside, rimPolyline2d, tolerance, out List<Point3d> mouthRimTop3d, out double mouthRmsDist)
                                && mouthRimTop3d != null
                                && mouthRimTop3d.Count >= 3)
                            {
                                wallRimTop3d = mouthRimTop3d;
                                LogHelper.Debug($"[TerrainEdit] Hole mouth rim loop ok: rimPts={wallRimTop3d.Count}, avgDist={mouthRmsDist:g6}, elapsedMs={stopwatch.ElapsedMilliseconds}");
                            }
                            else
                            {
                                // Fallback: reuse the extracted rim points, each lowered by the
                                // same drop, so the wall top still sits at mouth height; these
                                // points need not coincide with outside vertices.
                                var rimFallback3d = new List<Point3d>(rimTop3d.Count);
                                for (int ri = 0; ri < rimTop3d.Count; ri++)
                                {
                                    Point3d p = rimTop3d[ri];
                                    rimFallback3d.Add(new Point3d(p.X, p.Y, p.Z - Math.Min(mouthRimDrop, mouthGridWidth * tan45 * 0.95)));
                                }

                                wallRimTop3d = rimFallback3d;
                                LogHelper.Debug($"[TerrainEdit] Hole mouth rim loop fallback: rimPts={wallRimTop3d.Count}, drop={Math.Min(mouthRimDrop, mouthGridWidth * tan45 * 0.95):g6}, elapsedMs={stopwatch.ElapsedMilliseconds}");
                            }
                        }
                    }
                    catch
                    {
                        // no-op
                    }
                }
                else
                {
                    LogHelper.Debug($"[TerrainEdit] Hole mouth outside slope skipped: widthOutFixed={mouthWidthOut:g6}, rimDropOutFixed={mouthRimDrop:g6}, tan={tan45:g6}, tol={tolerance:g6}");
                }
            }

            LogHelper.Debug($"[TerrainEdit] Hole rim done: rimPts={rimTop3d.Count}, rmsDist={rmsDist:g6}, wallRimPts={wallRimTop3d.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");

            // The floor height comes from the rim as extracted before any mouth lowering: a rim
            // averaging Z 100 with depth 10 puts the floor at Z 90 even when the wall top was
            // dropped by 4.5.
            double avgRimZ = AverageZ(rimTop3d);
            double bottomZ = avgRimZ - holeDepth;

            LogHelper.Debug($"[TerrainEdit] Hole build start: wallRimPts={wallRimTop3d.Count}, bottomZ={bottomZ:g6}, elapsedMs={stopwatch.ElapsedMilliseconds}");
            // Builds walls from wallRimTop3d down to bottomZ and closes them with a floor; the top
            // row keeps the given rim points exactly.
            Mesh holeMesh = CreateHoleWallsAndBottomFromRimPreserveTopRing(wallRimTop3d, bottomZ, tolerance);
            if (holeMesh == null || !holeMesh.IsValid || holeMesh.Faces.Count <= 0)
            {
                RhinoApp.WriteLine(T("Hole：洞壁/洞底生成失败（为避免破坏网格已中止）。", "Hole: failed to build walls/bottom (aborted to avoid damaging mesh)."));
                LogHelper.Debug($"[TerrainEdit] Hole build failed: holeValid={holeMesh != null && holeMesh.IsValid}, holeFaces={holeMesh?.Faces.Count ?? 0}, holeVerts={holeMesh?.Vertices.Count ?? 0}");
                return false;
            }

            LogHelper.Debug($"[TerrainEdit] Hole build done: holeFaces={holeMesh.Faces.Count}, holeVerts={holeMesh.Vertices.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");

            // Only outside (through workingMesh) and the hole shell enter the result;
            // CombineIdentical welds the wall's top row to outside boundary vertices at identical
            // positions, then unused vertices are culled and normals recomputed.
            var resultMesh = new Mesh();
            resultMesh.Append(workingMesh);
            resultMesh.Append(holeMesh);
            resultMesh.Vertices.CombineIdentical(true, true);
            resultMesh.Vertices.CullUnused();
            resultMesh.Normals.ComputeNormals();
            resultMesh.Compact();

            // toWorld as set by TryCreateWorkContext is the identity, so the local coordinates
            // used throughout are world coordinates.
            resultMesh.Transform(toWorld);
            // The caller's reference now points at the new mesh; the object passed in is left as
            // it was.
            mesh = resultMesh;

            LogHelper.Debug($"[TerrainEdit] Hole done: resultFaces={resultMesh.Faces.Count}, resultVerts={resultMesh.Vertices.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");
            return true;
        }

        /// <summary>
        /// Builds a closed polyline lying inside a closed ring at up to insetDistance from it. Each
        /// of up to four attempts halves the distance after a failed offset or an offset point
        /// outside the ring, so a request of 2 tries 2, 1, 0.5 and 0.25. The input needs at least
        /// four points including the closing one; the output repeats its first point at the end.
        /// </summary>
        private static bool TryBuildInsetPolyline2d(
            List<Point2d> closedPolyline2d,
            double insetDistance,
            double tolerance,
            out List<Point2d>? insetPolyline2d)
        {
            insetPolyline2d = null;

            if (closedPolyline2d == null || closedPolyline2d.Count < 4)
            {
                return false;
            }

            // Distances within two tolerances are refused up front; the halved distances below
            // face only the offset's own half-tolerance floor.
            if (insetDistance <= tolerance * 2.0)
            {
                return false;
            }

            var ring = new List<Point2d>(closedPolyline2d.Count);
            for (int i = 0; i < closedPolyline2d.Count; i++)
            {
                ring.Add(closedPolyline2d[i]);
            }

            // The offset works on an open ring, so a closing point equal to the first within
            // tolerance is removed.
            if (ring.Count > 1)
            {
                if (ring[0].DistanceTo(ring[ring.Count - 1]) <= tolerance)
                {
                    ring.RemoveAt(ring.Count - 1);
                }
            }

            if (ring.Count < 3)
            {
                return false;
            }

            double inset = insetDistance;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                List<Point2d> candidate = OffsetClosedPolylineBevelJoin(ring, inset, tolerance, miterLimit: 4.0);
                if (candidate == null || candidate.Count < 3)
                {
                    inset *= 0.5;
                    continue;
                }

                bool allInside = true;
                // ringClosed puts the closing point back for the containment test while the offset
                // keeps using the open ring.
                var ringClosed = new List<Point2d>(ring.Count + 1);
                ringClosed.AddRange(ring);
                ringClosed.Add(ring[0]);

                // Every offset point must lie inside the original ring; a single point outside
                // rejects the whole candidate and halves the distance.
                for (int i = 0; i < candidate.Count; i++)
                {
                    if (!PointInPolygon2d.Contains(ringClosed, candidate[i], tolerance))
                    {
                        allInside = false;
                        break;
                    }
                }

                if (!allInside)
                {
                    inset *= 0.5;
                    continue;
                }

                // Success: the candidate is closed by repeating its first point, matching the
                // input format.
                insetPolyline2d = new List<Point2d>(candidate.Count + 1);
                insetPolyline2d.AddRange(candidate);
                insetPolyline2d.Add(candidate[0]);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Offsets every corner of an open ring toward its interior: both adjacent edges are
        /// shifted inward by the distance and the shifted lines are intersected. A miter point
        /// farther than distance × miterLimit from the corner is replaced by the two shifted edge
        /// endpoints, a bevel. With limit 4 and distance 1, a 90° corner gives a miter at 1.414 and
        /// keeps it, while a 10° spike gives about 1/sin 5° ≈ 11.5 and is bevelled. Returns null
        /// when fewer than three points remain.
        /// </summary>
        private static List<Point2d>? OffsetClosedPolylineBevelJoin(
            List<Point2d> ringNoDupLast,
            double insetDistance,
            double tolerance,
            double miterLimit)
        {
            if (ringNoDupLast == null || ringNoDupLast.Count < 3)
            {
                return null;
            }

            int n = ringNoDupLast.Count;
            // Orientation decides which normal points inward: the left normal for a
            // counter-clockwise ring, the right normal for a clockwise one.
            bool isCcw = SignedArea2d(ringNoDupLast) > 0.0;

            var outPts = new List<Point2d>(n * 2);
            double tol2 = tolerance * tolerance;
            double insetAbs = Math.Abs(insetDistance);
            // Offsets of half a tolerance or less return null; TryBuildInsetPolyline2d treats that
            // as a failed attempt and keeps halving, so it then fails as well.
            if (insetAbs <= tolerance * 0.5)
            {
                return null;
            }

            for (int i = 0; i < n; i++)
            {
                Point2d prev = ringNoDupLast[(i - 1 + n) % n];
                Point2d cur = ringNoDupLast[i];
                Point2d next = ringNoDupLast[(i + 1) % n];

                Vector2d d0 = cur - prev;
                Vector2d d1 = next - cur;

                // A corner touching an edge shorter than the tolerance is skipped and emits no
                // point.
                if (d0.SquareLength <= tol2 || d1.SquareLength <= tol2)
                {
                    continue;
                }

                d0.Unitize();
                d1.Unitize();

                // Rotating the unit direction by +90° gives the left normal, which faces the
                // interior of a counter-clockwise ring.
                var n0 = new Vector2d(-d0.Y, d0.X);
                var n1 = new Vector2d(-d1.Y, d1.X);

                if (!isCcw)
                {
                    n0 = -n0;
                    n1 = -n1;
                }

                // Each shifted edge is given as a point and that point plus the edge direction,
                // the two-point line form TryIntersectLines2d takes.
                Point2d p0a = cur + n0 * insetAbs;
                Point2d p0b = p0a + d0;
                Point2d p1a = cur + n1 * insetAbs;
                Point2d p1b = p1a + d1;

                if (TryIntersectLines2d(p0a, p0b, p1a, p1b, out Point2d ip))
                {
                    // Past the miter limit two bevel points are emitted, so the output can have
                    // more points than the ring.
                    if (miterLimit > 0.0)
                    {
                        double limitDist = insetAbs * miterLimit;
                        if (ip.DistanceTo(cur) > limitDist)
                        {
                            outPts.Add(p0a);
                            outPts.Add(p1a);
                            continue;
                        }
                    }

                    outPts.Add(ip);
                    continue;
                }

                // Only parallel shifted edges reach here. For a straight-through corner the
                // bisector is the shared normal, and the point sits at distance inset from the
                // corner; for a full reversal the normals cancel and the midpoint of the two
                // shifted points is used.
                Vector2d bisector = n0 + n1;
                if (!bisector.Unitize())
                {
                    outPts.Add((p0a + p1a) * 0.5);
                    continue;
                }

                Point2d ipFallback = cur + bisector * insetAbs;
                if (miterLimit > 0.0 && ipFallback.DistanceTo(cur) > insetAbs * miterLimit)
                {
                    outPts.Add(p0a);
                    outPts.Add(p1a);
                    continue;
                }

                outPts.Add(ipFallback);
            }

            // Removes consecutive points closer than the tolerance, scanning backwards so each
            // removal leaves the indices still to be visited unchanged.
            for (int i = outPts.Count - 1; i >= 1; i--)
            {
                if (outPts[i].DistanceToSquared(outPts[i - 1]) <= tol2)
                {
                    outPts.RemoveAt(i);
                }
            }

            // A last point duplicating the first is dropped as well, keeping the ring open like
            // its input.
            if (outPts.Count > 2)
            {
                if (outPts[0].DistanceToSquared(outPts[outPts.Count - 1]) <= tol2)
                {
                    outPts.RemoveAt(outPts.Count - 1);
                }
            }

            if (outPts.Count < 3)
            {
                return null;
            }

            return outPts;
        }

        /// <summary>
        /// Picks the closed naked-edge loop of mesh whose points lie nearest, on average in XY, to
        /// the target polyline. It then maps each loop point to its nearest mesh vertex and pulls
        /// those vertices toward the polyline in XY, keeping their Z, so the mesh is changed in
        /// place. On success loop3d holds the moved vertex positions in loop order, and avgDist
        /// holds their mean XY distance to the target after the move.
        /// </summary>
        private static bool TryGetOrderedBoundaryLoopClosestToPolyline2d(
            Mesh mesh,
            List<Point2d> targetPolyline2d,
            double tolerance,
            out List<Point3d>? loop3d,
            out double avgDist)
        {
            loop3d = null;
            avgDist = double.PositiveInfinity;

            if (mesh == null || !mesh.IsValid || mesh.Faces.Count <= 0 || targetPolyline2d == null || targetPolyline2d.Count < 4)
            {
                return false;
            }

            Polyline[] naked;
            try
            {
                // Any exception while collecting naked edges is treated as having no loop.
                naked = mesh.GetNakedEdges() ?? Array.Empty<Polyline>();
            }
            catch
            {
                return false;
            }

            if (naked.Length == 0)
            {
                return false;
            }

            int pickedIndex = -1;
            double pickedAvgDist = double.PositiveInfinity;

            for (int li = 0; li < naked.Length; li++)
            {
                Polyline poly = naked[li];
                if (poly == null || !poly.IsValid || poly.Count < 4)
                {
                    continue;
                }

                // Open chains are ignored; a loop must end within tolerance of its start.
                if (poly[0].DistanceTo(poly[poly.Count - 1]) > tolerance)
                {
                    continue;
                }

                double sum = 0.0;
                int cnt = 0;
                // The last point repeats the first, so it is left out of the average.
                for (int i = 0; i < poly.Count - 1; i++)
                {
                    Point3d p3 = poly[i];
                    double d2 = Distance2d.PointToPolylineSquared(new Point2d(p3.X, p3.Y), targetPolyline2d);
                    sum += Math.Sqrt(d2);
                    cnt++;
                }

                double avg = cnt > 0 ? sum / cnt : double.PositiveInfinity;
                if (avg < pickedAvgDist)
                {
                    pickedAvgDist = avg;
                    pickedIndex = li;
                }
            }

            // Fails when no closed loop received a finite score.
            if (pickedIndex < 0 || double.IsInfinity(pickedAvgDist) || double.IsNaN(pickedAvgDist))
            {
                return false;
            }

            Polyline pickedLoop = naked[pickedIndex];
            BoundingBox bboxMesh = mesh.GetBoundingBox(true);
            double bboxDiagonal = bboxMesh.IsValid ? bboxMesh.Diagonal.Length : 0.0;
            // Grid cell is 1/128 of the mesh diagonal, with a floor of 50 tolerances: a 256-unit
            // diagonal gives 2.
            double baseCellSize = Math.Max(tolerance * 50.0, bboxDiagonal > 0 ? bboxDiagonal / 128.0 : tolerance * 500.0);

            var grid = new PointGridIndex2d(mesh, baseCellSize);

            MeshVertexList verts = mesh.Vertices;
            int vCount = verts.Count;

            double avgEdgeLen = 0.0;
            int cntEdgeLen = 0;
            for (int i = 0; i < pickedLoop.Count - 1; i++)
            {
                double len = pickedLoop[i].DistanceTo(pickedLoop[i + 1]);
                if (len > 1e-12)
                {
                    avgEdgeLen += len;
                    cntEdgeLen++;
                }
            }

            // Movement per vertex is capped at three quarters of the loop's mean edge length, with
            // a floor of 20 tolerances. A mean edge of 2 with tolerance 0.01 gives a cap of 1.5,
            // so a vertex 3 units off moves halfway (factor 0.5).
            double avgLen = cntEdgeLen > 0 ? avgEdgeLen / cntEdgeLen : tolerance * 100.0;
            double maxSnapDist = Math.Max(tolerance * 20.0, avgLen * 0.75);

            var picked = new List<int>(pickedLoop.Count - 1);
            for (int i = 0; i < pickedLoop.Count - 1; i++)
            {
                Point3d p = pickedLoop[i];
                // Square search half-width is the larger of 10 tolerances and 0.6 of a cell; a
                // loop point with no indexed vertex inside its square fails the whole call before
                // any vertex has been moved.
                double qr = Math.Max(tolerance * 10.0, baseCellSize * 0.6);
                var cand = new HashSet<int>();
                grid.QueryByAabb(p.X - qr, p.Y - qr, p.X + qr, p.Y + qr, cand);

                int best = -1;
                double bestD2 = double.PositiveInfinity;
                foreach (int vi in cand)
                {
                    if (vi < 0 || vi >= vCount)
                    {
                        continue;
                    }

                    Point3d vp = verts.Point3dAt(vi);
                    double dx = vp.X - p.X;
                    double dy = vp.Y - p.Y;
                    double dz = vp.Z - p.Z;
                    // The nearest vertex is chosen in 3D, so among vertices at the same XY the one
                    // at the loop point's height wins.
                    double d2 = dx * dx + dy * dy + dz * dz;
                    if (d2 < bestD2)
                    {
                        bestD2 = d2;
                        best = vi;
                    }
                }

                if (best < 0)
                {
                    return false;
                }

                picked.Add(best);
            }

            int snapped = 0;
            for (int i = 0; i < picked.Count; i++)
            {
                int vi = picked[i];
                if (vi < 0 || vi >= vCount)
                {
                    continue;
                }

                Point3d v = verts.Point3dAt(vi);
                var pv = new Point2d(v.X, v.Y);

                Point2d closest = ClosestPointOnPolyline2d(pv, targetPolyline2d, out double d2);
                double d = Math.Sqrt(d2);
                // Vertices already within 0.05 tolerance of the target are left alone and not
                // counted as snapped.
                if (d <= tolerance * 0.05)
                {
                    continue;
                }

                double factor = 1.0;
                if (d > maxSnapDist && maxSnapDist > 1e-12)
                {
                    factor = maxSnapDist / d;
                }

                double nx = pv.X + (closest.X - pv.X) * factor;
                double ny = pv.Y + (closest.Y - pv.Y) * factor;
                // Only X and Y change; each vertex keeps its height.
                verts.SetVertex(vi, nx, ny, v.Z);
                snapped++;
            }

            try
            {
                // Normals are refreshed after the moves; a failure here is ignored.
                mesh.Normals.ComputeNormals();
            }
            catch
            {
                // no-op
            }

            var orderedLoop = new List<Point3d>(picked.Count);
            double sumDistFinal = 0.0;
            // Positions are read back after snapping, so the returned loop matches the mesh
            // vertices exactly.
            for (int i = 0; i < picked.Count; i++)
            {
                int vi = picked[i];
                if (vi < 0 || vi >= vCount)
                {
                    continue;
                }

                Point3d vp = verts.Point3dAt(vi);
                orderedLoop.Add(vp);
                sumDistFinal += Math.Sqrt(Distance2d.PointToPolylineSquared(new Point2d(vp.X, vp.Y), targetPolyline2d));
            }

            if (orderedLoop.Count < 3)
            {
                return false;
            }

            loop3d = orderedLoop;
            // Past the three-point check the count is always positive, so avgDist is the mean
            // distance after snapping.
            avgDist = orderedLoop.Count > 0 ? sumDistFinal / orderedLoop.Count : pickedAvgDist;

            LogHelper.Debug($"[TerrainEdit] Hole mouth rim loop snapped: verts={orderedLoop.Count}, snapped={snapped}, maxSnap={maxSnapDist:g6}, avgDist={avgDist:g6}");
            return true;
        }

        /// <summary>
        /// Projects p onto every segment with t clamped to [0, 1] and keeps the nearest projection,
        /// with d2 its squared distance. For segment (0,0)-(10,0) and p = (4,3): t = 0.4, closest
        /// (4,0), d2 = 9. A polyline of fewer than two points returns p with d2 infinite.
        /// </summary>
        private static Point2d ClosestPointOnPolyline2d(Point2d p, List<Point2d> polyline, out double d2)
        {
            d2 = double.PositiveInfinity;
            if (polyline == null || polyline.Count < 2)
            {
                return p;
            }

            Point2d best = polyline[0];
            for (int i = 0; i < polyline.Count - 1; i++)
            {
                Point2d a = polyline[i];
                Point2d b = polyline[i + 1];
                Vector2d ab = b - a;
                double len2 = ab.SquareLength;
                // A zero-length segment is treated as a single point.
                if (len2 <= 1e-18)
                {
                    double dx0 = p.X - a.X;
                    double dy0 = p.Y - a.Y;
                    double d00 = dx0 * dx0 + dy0 * dy0;
                    if (d00 < d2)
                    {
                        d2 = d00;
                        best = a;
                    }

                    continue;
                }

                Vector2d ap = p - a;
                double t = (ap.X * ab.X + ap.Y * ab.Y) / len2;
                if (t < 0.0) t = 0.0;
                if (t > 1.0) t = 1.0;

                var c = new Point2d(a.X + ab.X * t, a.Y + ab.Y * t);
                double dx = p.X - c.X;
                double dy = p.Y - c.Y;
                double dd = dx * dx + dy * dy;
                if (dd < d2)
                {
                    d2 = dd;
                    best = c;
                }
            }

            return best;
        }

        /// <summary>
        /// Shoelace sum over an open ring whose last point does not repeat the first; the result is
        /// positive for counter-clockwise order. The unit square (0,0),(1,0),(1,1),(0,1) gives 1,
        /// and the same points reversed give -1.
        /// </summary>
        private static double SignedArea2d(List<Point2d> ringNoDupLast)
        {
            if (ringNoDupLast == null || ringNoDupLast.Count < 3)
            {
                return 0.0;
            }

            double area = 0.0;
            int n = ringNoDupLast.Count;
            for (int i = 0; i < n; i++)
            {
                Point2d p0 = ringNoDupLast[i];
                Point2d p1 = ringNoDupLast[(i + 1) % n];
                area += p0.X * p1.Y - p1.X * p0.Y;
            }

            return 0.5 * area;
        }

        /// <summary>
        /// Intersects two infinite lines, each given by two points, by solving for the parameter t
        /// along the first. For (0,0)-(1,0) and (2,-1)-(2,1): denom = 2, t = 2, intersection (2,0).
        /// A cross product within 1e-18 counts as parallel and returns false.
        /// </summary>
        private static bool TryIntersectLines2d(
            Point2d a0,
            Point2d a1,
            Point2d b0,
            Point2d b1,
            out Point2d intersection)
        {
            intersection = new Point2d(0.0, 0.0);

            double x1 = a0.X;
            double y1 = a0.Y;
            double x2 = a1.X;
            double y2 = a1.Y;
            double x3 = b0.X;
            double y3 = b0.Y;
            double x4 = b1.X;
            double y4 = b1.Y;

            double dx1 = x2 - x1;
            double dy1 = y2 - y1;
            double dx2 = x4 - x3;
            double dy2 = y4 - y3;

            double denom = dx1 * dy2 - dy1 * dx2;
            if (Math.Abs(denom) <= 1e-18)
            {
                return false;
            }

            double t = ((x3 - x1) * dy2 - (y3 - y1) * dx2) / denom;
            double ix = x1 + t * dx1;
            double iy = y1 + t * dy1;
            intersection = new Point2d(ix, iy);
            return true;
        }

        /// <summary>
        /// Sets heights of bandMesh vertices within width of the rim polyline onto a bevel below
        /// the rim: the target slides by smoothstep from rimZ - rimDrop at the rim to rimZ -
        /// mouthDrop at the band edge. A target above the vertex is first lowered to the vertex
        /// height; it is then held no lower than a line falling from the rim target with slope tan,
        /// nor lower than the deeper target. Every mesh vertex is scanned, so cost grows with the
        /// whole mesh.
        /// </summary>
        private static void ApplyHoleMouthBevelGradingInsideBandInPlace(
            Mesh bandMesh,
            List<Point2d> outerRimPolyline2d,
            List<Point3d> outerRimTop3d,
            double width,
            double rimDrop,
            double mouthDrop,
            double tan,
            double tolerance,
            Stopwatch stopwatch,
            int timeBudgetMs)
        {
            if (bandMesh == null || !bandMesh.IsValid || bandMesh.Faces.Count <= 0)
            {
                return;
            }

            if (outerRimPolyline2d == null || outerRimPolyline2d.Count < 4)
            {
                return;
            }

            if (outerRimTop3d == null || outerRimTop3d.Count < 3)
            {
                return;
            }

            if (width <= tolerance * 2.0)
            {
                return;
            }

            if (mouthDrop <= tolerance * 2.0)
            {
                return;
            }

            if (rimDrop < 0.0)
            {
                return;
            }

            if (tan <= 0.0)
            {
                return;
            }

            // The budget is checked for each vertex; once it runs out, the remaining vertices keep
            // their heights and the band is only partly graded.
            var budget = new TimeBudget(stopwatch, timeBudgetMs);
            MeshVertexList verts = bandMesh.Vertices;
            int vCount = verts.Count;
            if (vCount <= 0)
            {
                return;
            }

            double widthSq = width * width;
            int updated = 0;

            for (int vi = 0; vi < vCount; vi++)
            {
                if (budget.IsExceeded)
                {
                    break;
                }

                Point3d v = verts.Point3dAt(vi);
                var pv = new Point2d(v.X, v.Y);

                double d2 = Distance2d.PointToPolylineSquared(pv, outerRimPolyline2d);
                if (d2 > widthSq)
                {
                    continue;
                }

                double d = Math.Sqrt(d2);
                double s = d / width;
                if (s < 0.0) s = 0.0;
                if (s > 1.0) s = 1.0;

                // Worked case with rimZ 100, rimDrop 0, mouthDrop 4, width 8 and tan 1: a vertex
                // at Z 100 and d 4 has s 0.5, eta 0.5, target 98 and slope floor 96, so it moves
                // to 98; at d 2, eta 0.15625 gives 99.375.
                double eta = Smoothstep(s);
                // Rim height at this XY is interpolated along the nearest rim segment.
                double rimZ = ClosestRimZAtXY(pv, outerRimPolyline2d, outerRimTop3d);
                double outerTargetZ = rimZ - rimDrop;
                double bottomTargetZ = rimZ - mouthDrop;
                // If mouthDrop is smaller than rimDrop, the deeper target is clamped to the outer
                // one and the profile is flat.
                if (bottomTargetZ > outerTargetZ)
                {
                    bottomTargetZ = outerTargetZ;
                }

                double target = outerTargetZ * (1.0 - eta) + bottomTargetZ * eta;
                // A target above the vertex is brought down to the vertex height; the two floors
                // that follow can still lift it up to the slope line or the deepest target.
                if (target > v.Z)
                {
                    target = v.Z;
                }

                // The slope floor is skipped right at the rim, where d is within a tenth of a
                // tolerance.
                if (d > tolerance * 0.1)
                {
                    double lower = outerTargetZ - tan * d;
                    if (target < lower)
                    {
                        target = lower;
                    }
                }

                if (target < bottomTargetZ)
                {
                    target = bottomTargetZ;
                }

                // Changes smaller than 0.05 tolerance are not written.
                if (Math.Abs(target - v.Z) > tolerance * 0.05)
                {
                    verts.SetVertex(vi, v.X, v.Y, target);
                    updated++;
                }
            }

            try
            {
                bandMesh.Normals.ComputeNormals();
            }
            catch
            {
                // no-op
            }

            LogHelper.Debug($"[TerrainEdit] Hole mouth bevel grading updated: bandVerts={vCount}, updatedVerts={updated}, width={width:g6}, rimDrop={rimDrop:g6}, drop={mouthDrop:g6}, tan={tan:g6}");
        }

        /// <summary>
        /// Returns the rim height at the point of the rim polyline nearest p, interpolating between
        /// rimTop3d entries si and si + 1 (taken modulo the rim count) by the projection parameter;
        /// Z 100 and 104 with t 0.25 give 101. It expects polyline point i to match rimTop3d[i],
        /// and the closing point maps back to index 0 through the modulo. Degenerate inputs give 0.
        /// </summary>
        private static double ClosestRimZAtXY(Point2d p, List<Point2d> rimPolyline2d, List<Point3d> rimTop3d)
        {
            if (rimPolyline2d == null || rimPolyline2d.Count < 2)
            {
                return 0.0;
            }

            if (rimTop3d == null || rimTop3d.Count < 1)
            {
                return 0.0;
            }

            int segCount = rimPolyline2d.Count - 1;
            if (segCount <= 0)
            {
                return rimTop3d[0].Z;
            }

            int m = rimTop3d.Count;
            double bestD2 = double.PositiveInfinity;
            double bestZ = rimTop3d[0].Z;

            for (int si = 0; si < segCount; si++)
            {
                Point2d a = rimPolyline2d[si];
                Point2d b = rimPolyline2d[si + 1];
                Vector2d ab = b - a;
                double len2 = ab.SquareLength;
                if (len2 <= 1e-18)
                {
                    continue;
                }

                Vector2d ap = p - a;
                double t = (ap.X * ab.X + ap.Y * ab.Y) / len2;
                if (t < 0.0) t = 0.0;
                if (t > 1.0) t = 1.0;
                var c = new Point2d(a.X + ab.X * t, a.Y + ab.Y * t);
                double dx = p.X - c.X;
                double dy = p.Y - c.Y;
                double d2 = dx * dx + dy * dy;
                if (d2 < bestD2)
                {
                    bestD2 = d2;
                    int ia = si % m;
                    int ib = (si + 1) % m;
                    double za = rimTop3d[ia].Z;
                    double zb = rimTop3d[ib].Z;
                    bestZ = za + (zb - za) * t;
                }
            }

            return bestZ;
        }

        /// <summary>
        /// Drops each rim point whose XY lies within tolerance of the last kept point, then closes
        /// the list by appending its first point unless the last point is already within tolerance
        /// of it. Returns null when fewer than three points survive.
        /// </summary>
        private static List<Point2d>? BuildClosedPolyline2dFromRim(List<Point3d> rimTop3d, double tolerance)
        {
            if (rimTop3d == null || rimTop3d.Count < 3)
            {
                return null;
            }

            var poly = new List<Point2d>(rimTop3d.Count + 1);
            double tol2 = tolerance * tolerance;
            Point2d? lastAdded = null;

            for (int i = 0; i < rimTop3d.Count; i++)
            {
                Point3d p = rimTop3d[i];
                var p2 = new Point2d(p.X, p.Y);
                if (lastAdded.HasValue)
                {
                    double dx = p2.X - lastAdded.Value.X;
                    double dy = p2.Y - lastAdded.Value.Y;
                    if (dx * dx + dy * dy <= tol2)
                    {
                        continue;
                    }
                }

                poly.Add(p2);
                lastAdded = p2;
            }

            if (poly.Count < 3)
            {
                return null;
            }

            if (poly[0].DistanceTo(poly[poly.Count - 1]) > tolerance)
            {
                poly.Add(poly[0]);
            }

            return poly;
        }

        /// <summary>
        /// Fallback rim builder: walks the boundary segments in order and, for each, collects
        /// vertices whose XY lies within two tolerances of the segment and whose projection falls
        /// on it, sorted by position along the segment. A vertex is taken only once, by the first
        /// segment to claim it, so the result follows the polyline order. rmsDist is the root mean
        /// square XY distance of the chosen points.
        /// </summary>
        private static bool TryExtractRimFromMeshByBoundaryPolyline(
            Mesh mesh,
            List<Point2d> boundaryPolyline2d,
            double tolerance,
            PointGridIndex2d vertexGrid,
            out List<Point3d> rimTop3d,
            out double rmsDist)
        {
            rimTop3d = new List<Point3d>(256);
            rmsDist = double.PositiveInfinity;

            if (mesh == null || !mesh.IsValid)
            {
                return false;
            }

            if (boundaryPolyline2d == null || boundaryPolyline2d.Count < 4)
            {
                return false;
            }

            if (vertexGrid == null)
            {
                return false;
            }

            int segCount = boundaryPolyline2d.Count - 1;
            if (segCount <= 0)
            {
                return false;
            }

            int vCount = mesh.Vertices.Count;
            if (vCount <= 0)
            {
                return false;
            }

            // Search radius is twice the tolerance (floored at 1e-12 before doubling): with
            // tolerance 0.01, vertices up to 0.02 from a segment qualify.
            double searchRadius = Math.Max(tolerance, 1e-12);
            double searchRadius2 = searchRadius * 2.0;

            var selected = new HashSet<int>(4096);
            var candidates = new List<RimCandidate>(256);
            var query = new HashSet<int>(4096);

            for (int si = 0; si < segCount; si++)
            {
                Point2d a = boundaryPolyline2d[si];
                Point2d b = boundaryPolyline2d[si + 1];
                Vector2d ab = b - a;
                double segLen2 = ab.SquareLength;
                if (segLen2 <= 1e-20)
                {
                    continue;
                }

                candidates.Clear();
                query.Clear();
                double minX = Math.Min(a.X, b.X) - searchRadius2;
                double minY = Math.Min(a.Y, b.Y) - searchRadius2;
                double maxX = Math.Max(a.X, b.X) + searchRadius2;
                double maxY = Math.Max(a.Y, b.Y) + searchRadius2;
                vertexGrid.QueryByAabb(minX, minY, maxX, maxY, query);

                foreach (int vi in query)
                {
                    if (vi < 0 || vi >= vCount)
                    {
                        continue;
                    }

                    Point3d p3 = mesh.Vertices.Point3dAt(vi);
                    var p = new Point2d(p3.X, p3.Y);

                    double distSq = Distance2d.PointToSegmentSquared(p, a, b);
                    if (distSq > searchRadius2 * searchRadius2)
                    {
                        continue;
                    }

                    double ap_x = p.X - a.X;
                    double ap_y = p.Y - a.Y;
                    double t = (ap_x * ab.X + ap_y * ab.Y) / segLen2;
                    // The projection parameter must fall on the segment, with 1e-6 slack so
                    // vertices at either end count; a vertex near a corner can match both adjacent
                    // segments, but the selected set keeps only its first use.
                    if (t < -1e-6 || t > 1.0 + 1e-6)
                    {
                        continue;
                    }

                    candidates.Add(new RimCandidate { T = t, VertexIndex = vi });
                }

                if (candidates.Count == 0)
                {
                    continue;
                }

                // Sorting by t orders this segment's vertices from its start point to its end
                // point.
                candidates.Sort((x, y) => x.T.CompareTo(y.T));
                for (int i = 0; i < candidates.Count; i++)
                {
                    int vi = candidates[i].VertexIndex;
                    if (selected.Contains(vi))
                    {
                        continue;
                    }

                    selected.Add(vi);
                    rimTop3d.Add(mesh.Vertices.Point3dAt(vi));
                }
            }

            if (rimTop3d.Count < 3)
            {
                return false;
            }

            rmsDist = ComputeRmsDistanceToPolyline2d(rimTop3d, boundaryPolyline2d);
            return rimTop3d.Count >= 3 && !double.IsNaN(rmsDist) && !double.IsInfinity(rmsDist);
        }

        /// <summary>
        /// Builds a PointGridIndex2d from the mesh with cell size max(50 tolerances, width / 4):
        /// width 4 and tolerance 0.01 give cells of 1, and a non-positive width uses 200
        /// tolerances. The polyline only gates the call by its point count.
        /// </summary>
        private static bool TryBuildVertexGridForBoundary(
            Mesh mesh,
            List<Point2d> boundaryPolyline2d,
            double tolerance,
            double width,
            out PointGridIndex2d? grid)
        {
            grid = null;

            if (mesh == null || !mesh.IsValid)
            {
                return false;
            }

            if (boundaryPolyline2d == null || boundaryPolyline2d.Count < 4)
            {
                return false;
            }

            double cellSize = Math.Max(tolerance * 50.0, width > 0 ? width * 0.25 : tolerance * 200.0);
            grid = new PointGridIndex2d(mesh, cellSize);
            return grid != null;
        }

        /// <summary>
        /// Lowers every vertex within width, in XY, of the polyline by mouthDrop × (1 -
        /// smoothstep(d / width)), and caps that at mouthTan × (width - d), so the drop never
        /// exceeds slope times the distance left to the band edge. With width 15, drop 4.5 and
        /// slope 1: at d 0 the drop is 4.5, at d 7.5 it is 2.25, and at d 15 it is zero. Vertices
        /// on either side of the polyline are treated alike.
        /// </summary>
        private static void ApplyHoleMouthTransitionInPlace(
            Mesh outsideMesh,
            List<Point2d> boundaryPolyline2d,
            PointGridIndex2d vertexGrid,
            double width,
            double mouthDrop,
            double mouthTan,
            double tolerance,
            Stopwatch stopwatch,
            int timeBudgetMs)
        {
            if (outsideMesh == null || !outsideMesh.IsValid)
            {
                return;
            }

            if (boundaryPolyline2d == null || boundaryPolyline2d.Count < 4)
            {
                return;
            }

            if (vertexGrid == null)
            {
                return;
            }

            if (width <= 1e-12)
            {
                return;
            }

            if (mouthDrop <= tolerance * 2.0)
            {
                return;
            }

            var budget = new TimeBudget(stopwatch, timeBudgetMs);

            MeshVertexList verts = outsideMesh.Vertices;
            int vCount = verts.Count;
            if (vCount <= 0)
            {
                return;
            }

            // A budget already spent on entry skips all work and only logs it.
            if (budget.IsExceeded)
            {
                LogHelper.Debug($"[TerrainEdit] Hole mouth transition aborted: budget exceeded at entry. timeBudgetMs={timeBudgetMs}");
                return;
            }

            // The query box is the polyline's bounding box grown by width on every side, so it
            // contains every point within width of the polyline.
            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;

            for (int i = 0; i < boundaryPolyline2d.Count; i++)
            {
                Point2d p = boundaryPolyline2d[i];
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }

            minX -= width;
            minY -= width;
            maxX += width;
            maxY += width;

            var query = new HashSet<int>(8192);
            vertexGrid.QueryByAabb(minX, minY, maxX, maxY, query);

            // Distances are gathered first and applied in a second pass; both passes stop when the
            // budget runs out, so only part of the band may be lowered.
            var bandVerts = new Dictionary<int, double>(Math.Max(256, query.Count));
            double widthSq = width * width;
            foreach (int vi in query)
            {
                if (budget.IsExceeded)
                {
                    break;
                }

                if (vi < 0 || vi >= vCount)
                {
                    continue;
                }

                Point3d v = verts.Point3dAt(vi);
                var pv = new Point2d(v.X, v.Y);
                double d2 = Distance2d.PointToPolylineSquared(pv, boundaryPolyline2d);
                if (d2 > widthSq)
                {
                    continue;
                }

                bandVerts[vi] = Math.Sqrt(d2);
            }

            int updated = 0;
            foreach (var kv in bandVerts)
            {
                if (budget.IsExceeded)
                {
                    break;
                }

                int vi = kv.Key;
                double d = kv.Value;
                if (vi < 0 || vi >= vCount)
                {
                    continue;
                }

                if (d < 0.0)
                {
                    continue;
                }

                if (d > width)
                {
                    continue;
                }

                Point3d v = verts.Point3dAt(vi);
                double s = d / width;
                if (s < 0.0) s = 0.0;
                if (s > 1.0) s = 1.0;

                double eta = Smoothstep(s);
                double drop = mouthDrop * (1.0 - eta);

                if (mouthTan > 0.0)
                {
                    double tanCap = mouthTan * (width - d);
                    if (drop > tanCap)
                    {
                        drop = tanCap;
                    }
                }

                // Drops under a tenth of a tolerance are not written, which leaves the outer edge
                // of the band untouched.
                if (drop <= tolerance * 0.1)
                {
                    continue;
                }

                verts.SetVertex(vi, v.X, v.Y, v.Z - drop);
                updated++;
            }

            try
            {
                outsideMesh.Normals.ComputeNormals();
            }
            catch
            {
                // no-op
            }

            LogHelper.Debug($"[TerrainEdit] Hole mouth transition updated: candidates={query.Count}, bandVerts={bandVerts.Count}, updatedVerts={updated}");
        }

        /// <summary>
        /// Grades only vertices outside the rim polygon and within width of it: the target blends
        /// by smoothstep from zTarget at the rim to the vertex's own height at width, then is held
        /// within tan × d of zTarget above or below. With zTarget 90, vertex Z 100, width 10 and
        /// tan 1: d 2 gives 91.04, d 5 gives 95, and d 8 gives 98.96, which is clamped to 98.
        /// </summary>
        private static void ApplyHoleMouthGradingCutAndFillLikeOutsideOnlyInPlace(
            Mesh outsideMesh,
            List<Point2d> rimPolyline2d,
            PointGridIndex2d vertexGrid,
            double width,
            double zTarget,
            double tan,
            double tolerance,
            Stopwatch stopwatch,
            int timeBudgetMs)
        {
            if (outsideMesh == null || !outsideMesh.IsValid)
            {
                return;
            }

            if (rimPolyline2d == null || rimPolyline2d.Count < 4)
            {
                return;
            }

            if (vertexGrid == null)
            {
                return;
            }

            if (width <= tolerance * 2.0 || tan <= 0.0)
            {
                return;
            }

            var budget = new TimeBudget(stopwatch, timeBudgetMs);

            if (budget.IsExceeded)
            {
                LogHelper.Debug($"[TerrainEdit] Hole mouth grading aborted: budget exceeded at entry. timeBudgetMs={timeBudgetMs}");
                return;
            }

            MeshVertexList verts = outsideMesh.Vertices;
            int vCount = verts.Count;
            if (vCount <= 0)
            {
                return;
            }

            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;

            for (int i = 0; i < rimPolyline2d.Count; i++)
            {
                Point2d p = rimPolyline2d[i];
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }

            minX -= width;
            minY -= width;
            maxX += width;
            maxY += width;

            var query = new HashSet<int>(8192);
            vertexGrid.QueryByAabb(minX, minY, maxX, maxY, query);

            double widthSq = width * width;
            int updated = 0;
            int bandVertsCount = 0;
            int outsideCount = 0;

            foreach (int vi in query)
            {
                if (budget.IsExceeded)
                {
                    break;
                }

                if (vi < 0 || vi >= vCount)
                {
                    continue;
                }

                Point3d v = verts.Point3dAt(vi);
                var pv = new Point2d(v.X, v.Y);

                // Vertices the containment test places inside the rim polygon are skipped and keep
                // their heights.
                bool inside = PointInPolygon2d.Contains(rimPolyline2d, pv, tolerance);
                if (inside)
                {
                    continue;
                }

                outsideCount++;

                double d2 = Distance2d.PointToPolylineSquared(pv, rimPolyline2d);
                if (d2 > widthSq)
                {
                    continue;
                }

                double d = Math.Sqrt(d2);
                bandVertsCount++;

                double s = d / width;
                if (s < 0.0) s = 0.0;
                if (s > 1.0) s = 1.0;

                double eta = Smoothstep(s);
                double target = zTarget * (1.0 - eta) + v.Z * eta;

                double lower = zTarget - tan * d;
                double upper = zTarget + tan * d;
                if (target < lower) target = lower;
                if (target > upper) target = upper;

                if (Math.Abs(target - v.Z) <= tolerance * 0.05)
                {
                    continue;
                }

                verts.SetVertex(vi, v.X, v.Y, target);
                updated++;
            }

            try
            {
                outsideMesh.Normals.ComputeNormals();
            }
            catch
            {
                // no-op
            }

            LogHelper.Debug($"[TerrainEdit] Hole mouth grading updated: candidates={query.Count}, outsideChecked={outsideCount}, bandVerts={bandVertsCount}, updatedVerts={updated}, width={width:g6}, zTarget={zTarget:g6}, tan={tan:g6}");
        }

        /// <summary>
        /// Recovers the rim as an ordered closed chain of naked edges lying on the boundary
        /// polyline. Edges with exactly one face whose ends and midpoint all lie within three
        /// tolerances of the polyline form an undirected graph. Vertices of degree below two are
        /// peeled off repeatedly, removing dangling chains, and each remaining component of
        /// degree-two vertices is walked as a cycle. The cycle with the smallest mean squared XY
        /// distance to the polyline wins, and rimTop3d receives its topology vertex positions in
        /// walk order.
        /// </summary>
        private static bool TryExtractRimFromMeshByConstraintTopoEdges(
            Mesh outsideMesh,
            List<Point2d> boundaryPolyline2d,
            double tolerance,
            out List<Point3d> rimTop3d,
            out double rmsDist)
        {
            rimTop3d = new List<Point3d>(256);
            rmsDist = double.PositiveInfinity;

            if (outsideMesh == null || !outsideMesh.IsValid)
            {
                return false;
            }

            if (boundaryPolyline2d == null || boundaryPolyline2d.Count < 4)
            {
                return false;
            }

            MeshTopologyEdgeList topoEdges = outsideMesh.TopologyEdges;
            MeshTopologyVertexList topoVerts = outsideMesh.TopologyVertices;

            int te = topoEdges.Count;
            if (te <= 0 || topoVerts == null || topoVerts.Count <= 0)
            {
                return false;
            }

            // distTol is three tolerances for any positive tolerance: 0.03 for tolerance 0.01.
            double distTol = Math.Max(tolerance * 3.0, tolerance);
            double distTol2 = distTol * distTol;

            // The polyline's bounding box grown by distTol; edges whose midpoint falls outside it
            // are rejected before the costlier distance tests.
            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;
            for (int i = 0; i < boundaryPolyline2d.Count; i++)
            {
                Point2d p = boundaryPolyline2d[i];
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }

            minX -= distTol;
            minY -= distTol;
            maxX += distTol;
            maxY += distTol;

            var adj = new Dictionary<int, HashSet<int>>(4096);
            var deg0 = new Dictionary<int, int>(4096);
            int constraintEdgeCount = 0;
            for (int ei = 0; ei < te; ei++)
            {
                int[] faces;
                try
                {
                    faces = topoEdges.GetConnectedFaces(ei);
                }
                catch
                {
                    continue;
                }

                // Only naked edges, those with exactly one attached face, are considered.
                if (faces == null || faces.Length != 1)
                {
                    continue;
                }

                int a;
                int b;
                try
                {
                    IndexPair pair = topoEdges.GetTopologyVertices(ei);
                    a = pair.I;
                    b = pair.J;
                }
                catch
                {
                    continue;
                }

                if (a < 0 || b < 0 || a == b)
                {
                    continue;
                }

                Point3f pa = topoVerts[a];
                Point3f pb = topoVerts[b];
                double mx = (pa.X + pb.X) * 0.5;
                double my = (pa.Y + pb.Y) * 0.5;
                if (mx < minX || mx > maxX || my < minY || my > maxY)
                {
                    continue;
                }

                // Both ends and the midpoint must lie near the polyline; the midpoint test rejects
                // an edge whose ends sit on the polyline but which cuts across a bend between
                // them.
                if (Distance2d.PointToPolylineSquared(new Point2d(pa.X, pa.Y), boundaryPolyline2d) > distTol2)
                {
                    continue;
                }

                if (Distance2d.PointToPolylineSquared(new Point2d(pb.X, pb.Y), boundaryPolyline2d) > distTol2)
                {
                    continue;
                }

                if (Distance2d.PointToPolylineSquared(new Point2d(mx, my), boundaryPolyline2d) > distTol2)
                {
                    continue;
                }

                constraintEdgeCount++;

                // Neighbour sets make repeated edges between the same two topology vertices count
                // once.
                if (!adj.TryGetValue(a, out HashSet<int>? setA))
                {
                    setA = new HashSet<int>();
                    adj[a] = setA;
                }
                setA.Add(b);

                if (!adj.TryGetValue(b, out HashSet<int>? setB))
                {
                    setB = new HashSet<int>();
                    adj[b] = setB;
                }
                setB.Add(a);
            }

            if (adj.Count == 0)
            {
                LogHelper.Debug($"[TerrainEdit] Hole rim(constraint-edges): no adjacency. constraintEdges={constraintEdgeCount}");
                return false;
            }

            // The peel starts from every vertex of degree 0 or 1.
            var queue = new Queue<int>(adj.Count);
            foreach (var kv in adj)
            {
                int degree = kv.Value?.Count ?? 0;
                deg0[kv.Key] = degree;
                if (degree < 2)
                {
                    queue.Enqueue(kv.Key);
                }
            }

            int removedEdges = 0;
            while (queue.Count > 0)
            {
                // Removing u detaches it from each neighbour, and a neighbour whose degree falls
                // below two joins the queue, so a chain is eaten from its free end inward. A
                // vertex can be queued twice; the empty-set check turns the second visit into a
                // no-op.
                int u = queue.Dequeue();
                if (!adj.TryGetValue(u, out HashSet<int>? neigh) || neigh == null || neigh.Count == 0)
                {
                    continue;
                }

                var neighList = new List<int>(neigh);
                for (int ni = 0; ni < neighList.Count; ni++)
                {
                    int v = neighList[ni];
                    removedEdges++;

                    if (adj.TryGetValue(v, out HashSet<int>? vNeigh) && vNeigh != null)
                    {
                        vNeigh.Remove(u);
                        if (deg0.TryGetValue(v, out int vDeg))
                        {
                            vDeg--;
                            if (vDeg < 0)
                            {
                                vDeg = 0;
                            }

                            deg0[v] = vDeg;
                            if (vDeg < 2)
                            {
                                queue.Enqueue(v);
                            }
                        }
                    }
                }

                neigh.Clear();
                deg0[u] = 0;
            }

            var visitedGlobal = new HashSet<int>(4096);
            List<int>? bestCycle = null;
            double bestScore = double.PositiveInfinity;
            int cyclesFound = 0;
            int cycleVertsTotal = 0;

            // Only vertices left at degree exactly two may start a walk, and visitedGlobal keeps a
            // cycle from being walked again from another of its vertices.
            foreach (var kv in adj)
            {
                int start = kv.Key;
                if (visitedGlobal.Contains(start))
                {
                    continue;
                }

                if (!deg0.TryGetValue(start, out int d) || d != 2)
                {
                    continue;
                }

                var cycle = new List<int>(256);
                int prev = -1;
                int cur = start;

                while (true)
                {
                    cycle.Add(cur);
                    visitedGlobal.Add(cur);

                    // A vertex with other than two neighbours is a branch point, so the walk is
                    // discarded.
                    if (!adj.TryGetValue(cur, out HashSet<int>? nNeigh) || nNeigh == null || nNeigh.Count != 2)
                    {
                        cycle.Clear();
                        break;
                    }

                    int next = -1;
                    // Steps to the neighbour other than the one just left; at the start, with prev
                    // -1, the first neighbour in the set is taken.
                    foreach (int x in nNeigh)
                    {
                        if (x != prev)
                        {
                            next = x;
                            break;
                        }
                    }

                    if (next < 0)
                    {
                        cycle.Clear();
                        break;
                    }

                    prev = cur;
                    cur = next;
                    if (cur == start)
                    {
                        break;
                    }

                    // Walks longer than 20,000 vertices are abandoned.
                    if (cycle.Count > 20000)
                    {
                        cycle.Clear();
                        break;
                    }
                }

                if (cycle.Count < 3)
                {
                    continue;
                }

                cyclesFound++;
                cycleVertsTotal += cycle.Count;

                double sum = 0.0;
                for (int ci = 0; ci < cycle.Count; ci++)
                {
                    Point3f p3 = topoVerts[cycle[ci]];
                    sum += Distance2d.PointToPolylineSquared(new Point2d(p3.X, p3.Y), boundaryPolyline2d);
                }

                // The score is the mean of squared XY distances to the polyline; the lowest score
                // wins.
                double avg = sum / cycle.Count;
                if (avg < bestScore)
                {
                    bestScore = avg;
                    bestCycle = cycle;
                }
            }

            if (bestCycle == null || bestCycle.Count < 3)
            {
                LogHelper.Debug($"[TerrainEdit] Hole rim(constraint-edges): no cycle. topoVertsInGraph={adj.Count}, constraintEdges={constraintEdgeCount}, removedEdges={removedEdges}, cyclesFound={cyclesFound}, cycleVertsTotal={cycleVertsTotal}");
                return false;
            }

            for (int i = 0; i < bestCycle.Count; i++)
            {
                rimTop3d.Add(topoVerts[bestCycle[i]]);
            }

            rmsDist = ComputeRmsDistanceToPolyline2d(rimTop3d, boundaryPolyline2d);
            LogHelper.Debug($"[TerrainEdit] Hole rim(constraint-edges) ok: rimPts={rimTop3d.Count}, rmsDist={rmsDist:g6}, constraintEdges={constraintEdgeCount}, removedEdges={removedEdges}, cyclesFound={cyclesFound}, cycleVertsTotal={cycleVertsTotal}");
            return rimTop3d.Count >= 3 && !double.IsNaN(rmsDist) && !double.IsInfinity(rmsDist);
        }

        /// <summary>
        /// Root mean square of the XY distances from each point to the polyline: distances 0.03 and
        /// 0.04 give sqrt((0.0009 + 0.0016) / 2) ≈ 0.0354. Empty input, or a polyline of fewer than
        /// two points, gives positive infinity, which the callers treat as failure.
        /// </summary>
        private static double ComputeRmsDistanceToPolyline2d(List<Point3d> pts3d, List<Point2d> polyline2d)
        {
            if (pts3d == null || pts3d.Count == 0 || polyline2d == null || polyline2d.Count < 2)
            {
                return double.PositiveInfinity;
            }

            double sum2 = 0.0;
            for (int i = 0; i < pts3d.Count; i++)
            {
                Point3d p3 = pts3d[i];
                var p = new Point2d(p3.X, p3.Y);
                sum2 += Distance2d.PointToPolylineSquared(p, polyline2d);
            }

            return Math.Sqrt(sum2 / pts3d.Count);
        }

        /// <summary>
        /// Applies one hole per curve in list order, each to the mesh left by the previous success;
        /// null curves are skipped, and a failing curve leaves the mesh as it was. Returns true
        /// when at least one hole was made.
        /// </summary>
        public static bool TryApplyHole(
            ref Mesh mesh,
            IReadOnlyList<Curve> boundaryCurves,
            double holeDepth,
            double tolerance)
        {
            if (boundaryCurves == null || boundaryCurves.Count == 0)
            {
                return false;
            }

            bool anyApplied = false;
            for (int i = 0; i < boundaryCurves.Count; i++)
            {
                Curve c = boundaryCurves[i];
                if (c == null)
                {
                    continue;
                }

                if (TryApplyHole(ref mesh, c, holeDepth, tolerance))
                {
                    anyApplied = true;
                }
            }

            return anyApplied;
        }

        /// <summary>
        /// Single-curve form: wraps the curve in a one-element array and defers to the list
        /// overload.
        /// </summary>
        public static bool TryApplyCutAndFill(
            ref Mesh mesh,
            Curve boundaryCurve,
            double angleDegrees,
            double tolerance)
        {
            if (boundaryCurve == null)
            {
                return false;
            }

            return TryApplyCutAndFill(
                ref mesh,
                new[] { boundaryCurve },
                angleDegrees,
                tolerance);
        }

        /// <summary>
        /// Sets the ground inside each closed curve onto that curve's target surface and blends the
        /// surroundings back to the original terrain across a band whose width follows from the
        /// slope angle. The steps run in a fixed order: build loops, size each band, cut along all
        /// loops, refine the bands, flip edges, set heights, simplify the flat interiors, then weld
        /// and hand the mesh back. Failures up to the constraint cut return false and leave the
        /// caller's mesh untouched; after the cut the method returns true even when later steps
        /// were cut short by their budgets.
        /// </summary>
        public static bool TryApplyCutAndFill(
            ref Mesh mesh,
            IReadOnlyList<Curve> boundaryCurves,
            double angleDegrees,
            double tolerance)
        {
            if (mesh == null || boundaryCurves == null || boundaryCurves.Count == 0)
            {
                return false;
            }

            // Angles must lie strictly between 0° and 90°: 0 gives no slope and 90 an infinite
            // tangent.
            if (angleDegrees <= 0 || angleDegrees >= 90)
            {
                RhinoApp.WriteLine(T("CutAndFillAngle 必须在 (0, 90) 度之间。", "CutAndFillAngle must be within (0, 90) degrees."));
                return false;
            }

            // The tangent of the angle is the allowed slope: 30° gives about 0.577 and 45° gives
            // 1.
            double tan = Math.Tan(RhinoMath.ToRadians(angleDegrees));
            if (tan <= 0 || double.IsNaN(tan) || double.IsInfinity(tan))
            {
                RhinoApp.WriteLine(T("CutAndFillAngle 无效。", "CutAndFillAngle is invalid."));
                return false;
            }

            // One loop per valid closed curve, each with its mean height, an optional sloped
            // target plane and Width 0; invalid or open curves are skipped without a message.
            if (!TryCreateWorkContext(
                    mesh,
                    boundaryCurves,
                    tolerance,
                    out Transform toLocal,
                    out Transform toWorld,
                    out Mesh localMesh,
                    out List<Loop2dContext> loops))
            {
                RhinoApp.WriteLine(T("CutAndFill：无法建立工作平面或曲线无效。", "CutAndFill: failed to build work plane or curves are invalid."));
                return false;
            }

            int defaultFaceBudget = GetDefaultFaceBudget(localMesh!);
            // The budget grows with face count and adds 200 ms for each loop beyond the first (at
            // most 1200): 50,000 faces and three loops give 900 + 400 = 1300 ms, with a ceiling of
            // 2500.
            int timeBudgetMs = GetDefaultTimeBudgetMs(localMesh!, loops.Count);
            var stopwatch = Stopwatch.StartNew();
            var budget = new TimeBudget(stopwatch, timeBudgetMs);

            LogHelper.Debug($"[TerrainEdit] CutAndFill start: faces={localMesh!.Faces.Count}, loops={loops.Count}, faceBudget={defaultFaceBudget}, timeBudgetMs={timeBudgetMs}, tol={tolerance:g6}, angleDeg={angleDegrees:g6}");

            BoundingBox localBbox = localMesh.GetBoundingBox(true);
            double localBboxDiagonal = localBbox.IsValid ? localBbox.Diagonal.Length : 0.0;
            // Band width cap: half the mesh diagonal, or 10,000 tolerances if the box is invalid.
            double bandMax = localBboxDiagonal > 0 ? localBboxDiagonal * 0.5 : tolerance * 10000.0;

            for (int i = 0; i < loops.Count; i++)
            {
                if (budget.IsExceeded)
                {
                    break;
                }
                // Band width is the horizontal run needed to climb the largest height gap sampled
                // along the loop at the given slope: a gap of 5 at 30° needs 5 / 0.577 ≈ 8.66.
                // Gaps within tolerance give no band, and loops not reached before the budget runs
                // out keep Width 0 and get no band.
                double maxDelta = SampleMaxDeltaOnPolyline(localMesh!, loops[i]);
                double width = maxDelta <= tolerance ? 0.0 : maxDelta / tan;
                if (width < tolerance) width = 0.0;
                if (width > bandMax) width = bandMax;
                loops[i].Width = width;
            }

            LogHelper.Debug($"[TerrainEdit] widths computed: elapsedMs={stopwatch.ElapsedMilliseconds}");

            var polylines = new List<List<Point2d>>(loops.Count);
            for (int i = 0; i < loops.Count; i++)
            {
                polylines.Add(loops[i].Polyline2d);
            }

            LogHelper.Debug($"[TerrainEdit] cut constraints start: faces={localMesh.Faces.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");
            // Cuts the mesh along all loop polylines in one call under the shared stopwatch; a
            // failure or timeout returns false before anything reaches the caller.
            if (!CurveMeshSplitter2_5D.TryCutByLoops(
                    localMesh,
                    polylines,
                    tolerance,
                    stopwatch,
                    timeBudgetMs,
                    out Mesh cutMesh))
            {
                RhinoApp.WriteLine(T("CutAndFill：约束切割失败或超时（为避免卡死已中止）。", "CutAndFill: constraint cut failed or timed out (aborted)."));
                LogHelper.Debug($"[TerrainEdit] constraint cut failed/timeout: elapsedMs={stopwatch.ElapsedMilliseconds}");
                return false;
            }

            localMesh = cutMesh!;
            LogHelper.Debug($"[TerrainEdit] cut constraints done: faces={localMesh.Faces.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");

            LogHelper.Debug($"[TerrainEdit] refine band start: faces={localMesh.Faces.Count}, budget={defaultFaceBudget}, elapsedMs={stopwatch.ElapsedMilliseconds}");
            // Refines around every loop inside its band, drawing on the same stopwatch and budget
            // as the cut.
            BandCdtLikeRefiner.RefineInPlace(
                localMesh,
                loops,
                tolerance,
                defaultFaceBudget,
                stopwatch,
                timeBudgetMs,
                restrictToBand: true);
            LogHelper.Debug($"[TerrainEdit] refine band done: faces={localMesh.Faces.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");

            // Flipping is skipped when the shared budget is already spent; the loop polylines are
            // passed as the constraint loops.
            if (!budget.IsExceeded)
            {
                int flipMaxFlips = localMesh.Faces.Count > 80000 ? 1200 : 4000;
                int flipIters = localMesh.Faces.Count > 80000 ? 1 : 2;
                LogHelper.Debug($"[TerrainEdit] flip start: iters={flipIters}, maxFlips={flipMaxFlips}, elapsedMs={stopwatch.ElapsedMilliseconds}");
                ConstrainedDelaunayEdgeFlipper.ImproveTriangleQualityInPlace(
                    localMesh,
                    flipIters,
                    flipMaxFlips,
                    tolerance,
                    polylines);
                LogHelper.Debug($"[TerrainEdit] flip done: elapsedMs={stopwatch.ElapsedMilliseconds}");
            }

            // The height step gets its own stopwatch with a third of the total budget, clamped to
            // 200..900 ms, so it still runs after a slow cut: a 500 ms budget gives 200 ms, and
            // 2400 ms gives 800.
            int heightBudgetMs = Math.Min(900, Math.Max(200, timeBudgetMs / 3));
            var heightStopwatch = Stopwatch.StartNew();
            LogHelper.Debug($"[TerrainEdit] apply heights start: verts={localMesh.Vertices.Count}, heightBudgetMs={heightBudgetMs}, totalElapsedMs={stopwatch.ElapsedMilliseconds}");
            ApplyCutAndFillHeightfieldInPlace(localMesh, loops, tan, heightStopwatch, heightBudgetMs, tolerance);
            LogHelper.Debug($"[TerrainEdit] apply heights done: heightElapsedMs={heightStopwatch.ElapsedMilliseconds}, totalElapsedMs={stopwatch.ElapsedMilliseconds}");

            // Simplification likewise gets a third of the total budget, clamped to 250..900 ms.
            int simplifyBudgetMs = Math.Min(900, Math.Max(250, timeBudgetMs / 3));
            var simplifyStopwatch = Stopwatch.StartNew();
            LogHelper.Debug($"[TerrainEdit] simplify inside start: faces={localMesh.Faces.Count}, simplifyBudgetMs={simplifyBudgetMs}, totalElapsedMs={stopwatch.ElapsedMilliseconds}");
            // Passed by ref because the simplification may swap localMesh for a rebuilt mesh.
            SimplifyFlattenedInsideRegionInPlace(ref localMesh, loops, tolerance, simplifyStopwatch, simplifyBudgetMs);
            LogHelper.Debug($"[TerrainEdit] simplify inside done: faces={localMesh.Faces.Count}, simplifyElapsedMs={simplifyStopwatch.ElapsedMilliseconds}, totalElapsedMs={stopwatch.ElapsedMilliseconds}");

            var resultMesh = localMesh!;
            // Welds the vertices duplicated at piece seams, drops unused ones and recomputes
            // normals before the hand-back.
            resultMesh.Vertices.CombineIdentical(true, true);
            resultMesh.Vertices.CullUnused();
            resultMesh.Normals.ComputeNormals();
            resultMesh.Compact();

            resultMesh.Transform(toWorld);
            mesh = resultMesh;

            LogHelper.Debug($"[TerrainEdit] CutAndFill done: resultFaces={resultMesh.Faces.Count}, resultVerts={resultMesh.Vertices.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");
            return true;
        }

        /// <summary>
        /// Returns the Chinese text when the two-letter ISO code of Rhino's appearance language
        /// setting is "zh", otherwise the English text; if reading the setting throws, the Chinese
        /// text is returned.
        /// </summary>
        private static string T(string zh, string en)
        {
            try
            {
                string lang = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier)
                    .TwoLetterISOLanguageName;
                return lang == "zh" ? zh : en;
            }
            catch
            {
                return zh;
            }
        }

        /// <summary>
        /// Zero for a null mesh. For 5,000 faces the result is max(25,000, 15,000) = 25,000: the
        /// +20,000 term dominates below 10,000 faces, and the ×3 term dominates above.
        /// </summary>
        private static int GetDefaultFaceBudget(Mesh mesh)
        {
            if (mesh == null)
            {
                return 0;
            }

            int baseFaces = mesh.Faces.Count;
            const int hardCap = 250000;
            int budget = Math.Max(baseFaces + 20000, baseFaces * 3);
            return Math.Min(hardCap, budget);
        }

        /// <summary>
        /// Tiers: up to 30,000 faces 500 ms, up to 80,000 900 ms, up to 150,000 1400 ms, and beyond
        /// that 2000 ms, plus 200 ms per loop after the first (at most 1200), with a total of at
        /// most 2500. 200,000 faces and ten loops give 2000 + 1200 = 3200, capped to 2500.
        /// </summary>
        private static int GetDefaultTimeBudgetMs(Mesh mesh, int loopCount)
        {
            if (mesh == null)
            {
                return 0;
            }

            int faces = mesh.Faces.Count;
            int baseMs = faces <= 30000 ? 500 : faces <= 80000 ? 900 : faces <= 150000 ? 1400 : 2000;
            int extra = Math.Min(1200, Math.Max(0, loopCount - 1) * 200);
            return Math.Min(2500, baseMs + extra);
        }

        /// <summary>
        /// Prepares the hole inputs: a duplicate of the mesh, the curve projected onto world XY,
        /// and its closed 2D polyline. Both transforms stay the identity, so the working mesh
        /// shares world coordinates with the input. Outputs left null or identity mean failure.
        /// </summary>
        private static bool TryCreateWorkContext(
            Mesh inputMesh,
            Curve boundaryCurve,
            double tolerance,
            out Transform toLocal,
            out Transform toWorld,
            out Mesh? localMesh,
            out Curve? boundary2d,
            out List<Point2d>? boundaryPolyline2d)
        {
            toLocal = Transform.Identity;
            toWorld = Transform.Identity;
            localMesh = null;
            boundary2d = null;
            boundaryPolyline2d = null;

            if (inputMesh == null || boundaryCurve == null)
            {
                return false;
            }

            localMesh = inputMesh.DuplicateMesh();
            if (localMesh == null || !localMesh.IsValid)
            {
                return false;
            }

            Curve? workCurve = boundaryCurve.DuplicateCurve();
            if (workCurve == null || !workCurve.IsValid)
            {
                return false;
            }

            // Projection flattens the curve to Z 0; a projected curve that is invalid or not
            // closed fails the context.
            Curve? curve2d = CreateCurveOnWorldXY(workCurve, tolerance);
            if (curve2d == null || !curve2d.IsValid || !curve2d.IsClosed)
            {
                return false;
            }
            boundary2d = curve2d;

            if (!TryGetPolyline2d(boundary2d, tolerance, out boundaryPolyline2d))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loop version for cut and fill. Each valid closed curve contributes its mean Z as a flat
        /// target, a fitted plane when one exists with a non-horizontal normal, and its closed 2D
        /// polyline. Width starts at 0 and is set by the caller. Succeeds when at least one loop
        /// was built.
        /// </summary>
        private static bool TryCreateWorkContext(
            Mesh inputMesh,
            IReadOnlyList<Curve> boundaryCurves,
            double tolerance,
            out Transform toLocal,
            out Transform toWorld,
            out Mesh? localMesh,
            out List<Loop2dContext>? loops)
        {
            toLocal = Transform.Identity;
            toWorld = Transform.Identity;
            localMesh = null;
            loops = null;

            if (inputMesh == null || boundaryCurves == null || boundaryCurves.Count == 0)
            {
                return false;
            }

            localMesh = inputMesh.DuplicateMesh();
            if (localMesh == null || !localMesh.IsValid)
            {
                return false;
            }

            loops = new List<Loop2dContext>(boundaryCurves.Count);

            for (int i = 0; i < boundaryCurves.Count; i++)
            {
                Curve c = boundaryCurves[i];
                if (c == null || !c.IsValid || !c.IsClosed)
                {
                    continue;
                }

                double targetZ = GetCurveTargetZWorld(c);
                // The return value is ignored; usePlane carries the outcome, and false leaves the
                // loop on its flat target height.
                TryGetCurveTargetPlaneHeightfield(
                    c,
                    tolerance,
                    out bool usePlane,
                    out double originX,
                    out double originY,
                    out double originZ,
                    out double normalX,
                    out double normalY,
                    out double normalZ);

                Curve? curve2d = CreateCurveOnWorldXY(c, tolerance);
                if (curve2d == null || !curve2d.IsValid || !curve2d.IsClosed)
                {
                    continue;
                }

                if (TryGetPolyline2d(curve2d, tolerance, out List<Point2d>? poly2d))
                {
                    loops.Add(new Loop2dContext
                    {
                        Polyline2d = poly2d!,
                        Width = 0.0,
                        ZTarget = targetZ,
                        UsePlaneHeight = usePlane,
                        PlaneOriginX = originX,
                        PlaneOriginY = originY,
                        PlaneOriginZ = originZ,
                        PlaneNormalX = normalX,
                        PlaneNormalY = normalY,
                        PlaneNormalZ = normalZ
                    });
                }
            }

            return loops.Count > 0;
        }

        /// <summary>
        /// Uses the curve's own plane when the curve is planar; otherwise it fits a plane through
        /// 48 evenly spaced parameter samples with both ends included. Fails if sampling throws,
        /// the fit fails, or the fitted normal is tiny within tolerance.
        /// </summary>
        private static bool TryGetWorkPlane(Curve curve, double tolerance, out Plane plane)
        {
            plane = Plane.WorldXY;
            if (curve == null)
            {
                return false;
            }

            if (curve.TryGetPlane(out plane))
            {
                return plane.IsValid;
            }

            var pts = new List<Point3d>(64);
            try
            {
                int samples = 48;
                double t0 = curve.Domain.T0;
                double t1 = curve.Domain.T1;
                for (int i = 0; i < samples; i++)
                {
                    double u = (double)i / (samples - 1);
                    double t = t0 + (t1 - t0) * u;
                    pts.Add(curve.PointAt(t));
                }
            }
            catch
            {
                return false;
            }

            if (pts.Count < 3)
            {
                return false;
            }

            var fit = Plane.FitPlaneToPoints(pts, out plane);
            if (fit == PlaneFitResult.Success && plane.IsValid)
            {
                return !plane.ZAxis.IsTiny(tolerance);
            }

            return false;
        }

        /// <summary>
        /// Returns a duplicate of input with every Z set to 0 by planar projection. An open result
        /// gets MakeClosed(tolerance) and is returned whether or not that closes it, so callers
        /// check IsClosed themselves.
        /// </summary>
        private static Curve? CreateCurveOnWorldXY(Curve input, double tolerance)
        {
            if (input == null)
            {
                return null;
            }

            Curve? c = input.DuplicateCurve();
            if (c == null)
            {
                return null;
            }

            // Only remove the Z component by projecting to WorldXY.
            c.Transform(Transform.PlanarProjection(Plane.WorldXY));

            if (c.IsClosed && c.IsValid)
            {
                return c;
            }

            if (!c.IsClosed)
            {
                c.MakeClosed(tolerance);
            }

            return c;
        }

        /// <summary>
        /// Reads the curve as a polyline, or approximates it with one at the given tolerance and a
        /// 5° angle limit, then emits XY points with the first point repeated at the end. A
        /// duplicated closing point is removed before the explicit close, so the list never ends
        /// with two copies of its start. Beyond 4096 points the list is thinned toward 2048.
        /// </summary>
        private static bool TryGetPolyline2d(Curve curve2d, double tolerance, out List<Point2d> polyline)
        {
            polyline = new List<Point2d>();
            if (curve2d == null)
            {
                return false;
            }

            Polyline? pl;
            try
            {
                if (!curve2d.TryGetPolyline(out pl))
                {
                    PolylineCurve? plc = curve2d.ToPolyline(tolerance, RhinoMath.ToRadians(5.0), tolerance, 0.0);
                    if (plc == null || !plc.TryGetPolyline(out pl))
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            if (pl == null || !pl.IsValid || pl.Count < 3)
            {
                return false;
            }

            int count = pl.Count;
            // end leaves out a closing point equal to the first within tolerance; three distinct
            // points are required.
            int end = pl[0].DistanceTo(pl[count - 1]) <= tolerance ? count - 1 : count;
            if (end < 3)
            {
                return false;
            }

            for (int i = 0; i < end; i++)
            {
                polyline.Add(new Point2d(pl[i].X, pl[i].Y));
            }

            polyline.Add(polyline[0]);

            if (polyline.Count > 4096)
            {
                SimplifyClosedPolyline2dInPlace(polyline, tolerance, maxPoints: 2048);
            }

            return true;
        }

        /// <summary>
        /// Thins a closed polyline in place in three stages: drop points within tolerance of the
        /// previous kept point, drop points within five tolerances of the chord joining their
        /// neighbours, then keep every step-th point so that at most about maxPoints remain. The
        /// list ends closed with its first point repeated. With 5000 points left after the chord
        /// test and maxPoints 2048, step is ceil(5000 / 2048) = 3, which keeps 1667 points.
        /// </summary>
        private static void SimplifyClosedPolyline2dInPlace(List<Point2d> polyline, double tolerance, int maxPoints)
        {
            if (polyline == null || polyline.Count < 4)
            {
                return;
            }

            if (polyline[0].DistanceTo(polyline[polyline.Count - 1]) > tolerance)
            {
                polyline.Add(polyline[0]);
            }

            var core = new List<Point2d>(polyline.Count);
            for (int i = 0; i < polyline.Count - 1; i++)
            {
                core.Add(polyline[i]);
            }

            double tol2 = tolerance * tolerance;
            var dedup = new List<Point2d>(core.Count);
            for (int i = 0; i < core.Count; i++)
            {
                if (dedup.Count == 0)
                {
                    dedup.Add(core[i]);
                    continue;
                }

                Point2d a = dedup[dedup.Count - 1];
                Point2d b = core[i];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                if (dx * dx + dy * dy <= tol2)
                {
                    continue;
                }

                dedup.Add(b);
            }

            if (dedup.Count < 3)
            {
                return;
            }

            // The chord test measures each point against its neighbours in the deduplicated list,
            // not against points already kept in the reduced list.
            double drop = Math.Max(tolerance * 5.0, tolerance);
            double drop2 = drop * drop;

            var reduced = new List<Point2d>(dedup.Count);
            for (int i = 0; i < dedup.Count; i++)
            {
                Point2d prev = dedup[(i - 1 + dedup.Count) % dedup.Count];
                Point2d cur = dedup[i];
                Point2d next = dedup[(i + 1) % dedup.Count];
                double d2 = Distance2d.PointToSegmentSquared(cur, prev, next);
                if (d2 > drop2)
                {
                    reduced.Add(cur);
                }
            }

            // If the chord test leaves fewer than three points, the deduplicated list is used
            // instead.
            if (reduced.Count < 3)
            {
                reduced = dedup;
            }

            if (maxPoints > 0 && reduced.Count > maxPoints)
            {
                int step = (int)Math.Ceiling((double)reduced.Count / maxPoints);
                if (step < 1)
                {
                    step = 1;
                }

                var capped = new List<Point2d>(maxPoints);
                for (int i = 0; i < reduced.Count; i += step)
                {
                    capped.Add(reduced[i]);
                }
                reduced = capped;
            }

            polyline.Clear();
            for (int i = 0; i < reduced.Count; i++)
            {
                polyline.Add(reduced[i]);
            }

            polyline.Add(polyline[0]);
        }
        
        /// <summary>
        /// Thin wrapper over CurveMeshSplitter2_5D.TrySplit that also requires the inside part to
        /// have at least one face; the outside part may be empty.
        /// </summary>
        private static bool TrySplitMeshByBoundary(
            Mesh mesh,
            List<Point2d> boundaryPolyline2d,
            double tolerance,
            Stopwatch stopwatch,
            int timeBudgetMs,
            out Mesh inside,
            out Mesh outside)
        {
            inside = new Mesh();
            outside = new Mesh();

            if (mesh == null || boundaryPolyline2d == null)
            {
                return false;
            }

            if (!CurveMeshSplitter2_5D.TrySplit(mesh, boundaryPolyline2d, tolerance, stopwatch, timeBudgetMs, out inside, out outside))
            {
                return false;
            }

            return inside.Faces.Count > 0;
        }

        /// <summary>
        /// Offsets the curve in world XY by +distance and -distance with sharp corners and returns
        /// the closed result with the largest area, which for a simple closed curve is the outward
        /// side. Returns null when neither side gives a closed curve.
        /// </summary>
        private static Curve? TryCreateOutwardOffset(Curve curve2d, double distance, double tolerance)
        {
            if (curve2d == null)
            {
                return null;
            }

            Curve[]? offsetPlus = curve2d.Offset(Plane.WorldXY, distance, tolerance, CurveOffsetCornerStyle.Sharp);
            Curve[]? offsetMinus = curve2d.Offset(Plane.WorldXY, -distance, tolerance, CurveOffsetCornerStyle.Sharp);

            // Choose the larger closed curve
            Curve? best = null;
            double bestArea = -1;

            TryPickLargestClosedOffset(offsetPlus, ref best, ref bestArea);
            TryPickLargestClosedOffset(offsetMinus, ref best, ref bestArea);

            return best;
        }

        /// <summary>
        /// Replaces best with any valid closed offset whose absolute area beats bestArea; curves
        /// whose area cannot be computed are skipped.
        /// </summary>
        private static void TryPickLargestClosedOffset(Curve[]? offsets, ref Curve? best, ref double bestArea)
        {
            if (offsets == null)
            {
                return;
            }

            for (int i = 0; i < offsets.Length; i++)
            {
                Curve c = offsets[i];
                if (c == null || !c.IsValid || !c.IsClosed)
                {
                    continue;
                }

                var amp = AreaMassProperties.Compute(c);
                if (amp == null)
                {
                    continue;
                }

                double area = Math.Abs(amp.Area);
                if (area > bestArea)
                {
                    bestArea = area;
                    best = c;
                }
            }
        }

        /// <summary>
        /// Splits quads into triangles in place; an exception leaves the mesh as it is.
        /// </summary>
        private static void TriangulateInPlace(Mesh mesh)
        {
            if (mesh == null)
            {
                return;
            }

            try
            {
                mesh.Faces.ConvertQuadsToTriangles();
            }
            catch
            {
                // no-op
            }
        }

        /// <summary>
        /// Height at the centre of the curve's bounding box; 0 for a null curve or an invalid box.
        /// </summary>
        private static double GetCurveTargetZLocal(Curve localBoundary2d)
        {
            if (localBoundary2d == null)
            {
                return 0.0;
            }

            BoundingBox bbox = localBoundary2d.GetBoundingBox(true);
            if (!bbox.IsValid)
            {
                return 0.0;
            }

            return bbox.Center.Z;
        }

        /// <summary>
        /// Largest absolute gap between the loop's target height and the mesh surface, sampled at
        /// up to 256 polyline vertices picked at even index steps. For a 1000-point polyline,
        /// samples 1 and 255 map to indices 4 and 999.
        /// </summary>
        private static double SampleMaxDeltaOnPolyline(Mesh mesh, Loop2dContext loop)
        {
            if (mesh == null || loop == null || loop.Polyline2d == null || loop.Polyline2d.Count < 2)
            {
                return 0.0;
            }

            List<Point2d> poly = loop.Polyline2d;

            BoundingBox bbox = mesh.GetBoundingBox(true);
            // The rays start at the box top plus its diagonal plus 1, above every mesh point, so
            // the highest surface is hit first.
            double rayStartZ = bbox.Max.Z + bbox.Diagonal.Length + 1.0;

            int samples = Math.Min(256, poly.Count);
            double maxDelta = 0.0;
            for (int i = 0; i < samples; i++)
            {
                int idx = (int)Math.Round(((double)i / (samples - 1)) * (poly.Count - 1));
                if (idx < 0) idx = 0;
                if (idx >= poly.Count) idx = poly.Count - 1;

                Point2d p2 = poly[idx];
                double tz = TargetZAtXY(loop, p2.X, p2.Y);
                double mz = GetMeshZAtXY(mesh, p2.X, p2.Y, rayStartZ);
                double d = Math.Abs(tz - mz);
                if (d > maxDelta)
                {
                    maxDelta = d;
                }
            }

            return maxDelta;
        }

        /// <summary>
        /// Casts a ray straight down from rayStartZ; with a unit direction the returned parameter
        /// is the distance travelled, so the hit height is rayStartZ - t. A miss (negative
        /// parameter) or an exception falls back to the Z of the mesh point nearest the ray start.
        /// </summary>
        private static double GetMeshZAtXY(Mesh mesh, double x, double y, double rayStartZ)
        {
            if (mesh == null)
            {
                return 0.0;
            }

            try
            {
                var ray = new Ray3d(new Point3d(x, y, rayStartZ), -Vector3d.ZAxis);
                double t = Rhino.Geometry.Intersect.Intersection.MeshRay(mesh, ray, out int[] faceIndices);
                if (t >= 0.0)
                {
                    return rayStartZ - t;
                }
            }
            catch
            {
                // no-op
            }

            Point3d closest = mesh.ClosestPoint(new Point3d(x, y, rayStartZ));
            return closest.Z;
        }

        /// <summary>
        /// Sets every vertex height to zTarget, keeping XY.
        /// </summary>
        private static void FlattenMeshToZ(Mesh mesh, double zTarget)
        {
            if (mesh == null)
            {
                return;
            }

            MeshVertexList verts = mesh.Vertices;
            for (int i = 0; i < verts.Count; i++)
            {
                Point3d v = verts.Point3dAt(i);
                verts.SetVertex(i, v.X, v.Y, zTarget);
            }
        }

        /// <summary>
        /// Sets every vertex height to the loop's target surface at that vertex's XY.
        /// </summary>
        private static void ProjectMeshToTargetHeightfield(Mesh mesh, Loop2dContext loop)
        {
            if (mesh == null || loop == null)
            {
                return;
            }

            MeshVertexList verts = mesh.Vertices;
            for (int i = 0; i < verts.Count; i++)
            {
                Point3d v = verts.Point3dAt(i);
                double z = TargetZAtXY(loop, v.X, v.Y);
                verts.SetVertex(i, v.X, v.Y, z);
            }
        }


        /// <summary>
        /// Writes the final heights after the cut. Vertices of faces whose XY centroid lies inside
        /// a loop are set onto that loop's target surface; other vertices within a loop's band are
        /// blended back toward their own height under the slope limit. Work is confined, through a
        /// triangle grid, to faces found in each loop's box (inside) or in that box grown by Width
        /// (band). Every phase checks the budget and may stop with only part of the mesh updated.
        /// </summary>
        private static void ApplyCutAndFillHeightfieldInPlace(
            Mesh mesh,
            IReadOnlyList<Loop2dContext> loops,
            double tan,
            Stopwatch stopwatch,
            int timeBudgetMs,
            double tolerance)
        {
            if (mesh == null || loops == null || loops.Count == 0)
            {
                return;
            }

            var budget = new TimeBudget(stopwatch, timeBudgetMs);
            LogHelper.Debug($"[TerrainEdit] heights phase budget: timeBudgetMs={timeBudgetMs}, exceededAtEntry={budget.IsExceeded}");

            BoundingBox bbox = mesh.GetBoundingBox(true);
            double diag = bbox.IsValid ? bbox.Diagonal.Length : 0.0;
            // Triangle grid cell: 1/128 of the diagonal, at least 50 tolerances.
            double cellSize = Math.Max(tolerance * 50.0, diag > 0 ? diag / 128.0 : tolerance * 500.0);

            var index = new TriangleGridIndex2d(mesh, cellSize);

            var loopMinX = new double[loops.Count];
            var loopMinY = new double[loops.Count];
            var loopMaxX = new double[loops.Count];
            var loopMaxY = new double[loops.Count];
            var loopMinEffectiveX = new double[loops.Count];
            var loopMinEffectiveY = new double[loops.Count];
            var loopMaxEffectiveX = new double[loops.Count];
            var loopMaxEffectiveY = new double[loops.Count];

            for (int li = 0; li < loops.Count; li++)
            {
                List<Point2d> poly = loops[li].Polyline2d;
                // A loop without a usable polyline gets an inverted box (min 1, max 0), so every
                // later box test for it fails.
                if (poly == null || poly.Count < 2)
                {
                    loopMinX[li] = loopMinY[li] = 1.0;
                    loopMaxX[li] = loopMaxY[li] = 0.0;
                    loopMinEffectiveX[li] = loopMinEffectiveY[li] = 1.0;
                    loopMaxEffectiveX[li] = loopMaxEffectiveY[li] = 0.0;
                    continue;
                }

                double minX = double.PositiveInfinity;
                double minY = double.PositiveInfinity;
                double maxX = double.NegativeInfinity;
                double maxY = double.NegativeInfinity;
                for (int i = 0; i < poly.Count; i++)
                {
                    Point2d p = poly[i];
                    if (p.X < minX) minX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y > maxY) maxY = p.Y;
                }

                loopMinX[li] = minX;
                loopMinY[li] = minY;
                loopMaxX[li] = maxX;
                loopMaxY[li] = maxY;

                // The band box is the loop box grown by its band width on every side.
                double effW = loops[li].Width;
                loopMinEffectiveX[li] = minX - effW;
                loopMinEffectiveY[li] = minY - effW;
                loopMaxEffectiveX[li] = maxX + effW;
                loopMaxEffectiveY[li] = maxY + effW;
            }

            // Candidate faces:
            // 1) Inside region uses the boundary AABB (not boundary+width).
            // 2) Band region uses boundary+width to allow blending.
            var candidateFacesInside = new HashSet<int>(4096);
            var candidateFacesBand = new HashSet<int>(4096);
            for (int i = 0; i < loops.Count; i++)
            {
                if (budget.IsExceeded)
                {
                    break;
                }

                if (loopMaxX[i] < loopMinX[i] || loopMaxY[i] < loopMinY[i])
                {
                    continue;
                }

                // Faces that may lie inside come from the plain loop box; faces that may lie in
                // the band come from the grown box, and only for loops that have a band.
                foreach (int faceIdx in index.QueryByAabb(loopMinX[i], loopMinY[i], loopMaxX[i], loopMaxY[i]))
                {
                    candidateFacesInside.Add(faceIdx);
                }

                if (loops[i].Width > 1e-12)
                {
                    foreach (int faceIdx in index.QueryByAabb(loopMinEffectiveX[i], loopMinEffectiveY[i], loopMaxEffectiveX[i], loopMaxEffectiveY[i]))
                    {
                        candidateFacesBand.Add(faceIdx);
                    }
                }
            }

            MeshFaceList faces = mesh.Faces;
            MeshVertexList verts = mesh.Vertices;
            int vCount = verts.Count;

            // vertexLoopIndex maps each vertex to the loop it is inside, or -1 for none.
            int[] vertexLoopIndex = new int[vCount];
            for (int i = 0; i < vCount; i++)
            {
                vertexLoopIndex[i] = -1;
            }

            // Only vertices that participate in candidate faces can possibly be inside some loop.
            var vertexCandidates = new HashSet<int>(8192);
            // Each face is classified by its XY centroid, and the first loop containing it wins;
            // its vertices are marked for that loop unless already marked. A vertex shared by an
            // inside face and an outside face is therefore marked inside, so the ring of vertices
            // along the loop edge is flattened too.
            foreach (int faceIdx in candidateFacesInside)
            {
                if (budget.IsExceeded)
                {
                    break;
                }

                if (faceIdx < 0 || faceIdx >= faces.Count)
                {
                    continue;
                }

                MeshFace mf = faces[faceIdx];
                int a = mf.A;
                int b = mf.B;
                int c = mf.C;
                int d = mf.IsQuad ? mf.D : -1;

                if (a >= 0 && a < vCount) vertexCandidates.Add(a);
                if (b >= 0 && b < vCount) vertexCandidates.Add(b);
                if (c >= 0 && c < vCount) vertexCandidates.Add(c);
                if (d >= 0 && d < vCount) vertexCandidates.Add(d);

                Point3d pa = verts.Point3dAt(a);
                Point3d pb = verts.Point3dAt(b);
                Point3d pc = verts.Point3dAt(c);

                double cx;
                double cy;
                if (d >= 0)
                {
                    Point3d pd = verts.Point3dAt(d);
                    cx = (pa.X + pb.X + pc.X + pd.X) / 4.0;
                    cy = (pa.Y + pb.Y + pc.Y + pd.Y) / 4.0;
                }
                else
                {
                    cx = (pa.X + pb.X + pc.X) / 3.0;
                    cy = (pa.Y + pb.Y + pc.Y) / 3.0;
                }

                var cPt = new Point2d(cx, cy);
                int insideLoopIndex = -1;

                for (int li = 0; li < loops.Count; li++)
                {
                    if (cx < loopMinX[li] || cx > loopMaxX[li] || cy < loopMinY[li] || cy > loopMaxY[li])
                    {
                        continue;
                    }

                    if (PointInPolygon2d.Contains(loops[li].Polyline2d, cPt, tolerance))
                    {
                        insideLoopIndex = li;
                        break;
                    }
                }

                if (insideLoopIndex >= 0)
                {
                    if (a >= 0 && a < vCount && vertexLoopIndex[a] < 0) vertexLoopIndex[a] = insideLoopIndex;
                    if (b >= 0 && b < vCount && vertexLoopIndex[b] < 0) vertexLoopIndex[b] = insideLoopIndex;
                    if (c >= 0 && c < vCount && vertexLoopIndex[c] < 0) vertexLoopIndex[c] = insideLoopIndex;
                    if (d >= 0 && d < vCount && vertexLoopIndex[d] < 0) vertexLoopIndex[d] = insideLoopIndex;
                }
            }

            int insideMarkedVerts = 0;
            for (int i = 0; i < vCount; i++)
            {
                if (vertexLoopIndex[i] >= 0)
                {
                    insideMarkedVerts++;
                }
            }

            LogHelper.Debug($"[TerrainEdit] inside mark: facesInAabb={candidateFacesInside.Count}, bandFacesInAabb={candidateFacesBand.Count}, insideMarkedVerts={insideMarkedVerts}, insideVertexCandidates={vertexCandidates.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");

            // If inside-face marking failed, fall back to vertex-loop marking,
            // but only for the bounded vertex candidate set (not all mesh vertices).
            if (insideMarkedVerts == 0 && vertexCandidates.Count > 0)
            {
                int checkedVertices = 0;
                int newlyMarked = 0;
                foreach (int vi in vertexCandidates)
                {
                    // Even with the budget spent, at least 2,000 vertices are checked before this
                    // fallback gives up.
                    if (budget.IsExceeded && checkedVertices > 2000)
                    {
                        break;
                    }

                    if (vi < 0 || vi >= vCount)
                    {
                        continue;
                    }

                    Point3d pv = verts.Point3dAt(vi);
                    double px2 = pv.X;
                    double py2 = pv.Y;

                    var pPt2 = new Point2d(px2, py2);
                    int insideLoopIndex2 = -1;

                    for (int li = 0; li < loops.Count; li++)
                    {
                        if (px2 < loopMinX[li] || px2 > loopMaxX[li] || py2 < loopMinY[li] || py2 > loopMaxY[li])
                        {
                            continue;
                        }

                        if (PointInPolygon2d.Contains(loops[li].Polyline2d, pPt2, tolerance))
                        {
                            insideLoopIndex2 = li;
                            break;
                        }
                    }

                    if (insideLoopIndex2 >= 0 && vertexLoopIndex[vi] < 0)
                    {
                        vertexLoopIndex[vi] = insideLoopIndex2;
                        newlyMarked++;
                    }

                    checkedVertices++;
                }

                LogHelper.Debug($"[TerrainEdit] inside fallback: checkedVerts={checkedVertices}, newlyMarkedVerts={newlyMarked}, elapsedMs={stopwatch.ElapsedMilliseconds}");
            }

            // Vertices to update: every vertex of a band face, plus every vertex marked inside.
            var candidateVerts = new HashSet<int>(8192);
            foreach (int faceIdx in candidateFacesBand)
            {
                if (budget.IsExceeded)
                {
                    break;
                }

                if (faceIdx < 0 || faceIdx >= faces.Count)
                {
                    continue;
                }

                MeshFace mf = faces[faceIdx];
                candidateVerts.Add(mf.A);
                candidateVerts.Add(mf.B);
                candidateVerts.Add(mf.C);
                if (mf.IsQuad)
                {
                    candidateVerts.Add(mf.D);
                }
            }

            for (int vi = 0; vi < vCount; vi++)
            {
                if (vertexLoopIndex[vi] >= 0)
                {
                    candidateVerts.Add(vi);
                }
            }

            int insideCount = 0;
            int bandCount = 0;
            int changedVerts = 0;
            double maxAbsDz = 0.0;
            double sumAbsDz = 0.0;

            foreach (int vi in candidateVerts)
            {
                if (budget.IsExceeded)
                {
                    break;
                }

                if (vi < 0 || vi >= vCount)
                {
                    continue;
                }

                Point3d v = verts.Point3dAt(vi);
                double px = v.X;
                double py = v.Y;
                var pPt = new Point2d(px, py);

                int loopIndex = vertexLoopIndex[vi];
                // Inside vertices are set onto the target surface unconditionally; the statistics
                // count only those that move by more than a tenth of a tolerance.
                if (loopIndex >= 0)
                {
                    double zTarget = TargetZAtXY(loops[loopIndex], px, py);
                    double dz = Math.Abs(zTarget - v.Z);
                    if (dz > tolerance * 0.1)
                    {
                        changedVerts++;
                        if (dz > maxAbsDz) maxAbsDz = dz;
                        sumAbsDz += dz;
                    }
                    verts.SetVertex(vi, px, py, zTarget);
                    insideCount++;
                    continue;
                }

                // Other vertices use the nearest loop, in XY distance to its polyline, among loops
                // whose grown box holds them and which have a band.
                int bestLoop = -1;
                double bestDist2 = double.MaxValue;
                for (int li = 0; li < loops.Count; li++)
                {
                    if (px < loopMinEffectiveX[li] || px > loopMaxEffectiveX[li] || py < loopMinEffectiveY[li] || py > loopMaxEffectiveY[li])
                    {
                        continue;
                    }

                    if (loops[li].Width <= 1e-12)
                    {
                        continue;
                    }

                    double d2 = Distance2d.PointToPolylineSquared(pPt, loops[li].Polyline2d);
                    if (d2 < bestDist2)
                    {
                        bestDist2 = d2;
                        bestLoop = li;
                    }
                }

                if (bestLoop < 0)
                {
                    continue;
                }

                double width = loops[bestLoop].Width;
                if (width <= 1e-12)
                {
                    continue;
                }

                double dist = Math.Sqrt(bestDist2);
                // Vertices beyond the band width keep their height.
                if (dist > width)
                {
                    continue;
                }

                double tzHere = TargetZAtXY(loops[bestLoop], px, py);
                double sNorm = dist / width;
                if (sNorm < 0.0) sNorm = 0.0;
                if (sNorm > 1.0) sNorm = 1.0;

                // Blends from the target at the loop edge to the original height at the band edge,
                // then clamps to within tan × dist of the target. With target 50, original 60,
                // width 10, tan 0.5 and dist 4: eta 0.352 gives 53.52, above the limit 52, so the
                // vertex is set to 52.
                double eta = Smoothstep(sNorm);
                double target = tzHere * (1.0 - eta) + v.Z * eta;

                double lower = tzHere - tan * dist;
                double upper = tzHere + tan * dist;
                if (target < lower) target = lower;
                if (target > upper) target = upper;

                verts.SetVertex(vi, px, py, target);
                bandCount++;

                double dzBand = Math.Abs(target - v.Z);
                if (dzBand > tolerance * 0.1)
                {
                    changedVerts++;
                    if (dzBand > maxAbsDz) maxAbsDz = dzBand;
                    sumAbsDz += dzBand;
                }
            }

            double avgAbsDz = changedVerts > 0 ? (sumAbsDz / changedVerts) : 0.0;
            LogHelper.Debug($"[TerrainEdit] heights updated: insideVerts={insideCount}, bandVerts={bandCount}, candidateVerts={candidateVerts.Count}, changedVerts={changedVerts}, maxAbsDz={maxAbsDz:g6}, avgAbsDz={avgAbsDz:g6}, elapsedMs={stopwatch.ElapsedMilliseconds}");
        }

        /// <summary>
        /// Reduces the face count in the flattened interior of each loop. Faces well inside a loop
        /// are copied into a separate piece, reduced with the piece's boundary vertices locked, set
        /// back onto the target surface, and swapped in for the original faces. Meshes under 500
        /// faces, and loops claiming fewer than 300 faces, are left alone. When nothing is reduced,
        /// mesh is untouched; otherwise it is replaced by a rebuilt mesh.
        /// </summary>
        private static void SimplifyFlattenedInsideRegionInPlace(
            ref Mesh mesh,
            IReadOnlyList<Loop2dContext> loops,
            double tolerance,
            Stopwatch stopwatch,
            int timeBudgetMs)
        {
            if (mesh == null || loops == null || loops.Count == 0)
            {
                return;
            }

            if (!mesh.IsValid || mesh.Faces.Count < 500)
            {
                return;
            }

            var budget = new TimeBudget(stopwatch, timeBudgetMs);

            BoundingBox bbox = mesh.GetBoundingBox(true);
            double diag = bbox.IsValid ? bbox.Diagonal.Length : 0.0;
            double cellSize = Math.Max(tolerance * 50.0, diag > 0 ? diag / 128.0 : tolerance * 500.0);
            var index = new TriangleGridIndex2d(mesh, cellSize);

            // faceLoop records which loop claimed each face (-1 for none); the first loop to claim
            // a face keeps it.
            var faceLoop = new int[mesh.Faces.Count];
            for (int i = 0; i < faceLoop.Length; i++)
            {
                faceLoop[i] = -1;
            }

            var loopMinX = new double[loops.Count];
            var loopMinY = new double[loops.Count];
            var loopMaxX = new double[loops.Count];
            var loopMaxY = new double[loops.Count];

            for (int li = 0; li < loops.Count; li++)
            {
                List<Point2d> poly = loops[li].Polyline2d;

                if (poly == null || poly.Count < 2)
                {
                    loopMinX[li] = loopMinY[li] = 1.0;
                    loopMaxX[li] = loopMaxY[li] = 0.0;
                    continue;
                }

                double minX = double.PositiveInfinity;
                double minY = double.PositiveInfinity;
                double maxX = double.NegativeInfinity;
                double maxY = double.NegativeInfinity;
                for (int i = 0; i < poly.Count; i++)
                {
                    Point2d p = poly[i];
                    if (p.X < minX) minX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y > maxY) maxY = p.Y;
                }

                loopMinX[li] = minX;
                loopMinY[li] = minY;
                loopMaxX[li] = maxX;
                loopMaxY[li] = maxY;
            }

            MeshFaceList faces = mesh.Faces;
            MeshVertexList verts = mesh.Vertices;

            for (int li = 0; li < loops.Count; li++)
            {
                if (budget.IsExceeded)
                {
                    break;
                }

                Loop2dContext loop = loops[li];
                List<Point2d> poly = loop.Polyline2d;
                if (poly == null || poly.Count < 4)
                {
                    continue;
                }

                if (loopMaxX[li] < loopMinX[li] || loopMaxY[li] < loopMinY[li])
                {
                    continue;
                }

                double width = loop.Width;
                // Faces whose centroid lies within safeBand inside the loop edge are left out:
                // with tolerance 0.01 and width 10 the margin is max(0.8, 3.5) = 3.5, and a loop
                // without a band uses 80 tolerances.
                double safeBand = Math.Max(tolerance * 80.0, width > tolerance ? width * 0.35 : 0.0);

                foreach (int faceIndex in index.QueryByAabb(loopMinX[li], loopMinY[li], loopMaxX[li], loopMaxY[li]))
                {
                    if (budget.IsExceeded)
                    {
                        break;
                    }

                    if (faceIndex < 0 || faceIndex >= faces.Count)
                    {
                        continue;
                    }

                    if (faceLoop[faceIndex] >= 0)
                    {
                        continue;
                    }

                    MeshFace mf = faces[faceIndex];
                    Point3d a = verts.Point3dAt(mf.A);
                    Point3d b = verts.Point3dAt(mf.B);
                    Point3d c = verts.Point3dAt(mf.C);

                    double cx;
                    double cy;

                    if (mf.IsQuad)
                    {
                        Point3d d = verts.Point3dAt(mf.D);
                        cx = (a.X + b.X + c.X + d.X) / 4.0;
                        cy = (a.Y + b.Y + c.Y + d.Y) / 4.0;
                    }
                    else
                    {
                        cx = (a.X + b.X + c.X) / 3.0;
                        cy = (a.Y + b.Y + c.Y) / 3.0;
                    }

                    if (cx < loopMinX[li] || cx > loopMaxX[li] || cy < loopMinY[li] || cy > loopMaxY[li])
                    {
                        continue;
                    }

                    var cPt = new Point2d(cx, cy);
                    if (!PointInPolygon2d.Contains(poly, cPt, tolerance))
                    {
                        continue;
                    }

                    double distToBoundary = Math.Sqrt(Distance2d.PointToPolylineSquared(cPt, poly));
                    if (distToBoundary <= safeBand)
                    {
                        continue;
                    }

                    faceLoop[faceIndex] = li;
                }
            }

            var removedFaceSet = new HashSet<int>(4096);
            var pieces = new List<Mesh>(loops.Count);

            for (int li = 0; li < loops.Count; li++)
            {
                if (budget.IsExceeded)
                {
                    break;
                }

                var faceIndices = new List<int>(2048);
                for (int fi = 0; fi < faceLoop.Length; fi++)
                {
                    if (faceLoop[fi] == li)
                    {
                        faceIndices.Add(fi);
                    }
                }

                if (faceIndices.Count == 0)
                {
                    continue;
                }

                // Loops with fewer than 300 claimed faces are skipped.
                if (faceIndices.Count < 300)
                {
                    continue;
                }

                // The piece is a standalone mesh built from the claimed faces, with vertex indices
                // remapped through map so that shared vertices stay shared.
                var piece = new Mesh();
                var map = new Dictionary<int, int>(faceIndices.Count * 2);

                for (int i = 0; i < faceIndices.Count; i++)
                {
                    int fi = faceIndices[i];
                    if (fi < 0 || fi >= faces.Count)
                    {
                        continue;
                    }

                    MeshFace mf = faces[fi];

                    int a = MapVertex(piece, map, mf.A, verts.Point3dAt(mf.A));
                    int b = MapVertex(piece, map, mf.B, verts.Point3dAt(mf.B));
                    int c = MapVertex(piece, map, mf.C, verts.Point3dAt(mf.C));

                    if (mf.IsQuad)
                    {
                        int d = MapVertex(piece, map, mf.D, verts.Point3dAt(mf.D));
                        piece.Faces.AddFace(a, b, c, d);
                    }
                    else
                    {
                        piece.Faces.AddFace(a, b, c);
                    }
                }

                piece.Vertices.CombineIdentical(true, true);
                piece.Vertices.CullUnused();
                piece.Compact();

                // After welding, a piece must still be valid and hold at least 200 faces.
                if (!piece.IsValid || piece.Faces.Count < 200)
                {
                    continue;
                }

                List<int> boundaryVertexIndices = GetBoundaryVertexIndices(piece);
                int origFaces = piece.Faces.Count;
                // Target face count is the largest of 120, twice the boundary vertex count, and
                // 40% of the faces: 2,000 faces with 150 boundary vertices give max(120, 300, 800)
                // = 800. If the target is within 8 of the current count, the reduction is skipped.
                int target = Math.Max(Math.Max(120, boundaryVertexIndices.Count * 2), (int)Math.Round(origFaces * 0.40));
                if (target >= origFaces - 8)
                {
                    continue;
                }

                bool reduced = false;
                try
                {
                    var reduceParams = new ReduceMeshParameters
                    {
                        DesiredPolygonCount = target,
                        AllowDistortion = false,
                        Accuracy = 5,
                        NormalizeMeshSize = true
                    };

                    // The piece's boundary vertices are locked for the reduction, so their
                    // positions still match the neighbouring kept faces when the pieces are welded
                    // back in.
                    var lockedComponents = new ComponentIndex[boundaryVertexIndices.Count];
                    for (int i = 0; i < boundaryVertexIndices.Count; i++)
                    {
                        lockedComponents[i] = new ComponentIndex(ComponentIndexType.MeshVertex, boundaryVertexIndices[i]);
                    }

                    reduceParams.LockedComponents = lockedComponents;
                    reduced = piece.Reduce(reduceParams);
                }
                catch
                {
                    reduced = false;
                }

                if (!reduced || !piece.IsValid || piece.Faces.Count <= 0)
                {
                    continue;
                }

                Loop2dContext lc = loops[li];
                // Every piece vertex is set back onto the loop's target surface after the
                // reduction.
                for (int vi = 0; vi < piece.Vertices.Count; vi++)
                {
                    Point3d v = piece.Vertices.Point3dAt(vi);
                    double zTarget = TargetZAtXY(lc, v.X, v.Y);
                    piece.Vertices.SetVertex(vi, v.X, v.Y, zTarget);
                }

                piece.Normals.ComputeNormals();
                piece.Compact();

                // Original faces are removed only for pieces that reduced successfully.
                for (int i = 0; i < faceIndices.Count; i++)
                {
                    removedFaceSet.Add(faceIndices[i]);
                }

                pieces.Add(piece);
            }

            if (removedFaceSet.Count == 0 || pieces.Count == 0)
            {
                return;
            }

            // Rebuild: keep all original vertices and the faces not replaced, then append the
            // pieces. Welding joins piece boundaries to the kept faces, and CullUnused drops
            // vertices that only removed faces used.
            var outMesh = new Mesh();
            for (int vi = 0; vi < verts.Count; vi++)
            {
                Point3d p = verts.Point3dAt(vi);
                outMesh.Vertices.Add(p);
            }

            for (int fi = 0; fi < faces.Count; fi++)
            {
                if (removedFaceSet.Contains(fi))
                {
                    continue;
                }

                MeshFace mf = faces[fi];
                if (mf.IsQuad)
                {
                    outMesh.Faces.AddFace(mf.A, mf.B, mf.C, mf.D);
                }
                else
                {
                    outMesh.Faces.AddFace(mf.A, mf.B, mf.C);
                }
            }

            for (int pi = 0; pi < pieces.Count; pi++)
            {
                outMesh.Append(pieces[pi]);
            }

            outMesh.Vertices.CombineIdentical(true, true);
            outMesh.Vertices.CullUnused();
            outMesh.Normals.ComputeNormals();
            outMesh.Compact();

            mesh = outMesh;
            LogHelper.Debug($"[TerrainEdit] simplify inside: removedFaces={removedFaceSet.Count}, pieces={pieces.Count}, resultFaces={mesh.Faces.Count}, elapsedMs={stopwatch.ElapsedMilliseconds}");
        }

        /// <summary>
        /// Counts how many faces use each undirected edge; both ends of any edge used exactly once
        /// are boundary vertices. Indices come back in ascending order.
        /// </summary>
        private static List<int> GetBoundaryVertexIndices(Mesh mesh)
        {
            var res = new List<int>(1024);
            if (mesh == null || mesh.Faces.Count == 0)
            {
                return res;
            }

            var edgeUse = new Dictionary<long, int>(4096);
            MeshFaceList faces = mesh.Faces;
            for (int fi = 0; fi < faces.Count; fi++)
            {
                MeshFace mf = faces[fi];
                if (mf.IsQuad)
                {
                    AddEdgeUse(edgeUse, mf.A, mf.B);
                    AddEdgeUse(edgeUse, mf.B, mf.C);
                    AddEdgeUse(edgeUse, mf.C, mf.D);
                    AddEdgeUse(edgeUse, mf.D, mf.A);
                }
                else
                {
                    AddEdgeUse(edgeUse, mf.A, mf.B);
                    AddEdgeUse(edgeUse, mf.B, mf.C);
                    AddEdgeUse(edgeUse, mf.C, mf.A);
                }
            }

            var isBoundaryVertex = new bool[mesh.Vertices.Count];
            foreach (var kv in edgeUse)
            {
                if (kv.Value != 1)
                {
                    continue;
                }

                int a;
                int b;
                UnpackEdgeKey(kv.Key, out a, out b);
                if (a >= 0 && a < isBoundaryVertex.Length) isBoundaryVertex[a] = true;
                if (b >= 0 && b < isBoundaryVertex.Length) isBoundaryVertex[b] = true;
            }

            for (int i = 0; i < isBoundaryVertex.Length; i++)
            {
                if (isBoundaryVertex[i])
                {
                    res.Add(i);
                }
            }

            return res;
        }

        /// <summary>
        /// The key packs the larger index into the high 32 bits and the smaller into the low bits,
        /// so (5,3) and (3,5) both give 5 &lt;&lt; 32 | 3.
        /// </summary>
        private static void AddEdgeUse(Dictionary<long, int> edgeUse, int a, int b)
        {
            int i0 = Math.Min(a, b);
            int i1 = Math.Max(a, b);
            long key = ((long)i1 << 32) | (uint)i0;
            if (edgeUse.TryGetValue(key, out int c))
            {
                edgeUse[key] = c + 1;
                return;
            }

            edgeUse[key] = 1;
        }

        /// <summary>
        /// Inverse of that packing: a receives the smaller index from the low bits and b the larger
        /// one from the high bits.
        /// </summary>
        private static void UnpackEdgeKey(long key, out int a, out int b)
        {
            int hi = (int)(key >> 32);
            int lo = (int)(key & 0xFFFFFFFFL);
            a = lo;
            b = hi;
        }

        /// <summary>
        /// Returns the index in mesh for an old vertex index, adding p as a new vertex the first
        /// time that index is seen, so faces that shared a vertex keep sharing it.
        /// </summary>
        private static int MapVertex(Mesh mesh, Dictionary<int, int> map, int oldIndex, Point3d p)
        {
            if (map.TryGetValue(oldIndex, out int newIndex))
            {
                return newIndex;
            }

            int idx = mesh.Vertices.Add(p);
            map[oldIndex] = idx;
            return idx;
        }

        /// <summary>
        /// Blends every vertex from zTarget at the polyline to its own height at width away, with
        /// the result held within tan × dist of zTarget. Vertices beyond width get eta 1 and keep
        /// their height unless the slope clamp moves them.
        /// </summary>
        private static void GradeMeshSmoothstep(Mesh mesh, List<Point2d> boundaryPolyline2d, double width, double zTarget, double tan)
        {
            if (mesh == null || boundaryPolyline2d == null || boundaryPolyline2d.Count < 2)
            {
                return;
            }

            if (width <= 1e-12)
            {
                return;
            }

            MeshVertexList verts = mesh.Vertices;
            for (int i = 0; i < verts.Count; i++)
            {
                Point3d v = verts.Point3dAt(i);
                double dist = Math.Sqrt(Distance2d.PointToPolylineSquared(new Point2d(v.X, v.Y), boundaryPolyline2d));
                double s = dist / width;
                if (s < 0.0) s = 0.0;
                if (s > 1.0) s = 1.0;

                double eta = Smoothstep(s);
                double target = zTarget * (1.0 - eta) + v.Z * eta;

                double lower = zTarget - tan * dist;
                double upper = zTarget + tan * dist;
                if (target < lower) target = lower;
                if (target > upper) target = upper;

                verts.SetVertex(i, v.X, v.Y, target);
            }
        }

        /// <summary>
        /// Same blend for each vertex, against the nearest loop polyline and with that loop's width
        /// and target surface; vertices whose nearest loop has no band are left as they are. Stops
        /// when the budget runs out.
        /// </summary>
        private static void GradeMeshSmoothstepNearestBoundary(Mesh mesh, IReadOnlyList<Loop2dContext> loops, double tan, Stopwatch stopwatch, int timeBudgetMs)
        {
            if (mesh == null || loops == null || loops.Count == 0)
            {
                return;
            }

            var budget = new TimeBudget(stopwatch, timeBudgetMs);

            MeshVertexList verts = mesh.Vertices;
            for (int i = 0; i < verts.Count; i++)
            {
                if (budget.IsExceeded)
                {
                    break;
                }

                Point3d v = verts.Point3dAt(i);
                var p = new Point2d(v.X, v.Y);

                int bestLoop = -1;
                double bestDist = double.MaxValue;
                for (int li = 0; li < loops.Count; li++)
                {
                    double d2 = Distance2d.PointToPolylineSquared(p, loops[li].Polyline2d);
                    if (d2 < bestDist)
                    {
                        bestDist = d2;
                        bestLoop = li;
                    }
                }

                if (bestLoop < 0)
                {
                    continue;
                }

                double width = loops[bestLoop].Width;
                if (width <= 1e-12)
                {
                    continue;
                }

                double zTarget = TargetZAtXY(loops[bestLoop], v.X, v.Y);
                double dist = Math.Sqrt(bestDist);
                double s = dist / width;
                if (s < 0.0) s = 0.0;
                if (s > 1.0) s = 1.0;

                double eta = Smoothstep(s);
                double target = zTarget * (1.0 - eta) + v.Z * eta;

                double lower = zTarget - tan * dist;
                double upper = zTarget + tan * dist;
                if (target < lower) target = lower;
                if (target > upper) target = upper;

                verts.SetVertex(i, v.X, v.Y, target);
            }
        }

        /// <summary>
        /// Mean Z of 32 points spread evenly over the parameter domain, ends included; for a closed
        /// curve the start point therefore counts twice. If evaluation throws, the height of the
        /// bounding box centre is used, or 0 for an invalid box.
        /// </summary>
        private static double GetCurveTargetZWorld(Curve curve)
        {
            if (curve == null)
            {
                return 0.0;
            }

            try
            {
                double t0 = curve.Domain.T0;
                double t1 = curve.Domain.T1;
                double sumZ = 0.0;
                int n = 0;
                for (int i = 0; i < 32; i++)
                {
                    double u = i / 31.0;
                    double t = t0 + (t1 - t0) * u;
                    Point3d p = curve.PointAt(t);
                    sumZ += p.Z;
                    n++;
                }

                if (n <= 0)
                {
                    BoundingBox b = curve.GetBoundingBox(true);
                    return b.Center.Z;
                }

                return sumZ / n;
            }
            catch
            {
                BoundingBox b = curve.GetBoundingBox(true);
                return b.IsValid ? b.Center.Z : 0.0;
            }
        }

        /// <summary>
        /// Fills the target plane from TryGetWorkPlane when the curve has one whose normal is not
        /// horizontal (|nz| &gt; 1e-8); otherwise usePlane stays false with a world-up normal at
        /// the origin.
        /// </summary>
        private static bool TryGetCurveTargetPlaneHeightfield(
            Curve curve,
            double tolerance,
            out bool usePlane,
            out double originX,
            out double originY,
            out double originZ,
            out double normalX,
            out double normalY,
            out double normalZ)
        {
            usePlane = false;
            originX = originY = originZ = 0.0;
            normalX = normalY = 0.0;
            normalZ = 1.0;

            if (curve == null)
            {
                return false;
            }

            Plane p;
            if (!TryGetWorkPlane(curve, tolerance, out p))
            {
                return false;
            }

            Vector3d n = p.ZAxis;
            if (Math.Abs(n.Z) <= 1e-8)
            {
                return false;
            }

            usePlane = true;
            originX = p.OriginX;
            originY = p.OriginY;
            originZ = p.OriginZ;
            normalX = n.X;
            normalY = n.Y;
            normalZ = n.Z;
            return true;
        }

        /// <summary>
        /// Height of the loop's target surface at (x, y): the flat ZTarget unless plane height is
        /// on. For origin (0,0,10) and unit normal (0, 0.6, 0.8), the point (0,4) gives dot 2.4 and
        /// z = 10 - 2.4 / 0.8 = 7.
        /// </summary>
        private static double TargetZAtXY(Loop2dContext loop, double x, double y)
        {
            if (loop == null)
            {
                return 0.0;
            }

            if (!loop.UsePlaneHeight || Math.Abs(loop.PlaneNormalZ) <= 1e-20)
            {
                return loop.ZTarget;
            }

            double dx = x - loop.PlaneOriginX;
            double dy = y - loop.PlaneOriginY;

            // plane: nx*(x-ox) + ny*(y-oy) + nz*(z-oz) = 0
            // => z = oz - (nx*(x-ox) + ny*(y-oy)) / nz
            double dot = loop.PlaneNormalX * dx + loop.PlaneNormalY * dy;
            return loop.PlaneOriginZ - dot / loop.PlaneNormalZ;
        }

        /// <summary>
        /// Cubic ease 3s² - 2s³: 0 at 0, 0.5 at 0.5 and 1 at 1, with zero slope at both ends, so
        /// blends start and finish without a crease. Callers clamp s to [0, 1].
        /// </summary>
        private static double Smoothstep(double s)
        {
            return 3.0 * s * s - 2.0 * s * s * s;
        }

        /// <summary>
        /// Refines only near the polyline. First come up to two rounds of Mesh.Subdivide on at most
        /// 1,500 long-edged faces whose centroid lies near it, then up to two passes splitting long
        /// topology edges near it at their midpoints. edgeMax is 1/256 of the diagonal (at least 10
        /// tolerances): a 512 diagonal gives 2, so faces with an edge over 3.6 and edges over 3.2
        /// within 4 units qualify. Reaching maxFaces or 2,000 splits returns at once, before the
        /// closing weld.
        /// </summary>
        private static void RefineMeshNearPolyline(Mesh mesh, List<Point2d> boundaryPolyline2d, double tolerance, int maxFaces)
        {
            if (mesh == null || boundaryPolyline2d == null || boundaryPolyline2d.Count < 2)
            {
                return;
            }

            if (maxFaces > 0 && mesh.Faces.Count >= maxFaces)
            {
                return;
            }

            TriangulateInPlace(mesh);

            // Refine selectively: only subdivide faces whose centroid is close to the boundary polyline.
            // Do NOT use Mesh.Subdivide on the whole mesh (it refines the entire terrain and explodes face count).
            BoundingBox bbox = mesh.GetBoundingBox(true);
            double diag = bbox.IsValid ? bbox.Diagonal.Length : 0.0;
            double edgeMax = Math.Max(tolerance * 10.0, diag > 0 ? diag / 256.0 : tolerance * 50.0);
            double searchRadius = edgeMax * 2.0;
            double searchRadius2 = searchRadius * searchRadius;

            // Candidate faces come from the triangle grid once, before any subdivision.
            var gridIndex = new TriangleGridIndex2d(mesh, Math.Max(edgeMax, tolerance * 50.0));
            List<int> candidateFaces = GatherCandidateFaces(gridIndex, boundaryPolyline2d, searchRadius);

            for (int iter = 0; iter < 2; iter++)
            {
                if (maxFaces > 0 && mesh.Faces.Count >= maxFaces)
                {
                    break;
                }

                var selected = new List<int>(256);

                MeshFaceList faces = mesh.Faces;
                MeshVertexList verts = mesh.Vertices;

                for (int i = 0; i < candidateFaces.Count; i++)
                {
                    if (selected.Count >= 1500)
                    {
                        break;
                    }

                    int fi = candidateFaces[i];
                    MeshFace f = faces[fi];
                    Point3d v0 = verts.Point3dAt(f.A);
                    Point3d v1 = verts.Point3dAt(f.B);
                    Point3d v2 = verts.Point3dAt(f.C);

                    var p = new Point3d((v0.X + v1.X + v2.X) / 3.0, (v0.Y + v1.Y + v2.Y) / 3.0, (v0.Z + v1.Z + v2.Z) / 3.0);
                    double maxEdge = Math.Max(v0.DistanceTo(v1), Math.Max(v1.DistanceTo(v2), v2.DistanceTo(v0)));
                    if (maxEdge <= edgeMax * 1.8)
                    {
                        continue;
                    }

                    double d2 = DistancePoint2dToPolylineSquared(new Point2d(p.X, p.Y), boundaryPolyline2d);
                    if (d2 > searchRadius2)
                    {
                        continue;
                    }

                    selected.Add(fi);
                }

                if (selected.Count == 0)
                {
                    break;
                }

                bool subdivided;
                try
                {
                    subdivided = mesh.Subdivide(selected);
                }
                catch
                {
                    subdivided = false;
                }

                if (!subdivided)
                {
                    break;
                }

                TriangulateInPlace(mesh);
            }

            int splitLongTopoEdges = 0;
            for (int iter = 0; iter < 2; iter++)
            {
                bool changed = false;
                MeshTopologyEdgeList topoEdges = mesh.TopologyEdges;
                // After each successful split, the topology edge list and its count are reread and
                // the scan restarts at edge 0, since i is set to -1 ahead of the loop increment.
                for (int ei = topoEdges.Count, i = 0; i < ei; i++)
                {
                    if (splitLongTopoEdges >= 2000)
                    {
                        return;
                    }

                    if (maxFaces > 0 && mesh.Faces.Count >= maxFaces)
                    {
                        return;
                    }

                    Line ln;
                    try
                    {
                        ln = topoEdges.EdgeLine(i);
                    }
                    catch
                    {
                        continue;
                    }

                    if (ln.Length <= edgeMax * 1.6)
                    {
                        continue;
                    }

                    Point3d mid = ln.PointAt(0.5);
                    double d2 = DistancePoint2dToPolylineSquared(new Point2d(mid.X, mid.Y), boundaryPolyline2d);
                    if (d2 > searchRadius2)
                    {
                        continue;
                    }

                    bool ok;
                    try
                    {
                        ok = topoEdges.SplitEdge(i, 0.5);
                    }
                    catch
                    {
                        ok = false;
                    }

                    if (ok)
                    {
                        splitLongTopoEdges++;
                        changed = true;
                        topoEdges = mesh.TopologyEdges;
                        ei = topoEdges.Count;
                        i = -1;
                        continue;
                    }
                }

                if (!changed)
                {
                    break;
                }
            }

            mesh.Vertices.CombineIdentical(true, true);
            mesh.Vertices.CullUnused();
        }

        /// <summary>
        /// Union of the faces the grid returns for each segment's bounding box grown by radius (a
        /// negative radius counts as 0), returned as a list without duplicates.
        /// </summary>
        private static List<int> GatherCandidateFaces(TriangleGridIndex2d gridIndex, List<Point2d> polyline2d, double radius)
        {
            var set = new HashSet<int>();
            double rr = Math.Max(0.0, radius);
            for (int i = 0; i < polyline2d.Count - 1; i++)
            {
                Point2d a = polyline2d[i];
                Point2d b = polyline2d[i + 1];
                double minX = Math.Min(a.X, b.X) - rr;
                double minY = Math.Min(a.Y, b.Y) - rr;
                double maxX = Math.Max(a.X, b.X) + rr;
                double maxY = Math.Max(a.Y, b.Y) + rr;
                foreach (int faceIndex in gridIndex.QueryByAabb(minX, minY, maxX, maxY))
                {
                    set.Add(faceIndex);
                }
            }

            var list = new List<int>(set.Count);
            foreach (int faceIndex in set)
            {
                list.Add(faceIndex);
            }

            return list;
        }

        /// <summary>
        /// Builds a hole shell straight below the polyline: a top ring at the terrain height found
        /// by downward rays, a bottom ring at bottomZ, two triangles per segment between them, and
        /// a floor meshed from a planar Brep on the bottom ring. Returns null for a polyline of
        /// fewer than three distinct points.
        /// </summary>
        private static Mesh? CreateHoleWallsAndBottom(
            Mesh referenceMesh,
            List<Point2d> boundaryPolyline2d,
            double bottomZ,
            double tolerance)
        {
            if (referenceMesh == null || boundaryPolyline2d == null || boundaryPolyline2d.Count < 4)
            {
                return null;
            }

            BoundingBox bbox = referenceMesh.GetBoundingBox(true);
            double rayStartZ = bbox.Max.Z + bbox.Diagonal.Length + 1.0;

            int n = boundaryPolyline2d.Count - 1;
            if (n < 3)
            {
                return null;
            }

            var topRing = new List<Point3d>(n);
            var bottomRing = new List<Point3d>(n);
            for (int i = 0; i < n; i++)
            {
                Point2d p2 = boundaryPolyline2d[i];
                double topZ = GetMeshZAtXY(referenceMesh, p2.X, p2.Y, rayStartZ);
                topRing.Add(new Point3d(p2.X, p2.Y, topZ));
                bottomRing.Add(new Point3d(p2.X, p2.Y, bottomZ));
            }

            var holeMesh = new Mesh();
            int topBase = holeMesh.Vertices.Count;
            for (int i = 0; i < n; i++)
            {
                holeMesh.Vertices.Add(topRing[i]);
            }

            int bottomBase = holeMesh.Vertices.Count;
            for (int i = 0; i < n; i++)
            {
                holeMesh.Vertices.Add(bottomRing[i]);
            }

            for (int i = 0; i < n; i++)
            {
                int i1 = (i + 1) % n;
                int t0 = topBase + i;
                int t1 = topBase + i1;
                int b1 = bottomBase + i1;
                int b0 = bottomBase + i;

                // Each segment's quad is split into triangles (t0, t1, b1) and (t0, b1, b0).
                holeMesh.Faces.AddFace(t0, t1, b1);
                holeMesh.Faces.AddFace(t0, b1, b0);
            }

            // Bottom cap using brep from bottom ring polyline.
            var bottomPolyline = new Polyline(bottomRing);
            // Closes the bottom ring so that CreatePlanarBreps receives a closed curve.
            bottomPolyline.Add(bottomRing[0]);
            Brep[] bottomBreps = Brep.CreatePlanarBreps(new PolylineCurve(bottomPolyline), tolerance);
            if (bottomBreps != null && bottomBreps.Length > 0)
            {
                var meshingParams = new MeshingParameters(MeshingParameters.Default)
                {
                    RefineGrid = true,
                    RefineAngleInDegrees = 10.0,
                    Tolerance = Math.Max(tolerance, 1e-6)
                };

                Mesh[] meshes = Mesh.CreateFromBrep(bottomBreps[0], meshingParams);
                if (meshes != null)
                {
                    for (int i = 0; i < meshes.Length; i++)
                    {
                        holeMesh.Append(meshes[i]);
                    }
                }
            }

            holeMesh.Vertices.CombineIdentical(true, true);
            holeMesh.Vertices.CullUnused();
            holeMesh.Normals.ComputeNormals();
            holeMesh.Compact();
            return holeMesh;
        }

        /// <summary>
        /// Builds walls and a floor from a 3D rim. The ring is cleaned of its closing point and
        /// near-duplicates, resampled to even spacing with at most 220 points, and extruded down in
        /// up to six rows whose heights run linearly from each rim point's own Z to bottomZ. The
        /// floor is a meshed planar Brep, or an ear-clip triangulation of the bottom row if that
        /// fails. Returns an empty mesh when fewer than three points remain.
        /// </summary>
        private static Mesh CreateHoleWallsAndBottomFromRim(
            List<Point3d> rimTop,
            double bottomZ,
            double tolerance)
        {
            var holeMesh = new Mesh();
            if (rimTop == null || rimTop.Count < 3)
            {
                return holeMesh;
            }

            var topRing = new List<Point3d>(rimTop.Count);
            for (int i = 0; i < rimTop.Count; i++)
            {
                topRing.Add(rimTop[i]);
            }

            int n0 = topRing.Count;
            if (n0 > 1)
            {
                if (topRing[0].DistanceTo(topRing[n0 - 1]) <= tolerance)
                {
                    topRing.RemoveAt(n0 - 1);
                }
            }

            double tol2 = tolerance * tolerance;
            for (int i = topRing.Count - 1; i >= 1; i--)
            {
                if (topRing[i].DistanceToSquared(topRing[i - 1]) <= tol2)
                {
                    topRing.RemoveAt(i);
                }
            }

            if (topRing.Count > 2)
            {
                if (topRing[0].DistanceToSquared(topRing[topRing.Count - 1]) <= tol2)
                {
                    topRing.RemoveAt(topRing.Count - 1);
                }
            }

            int n = topRing.Count;
            if (n < 3)
            {
                return holeMesh;
            }

            topRing = ResampleRingByChordLength(topRing, tolerance, maxPoints: 220);
            n = topRing.Count;
            if (n < 3)
            {
                return holeMesh;
            }

            double avgEdgeLen = 0.0;
            int edgeCount = 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double dx = topRing[j].X - topRing[i].X;
                double dy = topRing[j].Y - topRing[i].Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len > 1e-12)
                {
                    avgEdgeLen += len;
                    edgeCount++;
                }
            }

            double avgEdgeLenXY = edgeCount > 0 ? (avgEdgeLen / edgeCount) : tolerance * 100.0;
            double avgRimZ = AverageZ(topRing);
            double descentV = Math.Abs(avgRimZ - bottomZ);
            double desiredStepV = Math.Max(tolerance * 100.0, avgEdgeLenXY * 1.5);
            // Row count: the descent divided by max(100 tolerances, 1.5 × mean XY edge), rounded
            // up and held to 1..6. A mean edge of 2 and a descent of 10 give step 3 and ceil(3.33)
            // = 4 rows.
            int segmentsV = desiredStepV > 1e-12 ? (int)Math.Ceiling(descentV / desiredStepV) : 1;
            if (segmentsV < 1)
            {
                segmentsV = 1;
            }
            if (segmentsV > 6)
            {
                segmentsV = 6;
            }

            int baseTop = holeMesh.Vertices.Count;
            // Row 0 reproduces the ring exactly, and row segmentsV lies on bottomZ.
            for (int row = 0; row <= segmentsV; row++)
            {
                double t = segmentsV > 0 ? (double)row / segmentsV : 1.0;
                for (int i = 0; i < n; i++)
                {
                    Point3d p = topRing[i];
                    double z = p.Z * (1.0 - t) + bottomZ * t;
                    holeMesh.Vertices.Add(new Point3d(p.X, p.Y, z));
                }
            }

            for (int row = 0; row < segmentsV; row++)
            {
                int rowA = baseTop + row * n;
                int rowB = baseTop + (row + 1) * n;
                for (int i = 0; i < n; i++)
                {
                    int i1 = (i + 1) % n;
                    int va0 = rowA + i;
                    int va1 = rowA + i1;
                    int vb1 = rowB + i1;
                    int vb0 = rowB + i;
                    // One quad per ring segment between consecutive rows; the modulo joins the
                    // last point back to the first.
                    holeMesh.Faces.AddFace(va0, va1, vb1, vb0);
                }
            }

            bool bottomCapAdded = false;
            try
            {
                var bottomPts = new List<Point3d>(n + 1);
                int rowBottom = baseTop + segmentsV * n;
                for (int i = 0; i < n; i++)
                {
                    Point3d p = holeMesh.Vertices.Point3dAt(rowBottom + i);
                    bottomPts.Add(p);
                }
                bottomPts.Add(bottomPts[0]);

                Brep[] bottomBreps = Brep.CreatePlanarBreps(new PolylineCurve(new Polyline(bottomPts)), tolerance);
                if (bottomBreps != null && bottomBreps.Length > 0)
                {
                    var meshingParams = new MeshingParameters(MeshingParameters.Default)
                    {
                        RefineGrid = true,
                        RefineAngleInDegrees = 10.0,
                        Tolerance = Math.Max(tolerance, 1e-6)
                    };

                    Mesh[] bottomCapMeshes = Mesh.CreateFromBrep(bottomBreps[0], meshingParams);
                    if (bottomCapMeshes != null)
                    {
                        for (int mi = 0; mi < bottomCapMeshes.Length; mi++)
                        {
                            holeMesh.Append(bottomCapMeshes[mi]);
                        }

                        bottomCapAdded = true;
                    }
                }
            }
            catch
            {
                bottomCapAdded = false;
            }

            // Fallback floor: ear-clip the ring's XY outline; its indices follow ring order, so
            // they are offset to the bottom row.
            if (!bottomCapAdded)
            {
                var polyXY = new List<Point2d>(n);
                for (int i = 0; i < n; i++)
                {
                    polyXY.Add(new Point2d(topRing[i].X, topRing[i].Y));
                }

                if (TryEarClipTriangulate(polyXY, tolerance, out List<(int, int, int)> bottomTris))
                {
                    int rowBottom = baseTop + segmentsV * n;
                    for (int ti = 0; ti < bottomTris.Count; ti++)
                    {
                        (int a, int b, int c) = bottomTris[ti];
                        holeMesh.Faces.AddFace(rowBottom + a, rowBottom + b, rowBottom + c);
                    }
                }
            }

            holeMesh.Vertices.CombineIdentical(true, true);
            holeMesh.Vertices.CullUnused();
            holeMesh.Normals.ComputeNormals();
            holeMesh.Compact();
            return holeMesh;
        }

        /// <summary>
        /// Same shell as CreateHoleWallsAndBottomFromRim but without resampling: after the closing
        /// and near-duplicate points are removed, every rim point becomes one wall column, so the
        /// top row keeps the rim positions and can be welded by CombineIdentical to the terrain
        /// vertices they came from.
        /// </summary>
        private static Mesh CreateHoleWallsAndBottomFromRimPreserveTopRing(
            List<Point3d> rimTop,
            double bottomZ,
            double tolerance)
        {
            var holeMesh = new Mesh();
            if (rimTop == null || rimTop.Count < 3)
            {
                return holeMesh;
            }

            var topRing = new List<Point3d>(rimTop.Count);
            for (int i = 0; i < rimTop.Count; i++)
            {
                topRing.Add(rimTop[i]);
            }

            int n0 = topRing.Count;
            if (n0 > 1)
            {
                if (topRing[0].DistanceTo(topRing[n0 - 1]) <= tolerance)
                {
                    topRing.RemoveAt(n0 - 1);
                }
            }

            double tol2 = tolerance * tolerance;
            for (int i = topRing.Count - 1; i >= 1; i--)
            {
                if (topRing[i].DistanceToSquared(topRing[i - 1]) <= tol2)
                {
                    topRing.RemoveAt(i);
                }
            }

            if (topRing.Count > 2)
            {
                if (topRing[0].DistanceToSquared(topRing[topRing.Count - 1]) <= tol2)
                {
                    topRing.RemoveAt(topRing.Count - 1);
                }
            }

            int n = topRing.Count;
            if (n < 3)
            {
                return holeMesh;
            }

            double avgEdgeLen = 0.0;
            int edgeCount = 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double dx = topRing[j].X - topRing[i].X;
                double dy = topRing[j].Y - topRing[i].Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len > 1e-12)
                {
                    avgEdgeLen += len;
                    edgeCount++;
                }
            }

            double avgEdgeLenXY = edgeCount > 0 ? (avgEdgeLen / edgeCount) : tolerance * 100.0;
            double avgRimZ = AverageZ(topRing);
            double descentV = Math.Abs(avgRimZ - bottomZ);
            double desiredStepV = Math.Max(tolerance * 100.0, avgEdgeLenXY * 1.5);
            // A descent of 4 with mean edge 0.5 and tolerance 0.01 gives step max(1, 0.75) = 1 and
            // four rows; a descent of 30 would need ten and is held to six.
            int segmentsV = desiredStepV > 1e-12 ? (int)Math.Ceiling(descentV / desiredStepV) : 1;
            if (segmentsV < 1)
            {
                segmentsV = 1;
            }
            if (segmentsV > 6)
            {
                segmentsV = 6;
            }

            // Each rim point yields one column of vertices, with rows running from top to bottom.
            int baseTop = holeMesh.Vertices.Count;
            for (int row = 0; row <= segmentsV; row++)
            {
                double t = segmentsV > 0 ? (double)row / segmentsV : 1.0;
                for (int i = 0; i < n; i++)
                {
                    Point3d p = topRing[i];
                    double z = p.Z * (1.0 - t) + bottomZ * t;
                    holeMesh.Vertices.Add(new Point3d(p.X, p.Y, z));
                }
            }

            for (int row = 0; row < segmentsV; row++)
            {
                int rowA = baseTop + row * n;
                int rowB = baseTop + (row + 1) * n;
                for (int i = 0; i < n; i++)
                {
                    int i1 = (i + 1) % n;
                    int va0 = rowA + i;
                    int va1 = rowA + i1;
                    int vb1 = rowB + i1;
                    int vb0 = rowB + i;
                    holeMesh.Faces.AddFace(va0, va1, vb1, vb0);
                }
            }

            bool bottomCapAdded = false;
            try
            {
                var bottomPts = new List<Point3d>(n + 1);
                int rowBottom = baseTop + segmentsV * n;
                for (int i = 0; i < n; i++)
                {
                    Point3d p = holeMesh.Vertices.Point3dAt(rowBottom + i);
                    bottomPts.Add(p);
                }
                bottomPts.Add(bottomPts[0]);

                // The floor Brep is built from the bottom row in rim order; its meshed vertices
                // weld to the bottom row wherever positions coincide.
                Brep[] bottomBreps = Brep.CreatePlanarBreps(new PolylineCurve(new Polyline(bottomPts)), tolerance);
                if (bottomBreps != null && bottomBreps.Length > 0)
                {
                    var meshingParams = new MeshingParameters(MeshingParameters.Default)
                    {
                        RefineGrid = true,
                        RefineAngleInDegrees = 10.0,
                        Tolerance = Math.Max(tolerance, 1e-6)
                    };

                    Mesh[] bottomCapMeshes = Mesh.CreateFromBrep(bottomBreps[0], meshingParams);
                    if (bottomCapMeshes != null)
                    {
                        for (int mi = 0; mi < bottomCapMeshes.Length; mi++)
                        {
                            holeMesh.Append(bottomCapMeshes[mi]);
                        }

                        bottomCapAdded = true;
                    }
                }
            }
            catch
            {
                bottomCapAdded = false;
            }

            // If no Brep floor was added, the bottom row is triangulated directly by ear clipping
            // its XY outline.
            if (!bottomCapAdded)
            {
                var polyXY = new List<Point2d>(n);
                for (int i = 0; i < n; i++)
                {
                    polyXY.Add(new Point2d(topRing[i].X, topRing[i].Y));
                }

                if (TryEarClipTriangulate(polyXY, tolerance, out List<(int, int, int)> bottomTris))
                {
                    int rowBottom = baseTop + segmentsV * n;
                    for (int ti = 0; ti < bottomTris.Count; ti++)
                    {
                        (int a, int b, int c) = bottomTris[ti];
                        holeMesh.Faces.AddFace(rowBottom + a, rowBottom + b, rowBottom + c);
                    }
                }
            }

            holeMesh.Vertices.CombineIdentical(true, true);
            holeMesh.Vertices.CullUnused();
            holeMesh.Normals.ComputeNormals();
            holeMesh.Compact();
            return holeMesh;
        }

        /// <summary>
        /// Builds a wall that first slopes inward from outerTop to innerTop through three bevel
        /// rings, then drops straight down from innerTop to bottomZ in eased layers, and closes
        /// with a floor. The two rings must have the same count (at least three) and matching
        /// order; otherwise the result is null. The bevel rings sit at smoothstep of 1/4, 1/2 and
        /// 3/4, that is 0.156, 0.5 and 0.844 of the way inward.
        /// </summary>
        private static Mesh BuildWallWithBevelAndLayers(
            List<Point3d> outerTop,
            List<Point3d> innerTop,
            double bottomZ,
            double avgEdgeLen,
            double tolerance)
        {
            if (outerTop == null || innerTop == null)
            {
                return null;
            }

            int n = outerTop.Count;
            if (n < 3 || innerTop.Count != n)
            {
                return null;
            }

            int layers = ComputeWallLayerCount(innerTop, bottomZ, avgEdgeLen, tolerance);
            if (layers < 1)
            {
                layers = 1;
            }

            var mesh = new Mesh();

            int outerBase = mesh.Vertices.Count;
            for (int i = 0; i < n; i++)
            {
                mesh.Vertices.Add(outerTop[i]);
            }

            int bevelRows = 3;
            var bevelRings = new List<List<Point3d>>(bevelRows + 1);
            for (int bi = 1; bi <= bevelRows; bi++)
            {
                double t = Smoothstep((double)bi / (bevelRows + 1));
                var ring = new List<Point3d>(n);
                for (int i = 0; i < n; i++)
                {
                    Point3d a = outerTop[i];
                    Point3d b = innerTop[i];
                    double x = (a.X) * (1.0 - t) + b.X * t;
                    double y = (a.Y) * (1.0 - t) + b.Y * t;
                    double z = (a.Z) * (1.0 - t) + b.Z * t;
                    ring.Add(new Point3d(x, y, z));
                }
                bevelRings.Add(ring);
            }

            int bevelBase = mesh.Vertices.Count;
            for (int bi = 0; bi < bevelRings.Count; bi++)
            {
                List<Point3d> ring = bevelRings[bi];
                for (int i = 0; i < n; i++)
                {
                    mesh.Vertices.Add(ring[i]);
                }
            }

            // The inner ring and the first vertical row have identical positions but separate
            // indices; no face links them, and the final CombineIdentical welds them into one
            // ring.
            int innerBase = mesh.Vertices.Count;
            for (int i = 0; i < n; i++)
            {
                mesh.Vertices.Add(innerTop[i]);
            }

            // Vertical rows ease toward the bottom with t^2.6, so rows bunch near the top: with
            // four layers, the row at t = 0.5 is only 0.5^2.6 ≈ 0.165 of the way down.
            int verticalBase = mesh.Vertices.Count;
            for (int li = 0; li <= layers; li++)
            {
                double t = layers > 0 ? (double)li / layers : 1.0;
                double tt = 2.6;
                double eased = Math.Pow(t, tt);
                for (int i = 0; i < n; i++)
                {
                    Point3d inner = innerTop[i];
                    double z = inner.Z * (1.0 - eased) + bottomZ * eased;
                    mesh.Vertices.Add(new Point3d(inner.X, inner.Y, z));
                }
            }

            int prevRingBase = outerBase;
            int prevIndex = 0;
            int nextBase = bevelBase;

            // Strips run from the outer ring to the first bevel ring, then between bevel rings,
            // then from the last bevel ring to the inner ring; prevIndex stays 0 throughout.
            if (bevelRings.Count > 0)
            {
                int b0 = bevelBase;
                for (int i = 0; i < n; i++)
                {
                    int i1 = (i + 1) % n;
                    int outer0 = prevRingBase + prevIndex + i;
                    int outer1 = prevRingBase + prevIndex + i1;
                    int bevel1 = b0 + i1;
                    int bevel0 = b0 + i;
                    mesh.Faces.AddFace(outer0, outer1, bevel1, bevel0);
                }

                prevRingBase = bevelBase;
                prevIndex = 0;

                for (int r = 1; r < bevelRings.Count; r++)
                {
                    int b1 = bevelBase + r * n;
                    for (int i = 0; i < n; i++)
                    {
                        int i1 = (i + 1) % n;
                        int a0 = prevRingBase + prevIndex + i;
                        int a1 = prevRingBase + prevIndex + i1;
                        int c1 = b1 + i1;
                        int c0 = b1 + i;
                        mesh.Faces.AddFace(a0, a1, c1, c0);
                    }
                    prevRingBase = b1;
                    prevIndex = 0;
                }

                for (int i = 0; i < n; i++)
                {
                    int i1 = (i + 1) % n;
                    int a0 = prevRingBase + prevIndex + i;
                    int a1 = prevRingBase + prevIndex + i1;
                    int c1 = innerBase + i1;
                    int c0 = innerBase + i;
                    mesh.Faces.AddFace(a0, a1, c1, c0);
                }
            }
            else
            {
                for (int i = 0; i < n; i++)
                {
                    int i1 = (i + 1) % n;
                    int outer0 = outerBase + i;
                    int outer1 = outerBase + i1;
                    int inner1 = innerBase + i1;
                    int inner0 = innerBase + i;
                    mesh.Faces.AddFace(outer0, outer1, inner1, inner0);
                }
            }

            for (int li = 0; li < layers; li++)
            {
                int a = verticalBase + li * n;
                int b = verticalBase + (li + 1) * n;
                for (int i = 0; i < n; i++)
                {
                    int i1 = (i + 1) % n;
                    int a0 = a + i;
                    int a1 = a + i1;
                    int b1 = b + i1;
                    int b0 = b + i;
                    mesh.Faces.AddFace(a0, a1, b1, b0);
                }
            }

            // Floor at bottomZ under the inner ring; the ear-clip fallback indexes the last
            // vertical row.
            bool bottomCapAdded = false;
            try
            {
                var bottomPts = new List<Point3d>(n + 1);
                for (int i = 0; i < n; i++)
                {
                    Point3d p = innerTop[i];
                    bottomPts.Add(new Point3d(p.X, p.Y, bottomZ));
                }
                bottomPts.Add(bottomPts[0]);

                Brep[] bottomBreps = Brep.CreatePlanarBreps(new PolylineCurve(new Polyline(bottomPts)), tolerance);
                if (bottomBreps != null && bottomBreps.Length > 0)
                {
                    var meshingParams = new MeshingParameters(MeshingParameters.Default)
                    {
                        RefineGrid = true,
                        RefineAngleInDegrees = 10.0,
                        Tolerance = Math.Max(tolerance, 1e-6)
                    };

                    Mesh[] bottomCapMeshes = Mesh.CreateFromBrep(bottomBreps[0], meshingParams);
                    if (bottomCapMeshes != null)
                    {
                        for (int mi = 0; mi < bottomCapMeshes.Length; mi++)
                        {
                            mesh.Append(bottomCapMeshes[mi]);
                        }

                        bottomCapAdded = true;
                    }
                }
            }
            catch
            {
                bottomCapAdded = false;
            }

            if (!bottomCapAdded)
            {
                var polyXY = new List<Point2d>(n);
                for (int i = 0; i < n; i++)
                {
                    polyXY.Add(new Point2d(innerTop[i].X, innerTop[i].Y));
                }

                if (TryEarClipTriangulate(polyXY, tolerance, out List<(int, int, int)> bottomTris))
                {
                    int rowBottom = verticalBase + layers * n;
                    for (int ti = 0; ti < bottomTris.Count; ti++)
                    {
                        (int a, int b, int c) = bottomTris[ti];
                        mesh.Faces.AddFace(rowBottom + a, rowBottom + b, rowBottom + c);
                    }
                }
            }

            mesh.Vertices.CombineIdentical(true, true);
            mesh.Vertices.CullUnused();
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        /// <summary>
        /// Offsets the closed polyline in world XY by +distance and -distance with round corners,
        /// and keeps the closed result of largest area that is still smaller than the original,
        /// which is the inward side. The chosen curve is read back as a polyline (or approximated
        /// at the tolerance) and closed by repeating its first point. At least four output points
        /// are required.
        /// </summary>
        private static bool TryCreateInwardOffsetPolyline2d(
            List<Point2d> closedPolyline2d,
            double distance,
            double tolerance,
            out List<Point2d>? offsetPolyline2d)
        {
            offsetPolyline2d = null;

            if (closedPolyline2d == null || closedPolyline2d.Count < 4)
            {
                return false;
            }

            var pts = new List<Point3d>(closedPolyline2d.Count);
            for (int i = 0; i < closedPolyline2d.Count; i++)
            {
                Point2d p = closedPolyline2d[i];
                pts.Add(new Point3d(p.X, p.Y, 0.0));
            }

            var outer = new PolylineCurve(new Polyline(pts));
            if (!outer.IsValid || !outer.IsClosed)
            {
                return false;
            }

            double signedArea = 0.0;
            for (int i = 0; i < closedPolyline2d.Count - 1; i++)
            {
                Point2d p0 = closedPolyline2d[i];
                Point2d p1 = closedPolyline2d[i + 1];
                signedArea += p0.X * p1.Y - p1.X * p0.Y;
            }

            double outerAreaAbs = Math.Abs(signedArea) * 0.5;
            if (outerAreaAbs <= 0.0)
            {
                return false;
            }

            Curve? best = null;
            double bestArea = -1.0;

            for (int attempt = 0; attempt < 2; attempt++)
            {
                double d = attempt == 0 ? distance : -distance;
                Curve?[] offsets = null;
                try
                {
                    offsets = outer.Offset(Plane.WorldXY, d, tolerance, CurveOffsetCornerStyle.Round);
                }
                catch
                {
                    offsets = null;
                }

                if (offsets == null)
                {
                    continue;
                }

                for (int oi = 0; oi < offsets.Length; oi++)
                {
                    Curve? c = offsets[oi];
                    if (c == null || !c.IsValid || !c.IsClosed)
                    {
                        continue;
                    }

                    double areaAbs = 0.0;
                    try
                    {
                        AreaMassProperties? amp = AreaMassProperties.Compute(c);
                        areaAbs = amp != null ? Math.Abs(amp.Area) : 0.0;
                    }
                    catch
                    {
                        areaAbs = 0.0;
                    }

                    if (areaAbs <= 0.0)
                    {
                        continue;
                    }

                    // Offsets at least as large as the original lie on the outward side and are
                    // rejected.
                    if (areaAbs >= outerAreaAbs)
                    {
                        continue;
                    }

                    if (areaAbs <= bestArea)
                    {
                        continue;
                    }

                    bestArea = areaAbs;
                    best = c;
                }
            }

            if (best == null)
            {
                return false;
            }

            if (!best.TryGetPolyline(out Polyline? pl) || pl == null)
            {
                try
                {
                    PolylineCurve? plc = best.ToPolyline(tolerance, tolerance, 0.0, 0.0);
                    if (plc == null || !plc.TryGetPolyline(out pl) || pl == null)
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }

            if (pl == null || pl.Count < 4)
            {
                return false;
            }

            offsetPolyline2d = new List<Point2d>(pl.Count);
            for (int i = 0; i < pl.Count; i++)
            {
                offsetPolyline2d.Add(new Point2d(pl[i].X, pl[i].Y));
            }

            if (offsetPolyline2d.Count >= 3)
            {
                if (offsetPolyline2d[0].DistanceTo(offsetPolyline2d[offsetPolyline2d.Count - 1]) > tolerance)
                {
                    offsetPolyline2d.Add(offsetPolyline2d[0]);
                }
            }

            return offsetPolyline2d.Count >= 4;
        }

        /// <summary>
        /// Layer count: the height over max(80 tolerances, 2.5 × mean edge), rounded up and held to
        /// 1..6; a height of 10 with mean edge 2 gives step 5 and 2 layers. A ring of fewer than
        /// three points, or a height within two tolerances, gives 2.
        /// </summary>
        private static int ComputeWallLayerCount(List<Point3d> topRing, double bottomZ, double avgEdgeLen, double tolerance)
        {
            if (topRing == null || topRing.Count < 3)
            {
                return 2;
            }

            double avgRimZ = AverageZ(topRing);
            double height = Math.Abs(avgRimZ - bottomZ);
            if (height <= tolerance * 2.0)
            {
                return 2;
            }

            double desiredStep = Math.Max(tolerance * 80.0, avgEdgeLen * 2.5);
            int layers = (int)Math.Ceiling(height / desiredStep);
            if (layers < 1)
            {
                layers = 1;
            }

            if (layers > 6)
            {
                layers = 6;
            }

            return layers;
        }

        /// <summary>
        /// Redistributes ring points at equal spacing of XY arc length, interpolating Z linearly
        /// along each segment. The point count targets the perimeter over max(80 tolerances, 0.8 ×
        /// shortest segment), clamped to 40..maxPoints. With perimeter 200, shortest segment 1 and
        /// tolerance 0.01: 200 / 0.8 = 250, capped at 220, for a spacing of about 0.909. The input
        /// is returned as is when the spacing would be ten tolerances or less, or when the input is
        /// degenerate.
        /// </summary>
        private static List<Point3d>? ResampleRingByChordLength(
            List<Point3d> ring,
            double tolerance,
            int maxPoints)
        {
            if (ring == null || ring.Count < 3)
            {
                return ring;
            }

            int n = ring.Count;
            if (n > 1)
            {
                if (ring[0].DistanceTo(ring[n - 1]) <= tolerance)
                {
                    // Trimming the closing point happens on a copy, so the caller's list is not
                    // altered.
                    ring = new List<Point3d>(ring);
                    ring.RemoveAt(ring.Count - 1);
                    n = ring.Count;
                }
            }

            if (n < 3)
            {
                return ring;
            }

            // Compute total perimeter and shortest segment
            double total = 0.0;
            double minSeg = double.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double dx = ring[j].X - ring[i].X;
                double dy = ring[j].Y - ring[i].Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len <= 1e-12)
                {
                    continue;
                }

                total += len;
                if (len < minSeg)
                {
                    minSeg = len;
                }
            }

            if (!(total > 0.0) || double.IsInfinity(minSeg))
            {
                return ring;
            }

            int target = (int)Math.Round(total / Math.Max(tolerance * 80.0, minSeg * 0.8));
            if (target < 40)
            {
                target = 40;
            }
            if (target > maxPoints)
            {
                target = maxPoints;
            }

            double step = total / target;
            if (step <= tolerance * 10.0)
            {
                return ring;
            }

            var outPts = new List<Point3d>(target + 1);
            double accumulated = 0.0;
            double nextMark = 0.0;

            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                Point3d a = ring[i];
                Point3d b = ring[j];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double dz = b.Z - a.Z;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len <= 1e-12)
                {
                    continue;
                }

                // Marks fall at every step along the perimeter, starting at the first point; a
                // segment may receive several marks or none.
                while (nextMark <= accumulated + len && outPts.Count < target)
                {
                    double t = (nextMark - accumulated) / len;
                    if (t < 0.0) t = 0.0;
                    if (t > 1.0) t = 1.0;
                    outPts.Add(new Point3d(a.X + dx * t, a.Y + dy * t, a.Z + dz * t));
                    nextMark += step;
                }

                accumulated += len;
                if (outPts.Count >= target)
                {
                    break;
                }
            }

            if (outPts.Count < 3)
            {
                return ring;
            }

            double tol2 = tolerance * tolerance;
            for (int i = outPts.Count - 1; i >= 1; i--)
            {
                if (outPts[i].DistanceToSquared(outPts[i - 1]) <= tol2)
                {
                    outPts.RemoveAt(i);
                }
            }

            if (outPts.Count > 2)
            {
                if (outPts[0].DistanceToSquared(outPts[outPts.Count - 1]) <= tol2)
                {
                    outPts.RemoveAt(outPts.Count - 1);
                }
            }

            if (outPts.Count < 3)
            {
                return ring;
            }

            return outPts;
        }

        /// <summary>
        /// Triangulates a simple polygon, given as an open ring, by ear clipping: it repeatedly
        /// removes the first vertex whose corner turns the polygon's way and whose triangle holds
        /// no other remaining vertex. A square yields two triangles. Triangles are index triples
        /// into polygon, wound like the ring. If no ear is found, the loop stops and whatever was
        /// built is returned; success means at least one triangle.
        /// </summary>
        private static bool TryEarClipTriangulate(List<Point2d> polygon, double tolerance, out List<(int, int, int)> triangles)
        {
            triangles = new List<(int, int, int)>();
            if (polygon == null || polygon.Count < 3)
            {
                return false;
            }

            int n = polygon.Count;
            if (n < 3)
            {
                return false;
            }

            double area = 0.0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                area += polygon[i].X * polygon[j].Y - polygon[j].X * polygon[i].Y;
            }

            if (Math.Abs(area) <= 1e-20)
            {
                return false;
            }

            bool ccw = area > 0.0;

            var indices = new List<int>(n);
            for (int i = 0; i < n; i++)
            {
                indices.Add(i);
            }

            double tol2 = tolerance * tolerance;

            int guard = 0;
            // The guard caps the number of clipped ears, and each pass restarts its scan at index
            // 0 after removing an ear.
            while (indices.Count > 3 && guard < 100000)
            {
                guard++;
                bool earFound = false;

                for (int ei = 0; ei < indices.Count; ei++)
                {
                    int im1 = indices[(ei - 1 + indices.Count) % indices.Count];
                    int i0 = indices[ei];
                    int i1 = indices[(ei + 1) % indices.Count];

                    Point2d a = polygon[im1];
                    Point2d b = polygon[i0];
                    Point2d c = polygon[i1];

                    if (a.DistanceToSquared(b) <= tol2 || b.DistanceToSquared(c) <= tol2 || c.DistanceToSquared(a) <= tol2)
                    {
                        continue;
                    }

                    // The Orient2d sign gives the turn at b; collinear corners (zero) are never
                    // clipped.
                    double z = Geometry.Predicates.RobustPredicates2d.Orient2d(a, b, c);
                    if (z == 0.0)
                    {
                        continue;
                    }

                    // Reflex corners, which turn against the polygon's orientation, cannot be
                    // ears.
                    if (ccw ? z <= 0.0 : z >= 0.0)
                    {
                        continue;
                    }

                    bool containsOther = false;
                    for (int k = 0; k < indices.Count; k++)
                    {
                        int vi = indices[k];
                        if (vi == im1 || vi == i0 || vi == i1)
                        {
                            continue;
                        }

                        if (PointInTriangle2d(polygon[vi], a, b, c, tolerance))
                        {
                            containsOther = true;
                            break;
                        }
                    }

                    if (containsOther)
                    {
                        continue;
                    }

                    triangles.Add((im1, i0, i1));
                    indices.RemoveAt(ei);
                    earFound = true;
                    break;
                }

                if (!earFound)
                {
                    break;
                }
            }

            // The last three remaining indices form the final triangle.
            if (indices.Count == 3)
            {
                triangles.Add((indices[0], indices[1], indices[2]));
            }

            return triangles.Count > 0;
        }

        /// <summary>
        /// A point counts as inside when its three orientation values do not have mixed signs, so
        /// points on an edge or at a vertex count. The bounding-box test with tolerance then
        /// excludes points collinear with an edge line but beyond the triangle, and limits a
        /// degenerate triangle, where all three values are zero, to its box.
        /// </summary>
        private static bool PointInTriangle2d(Point2d p, Point2d a, Point2d b, Point2d c, double tolerance)
        {
            double d1 = Geometry.Predicates.RobustPredicates2d.Orient2d(a, b, p);
            double d2 = Geometry.Predicates.RobustPredicates2d.Orient2d(b, c, p);
            double d3 = Geometry.Predicates.RobustPredicates2d.Orient2d(c, a, p);

            bool hasNeg = (d1 < 0.0) || (d2 < 0.0) || (d3 < 0.0);
            bool hasPos = (d1 > 0.0) || (d2 > 0.0) || (d3 > 0.0);
            if (hasNeg && hasPos)
            {
                return false;
            }

            double minX = Math.Min(a.X, Math.Min(b.X, c.X)) - tolerance;
            double minY = Math.Min(a.Y, Math.Min(b.Y, c.Y)) - tolerance;
            double maxX = Math.Max(a.X, Math.Max(b.X, c.X)) + tolerance;
            double maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y)) + tolerance;
            return p.X >= minX && p.X <= maxX && p.Y >= minY && p.Y <= maxY;
        }

        /// <summary>
        /// Same packing as AddEdgeUse: the larger index goes in the high bits and the smaller in
        /// the low bits, cast through uint so the low half never sign-extends into the high half.
        /// </summary>
        private static long EdgeKey(int a, int b)
        {
            uint ua = (uint)Math.Min(a, b);
            uint ub = (uint)Math.Max(a, b);
            return ((long)ub << 32) | ua;
        }

        /// <summary>
        /// Mean Z; 0 for null or empty input.
        /// </summary>
        private static double AverageZ(List<Point3d> pts)
        {
            if (pts == null || pts.Count == 0)
            {
                return 0.0;
            }

            double sum = 0.0;
            int n = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                sum += pts[i].Z;
                n++;
            }

            if (n <= 0)
            {
                return 0.0;
            }

            return sum / n;
        }

        /// <summary>
        /// Sorts whole faces into inside or outside by whether their XY centroid lies in the
        /// polygon. Faces are not cut, so the two parts meet along a jagged line of original edges.
        /// Each part gets its own remapped vertices and is then welded, culled and compacted.
        /// </summary>
        private static void SplitMeshByContainment2d(Mesh mesh, List<Point2d> boundaryPolyline2d, double tolerance, out Mesh inside, out Mesh outside)
        {
            inside = new Mesh();
            outside = new Mesh();

            if (mesh == null || !mesh.IsValid || boundaryPolyline2d == null || boundaryPolyline2d.Count < 4)
            {
                return;
            }

            var insideMap = new Dictionary<int, int>(4096);
            var outsideMap = new Dictionary<int, int>(4096);

            MeshVertexList verts = mesh.Vertices;
            MeshFaceList faces = mesh.Faces;
            for (int fi = 0; fi < faces.Count; fi++)
            {
                MeshFace f = faces[fi];
                int a = f.A;
                int b = f.B;
                int c = f.C;
                int d = f.IsQuad ? f.D : -1;

                Point3d p0 = verts.Point3dAt(a);
                Point3d p1 = verts.Point3dAt(b);
                Point3d p2 = verts.Point3dAt(c);
                double cx;
                double cy;
                if (d >= 0)
                {
                    Point3d p3 = verts.Point3dAt(d);
                    cx = (p0.X + p1.X + p2.X + p3.X) / 4.0;
                    cy = (p0.Y + p1.Y + p2.Y + p3.Y) / 4.0;
                }
                else
                {
                    cx = (p0.X + p1.X + p2.X) / 3.0;
                    cy = (p0.Y + p1.Y + p2.Y) / 3.0;
                }
                var centroid = new Point2d(cx, cy);

                bool isInside = PointInPolygon2d.Contains(boundaryPolyline2d, centroid, tolerance);
                if (isInside)
                {
                    int ia = MapVertex(inside, insideMap, a, p0);
                    int ib = MapVertex(inside, insideMap, b, p1);
                    int ic = MapVertex(inside, insideMap, c, p2);
                    if (d >= 0)
                    {
                        int id = MapVertex(inside, insideMap, d, verts.Point3dAt(d));
                        inside.Faces.AddFace(ia, ib, ic, id);
                    }
                    else
                    {
                        inside.Faces.AddFace(ia, ib, ic);
                    }
                }
                else
                {
                    int oa = MapVertex(outside, outsideMap, a, p0);
                    int ob = MapVertex(outside, outsideMap, b, p1);
                    int oc = MapVertex(outside, outsideMap, c, p2);
                    if (d >= 0)
                    {
                        int od = MapVertex(outside, outsideMap, d, verts.Point3dAt(d));
                        outside.Faces.AddFace(oa, ob, oc, od);
                    }
                    else
                    {
                        outside.Faces.AddFace(oa, ob, oc);
                    }
                }
            }

            inside.Vertices.CombineIdentical(true, true);
            inside.Vertices.CullUnused();
            inside.Normals.ComputeNormals();
            inside.Compact();

            outside.Vertices.CombineIdentical(true, true);
            outside.Vertices.CullUnused();
            outside.Normals.ComputeNormals();
            outside.Compact();
        }

        /// <summary>
        /// Forwards to Distance2d and returns the squared XY distance it computes.
        /// </summary>
        private static double DistancePoint2dToPolylineSquared(Point2d p, List<Point2d> polyline)
        {
            return Distance2d.PointToPolylineSquared(p, polyline);
        }

        private static double DistancePoint2dToSegmentSquared(Point2d p, Point2d a, Point2d b)
        {
            return Distance2d.PointToSegmentSquared(p, a, b);
        }

        /// <summary>
        /// Checks the elapsed time of a stopwatch against a millisecond limit. Time already on the
        /// stopwatch counts, so a budget built on a shared stopwatch can be spent at creation. A
        /// limit of zero or less never expires.
        /// </summary>
        private sealed class TimeBudget
        {
            private readonly Stopwatch _stopwatch;
            private readonly int _ms;

            public TimeBudget(Stopwatch stopwatch, int ms)
            {
                _stopwatch = stopwatch;
                _ms = ms;
            }

            public bool IsExceeded => _ms > 0 && _stopwatch.ElapsedMilliseconds >= _ms;
        }

        /// <summary>
        /// A vertex found near a boundary segment; T is its projection parameter along that segment
        /// (0 at the start, 1 at the end) and is used to sort candidates.
        /// </summary>
        private struct RimCandidate
        {
            public double T;
            public int VertexIndex;
        }
    }
}
