// Stand-in of RhinoCommon's RhinoObject.GetMaterial, Material.RenderMaterial, RenderMaterial.RenderHash and ObjectTable.ModifyRenderMaterial, on the document's material table.
using System;
using Rhino.DocObjects;
using Rhino.Render;

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        /// <summary>The material the object's material source gives (its own or its layer's); the default material (index -1) when none is set.</summary>
        public Material GetMaterial(bool frontMaterial)
        {
            var doc = Document;
            int index = Attributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer
                ? doc?.Layers[Attributes.LayerIndex]?.RenderMaterialIndex ?? -1
                : Attributes.MaterialIndex;
            return doc?.Materials[index] ?? new Material();
        }
    }

    public static class MeshAreaMaterialMembers
    {
        extension(Material material)
        {
            /// <summary>The render material of a document material (found again by its name); null for the default material.</summary>
            public RenderMaterial RenderMaterial => material.Index >= 0 ? RenderMaterial.CreateBasicMaterial(material, null) : null;
        }
    }
}

namespace Rhino.Render
{
    public partial class RenderMaterial
    {
        /// <summary>A hash of what the material looks like (colours, finish, textures); materials that look alike share it, whatever their names.</summary>
        public uint RenderHash
        {
            get
            {
                var m = Basic;
                int h = 17;
                foreach (var c in new[] { m.DiffuseColor, m.AmbientColor, m.SpecularColor, m.EmissionColor, m.ReflectionColor, m.TransparentColor })
                    h = h * 31 + c.ToArgb();
                foreach (var d in new[] { m.Transparency, m.Shine, m.Reflectivity, m.IndexOfRefraction })
                    h = h * 31 + d.GetHashCode();
                foreach (var t in m.GetTextures())
                    h = h * 31 + (t.FileName ?? "").GetHashCode();
                return unchecked((uint)h);
            }
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable
    {
        /// <summary>Gives the object the render material as its own (material from object).</summary>
        public bool ModifyRenderMaterial(Guid objectId, RenderMaterial material)
        {
            var obj = FindId(objectId);
            if (obj == null || material == null) return false;
            obj.RenderMaterial = material;
            return obj.CommitChanges();
        }
    }
}
