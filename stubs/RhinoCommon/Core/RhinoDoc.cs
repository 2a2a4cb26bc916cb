// Stand-in of Rhino's document (RhinoCommon RhinoDoc): objects, tables and views kept in memory.
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public partial class RhinoDoc
    {
        static readonly List<RhinoDoc> s_docs = new List<RhinoDoc>();
        static int s_serial;
        static RhinoDoc s_active;

        public RhinoDoc()
        {
            RuntimeSerialNumber = (uint)(++s_serial);
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Materials = new MaterialTable(this);
            Groups = new GroupTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            NamedViews = new NamedViewTable(this);
            Views = new ViewTable(this);
            s_docs.Add(this);
        }

        /// <summary>The document commands work on; a new empty one is made on first use.</summary>
        public static RhinoDoc ActiveDoc
        {
            get { return s_active ?? (s_active = new RhinoDoc()); }
            set { s_active = value; }
        }

        /// <summary>Stand-in host hook: a fresh empty document that becomes the active one.</summary>
        public static RhinoDoc CreateHeadless(string templateFileName)
        {
            // templateFileName is ignored. The document starts with only the Default layer and the
            // tolerances and units set on the properties below, whereas Rhino takes them and the
            // template's content from the file.
            var doc = new RhinoDoc();
            s_active = doc;
            return doc;
        }

        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) { return s_docs.Find(d => d.RuntimeSerialNumber == serialNumber); }

        public uint RuntimeSerialNumber { get; }
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public bool Modified { get; set; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; }
        public GroupTable Groups { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public NamedViewTable NamedViews { get; }
        public ViewTable Views { get; }

        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;
        public double ModelAngleToleranceDegrees
        {
            get { return RhinoMath.ToDegrees(ModelAngleToleranceRadians); }
            set { ModelAngleToleranceRadians = RhinoMath.ToRadians(value); }
        }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;

        public ObjectAttributes CreateDefaultAttributes()
        {
            return new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };
        }

        // Undo records: Rhino keeps them for Undo; the stand-in has no Undo and only counts them.
        uint _undoSerial;
        public uint BeginUndoRecord(string description) { return ++_undoSerial; }
        public bool EndUndoRecord(uint undoRecordSerialNumber) { return undoRecordSerialNumber != 0; }

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;

        internal void OnAdd(RhinoObject obj) { Modified = true; AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj)); }
        internal void OnDelete(RhinoObject obj) { Modified = true; DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj)); }
        internal void OnReplace(RhinoObject oldObj, RhinoObject newObj) { Modified = true; ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(oldObj, newObj)); }
        internal void OnSelect(RhinoObject obj, bool selected)
        {
            var e = new RhinoObjectSelectionEventArgs(selected, new[] { obj });
            if (selected) SelectObjects?.Invoke(this, e); else DeselectObjects?.Invoke(this, e);
        }
        internal void OnDeselectAll(int count) { DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this, count)); }
    }
}

namespace Rhino.DocObjects
{
    public partial class RhinoObjectEventArgs : EventArgs
    {
        public RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }

    public partial class RhinoReplaceObjectEventArgs : EventArgs
    {
        public RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject) { OldRhinoObject = oldObject; NewRhinoObject = newObject; }
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
        public Guid ObjectId => OldRhinoObject.Id;
        public RhinoDoc Document => NewRhinoObject.Document;
    }

    public partial class RhinoObjectSelectionEventArgs : EventArgs
    {
        public RhinoObjectSelectionEventArgs(bool selected, RhinoObject[] objects) { Selected = selected; RhinoObjects = objects; }
        public bool Selected { get; }
        public RhinoObject[] RhinoObjects { get; }
        public RhinoDoc Document => RhinoObjects.Length > 0 ? RhinoObjects[0].Document : null;
    }

    public partial class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        public RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count) { Document = doc; ObjectCount = count; }
        public RhinoDoc Document { get; }
        public int ObjectCount { get; }
    }
}
