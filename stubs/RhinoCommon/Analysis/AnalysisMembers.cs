// Stand-in of the RhinoCommon members the shadow, sunlight and wind analysis commands call that neither Rhino3dm nor the shared geometry layer has: the document sun (a Rhino3dm Rhino.Render.Sun), fonts, texts, SubD references.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects
{
    public partial class ObjRef
    {
        public SubD SubD() { return Geometry() as SubD; }
    }
}

namespace Rhino.Display
{
    /// <summary>A text of a height on a plane (the old Rhino text class; added to the document as a text object).</summary>
    public partial class Text3d
    {
        public Text3d(string text, Plane plane, double height) { Text = text; TextPlane = plane; Height = height; }
        public string Text { get; set; }
        public Plane TextPlane { get; set; }
        public double Height { get; set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's lights; its sun is a Rhino3dm Rhino.Render.Sun (real solar position).</summary>
    public partial class LightTable
    {
        public Sun Sun { get; } = new Sun();
    }

    /// <summary>The document's fonts: names with their face style, found or added.</summary>
    public partial class FontTable
    {
        readonly List<string> _fonts = new List<string>();
        public int FindOrCreate(string face, bool bold, bool italic)
        {
            var key = face + (bold ? " Bold" : "") + (italic ? " Italic" : "");
            int i = _fonts.IndexOf(key);
            if (i >= 0) return i;
            _fonts.Add(key);
            return _fonts.Count - 1;
        }
    }

    public partial class ObjectTable
    {
        public Guid AddText(TextEntity text, ObjectAttributes attributes) { return AddObject(text, attributes); }
        public Guid AddText(Rhino.Display.Text3d text3d)
        {
            return AddObject(new TextEntity { Plane = text3d.TextPlane, PlainText = text3d.Text, TextHeight = text3d.Height }, null);
        }
    }
}

namespace Rhino
{
    public partial class RhinoDoc
    {
        LightTable _lights;
        FontTable _fonts;
        public LightTable Lights => _lights ?? (_lights = new LightTable());
        public FontTable Fonts => _fonts ?? (_fonts = new FontTable());
    }
}

