/*
 * Edits a terrain mesh in the document using closed boundary curves. The edit is either a hole
 * with a depth value or a cut-and-fill with an angle value, and the actual geometry work is done
 * by TerrainEditEngine. RunCommand first asks for the mesh and then for the curves. Both prompts
 * share the mode and its numeric option through ref parameters, so a value changed at either
 * prompt carries forward. RunCommand welds a duplicate of the mesh, hands it with the closed
 * curves to the engine, and writes the result back over the original object. The options are saved
 * in a static field only after that replace succeeds, and they seed the next run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RenmeTor.TerrainEdit
{
    public class rsTerrainEditCommand : Rhino.Commands.Command
    {
        /// <summary>
        /// The numeric values double as indexes into the "Hole"/"CutAndFill" option list built in
        /// both prompts. Casting the chosen list index back to this enum depends on the two orders
        /// matching.
        /// </summary>
        private enum TerrainEditMode
        {
            Hole = 0,
            CutAndFill = 1,
        }

        /// <summary>
        /// Holds the options remembered from the last successful run. Until a run succeeds, Mode is
        /// Hole (0), HoleDepth is 0 and the angle is 45.
        /// </summary>
        private sealed class LastOptions
        {
            public TerrainEditMode Mode;
            public double HoleDepth;
            public double CutAndFillAngleDegrees = 45.0;
        }

        /// <summary>
        /// Static, so it lives across command runs in the session. RunCommand writes it only after
        /// a successful replace.
        /// </summary>
        private static LastOptions _lastOptions = new LastOptions();

        /// <summary>
        /// If the language identifier cannot build a CultureInfo, the exception is swallowed and
        /// English is used.
        /// </summary>
        private static bool IsZh()
        {
            try
            {
                return new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Re-reads the language on every call instead of caching it.
        /// </summary>
        private static string T(string zh, string en)
        {
            return IsZh() ? zh : en;
        }

        public override string EnglishName => "rsTerrainEdit";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            MyAiRenderPlugin.VersionControlCommandUsageReporter.TrackCommandRun(EnglishName);
            if (doc == null)
                return Result.Failure;

            // These locals are passed by ref to both prompts. If the command is cancelled or
            // fails, they are dropped and _lastOptions keeps its old values.
            var terrainMode = _lastOptions.Mode;
            var holeDepth = _lastOptions.HoleDepth;
            var cutAndFillAngleDegrees = _lastOptions.CutAndFillAngleDegrees;

            Rhino.DocObjects.ObjRef terrainRef;
            Mesh terrainMeshSrc;
            if (!TryGetTerrainMesh(doc, ref terrainMode, ref holeDepth, ref cutAndFillAngleDegrees, out terrainRef, out terrainMeshSrc))
                return Result.Cancel;

            if (terrainRef == null || terrainMeshSrc == null)
                return Result.Failure;

            // Keeps the document object id, because Replace below targets the object and not the
            // mesh instance that was read.
            var terrainId = terrainRef.ObjectId;

            List<Curve> curves;
            if (!TryGetBoundaryCurves(doc, ref terrainMode, ref holeDepth, ref cutAndFillAngleDegrees, out curves))
                return Result.Cancel;

            if (curves == null || curves.Count == 0)
            {
                RhinoApp.WriteLine(T("未选择任何曲线。", "No curves selected."));
                return Result.Cancel;
            }

            // The engine works on a copy, so the document mesh stays untouched until Replace.
            // CombineIdentical(true, true) merges coincident vertices even when their normals or
            // other per-vertex data differ. CullUnused then drops vertices that no face
            // references.
            var terrain = terrainMeshSrc.DuplicateMesh();
            if (terrain == null)
                return Result.Failure;
            terrain.Vertices.CombineIdentical(true, true);
            terrain.Vertices.CullUnused();

            var workCurves = new List<Curve>(curves.Count);
            // Null curves are skipped silently, and each open curve is skipped with its own
            // message. For example, three curves with one open pass two curves on and print the
            // message once.
            foreach (var crv in curves)
            {
                if (crv == null)
                    continue;
                if (!crv.IsClosed)
                {
                    RhinoApp.WriteLine(T("边界曲线必须为闭合曲线，已跳过一条曲线。", "Boundary curve must be closed. One curve was skipped."));
                    continue;
                }

                workCurves.Add(crv);
            }

            if (workCurves.Count == 0)
            {
                RhinoApp.WriteLine(T("没有可用的闭合边界曲线。", "No usable closed boundary curves."));
                return Result.Cancel;
            }

            bool ok;
            // The mode picks the engine routine: Hole gets the depth, CutAndFill gets the angle,
            // and both get the model tolerance. Passing terrain by ref lets the engine hand back a
            // different mesh instance.
            switch (terrainMode)
            {
                case TerrainEditMode.Hole:
                    ok = TerrainEditEngine.TryApplyHole(ref terrain, workCurves, holeDepth, doc.ModelAbsoluteTolerance);
                    break;
                case TerrainEditMode.CutAndFill:
                    ok = TerrainEditEngine.TryApplyCutAndFill(ref terrain, workCurves, cutAndFillAngleDegrees, doc.ModelAbsoluteTolerance);
                    break;
                default:
                    ok = false;
                    break;
            }
            // When the engine reports false, the document is left unchanged and the command fails.
            if (!ok)
            {
                RhinoApp.WriteLine(T("没有任何曲线成功应用到地形。", "No curves were applied to the terrain."));
                return Result.Failure;
            }

            // Normals are recomputed because the edit changed the geometry. Compact trims unused
            // storage before the mesh goes back into the document.
            terrain.Normals.ComputeNormals();
            terrain.Compact();
            // Replace keeps the same object id. If it fails, the original mesh remains in the
            // document.
            if (!doc.Objects.Replace(terrainId, terrain))
            {
                RhinoApp.WriteLine(T("替换地形 Mesh 失败。", "Failed to replace the terrain mesh."));
                return Result.Failure;
            }

            _lastOptions.Mode = terrainMode;
            _lastOptions.HoleDepth = holeDepth;
            _lastOptions.CutAndFillAngleDegrees = cutAndFillAngleDegrees;

            doc.Views.Redraw();
            RhinoApp.WriteLine(IsZh() ? $"rsTerrainEdit 完成：模式={terrainMode}，曲线数量={workCurves.Count}。" : $"rsTerrainEdit finished: mode={terrainMode}, curve count={workCurves.Count}.");
            return Result.Success;
        }

        /// <summary>
        /// Prompts for one mesh while showing the mode and the numeric option for the current mode.
        /// The outer loop builds a fresh GetObject after each mode change, because only one numeric
        /// option is added per build. Returns false on any result other than an object, on an empty
        /// pick, or on an invalid mesh.
        /// </summary>
        private static bool TryGetTerrainMesh(RhinoDoc doc, ref TerrainEditMode terrainMode, ref double holeDepth, ref double cutAndFillAngleDegrees, out Rhino.DocObjects.ObjRef terrainObjRef, out Mesh terrainMesh)
        {
            terrainObjRef = null;
            terrainMesh = null;

            while (true)
            {
                bool modeChanged = false;

                var gs = new GetObject();
                gs.SetCommandPrompt(T("选择地形 Mesh", "Select terrain mesh"));
                gs.GeometryFilter = ObjectType.Mesh;
                gs.SubObjectSelect = false;
                // Preselected meshes are accepted and unsuitable preselected objects are ignored.
                // The existing selection is not cleared before picking.
                gs.EnablePreSelect(true, true);
                gs.DeselectAllBeforePostSelect = false;

                var optModeList = new[] { "Hole", "CutAndFill" };
                // The returned index is compared with OptionIndex() below to tell which option was
                // clicked.
                int modeIndex = gs.AddOptionList("Mode", optModeList, (int)terrainMode);

                var optHole = new Rhino.Input.Custom.OptionDouble(holeDepth);
                var optCut = new Rhino.Input.Custom.OptionDouble(cutAndFillAngleDegrees);
                int holeOptIndex = -1;
                int cutOptIndex = -1;
                // Only the option matching the current mode is offered. The other value still
                // travels through its ref parameter unchanged.
                if (terrainMode == TerrainEditMode.Hole)
                    holeOptIndex = gs.AddOptionDouble("HoleDepth", ref optHole);
                else
                    cutOptIndex = gs.AddOptionDouble("CutAndFillAngle", ref optCut);

                while (true)
                {
                    // Get returns Option when an option is clicked. Each such case loops back to
                    // prompt again without leaving the method.
                    var res = gs.Get();
                    if (res == GetResult.Option)
                    {
                        if (gs.OptionIndex() == modeIndex)
                        {
                            // For example, clicking CutAndFill gives list index 1, which becomes
                            // TerrainEditMode.CutAndFill. Re-picking the current mode just
                            // re-prompts without rebuilding.
                            var newMode = (TerrainEditMode)gs.Option().CurrentListOptionIndex;
                            if (newMode == terrainMode)
                                continue;

                            terrainMode = newMode;
                            modeChanged = true;
                            break;
                        }

                        if (holeOptIndex >= 0 && gs.OptionIndex() == holeOptIndex)
                        {
                            // The typed value is stored in optHole by Get, so it is copied into
                            // the ref parameter here.
                            holeDepth = optHole.CurrentValue;
                            continue;
                        }
                        if (cutOptIndex >= 0 && gs.OptionIndex() == cutOptIndex)
                        {
                            cutAndFillAngleDegrees = optCut.CurrentValue;
                            continue;
                        }

                        continue;
                    }

                    // Cancel or any other non-object result returns false, which RunCommand turns
                    // into Cancel.
                    if (res != GetResult.Object)
                        return false;

                    if (gs.ObjectCount <= 0)
                        return false;

                    terrainObjRef = gs.Object(0);
                    if (terrainObjRef == null)
                        return false;

                    // Mesh() yields null when the reference is not a mesh. Such an object, or an
                    // invalid mesh, ends the prompt with a message.
                    terrainMesh = terrainObjRef.Mesh();
                    if (terrainMesh == null || !terrainMesh.IsValid)
                    {
                        RhinoApp.WriteLine(T("选择的对象不是有效的 Mesh。", "The selected object is not a valid mesh."));
                        return false;
                    }

                    return true;
                }

                // The inner loop only ends without returning after a mode change. Continuing
                // rebuilds the prompt with the new mode's numeric option.
                if (modeChanged)
                    continue;
            }
        }

        /// <summary>
        /// Uses the same prompt and option loop as TryGetTerrainMesh, but accepts several curves.
        /// </summary>
        private static bool TryGetBoundaryCurves(RhinoDoc doc, ref TerrainEditMode terrainMode, ref double holeDepth, ref double cutAndFillAngleDegrees, out List<Curve> curves)
        {
            curves = null;

            while (true)
            {
                bool modeChanged = false;

                var gs = new GetObject();
                gs.SetCommandPrompt(T("选择边界曲线（闭合，可多选）", "Select boundary curve(s) (closed, multi-select)"));
                gs.GeometryFilter = ObjectType.Curve;
                gs.SubObjectSelect = false;
                gs.EnablePreSelect(true, true);
                gs.DeselectAllBeforePostSelect = false;

                var optModeList = new[] { "Hole", "CutAndFill" };
                int modeIndex = gs.AddOptionList("Mode", optModeList, (int)terrainMode);

                var optHole = new Rhino.Input.Custom.OptionDouble(holeDepth);
                var optCut = new Rhino.Input.Custom.OptionDouble(cutAndFillAngleDegrees);
                int holeOptIndex = -1;
                int cutOptIndex = -1;
                if (terrainMode == TerrainEditMode.Hole)
                    holeOptIndex = gs.AddOptionDouble("HoleDepth", ref optHole);
                else
                    cutOptIndex = gs.AddOptionDouble("CutAndFillAngle", ref optCut);

                while (true)
                {
                    // GetMultiple(1, 0) requires at least one curve and sets no upper limit.
                    var res = gs.GetMultiple(1, 0);
                    if (res == GetResult.Option)
                    {
                        if (gs.OptionIndex() == modeIndex)
                        {
                            var newMode = (TerrainEditMode)gs.Option().CurrentListOptionIndex;
                            if (newMode == terrainMode)
                                continue;

                            terrainMode = newMode;
                            modeChanged = true;
                            break;
                        }

                        if (holeOptIndex >= 0 && gs.OptionIndex() == holeOptIndex)
                        {
                            holeDepth = optHole.CurrentValue;
                            continue;
                        }
                        if (cutOptIndex >= 0 && gs.OptionIndex() == cutOptIndex)
                        {
                            cutAndFillAngleDegrees = optCut.CurrentValue;
                            continue;
                        }

                        continue;
                    }

                    if (res != GetResult.Object)
                        return false;

                    if (gs.ObjectCount <= 0)
                        return false;

                    // Null references and invalid curves are dropped silently, so true can come
                    // back with an empty list. RunCommand checks the count. Each curve is
                    // duplicated so later work does not touch the document curves.
                    var list = new List<Curve>(gs.ObjectCount);
                    for (int i = 0; i < gs.ObjectCount; i++)
                    {
                        var objRef = gs.Object(i);
                        if (objRef == null)
                            continue;
                        var crv = objRef.Curve();
                        if (crv == null || !crv.IsValid)
                            continue;
                        list.Add(crv.DuplicateCurve());
                    }

                    curves = list;
                    return true;
                }

                if (modeChanged)
                    continue;
            }
        }
    }
}
