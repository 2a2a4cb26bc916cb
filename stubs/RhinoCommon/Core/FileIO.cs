// Stand-in of Rhino's document files (RhinoDoc.OpenFile, SaveAs and the -SaveAs command): real .3dm read and write through Rhino3dm's File3dm.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Input.Custom;

namespace Rhino
{
    public partial class RhinoDoc
    {
        /// <summary>Opens the .3dm into a new document that becomes the active one: its layers, materials and objects.</summary>
        public static RhinoDoc OpenFile(string path)
        {
            var file = File3dm.Read(path);
            if (file == null) return null;
            var doc = CreateHeadless(null);
            doc.Path = System.IO.Path.GetFullPath(path);
            doc.Name = System.IO.Path.GetFileName(path);
            doc.ModelUnitSystem = file.Settings.ModelUnitSystem;
            if (file.Settings.ModelAbsoluteTolerance > 0) doc.ModelAbsoluteTolerance = file.Settings.ModelAbsoluteTolerance;
            var layerMap = new Dictionary<int, int>();
            foreach (var layer in file.AllLayers)
            {
                var copy = new Layer();
                copy.CopyAttributesFrom(layer);
                copy.Name = layer.Name;
                copy.Id = layer.Id;
                copy.ParentLayerId = layer.ParentLayerId;
                int i = doc.Layers.Add(copy);
                layerMap[layer.Index] = i >= 0 ? i : doc.Layers.FindByFullPath(layer.FullPath, 0);
            }
            var materialMap = new Dictionary<int, int>();
            foreach (var m in file.AllMaterials) materialMap[m.Index] = doc.Materials.Add(m);
            foreach (var o in file.Objects)
            {
                var attr = o.Attributes.Duplicate();
                attr.LayerIndex = layerMap.TryGetValue(attr.LayerIndex, out var li) ? li : 0;
                if (materialMap.TryGetValue(attr.MaterialIndex, out var mi)) attr.MaterialIndex = mi;
                doc.Objects.AddObject(o.Geometry.Duplicate(), attr);
            }
            doc.Modified = false;
            return doc;
        }

        /// <summary>Writes the document's layers, materials and objects to a .3dm file.</summary>
        public bool SaveAs(string file3dmPath)
        {
            var file = new File3dm();
            file.Settings.ModelUnitSystem = ModelUnitSystem;
            file.Settings.ModelAbsoluteTolerance = ModelAbsoluteTolerance;
            foreach (var l in Layers) { var c = new Layer(); c.CopyAttributesFrom(l); c.Name = l.Name; c.Id = l.Id; c.ParentLayerId = l.ParentLayerId; file.AllLayers.Add(c); }
            foreach (var m in Materials) file.AllMaterials.Add(m);
            foreach (var o in Objects) file.Objects.Add(o.Geometry, o.Attributes);
            if (!file.Write(file3dmPath, 8)) return false;
            Path = System.IO.Path.GetFullPath(file3dmPath);
            Modified = false;
            return true;
        }
    }
}

namespace Rhino.Commands.StandIn
{
    /// <summary>SaveAs: writes the document to the .3dm file named at the prompt.</summary>
    public class SaveAsCommand : Command
    {
        public override string EnglishName => "SaveAs";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            using (var gs = new GetString())
            {
                gs.SetCommandPrompt("File to save");
                if (gs.Get() != Input.GetResult.String) return gs.CommandResult();
                var ok = doc.SaveAs(gs.StringResult());
                RhinoApp.WriteLine(ok ? "Saved " + doc.Path : "Unable to save " + gs.StringResult());
                return ok ? Result.Success : Result.Failure;
            }
        }
    }
}
