/*
 * Rhino command that draws a diagram arrow along a picked path and adds the resulting Brep pieces
 * to the document. RunCommand restores the last used settings from static fields and loops on a
 * GetPoint for the start point, where each option pick only rebuilds the prompt with the new
 * values. It then builds a fresh ArrowPolylineGetter for each further pick. That getter shares the
 * growing point list with the command and previews the arrow by calling
 * ArrowGenerator.CreateArrowGeometry with the cursor as a trial last point. The same generator
 * builds the final Breps once Enter ends the picking.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
namespace RenmeTor.Drafting
{
    public class rsDiagramArrow : Rhino.Commands.Command
    {
        /// <summary>
        /// Settings remembered between runs for the session; -1 marks a numeric setting that has
        /// not been set yet, so the defaults further down are used instead.
        /// </summary>
        static double _lastWidth = -1.0;
        static double _lastArrowScale = -1.0;
        static double _lastLineScale = -1.0;
        static ArrowheadStyle _lastArrowheadStyle = ArrowheadStyle.Triangle;
        static LineStyle _lastLineStyle = LineStyle.Continue;
        static ArrowLocation _lastLocation = ArrowLocation.End;
        static ArrowCurveType _lastCurveType = ArrowCurveType.Polyline;
        /// <summary>
        /// Model unit system at the last run, used to convert the stored width when the document
        /// units change; None means there has been no run yet.
        /// </summary>
        static UnitSystem _lastUnitSystem = UnitSystem.None;
        public rsDiagramArrow()
        {
            Instance = this;
        }
        public static rsDiagramArrow Instance { get; private set; }
        public override string EnglishName => "rsDiagramArrow";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // LanguageIdentifier is a numeric locale id; only a Chinese UI switches prompts and
            // option labels to Chinese text.
            var info = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            bool isZh = info.TwoLetterISOLanguageName == "zh";
            string start_of_Arrow = isZh ? "绘制箭头路径起点" : "Draw arrow path start point";
            string next_point_and_End = isZh ? "下一点 (按回车结束)" : "Next point (Press Enter to finish)";
            string opt1 = isZh ? "Location_位置" : "Location";
            string opt2 = isZh ? "PathType_路径" : "PathType";
            string opt3 = isZh ? "Arrowhead_前头样式" : "Arrowhead";
            string opt4 = isZh ? "LineStyle_线型" : "LineStyle";
            string opt5 = isZh ? "Width_宽度" : "Width";
            string opt6 = isZh ? "HeadSize_前头大小乘数" : "HeadSize";
            string opt7 = isZh ? "LineScale_线型比例" : "LineScale";

            // Picked list items are cast back to the enums by index, so each Chinese label array
            // must keep the order of its enum's members, as the English names from Enum.GetNames
            // already do.
            string[] LocationOptions = isZh ? new[] { "无", "起点", "终点", "两端" } : Enum.GetNames(typeof(ArrowLocation));
            string[] arrowCurvetypes = isZh ? new[] { "折线", "平滑" } : Enum.GetNames(typeof(ArrowCurveType));
            string[] arrowheadOptions = isZh ? new[] { "三角形", "开放V型" } : Enum.GetNames(typeof(ArrowheadStyle));
            string[] arrowlinestyles = isZh ? new[] { "实线", "虚线", "点划线", "中心线" } : Enum.GetNames(typeof(LineStyle));

            // Length of one meter in model units, so the first-run default width is 1 m whatever
            // the units are; in a millimeter model this gives 1000.
            double Mscale = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);
            UnitSystem currentSystem = RhinoDoc.ActiveDoc.ModelUnitSystem;
            // Only the width is an absolute length; head size and line scale are multipliers and
            // stay as they are. Example: width 0.5 saved in a meter model, now a centimeter model,
            // scale is 100 and the width becomes 50.
            if (_lastUnitSystem != UnitSystem.None && _lastUnitSystem != currentSystem)
            {
                double scale = RhinoMath.UnitScale(_lastUnitSystem, currentSystem);
                if (_lastWidth > 0)
                    _lastWidth *= scale;
                
            }
            _lastUnitSystem = currentSystem;

            List<Point3d> pts = new List<Point3d>();
            // First-use defaults: width 1 m, head size 3 times, line scale 1.
            double width = _lastWidth < 0 ? 1 * Mscale : _lastWidth;
            double arrowheadSizeScale = _lastArrowScale < 0 ? 3 : _lastArrowScale;
            double lineScale = _lastLineScale < 0 ? 1 : _lastLineScale;
            ArrowheadStyle Arrowheadstyle = _lastArrowheadStyle;
            LineStyle lineStyle = _lastLineStyle;
            ArrowLocation Arrowlocation = _lastLocation;
            ArrowCurveType curveType = _lastCurveType;
            // 第一阶段：获取起点
            GetPoint gp = new GetPoint();
            gp.SetCommandPrompt(start_of_Arrow);

            GetResult startResult;
            while (true)
            {
                // Options are cleared and added again each pass so the prompt shows the values
                // chosen so far; the OptionDouble objects are recreated with the current values
                // for the same reason.
                gp.ClearCommandOptions();
                int locationOptionIndex = gp.AddOptionList(opt1, LocationOptions, (int)Arrowlocation);
                int curveOptionIndex = gp.AddOptionList(opt2, arrowCurvetypes, (int)curveType);
                int headStyleOptionIndex = gp.AddOptionList(opt3, arrowheadOptions, (int)Arrowheadstyle);
                int lineStyleOptionIndex = gp.AddOptionList(opt4, arrowlinestyles, (int)lineStyle);
                OptionDouble optWidth = new OptionDouble(width);
                // Head size and line scale are limited to 0.01..100; width has no bounds here.
                OptionDouble optArrowScale = new OptionDouble(arrowheadSizeScale, 0.01, 100);
                OptionDouble optLineScale = new OptionDouble(lineScale, 0.01, 100);
                gp.AddOptionDouble(opt5, ref optWidth);
                gp.AddOptionDouble(opt6, ref optArrowScale);
                gp.AddOptionDouble(opt7, ref optLineScale);
                startResult = gp.Get();
                if (startResult == GetResult.Option)
                {
                    CommandLineOption opt = gp.Option();
                    if (opt.Index == locationOptionIndex)
                    {
                        Arrowlocation = (ArrowLocation)opt.CurrentListOptionIndex;
                    }
                    if (opt.Index == curveOptionIndex)
                    {
                        curveType = (ArrowCurveType)opt.CurrentListOptionIndex;
                    }
                    if (opt.Index == headStyleOptionIndex)
                    {
                        Arrowheadstyle = (ArrowheadStyle)opt.CurrentListOptionIndex;
                    }

                    if (opt.Index == lineStyleOptionIndex)
                    {
                        lineStyle = (LineStyle)opt.CurrentListOptionIndex;
                    }
                    // Numeric values are read on every option pick, since any of them may have
                    // changed, and all settings are saved at once so the next run starts from
                    // them.
                    width = optWidth.CurrentValue;
                    arrowheadSizeScale = optArrowScale.CurrentValue;
                    lineScale = optLineScale.CurrentValue;
                    // 保存到静态变量
                    _lastLocation = Arrowlocation;
                    _lastCurveType = curveType;
                    _lastArrowheadStyle = Arrowheadstyle;
                    _lastLineStyle = lineStyle;
                    _lastWidth = width;
                    _lastArrowScale = arrowheadSizeScale;
                    _lastLineScale = lineScale;
                    continue; // 继续获取起点
                }
                // Any result other than Option leaves the loop; only a picked point goes on, every
                // other result cancels the command.
                break;
            }


            if (startResult == GetResult.Point)
            {
                pts.Add(gp.Point());
            }
            else
                return Result.Cancel;

            // 连续获取箭头路径点
            while (true)
            {
                // A new getter is built each pass because it copies the settings into readonly
                // fields at construction, so after an option change the next pass previews the new
                // settings. The pts list itself is passed, so points added below show up in the
                // next preview.
                ArrowPolylineGetter pointGetter = new ArrowPolylineGetter(pts,width, arrowheadSizeScale, Arrowheadstyle, lineStyle, lineScale, Arrowlocation, curveType);

                pointGetter.SetCommandPrompt(next_point_and_End);
                pointGetter.SetBasePoint(pts.Last(), true);
                // Anchors the base point and the rubber-band line at the last picked point.
                pointGetter.DrawLineFromPoint(pts.Last(), true);
                pointGetter.AcceptNothing(true); // 允许回车结束

                int locationOptionIndex = pointGetter.AddOptionList(opt1, LocationOptions, (int)Arrowlocation);
                int curveOptionIndex = pointGetter.AddOptionList(opt2, arrowCurvetypes, (int)curveType);
                int headStyleOptionIndex = pointGetter.AddOptionList(opt3, arrowheadOptions, (int)Arrowheadstyle);
                int lineTypeOptionIndex = pointGetter.AddOptionList(opt4, arrowlinestyles, (int)lineStyle);
                OptionDouble optWidth = new OptionDouble(width);
                OptionDouble optArrowScale = new OptionDouble(arrowheadSizeScale, 0.01, 100);
                OptionDouble optLineScale = new OptionDouble(lineScale, 0.01, 100);
                pointGetter.AddOptionDouble(opt5, ref optWidth);
                pointGetter.AddOptionDouble(opt6, ref optArrowScale);
                pointGetter.AddOptionDouble(opt7, ref optLineScale);

                GetResult result = pointGetter.Get();
                // Numeric options are read after every Get, so a value typed at this prompt
                // carries into the next pick even when a point was returned; they reach the
                // statics only on an option pick.
                width = optWidth.CurrentValue;
                arrowheadSizeScale = optArrowScale.CurrentValue;
                lineScale = optLineScale.CurrentValue;
                if (result == GetResult.Option)
                {
                    CommandLineOption opt = pointGetter.Option();
                    if (opt.Index == locationOptionIndex)
                    {
                        Arrowlocation = (ArrowLocation)opt.CurrentListOptionIndex;
                        _lastLocation = Arrowlocation;
                    }
                    if (opt.Index == curveOptionIndex)
                    {
                        curveType = (ArrowCurveType)opt.CurrentListOptionIndex;
                        _lastCurveType = curveType;
                    }
                    if (opt.Index == headStyleOptionIndex)
                    {
                        Arrowheadstyle = (ArrowheadStyle)opt.CurrentListOptionIndex;
                        _lastArrowheadStyle = Arrowheadstyle;
                    }
                    if (opt.Index == lineTypeOptionIndex)
                    {
                        lineStyle = (LineStyle)opt.CurrentListOptionIndex;
                        _lastLineStyle = lineStyle;
                    }
                    _lastWidth = width;
                    _lastArrowScale = arrowheadSizeScale;
                    _lastLineScale = lineScale;
                    continue;
                }
                else if (result == GetResult.Nothing) // 回车结束
                {
                    break;
                }
                else if (result == GetResult.Cancel) // Esc 取消
                {
                    // Esc drops every picked point and adds nothing to the document.
                    return Result.Cancel;
                }
                else if (result == GetResult.Point)
                {
                    pts.Add(pointGetter.Point());
                }
                else
                {
                    // Any other result also ends picking but keeps the points for the arrow.
                    break;
                }

            }
            // A path needs at least two points; pressing Enter right after the start point ends
            // with Cancel.
            if (pts.Count > 1)
            {
                List<Brep> arrowGeometries = ArrowGenerator.CreateArrowGeometry(pts, width, arrowheadSizeScale, Arrowheadstyle, lineStyle, lineScale, Arrowlocation, curveType);
                // The group is created first, but objects are put into it only when more than one
                // Brep was added, so a one-piece arrow stays ungrouped.
                int groupIndex = doc.Groups.Add();
                List<Guid> objectGuids = new List<Guid>();
                foreach (var geom in arrowGeometries)
                {
                    Guid id = doc.Objects.AddBrep(geom);
                    // A Brep the document does not add returns Guid.Empty and is left out of the
                    // group.
                    if (id != Guid.Empty)
                        objectGuids.Add(id);
                }
                if (objectGuids.Count > 1)
                    doc.Groups.AddToGroup(groupIndex, objectGuids);
                doc.Views.Redraw();
                return Result.Success;
            }
            return Result.Cancel;
        }
    }

    /// <summary>
    /// Point getter that previews the whole arrow while the next point is picked, using settings
    /// fixed at construction.
    /// </summary>
    public class ArrowPolylineGetter : GetPoint
    {
        /// <summary>
        /// Same list the command appends to; it is only read here.
        /// </summary>
        private readonly List<Point3d> _existingPoints;
        private readonly double _width;
        private readonly double _scale;
        private readonly double _lineScale;
        private readonly ArrowheadStyle _arrowheadStyle;
        private readonly LineStyle _lineStyle;
        private readonly ArrowLocation _location;
        private readonly ArrowCurveType _curveType;

        public ArrowPolylineGetter(List<Point3d> existingPoints, double width, double scale, ArrowheadStyle headStyle, LineStyle lineStyle, double lineScale, ArrowLocation location, ArrowCurveType curveType)
        {
            _existingPoints = existingPoints;
            _width = width;
            _scale = scale;
            _lineScale = lineScale;
            _arrowheadStyle = headStyle;
            _lineStyle = lineStyle;
            _location = location;
            _curveType = curveType;

        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            // The cursor point is added to a copy, so the preview never changes the shared list.
            // With one picked point the copy has two and a two-point arrow is shown.
            var tempPoints = new List<Point3d>(_existingPoints);
            tempPoints.Add(e.CurrentPoint);

            // Guards an empty shared list, where the copy would hold only the cursor.
            if (tempPoints.Count < 2) return;

            var arrowGeometries = ArrowGenerator.CreateArrowGeometry(tempPoints, _width, _scale, _arrowheadStyle, _lineStyle, _lineScale, _location, _curveType);
            var displayMaterial = new DisplayMaterial(System.Drawing.Color.Gray);
            foreach (var geom in arrowGeometries)
            {
                e.Display.DrawBrepShaded(geom, displayMaterial);
                e.Display.DrawBrepWires(geom, System.Drawing.Color.Black,1);
            }
            // For smooth paths the picked points are also drawn as a light gray polyline, so they
            // stay visible beside the smoothed shape.
            if (_curveType == ArrowCurveType.Smooth)
            {
                e.Display.DrawPolyline(tempPoints, System.Drawing.Color.LightGray);
            }
            
            // Lets the base class draw its own feedback, such as the line from the base point set
            // by the command.
            base.OnDynamicDraw(e);
        }
    }
}
