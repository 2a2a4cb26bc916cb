// Stand-in of RhinoCommon's render materials (Rhino.Render.RenderMaterial, the document's RenderMaterialTable, RhinoObject.RenderMaterial), used by rsWindow.
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.Render
{
    /// <summary>A render material made from a basic material.</summary>
    public partial class RenderMaterial
    {
        internal Material Material;
        public string Name { get; set; }
        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc)
        {
            var m = new Material();
            m.CopyFrom(material);
            return new RenderMaterial { Material = m, Name = material?.Name };
        }
    }


    /// <summary>The document's render materials.</summary>
    public partial class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        readonly List<RenderMaterial> _items = new List<RenderMaterial>();
        public int Count => _items.Count;
        public bool Add(RenderMaterial c) { if (c == null || _items.Contains(c)) return false; _items.Add(c); return true; }
        public IEnumerator<RenderMaterial> GetEnumerator() { return _items.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Rhino
{
    public partial class RhinoDoc
    {
        RenderMaterialTable _renderMaterials;
        public RenderMaterialTable RenderMaterials => _renderMaterials ?? (_renderMaterials = new RenderMaterialTable());
    }
}

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        RenderMaterial _renderMaterial;
        /// <summary>The object's render material; setting it puts its material in the document's material table and on the object.</summary>
        public RenderMaterial RenderMaterial
        {
            get { return _renderMaterial; }
            set
            {
                _renderMaterial = value;
                if (value == null || Document == null) return;
                _attributes.MaterialIndex = Document.Materials.Add(value.Material);
                _attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            }
        }
    }
}
