// Stand-in of Rhino's document objects (RhinoCommon RhinoObject, its subclasses and ObjRef): a Rhino3dm GeometryBase with ObjectAttributes.
using System;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        internal GeometryBase _geometry;
        internal ObjectAttributes _attributes;

        protected RhinoObject() { }

        /// <summary>Makes the object subclass Rhino uses for the geometry's type.</summary>
        internal static RhinoObject Create(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes, Guid id)
        {
            RhinoObject obj;
            if (geometry is Brep) obj = new BrepObject();
            else if (geometry is Extrusion) obj = new ExtrusionObject();
            else if (geometry is Surface) obj = new SurfaceObject();
            else if (geometry is Curve) obj = new CurveObject();
            else if (geometry is Mesh) obj = new MeshObject();
            else if (geometry is Point) obj = new PointObject();
            else if (geometry is PointCloud) obj = new PointCloudObject();
            else if (geometry is TextDot) obj = new TextDotObject();
            else if (geometry is TextEntity) obj = new TextObject();
            else if (geometry is Hatch) obj = new HatchObject();
            else if (geometry is InstanceReferenceGeometry) obj = new InstanceObject();
            else if (geometry is ClippingPlaneSurface) obj = new ClippingPlaneObject();
            else obj = new RhinoObject();
            obj.Document = doc;
            obj._geometry = geometry;
            obj._attributes = attributes;
            obj._attributes.ObjectId = id;
            return obj;
        }

        public RhinoDoc Document { get; internal set; }
        public Guid Id => _attributes.ObjectId;
        public GeometryBase Geometry => _geometry;
        public ObjectAttributes Attributes
        {
            get { return _attributes; }
            set { if (value != null) { RhinoCommonWallsAttributesExtensions.CarryUserDictionary(value); var id = Id; _attributes = value.Duplicate(); _attributes.ObjectId = id; } }
        }
        public ObjectType ObjectType => _geometry.ObjectType;
        public string Name { get { return _attributes.Name; } set { _attributes.Name = value; } }
        public bool IsDeleted { get; internal set; }
        public bool IsHidden => !_attributes.Visible || _attributes.Mode == ObjectMode.Hidden;
        /// <summary>Locked itself or on a locked layer, as Rhino counts it (neither is offered at a pick).</summary>
        public bool IsLocked => _attributes.Mode == ObjectMode.Locked || (Document?.Layers[_attributes.LayerIndex]?.IsLocked ?? false);
        public bool Visible => _attributes.Visible;
        public bool IsNormal => _attributes.Mode == ObjectMode.Normal && _attributes.Visible;
        /// <summary>Shown and on a visible layer.</summary>
        internal bool Shown => !IsHidden && (Document?.Layers[_attributes.LayerIndex]?.IsVisible ?? true);
        public uint RuntimeSerialNumber { get; internal set; }

        internal bool _selected;

        /// <summary>0 = not selected, 2 = selected (the stand-in has no sub-object selection).</summary>
        public int IsSelected(bool checkSubObjects) { return _selected ? 2 : 0; }
        public bool IsSelectable() { return !IsDeleted && IsNormal; }
        /// <summary>
        /// The three other flags are ignored in this stub, so locked objects, objects on locked
        /// layers and grip or selection state never make it return false; RhinoCommon applies each
        /// flag it is given.
        /// </summary>
        public bool IsSelectable(bool ignoreSelectionState, bool ignoreGripsState, bool ignoreLayerLockedState, bool ignoreLayerVisibilityState) { return !IsDeleted && (ignoreLayerVisibilityState || _attributes.Visible); }
        public int Select(bool on) { return Select(on, true); }
        /// <summary>
        /// syncHighlight is ignored in this stub, which has no highlighting, whereas RhinoCommon
        /// uses it to keep the object's highlight in step with its selection.
        /// </summary>
        public int Select(bool on, bool syncHighlight)
        {
            if (IsDeleted || (on && !Shown)) return 0;
            if (_selected != on) { _selected = on; Document?.OnSelect(this, on); }
            return on ? 2 : 0;
        }

        /// <summary>Writes changed attributes back to the document (Rhino replaces the object; the stand-in keeps this one).</summary>
        public bool CommitChanges()
        {
            if (Document == null || IsDeleted) return false;
            Document.OnReplace(this, this);
            return true;
        }

        public override string ToString() { return ObjectType + " " + Id; }
    }

    public partial class BrepObject : RhinoObject { public Brep BrepGeometry => (Brep)_geometry; }
    public partial class ExtrusionObject : RhinoObject { public Extrusion ExtrusionGeometry => (Extrusion)_geometry; }
    public partial class SurfaceObject : RhinoObject { public Surface SurfaceGeometry => (Surface)_geometry; }
    public partial class CurveObject : RhinoObject { public Curve CurveGeometry => (Curve)_geometry; }
    public partial class MeshObject : RhinoObject { public Mesh MeshGeometry => (Mesh)_geometry; }
    public partial class PointObject : RhinoObject { public Point PointGeometry => (Point)_geometry; }
    public partial class PointCloudObject : RhinoObject { public PointCloud PointCloudGeometry => (PointCloud)_geometry; }
    public partial class TextDotObject : RhinoObject { public TextDot TextDotGeometry => (TextDot)_geometry; }
    public partial class TextObject : RhinoObject { public TextEntity TextGeometry => (TextEntity)_geometry; }
    public partial class HatchObject : RhinoObject { public Hatch HatchGeometry => (Hatch)_geometry; }
    public partial class ClippingPlaneObject : RhinoObject { public ClippingPlaneSurface ClippingPlaneGeometry => (ClippingPlaneSurface)_geometry; }

    public partial class InstanceObject : RhinoObject
    {
        public InstanceReferenceGeometry InstanceGeometry => (InstanceReferenceGeometry)_geometry;
        public Transform InstanceXform => InstanceGeometry.Xform;
        public InstanceDefinition InstanceDefinition => Document?.InstanceDefinitions.FindId(InstanceGeometry.ParentIdefId);
        public Point3d InsertionPoint { get { var p = Point3d.Origin; p.Transform(InstanceXform); return p; } }
    }

    /// <summary>A reference to a document object (or to a piece of geometry that is in no document).</summary>
    public partial class ObjRef : IDisposable
    {
        readonly RhinoObject _object;
        readonly GeometryBase _geometry;
        readonly Guid _id;

        public ObjRef(RhinoObject rhinoObject) { _object = rhinoObject; _id = rhinoObject?.Id ?? Guid.Empty; }
        public ObjRef(Guid id) : this(RhinoDoc.ActiveDoc, id) { }
        public ObjRef(RhinoDoc doc, Guid id) { _id = id; _object = doc?.Objects.FindId(id); }
        internal ObjRef(GeometryBase geometry) { _geometry = geometry; }

        public Guid ObjectId => _id;
        public RhinoObject Object() { return _object; }
        GeometryBase _copy;
        /// <summary>As in Rhino, the document's geometry is not changed through the reference: the caller gets its own copy.</summary>
        public GeometryBase Geometry() { return _object != null ? (_copy ??= _object.Geometry?.Duplicate()) : _geometry; }
        public Curve Curve() { return Geometry() as Curve; }
        public Brep Brep()
        {
            var g = Geometry();
            if (g is Brep b) return b;
            if (g is Extrusion e) return e.ToBrep();
            if (g is Surface s) return s.ToBrep();
            return null;
        }
        public Surface Surface()
        {
            var g = Geometry();
            if (g is Surface s) return s;
            if (g is Brep b && b.Faces.Count == 1) return b.Faces[0];
            return null;
        }
        public BrepFace Face() { var b = Brep(); return b != null && b.Faces.Count == 1 ? b.Faces[0] : null; }
        public Mesh Mesh() { return Geometry() as Mesh; }
        public Point Point() { return Geometry() as Point; }
        public TextDot TextDot() { return Geometry() as TextDot; }
        public TextEntity TextEntity() { return Geometry() as TextEntity; }
        public Hatch Hatch() { return Geometry() as Hatch; }
        public Extrusion Extrusion() { return Geometry() as Extrusion; }
        public PointCloud PointCloud() { return Geometry() as PointCloud; }
        public RhinoDoc Document => _object?.Document;
        /// <summary>
        /// Dispose does nothing in this stub, unlike RhinoCommon, where it releases the native
        /// object reference held by ObjRef.
        /// </summary>
        public void Dispose() { }
    }
}
