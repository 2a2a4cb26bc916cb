/*
 * Fits a unit mesh into each quad or triangle face of one or more picked target meshes and bends
 * it with a custom space morph. The command asks in turn for the target meshes, a reference
 * polyline and two unit meshes. It then offsets each target by minus one meter in model units, so
 * each face and its offset twin bound a prism. A PolyPrism built from the reference polygon and
 * that prism's two rims moves each unit vertex: the vertex's XY position gives polygon weights,
 * and its Z blends between the rims. If both picks are the same object, the unit is copied as it
 * is; otherwise attractor curves and a remap curve give each face a value that is passed to
 * RsTweenMesh.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rs_Functions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace RenmeTor.TilePoly
{
  public class rsTileMeshBlend : Command
  {
    /// <summary>
    /// Opens the help page through the shell so the default handler shows it.
    /// </summary>
    protected override void OnHelp()
    {
      string url = "https://docs.example/detail/97";
      OpenUrl(url);
    }

    private void OpenUrl(string url)
    {
      try
      {
        // UseShellExecute must be true for a URL to open; any failure is caught and only printed,
        // so help never stops the command.
        Process.Start(new ProcessStartInfo
        {
          FileName = url,
          UseShellExecute = true
        });
      }
      catch (Exception ex)
      {
        // 使用Rhinoceros的输出窗口打印错误信息

        RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
      }
    }
    public rsTileMeshBlend()
    {
      // Rhino creates the command once, so the static Instance points at that single registered
      // object.
      Instance = this;
    }

    public static rsTileMeshBlend Instance { get; private set; }
    public override string EnglishName => "rsTileMeshBlend";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
      double angletol = RhinoDoc.ActiveDoc.ModelAngleToleranceDegrees;
      // Scale from meters to model units, used for the offset depth below; in a millimeter model
      // SF is 1000, so the offset is -1000.
      double SF = Rhino.RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);

      string prompt_Target, prompt_Ref, prompt_A, prompt_B, prompt_fail, prompt_crv, prompt_crv2;
      CultureInfo appLanguage = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
      // Only a Chinese interface language gets Chinese prompts; every other language falls back to
      // English.
      if (appLanguage.TwoLetterISOLanguageName == "zh")
      {
        prompt_Target = "请选取流动目标网格";
        prompt_Ref = "请选取参照多边形";
        prompt_A = "请选取单元网格A";
        prompt_B = "请选取单元网格B";
        prompt_fail = "未选取有效网格";
        prompt_crv = "请选择干扰曲线";
        prompt_crv2 = "请选择过渡映射曲线";
      }
      else
      {
        prompt_Target = "Please select the target mesh to blend";
        prompt_Ref = "Please select reference polyline";
        prompt_A = "Please select mesh UnitA";
        prompt_B = "Please select mesh UnitB";
        prompt_fail = "No valid mesh selected";
        prompt_crv = "Selecting attractor crvs";
        prompt_crv2 = "Selecting remap crv";
      }

      List<Mesh> targetMesh = new List<Mesh>();
      using (GetObject go = new GetObject())
      {
        go.SetCommandPrompt(prompt_Target);
        go.DisablePreSelect();
        go.GroupSelect = true;
        go.GeometryFilter = ObjectType.Mesh;
        // At least one mesh, with no upper limit; GroupSelect lets a click on a grouped object
        // take in all members of its group.
        go.GetMultiple(1, 0);
        if (go.Result() != GetResult.Object) return Result.Failure;
        for (int i = 0; i < go.ObjectCount; i++)
        {
          Mesh m = go.Object(i).Mesh();
          if (m != null) targetMesh.Add(m);
        }
      }

      if (targetMesh.Count == 0)
      {
        RhinoApp.WriteLine(prompt_fail);
        return Result.Failure;
      }

      Polyline RefPolygon = new Polyline();
      using (GetObject go = new GetObject())
      {
        go.SetCommandPrompt(prompt_Ref);
        go.DisablePreSelect();
        go.GeometryFilter = ObjectType.Curve;
        // Exactly one curve; it must convert to a polyline of two or more points, or the command
        // stops and prints the prompt again.
        go.GetMultiple(1, 1);
        if (go.Result() != GetResult.Object) return Result.Failure;
        if (!go.Object(0).Curve().TryGetPolyline(out RefPolygon) || RefPolygon == null || RefPolygon.Count < 2)
        {
          RhinoApp.WriteLine(prompt_Ref);
          return Result.Failure;
        }
      }

      // prpick the mesh geometry
      Mesh UnitA = new Mesh();
      Guid UnitA_ID = new Guid();
      using (GetObject go = new GetObject())
      {
        go.SetCommandPrompt(prompt_A);
        go.DisablePreSelect();
        go.GeometryFilter = ObjectType.Mesh;
        go.GetMultiple(1, 1);
        if (go.Result() != GetResult.Object) return Result.Failure;
        ObjRef objref = go.Object(0);
        UnitA = objref.Mesh();
        UnitA_ID = objref.ObjectId;
      }
      Mesh UnitB = new Mesh();
      Guid UnitB_ID = new Guid();
      using (GetObject go = new GetObject())
      {
        go.SetCommandPrompt(prompt_B);
        go.DisablePreSelect();
        go.GeometryFilter = ObjectType.Mesh;
        go.GetMultiple(1, 1);
        if (go.Result() != GetResult.Object) return Result.Failure;
        ObjRef objref = go.Object(0);
        UnitB = objref.Mesh();
        UnitB_ID = objref.ObjectId;
      }

      if (UnitA == null || UnitB == null)
      {
        RhinoApp.WriteLine(prompt_fail);
        return Result.Failure;
      }

      // start the operation
      if (UnitA_ID == UnitB_ID)
      {
        Mesh UnitAM = UnitA.DuplicateMesh();

        foreach (Mesh m in targetMesh)
        {
          Mesh outerMesh = m.DuplicateMesh();
          outerMesh.Normals.ComputeNormals();
          // The offset copy gives the second rim of each prism; face indices from m are reused on
          // it, so it must keep m's vertex numbering.
          outerMesh = outerMesh.Offset(-1 * SF, false);
          for (int i = 0; i < m.Faces.Count; i++)
          {
            Polyline targetInnerPrism = new Polyline();
            Polyline targetOuterPrism = new Polyline();
            // Four corner indices are read for every face; a Rhino triangle stores its third
            // vertex again as the fourth, so triangles also yield four points.
            for (int j = 0; j < 4; j++)
            {
              targetInnerPrism.Add(m.Vertices[m.Faces[i][j]]);
              targetOuterPrism.Add(outerMesh.Vertices[m.Faces[i][j]]);
            }

            if (m.Faces[i].IsQuad)
            {
              PolyPrism polyPrism = new PolyPrism(RefPolygon, targetInnerPrism, targetOuterPrism);
              polyPrism.PreserveStructure = true;
              GeometryBase OutputPrism = UnitAM.Duplicate();
              // Morph changes the geometry in place, which is why a fresh duplicate of the unit is
              // made for every face.
              polyPrism.Morph(OutputPrism);
              doc.Objects.Add(OutputPrism);
            }
            else if (m.Faces[i].IsTriangle)
            {
              PolyPrism polyPrism = new PolyPrism(RefPolygon, targetInnerPrism, targetOuterPrism);
              polyPrism.PreserveStructure = true;
              GeometryBase OutputPrism = UnitAM.Duplicate();
              polyPrism.Morph(OutputPrism);
              doc.Objects.Add(OutputPrism);
            }
          }
        }
      }
      else
      {
        // Units that differ in topology give no tween mesh, so the command reports it and stops.
        if (Rs_Functions.Rs_Functions.RsTweenMesh(UnitA, UnitB, 0, tol) == null)
        {
          RhinoApp.WriteLine(prompt_fail);
          return Result.Failure;
        }
        List<Curve> Crvs = new List<Curve>();
        using (GetObject go = new GetObject())
        {
          go.SetCommandPrompt(prompt_crv);
          go.DisablePreSelect();
          go.GeometryFilter = ObjectType.Curve;
          go.GetMultiple(1, 0);
          if (go.Result() != GetResult.Object) return Result.Failure;
          for (int i = 0; i < go.ObjectCount; i++)
          {
            Curve c = go.Object(i).Curve();
            if (c != null) Crvs.Add(c);
          }
        }

        Curve Remapped = null;
        using (GetObject go = new GetObject())
        {
          go.SetCommandPrompt(prompt_crv2);
          go.DisablePreSelect();
          go.GeometryFilter = ObjectType.Curve;
          go.Get();
          if (go.Result() != GetResult.Object) return Result.Failure;
          Remapped = go.Object(0).Curve();
        }

        // All targets are merged into one mesh so the per-face values from the attractor step line
        // up with one face loop.
        Mesh targetCom = new Mesh();
        foreach (Mesh m in targetMesh)
        {
          targetCom.Append(m);
        }

        // crvt is read by face index of targetCom, so it must hold at least one value per face of
        // the merged mesh.
        List<double> crvt = Rs_Functions.Rs_Functions.attractorCrvRemapTVaule(Crvs, Remapped, targetCom, tol);
        {
          Mesh outerCom = targetCom.DuplicateMesh();
          outerCom.Normals.ComputeNormals();
          outerCom = outerCom.Offset(-1 * SF, false);
          for (int i = 0; i < targetCom.Faces.Count; i++)
          {
            Polyline targetInnerPrism = new Polyline();
            Polyline targetOuterPrism = new Polyline();
            for (int j = 0; j < 4; j++)
            {
              targetInnerPrism.Add(targetCom.Vertices[targetCom.Faces[i][j]]);
              targetOuterPrism.Add(outerCom.Vertices[targetCom.Faces[i][j]]);
            }
            if (targetCom.Faces[i].IsQuad)
            {
              PolyPrism polyPrism = new PolyPrism(RefPolygon, targetInnerPrism, targetOuterPrism);
              polyPrism.PreserveStructure = true;
              // Each face gets its own tween mesh built from its value, so no duplicate is needed
              // before morphing.
              Mesh mesh = Rs_Functions.Rs_Functions.RsTweenMesh(UnitA, UnitB, crvt[i], tol);
              GeometryBase OutputPrism = mesh;
              polyPrism.Morph(OutputPrism);
              doc.Objects.Add(OutputPrism);
            }
            else if (targetCom.Faces[i].IsTriangle)
            {
              PolyPrism polyPrism = new PolyPrism(RefPolygon, targetInnerPrism, targetOuterPrism);
              polyPrism.PreserveStructure = true;
              Mesh mesh = Rs_Functions.Rs_Functions.RsTweenMesh(UnitA, UnitB, crvt[i], tol);
              GeometryBase OutputPrism = mesh;
              polyPrism.Morph(OutputPrism);
              doc.Objects.Add(OutputPrism);
            }
          }
        }
      }

      doc.Views.Redraw();
      return Result.Success;
    }

    /// <summary>
    /// Maps a point in the reference polygon's space into the prism bounded by one face (inner rim)
    /// and its offset twin (outer rim).
    /// </summary>
    public class PolyPrism : SpaceMorph
    {
      private Polyline ReferencePolygon;
      private Polyline TargetInner;
      private Polyline TargetOuter;
      public PolyPrism(Polyline ReferencePolygon, Polyline TargetInner, Polyline TargetOuter)
      {
        this.ReferencePolygon = ReferencePolygon;
        this.TargetInner = TargetInner;
        this.TargetOuter = TargetOuter;
      }

      /// <summary>
      /// XY sets the mix of polygon corners and Z sets the depth: Z = 0 lands on the inner rim and
      /// Z = 1 on the outer rim.
      /// </summary>
      public override Point3d MorphPoint(Point3d Pt)
      {
        double[] interpolation(Point3d Pt)
        {
          // The reference polyline is taken as closed, so its last point repeats the first and
          // Count - 1 distinct corners get weights.
          double[] weight = new double[ReferencePolygon.Count - 1];
          double sumTan = 0;
          for (int i = 1; i < ReferencePolygon.Count; i++)
          {
            Vector3d a = ReferencePolygon[i - 1] - Pt;
            Vector3d b = ReferencePolygon[i] - Pt;
            // Indices wrap modulo the corner count, so for the closing point b is corner 0 and c
            // is corner 1.
            Vector3d c = ReferencePolygon[(i + 1) % weight.Length] - Pt;
            // Z is dropped, so weights depend only on the point's position in the XY plane.
            a.Z = 0;
            b.Z = 0;
            c.Z = 0;

            // A point lying on a corner takes all its weight from that corner; for example, a
            // point on reference corner 2 maps exactly onto target corner 2.
            if (b.IsTiny())
            {
              sumTan = 1;
              weight = new double[ReferencePolygon.Count - 1];
              weight[i % weight.Length] = 1;
              break;
            }
            else
            {
              double alpha_i_minus_1 = Vector3d.VectorAngle(a, b, Plane.WorldXY);
              double alpha_i = Vector3d.VectorAngle(b, c, Plane.WorldXY);
              // This is the mean value coordinate form: the tangents of the two half angles beside
              // corner i, divided by the distance to it.
              double weight_i = (Math.Tan(0.5 * alpha_i_minus_1) + Math.Tan(0.5 * alpha_i)) / b.Length;
              weight[i % weight.Length] = weight_i;
              sumTan += weight_i;
            }
          }
          // Normalising makes the weights sum to one; at the centre of a square reference each of
          // the four weights is 0.25.
          double OneDSumTan = 1 / sumTan;
          for (int j = 0; j < weight.Length; j++)
          {
            weight[j] *= OneDSumTan;
          }

          return weight;
        }

        double[] weights = interpolation(Pt);
        Point3d resultPointInner = new Point3d();
        Point3d resultPointOuter = new Point3d();
        for (int i = 0; i < weights.Length; i++)
        {
          // Weight i goes to target point i, so reference corner k is matched to face corner k in
          // the same order.
          resultPointInner += weights[i] * TargetInner[i];
          resultPointOuter += weights[i] * TargetOuter[i];
        }
        // Blends linearly between the two rims; Z = 0.5 gives the point midway between the inner
        // and outer images.
        return resultPointInner * (1 - Pt.Z) + resultPointOuter * (Pt.Z);
      }
    }
  }
}
