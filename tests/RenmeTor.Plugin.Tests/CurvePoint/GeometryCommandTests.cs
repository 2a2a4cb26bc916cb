/*
 * Tests geometry commands end to end. Each test makes a fresh document and adds input geometry. It
 * then feeds one command its picks and option answers as a single scripted string through
 * RhinoTest.Run and checks the resulting objects, the active viewport, the drawn preview or the
 * printed text. Expected numbers come straight from the input sizes, for example three iso curves
 * on a 10 by 10 plane at 0, 5 and 10. AddPlane and Points are the shared helpers for a flat target
 * surface and for reading back point locations.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace RenmeTor.Plugin.Tests.CurvePoint
{
    public class GeometryCommandTests
    {
        /// <summary>
        /// Builds a square planar brep of side size, from the origin in world XY, lifted to height
        /// z, and returns the new object's id.
        /// </summary>
        static Guid AddPlane(RhinoDoc doc, double size, double z = 0)
        {
            return doc.Objects.AddBrep(new PlaneSurface(new Plane(new Point3d(0, 0, z), Vector3d.ZAxis), new Interval(0, size), new Interval(0, size)).ToBrep());
        }

        /// <summary>
        /// Returns the locations of every point object in enumeration order, so callers sort or
        /// filter before comparing.
        /// </summary>
        static Point3d[] Points(RhinoDoc doc) { return doc.Objects.Select(o => o.Geometry).OfType<Point>().Select(p => p.Location).ToArray(); }

        [Fact]
        public void ExtractIsoCrvPutsEvenlySpacedCurvesOnTheSurface()
        {
            var doc = RhinoTest.NewDoc();
            var srf = AddPlane(doc, 10);

            var printed = RhinoTest.Run($"_rsExtractIsoCrvByNum {srf} _Enter 3 0");

            var curves = doc.Objects.Select(o => o.Geometry).OfType<Curve>().ToList();
            Assert.Equal(3, curves.Count);
            // Each curve is reduced to its constant coordinate. If its start and end share a Y, it
            // runs along X and its Y is taken, otherwise its X. On the 10 by 10 plane, three
            // evenly spaced curves give 0, 5 and 10 whichever direction they run.
            Assert.Equal(new[] { 0.0, 5.0, 10.0 }, curves.Select(c => Math.Round(Math.Abs(c.PointAtStart.Y - c.PointAtEnd.Y) < 1e-6 ? c.PointAtStart.Y : c.PointAtStart.X, 6)).OrderBy(v => v).ToArray());
            // Every iso curve spans the full width of 10.
            Assert.All(curves, c => Assert.Equal(10, c.GetLength(), 3));
            Assert.Contains("Successfully extracted 3 iso curves", printed);
        }

        [Fact]
        public void RandomTrimCutsTheChosenEndsAndSkipsShortCurves()
        {
            var doc = RhinoTest.NewDoc();
            var longLine = doc.Objects.AddLine(Point3d.Origin, new Point3d(10, 0, 0));
            var shortLine = doc.Objects.AddLine(new Point3d(0, 5, 0), new Point3d(3, 5, 0));

            // With MinLength and MaxLength both 2, the random trim length is fixed, so Both cuts
            // exactly 2 from each end of the 10 long line, leaving 2 to 8.
            var printed = RhinoTest.Run($"_rsRandomTrimCurve {longLine} {shortLine} _Enter MinLength=2 MaxLength=2 Mode=Both _Enter");

            var trimmed = (Curve)doc.Objects.FindId(longLine).Geometry;
            Assert.Equal(new Point3d(2, 0, 0), trimmed.PointAtStart);
            Assert.Equal(new Point3d(8, 0, 0), trimmed.PointAtEnd);
            // The 3 long line is reported as too short and keeps its full length.
            Assert.Equal(3, ((Curve)doc.Objects.FindId(shortLine).Geometry).GetLength(), 6);
            Assert.Contains("Skipped curve (too short): " + shortLine, printed);
        }

        [Fact]
        public void FilletNonPlanarTrimsThePickedEndsAndJoinsThemWithATangentArc()
        {
            var doc = RhinoTest.NewDoc();
            var a = doc.Objects.AddLine(Point3d.Origin, new Point3d(10, 0, 0));
            var b = doc.Objects.AddLine(new Point3d(10, 0, 0), new Point3d(10, 10, 0));

            // Radius 2, with picks at 9,0,0 and 10,1,0 choosing the ends that meet at the corner.
            // A radius 2 arc tangent to both perpendicular lines touches them 2 units from the
            // corner, so a ends at x 8 and b starts at y 2.
            RhinoTest.Run($"_rsFilletNonPlanar 2 {a}@9,0,0 {b}@10,1,0");

            var ca = (Curve)doc.Objects.FindId(a).Geometry;
            var cb = (Curve)doc.Objects.FindId(b).Geometry;
            Assert.Equal(8, ca.PointAtEnd.X, 2);
            Assert.Equal(2, cb.PointAtStart.Y, 2);
            // The fillet is expected to be the only NurbsCurve among the objects, and the two
            // distance checks prove it meets both trimmed ends.
            var fillet = doc.Objects.Select(o => o.Geometry).OfType<NurbsCurve>().Single();
            Assert.Equal(0, fillet.PointAtStart.DistanceTo(ca.PointAtEnd), 6);
            Assert.Equal(0, fillet.PointAtEnd.DistanceTo(cb.PointAtStart), 6);
        }

        [Fact]
        public void DivideByRoundedCountRoundsLengthOverSpacingAndGroupsThePoints()
        {
            var doc = RhinoTest.NewDoc();
            var crv = doc.Objects.AddLine(Point3d.Origin, new Point3d(10, 0, 0));

            RhinoTest.Run($"_rsDivideCrvByRoundedCount RefDistance=1.5 {crv} _Enter");

            var pts = Points(doc).OrderBy(p => p.X).ToArray(); // 10 / 1.5 = 6.67 -> 7 segments
            // Seven segments give eight points, counting both ends, and the first step is 10 / 7,
            // about 1.4286.
            Assert.Equal(8, pts.Length);
            Assert.Equal(10.0 / 7, pts[1].X, 6);
            // In a fresh document the command's group is group 0, and it must hold all eight
            // points.
            Assert.Equal(8, doc.Groups.GroupObjectCount(0));
        }

        [Fact]
        public void ArrayBetweenCopiesEvenlyUpToTheEndPoint()
        {
            var doc = RhinoTest.NewDoc();
            var pt = doc.Objects.AddPoint(Point3d.Origin);
            // Cleared so that Single finds only this command's rubber band line and not drawings
            // left by earlier tests.
            Rhino.Display.DisplayPipeline.Drawn.Clear();

            // From base 0,0,0 toward 8,0,0 with DivideCount=4, the step is 2, so copies land at 2,
            // 4, 6 and 8 beside the original at 0.
            RhinoTest.Run($"_rsArrayBetween {pt} _Enter 0,0,0 DivideCount=4 8,0,0");

            Assert.Equal(new[] { 0.0, 2, 4, 6, 8 }, Points(doc).Select(p => p.X).OrderBy(x => x).ToArray());
            var rubber = (LineCurve)Rhino.Display.DisplayPipeline.Drawn.Single(d => d.Kind == "Line").Geometry;
            Assert.Equal(new Point3d(8, 0, 0), rubber.PointAtEnd);
        }

        [Fact]
        public void SetCameraStandsOnTheSurfaceAtEyeHeightLookingAtTheTarget()
        {
            var doc = RhinoTest.NewDoc();
            var srf = AddPlane(doc, 10);
            var vp = doc.Views.ActiveView.ActiveViewport;

            // The camera keeps the picked XY of 5,5 but sits 1700 above the surface at z 0, not
            // above the picked z of 3. Looking toward 5,100 makes the view direction +Y.
            RhinoTest.Run($"_rsSetCamera {srf} 5,5,3 5,100,1700");

            Assert.Equal(new Point3d(5, 5, 1700), vp.CameraLocation);
            Assert.True(vp.CameraDirection.IsParallelTo(Vector3d.YAxis) == 1);
            Assert.True((vp.CameraTarget - vp.CameraLocation).IsParallelTo(Vector3d.YAxis) == 1);   // the target moved onto the line of sight
            Assert.Equal(30, vp.Camera35mmLensLength, 6);
        }

        [Fact]
        public void FaceCameraTurnsASurfaceToFaceTheCameraInPlan()
        {
            var doc = RhinoTest.NewDoc();
            var srf = doc.Objects.AddBrep(new PlaneSurface(Plane.WorldZX, new Interval(0, 2), new Interval(-1, 1)).ToBrep()); // normal +Y
            // SetCameraLocations takes the target first, so the camera stands at 100,0,30 looking
            // at the origin. In plan the camera lies along +X from the surface, and the height of
            // 30 plays no part.
            doc.Views.ActiveView.ActiveViewport.SetCameraLocations(Point3d.Origin, new Point3d(100, 0, 30));

            RhinoTest.Run($"_rsFaceCamera {srf} _Enter");

            var face = ((Brep)doc.Objects.FindId(srf).Geometry).Faces[0];
            var n = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
            Assert.Equal(1, n.X, 6);
        }

        [Fact]
        public void FaceCameraTurnsABoxByItsFirstFace()
        {
            var doc = RhinoTest.NewDoc();
            var box = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(Point3d.Origin, new Point3d(4, 2, 3))));
            doc.Views.ActiveView.ActiveViewport.SetCameraLocations(Point3d.Origin, new Point3d(100, 0, 30));

            RhinoTest.Run($"_rsFaceCamera {box} _Enter");

            // The box is turned as a whole until that first face points at the camera along +X.
            var face = ((Brep)doc.Objects.FindId(box).Geometry).Faces[0];   // its normal was -Y
            Assert.Equal(1, face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid).X, 6);
        }

        [Fact]
        public void FaceCameraInATopViewTurnsTheSurfaceToTheBottomOfTheView()
        {
            var doc = RhinoTest.NewDoc();
            var srf = doc.Objects.AddBrep(new PlaneSurface(Plane.WorldZX, new Interval(0, 2), new Interval(-1, 1)).ToBrep()); // normal +Y
            var vp = doc.Views.ActiveView.ActiveViewport;
            // A camera straight above with up +Y makes -Y the bottom of the view, so the surface
            // ends up with its normal along -Y.
            vp.SetCameraLocations(Point3d.Origin, new Point3d(0, 0, 100));
            vp.SetCameraUp(Vector3d.YAxis);

            RhinoTest.Run($"_rsFaceCamera {srf} _Enter");

            var face = ((Brep)doc.Objects.FindId(srf).Geometry).Faces[0];
            Assert.Equal(-1, face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid).Y, 6);
        }

        [Fact]
        public void MoveProjectDropsObjectsOntoTheTargetBelow()
        {
            var doc = RhinoTest.NewDoc();
            var target = AddPlane(doc, 10);
            // A unit box hovering 3 to 4 above the plane at z 0 should come down to rest on it,
            // with X unchanged.
            var box = doc.Objects.AddBrep(new Box(Plane.WorldXY, new Interval(4, 5), new Interval(4, 5), new Interval(3, 4)).ToBrep());

            RhinoTest.Run($"_rsMoveProject {box} _Enter {target} _Enter");

            var bb = doc.Objects.FindId(box).Geometry.GetBoundingBox(true);
            Assert.Equal(0, bb.Min.Z, 6);
            Assert.Equal(4, bb.Min.X, 6);
        }

        [Fact]
        public void SprinkerOneCopiesTheObjectOntoTheTarget()
        {
            var doc = RhinoTest.NewDoc();
            var target = AddPlane(doc, 10);
            var pt = doc.Objects.AddPoint(new Point3d(50, 50, 5));

            // The p.Z < 1 filter drops the original point at z 5. The six copies must lie on the
            // plane at z 0 inside its 0 to 10 square.
            RhinoTest.Run($"_rsSprinkerOne {pt} 50,50,5 Count=6 {target}");

            var copies = Points(doc).Where(p => p.Z < 1).ToList();
            Assert.Equal(6, copies.Count);
            Assert.All(copies, p => Assert.True(Math.Abs(p.Z) < 1e-9 && p.X >= 0 && p.X <= 10 && p.Y >= 0 && p.Y <= 10));
        }

        [Fact]
        public void SprinkerMutiplePlacesCopiesOfThePickedObjectsOnTheTarget()
        {
            var doc = RhinoTest.NewDoc();
            var target = AddPlane(doc, 10);
            doc.Objects.AddPoint(new Point3d(50, 50, 5));
            doc.Objects.AddPoint(new Point3d(60, 50, 5));
            // Both point ids are joined with spaces so they are picked in one script.
            var ids = string.Join(" ", doc.Objects.Where(o => o.Geometry is Point).Select(o => o.Id));

            RhinoTest.Run($"_rsSprinkerMutiple {ids} _Enter Count=6 {target} _Enter 0.01");

            // Exact equality holds because the originals were placed at exactly z 5 and must not
            // move.
            Assert.Equal(2, Points(doc).Count(p => p.Z == 5));                 // the picked objects stay
            var placed = Points(doc).Where(p => p.Z < 1).ToList();
            Assert.Equal(6, placed.Count);
            Assert.All(placed, p => Assert.True(Math.Abs(p.Z) < 1e-9 && p.X >= 0 && p.X <= 10 && p.Y >= 0 && p.Y <= 10));
        }
    }
}
