using System;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace RenmeTor.Plugin.Tests
{
    /// <summary>The architecture commands, typed through RunScript on documents in metres (millimetres where units matter).</summary>
    public class ArchitectureTests
    {
        /// <summary>The objects the command added (those not in the document before).</summary>
        static RhinoObject[] Added(RhinoDoc doc, params Guid[] input) => doc.Objects.Where(o => !input.Contains(o.Id)).ToArray();
        static BoundingBox Box(GeometryBase g) => g.GetBoundingBox(true);
        static string MaterialName(RhinoDoc doc, RhinoObject o) => o.Attributes.MaterialIndex >= 0 ? doc.Materials[o.Attributes.MaterialIndex].Name : null;

        [Fact]
        public void RsRailingPutsAPostAtEverySpacingUnderAHandrailOnAGlassBase()
        {
            var doc = RhinoTest.MetreDoc();
            var line = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            RhinoTest.Run("_rsRailing RailingType=GlassRailing01 Height=1.1 Spacing=2.5 " + line + " _Enter");
            var added = Added(doc, line);
            var posts = added.Where(o => o.Geometry is Extrusion).Select(o => Box(o.Geometry)).OrderBy(b => b.Center.X).ToArray();
            Assert.Equal(new[] { 0.0, 2.5, 5.0, 7.5, 10.0 }, posts.Select(b => Math.Round(b.Center.X, 6)));
            Assert.All(posts, b => Assert.Equal(1.07, b.Max.Z - b.Min.Z, 6));        // height less the handrail thickness
            var glass = Assert.Single(added, o => MaterialName(doc, o) == "RailingGlass");
            Assert.Equal(1.07, Box(glass.Geometry).Max.Z, 6);
            Assert.Equal(1.1, added.Max(o => Box(o.Geometry).Max.Z), 6);              // the handrail's top at the railing height
            Assert.All(added, o => Assert.Equal(new[] { 0 }, o.Attributes.GetGroupList()));

            doc = RhinoTest.MetreDoc();
            line = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(2, 0, 0));          // shorter than the spacing: a post at each end
            RhinoTest.Run("_rsRailing RailingType=GlassRailing01 Spacing=2.5 " + line + " _Enter");
            Assert.Equal(new[] { 0.0, 2.0 }, Added(doc, line).Where(o => o.Geometry is Extrusion).Select(o => Math.Round(Box(o.Geometry).Center.X, 6)).OrderBy(x => x));
        }

        [Fact]
        public void RsRailingGlassPanelsFillEachSpanAndShareOneMaterial()
        {
            var doc = RhinoTest.MetreDoc();
            var line = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            RhinoTest.Run("_rsRailing RailingType=GlassRailing02 " + line + " _Enter");
            RhinoTest.Run("_rsRailing " + line + " _Enter");                          // the type is remembered; the material is reused
            var panels = Added(doc, line).Where(o => MaterialName(doc, o) == "RailingGlass").Select(o => Box(o.Geometry)).ToArray();
            Assert.Equal(8, panels.Length);                                             // 10 m / 2.5 m = 4 spans, twice
            Assert.All(panels, b => Assert.Equal(2.5 - 0.006, b.Max.X - b.Min.X, 3));   // trimmed 3 mm at both ends
            Assert.Equal(1, doc.Materials.Count(m => m.Name == "RailingGlass"));
        }

        [Fact]
        public void RsRailingHorizontalRailsArePipesOfFiveMillimetreRadius()
        {
            var doc = RhinoTest.MetreDoc();
            var line = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            RhinoTest.Run("_rsRailing RailingType=HorizontalRailing " + line + " _Enter");
            var rails = Added(doc, line).Where(o => o.Geometry is Brep && Box(o.Geometry).Max.Z < 1).ToArray();
            Assert.Equal(8, rails.Length);                                              // rails at 0.2 m to 0.9 m
            Assert.All(rails, o => Assert.Equal(2 * Math.PI * 0.005 * 10, AreaMassProperties.Compute((Brep)o.Geometry).Area, 2));   // one wall
        }

        /// <summary>The landing of a double-flight stair (the one box-shaped part, 6 faces).</summary>
        static BoundingBox Landing(RhinoObject[] added) => Box(Assert.Single(added, o => o.Geometry is Brep b && b.Faces.Count == 6).Geometry);

        [Fact]
        public void RsDoubleFlightStairsBuildsTwoFlightsALandingAndRailsFromThePickedPoints()
        {
            var doc = RhinoTest.MetreDoc();
            Rhino.Display.DisplayPipeline.Drawn.Clear();
            RhinoTest.Run("_rsDoubleFlightStairs 5,0,0 5,10,0 FloorHeight=3 StepHeight=0.15 StepDepth=0.28 FlightWidth=1.2 LandingLength=1.2 GapWidth=0.1 BottomHeight=0.2 HandrailHeight=0.9 _Enter");
            var added = Added(doc);
            Assert.Equal(11, added.Length);                         // 2 flights, landing, 2 flight rails, gap panel, 2 top rails, 3 landing panels
            // 20 risers, 10 a flight: the landing begins 9 treads (2.52 m) along the direction (+Y here), 1.5 m up, 2.5 m wide
            var landing = Landing(added);
            Assert.Equal(new Point3d(5 - 2.5, 2.52, 1.3), landing.Min, new PointComparer());
            Assert.Equal(new Point3d(5, 3.72, 1.5), landing.Max, new PointComparer());
            var previews = Rhino.Display.DisplayPipeline.Drawn;                            // the orange preview: at the start and after each of the 8 options
            Assert.Equal(9, previews.Count);
            Assert.Equal(landing.Max.Y, Box(previews.Last().Geometry).Max.Y, 6);
        }

        [Fact]
        public void RsDoubleFlightStairsRoundsAnOddRiserCountUpSoTheFlightsSplitEvenly()
        {
            var doc = RhinoTest.MetreDoc();
            RhinoTest.Run("_rsDoubleFlightStairs 0,0,0 10,0,0 StepHeight=0.2 _Enter");   // 3 / 0.2 = 15 risers -> 16, 8 a flight
            Assert.Equal(7 * 0.28, Landing(Added(doc)).Min.X, 6);
        }

        class PointComparer : System.Collections.Generic.IEqualityComparer<Point3d>
        {
            public bool Equals(Point3d a, Point3d b) => a.DistanceTo(b) < 1e-6;
            public int GetHashCode(Point3d p) => 0;
        }

        [Fact]
        public void RsStairByStepsLiftsEachPieceOfTheFloorOneRiserMoreAlongTheGuide()
        {
            var doc = RhinoTest.MetreDoc();
            var ids = new[]
            {
                doc.Objects.AddBrep(Brep.CreateFromCornerPoints(new Point3d(0, 0, 0), new Point3d(6, 0, 0), new Point3d(6, 2, 0), new Point3d(0, 2, 0), 0.001)),
                doc.Objects.AddLine(new Point3d(2, -1, 0), new Point3d(2, 3, 0)),
                doc.Objects.AddLine(new Point3d(4, -1, 0), new Point3d(4, 3, 0)),
                doc.Objects.AddLine(new Point3d(0, 1, 0), new Point3d(6, 1, 0)),
            };
            RhinoTest.Run("_rsStairBySteps " + ids[0] + " " + ids[1] + " " + ids[2] + " _Enter " + ids[3] + " FloorHeight=3 StepThickness=0.15 Flip _Enter");
            var treads = Added(doc, ids).Where(o => ((Brep)o.Geometry).IsSolid).Select(o => Box(o.Geometry)).OrderBy(b => b.Min.X).ToArray();
            Assert.Equal(3, treads.Length);
            // flipped guide: the piece at its (new) start, x 4..6, is the lowest; tops at 1, 2, 3; 0.15 thick
            Assert.Equal(new[] { 3.0, 2.0, 1.0 }, treads.Select(b => Math.Round(b.Max.Z, 6)));
            Assert.All(treads, b => Assert.Equal(0.15, b.Max.Z - b.Min.Z, 6));
        }

        [Fact]
        public void RsFadingStairTweensTheStepsBetweenTheTwoCurvesIntoOneSurface()
        {
            var doc = RhinoTest.MetreDoc();
            var a = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            var b = doc.Objects.AddLine(new Point3d(0, 5, -3), new Point3d(10, 5, -3));
            RhinoTest.Run("_rsFadingStair StepNum=12 Position=Middle " + a + " " + b);
            var stair = (Brep)Assert.Single(Added(doc, a, b)).Geometry;
            Assert.Equal(13, stair.Faces.Count);                     // 12 tweens: 13 strips
            var box = Box(stair);
            Assert.Equal(new Point3d(0, 0, -3), box.Min, new PointComparer());
            Assert.Equal(new Point3d(10, 5, 0), box.Max, new PointComparer());

            doc = RhinoTest.MetreDoc();                              // Left: the sections at the start, at 0.8 and at the end of straight rails
            a = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            b = doc.Objects.AddLine(new Point3d(0, 5, -3), new Point3d(10, 5, -3));
            RhinoTest.Run("_rsFadingStair Position=Left " + a + " " + b);
            box = Box(Assert.Single(Added(doc, a, b)).Geometry);
            Assert.Equal(0, box.Min.X, 6);
            Assert.Equal(10, box.Max.X, 6);                          // each strip runs the rails' whole length
        }

        [Fact]
        public void RsFadingStairAddsEveryStripAtTheRightPosition()
        {
            var doc = RhinoTest.MetreDoc();
            var a = doc.Objects.AddCurve(new ArcCurve(new Arc(new Point3d(0, 0, 0), new Point3d(5, 2, 0), new Point3d(10, 0, 0))));
            var b = doc.Objects.AddLine(new Point3d(0, 5, -3), new Point3d(10, 5, -3));
            RhinoTest.Run("_rsFadingStair StepNum=4 Position=Right " + a + " " + b);
            Assert.Equal(5, Added(doc, a, b).Sum(o => ((Brep)o.Geometry).Faces.Count));   // 4 tweens: 5 strips, joined or not
        }

        [Fact]
        public void RsFadingStairVerticalSweepsAndLoftsEachStep()
        {
            var doc = RhinoTest.MetreDoc();
            var a = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            var b = doc.Objects.AddLine(new Point3d(0, 5, -3), new Point3d(10, 5, -3));
            RhinoTest.Run("_rsFadingStairVertical " + a + " " + b + " 3");
            var stair = (Brep)Assert.Single(Added(doc, a, b)).Geometry;
            Assert.Equal(8, stair.Faces.Count);                      // 3 steps: 4 strips, a tread and a riser each
            Assert.Equal(-3, Box(stair).Min.Z, 6);
            RhinoTest.Run("_rsFadingStairVertical " + a + " " + b + " _Escape");
            Assert.Single(Added(doc, a, b));                          // escaping the step count builds nothing
        }

        [Fact]
        public void RsAutoParkingLaysSpotsAlongTheEdgesAndInAGridKeepingClearOfTheEntrance()
        {
            var doc = RhinoTest.MetreDoc();
            var lot = doc.Objects.AddPolyline(new[] { new Point3d(0, 0, 0), new Point3d(40, 0, 0), new Point3d(40, 30, 0), new Point3d(0, 30, 0), new Point3d(0, 0, 0) });
            string printed = RhinoTest.Run("_rsAutoParking " + lot + " 20,-3,0 _Enter 0,0,0 10,0,0");
            var added = Added(doc, lot);
            var spots = added.Select(o => (Curve)o.Geometry).ToArray();
            Assert.Contains("Generated " + spots.Length + " parking spots", printed);
            var boundary = (Curve)doc.Objects.FindId(lot).Geometry;
            foreach (var spot in spots)
            {
                Assert.Equal(2.5 * 5, AreaMassProperties.Compute(spot).Area, 6);
                spot.TryGetPolyline(out Polyline corners);
                Assert.All(corners, p => Assert.NotEqual(PointContainment.Outside, boundary.Contains(p, Plane.WorldXY, 0.01)));
                var box = Box(spot);
                if (box.Min.Y < 0.01) Assert.True(box.Max.X <= 16 + 1e-6 || box.Min.X >= 24 - 1e-6);   // the entrance (snapped to 20,0) keeps 4 m clear
            }
            Assert.Contains(spots, c => Box(c).Min.Y > 5 && Box(c).Max.Y < 25);                 // the interior grid
            Assert.Single(added.SelectMany(o => o.Attributes.GetGroupList()).Distinct());
        }

        [Fact]
        public void RsSpiralStairStepTypeWindsOneTreadPerRiserRoundTheTurn()
        {
            var doc = RhinoTest.MetreDoc();
            RhinoTest.Run("_rsSpiralStair 0,0,0 Type=Step TurnCount=1 FloorHeight=4 StepThickness=0.15 radius=1.5 StepWidth=1.5 _Enter");
            var added = Added(doc);
            var treads = added.Take(26).Select(o => Box(o.Geometry)).ToArray();   // 4 / 0.15 = 26 risers, then 2 side plates and 2 rails
            Assert.Equal(30, added.Length);
            double rise = 4.0 / 26 * SysKernel.GeomoetryScale;
            for (int i = 0; i < 26; i++)
            {
                Assert.Equal(rise * (i + 1), treads[i].Min.Z, 6);
                double r = new Vector3d(treads[i].Center.X, treads[i].Center.Y, 0).Length;
                Assert.InRange(r, 1.5, 3.0);                                     // between the inner radius and inner radius + width
            }
            Assert.True(treads[6].Center.Y > 1 && treads[13].Center.X < -1 && treads[19].Center.Y < -1);   // a full turn

            doc = RhinoTest.MetreDoc();
            RhinoTest.Run("_rsSpiralStair 0,0,0 Type=Step FloorHeight=0.1 StepThickness=0.15 _Enter");   // a step thicker than the floor height
            Assert.Equal(1 + 4, Added(doc).Length);                                 // one tread
        }

        [Fact]
        public void RsZigZagRampRaisesAHandrailWallAlongEachSideOfThePath()
        {
            var doc = RhinoTest.MetreDoc();
            var path = doc.Objects.AddPolyline(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 1), new Point3d(10, 6, 2), new Point3d(0, 6, 3) });
            RhinoTest.Run("_rsZigZagRamp Style=Right RampWidth=2 HandrailHeight=1.1 " + path + " _Enter");
            var added = Added(doc, path).Select(o => Box(o.Geometry)).ToArray();
            Assert.All(added, b => Assert.InRange(b.Min.Y, -1e-6, 6));              // the path reversed, offset to its right: inside the U
            Assert.Equal(5, ((Brep)Added(doc, path)[0].Geometry).Faces.Count);      // the ramp: 3 runs and 2 corners joined
            Assert.Equal(new Point3d(10, 6, 3), added[0].Max, new PointComparer());
            var walls = added.Skip(1).OrderBy(b => b.Min.Y).ToArray();
            Assert.Equal(2, walls.Length);                                            // along the path, and 2 m in along its offset
            Assert.Equal(new Point3d(10, 6, 3 + 1.1), walls[0].Max, new PointComparer());
            Assert.Equal(new Point3d(0, 2, 0), walls[1].Min, new PointComparer());
            Assert.Equal(8, walls[1].Max.X, 6);
            doc.Objects.UnselectAll();
            RhinoTest.Run("_rsZigZagRamp Style=Left " + path + " _Enter");
            Assert.Contains(Added(doc, path), o => Box(o.Geometry).Min.Y < -1);     // not reversed: on the other side
        }

        [Fact]
        public void RsRoadLineMarksTheRoadBetweenTheTwoEdgesJustAboveIt()
        {
            var doc = RhinoTest.MetreDoc();
            var a = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(100, 0, 0));
            var b = doc.Objects.AddLine(new Point3d(0, 14, 0), new Point3d(100, 14, 0));
            RhinoTest.Run("_rsRoadLine RoadWidth=3.5 道路中心类型=0 " + a + " " + b + " _Enter");
            var added = Added(doc, a, b);
            var centre = Box(Assert.Single(added, o => MaterialName(doc, o) == "RoadYellow").Geometry);
            Assert.Equal(7, centre.Center.Y, 6);                                      // half-way between the edges, 0.15 m wide
            Assert.Equal(0.15, centre.Max.Y - centre.Min.Y, 6);
            Assert.All(added, o => Assert.Equal(0.005, Box(o.Geometry).Max.Z, 6));   // lifted 5 mm
            Assert.Equal(2 * 17, added.Count(o => Math.Abs(Box(o.Geometry).Max.Y - Box(o.Geometry).Min.Y - 0.4) < 1e-6));   // 14 / 0.8 / 2 = 8 stripes a side and the middle, at both ends
            Assert.Single(added.SelectMany(o => o.Attributes.GetGroupList() ?? new int[0]).Distinct());
        }

        [Fact]
        public void RsRoadLinePlanterArrowsStayOnTheRoadInAMillimetreModel()
        {
            var doc = RhinoTest.NewDoc();                                             // millimetres: the planter width is already in model units
            var a = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(100000, 0, 0));
            var b = doc.Objects.AddLine(new Point3d(0, 20000, 0), new Point3d(100000, 20000, 0));
            RhinoTest.Run("_rsRoadLine RoadWidth=3500 道路中心类型=1 " + a + " " + b + " _Enter");
            var added = Added(doc, a, b);
            Assert.NotEmpty(added);
            Assert.All(added, o => Assert.InRange(Box(o.Geometry).Center.Y, 0, 20000));
        }

        [Fact]
        public void RsRoadGeneratorPavesTheArmsAndRoundsTheCornersOfACrossing()
        {
            var doc = RhinoTest.MetreDoc();
            var first = doc.Objects.AddLine(new Point3d(-200, 0, 0), new Point3d(200, 0, 0));
            var second = doc.Objects.AddLine(new Point3d(0, -100, 0), new Point3d(0, 100, 0));
            RhinoTest.Run("_rsRoadGenerator Width=30 " + first + " _Enter Width=20 " + second + " _Enter _Enter");   // no third-level road
            var added = Added(doc, first, second);
            var arms = added.Where(o => o.Geometry is Brep).Select(o => Box(o.Geometry)).ToArray();
            Assert.Equal(4, arms.Length);
            Assert.Equal(2, arms.Count(b => b.Min.Y == -15 && b.Max.Y == 15));           // the 30 m road, both sides of the crossing
            Assert.Equal(2, arms.Count(b => b.Min.X == -10 && b.Max.X == 10));           // the 20 m road
            var corners = added.Select(o => o.Geometry as Curve).Where(c => c != null && c.TryGetArc(out Arc arc, 1e-6) && Math.Abs(arc.Radius - 20) < 1e-6);
            Assert.Equal(4, corners.Count());                                              // radius 0.4 x (30 + 20)
            Assert.Equal(2, added.SelectMany(o => o.Attributes.GetGroupList() ?? new int[0]).Distinct().Count());   // red and blue lines
            Assert.All(added.Where(o => o.Geometry is Curve), o => Assert.Single(o.Attributes.GetGroupList()));     // each line added once, in its group
        }

        [Fact]
        public void RsRoadGeneratorPavesANarrowSideRoadWhoseEdgesEndInsideTheCornerCircle()
        {
            var doc = RhinoTest.MetreDoc();
            var first = doc.Objects.AddLine(new Point3d(-200, 0, 0), new Point3d(200, 0, 0));
            var second = doc.Objects.AddLine(new Point3d(0, -40, 0), new Point3d(0, 40, 0));   // edge halves of 20 m; the circle's radius is 1.3 x 30
            RhinoTest.Run("_rsRoadGenerator Width=30 " + first + " _Enter Width=6 " + second + " _Enter _Enter");
            var arms = Added(doc, first, second).Where(o => o.Geometry is Brep).Select(o => Box(o.Geometry)).ToArray();
            Assert.Equal(2, arms.Count(b => b.Min.Y == -15 && b.Max.Y == 15));
            Assert.Contains(arms, b => b.Min.X == -3 && b.Max.X == 3);
        }

        /// <summary>The escalator's glass panels and its other parts in the order the command adds them (the pit band first, the steps last).</summary>
        static (RhinoObject[] glass, Brep[] parts) Escalator(RhinoDoc doc, Guid line)
        {
            var added = Added(doc, line);
            return (added.Where(o => MaterialName(doc, o) == "EscalatorGlass").ToArray(), added.Where(o => MaterialName(doc, o) == null).Select(o => (Brep)o.Geometry).ToArray());
        }

        [Fact]
        public void RsEscalatorRisesTheTypedFloorHeightAtTheTypedAngle()
        {
            var doc = RhinoTest.MetreDoc();
            var line = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            RhinoTest.Run("_rsEscalator " + line + " 35 5 1.2 3 1.5");                    // the dialog: angle, floor height, pit depth, platform, width
            var (glass, parts) = Escalator(doc, line);
            Assert.Equal(6, parts.Length);
            var band = Box(parts[0]);
            Assert.Equal(3 + 5 / Math.Tan(35 * Math.PI / 180) + 3, band.Max.X, 6);          // platform, run of 5 m at 35 degrees, platform
            Assert.Equal(new[] { -1.2, -0.75, 0.75, 5.0 }, new[] { band.Min.Z, band.Min.Y, band.Max.Y, band.Max.Z }.Select(v => Math.Round(v, 6)));
            Assert.Equal(new[] { -0.7, 0.7 }, glass.Select(o => Math.Round(Box(o.Geometry).Center.Y, 6)).OrderBy(y => y));   // half a width either side
            Assert.Equal(2 * 34, parts[5].Faces.Count);                                     // a tread and a riser per 0.16 m (licence-scaled) of height
        }

        [Fact]
        public void RsEscalatorDialogHoldsTypedValuesToItsStepperLimitsAndEscapeAddsNothing()
        {
            var doc = RhinoTest.MetreDoc();
            var line = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            double floorHeight = RenmeTor.Architectrue.rsEscalator.Instance.FloorHeigt;     // what the dialog opens with
            RhinoTest.Run("_rsEscalator " + line + " 80 abc 0 3 0.2");                       // above 60 degrees, not a number, under the limits
            var band = Box(Escalator(doc, line).parts[0]);
            Assert.Equal(3 + floorHeight / Math.Tan(Math.PI / 3) + 3, band.Max.X, 6);        // held at 60 degrees; the floor height kept
            Assert.Equal(new[] { -0.1, -0.25, 0.25, floorHeight }, new[] { band.Min.Z, band.Min.Y, band.Max.Y, band.Max.Z }.Select(v => Math.Round(v, 6)));
            int count = doc.Objects.Count;
            string printed = RhinoTest.Run("_rsEscalator " + line + " 45 _Escape");
            Assert.Contains("EscalateAngle(°) <60>", printed);                                // the last values are offered again
            Assert.Equal(count, doc.Objects.Count);
            Assert.Equal(60, RenmeTor.Architectrue.rsEscalator.Instance.EscalatorAngle);      // a cancelled dialog keeps them
        }
    }
}
