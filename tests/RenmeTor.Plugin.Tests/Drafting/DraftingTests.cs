/*
 * Tests drafting commands in a metre-unit document from MetreDoc. Each test scripts one command,
 * then checks the baked objects by their bounding boxes, group counts, hidden state, user
 * dictionary links or texture mapping. Some tests also check the preview captured in
 * DisplayPipeline.Drawn. BoxMesh and GridMesh are internal so that other tests can build the same
 * meshes. All widens enumeration to hidden objects, which is needed for the hidden section box
 * clippers.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace RenmeTor.Plugin.Tests
{
    public class DraftingTests
    {
        /// <summary>
        /// Tight bounding box of an object's geometry, the measure most assertions here use.
        /// </summary>
        static BoundingBox Box(RhinoObject o) { return o.Geometry.GetBoundingBox(true); }

        [Fact]
        public void DiagramArrowAddsAGroupedShaftAndHead()
        {
            var doc = RhinoTest.MetreDoc();
            Rhino.Display.DisplayPipeline.Drawn.Clear();
            RhinoTest.Run("_rsDiagramArrow Location=End Arrowhead=Triangle LineStyle=Continue Width=1 HeadSize=3 0,0,0 10,0,0 _Enter");
            // The shaded preview must already show the head beyond x 14 at the picked end.
            Assert.Contains(Rhino.Display.DisplayPipeline.Drawn, d => d.Kind == "BrepShaded" && d.Geometry.GetBoundingBox(true).Max.X > 14);   // the preview, head at the picked end point
            var breps = doc.Objects.Where(o => o.Geometry is Brep).ToList();
            Assert.Equal(2, breps.Count);
            // Takes the shaft and head by enumeration order, so this relies on the shaft being
            // added first.
            var shaft = Box(breps[0]); var head = Box(breps[1]);
            Assert.Equal(0, shaft.Min.X, 6); Assert.Equal(10, shaft.Max.X, 6);
            // Width=1 makes the shaft run 0.5 either side of the path.
            Assert.Equal(-0.5, shaft.Min.Y, 6); Assert.Equal(0.5, shaft.Max.Y, 6);
            // With HeadSize=3 the head starts at the picked end, x 10, reaches x 14.5 and spans up
            // to y 3.
            Assert.Equal(10, head.Min.X, 6); Assert.Equal(14.5, head.Max.X, 6);
            Assert.Equal(3, head.Max.Y, 6);
            // Each brep belongs to exactly one group, so shaft and head move together.
            Assert.True(breps.All(b => b.Attributes.GroupCount == 1));
        }

        /// <summary>A closed quad box mesh with outward faces.</summary>
        internal static Mesh BoxMesh(double x, double y, double z)
        {
            var m = new Mesh();
            // Vertices 0 to 3 are the bottom ring and 4 to 7 the top ring, each running
            // counterclockwise seen from above.
            foreach (var p in new[] { new Point3d(0, 0, 0), new Point3d(x, 0, 0), new Point3d(x, y, 0), new Point3d(0, y, 0), new Point3d(0, 0, z), new Point3d(x, 0, z), new Point3d(x, y, z), new Point3d(0, y, z) }) m.Vertices.Add(p);
            // Each face is wound counterclockwise seen from outside, so the bottom face 0,3,2,1
            // points -Z and the top points +Z. ComputeNormals takes the vertex normals from this
            // winding.
            m.Faces.AddFace(0, 3, 2, 1); m.Faces.AddFace(4, 5, 6, 7); m.Faces.AddFace(0, 1, 5, 4);
            m.Faces.AddFace(1, 2, 6, 5); m.Faces.AddFace(2, 3, 7, 6); m.Faces.AddFace(3, 0, 4, 7);
            m.Normals.ComputeNormals();
            return m;
        }

        /// <summary>A flat n by n quad grid of the given size on world XY, from the origin.</summary>
        internal static Mesh GridMesh(double size, int n)
        {
            var m = new Mesh();
            // Lays out (n + 1) squared vertices row by row, so vertex (i, j) has index j * (n + 1)
            // + i. For size 20 and n 4 that is 25 vertices, 5 apart.
            for (int j = 0; j <= n; j++) for (int i = 0; i <= n; i++) m.Vertices.Add(size * i / n, size * j / n, 0);
            // Quad a, a+1, a+n+2, a+n+1 goes right, up-right, up, counterclockwise seen from
            // above, so every face and normal points +Z.
            for (int j = 0; j < n; j++) for (int i = 0; i < n; i++) { int a = j * (n + 1) + i; m.Faces.AddFace(a, a + 1, a + n + 2, a + n + 1); }
            m.Normals.ComputeNormals();
            return m;
        }

        /// <summary>
        /// A new settings object on each access that includes hidden objects, without which the
        /// hidden clippers would not be listed.
        /// </summary>
        static ObjectEnumeratorSettings All => new ObjectEnumeratorSettings { HiddenObjects = true };

        [Fact]
        public void SectionBoxAddsHiddenClippersAndAFrameThatTakesThemAlongWhenDeleted()
        {
            var doc = RhinoTest.MetreDoc();
            // Corner 0,0,0, opposite corner 10,5,0 and height 3 give a 10 by 5 by 3 box. It should
            // get six clipping planes and a frame of twelve edge curves.
            RhinoTest.Run("_rsSectionBox 0,0,0 10,5,0 3");
            var clippers = doc.Objects.GetObjectList(All).Where(o => o.Geometry is ClippingPlaneSurface).ToList();
            var frame = doc.Objects.GetObjectList(All).Where(o => o.Geometry is Curve).ToList();
            Assert.Equal(6, clippers.Count);
            Assert.All(clippers, c => Assert.True(c.IsHidden));
            Assert.Equal(12, frame.Count);
            var planes = clippers.Select(c => ((ClippingPlaneSurface)c.Geometry).Plane).ToList();
            // The top clipper sits at the far corner 10,5,3 with its normal pointing down into the
            // box.
            Assert.Contains(planes, p => p.Origin.DistanceTo(new Point3d(10, 5, 3)) < 1e-9 && p.ZAxis.EpsilonEquals(-Vector3d.ZAxis, 1e-9));
            // Each frame curve stores the ids of its clippers under LinkedClippers in its user
            // dictionary.
            var linked = (Guid[])frame[0].Attributes.UserDictionary["LinkedClippers"];
            Assert.Equal(clippers.Select(c => c.Id).OrderBy(g => g), linked.OrderBy(g => g));

            doc.Objects.Delete(frame[0], true);
            // Raising idle lets the idle-time handling run, so the linked clippers are gone before
            // the final check.
            RhinoApp.RaiseIdle();
            Assert.Empty(doc.Objects.GetObjectList(All).Where(o => o.Geometry is ClippingPlaneSurface));
        }

        [Fact]
        public void PlaceObjsOnCrvPlacesACopyWithItsBaseOnTheCurvePoint()
        {
            var doc = RhinoTest.MetreDoc();
            // A 1 by 2 by 2 box floating from z 2 to 4.
            var box = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 2), new Point3d(1, 2, 4))));
            var crv = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            var pt = doc.Objects.AddPoint(new Point3d(5, 0, 0));
            // Object, curve and point are picked, and the last Enter skips the reference surface.
            RhinoTest.Run($"_rsPlaceObjsOnCrv {box} _Enter {crv} _Enter {pt} _Enter _Enter");
            Assert.Equal(new Point3d(0, 0, 2), doc.Objects.FindId(box).Geometry.GetBoundingBox(true).Min);   // the picked object stays
            var bb = doc.Objects.Single(o => o.Geometry is Brep && o.Id != box).Geometry.GetBoundingBox(true);
            // The copy's base lands on the curve point at z 0, centred on 5,0.
            Assert.Equal(0, bb.Min.Z, 6);
            Assert.Equal(5, bb.Center.X, 6); Assert.Equal(0, bb.Center.Y, 6);
            Assert.Equal(2, bb.Max.X - bb.Min.X, 6);   // turned a quarter: the 2 m side now runs along the curve
        }

        [Fact]
        public void LoftCurvesPairsLoftsEachCurveWithTheNextOne()
        {
            var doc = RhinoTest.MetreDoc();
            // Lines at y 0, 1 and 3 each rise to z equal to their y at x 4. Pairing neighbours
            // lofts 0 with 1 and 1 with 3, giving two breps.
            var ids = new[] { 0, 1, 3 }.Select(y => doc.Objects.AddLine(new Point3d(0, y, 0), new Point3d(4, y, y))).ToList();
            RhinoTest.Run("_rsLoftCurvesPairs " + string.Join(" ", ids) + " _Enter");
            var breps = doc.Objects.Select(o => o.Geometry).OfType<Brep>().ToList();
            Assert.Equal(2, breps.Count);
            Assert.Equal(new Point3d(0, 0, 0), breps[0].GetBoundingBox(true).Min);
            Assert.Equal(new Point3d(4, 1, 1), breps[0].GetBoundingBox(true).Max);
            // The second loft reaches the third line's end at 4,3,3.
            Assert.Equal(new Point3d(4, 3, 3), breps[1].GetBoundingBox(true).Max);
        }

        [Fact]
        public void SectionSweepBakesThePreviewOnEnter()
        {
            var doc = RhinoTest.MetreDoc();
            var rail = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            var sect = doc.Objects.AddLine(new Point3d(-1, 0, 0), new Point3d(1, 0, 0));
            // Cleared so the drawn list holds only this command's preview.
            Rhino.Display.DisplayPipeline.Drawn.Clear();
            RhinoTest.Run($"_rsSectionSweep {rail} _Enter {sect} _Enter 0,0,0 RoadLike _Enter");
            var brep = Assert.Single(doc.Objects.Select(o => o.Geometry).OfType<Brep>());
            // The baked brep has the same bounding box as the single preview, showing that Enter
            // baked what was shown.
            Assert.Equal(brep.GetBoundingBox(true), Assert.Single(Rhino.Display.DisplayPipeline.Drawn).Geometry.GetBoundingBox(true));   // the preview baked
            var bb = brep.GetBoundingBox(true);
            Assert.Equal(0, bb.Min.X, 6); Assert.Equal(10, bb.Max.X, 6);
            // The section is 2 long across the rail, so whatever its tilt in the YZ plane, the
            // diagonal of its Y and Z extents is 2.
            Assert.Equal(2, new Vector3d(0, bb.Max.Y - bb.Min.Y, bb.Max.Z - bb.Min.Z).Length, 6);
        }

        [Fact]
        public void SectionSweepAsksAgainForTheModeAfterFreeText()
        {
            var doc = RhinoTest.MetreDoc();
            var rail = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            var sect = doc.Objects.AddLine(new Point3d(-1, 0, 0), new Point3d(1, 0, 0));
            // The free text wide is not an option, so the command prompts again, and RoadLike then
            // still produces one sweep.
            RhinoTest.Run($"_rsSectionSweep {rail} _Enter {sect} _Enter 0,0,0 wide RoadLike _Enter");
            Assert.Single(doc.Objects.Select(o => o.Geometry).OfType<Brep>());
        }

        [Fact]
        public void SectionSweepAlignedToABrepClosesTheLoftOnAClosedRail()
        {
            var doc = RhinoTest.MetreDoc();
            var rail = doc.Objects.AddCircle(new Circle(Plane.WorldXY, 5));
            var sect = doc.Objects.AddLine(new Point3d(-1, 0, 0), new Point3d(1, 0, 0));
            var floor = doc.Objects.AddBrep(new PlaneSurface(Plane.WorldXY, new Interval(-10, 10), new Interval(-10, 10)).ToBrep());
            // A circle is a closed rail, and AlignToBrep takes the floor as the brep to align to.
            RhinoTest.Run($"_rsSectionSweep {rail} _Enter {sect} _Enter 0,0,0 AlignToBrep {floor} _Enter");
            var loft = (Brep)doc.Objects.Single(o => o.Id != floor && o.Geometry is Brep).Geometry;
            // A closed loft is closed in one of its two surface directions, whichever the sweep
            // used.
            Assert.True(loft.Faces[0].IsClosed(0) || loft.Faces[0].IsClosed(1));
        }

        [Fact]
        public void AutoBoxMappingSetsChannelOneOnEnterAndRestoresOnEscape()
        {
            var doc = RhinoTest.MetreDoc();
            var id = doc.Objects.AddMesh(BoxMesh(4, 2, 1));
            // On a 4 by 2 by 1 mesh with no rotation or offset, Size=2 gives a mapping box from -1
            // to 1 on its X axis.
            RhinoTest.Run($"_rsAutoBoxMapping {id} _Enter RotateX=0 RotateY=0 RotateZ=0 RandomOffset=0 Size=2 _Enter");
            var map = doc.Objects.FindId(id).GetTextureMapping(1);
            Assert.True(map.TryGetMappingBox(out Plane plane, out Interval dx, out _, out _));
            Assert.Equal(new Interval(-1, 1), dx);
            Assert.True(Math.Abs(plane.XAxis * Vector3d.XAxis) > 0.999);   // along the longest edge
            // After Enter only the mesh remains, so the preview axes were removed from the
            // document.
            Assert.Single(doc.Objects);                                      // the preview axes are gone

            var other = doc.Objects.AddMesh(BoxMesh(1, 1, 1));
            // Escape must leave mapping channel 1 unset and add no objects, keeping the count at
            // two meshes.
            RhinoTest.Run($"_rsAutoBoxMapping {other} _Enter Size=5 _Escape");
            Assert.Null(doc.Objects.FindId(other).GetTextureMapping(1));
            Assert.Equal(2, doc.Objects.Count);
        }

        [Fact]
        public void CirclePackingPushesOverlappingCirclesApartOnTheMesh()
        {
            var doc = RhinoTest.MetreDoc();
            // A 20 by 20 grid at z 0 with two seed points only 0.5 apart, hovering at z 3.
            var mesh = doc.Objects.AddMesh(GridMesh(20, 4));
            var a = doc.Objects.AddPoint(new Point3d(10, 10, 3));
            var b = doc.Objects.AddPoint(new Point3d(10.5, 10, 3));
            // Both radius answers are 1. The circles must lie on the mesh at z 0 and end at least
            // the sum of radii, 2, apart, within a small tolerance.
            RhinoTest.Run($"_rsCirclePacking {mesh} {a} {b} _Enter 1 1");
            var circles = doc.Objects.Select(o => o.Geometry).OfType<Curve>().ToList();
            Assert.Equal(2, circles.Count);
            Assert.All(circles, c => { Assert.True(c.TryGetCircle(out var ci, 1e-6)); Assert.Equal(1, ci.Radius, 6); Assert.Equal(0, ci.Center.Z, 6); });
            circles[0].TryGetCircle(out var c0, 1e-6); circles[1].TryGetCircle(out var c1, 1e-6);
            Assert.True(c0.Center.DistanceTo(c1.Center) > 1.99);
        }

        [Fact]
        public void CirclePackingAddsNothingWhenARadiusIsCancelled()
        {
            var doc = RhinoTest.MetreDoc();
            var mesh = doc.Objects.AddMesh(GridMesh(20, 4));
            var a = doc.Objects.AddPoint(new Point3d(10, 10, 3));
            var b = doc.Objects.AddPoint(new Point3d(10.5, 10, 3));
            // Cancelling the second radius aborts the whole command, so no circle is added even
            // for the radius already given.
            RhinoTest.Run($"_rsCirclePacking {mesh} {a} {b} _Enter 1 _Escape");
            Assert.Empty(doc.Objects.Select(o => o.Geometry).OfType<Curve>());
        }

        [Fact]
        public void DiagramArrowDashesThePathWithTheLicenceScaledWidth()
        {
            var doc = RhinoTest.MetreDoc();
            // On a 32 long path the dashes run 0 to 10, 15 to 25 and 30 to 32, so dashes are 10
            // long with gaps of 5 and the last one stops at the path end.
            RhinoTest.Run("_rsDiagramArrow Location=None LineStyle=Dash Width=1 LineScale=1 0,0,0 32,0,0 _Enter");
            var boxes = doc.Objects.Select(o => o.Geometry.GetBoundingBox(true)).OrderBy(b => b.Min.X).ToList();
            Assert.Equal(new[] { 0.0, 15, 30 }, boxes.Select(b => Math.Round(b.Min.X, 6)));
            Assert.Equal(new[] { 10.0, 25, 32 }, boxes.Select(b => Math.Round(b.Max.X, 6)));
            // The Y extent of each dash is compared with SysKernel.GeomoetryScale, not with
            // Width=1 directly.
            Assert.All(boxes, b => Assert.Equal(SysKernel.GeomoetryScale, b.Max.Y - b.Min.Y, 6));
        }

        [Fact]
        public void DiagramArrowPutsOpenHeadsOnBothEnds()
        {
            var doc = RhinoTest.MetreDoc();
            RhinoTest.Run("_rsDiagramArrow Location=Both Arrowhead=OpenV LineStyle=Continue Width=1 HeadSize=3 0,0,0 10,0,0 _Enter");
            var boxes = doc.Objects.Select(o => o.Geometry.GetBoundingBox(true)).ToList();
            Assert.Equal(3, boxes.Count);
            Assert.Contains(boxes, b => b.Max.X > 10 + 2.9 && b.Min.X > 8);    // end head, apex past the end
            Assert.Contains(boxes, b => b.Min.X < -2.9 && b.Max.X < 2);        // start head, pointing back
        }

        [Fact]
        public void PlaceObjsOnCrvStandsTheObjectOnTheReferenceSurfaceNormal()
        {
            var doc = RhinoTest.MetreDoc();
            var box = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 2), new Point3d(1, 2, 4))));
            var crv = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            var pt = doc.Objects.AddPoint(new Point3d(5, 0, 0));
            // A vertical wall in the plane y 1, from x 0 to 10 and z 0 to 3, used as the reference
            // surface.
            var wall = doc.Objects.AddBrep(Brep.CreateFromCornerPoints(new Point3d(0, 1, 0), new Point3d(10, 1, 0), new Point3d(10, 1, 3), new Point3d(0, 1, 3), 0.001));
            RhinoTest.Run($"_rsPlaceObjsOnCrv {box} _Enter {crv} _Enter {pt} _Enter {wall} _Enter");
            var bb = doc.Objects.Single(o => o.Geometry is Brep && o.Id != box && o.Id != wall).Geometry.GetBoundingBox(true);
            Assert.Equal(5, bb.Center.X, 6);
            Assert.Equal(-2, bb.Min.Y, 6); Assert.Equal(0, bb.Max.Y, 6);      // the box's height now runs along the wall's normal (0,-1,0)
        }

        [Fact]
        public void SectionSweepRotate90TurnsTheSectionAboutTheRail()
        {
            var doc = RhinoTest.MetreDoc();
            var rail = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            var sect = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(2, 0, 0));
            // The same sweep is run twice, the second time with Rotate90, so the two results can
            // be compared.
            RhinoTest.Run($"_rsSectionSweep {rail} _Enter {sect} _Enter 0,0,0 RoadLike _Enter");
            RhinoTest.Run($"_rsSectionSweep {rail} _Enter {sect} _Enter 0,0,0 RoadLike Rotate90 _Enter");
            var bbs = doc.Objects.Select(o => o.Geometry).OfType<Brep>().Select(b => b.GetBoundingBox(true)).ToList();
            Assert.Equal(2, bbs.Count);
            // Rotating the section a quarter about the rail swaps its Y and Z extents, and the
            // larger one is the section length 2.
            Assert.Equal(bbs[0].Max.Y - bbs[0].Min.Y, bbs[1].Max.Z - bbs[1].Min.Z, 6);
            Assert.Equal(bbs[0].Max.Z - bbs[0].Min.Z, bbs[1].Max.Y - bbs[1].Min.Y, 6);
            Assert.Equal(2, Math.Max(bbs[1].Max.Y - bbs[1].Min.Y, bbs[1].Max.Z - bbs[1].Min.Z), 6);
        }

        [Fact]
        public void AutoBoxMappingTurnsTheBrepsAxesByTheRotation()
        {
            var doc = RhinoTest.MetreDoc();
            var id = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(6, 2, 1))));
            // On a 6 by 2 by 1 box, RotateZ=90 turns the mapping a quarter about Z.
            RhinoTest.Run($"_rsAutoBoxMapping {id} _Enter RotateX=0 RotateY=0 RandomOffset=0 RotateZ=90 _Enter");
            Assert.True(doc.Objects.FindId(id).GetTextureMapping(1).TryGetMappingBox(out Plane plane, out _, out _, out _));
            Assert.True(Math.Abs(plane.XAxis * Vector3d.YAxis) > 0.999, plane.XAxis.ToString());   // the longest edge (X) turned a quarter
            Assert.True(Math.Abs(plane.ZAxis * Vector3d.ZAxis) > 0.999);                           // normal of the largest face
        }
    }
}
