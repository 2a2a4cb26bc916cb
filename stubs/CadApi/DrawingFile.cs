// Stand-in of the DWG file: the CAD API stand-in's own plain-text drawing file, one record a line, fields split by tabs:
//   CAD-STANDIN-DRAWING 1 | INSUNITS <name or code> | FINGERPRINT <guid> | LTYPE <name>
//   LAYER <name> [color=7|255,0,0|bylayer] [ltype=<name>] [lw=-3] [transparency=255|bylayer|byblock] [plot=1]
//   BLOCK <name>  (the entities below belong to it; a drawing's own entities are in *Model_Space)
//   ENTITY <hex handle> <DXF name> <layer> <x,y,z x,y,z ...> [block=<name> scale=1 (INSERT)] [dimscale=1 (DIMENSION)]
//   XRECORD <dictionary path/key> <code>=<text> ...  (entries of the named objects dictionary)
#if ZWCAD
namespace ZwSoft.ZwCAD.DatabaseServices
#else
namespace Autodesk.AutoCAD.DatabaseServices
#endif
{
    internal static class DrawingFile
    {
        private const string Header = "CAD-STANDIN-DRAWING\t1";

        internal static void Write(Database db, string path)
        {
            var lines = new List<string> { Header, "INSUNITS\t" + db.Insunits, "FINGERPRINT\t" + db.FingerprintGuid };
            lines.AddRange(db.Linetypes.Records.Select(r => "LTYPE\t" + r.Name));
            foreach (LayerTableRecord l in db.Layers.Records)
                lines.Add(string.Join("\t", "LAYER", l.Name, "color=" + l.Color, "ltype=" + (l.linetype.Object as SymbolTableRecord)?.Name,
                    "lw=" + (int)l.LineWeight, "transparency=" + l.Transparency, "plot=" + (l.IsPlottable ? 1 : 0)));
            // Model space last, so every block an insert names is defined above it.
            foreach (BlockTableRecord b in db.Blocks.Records.OrderBy(b => b.Name == BlockTableRecord.ModelSpace))
            {
                lines.Add("BLOCK\t" + b.Name);
                foreach (var e in b.Entities)
                {
                    var fields = new List<string> { "ENTITY", e.Handle.ToString("X"), e.DxfName, e.Layer, string.Join(" ", e.Points) };
                    if (e is BlockReference r) { fields.Add("block=" + ((BlockTableRecord)r.BlockTableRecord.Object).Name); fields.Add("scale=" + r.ScaleFactor.ToString("R", CultureInfo.InvariantCulture)); }
                    if (e is Dimension d) fields.Add("dimscale=" + d.Dimscale.ToString("R", CultureInfo.InvariantCulture));
                    lines.Add(string.Join("\t", fields));
                }
            }
            WriteDictionary(db.NamedObjects, "", lines);
            File.WriteAllLines(path, lines);
        }

        private static void WriteDictionary(DBDictionary dictionary, string path, List<string> lines)
        {
            foreach (var entry in dictionary.Entries)
                if (entry.Value is DBDictionary inner) WriteDictionary(inner, path + entry.Key + "/", lines);
                else if (entry.Value is Xrecord x) lines.Add("XRECORD\t" + path + entry.Key + string.Concat(x.Data.AsArray().Select(v => "\t" + v.TypeCode + "=" + v.Value)));
        }

        internal static void Read(Database db, string path)
        {
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0] != Header) throw new Runtime.Exception("eBadDwgHeader");
            db.Defaults();
            BlockTableRecord block = db.ModelSpaceRecord;
            var inserts = new List<KeyValuePair<BlockReference, string>>();
            foreach (var line in lines.Skip(1).Where(l => l.Trim().Length > 0))
            {
                var f = line.Split('\t');
                var options = f.Where(x => x.Contains("=")).ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1));
                switch (f[0])
                {
                    case "INSUNITS": db.Insunits = (UnitsValue)Enum.Parse(typeof(UnitsValue), f[1]); break;
                    case "FINGERPRINT": db.FingerprintGuid = f[1]; break;
                    case "LTYPE": if (!db.Linetypes.Has(f[1])) Database.AddRecord(db.Linetypes, new LinetypeTableRecord(), f[1]); break;
                    case "LAYER":
                        var layer = (LayerTableRecord)(db.Layers.Find(f[1]) ?? Database.AddRecord(db.Layers, new LayerTableRecord(), f[1]));
                        layer.writable = true;
                        if (options.TryGetValue("color", out var color)) layer.Color = Color.Parse(color);
                        layer.LinetypeObjectId = db.Linetypes[options.TryGetValue("ltype", out var ltype) ? ltype : "Continuous"];
                        if (options.TryGetValue("lw", out var lw)) layer.LineWeight = (LineWeight)int.Parse(lw, CultureInfo.InvariantCulture);
                        if (options.TryGetValue("transparency", out var transparency)) layer.Transparency = Transparency.Parse(transparency);
                        if (options.TryGetValue("plot", out var plot)) layer.IsPlottable = plot != "0";
                        layer.writable = false;
                        break;
                    case "BLOCK": block = (BlockTableRecord)(db.Blocks.Find(f[1]) ?? Database.AddRecord(db.Blocks, new BlockTableRecord(), f[1])); break;
                    case "ENTITY":
                        var points = f[4].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Point3d.Parse).ToArray();
                        Entity entity = f[2] == "INSERT" ? new BlockReference(points[0], ObjectId.Null) { ScaleFactor = Number(options, "scale") }
                            : f[2] == "DIMENSION" ? new Dimension(points) { Dimscale = Number(options, "dimscale") } : new Entity(f[2], points);
                        if (entity is BlockReference insert) inserts.Add(new KeyValuePair<BlockReference, string>(insert, options["block"]));
                        entity.Handle = long.Parse(f[1], NumberStyles.HexNumber);
                        entity.layerId = db.Layers.Has(f[3]) ? db.Layers[f[3]] : Database.AddRecord(db.Layers, new LayerTableRecord { linetype = db.Linetypes["Continuous"] }, f[3]).ObjectId;
                        block.Append(entity);
                        break;
                    case "XRECORD":
                        var keys = f[1].Split('/');
                        var dictionary = db.NamedObjects;
                        foreach (var key in keys.Take(keys.Length - 1))
                        {
                            if (!dictionary.Contains(key)) { dictionary.writable = true; dictionary.SetAt(key, new DBDictionary()); }
                            dictionary = (DBDictionary)dictionary.GetAt(key).Object;
                        }
                        dictionary.writable = true;
                        dictionary.SetAt(keys.Last(), new Xrecord { Data = new ResultBuffer(f.Skip(2).Select(v => new TypedValue(int.Parse(v.Substring(0, v.IndexOf('='))), v.Substring(v.IndexOf('=') + 1))).ToArray()) });
                        break;
                    default: throw new Runtime.Exception("eBadDwgFile: " + f[0]);
                }
            }
            foreach (var i in inserts) i.Key.BlockTableRecord = db.Blocks[i.Value];
            foreach (var o in db.NamedObjects.Entries.Select(e => e.Value).Append(db.NamedObjects)) o.writable = false;
        }

        private static double Number(Dictionary<string, string> options, string key) =>
            options.TryGetValue(key, out var v) ? double.Parse(v, CultureInfo.InvariantCulture) : 1;
    }
}
