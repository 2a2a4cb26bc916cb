// Stand-in of document members the drafting and tiling commands call (clipping planes, spheres, transform with history, box prompt, texture mappings per object, how the selection filter sees breps).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Render;

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable
    {
        /// <summary>A clipping plane object of the given size, clipping the listed viewports.</summary>
        public Guid AddClippingPlane(Plane plane, double uMagnitude, double vMagnitude, IEnumerable<Guid> clippedViewportIds)
        {
            var cp = new ClippingPlaneSurface(plane);
            cp.SetDomain(0, new Interval(0, uMagnitude));
            cp.SetDomain(1, new Interval(0, vMagnitude));
            foreach (var id in clippedViewportIds ?? new Guid[0]) cp.AddClipViewportId(id);
            return AddObject(cp, null);
        }

        public Guid AddSphere(Sphere sphere) { return sphere.IsValid ? AddObject(sphere.ToBrep(), null) : Guid.Empty; }

        public Guid TransformWithHistory(ObjRef objref, Transform xform) { return objref == null ? Guid.Empty : TransformWithHistory(objref.ObjectId, xform); }
    }
}

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        readonly Dictionary<int, TextureMapping> _mappings = new Dictionary<int, TextureMapping>();

        /// <summary>The mapping on the channel, or null when the object has none there.</summary>
        public TextureMapping GetTextureMapping(int channel) { return _mappings.TryGetValue(channel, out var m) ? m : null; }

        /// <summary>Sets (or with null clears) the mapping on the channel; returns the channel.</summary>
        public int SetTextureMapping(int channel, TextureMapping tm)
        {
            if (tm == null) _mappings.Remove(channel); else _mappings[channel] = tm;
            return channel;
        }
    }
}

namespace Rhino.Input
{
    public static partial class RhinoGet
    {
        /// <summary>Rhino's box prompts: first corner of the base, other corner, then the height (a number, or a point whose Z gives it).</summary>
        public static Result GetBox(out Box box)
        {
            box = Box.Unset;
            Point3d a, b;
            var r = GetPoint("First corner of base", false, out a);
            if (r != Result.Success) return r;
            using (var gp = new GetPoint())
            {
                gp.SetCommandPrompt("Other corner of base");
                gp.SetBasePoint(a, true);
                if (gp.Get() != GetResult.Point) return gp.CommandResult();
                b = gp.Point();
            }
            double height;
            using (var gh = new GetPoint())
            {
                gh.SetCommandPrompt("Height");
                gh.SetBasePoint(b, true);
                gh.AcceptNumber(true, true);
                var res = gh.Get();
                if (res == GetResult.Number) height = gh.Number();
                else if (res == GetResult.Point) height = gh.Point().Z - a.Z;
                else return gh.CommandResult();
            }
            box = new Box(Plane.WorldXY, new Interval(Math.Min(a.X, b.X), Math.Max(a.X, b.X)), new Interval(Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y)), new Interval(Math.Min(a.Z, a.Z + height), Math.Max(a.Z, a.Z + height)));
            return Result.Success;
        }
    }
}

namespace Rhino.Input.Custom
{
    public partial class GetObject
    {
        /// <summary>The kinds a filter may name for the object: a one-face brep is a surface and a brep, a many-face brep a brep and a polysurface (as Rhino's selection filter sees them).</summary>
        static Rhino.DocObjects.ObjectType TypeForFilter(Rhino.DocObjects.RhinoObject o)
        {
            if (o.Geometry is Brep b) return Rhino.DocObjects.ObjectType.Brep | (b.Faces.Count == 1 ? Rhino.DocObjects.ObjectType.Surface : Rhino.DocObjects.ObjectType.PolysrfFilter);
            return o.ObjectType;
        }
    }
}
