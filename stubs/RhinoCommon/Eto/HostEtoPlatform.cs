// Stand-in host part: the Eto platform that Rhino supplies to plug-ins. A plain Eto.Platform with handlers only for the
// widgets the plug-in creates (a Dialog<bool> of Labels and NumericSteppers in DynamicLayouts and their TableLayouts,
// Buttons, MessageBox). No window is drawn: a modal dialog is printed and answered from the typed input, as the WinForms
// dialogs are (Core/WindowInput.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI
{
    /// <summary>The host's Eto platform and application, registered before any plug-in loads (PlugIn's static constructor), as Rhino does at startup.</summary>
    internal sealed class HostEtoPlatform : Platform
    {
        public override string ID => "RhinoStandIn";
        public override bool IsDesktop => true;

        HostEtoPlatform()
        {
            Add<Application.IHandler>(() => new ApplicationHandler());
            Add<Dialog.IHandler>(() => new DialogHandler());
            Add<Panel.IHandler>(() => new PanelHandler<Panel>());
            Add<TableLayout.IHandler>(() => new TableLayoutHandler());
            Add<Label.IHandler>(() => new LabelHandler());
            Add<NumericStepper.IHandler>(() => new NumericStepperHandler());
            Add<Button.IHandler>(() => new ButtonHandler());
            Add<MessageBox.IHandler>(() => new MessageBoxHandler());
        }

        internal static void Initialize() { new Application(new HostEtoPlatform()).Attach(); }
    }

    /// <summary>Eto's application attached to the host, which runs no loop of its own: invoked actions run at once on the calling thread (as RhinoApp.InvokeOnUiThread).</summary>
    internal sealed class ApplicationHandler : WidgetHandler<Application>, Application.IHandler
    {
        public Keys AlternateModifier => Keys.Alt;
        public Keys CommonModifier => Keys.Control;
        public string BadgeLabel { get; set; }
        public bool IsActive => true;
        public bool QuitIsSupported => false;
        public Theme Theme { get; set; }
        public void Attach(object context) { }
        public void Run() { }
        public void RunIteration() { }
        public void Quit() { }
        public void Restart() { }
        public void OnMainFormChanged() { }
        public void Invoke(Action action) { action(); }
        public void AsyncInvoke(Action action) { action(); }
        public void Open(string url) { RhinoApp.WriteLine("Open: " + url); }
    }

    /// <summary>What a control's handler keeps: the state Eto's Control reads and writes. Nothing is drawn.</summary>
    internal abstract class ControlHandler<TWidget> : WidgetHandler<TWidget>, Control.IHandler where TWidget : Control
    {
        public Color BackgroundColor { get; set; }
        public Size Size { get; set; } = new Size(-1, -1);
        public int Width { get { return Size.Width; } set { Size = new Size(value, Size.Height); } }
        public int Height { get { return Size.Height; } set { Size = new Size(Size.Width, value); } }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public bool HasFocus => false;
        public bool AllowDrop { get; set; }
        public Cursor Cursor { get; set; }
        public string ToolTip { get; set; }
        public int TabIndex { get; set; }
        public bool TabStop { get; set; } = true;
        public Point Location { get; set; }
        public ContextMenu ContextMenu { get; set; }
        public bool IsMouseCaptured => false;
        public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
        public IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();
        public void Invalidate(bool invalidateChildren) { }
        public void Invalidate(Rectangle rect, bool invalidateChildren) { }
        public void SuspendLayout() { }
        public void ResumeLayout() { }
        public void UpdateLayout() { }
        public void Focus() { }
        public void OnPreLoad(EventArgs e) { }
        public void OnLoad(EventArgs e) { }
        public void OnLoadComplete(EventArgs e) { }
        public void OnUnLoad(EventArgs e) { }
        public void SetParent(Container oldParent, Container newParent) { }
        public void MapPlatformCommand(string systemCommand, Command command) { }
        public PointF PointFromScreen(PointF point) { return point - Location; }
        public PointF PointToScreen(PointF point) { return point + Location; }
        /// <summary>
        /// Returns the stored Size, which stays at -1 by -1 until set, where a real handler
        /// measures the control and its content.
        /// </summary>
        public SizeF GetPreferredSize(SizeF availableSize) { return Size; }
        public Window GetNativeParentWindow() { return null; }
        public bool CaptureMouse() { return false; }
        public void ReleaseMouseCapture() { }
        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }
        public void AddGesture(Gesture item) { }
        public void RemoveGesture(Gesture item) { }
        public void ClearGestures() { }
    }

    internal class PanelHandler<TWidget> : ControlHandler<TWidget>, Panel.IHandler where TWidget : Panel
    {
        public Control Content { get; set; }
        public Padding Padding { get; set; }
        public Size MinimumSize { get; set; }
        public Size ClientSize { get { return Size; } set { Size = value; } }
        public bool RecurseToChildren => true;
    }

    /// <summary>A modal dialog: printed and answered from the typed input. Each stepper, in layout order, takes the next typed
    /// number (other text leaves its value, as a stepper refuses it); then the default button is pressed. _Escape or no input
    /// presses the abort button.</summary>
    internal sealed class DialogHandler : PanelHandler<Dialog>, Dialog.IHandler
    {
        public string Title { get; set; }
        public Button DefaultButton { get; set; }
        public Button AbortButton { get; set; }
        public DialogDisplayMode DisplayMode { get; set; }
        public bool AutoSize { get; set; }
        public Rectangle Bounds { get { return new Rectangle(Location, Size); } set { Location = value.Location; Size = value.Size; } }
        public Rectangle RestoreBounds => Bounds;
        public bool Closeable { get; set; } = true;
        public bool Maximizable { get; set; }
        public bool Minimizable { get; set; }
        public bool Resizable { get; set; }
        public bool MovableByWindowBackground { get; set; }
        public bool ShowInTaskbar { get; set; }
        public bool Topmost { get; set; }
        public double Opacity { get; set; } = 1;
        public float LogicalPixelSize => 1;
        public Icon Icon { get; set; }
        public MenuBar Menu { get; set; }
        public ToolBar ToolBar { get; set; }
        public Screen Screen => null;
        public WindowState WindowState { get; set; }
        public WindowStyle WindowStyle { get; set; }
        public void BringToFront() { }
        public void SendToBack() { }
        public void SetOwner(Window owner) { }
        /// <summary>
        /// Closes nothing: this dialog ends when ShowModal returns, so when Press falls back to
        /// Widget.Close it only reaches this empty body, where a real handler hides the window and
        /// ends its modal loop.
        /// </summary>
        public void Close() { }
        public void InsertDialogButton(bool positive, int index, Button item) { }
        public void RemoveDialogButton(bool positive, int index, Button item) { }
        /// <summary>
        /// The returned task is already complete because ShowModal has run to its end on the
        /// calling thread, unlike Eto's task, which completes when the window closes.
        /// </summary>
        public Task ShowModalAsync() { ShowModal(); return Task.FromResult(true); }

        /// <summary>
        /// Blocks on typed input instead of showing a window; each stepper's prompt names the last
        /// Label seen before it with its colon trimmed, so a "Width:" label followed by a stepper
        /// at 5 asks "Width &lt;5&gt;".
        /// </summary>
        public void ShowModal()
        {
            Console.WriteLine("Window: " + Title);
            string label = Title;
            foreach (var control in Widget.Children)
            {
                if (control is Label l) label = l.Text.TrimEnd(':');
                if (!(control is NumericStepper stepper)) continue;
                var a = Dialogs.Ask("  " + label + " <" + stepper.Value + ">");
                if (a == null) { Press(AbortButton); return; }
                if (!Rhino.Input.Custom.GetBaseClass.TryNumber(a, out var typed)) continue;
                stepper.Value = typed;
                if (stepper.Value != typed) Console.WriteLine("  " + label + " = " + stepper.Value);   // what the stepper shows
            }
            Press(DefaultButton);
        }

        void Press(Button button) { if (button != null) button.PerformClick(); else Widget.Close(); }
    }

    internal sealed class TableLayoutHandler : ControlHandler<TableLayout>, TableLayout.IHandler
    {
        readonly HashSet<int> m_scaledColumns = new HashSet<int>();
        readonly HashSet<int> m_scaledRows = new HashSet<int>();
        public Padding Padding { get; set; }
        public Size Spacing { get; set; }
        public Size ClientSize { get { return Size; } set { Size = value; } }
        public bool RecurseToChildren => true;
        public void Update() { }
        public void CreateControl(int columns, int rows) { }
        public bool GetColumnScale(int column) { return m_scaledColumns.Contains(column); }
        public bool GetRowScale(int row) { return m_scaledRows.Contains(row); }
        public void SetColumnScale(int column, bool scale) { if (scale) m_scaledColumns.Add(column); else m_scaledColumns.Remove(column); }
        public void SetRowScale(int row, bool scale) { if (scale) m_scaledRows.Add(row); else m_scaledRows.Remove(row); }
        /// <summary>
        /// Add, Move and Remove position nothing, where a real handler places the native control in
        /// cell x, y.
        /// </summary>
        public void Add(Control child, int x, int y) { }
        public void Move(Control child, int x, int y) { }
        public void Remove(Control child) { }
    }

    internal abstract class TextControlHandler<TWidget> : ControlHandler<TWidget> where TWidget : TextControl
    {
        public string Text { get; set; } = "";
        public Color TextColor { get; set; }
        public Font Font { get; set; }
        public bool AlwaysShowMnemonic { get; set; }
        public bool UseMnemonic { get; set; } = true;
    }

    internal sealed class LabelHandler : TextControlHandler<Label>, Label.IHandler
    {
        public TextAlignment TextAlignment { get; set; }
        public TextTrimming Trimming { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public WrapMode Wrap { get; set; }
    }

    internal sealed class ButtonHandler : TextControlHandler<Button>, Button.IHandler
    {
        public Image Image { get; set; }
        public bool ImageNextToText { get; set; }
        public ButtonImagePosition ImagePosition { get; set; }
        public Size MinimumSize { get; set; }
    }

    /// <summary>A stepper's value stays between its limits (changing a limit moves the value inside it) and is rounded to the
    /// decimal places it shows, as Eto's NumericStepper documents.</summary>
    internal sealed class NumericStepperHandler : ControlHandler<NumericStepper>, NumericStepper.IHandler
    {
        double m_value, m_minValue = double.MinValue, m_maxValue = double.MaxValue;
        public double Value { get { return m_value; } set { m_value = Math.Round(Math.Min(m_maxValue, Math.Max(m_minValue, value)), Math.Min(15, Math.Max(DecimalPlaces, MaximumDecimalPlaces))); } }
        public double MinValue { get { return m_minValue; } set { m_minValue = value; Value = m_value; } }
        public double MaxValue { get { return m_maxValue; } set { m_maxValue = value; Value = m_value; } }
        public int DecimalPlaces { get; set; }
        public int MaximumDecimalPlaces { get; set; }
        public double Increment { get; set; } = 1;
        public string FormatString { get; set; }
        public System.Globalization.CultureInfo CultureInfo { get; set; } = System.Globalization.CultureInfo.CurrentCulture;
        public bool ReadOnly { get; set; }
        public bool Wrap { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public Color TextColor { get; set; }
        public Font Font { get; set; }
    }

    /// <summary>A message box: printed and answered as Rhino's own message dialogs are (Dialogs.ShowMessage).</summary>
    internal sealed class MessageBoxHandler : MessageBox.IHandler
    {
        public string Text { get; set; }
        public string Caption { get; set; }
        public MessageBoxButtons Buttons { get; set; }
        public MessageBoxType Type { get; set; }
        public MessageBoxDefaultButton DefaultButton { get; set; }

        public DialogResult ShowDialog(Control parent)
        {
            // The box's Type and DefaultButton are not used and no icon is passed, where a real
            // platform shows the icon for the box's Type.
            var shown = Dialogs.ShowMessage(Text, Caption, (ShowMessageButton)Enum.Parse(typeof(ShowMessageButton), Buttons.ToString()), ShowMessageIcon.None);
            return (DialogResult)Enum.Parse(typeof(DialogResult), shown.ToString(), true);
        }
    }
}
