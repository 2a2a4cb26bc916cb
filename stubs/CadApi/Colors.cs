// Stand-in of the CAD API's Colors namespace: colour and transparency values of layers.
#if ZWCAD
namespace ZwSoft.ZwCAD.Colors
#else
namespace Autodesk.AutoCAD.Colors
#endif
{
    public enum ColorMethod { ByLayer, ByBlock, ByAci, ByColor }
    public enum TransparencyMethod { ByLayer, ByBlock, ByAlpha }

    public sealed class Color
    {
        private Color(ColorMethod method, short index, byte red, byte green, byte blue) { ColorMethod = method; ColorIndex = index; Red = red; Green = green; Blue = blue; }
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new Color(colorMethod, colorIndex, 0, 0, 0);
        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 0, red, green, blue);
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public override bool Equals(object obj) => obj is Color c && c.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
        /// <summary>The drawing file's form: "bylayer", "byblock", an index "7" or "r,g,b".</summary>
        public override string ToString() =>
            ColorMethod == ColorMethod.ByLayer ? "bylayer" : ColorMethod == ColorMethod.ByBlock ? "byblock" :
            ColorMethod == ColorMethod.ByAci ? ColorIndex.ToString(CultureInfo.InvariantCulture) : Red + "," + Green + "," + Blue;
        internal static Color Parse(string text)
        {
            if (text == "bylayer") return FromColorIndex(ColorMethod.ByLayer, 256);
            if (text == "byblock") return FromColorIndex(ColorMethod.ByBlock, 0);
            var v = text.Split(',').Select(byte.Parse).ToArray();
            return v.Length == 3 ? FromRgb(v[0], v[1], v[2]) : FromColorIndex(ColorMethod.ByAci, v[0]);
        }
    }

    public struct Transparency
    {
        private readonly TransparencyMethod method;
        private readonly byte alpha;
        public Transparency(byte alpha) { method = TransparencyMethod.ByAlpha; this.alpha = alpha; }
        public Transparency(TransparencyMethod transparencyMethod) { method = transparencyMethod; alpha = 255; }
        public bool IsByAlpha => method == TransparencyMethod.ByAlpha;
        public bool IsByLayer => method == TransparencyMethod.ByLayer;
        public bool IsByBlock => method == TransparencyMethod.ByBlock;
        public byte Alpha => alpha;
        /// <summary>The drawing file's form: "bylayer", "byblock" or the alpha 0-255.</summary>
        public override string ToString() => IsByLayer ? "bylayer" : IsByBlock ? "byblock" : alpha.ToString(CultureInfo.InvariantCulture);
        internal static Transparency Parse(string text) =>
            text == "bylayer" ? new Transparency(TransparencyMethod.ByLayer) : text == "byblock" ? new Transparency(TransparencyMethod.ByBlock) : new Transparency(byte.Parse(text, CultureInfo.InvariantCulture));
    }
}
