/*
 * Converts lengths between metres and a document's model units through Rhino's unit scaling; a
 * missing document or unknown units mean no conversion at all (factor 1.0).
 */
using Rhino;
using Rhino.Geometry;

namespace Shared
{
    /// <summary>
    /// 文档单位辅助。
    /// </summary>
    internal static class RhinoDocUnitHelper
    {
        /// <summary>当前装配/生成目标文档的单位枚举。</summary>
        internal static Rhino.UnitSystem GetModelUnitSystem(Rhino.RhinoDoc doc = null)
        {
            // Falls back to the active document; with neither, or if reading the units throws,
            // None is returned.
            if (doc == null) doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null) return Rhino.UnitSystem.None;
            try { return doc.ModelUnitSystem; } catch { return Rhino.UnitSystem.None; }
        }

        internal static string GetModelUnitName(Rhino.RhinoDoc doc = null)
            => GetModelUnitSystem(doc).ToString();

        /// <summary>SDK 推荐的单位换算（避免频繁手写公式）。</summary>
        internal static double GetUnitScale(Rhino.UnitSystem from, Rhino.UnitSystem to)
        {
            // Any exception from UnitScale gives 1.0, leaving lengths unchanged.
            try { return Rhino.RhinoMath.UnitScale(from, to); }
            catch { return 1.0; }
        }

        /// <summary>米 → 模型单位的长度比例。</summary>
        internal static double GetMetersToModelScale(Rhino.RhinoDoc doc = null)
        {
            var sys = GetModelUnitSystem(doc);
            // E.g. a document in millimetres gives 1000, so MetersToModelLength(2.5) returns 2500.
            return sys == Rhino.UnitSystem.None ? 1.0 : GetUnitScale(Rhino.UnitSystem.Meters, sys);
        }

        /// <summary>模型单位 → 米的长度比例。</summary>
        internal static double GetModelToMetersScale(Rhino.RhinoDoc doc = null)
        {
            var sys = GetModelUnitSystem(doc);
            return sys == Rhino.UnitSystem.None ? 1.0 : GetUnitScale(sys, Rhino.UnitSystem.Meters);
        }

        /// <summary>把米制长度换算成模型单位。</summary>
        internal static double MetersToModelLength(double meters, Rhino.RhinoDoc doc = null)
        {
            // NaN and infinities pass through unscaled.
            if (double.IsNaN(meters) || double.IsInfinity(meters)) return meters;
            return meters * GetMetersToModelScale(doc);
        }

        /// <summary>把模型单位长度换算成米。</summary>
        internal static double ModelToMetersLength(double modelLength, Rhino.RhinoDoc doc = null)
        {
            if (double.IsNaN(modelLength) || double.IsInfinity(modelLength)) return modelLength;
            return modelLength * GetModelToMetersScale(doc);
        }
    }
}
