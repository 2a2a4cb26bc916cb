// Stand-in of the CAD API's EditorInput: the command line's prompts, answered from the host's input (Application.ReadInput).
#if ZWCAD
namespace ZwSoft.ZwCAD.EditorInput
#else
namespace Autodesk.AutoCAD.EditorInput
#endif
{
    public enum PromptStatus { None, OK, Cancel, Error, Keyword }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() => ids.ToArray();
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class PromptIntegerOptions
    {
        public PromptIntegerOptions(string message) { Message = message; }
        public string Message { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
    }

    public class PromptIntegerResult
    {
        internal PromptIntegerResult(PromptStatus status, int value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public int Value { get; }
    }

    public class Editor
    {
        private readonly Document document;
        private ObjectId[] implied = new ObjectId[0];
        internal Editor(Document document) { this.document = document; }

        public void WriteMessage(string message) => Console.Write(message);

        /// <summary>The objects selected before the command (the pickfirst set); taking them clears it.</summary>
        public PromptSelectionResult SelectImplied()
        {
            var ids = implied.Where(id => !id.IsNull && !id.Object.IsErased).ToArray();
            implied = new ObjectId[0];
            return new PromptSelectionResult(ids.Length > 0 ? PromptStatus.OK : PromptStatus.Error, new SelectionSet(ids));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects) => implied = selectedObjects.ToArray();

        /// <summary>Answer "all" (every object of model space) or the objects' hex handles, split by spaces or commas.</summary>
        public PromptSelectionResult GetSelection()
        {
            var answer = Ask("\n选择对象 (all 或句柄): ");
            if (answer == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var model = document.Database.ModelSpaceRecord.Entities.ToList();
            var words = answer.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var chosen = words.Any(w => w.Equals("all", StringComparison.OrdinalIgnoreCase)) ? model
                : model.Where(e => words.Any(w => long.TryParse(w, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h) && h == e.Handle)).ToList();
            return new PromptSelectionResult(chosen.Count > 0 ? PromptStatus.OK : PromptStatus.Error, new SelectionSet(chosen.Select(e => e.ObjectId).ToArray()));
        }

        /// <summary>Asks again until the answer is an allowed integer; no answer cancels.</summary>
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            for (var prompt = options.Message; ; prompt = "\n需要整数值。" + options.Message)
            {
                var answer = Ask(prompt);
                if (answer == null) return new PromptIntegerResult(PromptStatus.Cancel, 0);
                if (int.TryParse(answer.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && (value != 0 || options.AllowZero) && (value >= 0 || options.AllowNegative))
                    return new PromptIntegerResult(PromptStatus.OK, value);
            }
        }

        public void Regen() { }

        private string Ask(string prompt)
        {
            WriteMessage(prompt);
            return ApplicationServices.Core.Application.ReadInput?.Invoke();
        }
    }
}
