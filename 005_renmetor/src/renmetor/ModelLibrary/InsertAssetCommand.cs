/*
 * Command that imports the asset named in the static pending properties through
 * AssetImporter.ImportAsBlock, then runs a BlockPlacementJig loop that adds one instance per
 * picked point. It can keep going when multi-placement is set, and it offers options to rotate by
 * 90° or to set an absolute angle. After the loop it clears the pending path and multi flag and
 * raises ImportFinished.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;

namespace RenmeTor.ModelLibrary
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class InsertAssetCommand : Command
    {
        // 当导入流程正式结束（所有模型都放置完毕或取消）时触发
        public static event Action ImportFinished;

        public InsertAssetCommand() => Instance = this;
        public static InsertAssetCommand Instance { get; private set; }
        public override string EnglishName => "InsertAsset";

        // 由 UI 赋值的待导入文件路径
        public static string PendingFilePath { get; set; }

        // 模型库根目录，用于确定贴图缓存位置
        public static string PendingLibraryRoot { get; set; }

        // 是否允许连续放置（放置一个后自动弹出下一个放置框）
        public static bool PendingMultiPlacement { get; set; } = false;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            int languageSettings = Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier;
            string strFileNULL, optionRotate90, optionAngle;

            // Only the missing-path message differs by language; the option names are the same in
            // both branches.
            if (new System.Globalization.CultureInfo(languageSettings).TwoLetterISOLanguageName == "zh")
            {
                strFileNULL = "未指定文件路径";
                optionRotate90 = "Rotate90";
                optionAngle = "Angle";
            }
            else
            {
                strFileNULL = "No file path specified.";
                optionRotate90 = "Rotate90";
                optionAngle = "Angle";
            }

            // 直接从静态属性获取之前贪塞进去的值
            string filePath = PendingFilePath ?? "";
            string libraryRoot = PendingLibraryRoot ?? "";

            if (string.IsNullOrEmpty(filePath))
            {
                RhinoApp.WriteLine(strFileNULL);
                // This return, and the failure return below, come before the reset at the end, so
                // the pending values keep their state and ImportFinished is not raised.
                return Result.Cancel;
            }

            // 导入模型
            int idefIndex = AssetImporter.ImportAsBlock(doc, filePath, libraryRoot);
            if (idefIndex < 0) return Result.Failure;

            // 交互放置
            var jig = new BlockPlacementJig(doc, idefIndex);
            var optDouble = new OptionDouble(0.0);
            int idxRotate90 = jig.AddOption(optionRotate90);
            // optDouble is updated when the user enters a value for the Angle option, and it is
            // read after that option returns.
            int idxAngle = jig.AddOptionDouble(optionAngle, ref optDouble);

            while (true)
            {
                var res = jig.Get();

                if (res == GetResult.Point)
                {
                    Point3d pt = jig.Point();
                    Transform xform = jig.GetTransform(pt);

                    // Uses the same transform as the preview, so the placed instance matches what
                    // was drawn.
                    doc.Objects.AddInstanceObject(idefIndex, xform);
                    doc.Views.Redraw();
                    
                    if (!PendingMultiPlacement) break;
                }
                else if (res == GetResult.Option)
                {
                    int optIdx = jig.OptionIndex();
                    if (optIdx == idxRotate90)
                    {
                        // Adds to the current angle: two presses give π.
                        jig.CurrentRotation += (Math.PI / 2.0); // 90度 in radians
                    }
                    else if (optIdx == idxAngle)
                    {
                        double angleDeg = optDouble.CurrentValue;
                        // Replaces the angle instead of adding to it: entering 45 sets 45°
                        // whatever Rotate90 presses came before.
                        jig.CurrentRotation = RhinoMath.ToRadians(angleDeg); // angle to radians
                    }
                }
                else
                {
                    // Any other result, including Enter with no point, ends the loop, and the
                    // command still reports Success.
                    break; // 用户按下 ESC
                }
            }

            // 循环放置完毕，清扫残留的导入标志位
            PendingMultiPlacement = false;
            // PendingLibraryRoot is not cleared here.
            PendingFilePath = null;

            // 发出事件通知 UI 导入流程已正式结束
            ImportFinished?.Invoke();

            return Result.Success;
        }
    }
}
