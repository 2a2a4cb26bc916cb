// Stand-in of the CAD API's ApplicationServices: the open documents, the Idle event and the host's input for prompts.
#if ZWCAD
namespace ZwSoft.ZwCAD.ApplicationServices
#else
namespace Autodesk.AutoCAD.ApplicationServices
#endif
{
    public sealed class DocumentLock : IDisposable { public void Dispose() { } }

    public class Document
    {
        internal Document(Database database, string name) { Database = database; Name = name; Editor = new Editor(this); }
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }
        /// <summary>The running command's name, "" when none; the host sets it while it runs a command.</summary>
        public string CommandInProgress { get; set; } = "";
        public DocumentLock LockDocument() => new DocumentLock();
        public void CloseAndDiscard() => Core.Application.DocumentManager.Remove(this);
    }

    public class DocumentCollection : IEnumerable<Document>
    {
        private readonly List<Document> documents = new List<Document>();
        public Document MdiActiveDocument { get; set; }

        /// <summary>Opens a drawing file (the stand-in's text format) as the active document.</summary>
        public Document Open(string fileName)
        {
            var database = new Database(false, false);
            database.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, true, "");
            return Activate(new Document(database, Path.GetFullPath(fileName)));
        }

        /// <summary>A new empty drawing as the active document.</summary>
        public Document Add(string templateFileName) => Activate(new Document(new Database(true, false), "Drawing" + (documents.Count + 1) + ".dwg"));

        private Document Activate(Document document) { documents.Add(document); return MdiActiveDocument = document; }

        internal void Remove(Document document)
        {
            documents.Remove(document);
            if (MdiActiveDocument == document) MdiActiveDocument = documents.LastOrDefault();
        }

        public IEnumerator<Document> GetEnumerator() => documents.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    namespace Core
    {
        public static class Application
        {
            public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
            public static event EventHandler Idle;
            /// <summary>The host's input: the next answer to a prompt, or null when there is none (the prompt cancels).</summary>
            public static Func<string> ReadInput { get; set; }
            /// <summary>Called by the host whenever it is idle.</summary>
            public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        }
    }
}
