// Stand-in of Rhino's views (RhinoCommon ViewTable, RhinoView, RhinoViewport): one perspective view whose camera is a Rhino3dm ViewportInfo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class RhinoViewport
    {
        internal RhinoViewport(RhinoView parent, ViewportInfo info) { ParentView = parent; Info = info; }

        /// <summary>The camera (a Rhino3dm ViewportInfo); restoring a named view replaces it.</summary>
        public ViewportInfo Info { get; set; }
        public RhinoView ParentView { get; }
        public Guid Id => ParentView.Id;
        public string Name { get; set; } = "Perspective";
        public Size Size { get { return ParentView.ClientRectangle.Size; } }
        public bool IsPerspectiveProjection => Info.IsPerspectiveProjection;
        public bool IsParallelProjection => Info.IsParallelProjection;
        public Point3d CameraLocation => Info.CameraLocation;
        public Vector3d CameraDirection => Info.CameraDirection;
        public Vector3d CameraUp { get { return Info.CameraUp; } set { Info.SetCameraUp(value); } }
        public Point3d CameraTarget => Info.TargetPoint;
        public Vector3d CameraX => Info.CameraX;
        public Vector3d CameraY => Info.CameraY;
        public Vector3d CameraZ => Info.CameraZ;
        public bool SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation)
        {
            var target = Info.TargetPoint;
            Info.SetCameraLocation(cameraLocation);
            if (!updateTargetLocation && target.IsValid && target.DistanceTo(cameraLocation) > 0) Info.SetCameraDirection(target - cameraLocation);
            return true;
        }
        /// <summary>Turns the camera; with updateTargetLocation the target moves onto the new line of sight, as far from the camera as it was.</summary>
        public bool SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation)
        {
            var distance = Info.TargetPoint.IsValid ? Info.TargetPoint.DistanceTo(Info.CameraLocation) : 0;
            if (!Info.SetCameraDirection(cameraDirection)) return false;
            if (updateTargetLocation && distance > 0) Info.TargetPoint = Info.CameraLocation + Info.CameraDirection / Info.CameraDirection.Length * distance;
            return true;
        }
        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            Info.SetCameraLocation(cameraLocation);
            if (targetLocation.DistanceTo(cameraLocation) > 0) Info.SetCameraDirection(targetLocation - cameraLocation);
            Info.TargetPoint = targetLocation;
        }
        public bool SetCameraUp(Vector3d cameraUp) { return Info.SetCameraUp(cameraUp); }

        /// <summary>Fits the camera's frustum around the visible objects of the document.</summary>
        public bool ZoomExtents()
        {
            var box = ParentView.Document.Objects.BoundingBox;
            return box.IsValid && ZoomBoundingBox(box);
        }
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            // Fits with a fixed half angle of π/6 (30 degrees) in perspective and 0 in parallel,
            // not with the camera's own lens angle as Rhino's zoom does.
            return Info.Extents(Info.IsPerspectiveProjection ? Math.PI / 6 : 0, box);
        }
        public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem) { return Info.GetXform(sourceSystem, destinationSystem); }
    }

    public partial class RhinoView
    {
        internal RhinoView(RhinoDoc doc)
        {
            Document = doc;
            var info = new ViewportInfo();
            info.SetScreenPort(0, 800, 600, 0, 0, 0);
            info.ChangeToPerspectiveProjection(50.0, true, 50.0);
            info.SetCameraLocation(new Point3d(100, -100, 100));
            info.SetCameraDirection(new Vector3d(-1, 1, -1));
            info.SetCameraUp(Vector3d.ZAxis);
            info.TargetPoint = Point3d.Origin;
            info.FrustumAspect = 800.0 / 600.0;
            ActiveViewport = new RhinoViewport(this, info);
        }
        public RhinoDoc Document { get; }
        public Guid Id { get; } = Guid.NewGuid();
        public RhinoViewport ActiveViewport { get; }
        public Guid ActiveViewportID => Id;
        public Rectangle ClientRectangle { get; set; } = new Rectangle(0, 0, 800, 600);
        /// <summary>
        /// Resizing changes only this rectangle: the camera's screen port and frustum aspect stay
        /// at 800 by 600, unlike a resized Rhino view.
        /// </summary>
        public Size Size { get { return ClientRectangle.Size; } set { ClientRectangle = new Rectangle(0, 0, value.Width, value.Height); } }
        public int RedrawCount { get; private set; }
        public void Redraw() { RedrawCount++; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public partial class ViewTable : IEnumerable<RhinoView>
    {
        readonly RhinoDoc _doc;
        internal readonly List<RhinoView> _items = new List<RhinoView>();
        internal ViewTable(RhinoDoc doc) { _doc = doc; _items.Add(new RhinoView(doc)); }
        public RhinoDoc Document => _doc;
        /// <summary>
        /// Setting it is ignored, unlike Rhino, which makes the given view active; the getter
        /// returns the first view in the list.
        /// </summary>
        public RhinoView ActiveView { get { return _items.FirstOrDefault(); } set { } }
        public bool RedrawEnabled { get; set; } = true;
        public int RedrawCount { get; private set; }
        /// <summary>
        /// Counts and reaches every view even while RedrawEnabled is false, where Rhino draws
        /// nothing until redraw is turned back on.
        /// </summary>
        public void Redraw() { RedrawCount++; foreach (var v in _items) v.Redraw(); }
        public RhinoView Find(Guid mainViewportId) { return _items.FirstOrDefault(v => v.Id == mainViewportId); }
        public RhinoView Find(string mainViewportName, bool compareCaseSensitive)
        {
            return _items.FirstOrDefault(v => string.Equals(v.ActiveViewport.Name, mainViewportName, compareCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
        }
        public IEnumerator<RhinoView> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
