/*
 * Runs the tiling, deformation and simulation commands on small geometry built in each test and
 * checks what they add to the document or replace in it. Each test makes a fresh metre document,
 * adds its inputs, feeds the command one scripted line of ids and options, and reads back the
 * objects. Inputs are added first, so Skip(n) over doc.Objects leaves only the command's output,
 * in the order it was added. The three-body command keeps adding objects after its call returns,
 * so those counts are polled with retries.
 */
using System;
using System.Linq;
using System.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace RenmeTor.Plugin.Tests
{
    public class TilingTests
    {
        /// <summary>
        /// Four-corner surface with a 0.001 tolerance; the corners are given in loop order.
        /// </summary>
        static Brep Quad(Point3d a, Point3d b, Point3d c, Point3d d) { return Brep.CreateFromCornerPoints(a, b, c, d, 0.001); }


        [Fact]
        public void TesselateNurbsMorphsTheQuadPanelsOntoTheSurface()
        {
            var doc = RhinoTest.MetreDoc();
            // Planar tilted rectangle, 8 long in X and sqrt(6² + 3²) ≈ 6.708 up the slope, so its
            // area is about 53.67.
            var target = Quad(new Point3d(0, 0, 0), new Point3d(8, 0, 0), new Point3d(8, 6, 3), new Point3d(0, 6, 3));
            var id = doc.Objects.AddBrep(target);
            RhinoTest.Run($"_rsTesselateNurbs UDivideNum=4 VDivideNum=3 {id} QuadPanels");
            var panels = doc.Objects.Where(o => o.Id != id).ToList();
            // Four by three divisions give 12 panels, and all 12 are members of group index 0.
            Assert.Equal(12, panels.Count);
            Assert.Equal(12, doc.Groups.GroupMembers(0).Length);
            var corners = panels.SelectMany(p => ((Brep)p.Geometry).Vertices.Select(v => v.Location)).ToList();
            Assert.All(corners, c => Assert.True(target.ClosestPoint(c).DistanceTo(c) < 1e-3));
            // Every panel corner must lie on the target within 1e-3, and the panel areas must sum
            // to the target's area to two decimal places.
            Assert.Equal(AreaMassProperties.Compute(target).Area, panels.Sum(p => AreaMassProperties.Compute((Brep)p.Geometry).Area), 2);
        }

        /// <summary>
        /// Each case has only one division along one direction, and the test requires its pieces to
        /// cover more than 98% of the target's area.
        /// </summary>
        [Theory]
        [InlineData(1, 3, "DiamondPanels")]
        [InlineData(1, 3, "HexagonCells")]
        [InlineData(3, 1, "HexagonCells")]
        [InlineData(3, 1, "SkewedQuads")]
        [InlineData(1, 3, "StaggeredQuad")]
        public void TesselateNurbsCoversTheSurfaceWithACountOf1(int u, int v, string pattern)
        {
            var doc = RhinoTest.MetreDoc();
            var target = Quad(new Point3d(0, 0, 0), new Point3d(8, 0, 0), new Point3d(8, 6, 3), new Point3d(0, 6, 3));
            var id = doc.Objects.AddBrep(target);
            RhinoTest.Run($"_rsTesselateNurbs UDivideNum={u} VDivideNum={v} {id} {pattern}");
            var area = doc.Objects.Where(o => o.Id != id).Sum(p => AreaMassProperties.Compute((Brep)p.Geometry).Area);
            // The message names the pattern and the counts, so a failing case can be told apart
            // from the others.
            Assert.True(area > 0.98 * AreaMassProperties.Compute(target).Area, $"{pattern} U={u} V={v}: {area}");
        }

        /// <summary>
        /// Uses an uncapped cylinder of radius 3 and height 6, whose surface closes on itself at a
        /// seam.
        /// </summary>
        [Theory]
        [InlineData("DiamondPanels", true)]
        [InlineData("HexagonCells", true)]
        [InlineData("RandomQuadPanels", false)]
        public void TesselateNurbsCoversAClosedSurfaceAcrossItsSeam(string pattern, bool piecesOnTheSeam)
        {
            var doc = RhinoTest.MetreDoc();
            var cylinder = Brep.CreateFromCylinder(new Cylinder(new Circle(Plane.WorldXY, 3), 6), false, false);
            var id = doc.Objects.AddBrep(cylinder);
            RhinoTest.Run($"_rsTesselateNurbs UDivideNum=4 VDivideNum=3 {id} {pattern}");
            // Output may be a Brep or a bare Surface, so surfaces are turned into Breps before
            // they are checked.
            var pieces = doc.Objects.Where(o => o.Id != id).Select(o => o.Geometry as Brep ?? ((Surface)o.Geometry).ToBrep()).ToList();
            Assert.All(pieces, b => Assert.True(b.IsValid));
            // Every vertex must stay on the cylinder, at a horizontal distance of 3 from the axis
            // to two decimal places.
            Assert.All(pieces.SelectMany(b => b.Vertices), v => Assert.Equal(3, new Vector3d(v.Location.X, v.Location.Y, 0).Length, 2));
            Assert.True(pieces.Sum(b => AreaMassProperties.Compute(b).Area) > 0.97 * AreaMassProperties.Compute(cylinder).Area);
            // The circle starts on the plane's X axis, so a centroid with |atan2| < 0.2 rad (about
            // 11°) marks a piece centred on the seam. RandomQuadPanels is not checked for such a
            // piece.
            if (piecesOnTheSeam)   // pieces made across the seam, through the surface with its seam moved
                Assert.Contains(pieces, b => { var c = AreaMassProperties.Compute(b).Centroid; return Math.Abs(Math.Atan2(c.Y, c.X)) < 0.2; });
        }

        [Fact]
        public void TileQuadNurbsBlendFlowsACopyOfAOntoEveryPanel()
        {
            var doc = RhinoTest.MetreDoc();
            var p1 = doc.Objects.AddBrep(Quad(new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 2, 0), new Point3d(0, 2, 0)));
            var p2 = doc.Objects.AddBrep(Quad(new Point3d(5, 0, 0), new Point3d(7, 0, 0), new Point3d(7, 2, 2), new Point3d(5, 2, 2)));
            var baseSrf = doc.Objects.AddBrep(Quad(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0)));
            var a = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(0.25, 0.25, 0), new Point3d(0.75, 0.75, 0.5))));
            // Panels p1 and p2 are picked and ended with _Enter, then the base surface, then a
            // twice: A and B are the same box.
            RhinoTest.Run($"_rsTileQuadNurbsBlend {p1} {p2} _Enter {baseSrf} {a} {a}");
            var added = doc.Objects.Skip(4).Select(o => (Brep)o.Geometry).ToList();
            Assert.Equal(2, added.Count);
            var b1 = added[0].GetBoundingBox(true);
            // p1 is twice the base square in X, so A's span from 0.25 to 0.75 maps to 0.5 to 1.5.
            // The box's 0.5 height comes out unchanged.
            Assert.Equal(0.5, b1.Min.X, 3); Assert.Equal(1.5, b1.Max.X, 3); Assert.Equal(0.5, b1.Max.Z, 3);
            var b2 = added[1].GetBoundingBox(true);
            // On the tilted panel the copy stays inside the panel's X range of 5 to 7 and sits
            // above z = 0.4.
            Assert.True(b2.Min.X > 5 && b2.Max.X < 7 && b2.Min.Z > 0.4, b2.ToString());
        }

        [Fact]
        public void TileQuadNurbsBlendTurnsThePanelNearestTheAttractorIntoB()
        {
            var doc = RhinoTest.MetreDoc();
            var near = doc.Objects.AddBrep(Quad(new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 2, 0), new Point3d(0, 2, 0)));
            var far = doc.Objects.AddBrep(Quad(new Point3d(10, 0, 0), new Point3d(12, 0, 0), new Point3d(12, 2, 0), new Point3d(10, 2, 0)));
            var baseSrf = doc.Objects.AddBrep(Quad(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0)));
            var a = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(0.25, 0.25, 0), new Point3d(0.75, 0.75, 0.2))));
            var b = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(0.25, 0.25, 0), new Point3d(0.75, 0.75, 1.0))));
            // The attractor line at x = -1 is 1 unit from the near panel and 11 units from the far
            // one.
            var attractor = doc.Objects.AddLine(new Point3d(-1, -5, 0), new Point3d(-1, 5, 0));
            var remap = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(1, 1, 0));
            // Panels, _Enter, base, A, B, attractor, _Enter, then the remap line.
            RhinoTest.Run($"_rsTileQuadNurbsBlend {near} {far} _Enter {baseSrf} {a} {b} {attractor} _Enter {remap}");
            var added = doc.Objects.Skip(7).Select(o => o.Geometry.GetBoundingBox(true)).ToList();
            Assert.Equal(2, added.Count);
            // B is 1.0 tall and A is 0.2, so these bounds show which unit each panel received.
            Assert.True(added[0].Max.Z > 0.9, "near panel takes B's height: " + added[0].Max.Z);
            Assert.True(added[1].Max.Z < 0.3, "far panel keeps A's height: " + added[1].Max.Z);
        }

        [Fact]
        public void TileQuadNurbsBlendKeepsEveryPieceOfAMultiPieceObject()
        {
            var doc = RhinoTest.MetreDoc();
            var near = doc.Objects.AddBrep(Quad(new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 2, 0), new Point3d(0, 2, 0)));
            var far = doc.Objects.AddBrep(Quad(new Point3d(10, 0, 0), new Point3d(12, 0, 0), new Point3d(12, 2, 0), new Point3d(10, 2, 0)));
            var baseSrf = doc.Objects.AddBrep(Quad(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0)));
            // Append puts the second box into the same Brep, giving one object made of two
            // separate boxes with 6 + 6 = 12 faces.
            Brep TwoBoxes(double h)
            {
                var b = Brep.CreateFromBox(new BoundingBox(0.1, 0.1, 0, 0.4, 0.4, h));
                b.Append(Brep.CreateFromBox(new BoundingBox(0.6, 0.6, 0, 0.9, 0.9, h)));
                return b;
            }
            var a = doc.Objects.AddBrep(TwoBoxes(0.2));
            var b2 = doc.Objects.AddBrep(TwoBoxes(1.0));
            var attractor = doc.Objects.AddLine(new Point3d(-1, -5, 0), new Point3d(-1, 5, 0));
            var remap = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(1, 1, 0));
            RhinoTest.Run($"_rsTileQuadNurbsBlend {near} {far} _Enter {baseSrf} {a} {b2} {attractor} _Enter {remap}");
            var added = doc.Objects.Skip(7).Select(o => (Brep)o.Geometry).ToList();
            Assert.Equal(2, added.Count);
            // Both outputs keep all 12 faces, so neither box is lost in the flow.
            Assert.All(added, b => Assert.Equal(12, b.Faces.Count));
        }

        [Fact]
        public void TileMeshBlendFitsTheUnitIntoEachFacesPrism()
        {
            var doc = RhinoTest.MetreDoc();
            var target = doc.Objects.AddMesh(DraftingTests.GridMesh(2, 2));
            var refPoly = doc.Objects.AddPolyline(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0), new Point3d(0, 0, 0) });
            var unit = DraftingTests.BoxMesh(0.5, 0.5, 0.5);
            unit.Translate(new Vector3d(0.25, 0.25, 0));
            var unitId = doc.Objects.AddMesh(unit);
            // The target mesh is picked and ended with _Enter, then the reference square, then the
            // same unit mesh as both A and B.
            RhinoTest.Run($"_rsTileMeshBlend {target} _Enter {refPoly} {unitId} {unitId}");
            var added = doc.Objects.Skip(3).Select(o => o.Geometry.GetBoundingBox(true)).ToList();
            Assert.Equal(4, added.Count);
            // The asserted box puts the copy 0.25 in from the face corner and hangs it below the
            // face, from z = -0.5 to 0.
            Assert.Contains(added, bb => bb.Min.EpsilonEquals(new Point3d(0.25, 0.25, -0.5), 1e-6) && bb.Max.EpsilonEquals(new Point3d(0.75, 0.75, 0), 1e-6));
            Assert.Contains(added, bb => bb.Min.EpsilonEquals(new Point3d(1.25, 1.25, -0.5), 1e-6));
        }

        [Fact]
        public void BubbleLiftsTheInsideAndKeepsTheNakedEdgeFixed()
        {
            var doc = RhinoTest.MetreDoc();
            var id = doc.Objects.AddMesh(DraftingTests.GridMesh(4, 4));
            RhinoTest.Run($"_rsBubble {id} 50");
            var m = (Mesh)doc.Objects.FindId(id).Geometry;
            var naked = m.GetNakedEdgePointStatus();
            for (int i = 0; i < m.Vertices.Count; i++)
                if (naked[i]) Assert.Equal(0, m.Vertices[i].Z, 6); else Assert.True(m.Vertices[i].Z > 0.01);
        }

        [Fact]
        public void BubbleMeshesABrepAtThePrecisionAndPutsTheMeshInItsPlace()
        {
            var doc = RhinoTest.MetreDoc();
            var id = doc.Objects.AddBrep(Quad(new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 4, 0), new Point3d(0, 4, 0)));
            // A 0.5 precision on a 4 by 4 square gives 8 by 8 cells, or 9 × 9 = 81 vertices, which
            // is the lower bound checked below.
            RhinoTest.Run($"_rsBubble {id} 0.5 50");
            // The same id now holds a Mesh, so the Brep was replaced in place and not added
            // alongside.
            var m = Assert.IsType<Mesh>(doc.Objects.FindId(id).Geometry);
            Assert.True(m.Vertices.Count >= 81);
            Assert.True(m.Vertices.Max(v => v.Z) > 0.01);
        }

        [Fact]
        public void BubbleMeshesEveryFaceOfAPolysurface()
        {
            var doc = RhinoTest.MetreDoc();
            var id = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 2, 2, 2)));
            RhinoTest.Run($"_rsBubble {id} 0.5 50");
            // A box's six faces must come back as one closed mesh.
            Assert.True(Assert.IsType<Mesh>(doc.Objects.FindId(id).Geometry).IsClosed);
        }

        [Fact]
        public void MembraneShrinksTowardTheAnchors()
        {
            var doc = RhinoTest.MetreDoc();
            var mesh = DraftingTests.GridMesh(4, 4);
            // Vertex 12 is raised to (2, 2, 2), forming a bump that the relaxation must flatten.
            mesh.Vertices.SetVertex(12, new Point3d(2, 2, 2));
            var id = doc.Objects.AddMesh(mesh);
            var corners = new[] { new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 4, 0), new Point3d(0, 4, 0) }.Select(p => doc.Objects.AddPoint(p)).ToList();
            RhinoTest.Run($"_rsMembrane {id} " + string.Join(" ", corners) + " _Enter 50");
            var m = (Mesh)doc.Objects.FindId(id).Geometry;
            // The anchor corner (4, 4, 0) must still be a vertex after the run.
            Assert.Contains(m.Vertices, v => ((Point3d)v).DistanceTo(new Point3d(4, 4, 0)) < 1e-6);
            Assert.True(AreaMassProperties.Compute(m).Area < 12, "contracted inside the anchors");
            Assert.True(m.Vertices.Max(v => v.Z) < 0.01, "the bump relaxed into the anchors' plane");
        }

        /// <summary>
        /// Counts objects of type T while a command may still be adding objects on another thread.
        /// An InvalidOperationException from the enumeration is retried up to 20 times, 20 ms
        /// apart, and the 21st failure propagates.
        /// </summary>
        static int Count<T>(RhinoDoc doc) where T : GeometryBase
        {
            for (int k = 0; ; k++)
                try { return doc.Objects.Count(o => o.Geometry is T); }
                catch (InvalidOperationException) when (k < 20) { Thread.Sleep(20); }
        }

        [Fact]
        public void ThreeBodyDrawsTrailsAndASecondRunCancels()
        {
            var doc = RhinoTest.MetreDoc();
            RhinoTest.Run("_rsThreeBody 0.03 3");
            // Polls for up to 200 × 20 ms = 4 s until the three trails appear.
            for (int i = 0; i < 200 && Count<PolylineCurve>(doc) < 3; i++) Thread.Sleep(20);
            Assert.Equal(3, Count<Brep>(doc));
            Assert.Equal(9, Count<ArcCurve>(doc));
            Assert.Equal(3, Count<PolylineCurve>(doc));

            var doc2 = RhinoTest.MetreDoc();
            RhinoTest.Run("_rsThreeBody 100 1000");
            Thread.Sleep(300);
            // Running the command again while the long run is active prints the stopping message.
            var printed = RhinoTest.Run("_rsThreeBody");
            Thread.Sleep(300);
            Assert.Contains("正在停止", printed);
            // The stopped run writes no trails.
            Assert.Equal(0, Count<PolylineCurve>(doc2));
            int circles = Count<ArcCurve>(doc2);
            Thread.Sleep(300);
            // The circle count does not change over a further 300 ms, so nothing more is added
            // after the stop.
            Assert.Equal(circles, Count<ArcCurve>(doc2));
        }
    }
}
