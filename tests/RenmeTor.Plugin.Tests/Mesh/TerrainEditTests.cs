using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Xunit;
using static RenmeTor.Plugin.Tests.MeshCommands.MeshTopologyCommandTests;

namespace RenmeTor.Plugin.Tests.MeshCommands
{
    /// <summary>rsTerrainEdit in its two modes, and the checks that refuse an edit, on a tilted terrain made here.</summary>
    public class TerrainEditTests
    {
        // 100 x 100 terrain rising along X and Y: z = 10 + 0.05x + 0.02y (13.5 at the centre).
        static Rhino.Geometry.Mesh Terrain(double slope = 1) => Grid(40, 100, (x, y) => 10 + slope * (0.05 * x + 0.02 * y));

        static PolylineCurve Square(double z, bool closed = true)
        {
            var p = new[] { new Point3d(40, 40, z), new Point3d(60, 40, z), new Point3d(60, 60, z), new Point3d(40, 60, z), new Point3d(40, 40, z) };
            return new PolylineCurve(closed ? p : p.Take(4));
        }

        static double[] HeightsAt(Rhino.RhinoDoc doc, System.Guid id, double x, double y)
        {
            var m = (Rhino.Geometry.Mesh)doc.Objects.FindId(id).Geometry;
            return Intersection.MeshLine(m, new Line(new Point3d(x, y, 100), new Point3d(x, y, -100)), out _).Select(p => System.Math.Round(p.Z, 9)).Distinct().ToArray();
        }

        [Fact]
        public void HoleCutsOutTheInsideAndBuildsAFloorHoleDepthBelowTheRim()
        {
            var doc = RhinoTest.NewDoc();
            doc.ModelUnitSystem = Rhino.UnitSystem.Meters;
            // Flat ground, so the rim's average height (10) does not hang on where the cut puts its points.
            var terrain = doc.Objects.AddMesh(Terrain(0));
            var curve = doc.Objects.AddCurve(Square(0));

            string printed = RhinoTest.Run("_rsTerrainEdit Mode=Hole HoleDepth=5 " + terrain + " " + curve + " _Enter");

            Assert.Contains("rsTerrainEdit finished: mode=Hole, curve count=1.", printed);
            // The mesh is replaced in place; inside the curve only the floor is left: rim average 10 minus 5.
            var z = HeightsAt(doc, terrain, 50.7, 49.3);
            Assert.Single(z);
            Assert.Equal(5, z[0], 6);
            // Around the rim the ground slopes down into the mouth; far from the hole it is untouched.
            Assert.InRange(HeightsAt(doc, terrain, 37.3, 50.2).Single(), 7.75, 9.9);
            Assert.Equal(10, HeightsAt(doc, terrain, 5, 95).Single(), 6);
            Assert.Equal(2, doc.Objects.Count());
        }

        [Fact]
        public void CutAndFillLevelsTheInsideToTheCurveHeight()
        {
            var doc = RhinoTest.NewDoc();
            doc.ModelUnitSystem = Rhino.UnitSystem.Meters;
            var terrain = doc.Objects.AddMesh(Terrain());
            var curve = doc.Objects.AddCurve(Square(12));
            var circle = doc.Objects.AddCurve(new ArcCurve(new Circle(new Point3d(20, 75, 12), 8)));

            string printed = RhinoTest.Run("_rsTerrainEdit Mode=CutAndFill CutAndFillAngle=30 " + terrain + " " + curve + " " + circle + " _Enter");

            Assert.Contains("mode=CutAndFill", printed);
            // No triangle stands twice (a split triangle kept whole must not be added again).
            var m = (Rhino.Geometry.Mesh)doc.Objects.FindId(terrain).Geometry;
            var faces = m.Faces.Select(f => string.Join(";", new[] { f.A, f.B, f.C, f.D }.Distinct().Select(i => (Point3d)m.Vertices[i]).Select(p => p.ToString()).OrderBy(t => t)));
            Assert.Equal(m.Faces.Count, faces.Distinct().Count());
            Assert.Equal(12, HeightsAt(doc, terrain, 20, 75).Single(), 6);
            Assert.Equal(12, HeightsAt(doc, terrain, 50.7, 49.3).Single(), 6);
            Assert.Equal(12, HeightsAt(doc, terrain, 41, 59).Single(), 6);
            Assert.Equal(10 + 0.05 * 5 + 0.02 * 5, HeightsAt(doc, terrain, 5, 5).Single(), 6);
        }

        [Theory]
        [InlineData("Mode=Hole HoleDepth=0.001", true, "HoleDepth is too small to build walls and bottom.")]
        [InlineData("Mode=CutAndFill CutAndFillAngle=90", true, "CutAndFillAngle must be within (0, 90) degrees.")]
        [InlineData("Mode=Hole HoleDepth=5", false, "No usable closed boundary curves.")]
        public void EditsThatCannotBeMadeLeaveTheTerrainAsItWas(string options, bool closedCurve, string message)
        {
            var doc = RhinoTest.NewDoc();
            doc.ModelUnitSystem = Rhino.UnitSystem.Meters;
            var mesh = Terrain();
            var terrain = doc.Objects.AddMesh(mesh);
            var curve = doc.Objects.AddCurve(Square(12, closedCurve));

            string printed = RhinoTest.Run("_rsTerrainEdit " + options + " " + terrain + " " + curve + " _Enter");

            Assert.Contains(message, printed);
            Assert.Equal(mesh.Faces.Count, ((Rhino.Geometry.Mesh)doc.Objects.FindId(terrain).Geometry).Faces.Count);
            Assert.Equal(10 + 0.05 * 50.7 + 0.02 * 49.3, HeightsAt(doc, terrain, 50.7, 49.3).Single(), 6);
        }

        [Fact]
        public void InCircleIsZeroForCocircularPointsWhoseDifferencesOrLiftsRound()
        {
            // The edge flips rest on this: four points on one circle must read exactly 0.
            // An isosceles trapezoid, where 1 - 2^-60 rounds.
            double t = System.Math.Pow(2, -60);
            Assert.Equal(0.0, RenmeTor.TerrainEdit.Geometry.Predicates.RobustPredicates2d.InCircle(new Point2d(-1, 1), new Point2d(1, 1), new Point2d(t, 0), new Point2d(-t, 0)));
            // Whole points on one circle about the origin, whose squared distances do not fit a double.
            Assert.Equal(0.0, RenmeTor.TerrainEdit.Geometry.Predicates.RobustPredicates2d.InCircle(new Point2d(41266526, -318476467), new Point2d(185150362, -262391939), new Point2d(-265422778, 180778691), new Point2d(179053786, 266589437)));
        }
    }
}
