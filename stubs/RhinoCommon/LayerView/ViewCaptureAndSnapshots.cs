// Stand-in of Rhino's snapshots (RhinoDoc.Snapshots, the -Snapshots command: camera and layer visibility saved and restored) and of -ViewCaptureToFile (the active view captured to the image file).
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
                // Rhino's restore options are not offered here: any answer but Enter ends the
                // command without restoring.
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
            // Rhino's capture options (size, scale and the like) are not offered here: any answer
            // but Enter ends the command, and the image always takes the view's own size.
            if (done.Get() != GetResult.Nothing) return done.CommandResult();
            var path = gs.StringResult();
            using (var bmp = doc.Views.ActiveView.CaptureToBitmap())
            {
                var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                // Only .jpg, .jpeg and .bmp choose their own encoding; every other extension gets
                // PNG data, whereas Rhino writes the format the extension names.
                bmp.Save(path, ext == ".jpg" || ext == ".jpeg" ? ImageFormat.Jpeg : ext == ".bmp" ? ImageFormat.Bmp : ImageFormat.Png);
            }
            RhinoApp.WriteLine("Saved " + path);
            return Result.Success;
        }
    }
}
