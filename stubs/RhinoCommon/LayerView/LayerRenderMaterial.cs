// Stand-in of RhinoCommon's Layer.RenderMaterial: the render material of the layer's document material (null when the layer has none).
using Rhino.Render;

namespace Rhino.DocObjects
{
    public static class RhinoCommonLayerViewLayerExtensions
    {
        extension(Layer layer)
        {
            public RenderMaterial RenderMaterial
            {
                get
                {
                    var doc = RhinoDoc.ActiveDoc;
                    var m = doc?.Materials[layer.RenderMaterialIndex];
                    return m == null ? null : RenderMaterial.CreateBasicMaterial(m, doc);
                }
            }
        }
    }
}
