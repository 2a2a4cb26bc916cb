/*
 * Converts lengths between named units through metres. Ratio is the factor that turns a
 * source-unit length into target units: Inches to Millimeters gives 0.0254 / 0.001 = 25.4.
 */
using System;

namespace RenmeTor.CadTransfer
{
    internal static class CadTransferUnits
    {
        internal static Double MetresPerUnit(String unit)
        {
            switch (unit)
            {
                case "Microns": return 1e-6;
                case "Millimeters": return 1e-3;
                case "Centimeters": return 1e-2;
                case "Decimeters": return 0.1;
                case "Meters": return 1.0;
                case "Kilometers": return 1000.0;
                case "Inches": return 0.0254;
                case "Feet": return 0.3048;
                case "Yards": return 0.9144;
                case "Miles": return 1609.344;
                // Any unit name not listed here throws, so Ratio fails if either end's unit is
                // unsupported.
                default: throw new InvalidOperationException("两端不支持或未设置单位：" + unit);
            }
        }

        internal static Double Ratio(String source, String target) =>
            MetresPerUnit(source) / MetresPerUnit(target);
    }
}
