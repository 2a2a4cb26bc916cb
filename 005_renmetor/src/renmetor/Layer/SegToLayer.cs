/*
 * Recolors document layers from a rule list. Each live layer's lowercased, trimmed name is tested
 * against the keywords of the rules returned by SegRulesParser.GetRules, in list order, and the
 * first rule with a keyword contained in the name supplies the layer's new color. Only layers
 * whose RGB differs are changed and counted, and the views are redrawn only when at least one
 * layer changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace RenmeTor.Layer
{
    public class rsAutoSegColorToLayer : Command
    {
        public rsAutoSegColorToLayer() { }
        public override string EnglishName => "rsAutoSegColorToLayer";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            bool isZh = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            RhinoApp.WriteLine(isZh ? "正在处理语义分割图层颜色..." : "Processing seg layer colors...");

            List<SegRule> rules = SegRulesParser.GetRules();
            var layerTable = doc.Layers;
            int updatedCount = 0;

            foreach (Rhino.DocObjects.Layer layer in layerTable)
            {
                if (layer.IsDeleted) continue;
                // Only the layer name is lowercased and trimmed; keywords are compared as stored
                // with an ordinal Contains. A layer named " Wall_01 " becomes "wall_01" and
                // matches a keyword "wall".
                string lName = layer.Name.ToLower().Trim();

                SegRule matchedRule = null;
                // Rule order settles overlaps: a name matching keywords from two rules takes the
                // color of the earlier rule, and later rules are not checked.
                foreach (var rule in rules)
                {
                    bool matches = false;
                    foreach (var kw in rule.Keywords)
                    {
                        if (lName.Contains(kw))
                        {
                            matches = true;
                            break;
                        }
                    }
                    if (matches)
                    {
                        matchedRule = rule;
                        break;
                    }
                }

                if (matchedRule != null)
                {
                    Color target = matchedRule.Color;
                    // Alpha is left out of the comparison, so a layer that differs only in alpha
                    // is not changed and not counted.
                    if (layer.Color.R != target.R || layer.Color.G != target.G || layer.Color.B != target.B)
                    {
                        layer.Color = target;
                        updatedCount++;
                    }
                }
            }

            if (updatedCount > 0)
            {
                doc.Views.Redraw();
                RhinoApp.WriteLine(isZh ? $"处理完成：已更新 {updatedCount} 个图层的颜色。" : $"Done: Updated colors for {updatedCount} layers.");
            }
            else
            {
                 RhinoApp.WriteLine(isZh ? "处理完成：没有图层需要更新。" : "Done: No layers needed updating.");
            }

            return Result.Success;
        }
    }

    /// <summary>
    /// One color rule: a layer matches when its normalized name contains any entry of Keywords, and
    /// then takes Color.
    /// </summary>
    public class SegRule
    {
        public int Id { get; set; }
        public List<string> Keywords { get; set; } = new List<string>();
        public Color Color { get; set; }
    }
}
