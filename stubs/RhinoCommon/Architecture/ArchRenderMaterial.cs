// Stand-in of Rhino's render materials (RhinoCommon RenderMaterial, RenderMaterialTable, RhinoObject.RenderMaterial): a named basic material kept in the document's material table.
using System.Collections;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Render;

namespace Rhino.Render
{
    public partial class RenderMaterial
    {
        internal Material Basic { get; private set; }
        public string Name { get { return Basic.Name; } set { Basic.Name = value; } }
        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc)
        {
            var m = new Material();
            m.CopyFrom(material);
            m.Name = material.Name;
            return new RenderMaterial { Basic = m };
        }
        /// <summary>The document material index this render material uses (added on first use).</summary>
        internal int IndexIn(RhinoDoc doc)
        {
            // A document material of the same name is reused even when its settings differ, unlike
            // Rhino, where a render material is its own render content and is not matched by name.
            int i = doc.Materials.Find(Name, true);
            return i >= 0 ? i : doc.Materials.Add(Basic);
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public partial class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        readonly RhinoDoc _doc;
        readonly List<RenderMaterial> _items = new List<RenderMaterial>();
        internal RenderMaterialTable(RhinoDoc doc) { _doc = doc; }
        public int Count => _items.Count;
        public bool Add(RenderMaterial material) { _items.Add(material); material.IndexIn(_doc); return true; }
        public IEnumerator<RenderMaterial> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Rhino
{
    public partial class RhinoDoc
    {
        Rhino.DocObjects.Tables.RenderMaterialTable _renderMaterials;
        public Rhino.DocObjects.Tables.RenderMaterialTable RenderMaterials => _renderMaterials ?? (_renderMaterials = new Rhino.DocObjects.Tables.RenderMaterialTable(this));
    }
}

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        RenderMaterial _renderMaterial;
        /// <summary>Setting it points the object's attributes at the material (material from object).</summary>
        public RenderMaterial RenderMaterial
        {
            get { return _renderMaterial; }
            set
            {
                _renderMaterial = value;
                if (value == null || Document == null) return;
                Attributes.MaterialIndex = value.IndexIn(Document);
                Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            }
        }
    }
}
