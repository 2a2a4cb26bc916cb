/*
 * Converts the supported length unit names to metres and derives the scale factor between two of
 * them.
 */
using System;

namespace RenmeTor.CadTransfer
{
    internal static class CadTransferUnits
    {
        /// <summary>
        /// Any name outside these ten, including null, throws, so both ends must use one of them.
        /// </summary>
        internal static double MetresPerUnit(string unit)
        {
            switch (unit)
            {
                case "Microns": return 0.000001;
                case "Millimeters": return 0.001;
                case "Centimeters": return 0.01;
                case "Decimeters": return 0.1;
                case "Meters": return 1;
                case "Kilometers": return 1000;
                case "Inches": return 0.0254;
                case "Feet": return 0.3048;
                case "Yards": return 0.9144;
                case "Miles": return 1609.344;
                default: throw new InvalidOperationException("两端不支持或未设置单位：" + unit);
            }
        }

        /// <summary>
        /// Multiplying source values by this gives target values: Inches to Millimeters is 0.0254 /
        /// 0.001 = 25.4, within floating-point error.
        /// </summary>
        internal static double Ratio(string source, string target)
        {
            return MetresPerUnit(source) / MetresPerUnit(target);
        }
    }
}
