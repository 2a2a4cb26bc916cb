// Stand-in of RhinoCommon members the curve, point, placement and export commands call: pick parameter, point constraint to a surface, block explode, point adds, object meshes, ExportSelected (writes the selected objects as a .3dm model: no served package writes .skp).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public partial class ObjRef
    {
        /// <summary>The curve and the parameter of its point closest to the pick; without a pick point the parameter is unset.</summary>
        public Curve CurveParameter(out double parameter)
        {
            parameter = RhinoMath.UnsetValue;
            var c = Curve();
            if (c != null && _selectionPoint.IsValid) c.ClosestPoint(_selectionPoint, out parameter);
            return c;
        }
    }

    public partial class RhinoObject
    {
        /// <summary>The object's meshes: a mesh itself, a brep, extrusion or surface meshed face by face.</summary>
        public Mesh[] GetMeshes(MeshType meshType)
        {
            if (Geometry is Mesh m) return new[] { m };
            var brep = Geometry as Brep ?? (Geometry as Extrusion)?.ToBrep() ?? (Geometry as Surface)?.ToBrep();
            return brep == null ? new Mesh[0] : Mesh.CreateFromBrep(brep, MeshingParameters.Default);
        }
    }

    public partial class InstanceObject
    {
        /// <summary>The definition's objects with the transforms that place them (nested blocks opened when asked).</summary>
        public void Explode(bool explodeNestedInstances, out RhinoObject[] pieces, out ObjectAttributes[] pieceAttributes, out Transform[] pieceTransforms)
        {
            var objs = new List<RhinoObject>();
            var xforms = new List<Transform>();
            CurvePointBlocks.Collect(this, InstanceXform, explodeNestedInstances, objs, xforms);
            pieces = objs.ToArray();
            pieceAttributes = objs.Select(o => o.Attributes.Duplicate()).ToArray();
            pieceTransforms = xforms.ToArray();
        }
    }

    static class CurvePointBlocks
    {
        internal static void Collect(InstanceObject inst, Transform xform, bool nested, List<RhinoObject> objs, List<Transform> xforms)
        {
            var def = inst.InstanceDefinition;
            if (def == null) return;
            foreach (var o in def.GetObjects())
            {
                if (nested && o is InstanceObject child) { Collect(child, xform * child.InstanceXform, true, objs, xforms); continue; }
                objs.Add(o);
                xforms.Add(xform);
            }
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable
    {
        public Guid[] AddPoints(IEnumerable<Point3d> points) { return points.Select(p => AddPoint(p)).ToArray(); }
    }
}

namespace Rhino.Input.Custom
{
    public partial class GetPoint
    {
        /// <summary>Typed points are moved to the closest point on the surface.</summary>
        public bool Constrain(Surface surface, bool allowPickingPointOffObject)
        {
            if (surface == null) return false;
            _constraint = p => { GeometrySampling.SurfaceClosest(surface, p, out _, out _, out var best); return best; };
            return true;
        }
    }
}

namespace Rhino
{
    public partial class RhinoDoc
    {
        /// <summary>Writes the selected objects, blocks opened into their placed geometry, with their layers, to the file as a .3dm model.</summary>
        public bool ExportSelected(string filePath)
        {
            var file = new File3dm();
            file.Settings.ModelUnitSystem = ModelUnitSystem;
            foreach (var l in Layers) { var c = new Layer(); c.CopyAttributesFrom(l); c.Name = l.Name; c.Id = l.Id; c.ParentLayerId = l.ParentLayerId; file.AllLayers.Add(c); }
            foreach (var o in Objects.GetSelectedObjects(false, false))
            {
                var objs = new List<RhinoObject> { o };
                var xforms = new List<Transform> { Transform.Identity };
                if (o is InstanceObject inst) { objs.Clear(); xforms.Clear(); CurvePointBlocks.Collect(inst, inst.InstanceXform, true, objs, xforms); }
                for (int i = 0; i < objs.Count; i++)
                {
                    var g = objs[i].Geometry.Duplicate();
                    g.Transform(xforms[i]);
                    file.Objects.Add(g, objs[i].Attributes);
                }
            }
            return file.Write(filePath, 8);
        }
    }
}
