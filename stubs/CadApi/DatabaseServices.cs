// Stand-in of the CAD API's DatabaseServices: an in-memory drawing database (entities keep DXF name, layer and points),
// symbol tables, dictionaries, transactions that roll back when not committed, Wblock and cloning between databases.
#if ZWCAD
namespace ZwSoft.ZwCAD.DatabaseServices
#else
namespace Autodesk.AutoCAD.DatabaseServices
#endif
{
    public enum OpenMode { ForRead, ForWrite, ForNotify }
    public enum FileOpenMode { OpenForReadAndReadShare, OpenForReadAndWriteNoShare, OpenForReadAndAllShare }
    public enum DwgVersion { AC1024, AC1027, AC1032, Current = AC1032 }
    public enum DuplicateRecordCloning { NotApplicable, Ignore, Replace, XrefMangleName, MangleName }
    public enum DxfCode { Text = 1 }
    public enum LineWeight { ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0, LineWeight025 = 25, LineWeight050 = 50 }
    public enum UnitsValue
    {
        Undefined, Inches, Feet, Miles, Millimeters, Centimeters, Meters, Kilometers, Microinches, Mils, Yards,
        Angstroms, Nanometers, Microns, Decimeters, Dekameters, Hectometers, Gigameters, Astronomical, LightYears, Parsecs
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly DBObject Object;
        internal ObjectId(DBObject o) { Object = o; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Object == null;
        public Database Database => Object?.Database;
        public RXClass ObjectClass => Object?.Class;
        public bool Equals(ObjectId other) => ReferenceEquals(Object, other.Object);
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => Object == null ? 0 : Object.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => Object == null ? "(0)" : "(" + Object.Handle.ToString("X") + ")";
    }

    public class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] values) { ids.AddRange(values); }
        public int Count => ids.Count;
        public int Add(ObjectId value) { ids.Add(value); return ids.Count - 1; }
        public IEnumerator<ObjectId> GetEnumerator() => ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DBObjectCollection : IEnumerable<DBObject>
    {
        private readonly List<DBObject> items = new List<DBObject>();
        public int Count => items.Count;
        public int Add(DBObject value) { items.Add(value); return items.Count - 1; }
        public IEnumerator<DBObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DBObject : RXObject, IDisposable
    {
        internal bool writable = true;
        internal Transaction openedBy;
        public ObjectId ObjectId { get; internal set; }
        public ObjectId OwnerId { get; internal set; }
        public Database Database { get; internal set; }
        public bool IsErased { get; internal set; }
        internal long Handle { get; set; }
        internal virtual RXClass Class => GetClass(GetType());
        public bool IsWriteEnabled => writable;
        public void UpgradeOpen() { if (writable && Database != null) throw new Runtime.Exception("eWasOpenForWrite"); openedBy?.Opened(this); writable = true; }
        public virtual void Erase() { Changing(); IsErased = true; }
        public void Dispose() { }
        /// <summary>Every change passes here: the object must be open for write, and the database's open transaction keeps its state to roll back.</summary>
        internal void Changing(bool check = true)
        {
            if (check && !writable && Database != null) throw new Runtime.Exception("eNotOpenForWrite");
            Database?.TopTransaction?.Keep(this);
        }
        /// <summary>A copy that owns its collections: kept (a snapshot) or emptied (a clone's start).</summary>
        internal DBObject Copy(bool keepContents)
        {
            var copy = (DBObject)MemberwiseClone();
            copy.OwnCollections(keepContents);
            if (!keepContents) { copy.Database = null; copy.ObjectId = copy.OwnerId = ObjectId.Null; copy.Handle = 0; copy.writable = false; }
            return copy;
        }
        internal virtual void OwnCollections(bool keep) { }
        internal void Restore(DBObject snapshot)
        {
            for (var t = GetType(); t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(snapshot));
        }
    }

    public class Entity : DBObject
    {
        internal ObjectId layerId;
        internal Entity(string dxfName, Point3d[] points) { DxfName = dxfName; Points = points; }
        internal string DxfName { get; }
        /// <summary>The entity's defining points (stand-in: a line's ends, a polyline's vertices, an insert's position ...).</summary>
        public Point3d[] Points { get; internal set; }
        internal override RXClass Class => RXClass.Get(GetType().FullName + "|" + DxfName, () => new RXClass(GetType().Name, DxfName, GetClass(GetType())));
        public ObjectId LayerId { get => layerId; set { Changing(); layerId = value; } }
        public string Layer => (layerId.Object as LayerTableRecord)?.Name;
        public virtual void TransformBy(Matrix3d transform) { Changing(); Points = Points.Select(transform.Apply).ToArray(); }
        /// <summary>Breaks the entity into lines between its points (one point: a POINT); a line or point cannot be exploded.</summary>
        public virtual void Explode(DBObjectCollection entitySet)
        {
            if (DxfName == "LINE" || DxfName == "POINT") throw new Runtime.Exception("eNotApplicable");
            if (Points.Length == 1) entitySet.Add(Piece("POINT", Points));
            for (int i = 1; i < Points.Length; i++) entitySet.Add(Piece("LINE", new[] { Points[i - 1], Points[i] }));
        }
        protected Entity Piece(string dxfName, Point3d[] points) => new Entity(dxfName, points) { layerId = layerId };
    }

    public class Dimension : Entity
    {
        private double dimscale = 1;
        internal Dimension(Point3d[] points) : base("DIMENSION", points) { }
        public double Dimscale { get => dimscale; set { Changing(); dimscale = value; } }
    }

    public class BlockReference : Entity
    {
        internal BlockReference(Point3d position, ObjectId block) : base("INSERT", new[] { position }) { BlockTableRecord = block; }
        public ObjectId BlockTableRecord { get; internal set; }
        public Point3d Position => Points[0];
        public double ScaleFactor { get; internal set; } = 1;
        public override void TransformBy(Matrix3d transform) { base.TransformBy(transform); ScaleFactor *= transform.Scale; }
        /// <summary>The block's entities, scaled and moved to this insert.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var e in ((BlockTableRecord)BlockTableRecord.Object).Entities)
            {
                var piece = Piece(e.DxfName, e.Points.Select(p => new Point3d(Position.X + p.X * ScaleFactor, Position.Y + p.Y * ScaleFactor, Position.Z + p.Z * ScaleFactor)).ToArray());
                piece.LayerId = e.LayerId;
                entitySet.Add(piece);
            }
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        private string name;
        public string Name
        {
            get => name;
            set
            {
                var table = OwnerId.Object as SymbolTable;
                if (table != null && table.Find(value) is SymbolTableRecord other && other != this) throw new Runtime.Exception("eDuplicateRecordName");
                Changing(); name = value;
            }
        }
        internal void SetName(string value) => name = value;
    }

    public class LinetypeTableRecord : SymbolTableRecord { }

    public class LayerTableRecord : SymbolTableRecord
    {
        private Color color = Color.FromColorIndex(ColorMethod.ByAci, 7);
        internal ObjectId linetype;
        private LineWeight lineWeight = LineWeight.ByLineWeightDefault;
        private Transparency transparency = new Transparency(255);
        private bool plottable = true;
        public Color Color { get => color; set { Changing(); color = value; } }
        public ObjectId LinetypeObjectId { get => linetype; set { Changing(); linetype = value; } }
        public LineWeight LineWeight { get => lineWeight; set { Changing(); lineWeight = value; } }
        public Transparency Transparency { get => transparency; set { Changing(); transparency = value; } }
        public bool IsPlottable { get => plottable; set { Changing(); plottable = value; } }
        /// <summary>Layer 0 and a layer that entities still use cannot be erased.</summary>
        public override void Erase()
        {
            if (Name == "0" || Database.AllEntities().Any(e => !e.IsErased && e.LayerId == ObjectId)) throw new Runtime.Exception("eLayerReferenced");
            base.Erase();
        }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private List<Entity> entities = new List<Entity>();
        public bool IsFromExternalReference => false;
        internal IEnumerable<Entity> Entities => entities.Where(e => !e.IsErased);
        public ObjectId AppendEntity(Entity entity)
        {
            Changing();
            if (entity.Database != null) throw new Runtime.Exception("eAlreadyInDb");
            Database.Register(entity, this);
            if (entity.LayerId.IsNull) entity.LayerId = Database.Layers["0"];
            entities.Add(entity);
            return entity.ObjectId;
        }
        internal void Append(Entity entity) { Changing(false); Database.Register(entity, this); entity.writable = false; entities.Add(entity); }
        internal override void OwnCollections(bool keep) { entities = keep ? new List<Entity>(entities) : new List<Entity>(); }
        public IEnumerator<ObjectId> GetEnumerator() => Entities.Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private List<SymbolTableRecord> records = new List<SymbolTableRecord>();
        internal IEnumerable<SymbolTableRecord> Records => records.Where(r => !r.IsErased);
        /// <summary>Names are compared without regard to case; erased records do not count.</summary>
        internal SymbolTableRecord Find(string name) => Records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(string key) => Find(key) != null;
        public ObjectId this[string key] => (Find(key) ?? throw new Runtime.Exception("eKeyNotFound")).ObjectId;
        internal SymbolTableRecord Add(SymbolTableRecord record) { Changing(false); Database.Register(record, this); records.Add(record); return record; }
        internal override void OwnCollections(bool keep) { records = keep ? new List<SymbolTableRecord>(records) : new List<SymbolTableRecord>(); }
        public IEnumerator<ObjectId> GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class LinetypeTable : SymbolTable { }

    public class DBDictionary : DBObject
    {
        private Dictionary<string, DBObject> entries = new Dictionary<string, DBObject>(StringComparer.OrdinalIgnoreCase);
        internal IEnumerable<KeyValuePair<string, DBObject>> Entries => entries.Where(e => !e.Value.IsErased);
        public bool Contains(string entryName) => entries.TryGetValue(entryName, out var o) && !o.IsErased;
        public ObjectId GetAt(string entryName) => Contains(entryName) ? entries[entryName].ObjectId : throw new Runtime.Exception("eKeyNotFound");
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            Changing();
            if (newValue.Database == null) Database.Register(newValue, this);
            entries[searchKey] = newValue;
            return newValue.ObjectId;
        }
        internal override void OwnCollections(bool keep) { entries = new Dictionary<string, DBObject>(keep ? entries : new Dictionary<string, DBObject>(), StringComparer.OrdinalIgnoreCase); }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IDisposable
    {
        private readonly TypedValue[] values;
        public ResultBuffer(params TypedValue[] values) { this.values = values; }
        public TypedValue[] AsArray() => values.ToArray();
        public void Dispose() { }
    }

    public class Xrecord : DBObject
    {
        private ResultBuffer data = new ResultBuffer();
        public ResultBuffer Data { get => data; set { Changing(); data = value; } }
    }

    public struct IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned) { Key = key; Value = value; IsCloned = isCloned; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
    }

    public class IdMapping : IEnumerable<IdPair>, IDisposable
    {
        private readonly List<IdPair> pairs = new List<IdPair>();
        internal void Add(IdPair pair) => pairs.Add(pair);
        internal bool TryLookup(ObjectId key, out ObjectId value)
        {
            foreach (var p in pairs) if (p.Key == key) { value = p.Value; return true; }
            value = ObjectId.Null; return false;
        }
        public IEnumerator<IdPair> GetEnumerator() => pairs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class Transaction : IDisposable
    {
        private readonly Database database;
        private readonly Dictionary<DBObject, DBObject> snapshots = new Dictionary<DBObject, DBObject>();
        private readonly List<DBObject> opened = new List<DBObject>();
        private bool committed, ended;
        internal Transaction(Database database) { this.database = database; }
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            var o = id.Object ?? throw new Runtime.Exception("eNullObjectId");
            if (o.IsErased && !openErased) throw new Runtime.Exception("eWasErased");
            o.openedBy = this;
            opened.Add(o);
            if (mode == OpenMode.ForWrite) o.writable = true;
            return o;
        }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { obj.openedBy = this; opened.Add(obj); }
        internal void Opened(DBObject o) => opened.Add(o);
        internal void Keep(DBObject o) { if (!snapshots.ContainsKey(o)) snapshots[o] = o.Copy(true); }
        internal void Forget(DBObject o) => snapshots[o] = null;
        public void Commit() { committed = true; Dispose(); }
        /// <summary>Ending without Commit restores every changed object and drops the objects added meanwhile.</summary>
        public void Dispose()
        {
            if (ended) return;
            ended = true;
            database.EndTransaction(this);
            if (!committed)
                foreach (var s in snapshots)
                    if (s.Value == null) s.Key.IsErased = true; else s.Key.Restore(s.Value);
            foreach (var o in opened) { o.writable = o.Database == null; o.openedBy = null; }
        }
    }

    public class TransactionManager
    {
        private readonly Database database;
        internal TransactionManager(Database database) { this.database = database; }
        public Transaction StartTransaction() => database.BeginTransaction();
    }

    public class Database : IDisposable
    {
        private static readonly string[] FixedNames = { "0", BlockTableRecord.ModelSpace, BlockTableRecord.PaperSpace };
        private readonly List<Transaction> transactions = new List<Transaction>();
        private long lastHandle;
        internal BlockTable Blocks;
        internal LayerTable Layers;
        internal LinetypeTable Linetypes;
        internal DBDictionary NamedObjects;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) Defaults();
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId => Blocks.ObjectId;
        public ObjectId LayerTableId => Layers.ObjectId;
        public ObjectId NamedObjectsDictionaryId => NamedObjects.ObjectId;
        public UnitsValue Insunits { get; set; }
        public string FingerprintGuid { get; set; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
        public string Filename { get; internal set; } = "";
        internal Transaction TopTransaction => transactions.LastOrDefault();

        internal Transaction BeginTransaction() { var t = new Transaction(this); transactions.Add(t); return t; }
        internal void EndTransaction(Transaction t) => transactions.Remove(t);

        /// <summary>Layer 0, the standard linetypes, model and paper space and the named objects dictionary.</summary>
        internal void Defaults()
        {
            lastHandle = 0;
            Blocks = Register(new BlockTable(), null); Layers = Register(new LayerTable(), null);
            Linetypes = Register(new LinetypeTable(), null); NamedObjects = Register(new DBDictionary(), null);
            foreach (var name in new[] { "ByBlock", "ByLayer", "Continuous" }) AddRecord(Linetypes, new LinetypeTableRecord(), name);
            var zero = (LayerTableRecord)AddRecord(Layers, new LayerTableRecord(), "0");
            zero.linetype = Linetypes["Continuous"];
            AddRecord(Blocks, new BlockTableRecord(), BlockTableRecord.ModelSpace);
            AddRecord(Blocks, new BlockTableRecord(), BlockTableRecord.PaperSpace);
        }

        internal static SymbolTableRecord AddRecord(SymbolTable table, SymbolTableRecord record, string name)
        {
            record.SetName(name);
            table.Add(record);
            record.writable = false;
            return record;
        }

        internal T Register<T>(T o, DBObject owner) where T : DBObject
        {
            o.Database = this;
            o.ObjectId = new ObjectId(o);
            o.OwnerId = owner?.ObjectId ?? ObjectId.Null;
            if (o.Handle == 0) o.Handle = ++lastHandle; else lastHandle = Math.Max(lastHandle, o.Handle);
            if (owner == null) o.writable = false;
            TopTransaction?.Forget(o);
            return o;
        }

        internal IEnumerable<Entity> AllEntities() => Blocks.Records.Cast<BlockTableRecord>().SelectMany(b => b.Entities);
        internal BlockTableRecord ModelSpaceRecord => (BlockTableRecord)Blocks.Find(BlockTableRecord.ModelSpace);

        /// <summary>A new database holding copies of the given entities (and the layers, linetypes and blocks they use).</summary>
        public Database Wblock(ObjectIdCollection identifiers, Point3d basePoint)
        {
            var copy = new Database(true, true) { Insunits = Insunits };
            var mapping = new IdMapping();
            foreach (ObjectId id in identifiers) CloneEntity((Entity)id.Object, copy.ModelSpaceRecord, mapping, DuplicateRecordCloning.Ignore);
            return copy;
        }

        /// <summary>Copies the entities into the owner block of another database; a layer or block whose name is taken there
        /// is mapped to the existing one (Ignore) or copied under a new name (MangleName); linetypes map by name.</summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            var owner = (BlockTableRecord)id.Object;
            foreach (ObjectId source in identifiers) CloneEntity((Entity)source.Object, owner, mapping, cloning);
        }

        private static void CloneEntity(Entity entity, BlockTableRecord owner, IdMapping mapping, DuplicateRecordCloning cloning)
        {
            var target = owner.Database;
            var copy = (Entity)entity.Copy(false);
            copy.layerId = CloneRecord((SymbolTableRecord)entity.LayerId.Object, target.Layers, mapping, cloning);
            if (copy is BlockReference insert) insert.BlockTableRecord = CloneRecord((SymbolTableRecord)insert.BlockTableRecord.Object, target.Blocks, mapping, cloning);
            owner.Append(copy);
            mapping.Add(new IdPair(entity.ObjectId, copy.ObjectId, true));
        }

        private static ObjectId CloneRecord(SymbolTableRecord record, SymbolTable table, IdMapping mapping, DuplicateRecordCloning cloning)
        {
            if (mapping.TryLookup(record.ObjectId, out var done)) return done;
            var existing = table.Find(record.Name);
            if (existing != null && (cloning != DuplicateRecordCloning.MangleName || table is LinetypeTable || FixedNames.Contains(record.Name, StringComparer.OrdinalIgnoreCase)))
            {
                mapping.Add(new IdPair(record.ObjectId, existing.ObjectId, false));
                return existing.ObjectId;
            }
            var copy = (SymbolTableRecord)record.Copy(false);
            string name = record.Name;
            for (int n = 0; table.Has(name); n++) name = "$" + n + "$" + record.Name;
            AddRecord(table, copy, name);
            mapping.Add(new IdPair(record.ObjectId, copy.ObjectId, true));
            var target = table.Database;
            if (copy is LayerTableRecord layer && !layer.linetype.IsNull)
                layer.linetype = CloneRecord((SymbolTableRecord)layer.linetype.Object, target.Linetypes, mapping, cloning);
            if (copy is BlockTableRecord block)
                foreach (var e in ((BlockTableRecord)record).Entities) CloneEntity(e, block, mapping, cloning);
            return copy.ObjectId;
        }

        public void SaveAs(string fileName, DwgVersion version) { DrawingFile.Write(this, fileName); Filename = fileName; }
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) { DrawingFile.Read(this, fileName); Filename = fileName; }
        public void CloseInput(bool closeFile) { }
        public void Dispose() { }
    }
}
