// Stand-in of Rhino's snapshots (RhinoDoc.Snapshots, the -Snapshots command: camera and layer visibility saved and restored) and of -ViewCaptureToFile (the plain stand-in of Rhino's renderer: wireframes through the view's camera on a white bitmap).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Rhino.DocObjects.Tables
{
    /// <summary>Named states of the document: the active viewport's camera and the layers' visibility.</summary>
    public partial class SnapshotTable
    {
        readonly RhinoDoc _doc;
        internal readonly List<(string name, ViewportInfo camera, Dictionary<Guid, bool> layers)> _items = new List<(string, ViewportInfo, Dictionary<Guid, bool>)>();
        internal SnapshotTable(RhinoDoc doc) { _doc = doc; }
        public string[] Names => _items.Select(s => s.name).ToArray();

        internal void Save(string name)
        {
            _items.RemoveAll(s => string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase));
            _items.Add((name, new ViewportInfo(_doc.Views.ActiveView.ActiveViewport.Info), _doc.Layers.ToDictionary(l => l.Id, l => l.IsVisible)));
        }

        internal bool Restore(string name)
        {
            var s = _items.FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase));
            if (s.name == null) return false;
            _doc.Views.ActiveView.ActiveViewport.Info = new ViewportInfo(s.camera);
            foreach (var l in _doc.Layers) if (s.layers.TryGetValue(l.Id, out var on)) l.IsVisible = on;
            return true;
        }
    }
}

namespace Rhino
{
    public partial class RhinoDoc
    {
        Rhino.DocObjects.Tables.SnapshotTable _snapshots;
        public Rhino.DocObjects.Tables.SnapshotTable Snapshots => _snapshots ?? (_snapshots = new Rhino.DocObjects.Tables.SnapshotTable(this));
    }
}

namespace Rhino.Commands.StandIn
{
    /// <summary>-Snapshots: Save or Restore a named snapshot; Enter ends.</summary>
    public class SnapshotsCommand : Command
    {
        public override string EnglishName => "Snapshots";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            while (true)
            {
                var go = new GetOption();
                go.SetCommandPrompt("Snapshots");
                go.AcceptNothing(true);
                int save = go.AddOption("Save"), restore = go.AddOption("Restore");
                if (go.Get() == GetResult.Nothing) return Result.Success;
                if (go.Result() != GetResult.Option) return go.CommandResult();
                var gs = new GetString();
                gs.SetCommandPrompt("Snapshot name");
                if (gs.Get() != GetResult.String) return gs.CommandResult();
                var name = gs.StringResult();
                if (go.OptionIndex() == save) { doc.Snapshots.Save(name); RhinoApp.WriteLine("Snapshot \"" + name + "\" saved."); continue; }
                var done = new GetOption();
                done.SetCommandPrompt("Restore options. Press Enter when done");
                done.AcceptNothing(true);
                if (done.Get() != GetResult.Nothing) return done.CommandResult();
                RhinoApp.WriteLine(doc.Snapshots.Restore(name) ? "Snapshot \"" + name + "\" restored." : "Snapshot \"" + name + "\" not found.");
            }
        }
    }

    /// <summary>-ViewCaptureToFile: draws the active view to the image file named at the prompt.</summary>
    public class ViewCaptureToFileCommand : Command
    {
        public override string EnglishName => "ViewCaptureToFile";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var gs = new GetString();
            gs.SetCommandPrompt("File name");
            if (gs.Get() != GetResult.String) return gs.CommandResult();
            var done = new GetOption();
            done.SetCommandPrompt("Capture options. Press Enter when done");
            done.AcceptNothing(true);
            if (done.Get() != GetResult.Nothing) return done.CommandResult();
            var path = gs.StringResult();
            using (var bmp = LayerViewCapture.Draw(doc.Views.ActiveView))
            {
                var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                bmp.Save(path, ext == ".jpg" || ext == ".jpeg" ? ImageFormat.Jpeg : ext == ".bmp" ? ImageFormat.Bmp : ImageFormat.Png);
            }
            RhinoApp.WriteLine("Saved " + path);
            return Result.Success;
        }
    }

    static class LayerViewCapture
    {
        /// <summary>The shown objects' wireframes (curves, brep edges, mesh edges, points) through the view's camera, black on white.</summary>
        internal static Bitmap Draw(RhinoView view)
        {
            var size = view.ClientRectangle.Size;
            var info = new ViewportInfo(view.ActiveViewport.Info);
            info.SetScreenPort(0, size.Width, size.Height, 0, 0, 0);
            info.FrustumAspect = (double)size.Width / size.Height;
            var toScreen = info.GetXform(CoordinateSystem.World, CoordinateSystem.Screen);
            var bmp = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                foreach (var o in view.Document.Objects.Where(o => o.Shown))
                    foreach (var poly in Wires(o.Geometry))
                        for (int i = 1; i < poly.Length; i++)
                        {
                            if (!InFront(info, poly[i - 1]) || !InFront(info, poly[i])) continue;
                            var a = poly[i - 1]; a.Transform(toScreen);
                            var b = poly[i]; b.Transform(toScreen);
                            g.DrawLine(Pens.Black, (float)a.X, (float)a.Y, (float)b.X, (float)b.Y);
                        }
            }
            return bmp;
        }

        static bool InFront(ViewportInfo info, Point3d p) { return info.IsParallelProjection || (p - info.CameraLocation) * info.CameraDirection > 0; }

        static IEnumerable<Point3d[]> Wires(GeometryBase g)
        {
            switch (g)
            {
                case Curve c: yield return GeometrySampling.Points(c); break;
                case Brep b: foreach (var e in b.Edges) yield return GeometrySampling.Points(e); break;
                case Extrusion x: foreach (var w in Wires(x.ToBrep())) yield return w; break;
                case Surface s: foreach (var w in Wires(s.ToBrep())) yield return w; break;
                case Mesh m: for (int i = 0; i < m.TopologyEdges.Count; i++) { var l = m.TopologyEdges.EdgeLine(i); yield return new[] { l.From, l.To }; } break;
                case Rhino.Geometry.Point p: yield return new[] { p.Location, p.Location + new Vector3d(1e-3, 0, 0) }; break;
                case InstanceReferenceGeometry r:
                    var def = RhinoDoc.ActiveDoc.InstanceDefinitions.FindId(r.ParentIdefId);
                    if (def == null) break;
                    foreach (var o in def.GetObjects())
                        foreach (var w in Wires(o.Geometry)) { var t = w.Select(q => { q.Transform(r.Xform); return q; }).ToArray(); yield return t; }
                    break;
            }
        }
    }
}
