/*
 * Stores a wall's width, height, curves and cutter solids in a Rhino object's user dictionary and
 * rebuilds them from it, and builds wall solids from a baseline or from two side curves.
 * FromObject reads the keys that AttachToAttributes writes, so both must agree on key names and on
 * cutter numbering. After reading, FromObject shifts the curves and cutters so that their
 * estimated center matches the object's current geometry, and marks the info Dirty when it does.
 * WallBuilder offsets a baseline by half the width to each side in the world XY plane, lofts the
 * two sides and extrudes the result upward. Both classes read the tolerance from
 * RhinoDoc.ActiveDoc.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace SmartWallPlugin
{
    public class WallInfo
    {
        /// <summary>
        /// These key strings are shared by FromObject and AttachToAttributes, so renaming one
        /// leaves objects written under the old name unreadable.
        /// </summary>
        public const string KEY_IS_WALL = "IsSmartWall";
        public const string KEY_WIDTH = "WallWidth";
        public const string KEY_HEIGHT = "WallHeight";
        public const string KEY_CURVE = "BaseCurve";
        public const string KEY_LEFT = "LeftCurve";
        public const string KEY_RIGHT = "RightCurve";
        public const string KEY_CUTTER_COUNT = "CutterCount";
        /// <summary>
        /// Cutter i is stored under this prefix plus its index, for example "Cutter_0" and
        /// "Cutter_1", up to CutterCount minus one.
        /// </summary>
        public const string KEY_CUTTER_PREFIX = "Cutter_";

        public Curve BaseCurve { get; set; }
        public Curve LeftCurve { get; set; }
        public Curve RightCurve { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public List<Brep> InternalCutters { get; set; } = new List<Brep>();
        public Guid ObjectId { get; set; }
        /// <summary>
        /// Set only by FixTransform, when it has moved the curves and cutters away from the values
        /// stored in the dictionary.
        /// </summary>
        public bool Dirty { get; set; }

        public WallInfo() { }

        /// <summary>
        /// Returns null when obj is null or lacks the IsSmartWall key. A missing width or height
        /// defaults to 200 or 3000, and a missing curve stays null.
        /// </summary>
        public static WallInfo FromObject(RhinoObject obj)
        {
            if (obj == null) return null;
            ArchivableDictionary dict = obj.Attributes.UserDictionary;
            if (!dict.ContainsKey(KEY_IS_WALL)) return null;

            WallInfo info = new WallInfo
            {
                ObjectId = obj.Id,
                Width = dict.ContainsKey(KEY_WIDTH) ? dict.GetDouble(KEY_WIDTH) : 200.0,
                Height = dict.ContainsKey(KEY_HEIGHT) ? dict.GetDouble(KEY_HEIGHT) : 3000.0,
                BaseCurve = dict.ContainsKey(KEY_CURVE) ? (Curve)dict[KEY_CURVE] : null,
                LeftCurve = dict.ContainsKey(KEY_LEFT) ? (Curve)dict[KEY_LEFT] : null,
                RightCurve = dict.ContainsKey(KEY_RIGHT) ? (Curve)dict[KEY_RIGHT] : null
            };

            // A missing index key, or an item that is neither a Brep nor an Extrusion, is skipped,
            // so InternalCutters can hold fewer items than count.
            if (dict.ContainsKey(KEY_CUTTER_COUNT))
            {
                int count = dict.GetInteger(KEY_CUTTER_COUNT);
                for (int i = 0; i < count; i++)
                {
                    string key = KEY_CUTTER_PREFIX + i.ToString();
                    if (dict.ContainsKey(key))
                    {
                        object item = dict[key];
                        Brep b = null;
                        Brep brep = item as Brep;
                        if (brep != null)
                        {
                            b = brep;
                        }
                        else
                        {
                            Extrusion ext = item as Extrusion;
                            if (ext != null)
                            {
                                // Extrusions are converted so that InternalCutters holds only
                                // Breps.
                                b = ext.ToBrep();
                            }
                            else
                            {
                                GeometryBase geo = item as GeometryBase;
                                if (geo != null)
                                {
                                    Brep geoBrep = geo as Brep;
                                    if (geoBrep != null)
                                    {
                                        b = geoBrep;
                                    }
                                    else
                                    {
                                        Extrusion geoExt = geo as Extrusion;
                                        if (geoExt != null)
                                        {
                                            b = geoExt.ToBrep();
                                        }
                                    }
                                }
                            }
                        }
                        
                        if (b != null) info.InternalCutters.Add(b);
                    }
                }
            }
            
            // Runs after the cutters are loaded so that they are shifted together with the curves.
            info.FixTransform(obj);
            return info;
        }

        /// <summary>
        /// Compares the center of the object's bounding box with the curves' box center raised by
        /// half the height, and translates every curve and cutter by the difference. Example: sides
        /// centered at (0,0,0) with height 3000 give an estimate of (0,0,1500). If the object's box
        /// center is (500,0,1500), everything moves by (500,0,0).
        /// </summary>
        private void FixTransform(RhinoObject obj)
        {
            if (BaseCurve == null) return;
            
            BoundingBox geometryBBox = obj.Geometry.GetBoundingBox(true);
            if (!geometryBBox.IsValid) return;
            
            Point3d geometryCenter = geometryBBox.Center;
            
            BoundingBox baseCurveBBox = BaseCurve.GetBoundingBox(true);
            // When both sides exist, their union replaces the baseline's box, since the sides span
            // the full wall width.
            if (LeftCurve != null && RightCurve != null)
            {
                baseCurveBBox = BoundingBox.Union(LeftCurve.GetBoundingBox(true), RightCurve.GetBoundingBox(true));
            }
            
            Point3d estimatedCenter = baseCurveBBox.Center + new Vector3d(0, 0, Height / 2.0);
            
            Vector3d diff = geometryCenter - estimatedCenter;
            
            // Shifts within the active document's absolute tolerance are ignored and leave Dirty
            // unset.
            if (diff.Length > RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)
            {
                Transform xform = Transform.Translation(diff);
                
                if (BaseCurve != null) BaseCurve.Transform(xform);
                if (LeftCurve != null) LeftCurve.Transform(xform);
                if (RightCurve != null) RightCurve.Transform(xform);
                if (InternalCutters != null)
                {
                    foreach (var cutter in InternalCutters)
                        cutter.Transform(xform);
                }
                
                this.Dirty = true;
            }
        }

        /// <summary>
        /// Curves and cutters are stored as duplicates, so later changes to this WallInfo do not
        /// alter the dictionary entries.
        /// </summary>
        public void AttachToAttributes(ObjectAttributes attr)
        {
            attr.UserDictionary.Set(KEY_IS_WALL, true);
            attr.UserDictionary.Set(KEY_WIDTH, Width);
            attr.UserDictionary.Set(KEY_HEIGHT, Height);
            if (BaseCurve != null) attr.UserDictionary.Set(KEY_CURVE, BaseCurve.DuplicateCurve());
            if (LeftCurve != null) attr.UserDictionary.Set(KEY_LEFT, LeftCurve.DuplicateCurve());
            if (RightCurve != null) attr.UserDictionary.Set(KEY_RIGHT, RightCurve.DuplicateCurve());
            
            if (InternalCutters != null && InternalCutters.Count > 0)
            {
                attr.UserDictionary.Set(KEY_CUTTER_COUNT, InternalCutters.Count);
                for (int i = 0; i < InternalCutters.Count; i++)
                {
                    attr.UserDictionary.Set(KEY_CUTTER_PREFIX + i.ToString(), InternalCutters[i].DuplicateBrep());
                }
            }
            else
            {
                 // Writing zero makes FromObject read no cutters. Any Cutter_ keys left from an
                 // earlier, longer list are not read, because they lie beyond the count.
                 attr.UserDictionary.Set(KEY_CUTTER_COUNT, 0);
            }
            
            attr.SetUserString("Type", "SmartWall");
            // For example, width 200 and height 3000 give "W:200 H:3000".
            attr.SetUserString("Info", string.Format("W:{0:F0} H:{1:F0}", Width, Height));
        }
    }

    public static class WallBuilder
    {
        /// <summary>
        /// Returns null for a null baseline or when either offset fails. When an offset yields
        /// several curves, only the first on each side is used.
        /// </summary>
        public static Brep CreateFromBaseline(Curve baseCurve, double width, double height)
        {
            if (baseCurve == null) return null;
            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            
            // Use sharp corners for polylines/lines, smooth for everything else
            CurveOffsetCornerStyle cornerStyle = 
                (baseCurve is LineCurve || baseCurve is PolylineCurve) ? 
                CurveOffsetCornerStyle.Sharp : 
                CurveOffsetCornerStyle.Smooth;
            
            // The positive and negative distances place the two sides on opposite sides of the
            // baseline in the world XY plane.
            Curve[] left = baseCurve.Offset(Plane.WorldXY, width / 2.0, tol, cornerStyle);
            Curve[] right = baseCurve.Offset(Plane.WorldXY, -width / 2.0, tol, cornerStyle);
            if (left == null || right == null || left.Length == 0 || right.Length == 0) return null;
            return CreateFromSides(left[0], right[0], height);
        }

        public static Brep CreateFromSides(Curve leftSide, Curve rightSide, double height)
        {
            if (leftSide == null || rightSide == null) return null;
            Curve c1 = leftSide.DuplicateCurve();
            Curve c2 = rightSide.DuplicateCurve();
            // The inputs are duplicated so the caller's curves stay untouched. The second side is
            // reversed when the start tangents point opposite ways, which keeps the loft from
            // twisting.
            if (c1.TangentAtStart.IsParallelTo(c2.TangentAtStart) == -1) c2.Reverse();
            Brep[] loft = Brep.CreateFromLoft(new List<Curve> { c1, c2 }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);
            if (loft == null || loft.Length == 0) return null;
            // Extrudes the first face of the loft straight up along Z by height. The true argument
            // caps the solid.
            return loft[0].Faces[0].CreateExtrusion(new Line(Point3d.Origin, Vector3d.ZAxis * height).ToNurbsCurve(), true);
        }
    }
}
