// Stand-in of Rhino's display conduits (RhinoCommon DisplayConduit, DisplayPipeline, DisplayMaterial): an enabled conduit is called once and what it draws is kept.
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class DisplayModeDescription
    {
        public string EnglishName { get; set; } = "Wireframe";
    }

    public partial class RhinoViewport
    {
        public DisplayModeDescription DisplayMode { get; set; } = new DisplayModeDescription();
    }

    public partial class DisplayMaterial
    {
        public Color Diffuse { get; set; } = Color.White;
        public double Transparency { get; set; }
    }

    /// <summary>Records what a conduit draws: (kind, geometry, colour or material).</summary>
    public partial class DisplayPipeline
    {
        internal DisplayPipeline(RhinoViewport viewport) { Viewport = viewport; }
        public RhinoViewport Viewport { get; }
        /// <summary>
        /// Rhino draws to the viewport and records nothing; here every draw call from every conduit
        /// is appended to this one static list.
        /// </summary>
        public static List<(string Kind, GeometryBase Geometry, object Look)> Drawn { get; } = new List<(string, GeometryBase, object)>();
        public void DrawMeshWires(Mesh mesh, Color color) { Drawn.Add(("MeshWires", mesh, color)); }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { Drawn.Add(("MeshShaded", mesh, material)); }
    }

    public partial class DrawEventArgs : System.EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display) { Display = display; }
        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport => Display.Viewport;
    }

    public partial class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(DisplayPipeline display) : base(display) { }
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
        public void IncludeBoundingBox(BoundingBox box) { var b = BoundingBox; b.Union(box); BoundingBox = b; }
    }

    public abstract partial class DisplayConduit
    {
        bool _enabled;
        /// <summary>Turning a conduit on draws it once in the active view of the active document.</summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                // Rhino calls an enabled conduit on every redraw; this stub calls it only when it
                // is turned on, and only in the active viewport of the active document.
                if (value && !_enabled)
                {
                    _enabled = true;
                    var pipeline = new DisplayPipeline(RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport);
                    CalculateBoundingBox(new CalculateBoundingBoxEventArgs(pipeline));
                    PreDrawObjects(new DrawEventArgs(pipeline)); DrawAfterObjects(pipeline);
                }
                _enabled = value;
            }
        }
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
    }
}
