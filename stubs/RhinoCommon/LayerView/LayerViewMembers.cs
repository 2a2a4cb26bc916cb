// Stand-in of RhinoCommon members the layer, selection, view and block commands call: layer pickers answered from typed input, hatch pattern table, block explode into the document, viewport camera and projection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.UI
{
    public static partial class Dialogs
    {
        /// <summary>Prints the layers and takes one (its name, full path or index); false on cancel.</summary>
        public static bool ShowSelectLayerDialog(ref int layerIndex, string dialogTitle, bool showNewLayerButton, bool showSetCurrentButton, ref bool initialSetCurrentState)
        {
            // initialSetCurrentState is never changed and the button flags are ignored in this
            // stub, whereas Rhino's dialog offers a "set current" check box and writes its final
            // state back through initialSetCurrentState.
            var picked = AskLayers(dialogTitle, new[] { layerIndex });
            if (picked == null || picked.Length != 1) return false;
            layerIndex = picked[0];
            return true;
        }

        /// <summary>Prints the layers and takes several (names, full paths or indices separated by commas); false on cancel.</summary>
        public static bool ShowSelectMultipleLayersDialog(IEnumerable<int> defaultLayerIndices, string dialogTitle, bool showNewLayerButton, out int[] layerIndices)
        {
            layerIndices = AskLayers(dialogTitle, defaultLayerIndices);
            return layerIndices != null;
        }

        static int[] AskLayers(string title, IEnumerable<int> defaults)
        {
            var layers = RhinoDoc.ActiveDoc.Layers;
            RhinoApp.WriteLine(title + ":");
            foreach (var l in layers.Where(l => layers.Find(l.Id, true) >= 0)) RhinoApp.WriteLine("  " + l.Index + ": " + layers.GetFullPath(l) + (defaults.Contains(l.Index) ? " (checked)" : ""));
            var a = Ask(title);
            if (a == null) return null;
            var picked = new List<int>();
            foreach (var part in a.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                int i = layers.FindByFullPath(part, -1);
                if (i < 0) i = layers.Find(part, true);
                if (i < 0 && (!int.TryParse(part, out i) || layers.Find(layers[i]?.Id ?? Guid.Empty, true) < 0)) { RhinoApp.WriteLine("No layer " + part + "."); return null; }
                if (!picked.Contains(i)) picked.Add(i);
            }
            return picked.ToArray();
        }
    }
}

namespace Rhino.DocObjects
{
    public partial class InstanceDefinition
    {
        /// <summary>Linked (reference) definitions come from other files; the stand-in's definitions are all embedded in the document.</summary>
        public bool IsReference => false;
    }

    public partial class ObjRef
    {
        public ObjRef(ObjRef other) { _object = other._object; _geometry = other._geometry; _id = other._id; _selectionPoint = other._selectionPoint; }
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's hatch patterns: Rhino's default set, as in a new model.</summary>
    public partial class HatchPatternTable : IEnumerable<HatchPattern>
    {
        readonly List<HatchPattern> _items = new List<HatchPattern>();
        internal HatchPatternTable()
        {
            foreach (var p in new[] { HatchPattern.Defaults.Solid, HatchPattern.Defaults.Hatch1, HatchPattern.Defaults.Hatch2, HatchPattern.Defaults.Hatch3, HatchPattern.Defaults.Dash, HatchPattern.Defaults.Grid, HatchPattern.Defaults.Grid60, HatchPattern.Defaults.Plus, HatchPattern.Defaults.Squares })
            {
                p.Index = _items.Count;
                _items.Add(p);
            }
        }
        public int Count => _items.Count;
        public HatchPattern this[int index] => index >= 0 && index < _items.Count ? _items[index] : null;
        public IEnumerator<HatchPattern> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class ObjectTable
    {
        /// <summary>Adds the block's pieces placed by the instance's transform (nested blocks stay blocks unless asked); deletes the instance when asked.</summary>
        public Guid[] AddExplodedInstancePieces(InstanceObject instance, bool explodeNestedInstances, bool deleteInstance)
        {
            instance.Explode(explodeNestedInstances, out var pieces, out var attributes, out var xforms);
            var ids = new List<Guid>();
            for (int i = 0; i < pieces.Length; i++)
            {
                var g = pieces[i].Geometry.Duplicate();
                g.Transform(xforms[i]);
                attributes[i].ObjectId = Guid.Empty;
                ids.Add(AddObject(g, attributes[i]));
            }
            if (deleteInstance) Delete(instance.Id, true);
            return ids.ToArray();
        }
    }

