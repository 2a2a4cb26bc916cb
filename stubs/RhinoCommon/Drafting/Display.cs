// Stand-in of the display members the drafting commands call (RhinoCommon Rhino.Display): no screen here; what they draw is kept in DisplayPipeline.Drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
    }

    public partial class DisplayPipeline
    {
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) { Drawn.Add(("BrepWires", brep, color)); }
        public void DrawCircle(Circle circle, Color color, int thickness) { Drawn.Add(("Circle", new ArcCurve(circle), color)); }
    }

    public abstract partial class DisplayConduit
    {
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }

        /// <summary>The channels Rhino draws after the objects, in its order (called when the conduit is turned on).</summary>
        internal void DrawAfterObjects(DisplayPipeline pipeline)
        {
            var e = new DrawEventArgs(pipeline);
            PostDrawObjects(e); DrawForeground(e); DrawOverlay(e);
        }
    }
}

