// Stand-in of Rhino's document files (RhinoDoc.OpenFile, SaveAs and the -SaveAs command): real .3dm read and write through Rhino3dm's File3dm.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Rhino
{
    public partial class RhinoDoc
    {
        /// <summary>Opens the .3dm into a new document that becomes the active one: its materials, layers, groups, block definitions, objects, named views and sun.</summary>
        public static RhinoDoc OpenFile(string path)
        {
            var file = File3dm.Read(path);
            if (file == null) return null;
            var doc = CreateHeadless(null);
            doc.Path = System.IO.Path.GetFullPath(path);
            doc.Name = System.IO.Path.GetFileName(path);
            doc.ModelUnitSystem = file.Settings.ModelUnitSystem;
            if (file.Settings.ModelAbsoluteTolerance > 0) doc.ModelAbsoluteTolerance = file.Settings.ModelAbsoluteTolerance;
            var materialMap = new Dictionary<int, int>();
            foreach (var m in file.AllMaterials) materialMap[m.Index] = doc.Materials.Add(m);
            var layerMap = new Dictionary<int, int>();
            foreach (var layer in file.AllLayers)
            {
                int i = doc.Layers.Add(LayerCopy(layer, materialMap));
                layerMap[layer.Index] = i >= 0 ? i : doc.Layers.FindByFullPath(layer.FullPath, 0);
            }
            var groupMap = new Dictionary<int, int>();
            foreach (var g in file.AllGroups) groupMap[g.Index] = doc.Groups.Add(string.IsNullOrEmpty(g.Name) ? null : g.Name);
            var objects = file.Objects.ToDictionary(o => o.Id);
            foreach (var def in file.AllInstanceDefinitions)
            {
                // The definition's objects are in the file's object table, marked as such: they go into the definition, not the model.
                var members = def.GetObjectIds().Where(objects.ContainsKey).Select(id => objects[id]).ToList();
                int i = doc.InstanceDefinitions.Add(def.Name, def.Description, Point3d.Origin, members.Select(o => o.Geometry), members.Select(o => Mapped(o.Attributes, layerMap, materialMap, groupMap)));
                if (i >= 0) doc.InstanceDefinitions[i].Id = def.Id;
            }
            foreach (var o in file.Objects)
                if (!o.Attributes.IsInstanceDefinitionObject) doc.Objects.AddObject(o.Geometry.Duplicate(), Mapped(o.Attributes, layerMap, materialMap, groupMap));
            foreach (var view in file.AllNamedViews) doc.NamedViews._items.Add(new KeyValuePair<string, ViewportInfo>(view.Name, new ViewportInfo(view.Viewport)));
            doc.Lights.Sun.CopyFrom(file.Settings.RenderSettings.Sun);
            doc.Modified = false;
            return doc;
        }

        /// <summary>A copy of the layer for the other table: its settings, name, id and parent, and its render material by the other table's index.</summary>
        static Layer LayerCopy(Layer layer, Dictionary<int, int> materialMap)
        {
            var copy = new Layer();
            copy.CopyAttributesFrom(layer);
            copy.Name = layer.Name;
            copy.Id = layer.Id;
            copy.ParentLayerId = layer.ParentLayerId;
            copy.RenderMaterialIndex = materialMap.TryGetValue(layer.RenderMaterialIndex, out var m) ? m : -1;
            return copy;
        }

        /// <summary>A copy of the attributes with layer, material and group indices taken from one numbering to the other; a definition object's mode becomes normal, the hidden user-dictionary key stays behind.</summary>
        static ObjectAttributes Mapped(ObjectAttributes attributes, Dictionary<int, int> layerMap, Dictionary<int, int> materialMap, Dictionary<int, int> groupMap)
        {
            var attr = attributes.Duplicate();
            attr.LayerIndex = layerMap.TryGetValue(attr.LayerIndex, out var li) ? li : 0;
            if (materialMap.TryGetValue(attr.MaterialIndex, out var mi)) attr.MaterialIndex = mi;
            attr.RemoveFromAllGroups();
            foreach (var g in attributes.GetGroupList() ?? new int[0]) if (groupMap.TryGetValue(g, out var gi) && gi >= 0) attr.AddToGroup(gi);
            if (attr.Mode == ObjectMode.InstanceDefinitionObject) attr.Mode = ObjectMode.Normal;
            attr.DeleteUserString(RhinoCommonWallsAttributesExtensions.KeyName);
            return attr;
        }

        /// <summary>Writes the document to a .3dm file: materials, then the layers that refer to them (deleted layers left out), groups, block definitions, objects, named views and the sun.</summary>
        public bool SaveAs(string file3dmPath)
        {
            var file = new File3dm();
            file.Settings.ModelUnitSystem = ModelUnitSystem;
            file.Settings.ModelAbsoluteTolerance = ModelAbsoluteTolerance;
            var materialMap = new Dictionary<int, int>();
            foreach (var m in Materials) { materialMap[m.Index] = file.AllMaterials.Count; file.AllMaterials.Add(m); }
            var layerMap = new Dictionary<int, int>();
            foreach (var l in Layers.Where(l => !Layers._deleted.Contains(l.Index)))
            {
                layerMap[l.Index] = file.AllLayers.Count;
                file.AllLayers.Add(LayerCopy(l, materialMap));
            }
            var groupMap = new Dictionary<int, int>();
            for (int g = 0; g < Groups.Count; g++)
            {
                if (Groups._deleted.Contains(g)) continue;
                groupMap[g] = file.AllGroups.AddGroup();
                file.AllGroups.FindIndex(groupMap[g]).Name = Groups.GroupName(g);
            }
            // Every definition is written, a nested one before the definition holding it; instances point at the file's definition.
            var definitionIds = new Dictionary<Guid, Guid>();
            Guid Definition(InstanceDefinition def)
            {
                if (definitionIds.TryGetValue(def.Id, out var id)) return id;
                var geometry = def._geometry.Select(ForFile).ToList();
                var attributes = def._attributes.Where((a, i) => geometry[i] != null).Select(a => Mapped(a, layerMap, materialMap, groupMap)).ToList();
                int index = file.AllInstanceDefinitions.Add(def.Name, def.Description ?? "", Point3d.Origin, geometry.Where(g => g != null), attributes);
                return definitionIds[def.Id] = index < 0 ? Guid.Empty : file.AllInstanceDefinitions.FindName(def.Name).Id;
            }
            GeometryBase ForFile(GeometryBase g)
            {
                if (!(g is InstanceReferenceGeometry reference)) return g;
                var def = InstanceDefinitions.FindId(reference.ParentIdefId);
                var id = def == null ? Guid.Empty : Definition(def);
                return id == Guid.Empty ? null : Rhino.DocObjects.Tables.InstanceBoundingBox.Written(new InstanceReferenceGeometry(id, reference.Xform), reference.GetBoundingBox(false));
            }
            foreach (var def in InstanceDefinitions) Definition(def);
            foreach (var o in Objects)
            {
                var attr = Mapped(o.Attributes, layerMap, materialMap, groupMap);
                var g = ForFile(o.Geometry);
                // Text is written as its plain text, plane, height and font face, with only bold
                // and italic kept, so its other settings are lost. Rhino's own SaveAs writes the
                // whole text object.
                if (g is TextEntity text) file.Objects.AddText(text.PlainText, text.Plane, text.TextHeight, text.Font?.QuartetName ?? "Arial", text.Font?.Bold == true, text.Font?.Italic == true, text.Justification, attr);
                else if (g is ClippingPlaneSurface clipper)
                {
                    var plane = clipper.Plane;
                    plane.Origin = clipper.PointAt(clipper.Domain(0).Min, clipper.Domain(1).Min);
                    file.Objects.AddClippingPlane(plane, clipper.Domain(0).Length, clipper.Domain(1).Length, clipper.ViewportIds(), attr);
                }
                else if (g != null) file.Objects.Add(g, attr);
            }
            foreach (var view in NamedViews._items)
            {
                var info = new ViewInfo { Name = view.Key };
                var from = view.Value;
                info.Viewport.IsParallelProjection = from.IsParallelProjection;
                info.Viewport.SetCameraLocation(from.CameraLocation);
                info.Viewport.SetCameraDirection(from.CameraDirection);
                info.Viewport.SetCameraUp(from.CameraUp);
                info.Viewport.SetFrustum(from.FrustumLeft, from.FrustumRight, from.FrustumBottom, from.FrustumTop, from.FrustumNear, from.FrustumFar);
                info.Viewport.ScreenPort = from.ScreenPort;
                file.AllNamedViews.Add(info);
            }
            file.Settings.RenderSettings.Sun.CopyFrom(Lights.Sun);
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
