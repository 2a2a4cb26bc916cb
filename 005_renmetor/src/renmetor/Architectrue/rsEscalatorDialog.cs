/*
 * Shows an Eto dialog with five numeric steppers for escalator angle, floor height, pit depth,
 * platform length and width, seeded from an rsEscalatorArgs instance. Generate copies the stepper
 * values back into that same instance and closes with true. Cancel closes with false and leaves it
 * unchanged, and Results returns the instance either way. Labels, title and button text are
 * Chinese when Rhino's interface language is zh and English otherwise.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.ApplicationSettings;
using System;
using System.Globalization;

namespace RenmeTor.Architectrue
{
    internal class rsEscalatorDialog : Dialog<bool>
    {
        private NumericStepper m_degree_stepper;
        private NumericStepper m_floor_height_stepper;
        private NumericStepper m_pit_depth_stepper;
        private NumericStepper m_platform_length_stepper;
        private NumericStepper m_escalator_width_stepper;

        private rsEscalatorArgs m_args;

        public rsEscalatorDialog(rsEscalatorArgs args)
        {
            // The dialog edits the caller's object in place, so a null argument is rejected at
            // once.
            m_args = args ?? throw new ArgumentNullException(nameof(args));
            // 根据当前系统语言，简体中文或者其他语言
            CultureInfo t_current_language = new System.Globalization.CultureInfo(AppearanceSettings.LanguageIdentifier);
            string language = t_current_language.TwoLetterISOLanguageName == "zh" ? "自动扶梯" : "Escalator";

            Title = language;
            Padding = new Padding(5);
            System.Drawing.Rectangle resolution = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            // Places the dialog's top-left corner a third of the way across and down the primary
            // screen, whose size is read through Windows Forms.
            Location = new Point(resolution.Width / 3, resolution.Height / 3);
            DynamicLayout layout = new DynamicLayout
            {
                Padding = new Padding(5),
                Spacing = new Size(5, 5)
            };
            layout.AddRow(CreateSteppers());
            // A null row is an empty spacer between the steppers and the buttons.
            layout.AddRow(null);
            layout.AddRow(CreateButtons());
            Content = layout;
        }
        /// <summary>
        /// Returns the same object passed to the constructor, not a copy.
        /// </summary>
        public rsEscalatorArgs Results => m_args;
        private DynamicLayout CreateSteppers()
        {
            CultureInfo t_current_language = new System.Globalization.CultureInfo(AppearanceSettings.LanguageIdentifier);
            string text_floor_height = t_current_language.TwoLetterISOLanguageName == "zh" ? "层高(m):" : "FloorHeight(m):";
            string text_pit_depth = t_current_language.TwoLetterISOLanguageName == "zh" ? "坑深(m):" : "Depth(m)";
            string text_platform_length = t_current_language.TwoLetterISOLanguageName == "zh" ? "平台长度(m)" : "PlatformLength(m)";
            string text_escalator_width = t_current_language.TwoLetterISOLanguageName == "zh" ? "扶梯宽度(m):" : "Wdith(m):";
            string text_escalator_angle = t_current_language.TwoLetterISOLanguageName == "zh" ? "扶梯角度(°):" : "EscalateAngle(°):";

            Label label1 = new Label { Text = text_floor_height };
            Label label2 = new Label { Text = text_pit_depth };
            Label label3 = new Label { Text = text_platform_length };
            Label label4 = new Label { Text = text_escalator_width };
            Label label5 = new Label { Text = text_escalator_angle };

            // The stepper limits keep every size positive and the angle between 5 and 60 degrees,
            // so values stored by Generate satisfy rsEscalatorArgs.IsValid.
            m_degree_stepper = new NumericStepper { DecimalPlaces = 1, Value = m_args.EscalatorAngle, MinValue = 5, MaxValue = 60, Increment = 1 };
            m_floor_height_stepper = new NumericStepper { DecimalPlaces = 3, Value = m_args.FloorHeigt, MinValue = 0.1, MaxValue = 20000.0, Increment = 0.1 };
            m_pit_depth_stepper = new NumericStepper { DecimalPlaces = 3, Value = m_args.PitDepth, MinValue = 0.1, MaxValue = 10000.0, Increment = 0.1 };
            m_platform_length_stepper = new NumericStepper { DecimalPlaces = 3, Value = m_args.PlatformLength, MinValue = 0.1, MaxValue = 10000.0, Increment = 0.1 };
            m_escalator_width_stepper = new NumericStepper { DecimalPlaces = 3, Value = m_args.EscalatorWidth, MinValue = 0.5, MaxValue = 10000.0, Increment = 0.1 };

            DynamicLayout layout = new DynamicLayout { Spacing = new Size(5, 5) };
            layout.AddRow(label5, m_degree_stepper);
            layout.AddRow(label1, m_floor_height_stepper);
            layout.AddRow(label2, m_pit_depth_stepper);
            layout.AddRow(label3, m_platform_length_stepper);
            layout.AddRow(label4, m_escalator_width_stepper);
            return layout;
        }

        private DynamicLayout CreateButtons()
        {
            CultureInfo t_current_language = new System.Globalization.CultureInfo(AppearanceSettings.LanguageIdentifier);
            string text_apply = t_current_language.TwoLetterISOLanguageName == "zh" ? "生成" : "Generate";
            string text_cancel = t_current_language.TwoLetterISOLanguageName == "zh" ? "取消" : "Cancel";

            // Assigning DefaultButton and AbortButton also lets Enter and Escape trigger Generate
            // and Cancel.
            DefaultButton = new Button { Text = text_apply };
            DefaultButton.Click += DefaultButton_Click;

            AbortButton = new Button { Text = text_cancel };
            AbortButton.Click += AbortButton_Click;

            DynamicLayout layout = new DynamicLayout { Spacing = new Size(5, 5) };
            // The null cells at both ends take the spare width, which keeps the two buttons
            // together in the middle.
            layout.AddRow(null, DefaultButton, AbortButton, null);
            return layout;
        }

        private void DefaultButton_Click(object sender, EventArgs e)
        {
            // Writes into the shared args object before closing, so the caller sees the new values
            // through Results or through its own reference.
            m_args.FloorHeigt = m_floor_height_stepper.Value;
            m_args.PitDepth = m_pit_depth_stepper.Value;
            m_args.PlatformLength = m_platform_length_stepper.Value;
            m_args.EscalatorWidth = m_escalator_width_stepper.Value;
            m_args.EscalatorAngle = m_degree_stepper.Value;

            Close(true);
        }
        private void AbortButton_Click(object sender, System.EventArgs e)
        {
            // Closes with false without touching the args object, so it keeps the values it had
            // when the dialog opened.
            Close(false);
        }
    }
}
