/*
 * Imports a .3dm file from disk into the document as one block definition and returns its index,
 * or -1 when nothing usable comes out. ImportAsBlock first reuses any definition already named
 * after the file. Otherwise it reads the file, extracts embedded files into a per-asset texture
 * cache folder, repoints material textures, and then maps materials, layers and nested block
 * definitions into the document, in that order. The ImportContext it fills holds index and id maps
 * from the file to the document, and ProcessGeometry and ProcessAttributes read those maps, so
 * each mapping step must finish before the geometry that depends on it is converted. Top-level
 * model-space objects are moved so their bottom centre sits at the origin and are scaled into
 * document units.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace RenmeTor.ModelLibrary
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public static class AssetImporter
    {
        /// <summary>
        /// Returns the definition index, or -1 when the file is missing or unreadable, or when it
        /// yields no convertible top-level model-space geometry. A repeat call for the same path
        /// stops at the name lookup below and does no work, even if the file has since changed.
        /// </summary>
        public static int ImportAsBlock(RhinoDoc doc, string filePath, string libraryRoot)
        {
            if (!File.Exists(filePath)) return -1;

            // The name is the file stem, "_" and 8 hex characters from ComputePathHash, so
            // "Chair.3dm" gives "Chair_" plus 8 hex digits. The hash covers the exact path string,
            // so the same file reached through a differently written path gets its own definition.
            string defName = Path.GetFileNameWithoutExtension(filePath) + "_" + ComputePathHash(filePath); // 统一与 UI 缓存命名规则，消除大小写弱算法

            // 1. 快速检查
            var existingDef = doc.InstanceDefinitions.Find(defName);
            if (existingDef != null) return existingDef.Index;

            // 2. 读取文件
            File3dm file3dm = File3dm.Read(filePath);
            // File3dm.Read gives null when the file cannot be read as a 3dm model.
            if (file3dm == null) return -1;

            ImportContext ctx = new ImportContext();

            // 3. 准备贴图缓存目录
            //    优先尝试放在模型库目录下（如果库是可写的）
            //    如果未指定模型库目录或目录不存在，fallback 到插件默认数据目录
            string textureCacheRoot;
            // libraryRoot is used only when it names an existing directory; otherwise the cache
            // goes to the same roaming application-data folder as the fallback below.
            if (!string.IsNullOrEmpty(libraryRoot) && Directory.Exists(libraryRoot))
            {
                textureCacheRoot = Path.Combine(libraryRoot, "_TextureCache");
            }
            else
            {
                textureCacheRoot = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "MyRhinoPlugin", "TextureCache");
            }

            // 确保根目录存在（如果模型库目录只读，这里会抛异常）
            try
            {
                if (!Directory.Exists(textureCacheRoot)) Directory.CreateDirectory(textureCacheRoot);
            }
            catch (UnauthorizedAccessException)
            {
                // 模型库目录只读（如 D: 盘共享），自动 fallback 到用户本地 AppData
                RhinoApp.WriteLine("[Warning] 模型库目录只读，贴图将保存到 AppData。");
                textureCacheRoot = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "MyRhinoPlugin", "TextureCache");
                Directory.CreateDirectory(textureCacheRoot); // 此路径在用户目录下，一定可写
            }

            // 针对当前文件的专属目录
            string currentAssetTextureDir = Path.Combine(textureCacheRoot, defName);
            if (!Directory.Exists(currentAssetTextureDir))
            {
                Directory.CreateDirectory(currentAssetTextureDir);
            }
            RhinoApp.WriteLine("[Info] 贴图缓存路径: " + currentAssetTextureDir);

            // (A) 提取内嵌贴图
            if (file3dm.EmbeddedFiles.Count() > 0)
            {
                foreach (var embFile in file3dm.EmbeddedFiles)
                {
                    // Only the file-name part is kept. Existing files are never overwritten, so a
                    // texture cached by an earlier import is reused as is.
                    string fileName = Path.GetFileName(embFile.Filename);
                    string savePath = Path.Combine(currentAssetTextureDir, fileName);
                    if (!File.Exists(savePath))
                    {
                        // A failed save is ignored, and the texture is then looked up in the
                        // asset's own folder by ResolvePath.
                        try { embFile.SaveToFile(savePath); } catch { }
                    }
                }
            }

            // (B) 准备搜索路径
            string assetDir = Path.GetDirectoryName(filePath) ?? "";
            // ResolvePath searches these in order, so an extracted copy in the cache wins over a
            // file next to the .3dm.
            string[] searchDirs = new string[] { currentAssetTextureDir, assetDir };

            // 4. 映射材质
            foreach (var srcMat in file3dm.AllMaterials)
            {
                // Textures are repointed before the lookup so that a newly added material carries
                // the resolved paths; a material matched by name keeps the document's version, and
                // this fixed copy is dropped.
                FixMaterialTextures(srcMat, searchDirs);
                int existing = doc.Materials.Find(srcMat.Name, true);
                if (existing == -1)
                {
                    existing = doc.Materials.Add(srcMat);
                }
                // The first mapping for a source index wins; later duplicates are skipped.
                if (!ctx.MaterialMap.ContainsKey(srcMat.Index))
                    ctx.MaterialMap.Add(srcMat.Index, existing);
            }

            // 5. 映射图层
            foreach (var srcLayer in file3dm.AllLayers)
            {
                int targetIndex = -1;
                // Layers are matched by name only; a matched layer keeps its own colour,
                // visibility and material.
                var existingLayer = doc.Layers.FindName(srcLayer.Name);
                if (existingLayer != null)
                {
                    targetIndex = existingLayer.Index;
                }
                else
                {
                    // A new layer copies just name, colour and visibility from the source layer.
                    var newLayer = new Rhino.DocObjects.Layer
                    {
                        Name = srcLayer.Name,
                        Color = srcLayer.Color,
                        IsVisible = srcLayer.IsVisible
                    };
                    // Relies on MaterialMap being complete, which is why materials are mapped
                    // before layers.
                    if (ctx.MaterialMap.TryGetValue(srcLayer.RenderMaterialIndex, out int mIdx))
                        newLayer.RenderMaterialIndex = mIdx;
                    targetIndex = doc.Layers.Add(newLayer);
                }
                if (!ctx.LayerMap.ContainsKey(srcLayer.Index))
                    ctx.LayerMap.Add(srcLayer.Index, targetIndex);
            }

            // 6. 处理内部嵌套 Blocks
            foreach (var srcDef in file3dm.AllInstanceDefinitions)
            {
                // A definition with the same name in the document is reused without comparing its
                // contents.
                var existingDef2 = doc.InstanceDefinitions.Find(srcDef.Name);
                if (existingDef2 != null)
                {
                    ctx.BlockMap[srcDef.Id] = existingDef2.Id;
                    continue;
                }


                var geos = new List<GeometryBase>();
                var attrs = new List<ObjectAttributes>();
                // Definitions are handled in file order, so a nested reference inside one resolves
                // only if its target definition is already in BlockMap; otherwise ProcessGeometry
                // returns null and the reference is dropped.
                foreach (var objId in srcDef.GetObjectIds())
                {
                    var srcObj = file3dm.Objects.FindId(objId);
                    if (srcObj != null)
                    {
                        var newGeo = ProcessGeometry(srcObj.Geometry, ctx);
                        var newAttr = ProcessAttributes(srcObj.Attributes, ctx, file3dm);
                        if (newGeo != null)
                        {
                            geos.Add(newGeo);
                            attrs.Add(newAttr);
                        }
                    }
                }
                // Nested definitions keep the file's coordinates and units; only the root geometry
                // below is moved and scaled, and instances of them inside the root carry that
                // scaling in their transform.
                int newBlockIndex = doc.InstanceDefinitions.Add(srcDef.Name, srcDef.Description, Point3d.Origin, geos, attrs);
                // A negative index means the add failed, so no BlockMap entry is made and
                // references to that definition are dropped later.
                if (newBlockIndex >= 0)
                    ctx.BlockMap[srcDef.Id] = doc.InstanceDefinitions[newBlockIndex].Id;
            }

            // 7. 转换自身模型
            var rootGeos = new List<GeometryBase>();
            var rootAttrs = new List<ObjectAttributes>();
            BoundingBox bbox = BoundingBox.Unset;
            // Holds the ids of every object used by any definition, so that block contents are not
            // also added as loose top-level geometry.
            var blockMemberIds = new HashSet<Guid>(file3dm.AllInstanceDefinitions.SelectMany(d => d.GetObjectIds()));

            foreach (var fileObj in file3dm.Objects)
            {
                // Objects that belong to a block definition are already inside that definition.
                if (blockMemberIds.Contains(fileObj.Id)) continue;
                // Objects in layout or page space are left out.
                if (fileObj.Attributes.Space != ActiveSpace.ModelSpace) continue;
                var geo = ProcessGeometry(fileObj.Geometry, ctx);
                var attr = ProcessAttributes(fileObj.Attributes, ctx, file3dm);
                if (geo != null)
                {
                    // The box is taken in file units, before scaling, and drives the base point
                    // below.
                    bbox.Union(geo.GetBoundingBox(true));
                    rootGeos.Add(geo);
                    rootAttrs.Add(attr);
                }
            }

            if (rootGeos.Count == 0 || !bbox.IsValid) return -1;

            double modelScale = 1.0;
            // An Unset file unit system leaves the scale at 1.
            if (file3dm.Settings.ModelUnitSystem != UnitSystem.Unset && file3dm.Settings.ModelUnitSystem != doc.ModelUnitSystem)
            {
                // UnitScale(from, to) gives the factor into document units, for example 0.001 for
                // a millimetre file in a metre document.
                modelScale = RhinoMath.UnitScale(file3dm.Settings.ModelUnitSystem, doc.ModelUnitSystem);
            }

            // The base point is the bottom centre of the combined box.
            Point3d basePt = new Point3d(bbox.Center.X, bbox.Center.Y, bbox.Min.Z);
            Vector3d moveVec = Point3d.Origin - basePt;
            // The right-hand transform applies first: translate, then scale about the origin. With
            // a box centre of (100,50), a min z of 10 and a scale of 0.001, the point (200,50,10)
            // becomes (100,0,0) and then (0.1,0,0).
            Transform tfm = Transform.Scale(Point3d.Origin, modelScale) * Transform.Translation(moveVec);
            foreach (var g in rootGeos) g.Transform(tfm);

            // The caller treats a negative result as failure.
            return doc.InstanceDefinitions.Add(defName, "Imported from Library", Point3d.Origin, rootGeos, rootAttrs);
        }

        /// <summary>
        /// Repoints only the bitmap and transparency textures, and only when ResolvePath found a
        /// different existing file.
        /// </summary>
        private static void FixMaterialTextures(Material mat, string[] searchDirs)
        {
            var bmpTex = mat.GetBitmapTexture();
            if (bmpTex != null && !string.IsNullOrEmpty(bmpTex.FileName))
            {
                string newPath = ResolvePath(bmpTex.FileName, searchDirs);
                if (newPath != bmpTex.FileName)
                {
                    mat.SetBitmapTexture(newPath);
                }
            }
            var transTex = mat.GetTransparencyTexture();
            if (transTex != null && !string.IsNullOrEmpty(transTex.FileName))
            {
                string newPathT = ResolvePath(transTex.FileName, searchDirs);
                if (newPathT != transTex.FileName)
                {
                    mat.SetTransparencyTexture(newPathT);
                }
            }
        }

        /// <summary>
        /// Keeps a path that exists. Otherwise it tries the bare file name in each search directory
        /// in order; for example, a missing "D:\\old\\wood.jpg" becomes cache\\wood.jpg if that
        /// file exists. If nothing matches, the original path is returned unchanged.
        /// </summary>
        private static string ResolvePath(string originalPath, string[] searchDirs)
        {
            if (string.IsNullOrEmpty(originalPath)) return originalPath;
            if (File.Exists(originalPath)) return originalPath;
            string fileName = Path.GetFileName(originalPath);
            foreach (var dir in searchDirs)
            {
                string combined = Path.Combine(dir, fileName);
                if (File.Exists(combined)) return combined;
            }
            return originalPath;
        }

        /// <summary>
        /// The geometry is duplicated so that the later transform does not touch the File3dm's
        /// objects. Instance references are rebuilt to point at the document definition from
        /// BlockMap, with the same Xform; an unmapped reference returns null, and callers then skip
        /// both the geometry and its attributes.
        /// </summary>
        private static GeometryBase ProcessGeometry(GeometryBase srcGeo, ImportContext ctx)
        {
            GeometryBase newGeo = srcGeo.Duplicate();
            if (newGeo is InstanceReferenceGeometry instRef)
            {
                if (ctx.BlockMap.TryGetValue(instRef.ParentIdefId, out Guid newParentId))
                {
                    return new InstanceReferenceGeometry(newParentId, instRef.Xform);
                }
                return null;
            }
            return newGeo;
        }

        /// <summary>
        /// Hex-encodes the first 4 bytes of the SHA-1 of the UTF-8 path, giving 8 lowercase hex
        /// characters; the fallback also gives 8 hex characters.
        /// </summary>
        private static string ComputePathHash(string input)
        {
            try
            {
                using (var sha1 = SHA1.Create())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(input ?? "");
                    byte[] hash = sha1.ComputeHash(bytes);
                    var sb = new StringBuilder(8);
                    for (int i = 0; i < 4; i++) sb.Append(hash[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch
            {
                return (input ?? "").GetHashCode().ToString("x8");
            }
        }

        /// <summary>
        /// Remaps the layer when LayerMap knows it and otherwise keeps the source index. An
        /// object-sourced material is remapped through MaterialMap. A layer-sourced material is
        /// turned into an object-sourced copy of the source layer's render material, so the object
        /// keeps its look even when it lands on an existing document layer with a different
        /// material. Other material sources stay as they are.
        /// </summary>
        private static ObjectAttributes ProcessAttributes(ObjectAttributes srcAttr, ImportContext ctx, File3dm file)
        {
            ObjectAttributes newAttr = srcAttr.Duplicate();
            if (ctx.LayerMap.TryGetValue(srcAttr.LayerIndex, out int newLayerIdx))
            {
                newAttr.LayerIndex = newLayerIdx;
            }
            if (newAttr.MaterialSource == ObjectMaterialSource.MaterialFromObject)
            {
                if (ctx.MaterialMap.TryGetValue(srcAttr.MaterialIndex, out int newMatIdx))
                {
                    newAttr.MaterialIndex = newMatIdx;
                }
            }
            else if (newAttr.MaterialSource == ObjectMaterialSource.MaterialFromLayer)
            {
                // Bounds check on the source file's layer table before FindIndex.
                if (srcAttr.LayerIndex >= 0 && srcAttr.LayerIndex < file.AllLayers.Count)
                {
                    var layer = file.AllLayers.FindIndex(srcAttr.LayerIndex);
                    if (layer != null && layer.RenderMaterialIndex >= 0)
                    {
                        if (ctx.MaterialMap.TryGetValue(layer.RenderMaterialIndex, out int renderMatIdx))
                        {
                            newAttr.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                            newAttr.MaterialIndex = renderMatIdx;
                        }
                    }
                }
            }
            return newAttr;
        }

        /// <summary>
        /// Lives for one ImportAsBlock call. It maps file material indexes, layer indexes and
        /// definition ids to the document's equivalents.
        /// </summary>
        private class ImportContext
        {
            public Dictionary<int, int> MaterialMap = new Dictionary<int, int>();
            public Dictionary<int, int> LayerMap = new Dictionary<int, int>();
            public Dictionary<Guid, Guid> BlockMap = new Dictionary<Guid, Guid>();
        }
    }
}
