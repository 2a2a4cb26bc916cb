/*
 * Assigns a box texture mapping on mapping channel 1 to picked meshes, surfaces, polysurfaces and
 * extrusions, and lets the user adjust it with a live preview before keeping it. RunCommand builds
 * one MappingCache per usable object, holding its original mapping, a guessed base plane and three
 * random factors. The plane comes from TryFindSmartPlane, which hands meshes to TryGetMeshPlane
 * and Breps or extrusions to TryGetBrepPlane, and its origin is then moved onto the geometry. A
 * GetOption loop calls UpdatePreview after every change, and UpdatePreview rewrites each mapping
 * and replaces red, green and blue axis lines in the document. Enter keeps the mappings and
 * deletes the lines, while any other result restores or clears channel 1 and deletes the lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Render;
using Rhino.UI.Gumball;
using Rhino.Runtime;

namespace RenmeTor.MaterialAssist
{
    public class rsAutoBoxMapping : Command
    {
        // 缓存变量，用于记住上一次执行命令的参数
        private static double _lastInputSize = -1.0;
        /// <summary>
        /// Rotations are in degrees and the offset is in model units. These static fields outlive a
        /// single run, and RunCommand writes them as soon as a value changes, so values entered in
        /// a cancelled run are still offered next time. A size of -1 means no size has been
        /// remembered yet.
        /// </summary>
        private static double _lastInputRotationX = 0.0;
        private static double _lastInputRotationY = 0.0;
        private static double _lastInputRotationZ = 0.0;
        private static double _lastInputOffset = 0.0;

        public rsAutoBoxMapping()
        {
            // Rhino 在单例模式下，该静态属性用于访问当前命令实例
            Instance = this;
        }

        public static rsAutoBoxMapping Instance { get; private set; }

        public override string EnglishName { get { return "rsAutoBoxMapping"; } }

        // 本地数据结构，仅存储当前命令会话中的自动推测数据
        private class MappingCache
        {
            /// <summary>
            /// One entry per selected object. RunCommand fills it once and UpdatePreview reads it
            /// on every parameter change; Geometry is the geometry read at selection time.
            /// </summary>
            public RhinoObject RhinoObj;
            public GeometryBase Geometry;
            
            // 自动推测的基础平面
            public Plane BasePlane;

            public TextureMapping OriginalMapping; // 保存原始贴图，Cancel时恢复
            public bool HadMappingInitially;       // 标记物体原本是否有贴图。
            
            // 每个物体的随机位置系数 (0.0 - 1.0)，这样拖动滑条时位移方向不会变，只会变大小
            public Vector3d RandomFactors;

            // 本地预览轴数据
            public List<Guid> PreviewAxisIds = new List<Guid>();
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The UI language identifier is turned into a CultureInfo, so any Chinese variant
            // yields "zh" and selects the Chinese prompts.
            bool isZh = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            string SelectPrompt = isZh ? "选取要赋予Box贴图轴的物体" : "Select objects for Box Mapping";
            string OptionPrompt = isZh ? "设置参数 (预览中)" : "Set Parameters (Previewing)";
            string SizeStr = isZh ? "尺寸" : "Size";
            string RotXStr = isZh ? "旋转X" : "RotateX";
            string RotYStr = isZh ? "旋转Y" : "RotateY";
            string RotZStr = isZh ? "旋转Z" : "RotateZ";
            string OffsetStr = isZh ? "随机位移" : "RandomOffset";
            string DoneStr = isZh ? "已完成设置" : "Mapping applied";

            // Gives model units per meter; for a model in millimeters this is 1000, so the default
            // 1 m box becomes a size of 1000.
            double convertScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            string unitSuffix = doc.ModelUnitSystem.ToString();

            // A remembered size is reused as is, without conversion, so it is only rescaled from 1
            // m on a first run when nothing is remembered.
            double inputSize = _lastInputSize > 0 ? _lastInputSize : 1.0 * convertScale; 
            double inputRotationX = _lastInputRotationX;
            double inputRotationY = _lastInputRotationY;
            double inputRotationZ = _lastInputRotationZ;
            double inputOffset = _lastInputOffset;

            var go = new GetObject();
            go.SetCommandPrompt(SelectPrompt);
            // GroupSelect expands a click to the whole group. GetMultiple(1, 0) asks for at least
            // one object and sets no upper limit.
            go.GeometryFilter = ObjectType.Mesh | ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.GetMultiple(1, 0);

            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            // 选择完成后立即取消选择，避免 Gumball 控件直接附着在选取的物体上产生混淆
            foreach (var objRef in go.Objects())
            {
                var rhinoObj = objRef.Object();
                if (rhinoObj != null)
                {
                    rhinoObj.Select(false);
                }
            }
            doc.Views.Redraw();

            List<MappingCache> caches = new List<MappingCache>();
            // 用于当前指令生命周期内的随机数
            Random rng = new Random(); 

            // Objects or geometry that come back null are skipped, so caches can be shorter than
            // the selection, or even empty; the prompt loop still runs in that case.
            foreach (var objRef in go.Objects())
            {
                var rhinoObj = objRef.Object();
                if (rhinoObj == null) continue;
                var geo = rhinoObj.Geometry;
                if (geo == null) continue;

                var cache = new MappingCache();
                cache.RhinoObj = rhinoObj;
                cache.Geometry = geo;
                
                // 保存原始贴图状态
                cache.OriginalMapping = rhinoObj.GetTextureMapping(1);
                // The mapping is saved before any preview touches channel 1; this saved copy is
                // what the cancel branch puts back.
                cache.HadMappingInitially = (cache.OriginalMapping != null);
                
                // 自动推测并生成该物体的初始轴向
                if (!TryFindSmartPlane(geo, out Plane smartPlane))
                {
                    // Geometry with no usable guess, such as a Brep without a planar face or a
                    // type TryFindSmartPlane does not handle, falls back to world XY axes.
                    smartPlane = Plane.WorldXY;
                }

                // 使用更智能的“表面接近”算法，确保原点落在物体的最近表面上而非内部
                var bbox = geo.GetBoundingBox(true);
                // The bounding-box center is only the starting value. It is replaced by the
                // closest point on the geometry, so a hollow part such as a box shell gets its
                // origin on the nearest face rather than floating inside. Any failure or exception
                // leaves the center in place.
                Point3d originPoint = bbox.Center;
                
                try
                {
                    if (geo is Mesh mesh)
                    {
                        originPoint = mesh.ClosestPoint(bbox.Center);
                    }
                    else if (geo is Brep brep)
                    {
                        // double.MaxValue removes the search distance limit. Only the point is
                        // used; the component index, parameters and normal are discarded.
                        if (brep.ClosestPoint(bbox.Center, out Point3d cp, out ComponentIndex ci, out double u, out double v, double.MaxValue, out Vector3d dummy))
                            originPoint = cp;
                    }
                    else if (geo is Surface surf)
                    {
                        if (surf.ClosestPoint(bbox.Center, out double u, out double v))
                            originPoint = surf.PointAt(u, v);
                    }
                    else if (geo is Extrusion ex)
                    {
                        // Extrusions are converted to a Brep only to reuse the Brep closest-point
                        // query.
                        var brepFromEx = ex.ToBrep();
                        if (brepFromEx != null && brepFromEx.ClosestPoint(bbox.Center, out Point3d cp, out ComponentIndex ci, out double u, out double v, double.MaxValue, out Vector3d dummy))
                            originPoint = cp;
                    }
                }
                catch { originPoint = bbox.Center; }

                // Only the origin is replaced. The axes stay as guessed, and the origin chosen
                // inside TryGetMeshPlane or TryGetBrepPlane is discarded here.
                smartPlane.Origin = originPoint;
                // The factors are drawn once per object and lie in [0, 1). The RandomOffset option
                // therefore changes only how far each origin moves, not the direction it moves in.
                // For example, factors (0.2, 0.5, 0.9) with an offset of 10 shift the origin by 2,
                // 5 and 9 along the rotated plane axes.
                cache.RandomFactors = new Vector3d(rng.NextDouble(), rng.NextDouble(), rng.NextDouble());
                cache.BasePlane = smartPlane;

                caches.Add(cache);
            }

            // Flag set when the user confirms the settings with ENTER
            bool isConfirmed = false;
            // Mappings are written to the objects before the first prompt, so the objects already
            // show the remembered or default settings.
            UpdatePreview(caches, inputSize, inputRotationX, inputRotationY, inputRotationZ, inputOffset);
            doc.Views.Redraw();

            while (true)
            {
                // A fresh GetOption and fresh OptionDouble objects are built on each pass, so the
                // prompt always shows the current values.
                var gbc = new GetOption();
                gbc.SetCommandPrompt(OptionPrompt + " [" + unitSuffix + "]");
                gbc.AcceptNothing(true);
                // A bare typed number is treated as a new Size; the Number branch below handles
                // it.
                gbc.AcceptNumber(true, false);
                
                var optSize = new OptionDouble(inputSize);
                var optRotX = new OptionDouble(inputRotationX);
                var optRotY = new OptionDouble(inputRotationY);
                var optRotZ = new OptionDouble(inputRotationZ);
                var optOffset = new OptionDouble(inputOffset);

                int idxSize = gbc.AddOptionDouble(SizeStr, ref optSize);
                int idxRotX = gbc.AddOptionDouble(RotXStr, ref optRotX);
                int idxRotY = gbc.AddOptionDouble(RotYStr, ref optRotY);
                int idxRotZ = gbc.AddOptionDouble(RotZStr, ref optRotZ);
                int idxOffset = gbc.AddOptionDouble(OffsetStr, ref optOffset);
                
                GetResult res = gbc.Get();

                if (res == GetResult.Number)
                {
                    // The typed value is stored without any range check. UpdatePreview raises a
                    // size of 1e-6 or less to 0.001 when it builds the mapping.
                    inputSize = gbc.Number();
                    _lastInputSize = inputSize;
                    UpdatePreview(caches, inputSize, inputRotationX, inputRotationY, inputRotationZ, inputOffset);
                }
                else if (res == GetResult.Option)
                {
                    // The returned option index is compared against the indexes captured when each
                    // option was added.
                    int opt = gbc.OptionIndex();
                    if (opt == idxSize)
                    {
                        inputSize = optSize.CurrentValue;
                        _lastInputSize = inputSize;
                    }
                    else if (opt == idxRotX)
                    {
                        inputRotationX = optRotX.CurrentValue;
                        _lastInputRotationX = inputRotationX;
                    }
                    else if (opt == idxRotY)
                    {
                        inputRotationY = optRotY.CurrentValue;
                        _lastInputRotationY = inputRotationY;
                    }
                    else if (opt == idxRotZ)
                    {
                        inputRotationZ = optRotZ.CurrentValue;
                        _lastInputRotationZ = inputRotationZ;
                    }
                    else if (opt == idxOffset)
                    {
                        inputOffset = optOffset.CurrentValue;
                        _lastInputOffset = inputOffset;
                    }
                    UpdatePreview(caches, inputSize, inputRotationX, inputRotationY, inputRotationZ, inputOffset);
                }
                else if (res == GetResult.Nothing)
                {
                    // Pressing Enter with no input is the only path that keeps the mappings.
                    isConfirmed = true;
                    break;
                }
                else
                {
                    // Escape and any other get result fall through to the cancel branch below.
                    break;
                }
                doc.Views.Redraw();
            }

            // 重新选中刚才处理过的物体
            foreach (var itemCache in caches)
            {
                // Objects are reselected in both outcomes, undoing the deselection made right
                // after picking.
                itemCache.RhinoObj.Select(true);
            }

            if (isConfirmed)
            {
                // 用户按下 ENTER 确认：仅清理预览轴，保留贴图修改
                foreach (var cache in caches)
                {
                    // Channel 1 already holds the mapping written by the last UpdatePreview call,
                    // so only the helper axis lines need removing.
                    if (cache.PreviewAxisIds != null)
                    {
                        foreach (var id in cache.PreviewAxisIds) 
                        {
                            if (id != Guid.Empty) doc.Objects.Delete(id, true);
                        }
                        cache.PreviewAxisIds.Clear();
                    }
                }
                // Rotations are printed with F0, so fractional degrees appear rounded in this
                // message only; the applied mapping keeps the exact values.
                RhinoApp.WriteLine(string.Format("{0}: Size={1:F2}, Rot=({2:F0},{3:F0},{4:F0}), Offset={5:F2}", 
                    DoneStr, inputSize, inputRotationX, inputRotationY, inputRotationZ, inputOffset));
                doc.Views.Redraw();
                return Result.Success; // 返回 Success 表示操作完成
            }
            else
            {
                // 用户取消：恢复原始贴图
                foreach (var cache in caches)
                {
                    // HadMappingInitially was set from OriginalMapping != null, so both tests
                    // agree. Objects that had no mapping get channel 1 cleared rather than left
                    // with the preview box.
                    if (cache.HadMappingInitially && cache.OriginalMapping != null)
                        cache.RhinoObj.SetTextureMapping(1, cache.OriginalMapping);
                    else
                        cache.RhinoObj.SetTextureMapping(1, (TextureMapping)null);
                }

                // 清理临时预览生成的坐标轴
                foreach (var cache in caches)
                {
                    if (cache.PreviewAxisIds != null)
                    {
                        foreach (var id in cache.PreviewAxisIds)
                        {
                            if (id != Guid.Empty) doc.Objects.Delete(id, true);
                        }
                        cache.PreviewAxisIds.Clear();
                    }
                }
                doc.Views.Redraw();
                return Result.Cancel;
            }
        }

        // 动态计算并应用预览
        private void UpdatePreview(List<MappingCache> caches, double size, double rotX, double rotY, double rotZ, double offsetRange)
        {
            // Keeps the box from collapsing to zero or going negative. A size of 2 gives the
            // interval [-1, 1] on all three axes, which makes a cube centered on the plane origin.
            if (size <= 1e-6) size = 0.001;
            var interval = new Interval(-size * 0.5, size * 0.5);

            double radX = RhinoMath.ToRadians(rotX);
            double radY = RhinoMath.ToRadians(rotY);
            double radZ = RhinoMath.ToRadians(rotZ);

            // Lines go into the active document rather than the doc passed to RunCommand.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            foreach (var cache in caches)
            {
                // 先清除原本存在的预览坐标轴
                if (cache.PreviewAxisIds != null && cache.PreviewAxisIds.Count > 0)
                {
                    // The previous three lines are deleted first, so after each call every object
                    // has exactly the three axis lines made in this pass.
                    foreach (var id in cache.PreviewAxisIds)
                    {
                        if (id != Guid.Empty) doc.Objects.Delete(id, true);
                    }
                    cache.PreviewAxisIds.Clear();
                }

                // 执行偏移和旋转计算用于贴图修改和新坐标轴生成 - 两个预览必须同步！
                Plane useCPlane = cache.BasePlane;

                // Plane is a struct, so useCPlane is a copy and each call starts again from
                // BasePlane instead of adding to earlier rotations. The rotations run X, then Y,
                // then Z, each about the already-rotated plane's own axis, so their order changes
                // the result. Angles under 0.001 degrees are skipped.
                if (Math.Abs(rotX) > 0.001) useCPlane.Rotate(radX, useCPlane.XAxis, useCPlane.Origin);
                if (Math.Abs(rotY) > 0.001) useCPlane.Rotate(radY, useCPlane.YAxis, useCPlane.Origin);
                if (Math.Abs(rotZ) > 0.001) useCPlane.Rotate(radZ, useCPlane.ZAxis, useCPlane.Origin);

                // 应用随机位置偏移机制 (当RandomOffset不为0时生效)
                if (Math.Abs(offsetRange) > 0.001)
                {
                    // The offset is taken along the rotated axes, so it follows the box
                    // orientation. With a negative offset every factor pushes the origin the
                    // opposite way.
                    Vector3d offsetVec = (useCPlane.XAxis * (cache.RandomFactors.X * offsetRange)) +
                                         (useCPlane.YAxis * (cache.RandomFactors.Y * offsetRange)) +
                                         (useCPlane.ZAxis * (cache.RandomFactors.Z * offsetRange));
                    useCPlane.Origin += offsetVec;
                }

                // 因为我们是在预览界面上操作，所以直接修改它的贴图属性
                var mapping = TextureMapping.CreateBoxMapping(
                    useCPlane, interval, interval, interval, true);
                
                // The box has equal side lengths and is centered on the rotated, offset plane. The
                // axis lines below use the same plane, so they match the mapping.
                cache.RhinoObj.SetTextureMapping(1, mapping);

                // 根据当前轴计算新的预览轴
                double visualL = Math.Max(size, 0.1);
                // Each axis line is as long as the box size, with a minimum of 0.1; a size of 0.05
                // still draws 0.1-long lines.
                var ori = useCPlane.Origin;
                Point3d px = ori + (useCPlane.XAxis * visualL);
                Point3d py = ori + (useCPlane.YAxis * visualL);
                Point3d pz = ori + (useCPlane.ZAxis * visualL);

                var attsX = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = System.Drawing.Color.Red };
                var attsY = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = System.Drawing.Color.Green };
                var attsZ = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = System.Drawing.Color.Blue };

                // The axes are ordinary document objects. This is why every preview update and
                // both exit branches delete them by their stored ids.
                Guid idX = doc.Objects.AddLine(new Line(ori, px), attsX);
                Guid idY = doc.Objects.AddLine(new Line(ori, py), attsY);
                Guid idZ = doc.Objects.AddLine(new Line(ori, pz), attsZ);
                
                cache.PreviewAxisIds.Add(idX);
                cache.PreviewAxisIds.Add(idY);
                cache.PreviewAxisIds.Add(idZ);
            }
        }

        // ==================== 初始轴向智能推测逻辑 ====================

        /// <summary>
        /// 核心逻辑：根据 Rhino Geometry Type 和几何特征寻找最长的直边作为 X 轴
        /// </summary>
        private bool TryFindSmartPlane(GeometryBase geo, out Plane plane)
        {
            plane = Plane.WorldXY;

            // 1. 处理 Mesh
            if (geo is Mesh mesh)
            {
                // A mesh either gets a plane from TryGetMeshPlane or returns false. Geometry that
                // is neither a mesh, an extrusion nor a Brep returns false with world XY.
                return TryGetMeshPlane(mesh, out plane);
            }

            // 2. 处理 Brep / Extrusion
            Brep brep = null;
            if (geo is Extrusion ex) brep = ex.ToBrep();
            else if (geo is Brep b) brep = b;

            if (brep != null)
            {
                return TryGetBrepPlane(brep, out plane);
            }

            return false;
        }

        /// <summary>
        /// 针对 Mesh 的优先级策略：
        /// 1. 找最大 Mesh -> UnweldEdges -> 最大面为 Normal
        /// 2. Normal -> Polyline -> Simplify -> 最长边为 X
        /// 3. 最大分量的 BBox 中心为 Origin
        /// </summary>
        private bool TryGetMeshPlane(Mesh inputMesh, out Plane plane)
        {
            plane = Plane.WorldXY;
            // An empty mesh returns false, and the caller then uses world XY.
            if (inputMesh == null || inputMesh.Faces.Count == 0) return false;

            // 策略：找最大的那个 Mesh，断开边缘！
            Mesh meshCopy = inputMesh.DuplicateMesh();
            // Face normals are computed on the copy before unwelding, so the angle test has
            // normals to compare. The input mesh itself is never modified.
            meshCopy.FaceNormals.ComputeFaceNormals();
            // 🔥 将所有与法向夹角大于 30 度的边都断开
            meshCopy.Unweld(RhinoMath.ToRadians(30.0), true);
            
            // 分割成独立的 Mesh
            Mesh[] components = meshCopy.ExplodeAtUnweldedEdges();
            
            // 如果断开后没有多组分量（遇到神奇意外），兜底使用整体
            if (components == null || components.Length == 0)
                components = new Mesh[]{ meshCopy };

            // 找出面积最大的独立分量（通常就是那块超级大的平面）
            Mesh largestMesh = components
                .OrderByDescending(m => AreaMassProperties.Compute(m)?.Area ?? 0)
                .FirstOrDefault();

            // The components were ordered by area, with a failed area computation counting as
            // zero. This is how a large flat panel wins over its small bevel or edge strips.
            if (largestMesh == null)
            {
                meshCopy.Dispose();
                return false;
            }

            largestMesh.FaceNormals.ComputeFaceNormals();

            // ----- 2. Mesh 的最大面作为 Normal -----
            Vector3d normal = Vector3d.ZAxis;
            double maxArea = -1.0;
            int maxFaceIndex = -1;

            // Face areas are computed directly from the vertices. A quad is split along its B-D
            // diagonal into two triangles; a 1 by 1 square gives 0.5 × (1 + 1) = 1.
            for (int i = 0; i < largestMesh.Faces.Count; i++)
            {
                var face = largestMesh.Faces[i];
                Point3d p0 = largestMesh.Vertices[face.A];
                Point3d p1 = largestMesh.Vertices[face.B];
                Point3d p2 = largestMesh.Vertices[face.C];
                
                double faceArea;
                if (face.IsQuad)
                {
                    Point3d p3 = largestMesh.Vertices[face.D];
                    faceArea = 0.5 * (Vector3d.CrossProduct(p1 - p0, p3 - p0).Length + 
                                      Vector3d.CrossProduct(p1 - p2, p3 - p2).Length);
                }
                else
                {
                    faceArea = 0.5 * Vector3d.CrossProduct(p1 - p0, p2 - p0).Length;
                }

                // The comparison is strict, so among faces of equal area the first one found
                // supplies the normal.
                if (faceArea > maxArea)
                {
                    maxArea = faceArea;
                    maxFaceIndex = i;
                }
            }

            // The face normals are checked by count before indexing. If the largest face cannot be
            // used, the first face normal is taken instead.
            if (maxFaceIndex != -1 && largestMesh.FaceNormals.Count > maxFaceIndex)
            {
                normal = largestMesh.FaceNormals[maxFaceIndex];
            }
            else if (largestMesh.FaceNormals.Count > 0)
            {
                normal = largestMesh.FaceNormals[0];
            }

            if (normal.IsZero) normal = Vector3d.ZAxis;
            normal.Unitize();

            // ----- 3. 原点：Mesh 最大分量的包围盒中心 -----
            var bbox = largestMesh.GetBoundingBox(true);
            // This origin only seeds the plane; RunCommand replaces it with the closest point on
            // the geometry.
            Point3d origin = bbox.Center;

            // ----- 4. 求最长轴向 X 轴 -----
            // 首先尝试使用 Mesh 的裸边（重建后的外轮廓）来寻找最长边
            // 如果这部分最大的分量是个单面矩形，裸边将会就是他的 4 条最长边
            IEnumerable<Polyline> nakedPolylines = largestMesh.GetNakedEdges();
            // A closed component has no naked edges. Its topology edges are then used instead,
            // each as a two-point polyline, with edges of length 1e-3 or less left out.
            if (nakedPolylines == null || !nakedPolylines.Any())
            {
                // 如果依然没有裸边（可能是闭合的球体或者封闭体），退而求其次用拓扑直边
                var foundLines = new List<Polyline>();
                var topoEdges = largestMesh.TopologyEdges;
                for (int i = 0; i < topoEdges.Count; i++)
                {
                    var line = topoEdges.EdgeLine(i);
                    if (line.Length > 1e-3) // 排除 0 长度退化边
                    {
                        foundLines.Add(new Polyline { line.From, line.To });
                    }
                }
                nakedPolylines = foundLines;
            }

            Vector3d xAxisCandidate = FindLongestStraightVector(nakedPolylines);

            // If no straight segment is found, the longest world bounding-box dimension is used,
            // with ties going to X. That axis is projected onto the plane perpendicular to the
            // normal, v − n(v·n), and with a Z normal the X axis stays X.
            if (!xAxisCandidate.IsValid || xAxisCandidate.IsZero)
            {
                // BBox 最大轴兜底
                double dx = bbox.Max.X - bbox.Min.X;
                double dy = bbox.Max.Y - bbox.Min.Y;
                double dz = bbox.Max.Z - bbox.Min.Z;

                Vector3d mappingAxis = Vector3d.XAxis;
                if (dy > dx && dy > dz) mappingAxis = Vector3d.YAxis;
                else if (dz > dx && dz > dy) mappingAxis = Vector3d.ZAxis;

                xAxisCandidate = mappingAxis - normal * (mappingAxis * normal);
                if (xAxisCandidate.IsZero) xAxisCandidate = Vector3d.CrossProduct(normal, Vector3d.XAxis);
            }

            // For example, with normal X and a longest dimension along X, both the projection and
            // the cross product are zero. X is then used, the Y test fails, and the result is x =
            // normal × Y = Z with y = normal × Z = −Y.
            if (xAxisCandidate.IsZero) xAxisCandidate = Vector3d.XAxis;
            xAxisCandidate.Unitize();

            // normal × x is perpendicular to both, so the plane's Y axis lies across the chosen
            // face.
            Vector3d yAxisCandidate = Vector3d.CrossProduct(normal, xAxisCandidate);
            if (yAxisCandidate.IsZero)
            {
                xAxisCandidate = Vector3d.CrossProduct(normal, Vector3d.YAxis);
                yAxisCandidate = Vector3d.CrossProduct(normal, xAxisCandidate);
            }

            plane = new Plane(origin, xAxisCandidate, yAxisCandidate);
            
            // Only the duplicated mesh is disposed here.
            meshCopy.Dispose();
            return true;
        }

        /// <summary>
        /// 辅助：将用于裸边的 Polylines 简化（分段），输出最长直线
        /// </summary>
        private Vector3d FindLongestStraightVector(IEnumerable<Polyline> polylines)
        {
            Vector3d bestCandidate = Vector3d.Zero;
            double maxSegmentLength = -1.0;

            if (polylines == null) return bestCandidate;

            foreach (var crv in polylines)
            {
                // 跳过少于两个点的折线
                if (crv.Count < 2) continue;
                // Simplify merges runs of nearly collinear segments, within 0.01 and 1 degree,
                // into one segment. A long edge that is split into many mesh segments then counts
                // at its full length. When Simplify returns null, the unsimplified curve is used.
                var polylineCrv = crv.ToPolylineCurve();

                // 经过简化的曲线
                var simplified = polylineCrv.Simplify(
                    CurveSimplifyOptions.All, 0.01, RhinoMath.ToRadians(1.0));
    
                Curve useCrv = simplified ?? polylineCrv;

                // Curves that no longer convert to a polyline are skipped entirely.
                if (useCrv.TryGetPolyline(out Polyline plyline))
                {
                    for (int i = 0; i < plyline.SegmentCount; i++)
                    {
                        var seg = plyline.SegmentAt(i);
                        if (seg.Length > maxSegmentLength)
                        {
                            maxSegmentLength = seg.Length;
                            // The returned vector is not unitized; its length is the segment
                            // length. Its sign follows the polyline's direction, and callers
                            // unitize it.
                            bestCandidate = seg.Direction;
                        }
                    }
                }
            }
            return bestCandidate;
        }

        /// <summary>
        /// 针对 Brep：最大平面为主平面，最长直边为 X 轴
        /// </summary>
        private bool TryGetBrepPlane(Brep brep, out Plane plane)
        {
            plane = Plane.WorldXY;
            double maxArea = -1.0;
            BrepFace bestFace = null;

            // ----- 1. 找板材最大的板块作为"主平面"（最大面积平面） -----
            foreach (var face in brep.Faces)
            {
                // Only faces planar within RhinoMath.ZeroTolerance are considered, so curved or
                // slightly warped faces never become the main plane.
                if (face.IsPlanar(RhinoMath.ZeroTolerance))
                {
                    double area = 0.0;
                    try 
                    {
                        var massProps = AreaMassProperties.Compute(face);
                        if (massProps != null) area = massProps.Area;
                    }
                    catch 
                    { 
                        continue; 
                    }

                    if (area > maxArea)
                    {
                        maxArea = area;
                        bestFace = face;
                    }
                }
            }

            // If there is no planar face, or the face plane cannot be read, the method returns
            // false and the caller uses world XY.
            if (bestFace != null && bestFace.TryGetPlane(out plane))
            {
                // 2. 找到该面所有边界环中最长的直线边作为 X 轴
                double maxEdgeLen = -1.0;
                Vector3d bestX = Vector3d.Unset;

                // 遍历该面的所有边界环（Loops）
                foreach (var loop in bestFace.Loops)
                {
                    foreach (var trim in loop.Trims)
                    {
                        var edge = trim.Edge;
                        if (edge == null || !edge.IsLinear()) continue;

                        double len = edge.GetLength();
                        if (len > maxEdgeLen)
                        {
                            maxEdgeLen = len;
                            // The direction runs from the edge's start point to its end point, so
                            // its sign follows the edge orientation.
                            bestX = edge.PointAtEnd - edge.PointAtStart;
                        }
                    }
                }

                // Without a usable straight edge, the face's own plane is kept unchanged and the
                // method still returns true.
                if (maxEdgeLen > 1e-6 && bestX.IsValid && !bestX.IsZero)
                {
                    bestX.Unitize();
                    Vector3d normal = plane.Normal;
                    // The edge lies in the planar face, so it is perpendicular to the normal.
                    // Building Y as normal × X then keeps the face normal as the plane's Z axis.
                    Vector3d bestY = Vector3d.CrossProduct(normal, bestX);
                    if (!bestY.IsZero)
                    {
                        plane = new Plane(plane.Origin, bestX, bestY);
                    }
                }
                return true;
            }
            return false;
        }
    }
}
