/*
 * Places unit objects onto a set of single-face panel surfaces by morphing each unit from a chosen
 * base surface onto each panel's first surface. If the same object is picked for both unit types,
 * copies of it are morphed unchanged. Otherwise, attractor curves and a remap curve give one blend
 * value per panel. TweenBrep then builds a unit between type A and type B at that value, and the
 * result is morphed. Every morphed unit is added to the document, and one run's results are
 * gathered into a new group.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Morphs;
using Rhino.Input;
using Rhino.Input.Custom;
using Rs_Functions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace RenmeTor.TileNurbs
{
    public class rsTileQuadNurbsBlend : Rhino.Commands.Command
    {
        /// <summary>
        /// Opens the help page with whatever handler the operating system has registered for the
        /// address.
        /// </summary>
        protected override void OnHelp()
        {
            // 指定要打开的链接
            string url = "https://help.example/detail/26";
            OpenUrl(url);
        }
        private void OpenUrl(string url)
        {
            try
            {
                // With UseShellExecute set, the shell resolves the handler. Any exception is
                // printed to the command line instead of propagating.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
        public rsTileQuadNurbsBlend()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static rsTileQuadNurbsBlend Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "rsTileQuadNurbsBlend";


        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {



            // Read from the active document. This value is the tolerance for the blend values and
            // for joining tweened faces.
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            double angleTolerance = RhinoDoc.ActiveDoc.ModelAngleToleranceDegrees;

            // Returns the scale factor that will convert from modelUnits to documentUnits.
            double s_unitScale = RhinoMath.UnitScale(Rhino.UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);


            // Only a two-letter name of "zh" selects the Chinese texts. Every other language gets
            // the English ones.
            var culture = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            string languageName = culture.TwoLetterISOLanguageName;
            string cur_zn_prompt;
            string msgZhNoFaceSrf;
            string msgZhPickBaseSrf;
            string msgZhPickTypeA;
            string msgZhPickTypeB;
            string prompt;
            string prompt2;
            if (languageName == "zh")
            {
                cur_zn_prompt = "请选取基础嵌板单元曲面";
                msgZhNoFaceSrf = "未选中任何有效曲面";
                msgZhPickBaseSrf = "请选择流动基础面";
                msgZhPickTypeA = "请选择单元物件1";
                msgZhPickTypeB = "请选择单元物件2";
                prompt = "请选择干扰曲线";
                prompt2 = "请选择过渡映射曲线";
            }
            else
            {
                cur_zn_prompt = "Please select the panel srf to blend";
                msgZhNoFaceSrf = "No valid panel brep selected.";
                msgZhPickBaseSrf = "Please select base srf to flow";
                msgZhPickTypeA = "Please select the type A obj";
                msgZhPickTypeB = "Please select the type B obj";
                prompt = "Selecting attractor crvs";
                prompt2 = "Selecting remap crv";
            }

            List<Brep> srfList1 = new List<Brep>();


            // Preselection is disabled and group members can be picked together. The result of
            // GetMultiple is not tested here; instead, srfList1 ends up empty when nothing
            // qualifies.
            GetObject gs = new GetObject();
            gs.SetCommandPrompt(cur_zn_prompt);
            gs.GroupSelect = true;
            gs.DisablePreSelect();
            gs.GeometryFilter = ObjectType.Brep;
            gs.GetMultiple(1, 0);

            // Only breps with exactly one face become panels. Multi-face breps are ignored without
            // a message.
            for (int i = 0; i < gs.ObjectCount; i++)
            {
                Brep current_srf = gs.Object(i).Brep();
                //创建索引列表并添加满足条件的Brep
                if (current_srf.Faces.Count == 1)
                {
                    srfList1.Add(current_srf);
                }
            }

            if (srfList1.Count == 0)
            {
                RhinoApp.WriteLine(msgZhNoFaceSrf);
                return Rhino.Commands.Result.Failure;
            }





            GetObject gs2 = new GetObject();
            gs2.SetCommandPrompt(msgZhPickBaseSrf);
            gs2.GroupSelect = false;
            gs2.DisablePreSelect();
            gs2.GeometryFilter = ObjectType.Brep;
            // Exactly one base brep is picked. Its first surface is the morph source for every
            // panel.
            gs2.GetMultiple(1, 1);
            if (gs2.Result() != GetResult.Object)
                return Rhino.Commands.Result.Failure;
            Surface originSrf = gs2.Object(0).Brep().Surfaces[0];


            GetObject gs3 = new GetObject();
            gs3.SetCommandPrompt(msgZhPickTypeA);
            gs3.GroupSelect = false;
            gs3.DisablePreSelect();
            gs3.GeometryFilter = ObjectType.Brep;
            // Types A and B are each one brep. Their object ids are compared below to decide
            // between copying and blending.
            gs3.GetMultiple(1, 1);
            if (gs3.Result() != GetResult.Object)
                return Rhino.Commands.Result.Failure;
            Brep brepA = gs3.Object(0).Brep();
            Guid brepA_ID = gs3.Object(0).ObjectId;



            GetObject gs4 = new GetObject();
            gs4.SetCommandPrompt(msgZhPickTypeB);
            gs4.GroupSelect = false;
            gs4.DisablePreSelect();
            gs4.GeometryFilter = ObjectType.Brep;
            gs4.GetMultiple(1, 1);
            if (gs4.Result() != GetResult.Object)
                return Rhino.Commands.Result.Failure;
            Brep brepB = gs4.Object(0).Brep();
            Guid brepB_ID = gs4.Object(0).ObjectId;


            // Picking the same object for A and B skips the curve prompts and blending. Each panel
            // gets a copy of A morphed from the base surface onto the panel's first surface.
            if (brepA_ID == brepB_ID)
            {
                List<Guid> resultGuids = new List<Guid>();
                for (int i = 0; i < srfList1.Count; i++)
                {
                    SporphSpaceMorph BrepSrphSpaceMorph = new SporphSpaceMorph(originSrf, srfList1[i].Surfaces[0]);
                    Brep copy_brepBrep = brepA.DuplicateBrep();

                    
                    // Panels whose morph returns false are skipped, so the group may hold fewer
                    // breps than there are panels.
                    if (BrepSrphSpaceMorph.Morph(copy_brepBrep))
                    {
                        Guid new_guid = doc.Objects.Add(copy_brepBrep);
                        resultGuids.Add(new_guid);
                    }
                }
                // Groups this run's new objects so they can be selected as one.
                doc.Groups.Add(resultGuids);
            }
            else
            {
                List<Curve> attractors = new List<Curve>();
                using (GetObject gsCrv = new GetObject())
                {
                    gsCrv.SetCommandPrompt(prompt);
                    gsCrv.DisablePreSelect();
                    gsCrv.GeometryFilter = ObjectType.Curve;
                    // At least one attractor curve is required. Null curves are dropped from the
                    // list.
                    gsCrv.GetMultiple(1, 0);
                    if (gsCrv.Result() != GetResult.Object)
                        return Rhino.Commands.Result.Failure;
                    for (int i = 0; i < gsCrv.ObjectCount; i++)
                    {
                        Curve attractor = gsCrv.Object(i).Curve();
                        if (attractor != null)
                            attractors.Add(attractor);
                    }
                }
                Curve remapCurve = null;
                using (GetObject gsCrv = new GetObject())
                {
                    gsCrv.SetCommandPrompt(prompt2);
                    gsCrv.DisablePreSelect();
                    gsCrv.GeometryFilter = ObjectType.Curve;
                    // A single remap curve is picked, and together with the attractors it yields
                    // the per-panel values.
                    gsCrv.Get();
                    if (gsCrv.Result() != GetResult.Object)
                        return Rhino.Commands.Result.Failure;
                    remapCurve = gsCrv.Object(0).Curve();
                }

                // 3. 计算每个 srfList1 面上的 t 值
              List<double> tValues = Rs_Functions.Rs_Functions.attractorCrvRemapTVaule(attractors, remapCurve, srfList1, tolerance);


                // 4. 批量 TweenBrep 并映射
                List<Guid> resultGuids = new List<Guid>();
                // tValues[i] is used for srfList1[i], so the two lists share order. Fresh
                // duplicates are passed each time because TweenBrep resets the face domains of the
                // breps it receives.
                for (int i = 0; i < srfList1.Count; i++)
                {
                    SporphSpaceMorph BrepSrphSpaceMorph = new SporphSpaceMorph(originSrf, srfList1[i].Surfaces[0]);
                    Brep tweenBrep = TweenBrep(brepA.DuplicateBrep(), brepB.DuplicateBrep(), tValues[i], tolerance);
                    // If TweenBrep returns null, for example when A and B have different face
                    // counts, the command reports it and stops.
                    if (tweenBrep == null)
                    {
                        RhinoApp.WriteLine(languageName == "zh" ? "无法混合单元物件1和单元物件2" : "Unable to blend type A and type B objects.");
                        return Rhino.Commands.Result.Failure;
                    }
                    // A morph that returns false leaves that panel without a unit. The loop
                    // continues.
                    if (BrepSrphSpaceMorph.Morph(tweenBrep))
                    {
                       
                        Guid new_guid = doc.Objects.Add(tweenBrep);
                        resultGuids.Add(new_guid);
                    }
                }
                doc.Groups.Add(resultGuids);
            }

            return Rhino.Commands.Result.Success;

        }

        /// <summary>
        /// Builds a brep between A and B by pairing faces by index and blending 6 by 6 point grids
        /// sampled on each pair. Each face is rebuilt as a degree 3 NURBS surface, and the results
        /// are joined. Returns null on null input, unequal face counts or an empty join. It
        /// rewrites the domains of the input faces, so callers pass copies.
        /// </summary>
        public Brep TweenBrep(Brep brepA, Brep brepB, double t, double tol)
        {
            if (brepA == null || brepB == null)
                return null;
            if (brepA.Faces.Count != brepB.Faces.Count)
                return null;

            BrepFaceList facesA = brepA.Faces;
            BrepFaceList facesB = brepB.Faces;
            var resultBreps = new List<Brep>();

            for (int i = 0; i < facesA.Count; i++)
            {
                Surface surfA = facesA[i];
                Surface surfB = facesB[i];
                // Both faces of a pair get the same domains, so equal parameters land on
                // comparable places on each. The first direction spans 0 to 1 *
                // SysKernel.GeomoetryScale, and the second spans 0 to 1.
                surfA.SetDomain(0, new Interval(0, 1 * SysKernel.GeomoetryScale));
                surfA.SetDomain(1, new Interval(0, 1));
                surfB.SetDomain(0, new Interval(0, 1 * SysKernel.GeomoetryScale));
                surfB.SetDomain(1, new Interval(0, 1));

                // 在单张面上采样 6x6 网格点
                var points = new List<Point3d>();
                // u and v run from 0 to 5, giving parameters 0, 0.2, 0.4, 0.6, 0.8 and 1.0 in each
                // direction, for 36 points per face.
                for (int u = 0; u < 6; u++)
                {
                    for (int v = 0; v < 6; v++)
                    {
                        Point3d ptA = surfA.PointAt(u / 5.0, v / 5.0);
                        Point3d ptB = surfB.PointAt(u / 5.0, v / 5.0);
                        // Linear interpolation per coordinate: t = 0 gives A's point and t = 1
                        // gives B's. For example, with ptA.X = 0, ptB.X = 8 and t = 0.25, X = 0 +
                        // 8 × 0.25 = 2.
                        Point3d mid = new Point3d(
                            ptA.X + (ptB.X - ptA.X) * t,
                            ptA.Y + (ptB.Y - ptA.Y) * t,
                            ptA.Z + (ptB.Z - ptA.Z) * t
                        );
                        points.Add(mid);
                    }
                }
                // 用6x6控制点拟合曲面
                Brep srf = NurbsSurface.CreateFromPoints(points, 6, 6, 3, 3).ToBrep();
                if (srf != null)
                    resultBreps.Add(srf);
            }
            // Joined pieces are appended into one brep, so faces that don't join within tol are
            // kept. An empty join result gives null.
            var joinedBreps = Brep.JoinBreps(resultBreps, tol);
            if (joinedBreps == null || joinedBreps.Length == 0)
                return null;
            Brep joined = joinedBreps[0];
            for (int j = 1; j < joinedBreps.Length; j++)
                joined.Append(joinedBreps[j]);
            return joined;
        }
    }



}
