/*
 * Implements a Rhino command that turns picked curves into railing geometry in one of five styles.
 * RunCommand asks for curves along with height, spacing and style options, then writes the chosen
 * values back into static fields in metres so the next run starts from them. It then drops
 * geometry-identical duplicate curves using CurveGeometryComparer. For each curve it builds a
 * handrail slab by lofting two side offsets and thickening them through brepExtrude (or through
 * handrailGenerator for smaller rails). It adds posts, glass, wires or balusters as the style
 * needs, and puts each curve's new objects into one document group. OnHelp opens a help page
 * through the system shell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Eto.Forms;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;

namespace RenmeTor.Architectrue
{
    /// <summary>
    /// Rhino registers the command under EnglishName and all the work happens in RunCommand. The
    /// two public helpers read the tolerance from the active document rather than taking it as a
    /// parameter.
    /// </summary>
    public class rsRailing : Rhino.Commands.Command
    {
        /// <summary>
        /// Runs when help is requested for the command; it passes a fixed help address to OpenUrl.
        /// </summary>
        protected override void OnHelp()
        {
            string websiteUrl = "https://docs.example/detail/54";
            OpenUrl(websiteUrl);
        }

        /// <summary>
        /// Shell execute hands the address to the system's default handler. Any failure is caught
        /// and reported on the Rhino command line, so the command itself is not interrupted.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                var processInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(processInfo);
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }

        }

        /// <summary>
        /// rsRailing 构造方法
        /// </summary>
        public rsRailing()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }
        /// <summary>
        /// 获取此命令实例的唯一实例。
        /// </summary>
        public static rsRailing Instance { get; private set; }

        /// <summary>
        /// 获取命令的英文名称。
        /// </summary>
        public override string EnglishName => "rsRailing";

        //记录数据初始值
        public static double laseRailingHeight = 1.1;
        /// <summary>
        /// Height and spacing defaults are kept in metres. RunCommand multiplies them by scaleBack
        /// before prompting and divides them by it afterwards, so 2.5 is offered as 2500 in a
        /// millimetre model.
        /// </summary>
        public static double laseRailingSpacing = 2.5;
        /// <summary>
        /// This is an index into the five-entry style list in the prompt; values 0 to 4 select the
        /// branches in RunCommand.
        /// </summary>
        public static int laseRailingType = 0;

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double angleTolerance = RhinoDoc.ActiveDoc.ModelAngleToleranceDegrees;
            // This is the factor from metres to model units, for example 1000 in a millimetre
            // model. Every fixed dimension below is written in metres and multiplied by it.
            double scaleBack = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);

            string cmdText;
            string p1, p2, p3, p4, p5, p6, p7, p8;
            //语言
            System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            // Labels are Chinese when Rhino's interface language is Chinese and English otherwise.
            // p3 to p7 are the style names in list order, so their order must match the type
            // numbers tested further down.
            if (ci.TwoLetterISOLanguageName == "zh")
            {
                cmdText = "选择用以生成栏杆的基础线:";
                p1 = "栏杆高度";
                p2 = "栏杆间距";
                p3 = "玻璃栏杆1";
                p4 = "栅格栏杆1";
                p5 = "横网栏杆";
                p6 = "玻璃栏杆2";
                p7 = "栅格栏杆2";
                p8 = "栏杆类型";

            }
            else
            {
                cmdText = "Please select the baseline used to generate the railing";
                p1 = "Height";
                p2 = "Spacing";
                p3 = "GlassRailing01";
                p4 = "GridRailling01";
                p5 = "HorizontalRailing";
                p6 = "GlassRailing02";
                p7 = "GridRailling02";
                p8 = "RailingType";
            }
            //settings
            var height = laseRailingHeight * scaleBack;
            var spacing = laseRailingSpacing * scaleBack;
            List<Rhino.DocObjects.ObjRef> crvRefs = new List<ObjRef>();
            var type = laseRailingType;
            GetObject go = new GetObject();
            go.SetCommandPrompt(cmdText);
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;

            // The true flag with 0.01 sets a lower bound, so neither value can be entered below
            // 0.01 model units. This also keeps spacing above zero for the divisions later.
            var getHeight = new OptionDouble(height, true, 0.01);
            var getSpacing = new OptionDouble(spacing, true, 0.01);
            var rlingOption = new string[]
            {
                p3, p4, p5, p6, p7
            };

            go.AddOptionDouble(p1, ref getHeight);
            go.AddOptionDouble(p2, ref getSpacing);

            // AddOptionList returns the option's index; the loop compares it with OptionIndex to
            // tell when the style list was the option clicked.
            var rlingType = go.AddOptionList(p8, rlingOption, type);
            go.GroupSelect = true;
            go.SubObjectSelect = false;
            // Together with the next two settings, this keeps preselected curves selected while
            // the prompt runs, which is why they are deselected by hand after the loop.
            go.EnableClearObjectsOnEntry(false);
            go.EnableUnselectObjectsOnExit(false);
            go.DeselectAllBeforePostSelect = false;
            bool bHavePreselectedObjects = false;
            // The loop repeats until curves are picked. An option click updates type and asks
            // again, and any result other than an option or objects cancels the command. crvRefs
            // gathers references across passes, so the same curve can be listed more than once;
            // the Distinct step after the loop removes such repeats.
            while (true)
            {
                // The arguments (1, 0) require at least one curve and set no upper limit.
                GetResult rc = go.GetMultiple(1, 0);

                if (rc == Rhino.Input.GetResult.Option)
                {
                    go.EnablePreSelect(false, true);
                    if (go.OptionIndex() == rlingType)
                    {
                        type = go.Option().CurrentListOptionIndex;
                    }
                    continue;
                }
                else if (rc != Rhino.Input.GetResult.Object)
                {
                    return Rhino.Commands.Result.Cancel;
                }
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    crvRefs.Add(go.Object(i));

                }
                if (go.ObjectsWerePreselected)
                {
                    bHavePreselectedObjects = true;
                    // When the pick came from preselection, preselection is switched off and the
                    // prompt shown once more, so the next GetMultiple call does not return at once
                    // on the same preselected set.
                    go.EnablePreSelect(false, true);
                    continue;
                }
                break;
            }
            if (go.CommandResult() != Rhino.Commands.Result.Success)
            {
                go.EnablePreSelect(false, true);
                return go.CommandResult();
            }

            // Curves left selected by the prompt settings are deselected here and the views
            // redrawn.
            if (bHavePreselectedObjects)
            {
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    RhinoObject rhinoObject = go.Object(i).Object();
                    if (rhinoObject != null)
                        rhinoObject.Select(false);
                }
                doc.Views.Redraw();
            }
            height = getHeight.CurrentValue;
            spacing = getSpacing.CurrentValue;
            RhinoApp.WriteLine("list={0}", type);

            // The values are stored back in metres, so a later run in a document with other units
            // starts from the same physical size.
            laseRailingHeight = height / scaleBack;
            laseRailingSpacing = spacing / scaleBack;
            laseRailingType = type;

            //记录曲线信息
            List<Rhino.Geometry.Curve> crvs = new List<Rhino.Geometry.Curve>();
            foreach (var crvRef in crvRefs)
            {
                Rhino.Geometry.Curve curve = crvRef.Curve();
                if (curve != null)
                {
                    crvs.Add(curve);
                }
            }
            // Curves with identical geometry according to CurveGeometryComparer are reduced to
            // one, so a curve listed twice yields only one railing.
            crvs = crvs.Distinct(new CurveGeometryComparer()).ToList();


            //按照材质名称获取玻璃材质如果没有则创建一个
            Rhino.Render.RenderMaterial glassMat = doc.RenderMaterials.FirstOrDefault(mat => mat.Name == "RailingGlass");

            // The glass material is looked up by name and created only if it is absent. Later runs
            // reuse the existing material, so any edits made to it in the document carry over.
            if (glassMat == null)
            {
                Material innerMaterial = new Material();
                innerMaterial.Name = "RailingGlass";
                innerMaterial.DiffuseColor = System.Drawing.Color.White;
                innerMaterial.SpecularColor = System.Drawing.Color.White;
                innerMaterial.Transparency = 0.75;
                // A basic material with white diffuse and specular colours and 0.75 transparency
                // is wrapped as a render material, which is then added to the document's material
                // list.
                glassMat = Rhino.Render.RenderMaterial.CreateBasicMaterial(innerMaterial, doc);
                doc.RenderMaterials.Add(glassMat);
            }

            //参数生成
            double glassRaiingThickness = 0.05 * scaleBack;
            double glassRailingSpacing = 0.03 * scaleBack;
            double barRailingThickness = 0.03 * scaleBack;
            double barRailingSpacing = 0.015 * scaleBack;

            // Style 0 builds a glass wall from the curve up to the handrail underside, then the
            // handrail, then posts at the chosen spacing.
            if (type == 0)
            {
                //生成玻璃栏杆
                foreach (var crv in crvs)
                {
                    List<Guid> guids = new List<Guid>();
                    //生成基座
                    Rhino.Geometry.Brep baseBrep = Rhino.Geometry.Surface.CreateExtrusion(crv, Rhino.Geometry.Vector3d.ZAxis * (height - barRailingThickness)).ToBrep();
                    Guid baseId = doc.Objects.AddBrep(baseBrep);
                    var baseObj = doc.Objects.FindId(baseId);
                    baseObj.RenderMaterial = glassMat;
                    baseObj.CommitChanges();
                    guids.Add(baseId);
                    //生成扶手
                    //1.延长
                    Curve crvExtended = null;
                    // Open curves are lengthened smoothly at both ends so the handrail overhangs
                    // the end posts. Closed curves have no ends and are used as they are.
                    if (!crv.IsClosed)
                    {
                        crvExtended = crv.Extend(CurveEnd.Both, glassRaiingThickness, CurveExtensionStyle.Smooth);
                    }
                    else
                    {
                        crvExtended = crv;
                    }

                    //2.偏移
                    Curve topCrv = crvExtended.Offset(Plane.WorldXY, glassRailingSpacing, tolerance, CurveOffsetCornerStyle.Sharp)[0];
                    Curve botCrv = crvExtended.Offset(Plane.WorldXY, -glassRailingSpacing, tolerance, CurveOffsetCornerStyle.Sharp)[0];
                    //3.生成跨面
                    Rhino.Geometry.Brep gPane = Rhino.Geometry.Brep.CreateFromLoft(new List<Rhino.Geometry.Curve>
                    {
                        topCrv,botCrv
                    }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                    //4.生成扶手面板
                    Rhino.Geometry.Brep pane = brepExtrude(gPane, -barRailingThickness * Vector3d.ZAxis);
                    pane.Transform(Transform.Translation(Vector3d.ZAxis * height));

                    Guid panelId = doc.Objects.AddBrep(pane);
                    guids.Add(panelId);

                    //生成格栅
                    //1.根据间距抽取点
                    int dividedNum = Math.Max(1, (int)(crv.GetLength() / spacing));
                    foreach (var tt in crv.DivideByCount(dividedNum, true))
                    {
                        Point3d pt = crv.PointAt(tt);
                        Vector3d xAxis = crv.TangentAt(tt);
                        // The tangent is flattened onto XY so posts stand vertical even on sloped
                        // curves. The y axis is that flattened tangent turned 90 degrees about the
                        // world Z axis.
                        xAxis.Transform(Transform.PlanarProjection(Plane.WorldXY));
                        Vector3d yAxis = Vector3d.Zero;
                        yAxis = xAxis;
                        yAxis.Transform(Transform.Rotation(Math.PI / 2, Point3d.Origin));
                        Plane bP = new Plane(pt, xAxis, yAxis);
                        // A square of half-width barRailingSpacing, centred on the point in that
                        // plane, is extruded upward along the plane normal as a capped solid that
                        // ends at the handrail underside.
                        Rectangle3d rec = new Rectangle3d(bP, new Interval(-barRailingSpacing, barRailingSpacing), new Interval(-barRailingSpacing, barRailingSpacing));
                        Extrusion extrusion = Extrusion.Create(rec.ToNurbsCurve(), height - barRailingThickness, true);
                        Guid id = doc.Objects.AddExtrusion(extrusion);
                        guids.Add(id);
                    }
                    // Each curve's objects become one group, so the whole railing selects and
                    // moves as a unit.
                    doc.Groups.Add(guids);
                }
            }
            else if (type == 1)
            {
                //生成栅格栏杆
                foreach (var crv in crvs)
                {
                    // Style 1 uses the style 0 handrail and post shape without the glass.
                    List<Guid> guids = new List<Guid>();
                    //生成扶手
                    //1.延长
                    Curve crvExtended = null;
                    if (!crv.IsClosed)
                    {
                        crvExtended = crv.Extend(CurveEnd.Both, glassRaiingThickness, CurveExtensionStyle.Smooth);
                    }
                    else
                    {
                        crvExtended = crv;
                    }

                    //2.偏移
                    Curve topCrv = crvExtended.Offset(Plane.WorldXY, glassRailingSpacing, tolerance, CurveOffsetCornerStyle.Sharp)[0];
                    Curve botCrv = crvExtended.Offset(Plane.WorldXY, -glassRailingSpacing, tolerance, CurveOffsetCornerStyle.Sharp)[0];
                    //3.生成跨面
                    Rhino.Geometry.Brep gPane = Rhino.Geometry.Brep.CreateFromLoft(new List<Rhino.Geometry.Curve>
                    {
                        topCrv,botCrv
                    }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                    //4.生成扶手面板
                    Rhino.Geometry.Brep pane = brepExtrude(gPane, -barRailingThickness * Vector3d.ZAxis);

                    pane.Transform(Transform.Translation(Vector3d.ZAxis * height));

                    Guid panelId = doc.Objects.AddBrep(pane);
                    guids.Add(panelId);

                    //生成格栅
                    //1.根据间距抽取点
                    int divid = Math.Max(1, (int)(crv.GetLength() / spacing));
                    // Twenty times the segment count turns posts into dense balusters. For
                    // example, a 10 m curve at 2.5 m spacing gives 80 segments, or 81 bars about
                    // 0.125 m apart.
                    foreach (var tt in crv.DivideByCount(divid * 20, true))
                    {
                        Point3d pt = crv.PointAt(tt);
                        Vector3d xAxis = crv.TangentAt(tt);
                        xAxis.Transform(Transform.PlanarProjection(Plane.WorldXY));

                        Vector3d yAxis = Vector3d.Zero;
                        yAxis = xAxis;
                        yAxis.Transform(Transform.Rotation(Math.PI / 2, Point3d.Origin));
                        Plane bP = new Plane(pt, xAxis, yAxis);
                        Rectangle3d rec = new Rectangle3d(bP, new Interval(-barRailingSpacing, barRailingSpacing), new Interval(-barRailingSpacing, barRailingSpacing));
                        Extrusion extrusion = Extrusion.Create(rec.ToNurbsCurve(), height - barRailingThickness, true);
                        Guid id = doc.Objects.AddExtrusion(extrusion);
                        guids.Add(id);
                    }
                    doc.Groups.Add(guids);
                }
            }
            else if (type == 2)
            {
                //生成横网栏杆
                foreach (var crv in crvs)
                {
                    // Style 2 builds the handrail and posts exactly as in style 0, then adds
                    // horizontal wires between them.
                    List<Guid> guids = new List<Guid>();
                    //生成扶手
                    //1.延长
                    Curve crvExtended = null;
                    if (!crv.IsClosed)
                    {
                        crvExtended = crv.Extend(CurveEnd.Both, glassRaiingThickness, CurveExtensionStyle.Smooth);
                    }
                    else
                    {
                        crvExtended = crv;
                    }

                    //2.偏移
                    Curve topCrv = crvExtended.Offset(Plane.WorldXY, glassRailingSpacing, tolerance, CurveOffsetCornerStyle.Sharp)[0];
                    Curve botCrv = crvExtended.Offset(Plane.WorldXY, -glassRailingSpacing, tolerance, CurveOffsetCornerStyle.Sharp)[0];
                    //3.生成跨面
                    Rhino.Geometry.Brep gPane = Rhino.Geometry.Brep.CreateFromLoft(new List<Rhino.Geometry.Curve>
                    {
                        topCrv,botCrv
                    }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                    //4.生成扶手面板
                    Rhino.Geometry.Brep pane = brepExtrude(gPane, -barRailingThickness * Vector3d.ZAxis);

                    pane.Transform(Transform.Translation(Vector3d.ZAxis * height));

                    Guid panelId = doc.Objects.AddBrep(pane);
                    guids.Add(panelId);

                    //生成格栅
                    //1.根据间距抽取点
                    int divide = Math.Max(1, (int)(crv.GetLength() / spacing));
                    foreach (var tt in crv.DivideByCount(divide, true))
                    {
                        Point3d pt = crv.PointAt(tt);
                        Vector3d xAxis = crv.TangentAt(tt);
                        xAxis.Transform(Transform.PlanarProjection(Plane.WorldXY));

                        Vector3d yAxis = Vector3d.Zero;
                        yAxis = xAxis;
                        yAxis.Transform(Transform.Rotation(Math.PI / 2, Point3d.Origin));
                        Plane bP = new Plane(pt, xAxis, yAxis);
                        Rectangle3d rec = new Rectangle3d(bP, new Interval(-barRailingSpacing, barRailingSpacing), new Interval(-barRailingSpacing, barRailingSpacing));
                        Extrusion extrusion = Extrusion.Create(rec.ToNurbsCurve(), height - barRailingThickness, true);
                        Guid id = doc.Objects.AddExtrusion(extrusion);
                        guids.Add(id);
                    }
                    crv.DuplicateCurve();
                    {
                        // The wire count uses a 0.1 m step: height in metres divided by 0.1,
                        // rounded down. At 1.0 m, num is 10 and i runs from 2 to 8, placing seven
                        // wires at 0.2 to 0.8 m.
                        int num = (int)Math.Floor(height / 0.1 / scaleBack);

                        for (int i = 2; i < num - 1; i++)
                        {
                            Rhino.Geometry.Curve offsetCrv = crv.DuplicateCurve();

                            // Each wire follows a copy of the base curve moved straight up; the
                            // picked curve itself is not transformed.
                            offsetCrv.Transform(Transform.Translation(Vector3d.ZAxis * (height / num) * i));

                            // Each wire is an uncapped pipe of radius 0.005 m around the raised
                            // copy, and only the first pipe returned is kept.
                            Brep circle = Rhino.Geometry.Brep.CreatePipe(offsetCrv.ToNurbsCurve(), 0.005 * scaleBack, false, PipeCapMode.None, false, tolerance, 0.1)[0];

                            Guid cirId = doc.Objects.AddBrep(circle);
                            guids.Add(cirId);
                        }
                    }

                    doc.Groups.Add(guids);
                }
            }
            else if (type == 3)
            {
                //生成玻璃栏杆
                foreach (var crv in crvs)
                {
                    // Style 3 shifts the handrail 0.1 m to one side of the curve and fills each
                    // span between division points with its own glass pane.
                    List<Guid> guids = new List<Guid>();
                    //生成扶手
                    Curve crvExtended = null;
                    if (!crv.IsClosed)
                    {
                        crvExtended = crv.Extend(CurveEnd.Both, glassRaiingThickness * 0.0, CurveExtensionStyle.Smooth);
                    }
                    else
                    {
                        crvExtended = crv;
                    }

                    //2.偏移
                    Curve botCrv = crvExtended.Offset(Plane.WorldXY, 0.1 * scaleBack, tolerance, CurveOffsetCornerStyle.Sharp)[0];
                    Curve topCrv = botCrv.Offset(Plane.WorldXY, glassRailingSpacing, tolerance, CurveOffsetCornerStyle.Sharp)[0];
                    Curve botCrv1 = botCrv.Offset(Plane.WorldXY, -glassRailingSpacing, tolerance, CurveOffsetCornerStyle.Sharp)[0];
                    //3.生成跨面
                    Rhino.Geometry.Brep gPane = Rhino.Geometry.Brep.CreateFromLoft(new List<Rhino.Geometry.Curve>
                    {
                        topCrv,botCrv1
                    }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                    //4.生成扶手面板
                    Rhino.Geometry.Brep pane = brepExtrude(gPane, -barRailingThickness * Vector3d.ZAxis);
                    pane.Transform(Transform.Translation(Vector3d.ZAxis * height));

                    Guid panelId = doc.Objects.AddBrep(pane);
                    guids.Add(panelId);

                    //生成玻璃
                    //1.根据间距分段
                    int divid = Math.Max(1, (int)(crv.GetLength() / spacing));
                    // The curve is cut at the division parameters into one piece per span. If
                    // Split returns null, the whole curve becomes a single pane.
                    double[] vals = crv.DivideByCount(divid, true);
                    Curve[] curves = crv.Split(vals) ?? new Curve[] { crv };
                    foreach (var c in curves)
                    {
                        var m = c.PointAtLength(0.01 * scaleBack);
                        var m1 = c.PointAtLength(c.GetLength() - 0.01 * scaleBack);
                        // Each piece is trimmed 0.003 m at both ends, which leaves a small gap
                        // between neighbouring panes. It is then extruded up by 1.2 times the
                        // handrail underside height; at 1.1 m that is 1.284 m.
                        Rhino.Geometry.Brep pane1 = Rhino.Geometry.Surface.CreateExtrusion(c.Trim(CurveEnd.Both, 0.003 * scaleBack), Rhino.Geometry.Vector3d.ZAxis * 1.2 * (height - barRailingThickness)).ToBrep();
                        Guid panelId1 = doc.Objects.AddBrep(pane1);
                        var obj = doc.Objects.FindId(panelId1);
                        obj.RenderMaterial = glassMat;
                        obj.CommitChanges();
                        guids.Add(panelId1);

                    }

                    doc.Groups.Add(guids);

                }
            }
            else if (type == 4)
            {
                foreach (var crv in crvs)
                {
                    // Style 4 adds a top handrail, two smaller rails at 0.2 and 0.8 of the height,
                    // posts at the chosen spacing, and sixteen short balusters per span between
                    // the rails.
                    List<Guid> guids = new List<Guid>();
                    //生成扶手
                    Curve crvExtended = null;
                    if (!crv.IsClosed)
                    {
                        crvExtended = crv.Extend(CurveEnd.Both, glassRaiingThickness, CurveExtensionStyle.Smooth);
                    }
                    else
                    {
                        crvExtended = crv;
                    }

                    //2.偏移
                    Curve topCrv = crvExtended.Offset(Plane.WorldXY, glassRailingSpacing, tolerance, CurveOffsetCornerStyle.Sharp)[0];
                    Curve topCrv1 = crvExtended.Offset(Plane.WorldXY, -glassRailingSpacing, tolerance, CurveOffsetCornerStyle.Sharp)[0];
                    //3.生成跨面
                    Rhino.Geometry.Brep gPane = Rhino.Geometry.Brep.CreateFromLoft(new List<Rhino.Geometry.Curve>
                    {
                        topCrv,topCrv1
                    }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                    //4.生成扶手面板
                    Rhino.Geometry.Brep pane = brepExtrude(gPane, -barRailingThickness * Vector3d.ZAxis);
                    pane.Transform(Transform.Translation(Vector3d.ZAxis * height));

                    Guid panelId = doc.Objects.AddBrep(pane);
                    guids.Add(panelId);

                    //上下层扶手

                    var topCrv2 = crv.DuplicateCurve();
                    // Despite their names, topCrv2 sits at 0.2 of the height and botCrv2 at 0.8;
                    // both are raised copies of the picked curve.
                    topCrv2.Transform(Transform.Translation(Vector3d.ZAxis * height * 0.2));
                    var botCrv2 = crv.DuplicateCurve();
                    botCrv2.Transform(Transform.Translation(Vector3d.ZAxis * height * 0.8));


                    // These rails extend 0.0135 m to each side, so they are 0.027 wide, and are
                    // 0.03 thick. handrailGenerator extrudes downward, so each rail's top lies at
                    // its curve's level.
                    var handrail1 = handrailGenerator(topCrv2, barRailingSpacing * 0.9, barRailingThickness);
                    var handrail2 = handrailGenerator(botCrv2, barRailingSpacing * 0.9, barRailingThickness);

                    Guid handrail_obj1 = doc.Objects.AddBrep(handrail1);
                    Guid handrail_obj2 = doc.Objects.AddBrep(handrail2);
                    guids.Add(handrail_obj1);
                    guids.Add(handrail_obj2);

                    //生成格栅
                    //1.根据间距抽取点
                    int divid = Math.Max(1, (int)(crv.GetLength() / spacing));
                    // vals is kept because topCrv2 is a moved copy of crv, so the same parameters
                    // later mark the same spans on it for splitting.
                    double[] vals = crv.DivideByCount(divid, true);
                    foreach (var tt in vals)
                    {
                        Point3d pt = crv.PointAt(tt);
                        Vector3d xAxis = crv.TangentAt(tt);
                        xAxis.Transform(Transform.PlanarProjection(Plane.WorldXY));

                        Vector3d yAxis = Vector3d.Zero;
                        yAxis = xAxis;
                        yAxis.Transform(Transform.Rotation(Math.PI / 2, Point3d.Origin));
                        Plane bP = new Plane(pt, xAxis, yAxis);
                        Rectangle3d rec = new Rectangle3d(bP, new Interval(-barRailingSpacing, barRailingSpacing), new Interval(-barRailingSpacing, barRailingSpacing));
                        Extrusion extrusion = Extrusion.Create(rec.ToNurbsCurve(), height - barRailingThickness, true);
                        Guid id = doc.Objects.AddExtrusion(extrusion);
                        guids.Add(id);

                    }

                    Curve[] splitCrv = topCrv2.Split(vals) ?? new Curve[] { topCrv2 };
                    foreach (var curve in splitCrv)
                    {
                        // Passing false leaves out both ends, so 16 segments give 15 inner points
                        // per span and the balusters stay clear of the posts.
                        foreach (var t1 in curve.DivideByCount(16, false))
                        {
                            Point3d pt = curve.PointAt(t1);
                            Vector3d xAxis = crv.TangentAt(t1);
                            xAxis.Transform(Transform.PlanarProjection(Plane.WorldXY));

                            Vector3d yAxis = Vector3d.Zero;

                            yAxis = xAxis;
                            yAxis.Transform(Transform.Rotation(Math.PI / 2, Point3d.Origin));
                            Plane bP = new Plane(pt, xAxis, yAxis);
                            Rectangle3d rec = new Rectangle3d(bP, new Interval(-barRailingSpacing * 0.9, barRailingSpacing * 0.9), new Interval(-barRailingSpacing * 0.9, barRailingSpacing * 0.9));
                            // Balusters start at the lower rail's top, 0.2 of the height, and rise
                            // by 0.6 of the height minus the rail thickness. Their tops therefore
                            // meet the underside of the upper rail at 0.8.
                            Extrusion extrusion = Extrusion.Create(rec.ToNurbsCurve(), height * 0.6 - barRailingThickness, true);
                            Guid id = doc.Objects.AddExtrusion(extrusion);
                            guids.Add(id);
                        }
                    }

                    doc.Groups.Add(guids);

                }
            }
            // Success is returned for every type value; a value outside 0 to 4 simply adds
            // nothing.
            return Rhino.Commands.Result.Success;

        }

        //brep生成方法
        public Brep brepExtrude(Rhino.Geometry.Brep b, Rhino.Geometry.Vector3d v)
        {
            var breplist = new List<Rhino.Geometry.Brep>();
            // The strip's naked edges are joined into outline loops, and each loop is extruded
            // along v to form a side wall.
            var crvs = Rhino.Geometry.Curve.JoinCurves(b.DuplicateNakedEdgeCurves(true, true));
            foreach (var item in crvs)
            {
                var brep = Rhino.Geometry.Surface.CreateExtrusion(item, v).ToBrep();
                breplist.Add(brep);
            }
            // The original strip and a copy moved by v close the top and bottom. JoinBreps then
            // sews all the parts together, and only its first result is returned.
            var newBrep = b.DuplicateBrep();
            newBrep.Transform(Transform.Translation(v));
            breplist.Add(b);
            breplist.Add(newBrep);
            return Rhino.Geometry.Brep.JoinBreps(breplist, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)[0];
        }
        //扶手创建方法
        public Brep handrailGenerator(Curve c, double handrailWidth, double handrailHeight)
        {
            // This builds a rail the same way as the handrail blocks in RunCommand. It offsets by
            // plus and minus handrailWidth in XY, lofts the two edges into a strip at the curve's
            // level, then thickens it downward by handrailHeight, so handrailWidth is a
            // half-width.
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            //1.偏移
            Curve topCrv = c.Offset(Plane.WorldXY, handrailWidth, tolerance, CurveOffsetCornerStyle.Sharp)[0];
            Curve botCrv = c.Offset(Plane.WorldXY, -handrailWidth, tolerance, CurveOffsetCornerStyle.Sharp)[0];
            //2.生成跨面
            Rhino.Geometry.Brep gPane = Rhino.Geometry.Brep.CreateFromLoft(new List<Rhino.Geometry.Curve>
                    {
                        topCrv,botCrv
                    }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
            //3.生成扶手
            return brepExtrude(gPane, -handrailHeight * Vector3d.ZAxis);
        }


    }

    /// <summary>
    /// Distinct in RunCommand uses this comparer to drop curves whose geometry is identical.
    /// </summary>
    internal class CurveGeometryComparer : IEqualityComparer<Curve>
    {
        public bool Equals(Curve x, Curve y)
        {
            if (Object.ReferenceEquals(x, y))
                return true;

            // 如果其中一个对象为 null，则它们不相等
            if (x is null || y is null)
                return false;

            // 使用 Rhino.Geometry.GeometryBase.GeometryEquals 方法比较
            return Rhino.Geometry.GeometryBase.GeometryEquals(x, y);
        }

        /// <summary>
        /// Curves that are equal by GeometryEquals have the same length and therefore the same
        /// hash, which Distinct needs before it calls Equals. Different curves of equal length just
        /// share a bucket.
        /// </summary>
        public int GetHashCode(Curve obj)
        {
            // 使用曲线长度的哈希码
            return obj.GetLength().GetHashCode();
        }
    }
}
