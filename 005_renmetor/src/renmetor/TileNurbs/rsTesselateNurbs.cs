/*
 * Lays a panel pattern over one picked surface. The user chooses U and V cell counts and one of
 * seven layouts, and RunCommand builds flat panels on a grid of one-meter cells in the world XY
 * plane. Each panel is then carried onto the surface, either by a SporphSpaceMorph from a
 * reference rectangle numU by numV cells (1.5 * numU wide for hexagons) or, in the triangle
 * layout, by mapping each vertex through normalized surface parameters. On surfaces closed in U or
 * V, several layouts leave out the edge pieces and instead shift one column or row of panels
 * across the seam, morphing them onto a copy of the surface whose seam was moved to the middle of
 * its domain. The static counts persist between runs, the shared Random feeds both random helpers,
 * and RunCommand is the caller of the helper methods shown here.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Morphs;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using System.Globalization;
using Rc = Rhino.Commands;
using NPM = Rhino.ApplicationSettings.AppearanceSettings;


namespace RenmeTor.TileNurbs
{
    /// <summary>
    /// A Rhino command whose work all happens in RunCommand; results are added straight to the
    /// given document, and the two static counts carry the last chosen division numbers from one
    /// run to the next.
    /// </summary>
    public class rsTesselateNurbs : Command
    {
        /// <summary>
        /// Defaults for the U and V option prompts; RunCommand overwrites both once a single
        /// surface has been accepted, so the next run offers the same counts.
        /// </summary>
        public static int lastUDivNum = 10;
        public static int lastVDivNum = 10;

        /// <summary>
        /// One generator for every random value, so values drawn in quick succession differ.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// Opens the command's help page through OpenUrl; a failure is reported on the command line
        /// rather than thrown.
        /// </summary>
        protected override void OnHelp()
        {
            string helpUrl = "https://www.tilehelp.example/detail/12";
            OpenUrl(helpUrl);
        }

        /// <summary>
        /// 打开URL链接的辅助方法
        /// </summary>
        private void OpenUrl(string url)
        {
            // UseShellExecute = true hands the address to the operating system's default handler
            // instead of treating it as an executable path; any exception from the launch is
            // caught and only its message is printed.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"无法打开帮助文档: {ex.Message}");
            }
        }


        public rsTesselateNurbs()
        {
            // Each construction replaces Instance, so it refers to the most recently created
            // command object.
            Instance = this;
        }

        ///<summary>The only instance of the rsTesselateNurbs command.</summary>
        public static rsTesselateNurbs Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "rsTesselateNurbs"; }
        }


        /// <summary>
        /// Runs in three stages: pick one surface together with U and V counts, pick a layout by
        /// option index, then build that layout's panels and morph them into doc. Early returns
        /// happen on a cancelled pick or a rejected surface; otherwise it returns Success,
        /// including when the chosen index matches no branch and nothing is added.
        /// </summary>
        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // docTol is the edge tolerance for every Brep built below. unitScale, computed next,
            // is the factor from meters to the model unit, for example 1000 in a millimeter model,
            // so one grid cell is one meter in model units.
            var docTol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            var docAngTol = RhinoDoc.ActiveDoc.ModelAngleToleranceDegrees;

            //convert the unit sytem
            var unitScale = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);


            string PickBaseSrfPrompt;
            string UDivideNumPrompt;
            string VDivideNumPrompt;
            string KeySrfErrorMsg0;
            string KeySrfErrorMsg1;
            string TesselationTypePrompt;
            string QuadPanelsPrompt;
            string DiamondPanelsPrompt;
            string TrianglePanelsPrompt;
            string RandomQuadPanelsPrompt;
            string SkewedQuadsPrompt;
            string HexagonCellsPrompt;
            string StaggeredQuadPrompt;



            // LanguageIdentifier is turned into a CultureInfo; when its two-letter ISO name is zh
            // the Chinese prompt and option texts are used, otherwise the English ones. Only the
            // label text changes: the AddOption calls below keep one order in both languages, and
            // that order is what selOptIndex is tested against.
            if (new System.Globalization.CultureInfo(
                  Rhino.
                    ApplicationSettings.
                    AppearanceSettings.
                    LanguageIdentifier).TwoLetterISOLanguageName == "zh")
            {
                PickBaseSrfPrompt = "请选择基础面";
                UDivideNumPrompt = "U方向等分数";
                VDivideNumPrompt = "V方向等分数";
                KeySrfErrorMsg1 = "您拾取的是多重曲面，请拾取单一曲面";
                KeySrfErrorMsg0 = "没有有效曲面被选中";
                TesselationTypePrompt = "划分方式";
                QuadPanelsPrompt = "矩形";

                DiamondPanelsPrompt = "菱形";
                TrianglePanelsPrompt = "三角形";
                RandomQuadPanelsPrompt = "随机矩形";
                SkewedQuadsPrompt = "斜矩形";
                HexagonCellsPrompt = "六边形";
                StaggeredQuadPrompt = "错缝砖";

            }
            else {
                PickBaseSrfPrompt = "Please select the base srf to generate curtain";
                UDivideNumPrompt = "UDivideNum";
                VDivideNumPrompt = "VDivideNum";
                KeySrfErrorMsg1 = "You have picked a polysrf; please select a single surface.";
                KeySrfErrorMsg0 = "No valid surface selected.";
                TesselationTypePrompt = "TesselationType";
                QuadPanelsPrompt = "QuadPanels";

                DiamondPanelsPrompt = "DiamondPanels";
                TrianglePanelsPrompt = "TrianglePanels";
                RandomQuadPanelsPrompt = "RandomQuadPanels";
                SkewedQuadsPrompt = "SkewedQuads";
                HexagonCellsPrompt = "HexagonCells";
                StaggeredQuadPrompt = "StaggeredQuad";

            }


            
            // Counts start from the static values of the previous run; the pick loop may change
            // them through its options.
            int numU = lastUDivNum;
            int numV = lastVDivNum;
            // srf starts as an empty Brep and is replaced by the picked object's Brep; the face
            // check below then rejects polysurfaces.
            Brep srf = new Brep(); ;
            // get object
            using (GetObject go = new GetObject())
            {

                go.SetCommandPrompt(PickBaseSrfPrompt);

                // Only surface-type objects can be picked, a selection made before the command is
                // ignored, and clicking a grouped object does not pull in the rest of its group.
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Surface;
                go.DisablePreSelect();
                go.GroupSelect = false;

                // Both integer options carry a lower limit of 1, so every loop below that runs up
                // to numU or numV makes at least one cell.
                OptionInteger optNumU = new OptionInteger(numU, true, 1);
                OptionInteger optNumV = new OptionInteger(numV, true, 1);
                go.AddOptionInteger(UDivideNumPrompt, ref optNumU);
                go.AddOptionInteger(VDivideNumPrompt, ref optNumV);

                GetResult res;
                // Choosing an option returns GetResult.Option and the loop prompts again with the
                // new value, so counts can be adjusted any number of times before a surface is
                // clicked. A cancel makes CommandResult non-Success and the command ends with that
                // result; a picked object breaks out, and any other result also ends the loop.
                do
                {
                    res = go.Get();
                    if (go.CommandResult() != Result.Success)
                        return go.CommandResult();

                    if (res == GetResult.Object)
                    {
                        srf = go.Object(0).Brep();
                        break;
                    }


                } while (res == GetResult.Option);

                // A Brep with more than one face is a polysurface; the command works on one
                // surface because every layout reads srf.Surfaces[0].
                if (srf.Faces.Count > 1)
                {
                    RhinoApp.WriteLine(KeySrfErrorMsg1);
                    return Result.Failure;
                }

                if (srf == null)
                {
                    RhinoApp.WriteLine(KeySrfErrorMsg0);
                    return Result.Failure;
                }

                // The option objects hold the last values the user set, so they are read only
                // after the pick loop has finished.
                numU = optNumU.CurrentValue;
                numV = optNumV.CurrentValue;

            }
            // Stored back so the next run of the command proposes these counts.
            lastUDivNum = numU;
            lastVDivNum = numV;

            //

            var getUserStrInput = new Rhino.Input.Custom.GetString();
            // The options are numbered from 1 in the order they are added, matching the branches
            // below: 1 quad, 2 diamond, 3 triangle, 4 random quad, 5 skewed quad, 6 hexagon, 7
            // staggered brick.
            getUserStrInput.SetCommandPrompt(TesselationTypePrompt);
            getUserStrInput.AddOption(QuadPanelsPrompt);
            getUserStrInput.AddOption(DiamondPanelsPrompt);
            getUserStrInput.AddOption(TrianglePanelsPrompt);
            getUserStrInput.AddOption(RandomQuadPanelsPrompt);
            getUserStrInput.AddOption(SkewedQuadsPrompt);
            getUserStrInput.AddOption(HexagonCellsPrompt);
            getUserStrInput.AddOption(StaggeredQuadPrompt);


            getUserStrInput.Get();

            // Any value outside 1 to 7 matches no branch, and the command still returns Success
            // with nothing added.
            var selOptIndex = getUserStrInput.OptionIndex();//获取所选项的index




            // QuadPanels矩形
            if (selOptIndex == 1)
            {
                // Quad layout: a one-meter square sets the step, and cell (i, j) spans x from i to
                // i + 1 and y from j to j + 1, so numU = 3 and numV = 2 give six squares tiling a
                // 3 by 2 rectangle at the origin.
                var panelPlane = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, 1 * unitScale, 1 * unitScale);
                var panelWidth = panelPlane.Width;
                var panelHeight = panelPlane.Height;
                //——————————创建panel和轨道面（原始的方法）——————————
                var panelsA = new List<Brep>();
                //xy方向创建panel
                for (int i = 0; i < numU; i++)
                {
                    for (int j = 0; j < numV; j++)
                    {
                        Point3d pt = new Point3d(i * panelWidth, j * panelHeight, 0);
                        Rectangle3d rectangle3D = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, pt, new Point3d(pt.X + panelWidth, pt.Y + panelHeight, 0));
                        // ToPolyline gives the closed outline, so indexes 0 to 3 are the four
                        // distinct corners in order around the rectangle.
                        Brep panel = Brep.CreateFromCornerPoints(rectangle3D.ToPolyline()[0], rectangle3D.ToPolyline()[1], rectangle3D.ToPolyline()[2], rectangle3D.ToPolyline()[3], docTol);
                        panelsA.Add(panel);
                    }
                }

                //创建uv轨道面
                var wideSrf = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, numU * unitScale, numV * unitScale);
                // The reference rectangle has exactly the extent of the panel grid, numU by numV
                // cells from the origin, so the morph stretches the whole grid over the whole
                // picked surface.
                var wideMorph = new SporphSpaceMorph(Brep.CreateFromCornerPoints(wideSrf.ToPolyline()[0], wideSrf.ToPolyline()[1], wideSrf.ToPolyline()[2], wideSrf.ToPolyline()[3], docTol).Surfaces[0],
                                                                                               srf.Surfaces[0]);

                //panel映射到平面并创建Rhino物件
                var panelGuidsA = new List<Guid>();
                foreach (var panel in panelsA)
                {
                    // Morph changes the panel in place and returns whether it succeeded; panels
                    // that fail are left out of the document and out of the group.
                    if (wideMorph.Morph(panel))
                    {
                        var id = doc.Objects.Add(panel);
                        panelGuidsA.Add(id);
                    }
                }

                // All quad panels end up in one group.
                doc.Groups.Add(panelGuidsA);


            }
            //菱形panel,矩形tesselation
            else if (selOptIndex == 2)
            {

                // 是否要改变 U 和 V 的个数
                if (srf.Surfaces[0].IsClosed(1) == true)
                {
                    // The diamond layout handles a seam only in U, so a surface closed in V is
                    // transposed to swap its directions, and numU and numV are swapped to keep
                    // each count with the same physical direction. From here on srf is the
                    // transposed surface for the rest of this branch.
                    srf = srf.Surfaces[0].Transpose().ToBrep();
                    var cc = numU;
                    numU = numV;
                    numV = cc;
                }

                var panelsB = new List<Brep>();
                var bottomPanelsB = new List<Brep>();

                // Main diamond of cell (0, 0): its corners sit at the midpoints of the cell's four
                // sides, so it touches each neighbor's diamond at one point and leaves a square
                // gap where four cells meet. The fifth point only closes the outline; the corner
                // calls below use the first four.
                var panelPolyline = new Polyline(new List<Point3d>
                    {
                    new Point3d(0 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    new Point3d(0.5 * unitScale, 1 * unitScale, 0 * unitScale),
                    new Point3d(1 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    new Point3d(0.5 * unitScale, 0 * unitScale, 0 * unitScale),
                    new Point3d(0 * unitScale, 0.5 * unitScale, 0 * unitScale),

                    });

                // Gap diamond centered on (1, 1), the corner shared by cells (0, 0), (1, 0), (0,
                // 1) and (1, 1); it fills the opening between their four main diamonds.
                var bottomPanelPolyline = new Polyline(new List<Point3d>
                    {
                    new Point3d(0.5 * unitScale, 1 * unitScale, 0 * unitScale),
                    new Point3d(1 * unitScale, 1.5 * unitScale, 0 * unitScale),
                    new Point3d(1.5 * unitScale, 1 * unitScale, 0 * unitScale),
                    new Point3d(1 * unitScale, 0.5 * unitScale, 0 * unitScale),


                    });


                //xy方向排列panel
                for (int i = 0; i < numU; i++)
                {

                    for (int j = 0; j < numV; j++)
                    {
                        // Cell (i, j) is reached by moving the template i cells along X and j
                        // cells along Y, giving a numU by numV grid of diamonds.
                        var panelOffset = (Vector3d.XAxis * i * unitScale) + (Vector3d.YAxis * j * unitScale);
                        var panelPtsA = new List<Point3d>();
                        foreach (var item in panelPolyline)
                        {
                            panelPtsA.Add(item + panelOffset);

                        }
                        var panelLineA = new Polyline(panelPtsA);
                        var panelA = Brep.CreateFromCornerPoints(panelLineA[0], panelLineA[1], panelLineA[2], panelLineA[3], docTol);
                        panelsB.Add(panelA);

                    }

                }
                // Gap diamonds exist only where four cells meet, so there are numU - 1 by numV - 1
                // of them; numU = 4 and numV = 3 give 6. They are filled with i outer and j inner,
                // and the seam code below relies on that order.
                for (int i = 0; i < numU - 1; i++)
                {

                    for (int j = 0; j < numV - 1; j++)
                    {
                        var panelOffset = (Vector3d.XAxis * i * unitScale) + (Vector3d.YAxis * j * unitScale);
                        var panelPtsB = new List<Point3d>();
                        foreach (var item in bottomPanelPolyline)
                        {
                            panelPtsB.Add(item + panelOffset);

                        }
                        var panelLineB = new Polyline(panelPtsB);
                        var panelB = Brep.CreateFromCornerPoints(panelLineB[0], panelLineB[1], panelLineB[2], panelLineB[3], docTol);
                        panelsB.Add(panelB);
                        // Each gap diamond goes into panelsB, and a separate copy goes into
                        // bottomPanelsB. Morph later changes the objects in panelsB in place, so
                        // the seam step needs this unmorphed copy.
                        bottomPanelsB.Add(panelB.DuplicateBrep());

                    }

                }


                var edgePanelsB = new List<Brep>();
                var bottomPanelPrototypeB = new List<Brep>();

                // Half diamond on the bottom edge, centered at x = 1, filling the triangle between
                // the edge and two neighboring main diamonds; with numU = 4 there are three, at x
                // = 1, 2 and 3.
                var bottomPanePoints = new List<Point3d>
                    {
                    new Point3d(0.5 * unitScale, 0 * unitScale, 0 * unitScale),
                    new Point3d(1 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    new Point3d(1.5 * unitScale, 0 * unitScale, 0 * unitScale),
                    };

                //沿U方向排列下边缘的三角panel，并镜像到上边缘
                for (int i = 0; i < numU - 1; i++)
                {
                    var panelOffset = (Vector3d.XAxis * i * unitScale);
                    var panelPtsB = new List<Point3d>();
                    foreach (var item in bottomPanePoints)
                    {
                        panelPtsB.Add(item + panelOffset);

                    }
                    var panelLineB = new Polyline(panelPtsB);
                    var panelB = Brep.CreateFromCornerPoints(panelLineB[0], panelLineB[1], panelLineB[2], docTol);
                    edgePanelsB.Add(panelB);
                    bottomPanelPrototypeB.Add(panelB.DuplicateBrep());

                    var plB = panelB.DuplicateBrep();
                    // Mirroring about the line y = numV / 2 turns each bottom triangle into the
                    // matching one on the top edge. bottomPanelPrototypeB alternates bottom, top,
                    // bottom, top, so its first two entries belong to x = 1.
                    plB.Transform(Transform.Mirror(new Plane(new Point3d(0, (numV * 0.5) * unitScale, 0), Vector3d.YAxis)));
                    edgePanelsB.Add(plB);
                    bottomPanelPrototypeB.Add(plB.DuplicateBrep());

                }

                // Half diamond on the left edge x = 0, centered at y = 1; one is placed per
                // interior row line, numV - 1 in all.
                var topPanePolyline = new Polyline(new List<Point3d>
                    {
                    new Point3d(0 * unitScale, 1.5 * unitScale, 0 * unitScale),
                    new Point3d(0.5 * unitScale, 1 * unitScale, 0 * unitScale),
                    new Point3d(0 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    });

                //沿V方向排列侧边缘的三角panel，并镜像到另一侧
                for (int i = 0; i < numV - 1; i++)
                {
                    var panelOffset = (Vector3d.YAxis * i * unitScale);
                    var panelPtsB = new List<Point3d>();
                    foreach (var item in topPanePolyline)
                    {
                        panelPtsB.Add(item + panelOffset);

                    }
                    var panelLineB = new Polyline(panelPtsB);
                    var panelB = Brep.CreateFromCornerPoints(panelLineB[0], panelLineB[1], panelLineB[2], docTol);
                    edgePanelsB.Add(panelB);

                    var plB = panelB.DuplicateBrep();
                    // Mirroring about the line x = numU / 2 moves each left-edge triangle to the
                    // right edge. These side triangles are not copied into bottomPanelPrototypeB,
                    // so the U-closed branch, which needs only top and bottom pieces, never places
                    // them.
                    plB.Transform(Transform.Mirror(new Plane(new Point3d((numU * 0.5) * unitScale, 0, 0), Vector3d.XAxis)));
                    edgePanelsB.Add(plB);
                }

                //四个角上的小panel
                var cornerPanelList = new List<Brep>();
                // Quarter diamond in the origin corner, filling the triangle between both edges
                // and the diamond of cell (0, 0).
                var cornerPanelPolyline = new Polyline(new List<Point3d>
                {
                    new Point3d(0 * unitScale, 0 * unitScale, 0 * unitScale),
                    new Point3d(0 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    new Point3d(0.5 * unitScale, 0 * unitScale, 0 * unitScale),
                    });


                var cornerPanel = Brep.CreateFromCornerPoints(cornerPanelPolyline[0], cornerPanelPolyline[1], cornerPanelPolyline[2], docTol);
                var cornerPanelA = cornerPanel.DuplicateBrep();
                var cornerPanelB = cornerPanel.DuplicateBrep();
                // The mirrors place copies at the top-left and bottom-right corners; the top-right
                // one is the top-left copy mirrored across x = numU / 2.
                cornerPanelA.Transform(Transform.Mirror(new Plane(new Point3d(0, (numV * 0.5) * unitScale, 0), Vector3d.YAxis)));
                cornerPanelB.Transform(Transform.Mirror(new Plane(new Point3d((numU * 0.5) * unitScale, 0, 0), Vector3d.XAxis)));
                var cornerPanelC = cornerPanelA.DuplicateBrep();
                cornerPanelC.Transform(Transform.Mirror(new Plane(new Point3d((numU * 0.5) * unitScale, 0, 0), Vector3d.XAxis)));

                cornerPanelList.Add(cornerPanel);
                cornerPanelList.Add(cornerPanelA);
                cornerPanelList.Add(cornerPanelB);
                cornerPanelList.Add(cornerPanelC);

                // Border set used when the surface is open in U: side triangles, top and bottom
                // triangles, and the four corners.
                var combinePanelsB = new List<Brep>();
                combinePanelsB.AddRange(edgePanelsB);
                combinePanelsB.AddRange(cornerPanelList);


                //uv轨道面
                var wideSrf = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, numU * unitScale, numV * unitScale);
                // Same numU by numV reference rectangle as the panel grid, mapped onto the
                // possibly transposed surface.
                var wideMorph = new SporphSpaceMorph(Brep.CreateFromCornerPoints(wideSrf.ToPolyline()[0], wideSrf.ToPolyline()[1], wideSrf.ToPolyline()[2], wideSrf.ToPolyline()[3], docTol).Surfaces[0],
                                                                                               srf.Surfaces[0]);

                // bottomPanelsB was filled with j inner, so its first numV - 1 entries are the
                // corner diamonds of column i = 0. Only that column is kept and shifted across the
                // seam. With numU = 1 there is no such column and the list stays empty.
                bottomPanelsB = bottomPanelsB.Take(numV - 1).ToList();

                var bottomPrototypeMoveB = new List<Brep>();
                // Entries 0 and 1 are the bottom triangle of column 0 and its top mirror. Their
                // moved copies fill the edge gap at the seam. With numU = 1 there are none.
                bottomPrototypeMoveB.AddRange(bottomPanelPrototypeB.Take(2).Select(p => p.DuplicateBrep()));


                //分支
                //U方向闭合
                if (srf.Surfaces[0].IsClosed(0) == true)
                {
                    // Closed in U: the left and right edges meet, so no side triangles or corners
                    // are placed. Main and gap diamonds go through wideMorph, and the gap diamonds
                    // missing along the seam come from column 0, shifted one cell left and morphed
                    // with a second, seam-shifted mapping.
                    var panelGuidsB = new List<Guid>();
                    foreach (var panel in panelsB)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            panelGuidsB.Add(id);
                        }
                    }

                    var wideSrfB = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, numU * unitScale, numV * unitScale);
                    // Shifting the reference left by half its width makes it span x from -numU/2
                    // to numU/2; with numU = 4 that is -2 to 2, so a panel centered on x = 0 sits
                    // in the middle of its U range.
                    wideSrfB.Transform(Transform.Translation(Vector3d.XAxis * numU * unitScale * -0.5));
                    var wideSrfB0 = Brep.CreateFromCornerPoints(wideSrfB.ToPolyline()[0], wideSrfB.ToPolyline()[1], wideSrfB.ToPolyline()[2], wideSrfB.ToPolyline()[3], docTol);

                    // The seam mapping works on a duplicate of srf. Setting both domains to 0..1
                    // makes 0.5 the middle of U for ChangeSeam.
                    var wideSrfP = srf.DuplicateBrep().Surfaces[0];
                    wideSrfP.SetDomain(0, new Interval(0, 1));
                    wideSrfP.SetDomain(1, new Interval(0, 1));

                    // Moving the seam to U = 0.5 puts the old seam in the middle of the new
                    // parameterization, matching x = 0 of the shifted rectangle, so panels
                    // straddling x = 0 land across the original seam in one piece.
                    var seamSrfP = Brep.ChangeSeam(wideSrfP.ToBrep().Faces[0], 0, 0.5, docTol);

                    var combinePanelMorph = new SporphSpaceMorph(wideSrfB0.Surfaces[0], seamSrfP.Faces[0]);

                    //接缝处的panel左移一格
                    foreach (var panel in bottomPanelsB)
                    {
                        // One cell left moves gap diamonds centered at x = 1, and the edge
                        // triangles with them, to x = 0 so they straddle the seam. Only these
                        // copies move; the morphed originals stay where they are in the document.
                        panel.Transform(Transform.Translation(Vector3d.XAxis * -1 * unitScale));
                    }
                    foreach (var panel in bottomPrototypeMoveB)
                    {
                        panel.Transform(Transform.Translation(Vector3d.XAxis * -1 * unitScale));
                    }

                    foreach (var panel in bottomPanelsB)
                    {
                        if (combinePanelMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            panelGuidsB.Add(id);
                        }
                    }

                    // Main, gap and seam diamonds form one group; the edge triangles get their own
                    // group below.
                    doc.Groups.Add(panelGuidsB);

                    var edgeGuidsB = new List<Guid>();
                    // bottomPanelPrototypeB holds the top and bottom triangles at x = 1 to numU -
                    // 1; the pair at x = 0 on the seam comes from bottomPrototypeMoveB.
                    foreach (var panel in bottomPanelPrototypeB)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            edgeGuidsB.Add(id);
                        }
                    }
                    foreach (var panel in bottomPrototypeMoveB)
                    {
                        if (combinePanelMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            edgeGuidsB.Add(id);
                        }
                    }

                    doc.Groups.Add(edgeGuidsB);

                }
                //U方向不闭合
                else
                {
                    // Open in U: everything lies inside the reference rectangle, so one mapping
                    // covers main and gap diamonds, and the edge triangles plus four corners close
                    // the border.
                    var panelGuidsB = new List<Guid>();
                    foreach (var panel in panelsB)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            panelGuidsB.Add(id);
                        }
                    }

                    doc.Groups.Add(panelGuidsB);

                    var bottomMorphGuidsB = new List<Guid>();
                    foreach (var panel in combinePanelsB)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            bottomMorphGuidsB.Add(id);
                        }
                    }

                    doc.Groups.Add(bottomMorphGuidsB);

                }

            }

            //三角形Tesselation
            else if (selOptIndex == 3)

            {
                if (srf.Surfaces[0].IsClosed(1) == true)
                {
                    // When the surface is closed in V, the count is rounded to an even number so
                    // the zigzag starts and ends on the x = 1 side and the strips meet across the
                    // seam. Math.Round rounds halves to even: numV = 5 gives 2.5, then 2, then 4;
                    // numV = 7 gives 3.5, then 4, then 8.
                    numV = (int)Math.Round(numV / 2.0) * 2;
                }

                // This Line constructor takes a start point and a direction, so topEdge runs from
                // (0, 0) to (0, numV) and bottomEdge from (1, 0) to (1, numV), the two long sides
                // of one column.
                var topEdge = new Line(Point3d.Origin, Vector3d.YAxis * numV * unitScale);
                var bottomEdge = new Line(new Point3d(1 * unitScale, 0, 0), Vector3d.YAxis * numV * unitScale);

                // Each side is divided into numV segments, giving numV + 1 points, one at every
                // whole cell height.
                var topDivisionList = dividePts(topEdge.ToNurbsCurve(), numV);
                var bottomDivisionList = dividePts(bottomEdge.ToNurbsCurve(), numV);

                var pList = new List<Point3d>();
                // pList zigzags across the column: it starts at (1, 0), takes the x = 0 point at
                // even heights and the x = 1 point at odd heights, and ends on the last unused top
                // corner. For numV = 2 it is (1, 0), (0, 0), (1, 1), (0, 2), (1, 2).
                pList.Add(bottomDivisionList[0]);//引入第一个点
                for (int i = 0; i < topDivisionList.Count; i++)
                {
                    if (i % 2 == 0)
                    {
                        pList.Add(topDivisionList[i]);

                    }
                    else { pList.Add(bottomDivisionList[i]); }

                }

                // For even numV the zigzag ended on x = 0, so (1, numV) closes it; for odd numV it
                // ended on x = 1, so (0, numV) does.
                if (numV % 2 == 0)
                {
                    pList.Add(bottomDivisionList[numV]);

                }
                else { pList.Add(topDivisionList[numV]); }


                //——————————创建panel和轨道面（原始的方法1——————————
                var panelPl = new Polyline(pList);

                var panelC = new List<Polyline>();
                //xy方向创建panel
                for (int i = 0; i < panelPl.Count - 2; i++)
                {
                    // Every three consecutive zigzag points form one triangle, so a column holds
                    // numV + 1 of them, half-height at both ends and two cells tall in between.
                    // For numV = 2 they are (1,0),(0,0),(1,1); (0,0),(1,1),(0,2);
                    // (1,1),(0,2),(1,2).
                    var pyTest = new Polyline(new List<Point3d>
                    {
                        panelPl[i], panelPl[i + 1], panelPl[i + 2],

                    });

                    panelC.Add(pyTest);
                }

                //creat panels move along u=============
                var panelU = new List<Polyline>();
                // panelU is filled strip by strip: triangle i of column j lands at index i * numU
                // + j, so strip k occupies indexes k * numU to k * numU + numU - 1. The seam code
                // below removes and copies whole strips by these ranges.
                for (int i = 0; i < panelPl.Count - 2; i++)
                {
                    for (int j = 0; j < numU; j++)
                    {
                        var p = panelC[i].Duplicate();
                        p.Transform(Transform.Translation(Vector3d.XAxis * j * unitScale));
                        if (j % 2 == 1)
                        {
                            // Odd columns are flipped across their own center line x = j + 0.5, so
                            // both columns have vertices at the same heights along their shared
                            // side and the triangles meet edge to edge.
                            p.Transform(Transform.Mirror(new Plane(new Point3d((0.5 + j) * unitScale, 0, 0), Vector3d.XAxis)));
                        }

                        panelU.Add(p);
                    }

                }



                //——————————组成整体————————————
                var panelGuids = new List<Guid>();

                //V方向闭合
                if (srf.Surfaces[0].IsClosed(1) == true)
                {
                    // Closed in V. Here, and in the open branch, panels are carried vertex by
                    // vertex: each corner is located on the flat gridSrf by closest point, which
                    // gives its normalized (u, v), and evaluated at the same (u, v) on the picked
                    // surface.
                    var wideSrfC = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, numU * unitScale, numV * unitScale);
                    var gridSrf = Brep.CreateFromCornerPoints(wideSrfC.ToPolyline()[0], wideSrfC.ToPolyline()[1], wideSrfC.ToPolyline()[2], wideSrfC.ToPolyline()[3], docTol).Surfaces[0];
                    gridSrf.SetDomain(0, new Interval(0, 1));
                    gridSrf.SetDomain(1, new Interval(0, 1));

                    // Both domains are set to 0..1 so one (u, v) pair means the same fraction of
                    // the grid and of the surface.
                    var baseSrf = srf.Surfaces[0];
                    baseSrf.SetDomain(0, new Interval(0, 1));
                    baseSrf.SetDomain(1, new Interval(0, 1));

                    //去掉首尾两行，第二行下移到接缝处
                    panelU.RemoveRange(numU * numV, numU);
                    // The call above drops strip numV, the top half-triangles, and this one drops
                    // strip 0, the bottom half-triangles; both border the seam and are replaced by
                    // whole triangles. Strip numV is removed first, while the indexes still count
                    // from strip 0.
                    panelU.RemoveRange(0, numU);

                    var seamPanels = new List<Polyline>();
                    // After the removal, indexes numU to 2 * numU - 1 hold the original strip 2.
                    // For numV = 4 that is (1,1),(0,2),(1,3) in column 0; moved down two cells it
                    // becomes (1,-1),(0,0),(1,1), a whole triangle across y = 0 where the two
                    // removed halves were.
                    for (int i = numU; i < numU * 2; i++)
                    {
                        var p = panelU[i].Duplicate();
                        p.Transform(Transform.Translation(Vector3d.YAxis * -2 * unitScale));
                        seamPanels.Add(p);
                    }

                    foreach (var panel in panelU)
                    {
                        var morphPts = new List<Point3d>();
                        for (int k = 0; k < panel.Count; k++)
                        {
                            // ClosestPoint on the flat grid gives the vertex's normalized
                            // parameters, for example (0.5, 0.5) at the grid center, and PointAt
                            // returns the matching point on the surface.
                            gridSrf.ClosestPoint(panel[k], out var u, out var v);
                            morphPts.Add(baseSrf.PointAt(u, v));
                        }

                        // Only the three mapped corners are used, so each triangle is planar and
                        // does not follow the surface's curvature between them.
                        var wS = Brep.CreateFromCornerPoints(morphPts[0], morphPts[1], morphPts[2], docTol);
                        var id = doc.Objects.AddBrep(wS);
                        panelGuids.Add(id);
                    }


                    var wideSrfD = Brep.CreateFromCornerPoints(wideSrfC.ToPolyline()[0], wideSrfC.ToPolyline()[1], wideSrfC.ToPolyline()[2], wideSrfC.ToPolyline()[3], docTol).Surfaces[0];
                    wideSrfD.SetDomain(0, new Interval(0, 1));
                    wideSrfD.SetDomain(1, new Interval(0, 1));

                    // Shifting the grid down by half its height makes it span y from -numV/2 to
                    // numV/2, putting the seam triangles around y = 0 in the middle of its V
                    // range.
                    wideSrfD.Transform(Transform.Translation(Vector3d.YAxis * -numV * 0.5 * unitScale));

                    var wideSrfP = srf.DuplicateBrep().Surfaces[0];
                    wideSrfP.SetDomain(0, new Interval(0, 1));
                    wideSrfP.SetDomain(1, new Interval(0, 1));


                    // ChangeSeam in direction 1 moves the V seam to the middle, so the old seam
                    // lies where the shifted grid has y = 0; the domains are normalized again
                    // because PointAt below is called with 0..1 parameters.
                    var currentWideSrfP = Brep.ChangeSeam(wideSrfP.ToBrep().Faces[0], 1, 0.5, docTol).Faces[0];
                    currentWideSrfP.SetDomain(0, new Interval(0, 1));
                    currentWideSrfP.SetDomain(1, new Interval(0, 1));

                    //填充v方向接缝
                    foreach (var panel in seamPanels)
                    {
                        var morphPts = new List<Point3d>();
                        for (int k = 0; k < panel.Count; k++)
                        {
                            wideSrfD.ClosestPoint(panel[k], out var u, out var v);
                            morphPts.Add(currentWideSrfP.PointAt(u, v));
                        }

                        var wS = Brep.CreateFromCornerPoints(morphPts[0], morphPts[1], morphPts[2], docTol);
                        var id = doc.Objects.AddBrep(wS);
                        panelGuids.Add(id);
                    }

                }
                //V方向不闭合
                else
                {
                    // Open in V: every strip, including the half-triangles at both ends, is mapped
                    // with the same grid-to-surface lookup.
                    var wideSrfC = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, numU * unitScale, numV * unitScale);
                    var gridSrf = Brep.CreateFromCornerPoints(wideSrfC.ToPolyline()[0], wideSrfC.ToPolyline()[1], wideSrfC.ToPolyline()[2], wideSrfC.ToPolyline()[3], docTol).Surfaces[0];
                    gridSrf.SetDomain(0, new Interval(0, 1));
                    gridSrf.SetDomain(1, new Interval(0, 1));

                    var baseSrf = srf.Surfaces[0];
                    baseSrf.SetDomain(0, new Interval(0, 1));
                    baseSrf.SetDomain(1, new Interval(0, 1));

                    foreach (var panel in panelU)
                    {
                        var morphPts = new List<Point3d>();
                        for (int k = 0; k < panel.Count; k++)
                        {
                            gridSrf.ClosestPoint(panel[k], out var u, out var v);
                            morphPts.Add(baseSrf.PointAt(u, v));
                        }

                        var wS = Brep.CreateFromCornerPoints(morphPts[0], morphPts[1], morphPts[2], docTol);
                        var id = doc.Objects.AddBrep(wS);
                        panelGuids.Add(id);
                    }

                }

                // All triangles from either branch go into one group.
                doc.Groups.Add(panelGuids);
            }

            //随机矩形Tesselation
            else if (selOptIndex == 4)
            {

                //uv轨道面
                var wideSrf = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, numU * unitScale, numV * unitScale);

                //U方向闭合
                if (srf.Surfaces[0].IsClosed(0) == true)
                {
                    // Random quads on a surface closed in U: the surface itself is cut into numV
                    // bands along V, each band's seam is moved to a random U, and each band is cut
                    // into random-width pieces. The pieces are trimmed from the surface, so they
                    // follow its curvature, and they are added without a group.
                    var rael = srf.Surfaces[0];
                    rael.SetDomain(0, new Interval(0, 1));
                    rael.SetDomain(1, new Interval(0, 1));

                    var rails = new List<Surface>();
                    for (int i = 0; i < numV; i++)
                    {
                        // Band i covers V from i / numV to (i + 1) / numV of the normalized
                        // domain; numV = 4 gives 0..0.25, 0.25..0.5, and so on.
                        var rVal = new Interval(1.0 / numV * i, 1.0 / numV * (i + 1));

                        var trimS = rael.Trim(new Interval(0, 1), rVal);
                        trimS.SetDomain(0, new Interval(0, 1));
                        trimS.SetDomain(1, new Interval(0, 1));

                        var startVal = random.NextDouble();

                        if (trimS != null && trimS.IsValid)
                        {
                            // A random seam position per band shifts where its cuts fall, so
                            // joints of neighboring bands do not line up; a band whose trim or
                            // seam change fails is skipped.
                            var mySeamRail = Brep.ChangeSeam(trimS.ToBrep().Faces[0], 0, startVal, docTol);
                            if (mySeamRail != null)
                            {
                                var myRail = mySeamRail.Faces[0];
                                rails.Add(myRail);

                            }
                        }
                    }

                    foreach (var rail in rails)
                    {
                        rail.SetDomain(0, new Interval(0, 1));
                        rail.SetDomain(1, new Interval(0, 1));

                        // The cut positions run from 0 to 1, with values closer than 0.01
                        // rejected; numU = 4 may give 0, 0.31, 0.74, 1, that is three pieces. A
                        // band therefore gets at most numU - 1 pieces, and with numU of 1 or 2 it
                        // stays whole.
                        var rr = GenerateDistinctRandomNumbers(numU, 0.01);
                        for (int i = 0; i < rr.Count - 1; i++)
                        {

                            var interVal = new Interval(rr[i], rr[i + 1]);
                            // Each piece spans one cut interval in U and the band's full height in
                            // V.
                            var tRail = rail.Trim(interVal, new Interval(0, 1));

                            doc.Objects.AddSurface(tRail);
                        }

                    }

                }
                else
                {
                    // Open in U: the layout is built flat instead, with numV + 1 horizontal lines
                    // of length numU at y = 0 to numV as row boundaries.
                    var uTestLine = new Line(Point3d.Origin, Vector3d.XAxis * numU * unitScale);
                    var uRailList = new List<Curve>();
                    //创建U方向的线轨
                    for (int i = 0; i < numV + 1; i++)
                    {
                        var nc = uTestLine.ToNurbsCurve().DuplicateCurve();
                        nc.Transform(Transform.Translation(Vector3d.YAxis * i * unitScale));
                        uRailList.Add(nc);
                    }

                    var compList = new List<Brep>();
                    //创建菱形panel，生成一个 pL 的点列
                    for (int j = 0; j < numV; j++)
                    {
                        var rail00 = uRailList[j];
                        var rail10 = uRailList[j + 1];
                        // Up to numU points along the lower line of row j, with the line's ends
                        // first and last and no interior point within half a meter of an end. With
                        // numU of 2 or less the list is empty and the row gets no panels.
                        var pL = GenerateRandomPointsOnCurve(rail00, numU, 0.5 * unitScale);

                        for (int i = 0; i < pL.Count - 1; i++)
                        {
                            var currentPoint00 = pL[i];
                            // The upper line is parallel and directly above, so its closest point
                            // keeps the same x; each quad is therefore an axis-aligned rectangle
                            // of random width and one cell height.
                            rail10.ClosestPoint(currentPoint00, out var t);
                            var currentPoint01 = rail10.PointAt(t);


                            var currentPoint10 = pL[i + 1];
                            rail10.ClosestPoint(currentPoint10, out t);
                            var currentPoint11 = rail10.PointAt(t);

                            var panelA = Brep.CreateFromCornerPoints(currentPoint00, currentPoint01, currentPoint11, currentPoint10, docTol);
                            compList.Add(panelA);


                        }
                    }


                    // All rows lie inside the numU by numV rectangle, which this morph maps onto
                    // the surface; the rectangles form one group.
                    var wideMorph = new SporphSpaceMorph(Brep.CreateFromCornerPoints(wideSrf.ToPolyline()[0], wideSrf.ToPolyline()[1], wideSrf.ToPolyline()[2], wideSrf.ToPolyline()[3], docTol).Surfaces[0],
                                                                                             srf.Surfaces[0]);
                    var Id = new List<Guid>();

                    foreach (var pan in compList)
                    {
                        if (wideMorph.Morph(pan))
                        {
                            var id = doc.Objects.Add(pan);
                            Id.Add(id);
                        }
                    }

                    doc.Groups.Add(Id);
                }





            }
            else if (selOptIndex == 5)
            {

                // Skewed quads: as in the triangle layout, one column between x = 0 and x = 1 is
                // divided at every whole height, but this zigzag visits both sides at every
                // height.
                var topEdge = new Line(Point3d.Origin, Vector3d.YAxis * numV * unitScale);
                var bottomEdge = new Line(new Point3d(1 * unitScale, 0, 0), Vector3d.YAxis * numV * unitScale);

                var topDivisionList = dividePts(topEdge.ToNurbsCurve(), numV);
                var bottomDivisionList = dividePts(bottomEdge.ToNurbsCurve(), numV);

                var pList = new List<Point3d>();
                pList.Add(bottomDivisionList[0]);//引入第一个点
                // For numV = 2, pList is (1,0), (0,0), (1,1), (0,1), (1,2), (0,2): each height
                // adds its x = 0 point and then the next x = 1 point, giving 2 * numV + 2 points.
                for (int i = 0; i < topDivisionList.Count - 1; i++)
                {
                    pList.Add(topDivisionList[i]);
                    pList.Add(bottomDivisionList[i + 1]);
                }

                pList.Add(topDivisionList[topDivisionList.Count - 1]);


                //——————————创建panel和轨道面（原始的方法1——————————
                var panelPl = new Polyline(pList);

                var panelC = new List<Brep>();
                //xy方向创建panel
                for (int i = 1; i < panelPl.Count - 4; i += 2)
                {
                    // Starting at odd index i, points i, i + 1, i + 3 and i + 2 are (0,k),
                    // (1,k+1), (1,k+2), (0,k+1) with k = (i - 1) / 2, a parallelogram rising one
                    // cell from left to right. The loop makes numV - 1 of them; numV = 3 gives
                    // two, at i = 1 and i = 3.
                    var panelA = Brep.CreateFromCornerPoints(panelPl[i], panelPl[i + 1], panelPl[i + 3], panelPl[i + 2], docTol);
                    panelC.Add(panelA);
                }

                var columnPanels = new List<Brep>();
                // The two triangles fill the column ends the parallelograms leave open: (1,0),
                // (0,0), (1,1) at the bottom right, and (0,numV), (1,numV), (0,numV-1) at the top
                // left.
                var firstPanel = Brep.CreateFromCornerPoints(panelPl[0], panelPl[1], panelPl[2], docTol);
                var lastPanel = Brep.CreateFromCornerPoints(panelPl[panelPl.Count - 1], panelPl[panelPl.Count - 2], panelPl[panelPl.Count - 3], docTol);
                columnPanels.Add(firstPanel);
                columnPanels.Add(lastPanel);




                //creat panels move along u=============
                var panelU = new List<Brep>();
                // Each parallelogram is copied into every column without mirroring, so all columns
                // slant the same way; index i * numU + j holds parallelogram i of column j.
                for (int i = 0; i < panelC.Count; i++)
                {
                    for (int j = 0; j < numU; j++)
                    {
                        var p = panelC[i].DuplicateBrep();
                        p.Transform(Transform.Translation(Vector3d.XAxis * j * unitScale));

                        panelU.Add(p);
                    }

                }

                // The first numU entries of panelU are strip 0 in every column. Each copy is added
                // before it is moved, and because the list holds the same object the downward
                // shift still applies to the listed panel. With numV = 1 the strip has no quads, so
                // there are none.
                var panelUleft = new List<Brep>();
                for (int i = 0; i < Math.Min(numU, panelU.Count); i++)
                {
                    var p = panelU[i].DuplicateBrep();
                    panelUleft.Add(p);
                    p.Transform(Transform.Translation(Vector3d.YAxis * -1 * unitScale));


                }
                // The end triangles are copied into every column the same way, all bottom ones
                // first and then all top ones; they are placed only when the surface is open in V.
                var panelU1 = new List<Brep>();
                for (int i = 0; i < columnPanels.Count; i++)
                {
                    for (int j = 0; j < numU; j++)
                    {
                        var p = columnPanels[i].DuplicateBrep();
                        p.Transform(Transform.Translation(Vector3d.XAxis * j * unitScale));
                        panelU1.Add(p);
                    }
                }









                //——————————组成整体————————————
                var panelGuids = new List<Guid>();

                //V方向闭合
                if (srf.Surfaces[0].IsClosed(1) == true)
                {
                    // Closed in V: the end triangles are left out, and the panelUleft
                    // parallelograms, each shifted one cell down to span y = -1 to 1, cover the
                    // seam instead.
                    var wideSrf = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, numU * unitScale, numV * unitScale);
                    var wideMorph = new SporphSpaceMorph(Brep.CreateFromCornerPoints(wideSrf.ToPolyline()[0], wideSrf.ToPolyline()[1], wideSrf.ToPolyline()[2], wideSrf.ToPolyline()[3], docTol).Surfaces[0],
                                                          srf.Surfaces[0]);

                    foreach (var panel in panelU)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            panelGuids.Add(id);
                        }
                    }


                    var wideSrf1 = Brep.CreateFromCornerPoints(wideSrf.ToPolyline()[0], wideSrf.ToPolyline()[1], wideSrf.ToPolyline()[2], wideSrf.ToPolyline()[3], docTol).Surfaces[0];
                    wideSrf1.SetDomain(0, new Interval(0, 1));
                    wideSrf1.SetDomain(1, new Interval(0, 1));
                    // The reference is shifted down by half its height and the surface copy has
                    // its V seam moved to 0.5, so y = 0 of the shifted rectangle meets the
                    // original seam and the moved parallelograms land across it.
                    wideSrf1.Transform(Transform.Translation(Vector3d.YAxis * -numV * 0.5 * unitScale));

                    var wideSrf2 = srf.DuplicateBrep().Surfaces[0];
                    wideSrf2.SetDomain(0, new Interval(0, 1));
                    wideSrf2.SetDomain(1, new Interval(0, 1));
                    var currentWideSrf2 = Brep.ChangeSeam(wideSrf2.ToBrep().Faces[0], 1, 0.5, docTol).Faces[0];
                    currentWideSrf2.SetDomain(0, new Interval(0, 1));
                    currentWideSrf2.SetDomain(1, new Interval(0, 1));


                    var wideMorph1 = new SporphSpaceMorph(wideSrf1,
                                                   currentWideSrf2);

                    foreach (var panel in panelUleft)
                    {
                        if (wideMorph1.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            panelGuids.Add(id);

                        }
                    }

                    doc.Groups.Add(panelGuids);

                }
                //V方向不闭合
                else
                {
                    // Open in V: parallelograms and end triangles are morphed with one mapping and
                    // kept in two groups.
                    var wideSrf = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, numU * unitScale, numV * unitScale);
                    var wideMorph = new SporphSpaceMorph(Brep.CreateFromCornerPoints(wideSrf.ToPolyline()[0], wideSrf.ToPolyline()[1], wideSrf.ToPolyline()[2], wideSrf.ToPolyline()[3], docTol).Surfaces[0],
                                                          srf.Surfaces[0]);

                    var id1 = new List<Guid>();
                    foreach (var panel in panelU)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            id1.Add(id);

                        }
                    }
                    doc.Groups.Add(id1);
                    var id2 = new List<Guid>();

                    foreach (var panel in panelU1)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            id2.Add(id);

                        }
                    }


                    doc.Groups.Add(id2);

                }

            }
            else if (selOptIndex == 6)
            {
                //创建六边形panel基础单元
                var panelMainPolyline = new Polyline(new List<Point3d>
                    {
                    new Point3d(0.25 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    new Point3d(0.5 * unitScale, 0 * unitScale, 0 * unitScale),
                    new Point3d(1 * unitScale, 0 * unitScale, 0 * unitScale),
                    new Point3d(1.25 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    new Point3d(1 * unitScale, 1 * unitScale, 0 * unitScale),
                    new Point3d(0.5 * unitScale, 1 * unitScale, 0 * unitScale),
                    new Point3d(0.25 * unitScale, 0.5 * unitScale, 0 * unitScale),


                    });

                // Hexagon layout. The main cell above is one cell tall and spans x from 0.25 to
                // 1.25, and columns are 1.5 apart. That leaves room for a second set of hexagons,
                // this one, sitting between two columns and half a row higher, from x = 1 to 2 and
                // y = 0.5 to 1.5.
                var cornerLeftPanelPolyline = new Polyline(new List<Point3d>
                    {
                    new Point3d(1 * unitScale, 1 * unitScale, 0 * unitScale),
                    new Point3d(1.25 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    new Point3d(1.75 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    new Point3d(2 * unitScale, 1 * unitScale, 0 * unitScale),
                    new Point3d(1.75 * unitScale, 1.5 * unitScale, 0 * unitScale),
                    new Point3d(1.25 * unitScale, 1.5 * unitScale, 0 * unitScale),
                    new Point3d(1 * unitScale, 1 * unitScale, 0 * unitScale),


                    });

                var panelU = new List<Brep>();


                //XY方向创建主要panel单元
                for (int i = 0; i < numU; i++)
                {

                    for (int j = 0; j < numV; j++)
                    {
                        // Column i sits 1.5 * i cells along X, so numU columns need a reference
                        // rectangle 1.5 * numU wide; numU = 4 gives 6.
                        var panelOffset = (Vector3d.XAxis * 1.5 * i * unitScale) + (Vector3d.YAxis * j * unitScale);
                        var panelPtsB = new List<Point3d>();
                        foreach (var item in panelMainPolyline)
                        {
                            panelPtsB.Add(item + panelOffset);

                        }
                        var panelLineB = new Polyline(panelPtsB);
                        // CreatePlanarBreps is used because the outline has six corners, more than
                        // the three or four that CreateFromCornerPoints takes; the first Brep of
                        // its result is kept.
                        var panelB = Brep.CreatePlanarBreps(panelLineB.ToNurbsCurve(), docTol)[0];
                        panelU.Add(panelB);

                    }
                }

                var midPanelU = new List<Brep>();

                // In-between hexagons exist only where two columns and two rows meet, (numU - 1)
                // by (numV - 1), filled with i outer and j inner. midPanelU holds the same objects
                // as panelU, so morphing panelU changes them too; the seam copies below are
                // duplicated before that happens.
                for (int i = 0; i < numU - 1; i++)
                {
                    for (int j = 0; j < numV - 1; j++)
                    {
                        var panelOffset = (Vector3d.XAxis * 1.5 * i * unitScale) + (Vector3d.YAxis * j * unitScale);
                        var panelPtsB = new List<Point3d>();
                        foreach (var item in cornerLeftPanelPolyline)
                        {
                            panelPtsB.Add(item + panelOffset);

                        }
                        var panelLineB = new Polyline(panelPtsB);
                        var panelB = Brep.CreatePlanarBreps(panelLineB.ToNurbsCurve(), docTol)[0];
                        panelU.Add(panelB);
                        midPanelU.Add(panelB);
                    }
                }



                var edgePanelU = new List<Brep>();
                var bottomPanelU = new List<Brep>();
                var topPanelU = new List<Brep>();
                // Half hexagon on the left edge between two rows, filling from x = 0 to the
                // slanted sides of the neighboring main hexagons; these left pieces and their
                // right mirrors are collected in topPanelU.
                var topPanelPolyline = new Polyline(new List<Point3d>
                    {
                    new Point3d(0 * unitScale,1.5 * unitScale, 0 * unitScale),
                    new Point3d(0 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    new Point3d(0.25 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    new Point3d(0.5 * unitScale, 1 * unitScale, 0* unitScale),
                    new Point3d(0.25 * unitScale, 1.5 * unitScale, 0 * unitScale),
                    new Point3d(0 * unitScale, 1.5 * unitScale, 0 * unitScale),
                    });

                for (int j = 0; j < numV - 1; j++)
                {
                    var panelOffset = (Vector3d.YAxis * j * unitScale);
                    var panelPtsB = new List<Point3d>();
                    foreach (var item in topPanelPolyline)
                    {
                        panelPtsB.Add(item + panelOffset);

                    }
                    var panelLineB = new Polyline(panelPtsB);
                    var panelB = Brep.CreatePlanarBreps(panelLineB.ToNurbsCurve(), docTol)[0];
                    var plB = panelB.DuplicateBrep();
                    // Mirroring across x = 0.75 * numU, the middle of the 1.5 * numU wide
                    // reference, moves each left piece to the right edge; for numU = 4 the mirror
                    // line is x = 3 and the right edge is x = 6.
                    plB.Transform(Transform.Mirror(new Plane(new Point3d(((numU * 1.5) * 0.5) * unitScale, 0, 0), Vector3d.XAxis)));


                    edgePanelU.Add(panelB);
                    edgePanelU.Add(plB);

                    topPanelU.Add(panelB);
                    topPanelU.Add(plB);




                }

                // Half of an in-between hexagon cut off by the bottom edge, below the gap between
                // columns i and i + 1; its mirror across y = numV / 2 fills the top edge.
                var bottomPanelPolyline = new Polyline(new List<Point3d>
                    {
                    new Point3d(1 * unitScale, 0 * unitScale, 0 * unitScale),
                    new Point3d(1.25 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    new Point3d(1.75 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    new Point3d(2* unitScale, 0 * unitScale, 0 * unitScale),
                    new Point3d(1 * unitScale, 0 * unitScale, 0 * unitScale),

                    });
                //创建边界panel的基本单元uv方向边界轨道面

                for (int i = 0; i < numU - 1; i++)
                {
                    var panelOffset = (Vector3d.XAxis * 1.5 * i * unitScale);
                    var panelPtsB = new List<Point3d>();
                    foreach (var item in bottomPanelPolyline)
                    {
                        panelPtsB.Add(item + panelOffset);

                    }
                    var panelLineB = new Polyline(panelPtsB);
                    var panelB = Brep.CreatePlanarBreps(panelLineB.ToNurbsCurve(), docTol)[0];
                    var plB = panelB.DuplicateBrep();
                    plB.Transform(Transform.Mirror(new Plane(new Point3d(0, (numV * 0.5) * unitScale, 0), Vector3d.YAxis)));

                    edgePanelU.Add(panelB);
                    edgePanelU.Add(plB);

                    bottomPanelU.Add(panelB);
                    bottomPanelU.Add(plB);




                }

                //接缝处的边缘panel
                var bottomPrototypeMoveU = new List<Brep>();
                var topPrototypeMoveU = new List<Brep>();
                for (int i = 0; i < Math.Min(2, bottomPanelU.Count); i++)
                {
                    // The bottom edge pieces for column 0 and their top mirrors are shifted left
                    // one column to sit across the U seam. With numU = 1 there are none.
                    var pB = bottomPanelU[i].DuplicateBrep();
                    pB.Transform(Transform.Translation(Vector3d.XAxis * -1.5 * unitScale));
                    bottomPrototypeMoveU.Add(pB);
                }
                for (int i = 0; i < Math.Min(2, topPanelU.Count); i++)
                {
                    // The first left and right edge pieces are shifted down one cell to cover the
                    // V seam. With numV = 1 there are none.
                    var pB = topPanelU[i].DuplicateBrep();
                    pB.Transform(Transform.Translation(Vector3d.YAxis * -1 * unitScale));
                    topPrototypeMoveU.Add(pB);
                }

                //创建四个角上的 corner panel
                var left01 = Brep.CreatePlanarBreps(new Polyline(new List<Point3d> {

                        new Point3d(0 * unitScale, 0 * unitScale, 0 * unitScale),
                    new Point3d(0 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    new Point3d(0.25 * unitScale, 0.5 * unitScale, 0 * unitScale),
                    new Point3d(0.5 * unitScale, 0 * unitScale, 0 * unitScale),
                    new Point3d(0 * unitScale, 0 * unitScale, 0 * unitScale)}).ToNurbsCurve(), docTol)[0];
                // Corner piece at the origin, bounded by both edges and by the lower-left and
                // bottom sides of the first main hexagon; mirrors across x = 0.75 * numU and y =
                // numV / 2 place copies in the other three corners.
                var left02 = left01.DuplicateBrep();
                var left03 = left01.DuplicateBrep();
                left02.Transform(Transform.Mirror(new Plane(new Point3d((numU * 1.5 * 0.5) * unitScale, 0, 0), Vector3d.XAxis)));
                left03.Transform(Transform.Mirror(new Plane(new Point3d(0, (numV * 0.5) * unitScale, 0), Vector3d.YAxis)));
                var left04 = left02.DuplicateBrep();
                left04.Transform(Transform.Mirror(new Plane(new Point3d(0, (numV * 0.5) * unitScale, 0), Vector3d.YAxis)));

                var cornerPanelU = new List<Brep>();
                cornerPanelU.Add(left01);
                cornerPanelU.Add(left02);
                cornerPanelU.Add(left03);
                cornerPanelU.Add(left04);

                //组成边界处的panel组合
                var combinePanelU = new List<Brep>();
                // Corners and all edge pieces close the border; they are placed only when the
                // surface is open in both directions.
                combinePanelU.AddRange(cornerPanelU);
                combinePanelU.AddRange(edgePanelU);

                //U方向接缝处的内部panel
                var columnPanelUL = new List<Brep>();
                // The first numV - 1 entries of midPanelU are column i = 0, shifted left one
                // 1.5-wide column to straddle the U seam. With numU = 1 there are none.
                for (int i = 0; i < Math.Min(numV - 1, midPanelU.Count); i++)
                {
                    var pB = midPanelU[i].DuplicateBrep();
                    pB.Transform(Transform.Translation(Vector3d.XAxis * -1.5 * unitScale));
                    columnPanelUL.Add(pB);
                }

                //V方向接缝处的内部panel
                var columnPanelUB = new List<Brep>();
                // Stepping by numV - 1 reads the j = 0 entry of each column, the in-between
                // hexagon nearest the bottom edge; shifted one row down, it straddles y = 0 at the
                // V seam. For numU = 3 and numV = 4 the indexes are 0 and 3. With numU or numV of
                // 1, midPanelU is empty and the loop does not run.
                for (int i = 0; i < midPanelU.Count; i += (numV - 1))
                {
                    var pB = midPanelU[i].DuplicateBrep();
                    pB.Transform(Transform.Translation(Vector3d.YAxis * -1 * unitScale));
                    columnPanelUB.Add(pB);

                }







                //—————————————创建轨道面————————————


                //封闭情况
                //在U方向闭合
                if (srf.Surfaces[0].IsClosed(0) == true)
                {

                    // Closed in U, tested first, so a surface closed in both directions takes this
                    // branch. Main and in-between hexagons and the top and bottom pieces use the
                    // plain mapping; the left and right pieces and the corners are left out
                    // because the seam joins those sides.
                    var wideSrf = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, numU * 1.5 * unitScale, numV * unitScale);
                    var wideMorph = new SporphSpaceMorph(Brep.CreateFromCornerPoints(wideSrf.ToPolyline()[0], wideSrf.ToPolyline()[1], wideSrf.ToPolyline()[2], wideSrf.ToPolyline()[3], docTol).Surfaces[0],
                                                         srf.Surfaces[0]);

                    var mainGuids = new List<Guid>();
                    foreach (var panel in panelU)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            mainGuids.Add(id);
                        }
                    }

                    var edgeGuids = new List<Guid>();
                    foreach (var panel in bottomPanelU)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            edgeGuids.Add(id);
                        }
                    }


                    var wideSrf1 = Brep.CreateFromCornerPoints(wideSrf.ToPolyline()[0], wideSrf.ToPolyline()[1], wideSrf.ToPolyline()[2], wideSrf.ToPolyline()[3], docTol).Surfaces[0];
                    wideSrf1.SetDomain(0, new Interval(0, 1));
                    wideSrf1.SetDomain(1, new Interval(0, 1));
                    // Shifting left by half of the 1.5 * numU width and moving the U seam to 0.5
                    // lines x = 0 up with the original seam, where columnPanelUL and
                    // bottomPrototypeMoveU now sit after their 1.5-cell shift.
                    wideSrf1.Transform(Transform.Translation(Vector3d.XAxis * -numU * 1.5 * 0.5 * unitScale));

                    var wideSrf2 = srf.DuplicateBrep().Surfaces[0];
                    wideSrf2.SetDomain(0, new Interval(0, 1));
                    wideSrf2.SetDomain(1, new Interval(0, 1));
                    var currentWideSrf2 = Brep.ChangeSeam(wideSrf2.ToBrep().Faces[0], 0, 0.5, docTol).Faces[0];
                    currentWideSrf2.SetDomain(0, new Interval(0, 1));
                    currentWideSrf2.SetDomain(1, new Interval(0, 1));




                    var wideMorph1 = new SporphSpaceMorph(wideSrf1, currentWideSrf2);


                    foreach (var panel in columnPanelUL)
                    {
                        if (wideMorph1.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            mainGuids.Add(id);

                        }
                    }
                    foreach (var panel in bottomPrototypeMoveU)
                    {
                        if (wideMorph1.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            edgeGuids.Add(id);

                        }
                    }





                    // Hexagons and edge pieces go into separate groups.
                    doc.Groups.Add(mainGuids);

                    doc.Groups.Add(edgeGuids);



                }
                //在V方向闭合
                else if (srf.Surfaces[0].IsClosed(1) == true)
                {
                    // Closed in V only: the same scheme along V, using the left and right pieces
                    // from topPanelU and seam pieces shifted one row down.
                    var wideSrf = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, numU * 1.5 * unitScale, numV * unitScale);
                    var wideMorph = new SporphSpaceMorph(Brep.CreateFromCornerPoints(wideSrf.ToPolyline()[0], wideSrf.ToPolyline()[1], wideSrf.ToPolyline()[2], wideSrf.ToPolyline()[3], docTol).Surfaces[0],
                                                         srf.Surfaces[0]);


                    var mainGuids = new List<Guid>();
                    foreach (var panel in panelU)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            mainGuids.Add(id);
                        }
                    }

                    var edgeGuids = new List<Guid>();
                    foreach (var panel in topPanelU)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            edgeGuids.Add(id);
                        }
                    }


                    var wideSrf0 = Brep.CreateFromCornerPoints(wideSrf.ToPolyline()[0], wideSrf.ToPolyline()[1], wideSrf.ToPolyline()[2], wideSrf.ToPolyline()[3], docTol).Surfaces[0];
                    wideSrf0.SetDomain(0, new Interval(0, 1));
                    wideSrf0.SetDomain(1, new Interval(0, 1));
                    // The half-height shift plus a V seam moved to 0.5 makes y = 0 of this
                    // reference meet the original seam, where columnPanelUB and topPrototypeMoveU
                    // sit after their one-row shift.
                    wideSrf0.Transform(Transform.Translation(Vector3d.YAxis * -numV * 0.5 * unitScale));
                    var wideSrf3 = srf.DuplicateBrep().Surfaces[0];
                    wideSrf3.SetDomain(0, new Interval(0, 1));
                    wideSrf3.SetDomain(1, new Interval(0, 1));
                    var currentWideSrf3 = Brep.ChangeSeam(wideSrf3.ToBrep().Faces[0], 1, 0.5, docTol).Faces[0];
                    currentWideSrf3.SetDomain(0, new Interval(0, 1));
                    currentWideSrf3.SetDomain(1, new Interval(0, 1));

                    var wideMorph0 = new SporphSpaceMorph(wideSrf0, currentWideSrf3);

                    foreach (var panel in columnPanelUB)
                    {
                        if (wideMorph0.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            mainGuids.Add(id);

                        }
                    }
                    foreach (var panel in topPrototypeMoveU)
                    {
                        if (wideMorph0.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            edgeGuids.Add(id);

                        }
                    }





                    doc.Groups.Add(mainGuids);

                    doc.Groups.Add(edgeGuids);



                }
                //在两个方向都不闭合
                else
                {
                    // Open in both directions: one mapping for all hexagons, then the corners and
                    // every edge piece as a second group.
                    var wideSrf = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, numU * 1.5 * unitScale, numV * unitScale);
                    var wideMorph = new SporphSpaceMorph(Brep.CreateFromCornerPoints(wideSrf.ToPolyline()[0], wideSrf.ToPolyline()[1], wideSrf.ToPolyline()[2], wideSrf.ToPolyline()[3], docTol).Surfaces[0],
                                                         srf.Surfaces[0]);

                    var mainGuids = new List<Guid>();
                    foreach (var panel in panelU)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            mainGuids.Add(id);
                        }
                    }
                    doc.Groups.Add(mainGuids);

                    var cornerGuids = new List<Guid>();
                    foreach (var panel in combinePanelU)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            cornerGuids.Add(id);

                        }
                    }



                    doc.Groups.Add(cornerGuids);



                }






            }
            //错缝砖
            else if (selOptIndex == 7)
            {
                // Staggered bricks: testSrf is a one-cell square, and testSrf1 below is that
                // square moved half a cell right and one row up, the brick of an offset row.
                var testSrf = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, 1 * unitScale, 1 * unitScale);
                var testSrf1 = testSrf;
                testSrf1.Transform(Transform.Translation(Vector3d.XAxis * 0.5 * unitScale + Vector3d.YAxis * 1 * unitScale));
                var panelA = new List<Brep>();
                //XY方向创建edge panel
                for (int i = 0; i < numU; i++)
                {
                    // Rows j = 0, 2, 4 and so on get numU aligned bricks each; numV = 5 fills rows
                    // 0, 2 and 4.
                    for (int j = 0; j < numV; j += 2)
                    {
                        var panelOffset = (Vector3d.XAxis * i * unitScale) + (Vector3d.YAxis * j * unitScale);
                        var panelPts = new List<Point3d>();
                        foreach (var item in testSrf.ToPolyline())
                        {
                            panelPts.Add(item + panelOffset);

                        }
                        var panel1 = new Polyline(panelPts);
                        var panelBrep = Brep.CreateFromCornerPoints(panel1[0], panel1[1], panel1[2], panel1[3], docTol);
                        panelA.Add(panelBrep);


                    }

                }
                var panelB = new List<Brep>();
                //XY方向创建mid panel
                for (int i = 0; i < numU - 1; i++)
                {
                    // Odd rows get numU - 1 bricks offset by half a cell, from x = 0.5 to numU -
                    // 0.5; each goes into panelA for the document and into panelB for the seam
                    // copies. For numU = 3 and numV = 4, rows 1 and 3 each hold bricks at 0.5..1.5
                    // and 1.5..2.5.
                    for (int j = 0; j < numV - 1; j += 2)
                    {
                        var panelOffset = (Vector3d.XAxis * i * unitScale) + (Vector3d.YAxis * j * unitScale);
                        var panelPts = new List<Point3d>();
                        foreach (var item in testSrf1.ToPolyline())
                        {
                            panelPts.Add(item + panelOffset);

                        }
                        var panel1 = new Polyline(panelPts);
                        var panelBrep = Brep.CreateFromCornerPoints(panel1[0], panel1[1], panel1[2], panel1[3], docTol);
                        panelA.Add(panelBrep);
                        panelB.Add(panelBrep);


                    }

                }

                //creat panels move left along u=============
                var panelLeft = new List<Brep>();
                // panelB is filled with i outer and j stepping by 2, so each column holds
                // floor(numV/2) bricks. The first floor(numV/2) entries are therefore column 0.
                // For example, numV = 5 gives rows 0 and 2, which is 2 bricks. With numU = 1 there
                // are none.
                for (int i = 0; i < Math.Min(Math.Floor((double)numV / 2), panelB.Count); i++)
                {
                    var p = panelB[i].DuplicateBrep();
                    p.Transform(Transform.Translation(Vector3d.XAxis * -1 * unitScale));
                    panelLeft.Add(p);


                }

                //creat top activated edge=============
                var edgeBox0 = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, 0.5 * unitScale, 1 * unitScale);
                // Half brick, half a cell wide, at the left end of row 1. One is made per odd row
                // and mirrored across x = numU / 2 to the right end, so an offset row reads half,
                // whole bricks, half.
                edgeBox0.Transform(Transform.Translation(Vector3d.YAxis * 1 * unitScale));
                var panelU = new List<Brep>();
                for (int j = 0; j < numV - 1; j += 2)
                {
                    var panelOffset = (Vector3d.YAxis * j * unitScale);
                    var panelPts = new List<Point3d>();
                    foreach (var item in edgeBox0.ToPolyline())
                    {
                        panelPts.Add(item + panelOffset);

                    }
                    var panel1 = new Polyline(panelPts);
                    var panelBrep = Brep.CreateFromCornerPoints(panel1[0], panel1[1], panel1[2], panel1[3], docTol);


                    var p = panelBrep.DuplicateBrep();
                    p.Transform(Transform.Mirror(new Plane(new Point3d((numU * 0.5) * unitScale, 0, 0), Vector3d.XAxis)));

                    panelU.Add(panelBrep);
                    panelU.Add(p);

                }



                //——————————组成整体————————————
                var panelGuids = new List<Guid>();

                //U方向闭合
                if (srf.Surfaces[0].IsClosed(0) == true)
                {
                    // Closed in U: the half bricks are left out, and the column-0 offset bricks,
                    // shifted one cell left to span x = -0.5 to 0.5, cover both row ends at the
                    // seam.
                    var wideSrf = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, numU * unitScale, numV * unitScale);
                    var wideMorph = new SporphSpaceMorph(Brep.CreateFromCornerPoints(wideSrf.ToPolyline()[0], wideSrf.ToPolyline()[1], wideSrf.ToPolyline()[2], wideSrf.ToPolyline()[3], docTol).Surfaces[0],
                                                          srf.Surfaces[0]);

                    foreach (var panel in panelA)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            panelGuids.Add(id);
                        }
                    }


                    var wideSrf1 = Brep.CreateFromCornerPoints(wideSrf.ToPolyline()[0], wideSrf.ToPolyline()[1], wideSrf.ToPolyline()[2], wideSrf.ToPolyline()[3], docTol).Surfaces[0];
                    wideSrf1.SetDomain(0, new Interval(0, 1));
                    wideSrf1.SetDomain(1, new Interval(0, 1));
                    // The half-width shift plus a U seam moved to 0.5 lines x = 0 of this
                    // reference up with the original seam, under the shifted bricks.
                    wideSrf1.Transform(Transform.Translation(Vector3d.XAxis * -numU * 0.5 * unitScale));

                    var wideSrf2 = srf.DuplicateBrep().Surfaces[0];
                    wideSrf2.SetDomain(0, new Interval(0, 1));
                    wideSrf2.SetDomain(1, new Interval(0, 1));
                    var currentWideSrf2 = Brep.ChangeSeam(wideSrf2.ToBrep().Faces[0], 0, 0.5, docTol).Faces[0];
                    currentWideSrf2.SetDomain(0, new Interval(0, 1));
                    currentWideSrf2.SetDomain(1, new Interval(0, 1));


                    var wideMorph1 = new SporphSpaceMorph(wideSrf1,
                                                   currentWideSrf2);

                    foreach (var panel in panelLeft)
                    {
                        if (wideMorph1.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            panelGuids.Add(id);

                        }
                    }

                    doc.Groups.Add(panelGuids);


                }
                //U方向不闭合
                else
                {
                    // Open in U: whole bricks and the half bricks at both row ends are morphed
                    // with one mapping into two groups.
                    var wideSrf = new Rectangle3d(Rhino.Geometry.Plane.WorldXY, numU * unitScale, numV * unitScale);
                    var wideMorph = new SporphSpaceMorph(Brep.CreateFromCornerPoints(wideSrf.ToPolyline()[0], wideSrf.ToPolyline()[1], wideSrf.ToPolyline()[2], wideSrf.ToPolyline()[3], docTol).Surfaces[0],
                                                          srf.Surfaces[0]);

                    foreach (var panel in panelA)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            panelGuids.Add(id);
                        }
                    }

                    doc.Groups.Add(panelGuids);

                    var moveEdgePanelGuids = new List<Guid>();
                    foreach (var panel in panelU)
                    {
                        if (wideMorph.Morph(panel))
                        {
                            var id = doc.Objects.Add(panel);
                            moveEdgePanelGuids.Add(id);

                        }
                    }

                    doc.Groups.Add(moveEdgePanelGuids);

                }






            }

            // Reached after every layout branch, and also when the index matches none of them.
            return Result.Success;


        }

        /// <summary>
        /// 按照参数曲线的指定数量，进行等分，并返回对应等分点
        /// </summary>
        /// <param name="c">被划分曲线</param>
        /// <param name="n">需要段数</param>
        /// <returns>点列</returns>
        public List<Point3d> dividePts(Curve c, int n)
        {

            // DivideByCount with ends included gives n + 1 parameters, so n = 4 on a line of
            // length 4 returns points at lengths 0, 1, 2, 3 and 4; callers index the list up to n.
            var pts = new List<Point3d>();
            foreach (var t in c.DivideByCount(n, true))
            {

                var ptT = c.PointAt(t);
                pts.Add(ptT);

            }

            return pts;

        }

        /// <summary>
        /// Returns points along curve, ordered by position: its start, up to N - 2 random interior
        /// points kept at least tol from either end, and its end. RunCommand uses consecutive pairs
        /// as panel sides. For N of 2 or less the list is empty.
        /// </summary>
        public List<Point3d> GenerateRandomPointsOnCurve(Curve curve, int N, double tol)
        {
            // The points at length tol from each end mark where the curve is split; midCur, the
            // middle piece, is the only range random points are drawn from, for example 0.5 to 3.5
            // on a line of length 4 with tol 0.5.
            var controlPt0 = curve.PointAtLength(tol);
            var controlPt1 = curve.PointAtLength(curve.GetLength() - tol);

            curve.ClosestPoint(controlPt0, out var tt0);
            curve.ClosestPoint(controlPt1, out var tt1);

            var divList = new List<double> { tt0, tt1 };
            var newCurves = curve.Split(divList);
            var midCur = newCurves[1];

            var locPtList = new List<Point3d>();



            if (curve == null || !curve.IsValid || N < 2)
            {
                return locPtList;
            }

            // 计算曲线长度
            var length = midCur.GetLength();

            // 获取曲线起点和终点
            var startPoint = curve.PointAtLength(0);
            var endPoint = curve.PointAtLength(curve.GetLength());

            if (N <= 2)
            {
                return locPtList;
            }

            // 生成中间随机点
            var numRandomPoints = N - 2;
            for (int i = 0; i < numRandomPoints; i++)
            {
                // LengthParameter turns a random arc length into a curve parameter, so points are
                // spread evenly by length rather than by parameter.
                var randomLength = random.NextDouble() * length;
                midCur.LengthParameter(randomLength, out var t);

                var randomPoint = midCur.PointAt(t);
                locPtList.Add(randomPoint);
            }

            //排序
            var paraList = new List<double>();
            foreach (var pt in locPtList)
            {
                midCur.ClosestPoint(pt, out var tempPara);
                paraList.Add(tempPara);
            }

            // Points are drawn in random order; the index list that SortList returns for their
            // parameters on midCur reorders them along the curve, so consecutive pairs bound
            // neighboring panels.
            Rs_Functions.Rs_Functions.SortList(paraList, out var indList);

            var sortList = new List<Point3d>();
            foreach (var index in indList)
            {
                sortList.Add(locPtList[index]);
            }

            // The sorted points pass through RemoveClosePoints with the same tol before the
            // curve's ends are added.
            var newSortList = Rs_Functions.Rs_Functions.RemoveClosePoints(sortList, tol);

            // The ends are added after that filtering, so both stay in the result; random points
            // at 1.2 and 2.9 on a line of length 4 give 0, 1.2, 2.9, 4, that is three panels of
            // widths 1.2, 1.7 and 1.1.
            newSortList.Insert(0, startPoint);
            newSortList.Add(endPoint);


            return newSortList;

        }
        /// <summary>
        /// Returns ascending values in 0..1 that always include 0 and 1 and, when count is above 2,
        /// extra random values each at least minDistance from all others, up to count values in
        /// total.
        /// </summary>
        public static List<double> GenerateDistinctRandomNumbers(int count, double minDistance)
        {
            var randomNumbers = new List<double> { 0, 1 };

            // Drawing stops after 100 tries, so a large minDistance or count yields fewer values
            // instead of looping on; callers then get fewer cut intervals.
            int maxAttempts = 100; // Set a maximum number of attempts
            int attempts = 0;

            while (randomNumbers.Count < count && attempts < maxAttempts)
            {
                var randomNumber = random.NextDouble();
                // A draw is kept only if no value already in the list, the ends 0 and 1 included,
                // lies closer than minDistance.
                if (!randomNumbers.Any(x => Math.Abs(x - randomNumber) < minDistance))
                {
                    randomNumbers.Add(randomNumber);
                }
                attempts++;
            }

            // Sorting after drawing gives ascending cut positions, so neighboring entries bound
            // one interval.
            randomNumbers.Sort();

            return randomNumbers;
        }
    }
}
