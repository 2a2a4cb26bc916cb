/*
 * Adds doors to wall solids in Rhino. RunCommand collects planar base curves, a frame width and a
 * door type, then the wall objects to cut. For each closed curve, doorGenerator measures the wall
 * between the two faces hit by a line through the curve's centroid and returns a cutter solid. On
 * the way it adds frame, leaf and handle geometry straight into the active document, using
 * splitBrep, HandleGenarator and closetsTwoBrep. ApplyDoorOpenings then applies every cutter to
 * every picked wall object.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Linq;

namespace RenmeTor.Architectrue
{
	public class rsDoor : Command
    {
        protected override void OnHelp()
        {
            // 1. 定义帮助页面的URL
            string url = "https://www.help-portal.example/detail/52";

            // 2. 只调用一次打开URL的方法
            OpenUrl(url);
        }

        /// <summary>
        /// 一个私有辅助方法，用于打开指定的URL。
        /// 如果打开失败，它会向Rhino命令行写入一条错误消息。
        /// </summary>
        /// <param name="url">要打开的网页地址。</param>
        private void OpenUrl(string url)
        {
            try
            {
                // 使用ProcessStartInfo可以更好地控制启动的进程
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true // 允许系统使用其默认程序来打开链接
                });
            }
            catch (System.Exception ex)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
		/// <summary>
		/// Rhino builds the command object; the constructor publishes it through the static
		/// Instance property.
		/// </summary>
		public rsDoor()
		{
			Instance = this;
		}

		///<summary>The only instance of the rsDoor command.</summary>
		public static rsDoor Instance { get; private set; }

		public override string EnglishName => "rsDoor";

		/// <summary>
		/// Stored in meters and kept in a static so the width carries over between runs. It is
		/// scaled to model units when shown and divided back when saved. Example: in a millimeter
		/// model unitValue is 1000, so 0.05 is offered as 50.
		/// </summary>
		public static double lastDoorFrameWidth = 0.05;
		/// <summary>
		/// Index into the door type option list: 0 opening, 1 single, 2 double, 3 auxiliary. It
		/// picks the matching doorType branch in doorGenerator.
		/// </summary>
		public static int lastDoorTyoe = 1;

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
			// Factor from meters to model units. Every fixed length in this file is written in
			// meters and multiplied by it.
			double unitValue = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);

			string selectDoorPlan, optionFrameWdith, optionDoorType;
			string selectWall, selectPlannarCrv, notPlannarCrv;
			string openningtype, singleOpenning,doubleOpenning,auxiliaryOpenning;
			// Prompts follow Rhino's interface language: "zh" gets Chinese text and any other
			// language gets English.
			var info = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
			if (info.TwoLetterISOLanguageName == "zh")
			{
				// 这是中文系统的代码-----------------------------------------------------
				selectDoorPlan = "请选择建立门的基础线";
				optionFrameWdith = "门框宽";
				optionDoorType = "类型";
				selectPlannarCrv = "请选择平面曲线";
				selectWall = "选择参照墙体";
				notPlannarCrv = "所选曲线不是平面封闭曲线";
				openningtype = "门洞";
				singleOpenning = "单开";
				doubleOpenning = "双开";
				auxiliaryOpenning = "子母门";
			}

			else
			{
				// 这是英文或其它语言系统的代码------------------------------------------
				selectDoorPlan = "Please select base crv to genarate door";
				optionFrameWdith = "FrameWdith";
				optionDoorType = "DoorType";
				selectPlannarCrv = "Please select plannar crv";
				selectWall = "Please select wall obj";
				notPlannarCrv = "Crvs are not plannar";
				openningtype = "Openning";
				singleOpenning = "Single";
				doubleOpenning = "Double";
				auxiliaryOpenning = "Auxiliary";
			}
			List<Curve> doorbaseCrvs = new List<Curve>();
			double doorFrameWidthScale = lastDoorFrameWidth * unitValue;
			// The lower bound is the model tolerance, so the frame width cannot be set to zero or
			// a negative value.
			var doorFrameWidth = new OptionDouble(doorFrameWidthScale, tol, double.MaxValue);
			// The order must match the doorType checks in doorGenerator: index 0 is a plain
			// opening with no leaf.
			var doortype = new string[]{openningtype,singleOpenning,doubleOpenning,auxiliaryOpenning};
			int currentIndex = lastDoorTyoe; // 保存当前选项索引

			GetObject go = new GetObject();
			go.SetCommandPrompt(selectDoorPlan);
			go.GeometryFilter = ObjectType.Curve;

			go.AddOptionDouble(optionFrameWdith, ref doorFrameWidth);
			int listIndex = go.AddOptionList(optionDoorType, doortype, currentIndex);

			// Keeps preselected curves selected across re-prompts, so changing an option does not
			// lose them.
			go.GroupSelect = true;
			go.SubObjectSelect = false;
			go.EnableClearObjectsOnEntry(false);
			go.EnableUnselectObjectsOnExit(false);
			go.DeselectAllBeforePostSelect = false;

			bool bHavePreselectedObjects = false;
			// GetMultiple(1, 0) asks for at least one curve with no upper limit. Changing an
			// option re-prompts, and the list choice is recorded. Preselected objects also trigger
			// one more prompt so the user can add to them. Any result other than Option or Object
			// cancels the command.
			while (true)
			{
				GetResult rc = go.GetMultiple(1, 0);
				if (rc == GetResult.Option)
				{
					go.EnablePreSelect(false, true);
					if (go.OptionIndex() == listIndex)
					{
						currentIndex = go.Option().CurrentListOptionIndex;
					}
					continue;
				}
				else if (rc == GetResult.Object)
				{
					if (go.ObjectsWerePreselected)
					{
						bHavePreselectedObjects = true;
						go.EnablePreSelect(false, true);
						continue;
					}
					break;
				}
				return Result.Cancel;
			}
			// The door type is saved only after a selection has succeeded.
			lastDoorTyoe = currentIndex;
			// Curves that were preselected are deselected afterwards so they do not stay
			// highlighted.
			if (bHavePreselectedObjects)
			{
				for (int i = 0; i < go.ObjectCount; i++)
				{
					RhinoObject rhObj = go.Object(i).Object();
					rhObj?.Select(false);
				}

				doc.Views.Redraw();
			}

			// Non-planar curves are skipped with a message. Closedness is checked later, before
			// each door is built.
			for (int i = 0; i < go.ObjectCount; i++)
			{
				Curve selectedCurve = go.Object(i).Curve();
				if (selectedCurve.IsPlanar(tol))
					doorbaseCrvs.Add(selectedCurve);
				else
					RhinoApp.WriteLine(selectPlannarCrv);
			}

			// The option value is read only after the loop, so edits made during any prompt count.
			// It is stored back in meters.
			doorFrameWidthScale = doorFrameWidth.CurrentValue;
			lastDoorFrameWidth = doorFrameWidthScale / unitValue;
			
			GetObject wallgo = new GetObject();
			wallgo.SetCommandPrompt(selectWall);
			wallgo.GeometryFilter = ObjectType.Brep;
			wallgo.SubObjectSelect = false;
			wallgo.EnablePreSelect(true, true);
			wallgo.GetMultiple(1, 0);

			// Cancelling or failing the wall pick ends the command before any geometry is built.
			if (wallgo.CommandResult() != Result.Success)
				return wallgo.CommandResult();
			
			
			List<ObjRef> wallObjs = new List<ObjRef>();
			var wallBreps = new List<Brep>();
			var wallAttr = new List<ObjectAttributes>();

			// Only solid breps are used for intersections. wallObjs keeps every picked object, so
			// openings are still attempted on non-solid ones.
			for (int i = 0; i < wallgo.ObjectCount; i++)
			{
				
				ObjRef wallRef = wallgo.Object(i);
				wallObjs.Add(wallRef);
				Brep b = wallRef.Brep();
				ObjectAttributes objAtr = wallRef.Object()?.Attributes;
				if (b != null && b.IsSolid)
				{
					wallBreps.Add(b);
					wallAttr.Add(objAtr);
				}
			}
			
			var doorbreps = new List<Brep>();
			foreach (var doorBaseCrv in doorbaseCrvs)
			{
				
				if (doorBaseCrv != null)
				{
					if (doorBaseCrv.IsClosed && doorBaseCrv.IsPlanar(tol))
					{
						// A null result means the wall could not be measured; that curve then adds
						// no cutter.
						Brep doorBrep = doorGenerator(doorBaseCrv, doorFrameWidthScale, wallBreps, tol, unitValue,currentIndex);
						if (doorBrep != null)
							doorbreps.Add(doorBrep);
					}

					else
						RhinoApp.WriteLine(notPlannarCrv);
				}
			}
			// Every cutter goes to every picked wall. Walls the cutter misses are left to
			// ApplyDoorOpenings and the boolean step.
			foreach (var obj in wallObjs)
			{
				ApplyDoorOpenings(doc, obj.Object(), doorbreps);
			}
			
			
			return Result.Success;
		}
		/// <summary>
		/// Builds one door from a closed planar curve and returns its cutter solid. Frame, leaf and
		/// handle parts are added to the active document here, not returned. A planar wall face
		/// gets straight extrusions. Any other face is handled by pulling, splitting and offsetting
		/// on the face.
		/// </summary>
		public Brep doorGenerator(Curve doorBaseCrv, double doorFrameWidth, List<Brep> wallBreps, double tol, double unitValue, int doorType)
		{
			Brep baseBrep = Brep.CreatePlanarBreps(doorBaseCrv, tol).FirstOrDefault();
			Point3d crvCenterPoint = AreaMassProperties.Compute(baseBrep).Centroid;
			Vector3d pullVector;
			baseBrep.Faces[0].ClosestPoint(crvCenterPoint, out double u, out double v);
			pullVector = baseBrep.Faces[0].NormalAt(u, v);

			// The probe runs 2 m along the curve's normal from the centroid, then is extended 2 m
			// back. In a millimeter model it spans 4000 mm centered on the door.
			Line pullLine = new Line(crvCenterPoint, pullVector, 2 * unitValue);
			pullLine.Extend(2 * unitValue, 0);
			
			var intersectWalls = new List<BrepFace> ();
			foreach (var wallBrep in wallBreps)
			{
				intersectWalls.AddRange(wallBrep.Faces);
			}
			var targetWalls = new List<Brep>();
			foreach (var wallFace in intersectWalls)
			{
								// Each wall face is tested on its own. Any face the probe crosses
								// is kept as a one-face brep.
								Rhino.Geometry.Intersect.Intersection.CurveBrepFace(pullLine.ToNurbsCurve(), wallFace, tol, out var bc, out var pts);

				if (pts.Length != 0)
				{
					targetWalls.Add(wallFace.DuplicateFace(false));
				}
			}

			// At least two crossed faces are needed to measure a thickness, so otherwise the door
			// is skipped.
			if (targetWalls.Count < 2)
			{
			    RhinoApp.WriteLine("没有找到相交的面，请检查墙体是否存在或基础线是否正确");
			    return null;
			}
			else
			{
			
			var executeWalls = closetsTwoBrep(crvCenterPoint, targetWalls);
			var crvPt = executeWalls[0].ClosestPoint(crvCenterPoint);
			// Wall thickness is the distance between the points on the two chosen faces that lie
			// closest to the centroid.
			double wallThickness = crvPt.DistanceTo(executeWalls[1].ClosestPoint(crvCenterPoint));
			var modle = new Brep();
			var baseCrvs = doorBaseCrv.DuplicateSegments().ToList();
			var zpos = new List<double>();
			// WorldXY is used when the curve's plane cannot be found; it is used only as the
			// offset plane.
			var basePlane = doorBaseCrv.TryGetPlane(out var outPlane) ? outPlane : Plane.WorldXY ;
			foreach (var c in baseCrvs)
			{
				// Each segment gets a 0..1 domain so PointAt(0.5) is its middle. Those middle Z
				// values go to SortList, whose returned index is the segment removed. The
				// remaining segments are joined into the open outline doorhInner.
				c.Domain = new Interval(0, 1);
				var mp = c.PointAt(0.5);
				zpos.Add(mp.Z);
			}
			baseCrvs.RemoveAt(Rs_Functions.Rs_Functions.SortList(zpos));
			var doorhInner = Curve.JoinCurves(baseCrvs).FirstOrDefault();
			// Only the first face of the nearer wall decides between the planar and the curved
			// branch.
			if (executeWalls[0].Faces[0].IsPlanar(tol))
			{
				var face1 = (Surface)executeWalls[0].Faces[0];
				// Both directions are set to 0..1 so (0.5, 0.5) is the face's parameter middle.
				// That frame's Z axis sets the extrusion direction for the frame, leaf and cutter.
				face1.SetDomain(0,new Interval(0,1));
				face1.SetDomain(1,new Interval(0,1));
				face1.FrameAt(0.5,0.5,out var basePlaceTest);

				// The outline is offset inward by the frame width. Its end connectors close the
				// band into the frame profile, and plrcrvMid closes the inner offset into the leaf
				// profile leftCutter.
				var offsetCrvs = doorhInner.Offset(basePlane, -doorFrameWidth, tol, CurveOffsetCornerStyle.Sharp);
				var innerPlrCrv = offsetCrvs.FirstOrDefault();
				var plrcrvStartLei = new Line(doorhInner.PointAtStart, innerPlrCrv.PointAtStart);
				var plrcrvEndtLei = new Line(doorhInner.PointAtEnd, innerPlrCrv.PointAtEnd);
				var plrcrvMid = new Line(innerPlrCrv.PointAtStart, innerPlrCrv.PointAtEnd);

				var planarFrameTest = Curve.JoinCurves(new List<Curve> { doorhInner, innerPlrCrv, plrcrvStartLei.ToNurbsCurve(), plrcrvEndtLei.ToNurbsCurve() }).FirstOrDefault();
				var testDoorHole = Brep.CreatePlanarBreps(planarFrameTest, tol).FirstOrDefault();
				var leftCutter = Brep.CreatePlanarBreps(new List<Curve> { innerPlrCrv, plrcrvMid.ToNurbsCurve() }, tol).FirstOrDefault();
				// Moves the leaf half a wall thickness along the frame's negative Z, toward the
				// wall's middle.
				leftCutter.Transform(Transform.Translation(basePlaceTest.ZAxis * -0.5*wallThickness));

				var testDoorHole1 = Extrusion.Create(planarFrameTest, basePlaceTest, -wallThickness, true);
				if (doorType == 0)
				{
					// The cutter is 1.1 times the wall thickness so it passes fully through.
					// Example: a 0.2 wall gives a 0.22 extrusion.
					modle = Extrusion.Create(doorBaseCrv, basePlaceTest, -wallThickness*1.1, true).ToBrep();
				}

				else if (doorType == 1)
				{
					modle = Extrusion.Create(doorBaseCrv, basePlaceTest, -wallThickness*1.1, true).ToBrep();
					// Single leaf: one handle placed along the full width of the leaf's closing
					// edge.
					var globleModel = HandleGenarator(plrcrvMid.ToNurbsCurve(), leftCutter, tol, unitValue);
					RhinoDoc.ActiveDoc.Objects.AddExtrusion(testDoorHole1);
					RhinoDoc.ActiveDoc.Objects.AddBrep(leftCutter);
					foreach (var brep in globleModel)
						RhinoDoc.ActiveDoc.Objects.AddBrep(brep);
				}
				else if (doorType == 2)
				{
					modle = Extrusion.Create(doorBaseCrv, basePlaceTest, -wallThickness*1.1, true).ToBrep();
 					var ll = plrcrvMid.ToNurbsCurve();
					ll.Domain = new Interval(0,1);
					// Double: the leaf is split at half its width. Handles sit on the 0–0.45 and
					// 0.55–1 spans, and the first span is reversed so each runs away from the
					// middle.
					splitBrep(ll,0.5,leftCutter,tol,out var halfBrep);
					var globleModel = new List<Brep>();
					var splitCrv1 = ll.Trim(new Interval(0,0.45));
					splitCrv1.Reverse();
					var splitCrv2 = ll.Trim(new Interval(0.55,1));
					globleModel.AddRange(HandleGenarator(splitCrv1, leftCutter, tol, unitValue));
					globleModel.AddRange(HandleGenarator(splitCrv2, leftCutter, tol, unitValue));
					RhinoDoc.ActiveDoc.Objects.AddExtrusion(testDoorHole1);
					
					foreach (var b in halfBrep)
						RhinoDoc.ActiveDoc.Objects.AddBrep(b);
					foreach (var brep in globleModel)
						RhinoDoc.ActiveDoc.Objects.AddBrep(brep);
				}
				else if (doorType == 3)
				{
					modle = Extrusion.Create(doorBaseCrv, basePlaceTest, -wallThickness*1.1, true).ToBrep();
 					var ll = plrcrvMid.ToNurbsCurve();
					ll.Domain = new Interval(0,1);
					// Auxiliary: split at 0.3, with handle spans 0–0.25 and 0.35–1. This gives one
					// narrow and one wide leaf.
					splitBrep(ll,0.3,leftCutter,tol,out var halfBrep);
					var globleModel = new List<Brep>();
					var splitCrv1 = ll.Trim(new Interval(0,0.25));
					splitCrv1.Reverse();
					var splitCrv2 = ll.Trim(new Interval(0.35,1));
					globleModel.AddRange(HandleGenarator(splitCrv1, leftCutter, tol, unitValue));
					globleModel.AddRange(HandleGenarator(splitCrv2, leftCutter, tol, unitValue));
					RhinoDoc.ActiveDoc.Objects.AddExtrusion(testDoorHole1);
					
					foreach (var b in halfBrep)
						RhinoDoc.ActiveDoc.Objects.AddBrep(b);
					foreach (var brep in globleModel)
						RhinoDoc.ActiveDoc.Objects.AddBrep(brep);
				}
				
				
			}
			else
			{
				var ex = executeWalls[0];

				// Curved wall: the base curve is pulled onto the nearer face, which is split
				// there. FindNormalAtClosestBrep returns the piece kw, and kw is offset by half
				// the thickness to the wall's middle as frmw.
				var inczcrv = doorBaseCrv.PullToBrepFace(ex.Faces[0], tol).FirstOrDefault();

				var odcc = ex.Split(new List<Curve> { inczcrv }, tol).ToList();
				var kw = new Brep();
				Rs_Functions.Rs_Functions.FindNormalAtClosestBrep(crvCenterPoint, odcc, out kw);
				var frmw = Rs_Functions.Rs_Functions.OffsetBrep(kw, wallThickness * -0.5);
				var frampro = Curve.JoinCurves(kw.Edges).FirstOrDefault();
				var offsetCrvs = doorhInner.Offset(basePlane, -doorFrameWidth, tol, CurveOffsetCornerStyle.Sharp);
				var innerPlrCrv = offsetCrvs.FirstOrDefault();
				var plrcrvMid = new Line(innerPlrCrv.PointAtStart, innerPlrCrv.PointAtEnd);
				var velcrvMid = plrcrvMid.ToNurbsCurve().PullToBrepFace(frmw.Faces[0], tol).FirstOrDefault();
				
				// The inner outline is extended 0.5 m at both ends before pulling, so the pulled
				// curve crosses frmw fully and can split it.
				var inewcrv = innerPlrCrv.Extend(CurveEnd.Both, 0.5*unitValue, CurveExtensionStyle.Line);

				var resIn = inewcrv.PullToBrepFace(frmw.Faces[0], tol);
				var splitPieces =frmw.Split(
					new List<Curve>
					{
						resIn[0]
					}
					, tol);
				var finalFrame = new List<Brep>();
				foreach (var sps in splitPieces)
				{
					
					finalFrame.Add(sps);
				}
				var edgeCounts = new List<double>();
				foreach(var sp in finalFrame)
				{
					edgeCounts.Add(sp.Edges.Count);
				}
				List<int> ic = new List<int>();
				// The pieces are ranked by edge count through SortList. The first two indices give
				// vall, used for handles and splitting, and hall, thickened into the leaf.
				Rs_Functions.Rs_Functions.SortList(edgeCounts,out ic);

				var vall = finalFrame[ic[0]];
				var hall = finalFrame[ic[1]];
				if(doorType == 0)
				{
					// The cutter is frmw offset by 2.1 times the thickness as a solid.
					modle = Rs_Functions.Rs_Functions.OffsetBrep(frmw, wallThickness * 2.1,true);
				}
				else if(doorType == 1)
				{
					modle = Rs_Functions.Rs_Functions.OffsetBrep(frmw, wallThickness * 2.1, true);
					var leaf = Rs_Functions.Rs_Functions.OffsetBrep(hall, wallThickness * 0.5, true);
					var globleModel = HandleGenarator(velcrvMid, vall, tol, unitValue);
					RhinoDoc.ActiveDoc.Objects.AddBrep(vall);
					foreach (var brep in globleModel)
						RhinoDoc.ActiveDoc.Objects.AddBrep(brep);
					RhinoDoc.ActiveDoc.Objects.AddBrep(leaf);
					RhinoDoc.ActiveDoc.Objects.AddCurve(resIn[0]);
				}
				else if(doorType == 2)
				{
					modle = Rs_Functions.Rs_Functions.OffsetBrep(frmw, wallThickness * 2.1, true);
					var leaf = Rs_Functions.Rs_Functions.OffsetBrep(hall, wallThickness * 0.5, true);
					var ll = velcrvMid;
					ll.Domain = new Interval(0,1);
					splitBrep(ll,0.5,vall,tol,out var halfBrep);
					foreach (var b in halfBrep)
						RhinoDoc.ActiveDoc.Objects.AddBrep(b);
					var globleModel = new List<Brep>();
					var splitCrv1 = ll.Trim(new Interval(0,0.45));
					splitCrv1.Reverse();
					var splitCrv2 = ll.Trim(new Interval(0.55,1));
					
					// Here the handles are generated on frmw, while the auxiliary branch below
					// uses vall.
					globleModel.AddRange( HandleGenarator(splitCrv1, frmw, tol, unitValue));
				
					globleModel.AddRange(HandleGenarator(splitCrv2, frmw, tol, unitValue));
					RhinoDoc.ActiveDoc.Objects.AddBrep(leaf);
					foreach (var brep in globleModel)
						RhinoDoc.ActiveDoc.Objects.AddBrep(brep);
				}
				else if(doorType == 3)
				{
					modle = Rs_Functions.Rs_Functions.OffsetBrep(frmw, wallThickness * 2.1, true);
					var leaf = Rs_Functions.Rs_Functions.OffsetBrep(hall, wallThickness * 0.5, true);
					var ll = velcrvMid;
					ll.Domain = new Interval(0,1);
					splitBrep(ll,0.3,vall,tol,out var halfBrep);
					var globleModel = new List<Brep>();
					var splitCrv1 = ll.Trim(new Interval(0,0.25));
					splitCrv1.Reverse();
					var splitCrv2 = ll.Trim(new Interval(0.35,1));
					
					globleModel.AddRange( HandleGenarator(splitCrv1, vall, tol, unitValue));
				
					globleModel.AddRange(HandleGenarator(splitCrv2, vall, tol, unitValue));
					RhinoDoc.ActiveDoc.Objects.AddBrep(leaf);
					foreach (var b in halfBrep)
						RhinoDoc.ActiveDoc.Objects.AddBrep(b);
					foreach (var brep in globleModel)
						RhinoDoc.ActiveDoc.Objects.AddBrep(brep);
				}
			}
		    return modle;
			}
		}
		
		
		/// <summary>
		/// Measures each brep's distance to pt through its closest point. It returns the breps at
		/// the first two indices SortList reports. The caller's check above guarantees at least two
		/// breps.
		/// </summary>
		public List<Brep> closetsTwoBrep(Point3d pt, List<Brep> breps)
		{
			List<double> distances = new List<double>();
			foreach(Brep b in breps)
			{
				double disPtToWall = pt.DistanceTo(b.ClosestPoint(pt));
				distances.Add(disPtToWall);
			}
			List<Brep> closetWall = new List<Brep>();
			List<int> listIndex = new List<int>();
			Rs_Functions.Rs_Functions.SortList(distances, out listIndex);
			closetWall.Add(breps[listIndex[0]]);
			closetWall.Add(breps[listIndex[1]]);
			return closetWall;
		}
		/// <summary>
		/// Cuts b with the plane perpendicular to guildCrv at parameter t, after resetting the
		/// curve's domain to 0..1. The caller's curve is changed too. The cutting curves are also
		/// added to the document, and the piece count goes to the command line.
		/// </summary>
		public void splitBrep(Curve guildCrv, double t, Brep b, double tol, out List<Brep> sb)
		{
			List<Brep> listbs = new List<Brep>();
			guildCrv.Domain = new Interval(0, 1);
			guildCrv.PerpendicularFrameAt(t, out var guidePlane);
			
			Intersection.BrepPlane(b, guidePlane, tol, out var splitCrvs, out var intersectPoints);
			foreach(var c in splitCrvs)
			{
				RhinoDoc.ActiveDoc.Objects.AddCurve(c);
			}
			listbs = b.Split(splitCrvs, tol).ToList();
			RhinoApp.WriteLine("split {0} breps", listbs.Count);
			sb = listbs;
		}
		public List<Brep> HandleGenarator(Curve guildCrv,Brep leaf, double tol, double unitValue)
		{
			var geos = new List<Brep>();
			// Handle sizes in meters scaled to the model. l0 is the base disk's depth, l1 the rod
			// length, l2 the strip width, and l3 the strip thickness.
			double l0 = ((0.015 * unitValue));
			double l1 = ((0.1 * unitValue));
			double l2 = ((0.01 * unitValue));
			double l3 = ((0.002 * unitValue));
			
			guildCrv.Domain = new Interval(0, 1);
			// The cut is taken at 10% along the guide curve. The first section curve is turned to
			// run upward, and the handle goes 1.1 m along it from the lower end.
			guildCrv.PerpendicularFrameAt(0.1, out var guidePlane);
			
			Intersection.BrepPlane(leaf, guidePlane, tol, out var splitCrvs, out var intersectPoints);
			Curve locaCrv = null;
			if (splitCrvs.Length != 0)
			{
				 locaCrv = splitCrvs[0];
			}
			if (locaCrv.PointAtEnd.Z < locaCrv.PointAtStart.Z)
			{
				locaCrv.Reverse();
			}
			var handlePoint = locaCrv.PointAtLength(1.1 * unitValue);
	
			leaf.Faces[0].ClosestPoint(handlePoint, out double u, out double v);
			leaf.Faces[0].FrameAt(u, v, out var framePlane);
		
			
			var handleForwad = guildCrv.TangentAt(0.1);

			
			// With the tangent as X and this vector as Y, the plane's Z runs along the leaf face
			// normal when the tangent lies in the face. That puts the handle across the leaf.
			var handleNormal = Vector3d.CrossProduct(handleForwad, framePlane.ZAxis);
			
			var handlePlane = new Plane(handlePoint, handleForwad, handleNormal);
			var circle = new Circle(handlePlane, 0.02 * unitValue);
			
			var baseBrep1 = Extrusion.Create(circle.ToNurbsCurve(), handlePlane, l0, true).ToBrep();
			// Shifts the disk back by half its depth so it straddles its plane.
			baseBrep1.Transform(Transform.Translation(handlePlane.ZAxis * (-0.5 * l0) * SysKernel.GeomoetryScale));
			geos.Add(baseBrep1);
			// The rod runs from the handle point along the plane's X axis for l1.
			var handleRod = new Line(handlePlane.Origin, handlePlane.XAxis * l1);
			
			var clip1 = Surface.CreateExtrusion(handleRod.ToNurbsCurve(), handlePlane.ZAxis * l2);
			
			// The two strips extend in opposite Z directions and are moved half the disk depth to
			// either side. Each is then offset by l3 into a solid, one on each face of the leaf.
			clip1.Transform(Transform.Translation(handlePlane.Normal * l0* 0.5));
			
			var clipBrep1 = Rs_Functions.Rs_Functions.OffsetBrep(clip1.ToBrep(), l3, true);
			var clip2 = Surface.CreateExtrusion(handleRod.ToNurbsCurve(), handlePlane.ZAxis * -l2);
			
			clip2.Transform(Transform.Translation(handlePlane.Normal * l0*-0.5));
			
			var clipBrep2 = Rs_Functions.Rs_Functions.OffsetBrep(clip2.ToBrep(), l3, true);
			geos.Add(clipBrep1);
			geos.Add(clipBrep2);

			return geos;
		}
		/// <summary>
		/// Does nothing when no cutters were built.
		/// </summary>
		private void ApplyDoorOpenings(RhinoDoc doc, RhinoObject targetObj, List<Brep> cutters)
		{
			if (cutters == null || cutters.Count == 0) return;

			// For a SmartWall object, copies of the cutters are stored on the wall info and the
			// wall is rebuilt by WallSolver.
			var wallInfo = SmartWallPlugin.WallInfo.FromObject(targetObj);

			if (wallInfo != null)
			{
				
				RhinoApp.WriteLine($"SmartWall detected. Absorbing {cutters.Count} cutters...");
				foreach (var c in cutters)
				{
					wallInfo.InternalCutters.Add(c.DuplicateBrep());
				}
				var solver = new SmartWallPlugin.WallSolver(doc);	
				// Missing side curves are rebuilt by offsetting the base curve by half the width
				// each way in WorldXY. Only the first offset result is kept.
				if (wallInfo.LeftCurve == null || wallInfo.RightCurve == null)
				{
					double tol = doc.ModelAbsoluteTolerance;
					wallInfo.LeftCurve = wallInfo.BaseCurve.Offset(Plane.WorldXY, wallInfo.Width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];
					wallInfo.RightCurve = wallInfo.BaseCurve.Offset(Plane.WorldXY, -wallInfo.Width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];
				}
				solver.UpdateNeighborInDoc(wallInfo, wallInfo.LeftCurve, wallInfo.RightCurve);
			}
			else
			{
				RhinoApp.WriteLine("Standard Brep detected. Performing boolean difference...");
				// For a plain object, an extrusion is converted to a brep first. Other geometry
				// types are left unchanged with no message.
				Brep targetBrep = targetObj.Geometry as Brep;
				if (targetBrep == null)
				{
					Extrusion ex = targetObj.Geometry as Extrusion;
					if (ex != null) targetBrep = ex.ToBrep();
				}
				if (targetBrep != null)
				{
					double tol = doc.ModelAbsoluteTolerance;
					Brep[] diffResult = Brep.CreateBooleanDifference(new[] { targetBrep }, cutters, tol);
					if (diffResult != null && diffResult.Length > 0)
					{
						// The first difference result replaces the original object, keeping its
						// id. Any extra pieces are added with the same attributes, and a null or
						// empty result leaves the wall as it was.
						doc.Objects.Replace(targetObj.Id, diffResult[0]);
						for (int i = 1; i < diffResult.Length; i++)
						{
							doc.Objects.AddBrep(diffResult[i], targetObj.Attributes);
						}
					}
					else
					{
						RhinoApp.WriteLine("Boolean operation failed.");
					}
				}
			}
			
		}
    }
}
