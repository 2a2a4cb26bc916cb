// Stand-in of Rhino's document tables (RhinoCommon LayerTable, MaterialTable, GroupTable, InstanceDefinitionTable, NamedViewTable), kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>A block definition: its geometry and attributes, kept as added.</summary>
    public partial class InstanceDefinition
    {
        internal readonly List<GeometryBase> _geometry = new List<GeometryBase>();
        internal readonly List<ObjectAttributes> _attributes = new List<ObjectAttributes>();
        internal RhinoDoc _doc;

        public int Index { get; internal set; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Description { get; set; }
        public Point3d BasePoint { get; internal set; }
        public bool IsDeleted { get; internal set; }
        public int ObjectCount => _geometry.Count;

        /// <summary>The definition's objects, as RhinoObjects that belong to no document table.</summary>
        public RhinoObject[] GetObjects()
        {
            return _geometry.Select((g, i) => RhinoObject.Create(_doc, g, _attributes[i], _attributes[i].ObjectId == Guid.Empty ? Guid.NewGuid() : _attributes[i].ObjectId)).ToArray();
        }
        public RhinoObject Object(int index) { return GetObjects()[index]; }
        /// <summary>
        /// wheretoLook is ignored, and only instances in the document's object table are returned.
        /// In Rhino, 0 asks for just those top-level references, while 1 and 2 also take references
        /// nested inside other block definitions.
        /// </summary>
        public InstanceObject[] GetReferences(int wheretoLook)
        {
            return _doc.Objects.OfType<InstanceObject>().Where(o => o.InstanceGeometry.ParentIdefId == Id).ToArray();
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public partial class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc _doc;
        internal readonly List<Layer> _items = new List<Layer>();
        internal readonly HashSet<int> _deleted = new HashSet<int>();
        int _current;
        bool Gone(Layer l) { return _deleted.Contains(l.Index); }

        internal LayerTable(RhinoDoc doc)
        {
            _doc = doc;
            Add(new Layer { Name = "Default", Color = Color.Black });
        }
        public RhinoDoc Document => _doc;
        public int Count => _items.Count;
        public int ActiveCount => _items.Count(l => !Gone(l));
        public Layer this[int index] => index >= 0 && index < _items.Count ? _items[index] : null;
        public IEnumerator<Layer> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>Adds a copy of the layer; -1 when the name is empty or already used under the same parent.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name)) return -1;
            if (_items.Any(l => !Gone(l) && l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
            var copy = new Layer();
            copy.CopyAttributesFrom(layer);
            copy.Name = layer.Name;
            copy.ParentLayerId = layer.ParentLayerId;
            copy.Index = _items.Count;
            copy.Id = layer.Id == Guid.Empty || _items.Any(l => l.Id == layer.Id) ? Guid.NewGuid() : layer.Id;
            _items.Add(copy);
            return copy.Index;
        }
        public int Add(string layerName, Color layerColor) { return Add(new Layer { Name = layerName, Color = layerColor }); }
        public int Add() { return Add(new Layer { Name = "Layer " + (_items.Count + 1).ToString("00"), Color = Color.Black }); }

        /// <summary>The layer's names from the top, joined with "::".</summary>
        public string GetFullPath(Layer layer)
        {
            var names = new List<string>();
            for (var l = layer; l != null; l = l.ParentLayerId == Guid.Empty ? null : FindId(l.ParentLayerId)) names.Insert(0, l.Name);
            return string.Join("::", names);
        }

        public Layer FindName(string layerName) { return _items.FirstOrDefault(l => !Gone(l) && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase)); }
        public Layer FindName(string layerName, int startIndex) { return _items.Skip(Math.Max(0, startIndex)).FirstOrDefault(l => !Gone(l) && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase)); }
        public Layer FindId(Guid layerId) { return _items.FirstOrDefault(l => l.Id == layerId); }
        public Layer FindIndex(int index) { return this[index]; }
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            var l = _items.FirstOrDefault(x => !Gone(x) && string.Equals(GetFullPath(x), layerPath, StringComparison.OrdinalIgnoreCase));
            return l != null ? l.Index : notFoundReturnValue;
        }
        public int Find(string layerName, bool ignoreDeletedLayers)
        {
            var l = _items.FirstOrDefault(x => (!ignoreDeletedLayers || !Gone(x)) && string.Equals(x.Name, layerName, StringComparison.OrdinalIgnoreCase));
            return l != null ? l.Index : -1;
        }
        public int Find(Guid layerId, bool ignoreDeletedLayers) { var l = FindId(layerId); return l != null && (!ignoreDeletedLayers || !Gone(l)) ? l.Index : -1; }

        public int CurrentLayerIndex { get { return _current; } set { SetCurrentLayerIndex(value, true); } }
        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (this[layerIndex] == null || Gone(this[layerIndex])) return false;
            _current = layerIndex;
            return true;
        }

        /// <summary>Writes the given layer's settings over the layer at the index (its index and id stay).</summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var l = this[layerIndex];
            if (l == null || newSettings == null) return false;
            if (!ReferenceEquals(l, newSettings)) { l.CopyAttributesFrom(newSettings); l.Name = newSettings.Name; }
            return true;
        }

        /// <summary>Deletes a layer that is not current and holds no objects.</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            var l = this[layerIndex];
            if (l == null || Gone(l) || layerIndex == _current) return false;
            if (_doc.Objects.Any(o => o.Attributes.LayerIndex == layerIndex)) return false;
            if (_items.Any(c => !Gone(c) && c.ParentLayerId == l.Id)) return false;
            _deleted.Add(l.Index);
            return true;
        }
    }

    public partial class MaterialTable : IEnumerable<Material>
    {
        readonly RhinoDoc _doc;
        internal readonly List<Material> _items = new List<Material>();
        internal readonly HashSet<int> _deleted = new HashSet<int>();
        internal MaterialTable(RhinoDoc doc) { _doc = doc; }
        public RhinoDoc Document => _doc;
        public int Count => _items.Count;
        public Material this[int index] => index >= 0 && index < _items.Count ? _items[index] : null;
        public IEnumerator<Material> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public int Add() { return Add(new Material()); }
        public int Add(Material material)
        {
            var copy = new Material();
            if (material != null) { copy.CopyFrom(material); copy.Name = material.Name; }
            copy.Index = _items.Count;
            copy.Id = Guid.NewGuid();
            _items.Add(copy);
            return copy.Index;
        }
        /// <summary>
        /// reference is ignored, so the material is added as an ordinary one. In Rhino, true makes
        /// it a reference material that is not saved with the document.
        /// </summary>
        public int Add(Material material, bool reference) { return Add(material); }
        public int Find(string materialName, bool ignoreDeletedMaterials)
        {
            var m = _items.FirstOrDefault(x => (!ignoreDeletedMaterials || !_deleted.Contains(x.Index)) && string.Equals(x.Name, materialName, StringComparison.OrdinalIgnoreCase));
            return m != null ? m.Index : -1;
        }
        /// <summary>
        /// ignoreDeletedMaterials is ignored here, so a deleted material's index is still found.
        /// Rhino skips deleted materials when the flag is true.
        /// </summary>
        public int Find(Guid materialId, bool ignoreDeletedMaterials) { var m = _items.FirstOrDefault(x => x.Id == materialId); return m != null ? m.Index : -1; }
        public Material FindIndex(int index) { return this[index]; }
        public bool Modify(Material newSettings, int materialIndex, bool quiet)
        {
            var m = this[materialIndex];
            if (m == null || newSettings == null) return false;
            if (!ReferenceEquals(m, newSettings)) { m.CopyFrom(newSettings); m.Name = newSettings.Name; m.Index = materialIndex; }
            return true;
        }
        public bool Delete(int materialIndex) { var m = this[materialIndex]; if (m == null) return false; _deleted.Add(materialIndex); return true; }
    }

    /// <summary>Groups are names by index; membership lives in each object's attributes, as in Rhino.</summary>
    public partial class GroupTable
    {
        readonly RhinoDoc _doc;
        internal readonly List<string> _names = new List<string>();
        internal readonly HashSet<int> _deleted = new HashSet<int>();
        internal GroupTable(RhinoDoc doc) { _doc = doc; }
        public RhinoDoc Document => _doc;
        public int Count => _names.Count;
        public string GroupName(int groupIndex) { return groupIndex >= 0 && groupIndex < _names.Count ? _names[groupIndex] : null; }

        public int Add() { return Add((string)null); }
        public int Add(string groupName)
        {
            if (groupName != null && Find(groupName) >= 0) return -1;
            _names.Add(groupName ?? "Group" + (_names.Count + 1).ToString("00"));
            return _names.Count - 1;
        }
        public int Add(IEnumerable<Guid> objectIds) { return Add(null, objectIds); }
        public int Add(string groupName, IEnumerable<Guid> objectIds)
        {
            var index = Add(groupName);
            if (index >= 0 && objectIds != null) AddToGroup(index, objectIds);
            return index;
        }
        public bool AddToGroup(int groupIndex, Guid objectId)
        {
            var o = _doc.Objects.FindId(objectId);
            if (o == null || GroupName(groupIndex) == null) return false;
            if (o.Attributes.GetGroupList()?.Contains(groupIndex) == true) return true;
            var a = o.Attributes.Duplicate();
            a.AddToGroup(groupIndex);
            return _doc.Objects.ModifyAttributes(objectId, a, true);
        }
        public bool AddToGroup(int groupIndex, IEnumerable<Guid> objectIds) { return objectIds.ToList().All(id => AddToGroup(groupIndex, id)); }
        public int Find(string groupName)
        {
            for (int i = 0; i < _names.Count; i++) if (!_deleted.Contains(i) && string.Equals(_names[i], groupName, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
        public RhinoObject[] GroupMembers(int groupIndex) { return _doc.Objects.Where(o => o.Attributes.GetGroupList()?.Contains(groupIndex) == true).ToArray(); }
        public int GroupObjectCount(int groupIndex) { return GroupMembers(groupIndex).Length; }
        public bool Delete(int groupIndex)
        {
            if (GroupName(groupIndex) == null) return false;
            foreach (var o in GroupMembers(groupIndex)) { var a = o.Attributes.Duplicate(); a.RemoveFromGroup(groupIndex); _doc.Objects.ModifyAttributes(o.Id, a, true); }
            _deleted.Add(groupIndex);
            return true;
        }
    }

    public partial class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly RhinoDoc _doc;
        internal readonly List<InstanceDefinition> _items = new List<InstanceDefinition>();
        internal InstanceDefinitionTable(RhinoDoc doc) { _doc = doc; }
        public RhinoDoc Document => _doc;
        public int Count => _items.Count;
        public int ActiveCount => _items.Count(d => !d.IsDeleted);
        public InstanceDefinition this[int index] => index >= 0 && index < _items.Count ? _items[index] : null;
        public IEnumerator<InstanceDefinition> GetEnumerator() { return _items.Where(d => !d.IsDeleted).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>Adds a definition whose geometry is moved so the base point is at the origin, as Rhino does; -1 on an empty or taken name.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrEmpty(name) || Find(name) != null || geometry == null) return -1;
            var def = new InstanceDefinition { Name = name, Description = description, BasePoint = basePoint, Index = _items.Count, _doc = _doc };
            SetGeometry(def, geometry, attributes);
            if (def._geometry.Count == 0) return -1;
            _items.Add(def);
            return def.Index;
        }
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry) { return Add(name, description, basePoint, geometry, null); }
        public int Add(string name, string description, Point3d basePoint, GeometryBase geometry, ObjectAttributes attributes) { return Add(name, description, basePoint, new[] { geometry }, new[] { attributes }); }

        void SetGeometry(InstanceDefinition def, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            var geo = geometry.ToList();
            var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
            var move = Transform.Translation(Point3d.Origin - def.BasePoint);
            def._geometry.Clear();
            def._attributes.Clear();
            for (int i = 0; i < geo.Count; i++)
            {
                if (geo[i] == null) continue;
                var g = InstanceBoundingBox.WithBox(_doc, geo[i].Duplicate());
                g.Transform(move);
                def._geometry.Add(g);
                def._attributes.Add(i < attrs.Count && attrs[i] != null ? attrs[i].Duplicate() : _doc.CreateDefaultAttributes());
            }
        }

        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
        {
            var def = this[idefIndex];
            if (def == null || newGeometry == null) return false;
            var bp = def.BasePoint;
            def.BasePoint = Point3d.Origin;
            SetGeometry(def, newGeometry, newAttributes);
            def.BasePoint = bp;
            return true;
        }
        public bool ModifyGeometry(int idefIndex, GeometryBase newGeometry, ObjectAttributes newAttributes) { return ModifyGeometry(idefIndex, new[] { newGeometry }, new[] { newAttributes }); }

        public InstanceDefinition Find(string instanceDefinitionName) { return _items.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase)); }
        public InstanceDefinition Find(string instanceDefinitionName, bool ignoreDeletedInstanceDefinitions) { return _items.FirstOrDefault(d => (!ignoreDeletedInstanceDefinitions || !d.IsDeleted) && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase)); }
        public InstanceDefinition Find(Guid instanceId, bool ignoreDeletedInstanceDefinitions) { return _items.FirstOrDefault(d => d.Id == instanceId && (!ignoreDeletedInstanceDefinitions || !d.IsDeleted)); }
        public InstanceDefinition FindId(Guid id) { return Find(id, true); }

        /// <summary>Deletes the definition; with deleteReferences its instances go too, otherwise a used definition stays.</summary>
        public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
        {
            var def = this[idefIndex];
            if (def == null || def.IsDeleted) return false;
            var refs = def.GetReferences(0);
            if (refs.Length > 0 && !deleteReferences) return false;
            foreach (var r in refs) _doc.Objects.Delete(r.Id, true);
            def.IsDeleted = true;
            return true;
        }
        public bool Delete(InstanceDefinition idef) { return idef != null && Delete(idef.Index, true, true); }
    }

    /// <summary>Named views: saved copies of a viewport's camera, restored onto a viewport.</summary>
    public partial class NamedViewTable
    {
        readonly RhinoDoc _doc;
        internal readonly List<KeyValuePair<string, ViewportInfo>> _items = new List<KeyValuePair<string, ViewportInfo>>();
        internal NamedViewTable(RhinoDoc doc) { _doc = doc; }
        public RhinoDoc Document => _doc;
        public int Count => _items.Count;
        public string Name(int index) { return index >= 0 && index < _items.Count ? _items[index].Key : null; }

        public int Add(string name, Guid viewportId)
        {
            var view = _doc.Views.Find(viewportId);
            if (string.IsNullOrEmpty(name) || view == null) return -1;
            var entry = new KeyValuePair<string, ViewportInfo>(name, new ViewportInfo(view.ActiveViewport.Info));
            var i = FindByName(name);
            if (i >= 0) _items[i] = entry; else { _items.Add(entry); i = _items.Count - 1; }
            return i;
        }
        public int FindByName(string name) { return _items.FindIndex(v => string.Equals(v.Key, name, StringComparison.OrdinalIgnoreCase)); }
        public bool Delete(int index) { if (Name(index) == null) return false; _items.RemoveAt(index); return true; }
        public bool Delete(string name) { return Delete(FindByName(name)); }
        public bool Restore(int index, Rhino.Display.RhinoViewport viewport) { return Restore(index, viewport, false); }
        /// <summary>
        /// backgroundAnimation is ignored and the saved camera is applied at once, where Rhino can
        /// animate the view into place.
        /// </summary>
        public bool Restore(int index, Rhino.Display.RhinoViewport viewport, bool backgroundAnimation)
        {
            if (Name(index) == null || viewport == null) return false;
            viewport.Info = new ViewportInfo(_items[index].Value);
            return true;
        }
        public bool Restore(int index, Rhino.Display.RhinoView view, bool backgroundAnimation) { return view != null && Restore(index, view.ActiveViewport, backgroundAnimation); }
    }
}
