using System;
using ZwSoft.ZwCAD.DatabaseServices;

namespace RenmeTor.CadTransfer.AutoCAD
{
    public sealed partial class CadTransferExtension
    {
        /// <summary>
        /// The incoming layer matches the drawing's layer of the same name only when colour,
        /// linetype, lineweight, transparency and plotting all agree. Linetype ids belong to
        /// different databases, so each is opened in its own transaction and compared by name.
        /// </summary>
        private static bool SameLayerSettings(LayerTableRecord sourceLayer, LayerTableRecord existingLayer,
            Transaction sourceTransaction, Transaction destinationTransaction)
        {
            if (!sourceLayer.Color.Equals(existingLayer.Color)) return false;
            if (sourceLayer.LineWeight != existingLayer.LineWeight) return false;
            if (sourceLayer.IsPlottable != existingLayer.IsPlottable) return false;
            if (!SameTransparency(sourceLayer.Transparency, existingLayer.Transparency)) return false;
            var sourceLinetype = sourceTransaction.GetObject(sourceLayer.LinetypeObjectId, OpenMode.ForRead) as LinetypeTableRecord;
            var existingLinetype = destinationTransaction.GetObject(existingLayer.LinetypeObjectId, OpenMode.ForRead) as LinetypeTableRecord;
            if (sourceLinetype == null || existingLinetype == null) return false;
            return string.Equals(sourceLinetype.Name, existingLinetype.Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