    public partial class NamedViewTable
    {
        public ViewInfo this[int index] => Name(index) == null ? null : new ViewInfo { Name = Name(index) };
    }
}

namespace Rhino
{
    public partial class RhinoDoc
    {
        Rhino.DocObjects.Tables.HatchPatternTable _hatchPatterns;
        public Rhino.DocObjects.Tables.HatchPatternTable HatchPatterns => _hatchPatterns ?? (_hatchPatterns = new Rhino.DocObjects.Tables.HatchPatternTable());
    }
}

namespace Rhino.Display
{
    public partial class RhinoViewport
    {
        public bool IsTwoPointPerspectiveProjection => Info.IsTwoPointPerspectiveProjection;
        public double Camera35mmLensLength { get { return Info.Camera35mmLensLength; } set { Info.Camera35mmLensLength = value; } }
        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
        {
            return Info.GetFrustum(out left, out right, out bottom, out top, out nearDistance, out farDistance);
        }

        double TargetDistance => Info.TargetPoint.IsValid && Info.TargetPoint.DistanceTo(Info.CameraLocation) > 0 ? Info.TargetPoint.DistanceTo(Info.CameraLocation) : RhinoMath.UnsetValue;
        public bool ChangeToParallelProjection(bool symmetricFrustum) { return Info.ChangeToParallelProjection(symmetricFrustum); }
        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength) { return Info.ChangeToPerspectiveProjection(TargetDistance, symmetricFrustum, lensLength); }
        public bool ChangeToTwoPointPerspectiveProjection(double targetDistance, Vector3d up, double lensLength) { return Info.ChangeToTwoPointPerspectiveProjection(targetDistance, up, lensLength); }
        /// <summary>Lets <c>new ViewportInfo(viewport)</c> copy the viewport's camera, as Rhino's constructor does.</summary>
        public static implicit operator ViewportInfo(RhinoViewport viewport) => viewport.Info;
        /// <summary>
        /// updateTargetLocation is ignored in this stub, which always copies the whole projection
        /// and returns true, whereas Rhino moves the target to match the new projection only when
        /// it is asked to.
        /// </summary>
        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation) { Info = new ViewportInfo(projection); return true; }

        /// <summary>Turns the viewport into one of Rhino's standard views, looking at its target, and names it.</summary>
        public bool SetProjection(DefinedViewportProjection projection, string viewportName, bool updateConstructionPlane)
        {
            // updateConstructionPlane is ignored in this stub, whereas Rhino also sets the
            // viewport's construction plane to suit the standard view when it is true.
            if (projection == DefinedViewportProjection.None || projection == DefinedViewportProjection.ParallelReflected) return false;
            if (!string.IsNullOrEmpty(viewportName)) Name = viewportName;
            if (projection == DefinedViewportProjection.Perspective) return ChangeToPerspectiveProjection(true, 50.0);
            if (projection == DefinedViewportProjection.TwoPointPerspective) return ChangeToTwoPointPerspectiveProjection(TargetDistance, Vector3d.ZAxis, 50.0);
            var dirs = new[] { -Vector3d.ZAxis, Vector3d.ZAxis, Vector3d.XAxis, -Vector3d.XAxis, Vector3d.YAxis, -Vector3d.YAxis };
            var dir = dirs[(int)projection - 1];
            var target = Info.TargetPoint.IsValid ? Info.TargetPoint : Point3d.Origin;
            var dist = TargetDistance > 0 && TargetDistance != RhinoMath.UnsetValue ? TargetDistance : 100.0;
            Info.ChangeToParallelProjection(true);
            Info.SetCameraLocation(target - dir * dist);
            Info.SetCameraDirection(dir);
            Info.SetCameraUp(Math.Abs(dir.Z) > 0.5 ? Vector3d.YAxis : Vector3d.ZAxis);
            Info.TargetPoint = target;
            return true;
        }
    }
}
