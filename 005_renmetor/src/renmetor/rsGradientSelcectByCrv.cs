using System;
using System.Collections.Generic;
using System.Linq;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RenmeTor
{
    /// <summary>
    /// Randomly selects objects, with each object's chance weighted by its distance to a chosen
    /// curve.
    /// </summary>
    public class rsGradientSelcectByCrv : Command
    {
        public rsGradientSelcectByCrv()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a reference in a static property.
            Instance = this;
        }

        // The only instance of this command.
        public static rsGradientSelcectByCrv Instance { get; private set; }

        // The command name as it appears on the Rhino command line.
        public override string EnglishName => "rsGradientSelcectByCrv";

        // Wish remember last value
        public static double lastPerNum = 0.0;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            int LanguageIdentifier = Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier;
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(LanguageIdentifier);
            string TwoLetterISOLanguageName = cultureInfo.TwoLetterISOLanguageName;
            string string_Intro;
            string string_SelectObject;
            string string_Percent;
            string string_CrvSelect;
            string string_SelectOutput;
            if (TwoLetterISOLanguageName == "zh")
            {
                string_Intro = "本命令将会根据曲线干扰物件选择";
                string_SelectObject = "选择物件以进行渐变干扰选择：";
                string_Percent = "设置渐变程度（-50 to 50）：";
                string_CrvSelect = "选取用来干扰渐变选择的曲线";
                string_SelectOutput = "你成功选择物体";
            }
            else
            {
                string_Intro = "This command will select attractor curve to affect the objects";
                string_SelectObject = "Select Objects for Gradient affect Selection:";
                string_Percent = "Set the gradient level (-50 to 50):";
                string_CrvSelect = "Select the curves used to interfere with the gradient selection";
                string_SelectOutput = "You have successfully selected objects.";
            }

            RhinoApp.WriteLine(string_Intro, this.EnglishName);

            // select objects
            List<Rhino.DocObjects.ObjRef> ObjRefList = new List<Rhino.DocObjects.ObjRef>();

            using (Rhino.Input.Custom.GetObject go = new Rhino.Input.Custom.GetObject())
            {
                go.SetCommandPrompt(string_SelectObject);
                go.GetMultiple(1, 0);
                if (go.Result() != GetResult.Object)
                    return Rhino.Commands.Result.Cancel;

                //获取你选择的物体对象
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    Rhino.DocObjects.ObjRef obj = go.Object(i);
                    ObjRefList.Add(obj);
                }
            }

            //out put during range
           
            double persentNum = lastPerNum;
            
            using (Rhino.Input.Custom.GetNumber getNumber = new Rhino.Input.Custom.GetNumber())
            {
                // set for getNumner
                getNumber.SetCommandPrompt(string_Percent);
                getNumber.SetDefaultNumber(persentNum);
                // The accepted range is -50 to 50. The value is divided by 100 below, so it shifts
                // each random draw by -0.5 to 0.5.
                getNumber.SetLowerLimit(-50, strictlyPositive:false);
                getNumber.SetUpperLimit(50, strictlyPositive: false);

                // execu GetNumber
                getNumber.Get();

                if (getNumber.Result() != GetResult.Number)
                    return Rhino.Commands.Result.Cancel;

                // read output      
                persentNum = getNumber.Number();
            }

            // wish cache last Num
            lastPerNum = persentNum;

            // select curve to generate min&max outpot rangess
            Curve crv;
            using (Rhino.Input.Custom.GetObject getObject = new Rhino.Input.Custom.GetObject())
            {
                getObject.SetCommandPrompt(string_CrvSelect);
                getObject.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                getObject.Get();

                if (getObject.Result() != GetResult.Object)
                    return Rhino.Commands.Result.Cancel;

                // Only the first picked curve is used.
                crv = getObject.Object(0).Curve();
            }
            #region compute distances
            List<Point3d> pt_ob = new List<Point3d>();
            List<double> distance_ob = new List<double>();
            List<int> IndexOB = new List<int>();
            // find closest point on the selected curve for each object to get max&min range for value
            for (int m = 0; m < ObjRefList.Count; m++)
            {
                var objRef = new Rhino.DocObjects.ObjRef(ObjRefList[m]);
                // get a point 
                // if this object is a surface
                Point3d ObCenter;
                ObCenter = new Point3d();

                if (objRef.Object().ObjectType == Rhino.DocObjects.ObjectType.Surface)
                {
                    Rhino.Geometry.Surface surface = objRef.Surface();
                    // The domain is reparameterised to 0..1 in both directions, so (0.5, 0.5) is
                    // the parameter midpoint whatever the original domain was. This is not
                    // necessarily the geometric centre.
                    surface.SetDomain(0, new Interval(0.0, 1.0));
                    surface.SetDomain(1, new Interval(0.0, 1.0));
                    ObCenter = surface.PointAt(0.5, 0.5);
                }
                else if (objRef.Object().ObjectType == Rhino.DocObjects.ObjectType.Mesh)
                {
                    Rhino.Geometry.Mesh MeshTemp = objRef.Mesh();
                    // For meshes the area centroid is used instead of the bounding-box centre.
                    Rhino.Geometry.AreaMassProperties AMP = Rhino.Geometry.AreaMassProperties.Compute(MeshTemp);
                    ObCenter = AMP.Centroid;
                }
                // otherwise use the bounding box center
                else
                {
                    // Every other object type is placed by its bounding-box centre.
                    ObCenter = objRef.Object().Geometry.GetBoundingBox(true).Center;
                }
                //add ObCenter to point list
                pt_ob.Add(ObCenter);

                //find out closest point to crv for each objects
                crv.ClosestPoint(ObCenter, out double t);
                var p1 = crv.PointAt(t);
                var dis = p1.DistanceTo(ObCenter);

                //add dis to ListDodrtance
                distance_ob.Add(dis);
                IndexOB.Add(m);
            }

            //find out the max & min num
            double max_d = distance_ob.Max();
            // The min and max distances set the scale for the weighting below.
            double min_d = distance_ob.Min();

            //stardarization value & kind exchange
            List<double> d_num = new List<double>();

            //Dividing d_value by the value of (max_d-min_d)
            for (int m = 0; m < distance_ob.Count; m++)
            {
                // the value after above mention calculaton mention
                double new_num = (max_d - min_d) > 0 ? (1 / (max_d - min_d)) * distance_ob[m] : 0.5;

                //add new num to list
                d_num.Add(new_num);
            }

            #endregion

            #region goto last select

            Random random = new Random();

            // Make list for select Objects
            List<Guid> gradientSelGuid = new List<Guid>();

            for (int m = 0; m < ObjRefList.Count; m++)
            {
                //Get ObjectsRef
                var Obj_Gra = ObjRefList[m];
                //get Object Guid
                Guid GuidGra = Obj_Gra.ObjectId;
                //generate a random num
                var randomValue = random.NextDouble();
                //rule:selected if random>value(m),and then Add to list
                if ((randomValue + (persentNum / 100)) < d_num[m])
                {
                    gradientSelGuid.Add(GuidGra);
                }
            }
            #endregion

            #region Select Guid Object
            // Clearing the current selection first means only this run's picks end up selected.
            doc.Objects.UnselectAll();
            doc.Objects.Select(gradientSelGuid, true);

            RhinoApp.WriteLine(string_SelectOutput, gradientSelGuid.Count.ToString());
            #endregion
            return Result.Success;
        }
    }
}
