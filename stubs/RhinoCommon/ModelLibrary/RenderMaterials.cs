// Stand-in of Rhino's render materials (RhinoCommon Rhino.Render RenderContent/RenderMaterial, PanelIds): each wraps a document material; the material editor, a host window, only records what it was asked to show.
using System;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.Render
{
    public abstract partial class RenderContent
    {
        /// <summary>The render material of the document material with this instance id, or null.</summary>
        public static RenderContent FromId(RhinoDoc document, Guid id)
        {
            var m = document?.Materials.FirstOrDefault(x => x.Id == id && id != Guid.Empty);
            return m != null ? RenderMaterial.FromIndex(document, m.Index) : null;
        }
    }

    public partial class RenderMaterial : RenderContent
    {
        public Guid Id => Basic.Id;

        internal static RenderMaterial FromIndex(RhinoDoc document, int materialIndex)
        {
            var m = document?.Materials[materialIndex];
            return m != null ? new RenderMaterial { Basic = m } : null;
        }

        /// <summary>The id of the material the editor was last asked to show (Guid.Empty: none).</summary>
        public static Guid LastOpenedInEditor { get; private set; }

        public bool OpenInEditor()
        {
            LastOpenedInEditor = Id;
            RhinoApp.WriteLine("Material editor: " + Name);
            return true;
        }
    }
}

namespace Rhino.UI
{
    public static partial class PanelIds
    {
        public static Guid Materials => new Guid("6df2a212-5a47-4d3b-bd2e-0e3c3e9a8f51");
    }
}

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        /// <summary>The render material the object's material source gives (object or layer); null for any other source or no material.</summary>
        public RenderMaterial GetRenderMaterial(ComponentIndex componentIndex)
        {
            if (Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject) return RenderMaterial.FromIndex(Document, Attributes.MaterialIndex);
            if (Attributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer) return Document?.Layers[Attributes.LayerIndex]?.RenderMaterial;
            return null;
        }
    }

    public static class RhinoCommonModelLibraryRenderExtensions
    {
        extension(Material material)
        {
            public Guid RenderMaterialInstanceId => material.Id;
        }

        extension(Layer layer)
        {
            /// <summary>The layer's render material in the active document, or null.</summary>
            public RenderMaterial RenderMaterial => RenderMaterial.FromIndex(RhinoDoc.ActiveDoc, layer.RenderMaterialIndex);
        }
    }
}
