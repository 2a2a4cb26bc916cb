/*
 * Computes how a wall's two side curves meet neighbouring walls in a Rhino document, then builds
 * and writes the wall solids. SolveAndGenerate offsets a base curve into two sides and runs
 * SolveJoint at each end. SolveJoint treats a single neighbour near an end as an L or T joint and
 * reshapes the sides to virtual intersections; two or more neighbours are queued for boolean
 * subtraction. JoinTwoWalls and ExtendWall move one end of a base curve to an intersection chosen
 * from pick points, re-offset and miter the sides, and rewrite the walls through
 * UpdateNeighborInDoc. The only held state is the document, whose tolerance and unit scale are
 * read on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.UI;
using Rhino.Geometry.Intersect;

namespace SmartWallPlugin
{
  public class WallSolver
  {
    private RhinoDoc _doc;
    public WallSolver(RhinoDoc doc) { _doc = doc; }

    /// <summary>
    /// Returns copies of the stored sides when both exist, so callers can trim them without
    /// touching the WallInfo. Otherwise both sides are re-offset from the base curve by plus and
    /// minus half the width, taking the first piece of each offset; either may come back null.
    /// </summary>
    private void GetOrCalculateSideCurves(WallInfo info, out Curve left, out Curve right)
    {
      double tol = _doc.ModelAbsoluteTolerance;
      if (info.LeftCurve != null && info.RightCurve != null)
      {
        left = info.LeftCurve.DuplicateCurve();
        right = info.RightCurve.DuplicateCurve();
      }
      else
      {
        left = info.BaseCurve.Offset(Plane.WorldXY, info.Width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];
        right = info.BaseCurve.Offset(Plane.WorldXY, -info.Width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];
      }
    }

    /// <summary>
    /// Returns null when either offset or the Brep build fails. With isPreview true, the document
    /// is never written: neighbours keep their geometry and no boolean cuts are made.
    /// </summary>
    public Brep SolveAndGenerate(Curve baseCurve, double width, double height, List<WallInfo> neighbors, out Curve finalLeft, out Curve finalRight, bool isPreview)
    {
      double tol = _doc.ModelAbsoluteTolerance;
      // A positive and a negative offset give the two sides (named left and right here), each half
      // the width from the base line on the world XY plane.
      Curve leftCrv = baseCurve.Offset(Plane.WorldXY, width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];
      Curve rightCrv = baseCurve.Offset(Plane.WorldXY, -width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];

      // Assigned before the null check, so the out values hold the raw offsets even on the early
      // return.
      finalLeft = leftCrv;
      finalRight = rightCrv;

      if (leftCrv == null || rightCrv == null) return null;

      // Collects ids of walls met at crossings by either end; the set keeps a wall seen at both
      // ends from being subtracted twice.
      HashSet<Guid> obstaclesToCut = new HashSet<Guid>();

      // The start is solved first, and the end call receives the sides already changed by it.
      SolveJoint(true, baseCurve, width, neighbors, ref leftCrv, ref rightCrv, isPreview, obstaclesToCut);
      SolveJoint(false, baseCurve, width, neighbors, ref leftCrv, ref rightCrv, isPreview, obstaclesToCut);

      finalLeft = leftCrv;
      finalRight = rightCrv;

      Brep newWall = WallBuilder.CreateFromSides(leftCrv, rightCrv, height);
      if (newWall == null) return null;

      // Cutters are looked up by id, and any that are missing or not a Brep are skipped. If the
      // difference fails the uncut wall is kept; if it yields several pieces, only the first is
      // kept.
      if (!isPreview && obstaclesToCut.Count > 0)
      {
        List<Brep> cutters = new List<Brep>();
        foreach (var id in obstaclesToCut)
        {
          RhinoObject rhObj = _doc.Objects.FindId(id);
          if (rhObj != null && rhObj.Geometry is Brep brep) cutters.Add(brep);
        }
        if (cutters.Count > 0)
        {
          Brep[] results = Brep.CreateBooleanDifference(new[] { newWall }, cutters, tol);
          if (results != null && results.Length > 0) newWall = results[0];
        }
      }
      return newWall;
    }

    private void SolveJoint(bool isStart, Curve curBase, double curWidth, List<WallInfo> neighbors, ref Curve curLeft, ref Curve curRight, bool isPreview, HashSet<Guid> obstaclesToCut)
    {
      Point3d ptJoint = isStart ? curBase.PointAtStart : curBase.PointAtEnd;
      // The search radius is twice the wall width, e.g. 0.4 for a width of 0.2.
      double maxDist = curWidth * 2.0;

      List<WallInfo> hits = new List<WallInfo>();
      foreach (var n in neighbors)
      {
        if (n.BaseCurve == null) continue;
        // 除端点外，还检测点到墙体基线曲线的最近距离，以识别 T 型墙（端点触碰墙中部）
        double d1 = ptJoint.DistanceTo(n.BaseCurve.PointAtStart);
        double d2 = ptJoint.DistanceTo(n.BaseCurve.PointAtEnd);
        // A neighbour whose base curve passes near this end counts even when both of its ends are
        // far away; this is how the middle of another wall is found.
        bool onCurve = n.BaseCurve.ClosestPoint(ptJoint, out double ct) &&
                       ptJoint.DistanceTo(n.BaseCurve.PointAt(ct)) < maxDist;
        if (d1 < maxDist || d2 < maxDist || onCurve)
        {
          hits.Add(n);
        }
      }

      if (hits.Count == 0) return;

      // With more than one neighbour, this end is left square and every hit is queued for
      // subtraction from the new wall.
      if (hits.Count > 1) // X 字型
      {
        foreach (var h in hits) obstaclesToCut.Add(h.ObjectId);
        return;
      }

      WallInfo neighbor = hits[0];
      double distStart = ptJoint.DistanceTo(neighbor.BaseCurve.PointAtStart);
      double distEnd = ptJoint.DistanceTo(neighbor.BaseCurve.PointAtEnd);
      // If the neighbour is short enough that both its ends fall within the radius, the start
      // wins, since only nIsStart is passed on.
      bool nIsStart = (distStart < maxDist);
      bool nIsEnd = (distEnd < maxDist);

      GetOrCalculateSideCurves(neighbor, out Curve nLeft, out Curve nRight);

      // If the neighbour's sides cannot be had, this end stays as the plain offset.
      if (nLeft == null || nRight == null) return;

      if (nIsStart || nIsEnd)
      {
        HandleLJoin(isStart, curWidth, neighbor, nIsStart, ref curLeft, ref curRight, ref nLeft, ref nRight, isPreview);
      }
      else // T 型或连接在墙中间
      {
        HandleTJoin(isStart, curWidth, neighbor, ref curLeft, ref curRight, nLeft, nRight);
      }
    }

    /// <summary>
    /// Tries two pairings of sides: natural (left with left, right with right) and cross (left with
    /// right, right with left). Both walls' sides are trimmed or extended to the chosen corner
    /// points, and the neighbour is rewritten in the document only outside preview.
    /// </summary>
    private void HandleLJoin(bool isStart, double curWidth, WallInfo neighbor, bool nIsStart, ref Curve curLeft, ref Curve curRight, ref Curve nLeft, ref Curve nRight, bool isPreview)
    {
      Point3d curLJointPt = isStart ? curLeft.PointAtStart : curLeft.PointAtEnd;
      Point3d curRJointPt = isStart ? curRight.PointAtStart : curRight.PointAtEnd;

      Curve nBaseCopy = neighbor.BaseCurve.DuplicateCurve();
      // The neighbour's base is extended by the current width at both ends, so crossing tests
      // still register when a corner lies past the neighbour's end.
      nBaseCopy = nBaseCopy.Extend(CurveEnd.Both, curWidth, CurveExtensionStyle.Line) ?? nBaseCopy;

      Point3d pLl_nLl = GetVirtualIntersection(curLeft, nLeft);
      Point3d pRr_nRr = GetVirtualIntersection(curRight, nRight);
      Point3d pLl_nRr = GetVirtualIntersection(curLeft, nRight);
      Point3d pRr_nLl = GetVirtualIntersection(curRight, nLeft);

      // Each pairing scores 99 if either corner point is missing. It scores 1 if the segment from
      // a current side's end to its corner crosses the neighbour's base, and 0 otherwise; the
      // lower score wins.
      int scoreNatural = 0;
      if (pLl_nLl == Point3d.Unset || pRr_nRr == Point3d.Unset) scoreNatural = 99;
      else
      {
        if (IsSegmentCrossingInfiniteLine(curLJointPt, pLl_nLl, nBaseCopy) ||
            IsSegmentCrossingInfiniteLine(curRJointPt, pRr_nRr, nBaseCopy)) scoreNatural = 1;
      }

      int scoreCross = 0;
      if (pLl_nRr == Point3d.Unset || pRr_nLl == Point3d.Unset) scoreCross = 99;
      else
      {
        if (IsSegmentCrossingInfiniteLine(curLJointPt, pLl_nRr, nBaseCopy) ||
            IsSegmentCrossingInfiniteLine(curRJointPt, pRr_nLl, nBaseCopy)) scoreCross = 1;
      }

      // On a tie, the pairing is set by the kinds of ends that meet. Start-to-start or end-to-end
      // picks cross, because the two curves then run in opposite directions at the joint and their
      // positive offsets lie on opposite sides; start-to-end picks natural.
      bool useNatural = true;
      if (scoreNatural < scoreCross) useNatural = true;
      else if (scoreCross < scoreNatural) useNatural = false;
      else
      {
        Vector3d dirCur = curLeft.TangentAtStart;
        Vector3d dirNb = neighbor.BaseCurve.TangentAtStart;
        if (dirCur.IsParallelTo(dirNb) == -1)
        {
          if (isStart == nIsStart) useNatural = false;
          else useNatural = true;
        }
        else
        {
          if (isStart == nIsStart) useNatural = false;
          else useNatural = true;
        }
      }

      if (useNatural)
      {
        // If the chosen pairing lacks a corner point, no side at this joint is changed.
        if (pLl_nLl != Point3d.Unset && pRr_nRr != Point3d.Unset)
        {
          // Each corner point becomes the shared end of one current side and one neighbour side,
          // closing the miter without gap or overlap.
          ModifyCurveEnd(ref curLeft, pLl_nLl, isStart);
          ModifyCurveEnd(ref curRight, pRr_nRr, isStart);
          ModifyCurveEnd(ref nLeft, pLl_nLl, nIsStart);
          ModifyCurveEnd(ref nRight, pRr_nRr, nIsStart);
        }
      }
      else
      {
        if (pLl_nRr != Point3d.Unset && pRr_nLl != Point3d.Unset)
        {
          ModifyCurveEnd(ref curLeft, pLl_nRr, isStart);
          ModifyCurveEnd(ref curRight, pRr_nLl, isStart);
          // In the cross pairing, the neighbour's right side takes the corner of the current left
          // side, and its left side takes the corner of the current right side.
          ModifyCurveEnd(ref nRight, pLl_nRr, nIsStart);
          ModifyCurveEnd(ref nLeft, pRr_nLl, nIsStart);
        }
      }

      if (!isPreview) UpdateNeighborInDoc(neighbor, nLeft, nRight);
    }

    /// <summary>
    /// Trims or extends the branch's sides to whichever host side lies nearer each branch end; the
    /// host wall itself is not changed. Each side chooses on its own, so both normally stop on the
    /// host face that faces the branch.
    /// </summary>
    private void HandleTJoin(bool isStart, double curWidth, WallInfo hostWall, ref Curve branchLeft, ref Curve branchRight, Curve hostLeft, Curve hostRight)
    {
      Point3d pInL = isStart ? branchLeft.PointAtStart : branchLeft.PointAtEnd;
      Point3d pInR = isStart ? branchRight.PointAtStart : branchRight.PointAtEnd;

      Curve hL = FindClosestCurve(pInL, hostLeft, hostRight);
      Curve hR = FindClosestCurve(pInR, hostLeft, hostRight);

      Point3d iL = GetVirtualIntersection(branchLeft, hL);
      Point3d iR = GetVirtualIntersection(branchRight, hR);

      if (iL != Point3d.Unset) ModifyCurveEnd(ref branchLeft, iL, isStart);
      if (iR != Point3d.Unset) ModifyCurveEnd(ref branchRight, iR, isStart);
    }

    private Curve FindClosestCurve(Point3d pt, Curve c1, Curve c2)
    {
      c1.ClosestPoint(pt, out double t1);
      c2.ClosestPoint(pt, out double t2);
      // On a tie the second curve is returned.
      return (pt.DistanceTo(c1.PointAt(t1)) < pt.DistanceTo(c2.PointAt(t2))) ? c1 : c2;
    }

    /// <summary>
    /// Tests against the curve it is given; here that is the neighbour's base extended by the wall
    /// width.
    /// </summary>
    private bool IsSegmentCrossingInfiniteLine(Point3d start, Point3d end, Curve baseCurve)
    {
      // A missing corner counts as crossing, so a pairing without it scores as bad.
      if (start == Point3d.Unset || end == Point3d.Unset) return true;
      Line seg = new Line(start, end);
      // Segments shorter than 0.001 model units count as not crossing.
      if (seg.Length < 0.001) return false;

      double tol = _doc.ModelAbsoluteTolerance;
      var events = Rhino.Geometry.Intersect.Intersection.CurveLine(baseCurve, seg, tol, tol);
      if (events.Count > 0) return true;
      return false;
    }

    private Point3d GetVirtualIntersection(Curve c1, Curve c2)
    {
      double tol = _doc.ModelAbsoluteTolerance;
      // Two straight curves are intersected as infinite lines (finite flag false), returning the
      // point on the first; parallel lines give Unset.
      if (c1 is LineCurve lc1 && c2 is LineCurve lc2)
      {
        if (Rhino.Geometry.Intersect.Intersection.LineLine(lc1.Line, lc2.Line, out double tA, out double tB, tol, false))
          return lc1.Line.PointAt(tA);
        return Point3d.Unset;
      }

      // Extension lengths are given in meters and converted to model units, e.g. in a millimeter
      // model 0.1 m becomes 100 and 3 m becomes 3000. A near-zero scale falls back to 1.
      double scale = RhinoMath.UnitScale(UnitSystem.Meters, _doc.ModelUnitSystem);
      if (scale < RhinoMath.ZeroTolerance) scale = 1.0;

      // The short extension is tried first, so a nearby crossing is preferred over ones found only
      // with the longer reach.
      double safeLen1 = 0.1 * scale;
      Point3d pt = TryIntersectWithExtension(c1, c2, safeLen1, tol);
      if (pt != Point3d.Unset) return pt;

      double safeLen2 = 3.0 * scale;
      Point3d pt2 = TryIntersectWithExtension(c1, c2, safeLen2, tol);
      if (pt2 != Point3d.Unset) return pt2;

      return Point3d.Unset;
    }

    /// <summary>
    /// Both curves are extended smoothly at both ends and intersected with a tolerance 10% looser
    /// than the model's. Non-overlap hits are ranked by the distance of PointA to c1's end plus
    /// PointB to c2's start. If every hit is an overlap, the first one is returned.
    /// </summary>
    private Point3d TryIntersectWithExtension(Curve c1, Curve c2, double extLen, double baseTol)
    {
      Curve ext1 = c1.DuplicateCurve();
      Curve ext2 = c2.DuplicateCurve();
      ext1 = ext1.Extend(CurveEnd.Both, extLen, CurveExtensionStyle.Smooth) ?? ext1;
      ext2 = ext2.Extend(CurveEnd.Both, extLen, CurveExtensionStyle.Smooth) ?? ext2;
      double searchTol = baseTol * 1.1;
      var events = Rhino.Geometry.Intersect.Intersection.CurveCurve(ext1, ext2, searchTol, searchTol);
      if (events != null && events.Count > 0)
      {
        var validEvents = events.Where(e => !e.IsOverlap).ToList();
        if (validEvents.Count > 0)
          return validEvents.OrderBy(e => e.PointA.DistanceTo(c1.PointAtEnd) + e.PointB.DistanceTo(c2.PointAtStart)).First().PointA;
        return events[0].PointA;
      }
      return Point3d.Unset;
    }


    /// <summary>
    /// The new sides are stored on info before the Brep is built, so they stay even if building
    /// fails. The rebuilt solid has internal cutters subtracted again (keeping the first piece) and
    /// replaces the document object.
    /// </summary>
    public void UpdateNeighborInDoc(WallInfo info, Curve newLeft, Curve newRight)
    {
      info.LeftCurve = newLeft;
      info.RightCurve = newRight;
      Brep newBrep = WallBuilder.CreateFromSides(newLeft, newRight, info.Height);
      if (newBrep == null) return;

      // 重新挖出窗户、门洞等内部开口
      if (info.InternalCutters != null && info.InternalCutters.Count > 0)
      {
        double tol = _doc.ModelAbsoluteTolerance;
        Brep[] cut = Brep.CreateBooleanDifference(new[] { newBrep }, info.InternalCutters, tol);
        if (cut != null && cut.Length > 0) newBrep = cut[0];
      }

      if (_doc.Objects.Replace(info.ObjectId, newBrep))
      {
        RhinoObject rhObj = _doc.Objects.FindId(info.ObjectId);
        if (rhObj != null)
        {
          // After a successful replace, a copy of the object's attributes is passed to
          // info.AttachToAttributes and written back; if the replace fails, attributes are left as
          // they were.
          ObjectAttributes attr = rhObj.Attributes.Duplicate();
          info.AttachToAttributes(attr);
          _doc.Objects.ModifyAttributes(info.ObjectId, attr, true);
        }
      }
    }

    /// <summary>
    /// Moves one end of crv to newPt by trimming or extending. Only crv is reassigned, and a null
    /// curve or invalid point leaves it unchanged.
    /// </summary>
    private void ModifyCurveEnd(ref Curve crv, Point3d newPt, bool setStart)
    {
      if (crv == null || !newPt.IsValid) return;

      double t;
      if (!crv.ClosestPoint(newPt, out t)) return;

      Interval dom = crv.Domain;
      double tStart = dom.Min;
      double tEnd = dom.Max;

      // If the closest parameter lies inside the curve away from the target end, the point is on
      // the curve's body and the end is trimmed. For example, with domain [0,10], setStart false
      // and t = 7, the curve becomes [0,7]. Otherwise the point lies beyond that end and the curve
      // is extended to it.
      bool currentlyTrimmed = false;
      if (setStart)
      {
        if (t > tStart + RhinoMath.ZeroTolerance)
          currentlyTrimmed = true;
      }
      else
      {
        if (t < tEnd - RhinoMath.ZeroTolerance)
          currentlyTrimmed = true;
      }

      Curve result = null;
      if (currentlyTrimmed)
      {
        if (setStart)
          result = crv.Trim(new Interval(t, tEnd));
        else
          result = crv.Trim(new Interval(tStart, t));
      }
      else
      {
        // Lines and polylines extend straight; other curves extend smoothly.
        CurveExtensionStyle style = (crv is LineCurve || crv is PolylineCurve)
                   ? CurveExtensionStyle.Line
                   : CurveExtensionStyle.Smooth;
        if (setStart)
          result = crv.Extend(CurveEnd.Start, style, newPt);
        else
          result = crv.Extend(CurveEnd.End, style, newPt);
      }

      if (result != null && result.IsValid)
      {
        // The closest point can sit off the curve sideways, so the end is snapped exactly onto
        // newPt; this makes both curves of a joint share the same corner.
        if (setStart) result.SetStartPoint(newPt);
        else result.SetEndPoint(newPt);
        crv = result;
      }
      else
      {
        // If trimming or extending gave no valid curve, a LineCurve still has its end moved
        // directly; other curve types keep their old end.
        LineCurve lc = crv as LineCurve;
        if (lc != null)
        {
          if (setStart) lc.SetStartPoint(newPt);
          else lc.SetEndPoint(newPt);
          crv = lc;
        }
      }
    }

    // ==========================================================
    // [核心新增] 双墙连接求交算法
    // ==========================================================
    public void JoinTwoWalls(WallInfo w1, WallInfo w2, Point3d pick1, Point3d pick2)
    {
      // 寻找两段墙在无限延长线下的交点
      Point3d intersectPt = GetIntersectionWithIntent(w1.BaseCurve, pick1, w2.BaseCurve, pick2);
      // With no intersection, a message is printed and neither wall is changed.
      if (intersectPt == Point3d.Unset)
      {
        RhinoApp.WriteLine("Walls are parallel or cannot intersect.");
        return;
      }

      // 保存原有边线，用于恢复另一端
      Curve w1_old_l = w1.LeftCurve?.DuplicateCurve();
      // Copies are taken before the base curves move; a wall with no stored sides gets nulls here,
      // and RestoreOtherEnd then skips it.
      Curve w1_old_r = w1.RightCurve?.DuplicateCurve();
      Curve w2_old_l = w2.LeftCurve?.DuplicateCurve();
      Curve w2_old_r = w2.RightCurve?.DuplicateCurve();

      // 修改中心线，确保让鼠标靠近的方向延伸并相交
      bool isW1Start = AdjustBaseCurveByPickPoint(w1, intersectPt, pick1);
      // Each call moves that wall's base end in place and returns true when the joint is at the
      // start.
      bool isW2Start = AdjustBaseCurveByPickPoint(w2, intersectPt, pick2);

      // 提取两段墙更新后的内外边缘线
      double tol = _doc.ModelAbsoluteTolerance;
      // Offsetting the moved bases gives sides that reach the intersection.
      Curve w1_l = w1.BaseCurve.Offset(
          Plane.WorldXY, w1.Width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];
      Curve w1_r = w1.BaseCurve.Offset(
          Plane.WorldXY, -w1.Width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];
      Curve w2_l = w2.BaseCurve.Offset(
          Plane.WorldXY, w2.Width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];
      Curve w2_r = w2.BaseCurve.Offset(
          Plane.WorldXY, -w2.Width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];

      // The four sides are then restored and passed to HandleLJoin with preview off, which
      // rewrites w2 in the document; w1 is rewritten from its mitered sides afterwards.
      if (w1_l == null || w1_r == null || w2_l == null || w2_r == null) return;

      // 恢复止头接口的另外一端，防止墙体被拽飞
      RestoreOtherEnd(ref w1_l, w1_old_l, isW1Start);
      // The far ends are set back to the old sides' ends, so a miter made earlier at the other
      // joint is not replaced by a square offset end.
      RestoreOtherEnd(ref w1_r, w1_old_r, isW1Start);
      RestoreOtherEnd(ref w2_l, w2_old_l, isW2Start);
      RestoreOtherEnd(ref w2_r, w2_old_r, isW2Start);

      // 执行连接修剪算法
      HandleLJoin(isW1Start, w1.Width, w2, isW2Start,
                  ref w1_l, ref w1_r, ref w2_l, ref w2_r, false);

      // 将拼接好的无缝墙体重新生成并覆写
      UpdateNeighborInDoc(w1, w1_l, w1_r);
    }

    // ==========================================================
    // [核心新增] 墙体延伸算法
    // ==========================================================
    public bool ExtendWall(WallInfo sourceWall, WallInfo targetBoundary, Point3d pickPoint)
    {
      // 求 BaseCurve 的无限延长交点
      Point3d intersectPt = GetBaseLinesIntersection(sourceWall.BaseCurve, targetBoundary.BaseCurve, pickPoint);

      // With no intersection, false is returned and nothing is changed.
      if (intersectPt == Point3d.Unset) return false;

      Curve s_l_old = sourceWall.LeftCurve?.DuplicateCurve();
      Curve s_r_old = sourceWall.RightCurve?.DuplicateCurve();

      // 让源墙体的对应端点强行延伸/削减到交点处
      bool isStart = AdjustBaseCurveByPickPoint(sourceWall, intersectPt, pickPoint);

      // 重生源墙体的左右边缘线
      double tol = _doc.ModelAbsoluteTolerance;
      Curve s_l = sourceWall.BaseCurve.Offset(
          Plane.WorldXY, sourceWall.Width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];
      Curve s_r = sourceWall.BaseCurve.Offset(
          Plane.WorldXY, -sourceWall.Width / 2.0, tol, CurveOffsetCornerStyle.Sharp)?[0];

      if (s_l == null || s_r == null) return false;

      // 保护另外侧不被抹零
      RestoreOtherEnd(ref s_l, s_l_old, isStart);
      RestoreOtherEnd(ref s_r, s_r_old, isStart);

      // 将新墙体边缘线突破自身宽度，完美接续到目标边缘线上
      GetOrCalculateSideCurves(targetBoundary, out Curve t_l, out Curve t_r);
      // The source's far end picks the target face that faces the source. Its sides are then cut
      // back to that face, so the wall stops at the target's surface rather than its centreline;
      // e.g. for a target 0.2 wide, they stop 0.1 short of the centreline.
      if (t_l != null && t_r != null)
      {
        Point3d endPt = isStart ? sourceWall.BaseCurve.PointAtEnd : sourceWall.BaseCurve.PointAtStart;
        Curve hostSide = FindClosestCurve(endPt, t_l, t_r);

        Point3d pL11 = GetVirtualIntersection(s_l, hostSide);
        Point3d pR11 = GetVirtualIntersection(s_r, hostSide);

        if (pL11 != Point3d.Unset) ModifyCurveEnd(ref s_l, pL11, isStart);
        if (pR11 != Point3d.Unset) ModifyCurveEnd(ref s_r, pR11, isStart);
      }

      // Runs even when the target's sides are missing; the source's sides then end at the target's
      // centreline.
      UpdateNeighborInDoc(sourceWall, s_l, s_r);
      return true;
    }

    /// <summary>
    /// With the joint at the start, only the end point is reset, and the other way round. Only that
    /// single point is moved.
    /// </summary>
    private void RestoreOtherEnd(ref Curve newCrv, Curve oldCrv, bool isJointAtStart)
    {
      if (oldCrv == null) return;
      if (isJointAtStart)
        newCrv.SetEndPoint(oldCrv.PointAtEnd);
      else
        newCrv.SetStartPoint(oldCrv.PointAtStart);
    }

    /// <summary>
    /// For a line, the base is split at the intersection X into start-to-X and X-to-end. If the
    /// pick is nearer the first piece, the end moves to X and false is returned; otherwise the
    /// start moves. For example, with base (0,0)-(10,0), X = (12,0) and pick (9,0), the distances
    /// are 0 against 1, so the end becomes (12,0). Ties move the start.
    /// </summary>
    private bool AdjustBaseCurveByPickPoint(WallInfo wall, Point3d intersectPt, Point3d pickPt)
    {
      Point3d p0 = wall.BaseCurve.PointAtStart;
      Point3d p1 = wall.BaseCurve.PointAtEnd;

      if (wall.BaseCurve is LineCurve)
      {
        LineCurve lc0 = new LineCurve(p0, intersectPt);
        LineCurve lc1 = new LineCurve(intersectPt, p1);

        lc0.ClosestPoint(pickPt, out double t0);
        lc1.ClosestPoint(pickPt, out double t1);

        double d0 = pickPt.DistanceTo(lc0.PointAt(t0));
        double d1 = pickPt.DistanceTo(lc1.PointAt(t1));

        if (d0 < d1)
        {
          wall.BaseCurve.SetEndPoint(intersectPt);
          return false;
        }
        else
        {
          wall.BaseCurve.SetStartPoint(intersectPt);
          return true;
        }
      }
      else
      {
        // Other curves use a copy reparameterized to [0,1]. A pick on its first half extends the
        // start to X with an arc, otherwise the end. If extension fails, the original base is
        // kept.
        Curve opt1 = wall.BaseCurve.DuplicateCurve();
        opt1.Domain = new Interval(0, 1);
        opt1.ClosestPoint(pickPt, out double tParam);
        if (tParam < 0.5)
        {
          wall.BaseCurve = opt1.Extend(CurveEnd.Start, CurveExtensionStyle.Arc, intersectPt) ?? wall.BaseCurve;
          return true;
        }
        else
        {
          wall.BaseCurve = opt1.Extend(CurveEnd.End, CurveExtensionStyle.Arc, intersectPt) ?? wall.BaseCurve;
          return false;
        }
      }
    }

    // 用无限扩展相交求出实质交点
    private Point3d GetIntersectionWithIntent(Curve c1, Point3d pick1, Curve c2, Point3d pick2)
    {
      // The pick points decide which single end of each base is extended by 50 m in model units,
      // straight for lines and polylines and smooth otherwise. The first non-overlap hit is
      // returned, or else the first overlap.
      double tol = _doc.ModelAbsoluteTolerance;

      // 判断点击方向
      c1.ClosestPoint(pick1, out double t1);
      // A normalized parameter below 0.5 means the pick lies on the start half.
      bool c1_is_start = (c1.Domain.NormalizedParameterAt(t1) < 0.5);

      c2.ClosestPoint(pick2, out double t2);
      bool c2_is_start = (c2.Domain.NormalizedParameterAt(t2) < 0.5);

      // 采取 50 米安全长度延长
      double scale = RhinoMath.UnitScale(
          UnitSystem.Meters, _doc.ModelUnitSystem);
      if (scale < RhinoMath.ZeroTolerance) scale = 1.0;
      double extLen = 50.0 * scale;

      Curve ext1 = c1.DuplicateCurve();
      Curve ext2 = c2.DuplicateCurve();

      CurveExtensionStyle style1 = (c1 is LineCurve || c1 is PolylineCurve)
                 ? CurveExtensionStyle.Line
                 : CurveExtensionStyle.Smooth;
      CurveExtensionStyle style2 = (c2 is LineCurve || c2 is PolylineCurve)
                 ? CurveExtensionStyle.Line
                 : CurveExtensionStyle.Smooth;

      if (c1_is_start) ext1 = ext1.Extend(CurveEnd.Start, extLen, style1) ?? ext1;
      else ext1 = ext1.Extend(CurveEnd.End, extLen, style1) ?? ext1;

      if (c2_is_start) ext2 = ext2.Extend(CurveEnd.Start, extLen, style2) ?? ext2;
      else ext2 = ext2.Extend(CurveEnd.End, extLen, style2) ?? ext2;

      double searchTol = tol * 1.1;
      var events = Rhino.Geometry.Intersect.Intersection.CurveCurve(ext1, ext2, searchTol, searchTol);
      if (events != null && events.Count > 0)
      {
        var validEvents = events.Where(e => !e.IsOverlap).ToList();
        if (validEvents.Count > 0)
          return validEvents.First().PointA;
        return events[0].PointA;
      }

      return Point3d.Unset;
    }

    /// <summary>
    /// Straight curves are intersected as infinite lines. Other curves are extended 200 m at both
    /// ends, and the first intersection event is returned unfiltered.
    /// </summary>
    private Point3d GetBaseLinesIntersection(Curve c1, Curve c2)
    {
      double tol = _doc.ModelAbsoluteTolerance;

      if (c1 is LineCurve lc1 && c2 is LineCurve lc2)
      {
        if (Rhino.Geometry.Intersect.Intersection.LineLine(lc1.Line, lc2.Line,
                        out double tA, out double tB, tol, false))
        {
          return lc1.Line.PointAt(tA);
        }
        return Point3d.Unset;
      }

      double scale = RhinoMath.UnitScale(UnitSystem.Meters, _doc.ModelUnitSystem);
      if (scale < RhinoMath.ZeroTolerance) scale = 1.0;
      double extLen = 200.0 * scale;

      Curve ext1 = c1.DuplicateCurve();
      Curve ext2 = c2.DuplicateCurve();

      ext1 = ext1.Extend(
          CurveEnd.Both, extLen, CurveExtensionStyle.Smooth) ?? ext1;
      ext2 = ext2.Extend(
          CurveEnd.Both, extLen, CurveExtensionStyle.Smooth) ?? ext2;

      double searchTol = tol * 1.1;
      var events = Rhino.Geometry.Intersect.Intersection.CurveCurve(ext1, ext2, searchTol, searchTol);

      if (events != null && events.Count > 0)
      {
        return events[0].PointA;
      }

      return Point3d.Unset;
    }

    /// <summary>
    /// Extends only the picked end of c1 but both ends of c2, each by 200 m in model units. Among
    /// the non-overlap hits, it returns the one nearest c1's picked endpoint. It returns Unset when
    /// every hit is skipped.
    /// </summary>
    private Point3d GetBaseLinesIntersection(Curve c1, Curve c2, Point3d pickPt1)
    {
      double tol = _doc.ModelAbsoluteTolerance;

      // 先判断 c1 鼠标点击的是哪一端（哪一端是实际的墙体接口连接端）
      c1.ClosestPoint(pickPt1, out double p1);
      bool c1_is_start = (c1.Domain.NormalizedParameterAt(p1) < 0.5);
      Point3d pt1 = c1_is_start ? c1.PointAtStart : c1.PointAtEnd;

      double scale = RhinoMath.UnitScale(UnitSystem.Meters, _doc.ModelUnitSystem);
      if (scale < RhinoMath.ZeroTolerance) scale = 1.0;
      double extLen = 200.0 * scale;

      // 只延长鼠标点击的那一端，保持另一端干燥，以免测量出错
      Curve ext1 = c1.DuplicateCurve();
      Curve ext2 = c2.DuplicateCurve();

      if (c1_is_start)
        ext1 = ext1.Extend(CurveEnd.Start, extLen, CurveExtensionStyle.Smooth) ?? ext1;
      else
        ext1 = ext1.Extend(CurveEnd.End, extLen, CurveExtensionStyle.Smooth) ?? ext1;

      // 目标墙两端都延伸，再从所有交点中取离实际连接端最近的那个
      ext2 = ext2.Extend(CurveEnd.Both, extLen, CurveExtensionStyle.Smooth) ?? ext2;

      double searchTol = tol * 1.1;
      var events = Rhino.Geometry.Intersect.Intersection.CurveCurve(ext1, ext2, searchTol, searchTol);

      if (events != null && events.Count > 0)
      {
        Point3d closestPt = Point3d.Unset;
        double minDist = double.MaxValue;

        foreach (var e in events)
        {
          if (e.IsOverlap) continue;

          Point3d pt = e.PointA;

          // 我们的目标是：找到距离鼠标点击端最近的交点，说明那是用户想连上的墙
          double dist = pt1.DistanceTo(pt);

          // 跳过已经位于原始墙体基线上的交点
          c1.ClosestPoint(pt, out double t1);
          // Hits lying on the original c1 are skipped. For example, if the source already crosses
          // the target mid-span, that crossing is ignored and only a crossing reached by the
          // extension can be chosen.
          if (pt.DistanceTo(c1.PointAt(t1)) < tol)
            continue;

          if (dist < minDist)
          {
            minDist = dist;
            closestPt = pt;
          }
        }

        return closestPt;
      }

      return Point3d.Unset;
    }
  }
}
