/*
 * Copies the selected objects at even spacing along the line between two picked points. The user
 * picks objects, then a start point, then an end point, and may change the division count while
 * picking the end point. The line is split into that many equal segments, and each object gets one
 * translated copy at every division point after the start. The chosen count is kept in a static
 * field, so the next run offers it as the default. The objects need not sit on the start point,
 * because each copy is moved by the vector from the start point to its division point.
 */
using System;
using System.Collections.Generic;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;


namespace RenmeTor
{
    public class rsArrayBetween : Command
    {
        public rsArrayBetween()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }

        // The only instance of this command.
        public static rsArrayBetween Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName
        {
            get { return "rsArrayBetween"; }
        }

        /// <summary>
        /// Default division count for the end-point prompt. It is overwritten by every run that
        /// gets past point picking, so the value carries over between runs in the same session.
        /// </summary>
        public static int lastArrayNum = 10;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            int LanguageIdentifier = Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier;
            // The culture comes from Rhino's own interface language, not the operating system's.
            // Only Chinese ("zh") gets Chinese text, and every other language falls back to
            // English.
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(LanguageIdentifier);
            string TwoLetterISOLanguageName = cultureInfo.TwoLetterISOLanguageName;
            string string_Intro;
            string string_Ob;
            string string_pt0;
            string string_pt0_null;
            string string_pt1;
            string string_DivideCount;
            string string_pt1_null;
            string string_pt1_yes;
            if (TwoLetterISOLanguageName == "zh")
            {
                string_Intro = "这个命令将会在两点之间均匀阵列复制物体.";
                string_Ob = "选择物件进行两点间阵列复制：";
                string_pt0 = "选择起始参考点";
                string_pt0_null = "没选中任何起始参考点";
                string_pt1 = "选择结束参考点";
                string_DivideCount = "等分数量";
                string_pt1_null = "没选择任何结束参考点";
                string_pt1_yes = "成功选择结束参考点";
            }
            else
            {
                string_Intro = "This command will copy objects in an even array between two points";
                string_Ob = "Selecting objects for array copying between two points:";
                string_pt0 = "Selecting the starting reference point";
                string_pt0_null = "No starting reference point is selected.";
                string_pt1 = "Select end reference point";
                string_DivideCount = "DivideCount";
                string_pt1_null = "No end reference point was selected.";
                string_pt1_yes = "Successful selection of end reference point";
            }
            RhinoApp.WriteLine(string_Intro, this.EnglishName);

            #region 选择要阵列的物体
            List<Rhino.DocObjects.ObjRef> ObjRefList = new List<Rhino.DocObjects.ObjRef>();

            using (Rhino.Input.Custom.GetObject getObject = new Rhino.Input.Custom.GetObject())
            {
                getObject.SetCommandPrompt(string_Ob);
                // At least one object must be picked, and a maximum of 0 means there is no upper
                // limit.
                getObject.GetMultiple(1, 0);
                if (getObject.Result() != GetResult.Object)
                    return Rhino.Commands.Result.Cancel;

                //获取你选择的物体对象
                for (int a = 0; a < getObject.ObjectCount; a++)
                {
                    Rhino.DocObjects.ObjRef objRef = getObject.Object(a);
                    // add to list
                    ObjRefList.Add(objRef);
                }
            }
            #endregion

            #region 获取两个阵列点，起点和终点
            #region 起点
            Point3d pt0;
            using (Rhino.Input.Custom.GetPoint gp = new Rhino.Input.Custom.GetPoint())
            {
                gp.SetCommandPrompt(string_pt0);
                if (gp.Get() != GetResult.Point)
                {
                    RhinoApp.WriteLine(string_pt0_null);
                    // CommandResult turns the failed get into a result such as Cancel, so the
                    // command ends before any copying.
                    return gp.CommandResult();
                }
                pt0 = gp.Point();
            }
            #endregion
            #region 终点
            Point3d pt1;
            int divCount = lastArrayNum;
            using (Rhino.Input.Custom.GetPoint getPoint = new Rhino.Input.Custom.GetPoint())
            {
                getPoint.SetCommandPrompt(string_pt1);
                // Setting the base point lets Rhino show the distance from the start point while
                // the end point is dragged. The DynamicDraw handler adds a dark red rubber-band
                // line from the start point.
                getPoint.SetBasePoint(pt0, true);
                getPoint.DynamicDraw += (sender, e) => { e.Display.DrawLine(pt0, e.CurrentPoint, System.Drawing.Color.DarkRed); };
                // The lower limit of 1 keeps at least one division, so at least the end point
                // receives a copy.
                Rhino.Input.Custom.OptionInteger divCount_ = new Rhino.Input.Custom.OptionInteger(divCount, true, 1);
                getPoint.AddOptionInteger(string_DivideCount, ref divCount_);
                // Clicking the count option returns Option rather than a point. The loop then
                // prompts again with the updated value until a point is picked or the prompt ends
                // without success.
                while (true)
                {
                    var x = getPoint.Get();
                    if (getPoint.CommandResult() != Rhino.Commands.Result.Success)
                    {
                        RhinoApp.WriteLine(string_pt1_null);
                        return getPoint.CommandResult();
                    }

                    if (x == Rhino.Input.GetResult.Point)
                    {
                        RhinoApp.WriteLine(string_pt1_yes);
                    }
                    else if (x == Rhino.Input.GetResult.Option)
                    {
                        continue;
                    }
                    break;
                }
                pt1 = getPoint.Point();
                divCount = divCount_.CurrentValue;
            }
            #endregion
            #endregion

            //save temp division number
            lastArrayNum = divCount;


            #region 获取过渡点list

            // build array line
            Line line = new Line(pt0, pt1);
            // make list to include array points
            List<Point3d> pt_list = new List<Point3d>();
            //get divide points
            double[] div_list = line.ToNurbsCurve().DivideByCount(divCount, true);

            // DivideByCount with includeEnds set to true returns count+1 parameters. Starting at 1
            // skips the start point, where the originals already are. For example, a count of 4 on
            // a line from (0,0,0) to (8,0,0) gives parameters for x = 0, 2, 4, 6, 8, so copies are
            // made at offsets 2, 4, 6 and 8.
            for (int i = 1; i < div_list.Length; i++)
            {
                // transform double parameter to Point3d
                Point3d point_Temp = line.ToNurbsCurve().PointAt(div_list[i]);
                //add point to list
                pt_list.Add(point_Temp);
            }

            #endregion

            #region 开始复制阵列

            for (int i = 0; i < ObjRefList.Count; i++)
            {
                Rhino.DocObjects.ObjRef objRef = ObjRefList[i];
                //add array copys
                for (int m = 0; m < pt_list.Count; m++)
                {
                    Vector3d vec = new Vector3d(pt_list[m]- pt0);
                    // Passing false for deleteOriginal makes Transform add a translated copy
                    // instead of moving the original, so every pass starts from the same source
                    // object.
                    doc.Objects.Transform(objRef, Transform.Translation(vec), false);
                }

            }
            #endregion

            return Result.Success;
        }
    }
}
