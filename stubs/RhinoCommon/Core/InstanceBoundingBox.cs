// Part of the Rhino stand-in: the bounding box of a block instance. Rhino3dm leaves the box of an InstanceReferenceGeometry
// empty (only a document sets it) and has no setter, so the box of the definition's objects placed by the instance transform
// is written over the empty one in the geometry's serialized archive, and the geometry is read back from it: Transform and
// Duplicate then carry the box natively. The object table and the definition table pass each instance through here.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.DocObjects.Tables
{
    internal static class InstanceBoundingBox
    {
        /// <summary>An instance without a box, given one from its definition in the document; any other geometry as it is.</summary>
        internal static GeometryBase WithBox(RhinoDoc doc, GeometryBase geometry)
        {
            if (!(geometry is InstanceReferenceGeometry reference) || reference.GetBoundingBox(false).IsValid) return geometry;
            var def = doc.InstanceDefinitions.FindId(reference.ParentIdefId);
            var box = BoundingBox.Empty;
            foreach (var g in def?._geometry ?? Enumerable.Empty<GeometryBase>()) box.Union(g.GetBoundingBox(reference.Xform));
            return box.IsValid ? Written(reference, box) : geometry;
        }

        /// <summary>A copy of the instance with the given box.</summary>
        internal static GeometryBase Written(InstanceReferenceGeometry reference, BoundingBox box)
        {
            var json = reference.ToJSON(new SerializationOptions());
            var data = Regex.Match(json, "\"data\":\"([^\"]*)\"").Groups[1].Value;
            var bytes = Convert.FromBase64String(data);
            var empty = Bytes(1, 0, 0, -1, 0, 0);
            // The box comes after the transform in the archive: the last match is the box.
            int at = bytes.Length - empty.Length;
            while (at >= 0 && !bytes.Skip(at).Take(empty.Length).SequenceEqual(empty)) at--;
            if (at < 0) return reference;
            Bytes(box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z).CopyTo(bytes, at);
            return CommonObject.FromJSON(json.Replace(data, Convert.ToBase64String(bytes))) as GeometryBase ?? reference;
        }

        static byte[] Bytes(params double[] values) { return values.SelectMany(BitConverter.GetBytes).ToArray(); }
    }
}
