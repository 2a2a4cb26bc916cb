using Autodesk.AutoCAD.DatabaseServices;

namespace RenmeTor.CadTransfer.AutoCAD;

public sealed partial class CadTransferExtension
{
    /// <summary>
    /// An incoming layer is the same as the drawing's layer of that name when colour, linetype,
    /// lineweight, transparency and plotting all agree. Each linetype is read through the
    /// transaction of its own database and compared by name, since the ids differ between files.
    /// </summary>
    private static bool SameLayerSettings(LayerTableRecord sourceLayer, LayerTableRecord existingLayer, Transaction sourceTransaction, Transaction destinationTransaction)
    {
        if (!sourceLayer.Color.Equals(existingLayer.Color) || sourceLayer.LineWeight != existingLayer.LineWeight ||
            sourceLayer.IsPlottable != existingLayer.IsPlottable || !SameTransparency(sourceLayer.Transparency, existingLayer.Transparency)) return false;
        var sourceLinetype = (LinetypeTableRecord)sourceTransaction.GetObject(sourceLayer.LinetypeObjectId, OpenMode.ForRead);
        var existingLinetype = (LinetypeTableRecord)destinationTransaction.GetObject(existingLayer.LinetypeObjectId, OpenMode.ForRead);
        return string.Equals(sourceLinetype.Name, existingLinetype.Name, StringComparison.OrdinalIgnoreCase);
    }
}
