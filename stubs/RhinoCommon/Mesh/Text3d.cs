// Stand-in of RhinoCommon's Rhino.Display.Text3d and ObjectTable.AddText(Text3d): the text is added as a Rhino3dm TextEntity on its plane and height.
using System;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class Text3d : IDisposable
    {
        public Text3d(string text, Plane plane, double height) { Text = text; TextPlane = plane; Height = height; }
        public string Text { get; set; }
        public Plane TextPlane { get; set; }
        public double Height { get; set; }
        public TextHorizontalAlignment HorizontalAlignment { get; set; } = TextHorizontalAlignment.Left;
        public TextVerticalAlignment VerticalAlignment { get; set; } = TextVerticalAlignment.Bottom;
        public void Dispose() { }
    }
}

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable
    {
        public Guid AddText(Rhino.Display.Text3d text3d) { return AddText(text3d, null); }
        public Guid AddText(Rhino.Display.Text3d text3d, ObjectAttributes attributes)
        {
            if (text3d == null) return Guid.Empty;
            var style = new DimensionStyle { TextHeight = text3d.Height };
            var text = TextEntity.Create(text3d.Text, text3d.TextPlane, style, false, 0, 0);
            if (text == null) return Guid.Empty;
            text.TextHorizontalAlignment = text3d.HorizontalAlignment;
            text.TextVerticalAlignment = text3d.VerticalAlignment;
            return AddObject(text, attributes);
        }
    }
}
