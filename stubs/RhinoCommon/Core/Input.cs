// Stand-in of Rhino's command-line input (RhinoCommon Rhino.Input, Rhino.Input.Custom): each Get prints its prompt and takes the next typed answer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Color = 5, Undo = 6, Miss = 7, Point = 8, Point2d = 9,
        Line2d = 10, Rectangle2d = 11, Object = 12, String = 13, CustomMessage = 14, Timeout = 15, Circle = 16, Plane = 17,
        Cylinder = 18, Sphere = 19, Angle = 20, Distance = 21, Direction = 22, Frame = 23, User1 = 0xFFFFFFF, ExitRhino = 0x0FFFFFFF - 1
    }
}

namespace Rhino.Input.Custom
{
    public partial class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; OffValue = offValue; OnValue = onValue; }
        public bool CurrentValue { get; set; }
        internal string OffValue, OnValue;
    }

    public partial class OptionDouble
    {
        public OptionDouble(double initialValue) { CurrentValue = initialValue; }
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit) { CurrentValue = initialValue; _lower = lowerLimit; _upper = upperLimit; }
        /// <summary>
        /// When setLowerLimit is false, the limit is dropped here and the value has no upper bound.
        /// In RhinoCommon, false makes the limit an upper limit.
        /// </summary>
        public OptionDouble(double initialValue, bool setLowerLimit, double limit) { CurrentValue = initialValue; if (setLowerLimit) _lower = limit; }
        internal double _lower = double.MinValue, _upper = double.MaxValue;
        public double CurrentValue { get; set; }
        internal bool TrySet(double v) { if (v < _lower || v > _upper) return false; CurrentValue = v; return true; }
    }

    public partial class OptionInteger
    {
        public OptionInteger(int initialValue) { CurrentValue = initialValue; }
        public OptionInteger(int initialValue, int lowerLimit, int upperLimit) { CurrentValue = initialValue; _lower = lowerLimit; _upper = upperLimit; }
        /// <summary>
        /// As with OptionDouble, a false setLowerLimit discards the limit here. RhinoCommon uses it
        /// as the upper limit instead.
        /// </summary>
        public OptionInteger(int initialValue, bool setLowerLimit, int limit) { CurrentValue = initialValue; if (setLowerLimit) _lower = limit; }
        internal int _lower = int.MinValue, _upper = int.MaxValue;
        public int CurrentValue { get; set; }
        internal bool TrySet(int v) { if (v < _lower || v > _upper) return false; CurrentValue = v; return true; }
    }

    public partial class CommandLineOption
    {
        internal OptionToggle Toggle; internal OptionDouble Double; internal OptionInteger Integer; internal string[] List;
        public int Index { get; internal set; }
        public string EnglishName { get; internal set; }
        public string LocalName => EnglishName;
        public string StringOptionValue { get; internal set; }
        public int CurrentListOptionIndex { get; internal set; } = -1;
    }

    /// <summary>What every Get shares: prompt, options, accepted kinds of answer and the result.</summary>
    public abstract partial class GetBaseClass : IDisposable
    {
        internal string _prompt = "", _promptDefault;
        internal readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        internal bool _acceptNothing, _acceptNumber;
        internal GetResult _result = GetResult.NoResult;
        internal CommandLineOption _option;
        internal double _number = RhinoMath.UnsetValue;
        internal Point3d _point = Point3d.Unset;
        internal string _string;
        internal bool _gotDefault;

        public void SetCommandPrompt(string prompt) { _prompt = prompt ?? ""; }
        public void SetCommandPromptDefault(string defaultValue) { _promptDefault = defaultValue; }
        public void AcceptNothing(bool enable) { _acceptNothing = enable; }
        /// <summary>
        /// acceptZero is ignored, so a typed 0 is taken like any other number. In RhinoCommon,
        /// passing false for it makes zero unacceptable input.
        /// </summary>
        public void AcceptNumber(bool enable, bool acceptZero) { _acceptNumber = enable; }
        public void ClearCommandOptions() { _options.Clear(); }

        int AddOpt(CommandLineOption o) { o.Index = _options.Count + 1; _options.Add(o); return o.Index; }
        public int AddOption(string englishOption) { return AddOpt(new CommandLineOption { EnglishName = englishOption }); }
        public int AddOption(string englishOption, string englishOptionValue) { return AddOpt(new CommandLineOption { EnglishName = englishOption, StringOptionValue = englishOptionValue }); }
        /// <summary>
        /// hiddenOptionValue is ignored, so the value always appears after "=" in PromptLine. In
        /// RhinoCommon, true keeps the value out of the command prompt.
        /// </summary>
        public int AddOption(string englishOption, string englishOptionValue, bool hiddenOptionValue) { return AddOption(englishOption, englishOptionValue); }
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) { return AddOpt(new CommandLineOption { EnglishName = englishName, Double = numberValue }); }
        /// <summary>
        /// The prompt argument is dropped, and the value is asked for under the option's English
        /// name. RhinoCommon shows this prompt when the value is requested.
        /// </summary>
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue, string prompt) { return AddOptionDouble(englishName, ref numberValue); }
        public int AddOptionInteger(string englishName, ref OptionInteger intValue) { return AddOpt(new CommandLineOption { EnglishName = englishName, Integer = intValue }); }
        /// <summary>
        /// The prompt argument is dropped here too, and the option's English name is printed when
        /// the value is asked for, unlike RhinoCommon.
        /// </summary>
        public int AddOptionInteger(string englishName, ref OptionInteger intValue, string prompt) { return AddOptionInteger(englishName, ref intValue); }
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) { return AddOpt(new CommandLineOption { EnglishName = englishName, Toggle = toggleValue }); }
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
        {
            return AddOpt(new CommandLineOption { EnglishName = englishOptionName, List = listValues.ToArray(), CurrentListOptionIndex = listCurrentIndex });
        }

        public GetResult Result() { return _result; }
        public CommandLineOption Option() { return _option; }
        public int OptionIndex() { return _option?.Index ?? -1; }
        public double Number() { return _number; }
        public Point3d Point() { return _point; }
        public string StringResult() { return _string; }
        public Result CommandResult()
        {
            switch (_result)
            {
                case GetResult.Cancel: return Commands.Result.Cancel;
                case GetResult.NoResult: return Commands.Result.Failure;
                default: return Commands.Result.Success;
            }
        }
        public void Dispose() { }

        /// <summary>The prompt line as Rhino's command line shows it.</summary>
        internal string PromptLine()
        {
            var s = _prompt;
            if (!string.IsNullOrEmpty(_promptDefault)) s += " <" + _promptDefault + ">";
            if (_options.Count > 0)
                s += " ( " + string.Join(" ", _options.Select(o =>
                    o.Toggle != null ? o.EnglishName + "=" + (o.Toggle.CurrentValue ? o.Toggle.OnValue : o.Toggle.OffValue)
                    : o.Double != null ? o.EnglishName + "=" + o.Double.CurrentValue.ToString(CultureInfo.InvariantCulture)
                    : o.Integer != null ? o.EnglishName + "=" + o.Integer.CurrentValue
                    : o.List != null ? o.EnglishName + "=" + (o.CurrentListOptionIndex >= 0 && o.CurrentListOptionIndex < o.List.Length ? o.List[o.CurrentListOptionIndex] : "")
                    : o.StringOptionValue != null ? o.EnglishName + "=" + o.StringOptionValue : o.EnglishName)) + " )";
            return s;
        }

        internal void Reset() { _result = GetResult.NoResult; _option = null; _gotDefault = false; }

        /// <summary>Prints the prompt and takes the next answer; null (after setting Cancel) when there is none or it is _Escape. Handles _Enter and options; returns the word only when the caller must read it.</summary>
        internal string Ask()
        {
            Reset();
            while (true)
            {
                Console.Write(PromptLine() + ": ");
                var word = RhinoApp.NextAnswer();
                Console.WriteLine(word ?? "(no input: cancel)");
                if (word == null || IsWord(word, "Escape") || IsWord(word, "Cancel")) { _result = GetResult.Cancel; return null; }
                if (IsWord(word, "Enter"))
                {
                    if (OnEnter()) return null;
                    if (_acceptNothing) { _result = GetResult.Nothing; return null; }
                    _result = GetResult.Cancel; return null;
                }
                var opt = TryOption(word);
                if (opt == 1) return null;
                if (opt == -1) { Console.WriteLine("Invalid option value."); continue; }
                if (_acceptNumber && TryNumber(word, out var n)) { _number = n; _result = GetResult.Number; return null; }
                return word;
            }
        }

        /// <summary>What _Enter gives for this kind of Get (a default); false when it gives nothing.</summary>
        internal virtual bool OnEnter() { return false; }

        internal static bool IsWord(string word, string name) { return string.Equals(word.TrimStart('_', '-', '!', '\''), name, StringComparison.OrdinalIgnoreCase); }

        /// <summary>1 = an option was chosen (result Option), 0 = not an option, -1 = an option with a bad value.</summary>
        int TryOption(string word)
        {
            var w = word.TrimStart('_', '-');
            string name = w, value = null;
            int eq = w.IndexOf('=');
            if (eq > 0) { name = w.Substring(0, eq); value = w.Substring(eq + 1); }
            var o = _options.FirstOrDefault(x => string.Equals(x.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (o == null && name.Length > 0)
            {
                var m = _options.Where(x => x.EnglishName.StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (m.Count == 1 && !(TryNumber(word, out _) && (_acceptNumber || this is GetNumber || this is GetInteger))) o = m[0];
            }
            if (o == null) return 0;
            if (o.Toggle != null)
            {
                if (value == null) o.Toggle.CurrentValue = !o.Toggle.CurrentValue;
                else if (string.Equals(value, o.Toggle.OnValue, StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1") o.Toggle.CurrentValue = true;
                else if (string.Equals(value, o.Toggle.OffValue, StringComparison.OrdinalIgnoreCase) || value.Equals("false", StringComparison.OrdinalIgnoreCase) || value == "0") o.Toggle.CurrentValue = false;
                else return -1;
            }
            else if (o.Double != null || o.Integer != null || o.List != null)
            {
                if (value == null)
                {
                    Console.Write(o.EnglishName + ": ");
                    value = RhinoApp.NextAnswer();
                    Console.WriteLine(value ?? "(no input: cancel)");
                    if (value == null) { _result = GetResult.Cancel; return 1; }
                }
                if (o.Double != null) { if (!TryNumber(value, out var d) || !o.Double.TrySet(d)) return -1; }
                else if (o.Integer != null) { if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) || !o.Integer.TrySet(i)) return -1; }
                else
                {
                    int li = Array.FindIndex(o.List, x => string.Equals(x, value.TrimStart('_'), StringComparison.OrdinalIgnoreCase));
                    if (li < 0 && int.TryParse(value, out var k) && k >= 0 && k < o.List.Length) li = k;
                    if (li < 0) return -1;
                    o.CurrentListOptionIndex = li;
                }
            }
            _option = o;
            _result = GetResult.Option;
            return 1;
        }

        internal static bool TryNumber(string word, out double value)
        {
            return double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>"x,y,z" or "x,y" (z = 0); a leading @ makes it relative to the base point.</summary>
        internal static bool TryPoint(string word, Point3d basePoint, out Point3d point)
        {
            point = Point3d.Unset;
            bool rel = word.StartsWith("@");
            var parts = word.TrimStart('@').Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++) if (!TryNumber(parts[i], out v[i])) return false;
            point = new Point3d(v[0], v[1], v[2]);
            if (rel && basePoint.IsValid) point += new Vector3d(basePoint);
            return true;
        }
    }

    public partial class GetOption : GetBaseClass
    {
        public GetResult Get()
        {
            while (true)
            {
                var w = Ask();
                if (w == null) return _result;
                Console.WriteLine("Unknown option: " + w);
            }
        }
    }

    public partial class GetString : GetBaseClass
    {
        string _default;
        public void SetDefaultString(string defaultValue) { _default = defaultValue; SetCommandPromptDefault(defaultValue); }
        internal override bool OnEnter()
        {
            if (_default == null) return false;
            _string = _default; _gotDefault = true; _result = GetResult.String; return true;
        }
        public GetResult Get() { var w = Ask(); if (w != null) { _string = w; _result = GetResult.String; } return _result; }
    }

    public partial class GetNumber : GetBaseClass
    {
        internal double _lower = double.MinValue, _upper = double.MaxValue, _default = RhinoMath.UnsetValue;
        internal bool _lowerStrict, _upperStrict;
        public GetNumber() { _acceptNumber = false; }
        public void SetDefaultNumber(double defaultNumber) { _default = defaultNumber; SetCommandPromptDefault(defaultNumber.ToString(CultureInfo.InvariantCulture)); }
        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan) { _lower = lowerLimit; _lowerStrict = strictlyGreaterThan; }
        public void SetUpperLimit(double upperLimit, bool strictlyLessThan) { _upper = upperLimit; _upperStrict = strictlyLessThan; }
        internal override bool OnEnter()
        {
            if (_default == RhinoMath.UnsetValue) return false;
            _number = _default; _gotDefault = true; _result = GetResult.Number; return true;
        }
        internal bool InRange(double v) { return (_lowerStrict ? v > _lower : v >= _lower) && (_upperStrict ? v < _upper : v <= _upper); }
        public GetResult Get()
        {
            while (true)
            {
                var w = Ask();
                if (w == null) return _result;
                if (TryNumber(w, out var n) && InRange(n)) { _number = n; return _result = GetResult.Number; }
                Console.WriteLine(TryNumber(w, out _) ? "Number out of range." : "Number expected.");
            }
        }
    }

    public partial class GetInteger : GetBaseClass
    {
        int _lower = int.MinValue, _upper = int.MaxValue;
        int? _default;
        public void SetDefaultInteger(int defaultValue) { _default = defaultValue; SetCommandPromptDefault(defaultValue.ToString(CultureInfo.InvariantCulture)); }
        public void SetDefaultNumber(int defaultValue) { SetDefaultInteger(defaultValue); }
        public void SetLowerLimit(int lowerLimit, bool strictlyGreaterThan) { _lower = strictlyGreaterThan ? lowerLimit + 1 : lowerLimit; }
        public void SetUpperLimit(int upperLimit, bool strictlyLessThan) { _upper = strictlyLessThan ? upperLimit - 1 : upperLimit; }
        internal override bool OnEnter()
        {
            if (_default == null) return false;
            _number = _default.Value; _gotDefault = true; _result = GetResult.Number; return true;
        }
        public new int Number() { return (int)_number; }
        public GetResult Get()
        {
            while (true)
            {
                var w = Ask();
                if (w == null) return _result;
                if (int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= _lower && n <= _upper) { _number = n; return _result = GetResult.Number; }
                Console.WriteLine("Integer in range expected.");
            }
        }
    }

    public partial class GetPoint : GetBaseClass
    {
        internal Point3d _basePoint = Point3d.Unset;
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { _basePoint = basePoint; }
        /// <summary>
        /// Only the base point for relative "@" input is kept, and nothing is drawn. In Rhino this
        /// also draws a dynamic line from the start point to the point being picked.
        /// </summary>
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { _basePoint = startPoint; }

        /// <summary>Turns a typed point into the point taken (constraints added elsewhere narrow it).</summary>
        internal virtual Point3d ConstrainPoint(Point3d point) { return _constraint != null ? _constraint(point) : point; }

        public GetResult Get() { return Get(false); }
        public GetResult Get(bool onMouseUp) { return Get(onMouseUp, false); }
        /// <summary>
        /// onMouseUp and get2DPoint are ignored, so a typed point always gives GetResult.Point. In
        /// RhinoCommon, get2DPoint asks for a point on the view's screen instead.
        /// </summary>
        public GetResult Get(bool onMouseUp, bool get2DPoint)
        {
            while (true)
            {
                var w = Ask();
                if (w == null) return _result;
                if (TryPoint(w, _basePoint, out var p)) { _point = ConstrainPoint(p); MovedTo(_point); return _result = GetResult.Point; }
                Console.WriteLine("Point expected (x,y,z).");
            }
        }
    }

    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    public partial class GetObject : GetBaseClass
    {
        readonly List<ObjRef> _objects = new List<ObjRef>();
        bool _preSelect = true, _deselectAllBefore = true, _clearOnEntry = true, _unselectOnExit = true;
        GetObjectGeometryFilter _customFilter;
        int _minimum;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        /// <summary>
        /// This is only stored, since Accepts never checks it and every object passing the other
        /// filters can be picked. In Rhino this filter narrows which objects and sub-objects are
        /// acceptable.
        /// </summary>
        public GeometryAttributeFilter GeometryAttributeFilter { get; set; }
        public bool SubObjectSelect { get; set; } = true;
        public bool GroupSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get { return _deselectAllBefore; } set { _deselectAllBefore = value; } }
        public bool ObjectsWerePreselected { get; private set; }
        public int ObjectCount => _objects.Count;

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { _preSelect = enable; }
        public void DisablePreSelect() { _preSelect = false; }
        public void EnableClearObjectsOnEntry(bool enable) { _clearOnEntry = enable; }
        public void EnableUnselectObjectsOnExit(bool enable) { _unselectOnExit = enable; }
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) { _customFilter = filter; }
        public virtual bool CustomGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex) { return true; }
        public void ClearObjects() { _objects.Clear(); }
        /// <summary>The picked object at the index; null past the picked objects.</summary>
        public ObjRef Object(int index) { return index >= 0 && index < _objects.Count ? _objects[index] : null; }
        public ObjRef[] Objects() { return _objects.ToArray(); }

        bool Accepts(RhinoObject o)
        {
            if (o == null || o.IsDeleted || !o.Shown || o.IsLocked) return false;
            if (GeometryFilter != ObjectType.AnyObject && GeometryFilter != ObjectType.None && (TypeForFilter(o) & GeometryFilter) == 0) return false;
            if (_customFilter != null && !_customFilter(o, o.Geometry, ComponentIndex.Unset)) return false;
            return CustomGeometryFilter(o, o.Geometry, ComponentIndex.Unset);
        }

        public GetResult Get() { return GetMultiple(1, 1); }

        /// <summary>Takes acceptable preselected objects, else objects typed one per answer (an id, id@point, or a point: the
        /// acceptable object nearest to it, as a click there picks) until _Enter with at least the minimum, or the maximum (0 = no maximum).</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _minimum = minimumNumber;
            if (_clearOnEntry) _objects.Clear();
            ObjectsWerePreselected = false;
            var doc = RhinoDoc.ActiveDoc;
            if (_preSelect)
            {
                var pre = doc.Objects.GetSelectedObjects(false, false).Where(Accepts).ToList();
                if (pre.Count > 0 && pre.Count >= minimumNumber && (maximumNumber <= 0 || pre.Count <= maximumNumber))
                {
                    _objects.AddRange(pre.Select(o => new ObjRef(o)));
                    ObjectsWerePreselected = true;
                    return _result = GetResult.Object;
                }
            }
            if (_deselectAllBefore) doc.Objects.UnselectAll();
            while (true)
            {
                var w = Ask();
                if (w == null) { if (_result == GetResult.NoResult) continue; return _result; }
                var pick = Point3d.Unset; int at = w.IndexOf('@'); if (at > 0 && TryPoint(w.Substring(at + 1), Point3d.Unset, out pick)) w = w.Substring(0, at);
                var o = Guid.TryParse(w, out var id) ? doc.Objects.FindId(id) : TryPoint(w, Point3d.Unset, out pick) ? Nearest(doc, pick) : null;
                if (!Accepts(o)) { Console.WriteLine(o == null ? "No object " + w + "." : "Object " + w + " is not acceptable here."); continue; }
                if (_objects.Any(x => x.ObjectId == o.Id)) continue;
                _objects.Add(new ObjRef(o) { _selectionPoint = pick });
                if (!_unselectOnExit) o.Select(true); // post-picked objects are unselected on exit unless asked otherwise, as in Rhino
                if (maximumNumber > 0 && _objects.Count >= maximumNumber) return _result = GetResult.Object;
                if (maximumNumber == 1 && minimumNumber == 1) return _result = GetResult.Object;
            }
        }

        /// <summary>The acceptable object nearest to a typed point (curves and points measured exactly, other objects by their bounding box).</summary>
        RhinoObject Nearest(RhinoDoc doc, Point3d point)
        {
            double Distance(RhinoObject o)
            {
                if (o.Geometry is Curve c && c.ClosestPoint(point, out var t)) return c.PointAt(t).DistanceTo(point);
                return o.Geometry.GetBoundingBox(true).ClosestPoint(point).DistanceTo(point);
            }
            return doc.Objects.Where(Accepts).OrderBy(Distance).FirstOrDefault();
        }

        /// <summary>_Enter ends the pick once the minimum is reached; with fewer picked the prompt asks again (none picked: cancel).</summary>
        internal override bool OnEnter()
        {
            if (_objects.Count == 0) return false;
            if (_objects.Count >= _minimum) { _result = GetResult.Object; return true; }
            Console.WriteLine("Select " + (_minimum - _objects.Count) + " more.");
            _result = GetResult.NoResult;
            return true;
        }
    }

    [Flags]
    public enum GeometryAttributeFilter
    {
        WireCurve = 1, EdgeCurve = 2, ClosedCurve = 4, OpenCurve = 8, SeamEdge = 16, ManifoldEdge = 32, NonManifoldEdge = 64, MatedEdge = 96,
        SurfaceBoundaryEdge = 128, TrimmingBoundaryEdge = 256, BoundaryEdge = 384, ClosedSurface = 512, OpenSurface = 1024, TrimmedSurface = 2048,
        UntrimmedSurface = 4096, SubSurface = 8192, TopSurface = 16384, ManifoldPolysrf = 32768, NonManifoldPolysrf = 65536, ClosedPolysrf = 131072,
        OpenPolysrf = 262144, ClosedMesh = 524288, OpenMesh = 1048576, BoundaryInnerLoop = 2097152, MateableEdge = 4194304, BoundaryOuterLoop = 8388608
    }
}
