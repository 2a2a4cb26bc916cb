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
    /// Selects each picked object independently with the given percentage chance.
    /// </summary>
    public class rsRandomSelection : Command
    {
        public rsRandomSelection()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a reference in a static property.
            Instance = this;
        }

        // The only instance of this command.
        public static rsRandomSelection Instance { get; private set; }

        // The command name as it appears on the Rhino command line.
        public override string EnglishName => "rsRandomSelection";

        

        //set Global variable
        public static double lastPerNum = 50.0;
        //global varibal wish remember last percent number

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            int LanguageIdentifier = Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier;
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(LanguageIdentifier);
            string TwoLetterISOLanguageName = cultureInfo.TwoLetterISOLanguageName;
            string string_Intro;
            string string_SelectObject;
            string string_Percent;
            string string_SelectOutput;
            if (TwoLetterISOLanguageName == "zh")
            {
                string_Intro = "本命令将会根据指定百分比随机选取物件";
                string_SelectObject = "选择物件以进行随机选择：";
                string_Percent = "设置随机选择百分比：";
                string_SelectOutput = "你成功随机选择了指定数量的物体物体";
            }
            else
            {
                string_Intro = "This command will randomly select objects based on a specified percentage";
                string_SelectObject = "Select objects for random selection：";
                string_Percent = "Set the random selection percentage:";
                string_SelectOutput="You have successfully randomly selected objects.";
            }
            RhinoApp.WriteLine(string_Intro, this.EnglishName);

            // make list store object be selected
            List<Rhino.DocObjects.ObjRef> ObjRefList = new List<Rhino.DocObjects.ObjRef>();
            using (Rhino.Input.Custom.GetObject go = new Rhino.Input.Custom.GetObject())
            {
                go.SetCommandPrompt(string_SelectObject);
                go.GetMultiple(1, 0);
                if (go.Result() != GetResult.Object)
                    return Rhino.Commands.Result.Cancel;

                //get object you select
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    Rhino.DocObjects.ObjRef obj = go.Object(i);
                    ObjRefList.Add(obj);
                }
            }

            //get percent inputing

            
            double persentNum = lastPerNum;
            using (Rhino.Input.Custom.GetNumber getNumber = new Rhino.Input.Custom.GetNumber())
            {
                // set for GetNumber
                getNumber.SetCommandPrompt(string_Percent);
                getNumber.SetDefaultNumber(persentNum);
                // Limits of 0 to 100 keep persentNum / 100 a probability between 0 and 1.
                getNumber.SetLowerLimit(0, false);
                getNumber.SetUpperLimit(100, false);

                // execut GetNumber
                getNumber.Get();

                if (getNumber.Result() != GetResult.Number)
                    return Rhino.Commands.Result.Cancel;

                // get user input number
                persentNum = getNumber.Number();
            }

            // wish remmber last value
            lastPerNum = persentNum;

            #region compute select number

            // Create a random
            Random random = new Random();

            // Make List for select objects guid
            List<Guid> trueSelGuid = new List<Guid>();

            // for i loop to change List be selected
            for (int i = 0; i < ObjRefList.Count; i++)
            {
                // get object you select
                var obj_temp = ObjRefList[i];

                // get objtect guid
                Guid guid_temp = obj_temp.ObjectId;

                // make a stand 0-1 random number
                if (random.NextDouble() < (persentNum / 100))
                    trueSelGuid.Add(guid_temp);
            }


            #endregion

            #region Select Guid Object
            // Clearing the current selection first means only the random picks remain selected.
            doc.Objects.UnselectAll();
            doc.Objects.Select(trueSelGuid, true);

            RhinoApp.WriteLine(string_SelectOutput, trueSelGuid.Count.ToString());
            #endregion

            return Result.Success;
        }
    }
}
