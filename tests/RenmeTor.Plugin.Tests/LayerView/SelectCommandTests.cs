/*
 * Tests the selection commands. Each test adds points, hatches or planar breps and scripts one
 * command, then reads each object's state through Selected. AddSquareHatch and Planar build
 * unit-square hatches and trimmed planar breps from corner lists. Random and gradient tests use
 * threshold values where the outcome stays the same despite chance, such as 100 and 0 percent or
 * priorities that always or never pass.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace RenmeTor.Plugin.Tests.LayerView
{
    public class SelectCommandTests
    {
        /// <summary>
        /// IsSelected(false) returns 0 when the object is not selected, so any other value counts
        /// as selected.
        /// </summary>
        static bool Selected(RhinoDoc doc, Guid id) { return doc.Objects.FindId(id).IsSelected(false) != 0; }

        static Guid AddSquareHatch(RhinoDoc doc, double x, int pattern)
        {
            // A closed unit square starting at x, with the first point repeated to close it.
            var square = new Polyline(new[] { new Point3d(x, 0, 0), new Point3d(x + 1, 0, 0), new Point3d(x + 1, 1, 0), new Point3d(x, 1, 0), new Point3d(x, 0, 0) }).ToNurbsCurve();
            // No inner boundaries, the given pattern index, rotation 0 and scale 1.
            return doc.Objects.AddHatch(Hatch.Create(Plane.WorldXY, square, new Curve[0], pattern, 0, 1));
        }

        static Brep Planar(params Point3d[] corners)
        {
            var loop = new PolyCurve();
            // The modulo closes the loop by joining the last corner back to the first.
            for (int i = 0; i < corners.Length; i++) loop.Append(new Line(corners[i], corners[(i + 1) % corners.Length]));
            return Brep.CreateTrimmedPlane(Plane.WorldXY, loop);
        }

        [Fact]
        public void SrfEdgeCountSelectsOnlyBrepsWithThatManyEdges()
        {
            var doc = RhinoTest.NewDoc();
            var square = doc.Objects.AddBrep(Planar(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0)));
            var triangle = doc.Objects.AddBrep(Planar(new Point3d(2, 0, 0), new Point3d(3, 0, 0), new Point3d(2, 1, 0)));
            // A square has 4 edges, a triangle 3 and a box brep 12, so only the square matches 4.
            var box = doc.Objects.AddBrep(new Box(Plane.WorldXY, new Interval(5, 6), new Interval(0, 1), new Interval(0, 1)).ToBrep());

            RhinoTest.Run($"_rsSelectBySrfEdgeCount 4 {square} {triangle} {box} _Enter");

            Assert.True(Selected(doc, square));
            Assert.False(Selected(doc, triangle));
            Assert.False(Selected(doc, box));

            doc.Objects.UnselectAll();
            RhinoTest.Run($"_rsSelectBySrfEdgeCount 12 {box} _Enter");
            Assert.True(Selected(doc, box));
        }

        [Fact]
        public void SrfEdgeCountBelowOneFailsBeforePicking()
        {
            RhinoTest.NewDoc();
            // A count of 0 is rejected before any object is asked for.
            var printed = RhinoTest.Run("_rsSelectBySrfEdgeCount 0");
            Assert.Contains("must be at least 1", printed);
        }

        [Fact]
        public void HatchByNameSelectsTheHatchesOfTheChosenPattern()
        {
            var doc = RhinoTest.NewDoc();
            var solid = AddSquareHatch(doc, 0, 0);
            var grid1 = AddSquareHatch(doc, 2, 5);
            var grid2 = AddSquareHatch(doc, 4, 5);

            var printed = RhinoTest.Run("_rsSelectHathByName Grid");

            // The printed list numbers the pattern names it offers, Grid then Solid, and answering
            // Grid selects only the pattern 5 hatches.
            Assert.Contains("0: Grid", printed);
            Assert.Contains("1: Solid", printed);
            Assert.False(Selected(doc, solid));
            Assert.True(Selected(doc, grid1) && Selected(doc, grid2));
        }

        [Fact]
        public void PrintWidthGroupsByLayerResolvedWidth()
        {
            var doc = RhinoTest.NewDoc();
            int thick = doc.Layers.Add("Thick", System.Drawing.Color.Black);
            doc.Layers[thick].PlotWeight = 0.5;
            var byLayer = doc.Objects.AddPoint(Point3d.Origin, new ObjectAttributes { LayerIndex = thick });
            // byLayer inherits 0.5 from its layer and own sets 0.5 itself, so the same resolved
            // width matches both.
            var own = doc.Objects.AddPoint(new Point3d(1, 0, 0), new ObjectAttributes { PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject, PlotWeight = 0.5 });
            var other = doc.Objects.AddPoint(new Point3d(2, 0, 0), new ObjectAttributes { PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject, PlotWeight = 0.25 });

            // Quoted because the option text contains a space.
            RhinoTest.Run("_rsSelectByPrintWidth \"0.50 mm\"");

            Assert.True(Selected(doc, byLayer) && Selected(doc, own));
            Assert.False(Selected(doc, other));
        }

        [Fact]
        public void PrintWidthTellsTheDefaultWidthFromNoPlot()
        {
            var doc = RhinoTest.NewDoc();
            var byDefault = doc.Objects.AddPoint(Point3d.Origin, new ObjectAttributes { PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject, PlotWeight = 0 });
            // A weight of 0 resolves to the default width and -1 to no plot, so the two must stay
            // apart.
            var noPlot = doc.Objects.AddPoint(new Point3d(1, 0, 0), new ObjectAttributes { PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject, PlotWeight = -1 });

            RhinoTest.Run("_rsSelectByPrintWidth \"<Default>\"");

            Assert.True(Selected(doc, byDefault));
            Assert.False(Selected(doc, noPlot));
        }

        [Fact]
        public void RandomSelectionTakesAllAtHundredAndNoneAtZero()
        {
            var doc = RhinoTest.NewDoc();
            var ids = Enumerable.Range(0, 5).Select(i => doc.Objects.AddPoint(new Point3d(i, 0, 0))).ToList();
            var line = string.Join(" ", ids);

            // At 100 percent every object is taken and at 0 none, whatever the random draw.
            RhinoTest.Run($"_rsRandomSelection {line} _Enter 100");
            Assert.All(ids, id => Assert.True(Selected(doc, id)));

            doc.Objects.UnselectAll();
            RhinoTest.Run($"_rsRandomSelection {line} _Enter 0");
            Assert.All(ids, id => Assert.False(Selected(doc, id)));
        }

        [Fact]
        public void GradientSelectionFavoursObjectsFarFromTheCurves()
        {
            var doc = RhinoTest.NewDoc();
            var crv = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            var near = doc.Objects.AddPoint(new Point3d(5, 2, 0));
            var mid = doc.Objects.AddPoint(new Point3d(5, 4, 0));
            var far = doc.Objects.AddPoint(new Point3d(5, 6, 0));

            // distances 2, 4, 6 give priorities 0.5, 1, 1.5: at +50 the nearest never passes, the farthest always does
            RhinoTest.Run($"_rsGradientSelcectByCrv {near} {mid} {far} _Enter 50 {crv} _Enter");
            Assert.False(Selected(doc, near));
            Assert.True(Selected(doc, far));

            // at -50 a priority of 0.5 always passes
            doc.Objects.UnselectAll();
            RhinoTest.Run($"_rsGradientSelcectByCrv {near} {mid} {far} _Enter -50 {crv} _Enter");
            Assert.True(Selected(doc, near) && Selected(doc, mid) && Selected(doc, far));
        }

        [Fact]
        public void GradientSelectionGivesEqualDistancesAMiddlePriority()
        {
            var doc = RhinoTest.NewDoc();
            var crv = doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            // Both points are 3 from the line, so they share the middle priority and behave alike
            // at each setting.
            var a = doc.Objects.AddPoint(new Point3d(2, 3, 0));
            var b = doc.Objects.AddPoint(new Point3d(8, 3, 0));

            RhinoTest.Run($"_rsGradientSelcectByCrv {a} {b} _Enter 50 {crv} _Enter");
            Assert.False(Selected(doc, a) || Selected(doc, b));

            RhinoTest.Run($"_rsGradientSelcectByCrv {a} {b} _Enter -50 {crv} _Enter");
            Assert.True(Selected(doc, a) && Selected(doc, b));
        }
    }
}
