/*
 * Explodes block instances, one level at a time, for as long as the definitions involved directly
 * contain other block references. RunCommand gathers every instance reference in the document and
 * explodes those that IsBlockNested reports as nested. It carries only the instance references
 * produced by each explosion into the next round, and stops when a round produces none. Messages
 * are Chinese when the Rhino interface language is zh and English otherwise. OnHelp opens the help
 * page through OpenUrl.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace rsBlock.rsExplodeNestedBlocks
{
    public class rsExplodeNestedBlocks : Command
    {
        protected override void OnHelp()
        {
            string targetUrl = "https://www.help-docs.example/detail/80";
            OpenUrl(targetUrl);
        }

        /// <summary>
        /// 打开指定URL
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the operating system open the address with its default
                // handler instead of trying to run it as a program; any failure is written to the
                // command line and not thrown.
                System.Diagnostics.Process.Start(new ProcessStartInfo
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
        public rsExplodeNestedBlocks()
        {
            Instance = this;
        }

        public static rsExplodeNestedBlocks Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "rsExplodeNestedBlocks"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            #region 语言识别
            string noBlockFoundString;
            string explodedAllString;
            // LanguageIdentifier is a numeric culture id; reducing it to the two-letter name
            // treats every Chinese variant the same way.
            if (new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh")
            {
                noBlockFoundString = "未发现图块引例";
                explodedAllString = "已炸开所有嵌套图块。";
            }
            else
            {
                noBlockFoundString = "No block found in this file";
                explodedAllString = "Exlode all blocks";
            }
            #endregion
            //=======================开始执行核心程序=============================
            var instanceObjects = doc.Objects.FindByObjectType(ObjectType.InstanceReference);
            // A document with no blocks is not an error, so the command still reports Success.
            if (instanceObjects == null || instanceObjects.Length == 0)
            {
                RhinoApp.WriteLine(noBlockFoundString);
                return Result.Success;
            }

            // 只取实例对象集合
            var toExplode = new List<InstanceObject>();
            foreach (var o in instanceObjects)
            {
                if (o is InstanceObject io) toExplode.Add(io);
            }

            if (toExplode.Count == 0)
            {
                RhinoApp.WriteLine(noBlockFoundString);
                return Result.Success;
            }

            // 循环炸开“内部还有块引用”的块，直到没有可炸的为止
            while (toExplode.Count > 0)
            {
                var next = new List<InstanceObject>();

                foreach (var inst in toExplode)
                {
                    // 可能已经在上一轮被删掉了
                    if (inst == null || inst.IsDeleted) continue;

                    try
                    {
                        if (!IsBlockNested(inst)) continue;

                        // 只炸开这一层（不递归炸开嵌套实例），并删除原对象
                        var ids = doc.Objects.AddExplodedInstancePieces(inst, false, true);
                        if (ids != null && ids.Length > 0)
                        {
                            // 把本轮新生成的块引用留到下一轮再检查（可能含嵌套块）
                            foreach (var id in ids)
                            {
                                // Only pieces that are themselves block references are kept;
                                // curves, breps and other pieces stay in the document and are not
                                // checked again.
                                if (doc.Objects.FindId(id) is InstanceObject newInst)
                                {
                                    next.Add(newInst);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A failed explosion is reported and the loop moves on; that instance is
                        // not retried.
                        RhinoApp.WriteLine($"炸开图块 {inst.Id} 时出错。");
                    }
                }

                toExplode = next; // 进入下一轮继续判断是否还存在“可继续炸的块引用”
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine(explodedAllString);
            return Result.Success;
        }

        // 只检查“当前这个块定义”里是否还引用了其他块定义，不处理更深层的定义
        private bool IsBlockNested(InstanceObject inst)
        {
            var def = inst.InstanceDefinition;
            if (def == null) return false;

            // 遍历该块定义里的所有直接对象
            int n = def.ObjectCount;
            for (int i = 0; i < n; i++)
            {
                try
                {
                    // A child that cannot be read, or that throws, is skipped, so it counts as not
                    // nested.
                    var child = def.Object(i); // 0-based
                    // 方式A：用对象类型判断
                    if (child is InstanceObject) return true;

                    // 方式B：用 ObjectType 判断
                    if (child != null && child.ObjectType == ObjectType.InstanceReference)
                        return true;
                }
                catch
                {
                    // 忽略个别拿不到的对象
                }
            }
            return false;
        }
    }
}
