// Stand-in for the AutoCAD .NET database API (Autodesk.AutoCAD.DatabaseServices): a drawing is an in-memory
// object store with handles, read from and written to the drawing file (JSON, see the README).
// Transactions open objects in place: changes are not undone when a transaction is not committed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum FileOpenMode { OpenForReadAndAllShare = 3 }
    public enum Intersect { OnBothOperands = 0 }

    public enum DxfCode
    {
        Operator = -4, XDataStart = -3, Start = 0, XCoordinate = 10,
        ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001
    }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly Database Db;
        internal readonly long H;
        internal ObjectId(Database db, long h) { Db = db; H = h; }
        public static ObjectId Null => default;
        public bool IsNull => Db == null;
        public Handle Handle => new Handle(H);
        public Database Database => Db;
        /// <summary>
        /// The open mode is ignored in this stub, so the object comes back changeable however it
        /// was asked for; in AutoCAD, changing an object opened for read throws eNotOpenForWrite.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => Db.Get(this);
        public bool Equals(ObjectId o) => Db == o.Db && H == o.H;
        public override bool Equals(object o) => o is ObjectId i && Equals(i);
        public override int GetHashCode() => H.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + H + ")";
    }

    public class ObjectIdCollection : Collection<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids.ToList()) { }
    }

    public class DBObjectCollection : Collection<DBObject>
    {
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value = null) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => $"({TypeCode},{Value})";
    }

    public class ResultBufferEnumerator : IEnumerator<TypedValue>
    {
        readonly List<TypedValue> items;
        int i = -1;
        internal ResultBufferEnumerator(List<TypedValue> items) { this.items = items; }
        public TypedValue Current => items[i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++i < items.Count;
        public void Reset() { i = -1; }
        public void Dispose() { }
    }

    public class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        readonly List<TypedValue> items = new();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { items.AddRange(values); }
        public void Add(TypedValue value) => items.Add(value);
        public TypedValue[] AsArray() => items.ToArray();
        public ResultBufferEnumerator GetEnumerator() => new ResultBufferEnumerator(items);
        IEnumerator<TypedValue> IEnumerable<TypedValue>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class TransactionManager
    {
        readonly Database db;
        internal TransactionManager(Database db) { this.db = db; }
        public Transaction StartTransaction() => new Transaction(db);
    }

    public class Transaction : IDisposable
    {
        readonly Database db;
        internal Transaction(Database db) { this.db = db; }
        public DBObject GetObject(ObjectId id, OpenMode mode) => db.Get(id);
        /// <summary>
        /// The open mode is ignored in this stub, as in ObjectId.GetObject, so an object opened
        /// ForRead can still be changed; in AutoCAD that change throws eNotOpenForWrite.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => db.Get(id, openErased);
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj.Db == null) db.Add(obj);
        }
        public void Commit() { }
        public void Dispose() { }
    }

    public abstract class DBObject : IDisposable
    {
        internal Database Db;
        internal long H;
        internal bool Erased;
        // xdata by application, in order
        internal readonly Dictionary<string, List<TypedValue>> Xd = new();

        public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(Db, H);
        public Handle Handle => new Handle(H);
        public Database Database => Db;
        public bool IsErased => Erased;
        public void Erase() { Erased = true; }
        /// <summary>
        /// Empty in this stub, since objects are never opened read-only here; in AutoCAD this turns
        /// an object opened for read into one opened for write.
        /// </summary>
        public void UpgradeOpen() { }
        public void Dispose() { }

        public ResultBuffer XData
        {
            get
            {
                if (Xd.Count == 0) return null;
                var rb = new ResultBuffer();
                foreach (var kv in Xd)
                {
                    rb.Add(new TypedValue(1001, kv.Key));
                    foreach (var tv in kv.Value) rb.Add(tv);
                }
                return rb;
            }
            // Replaces the data of each application the buffer names.
            set
            {
                List<TypedValue> cur = null;
                foreach (TypedValue tv in value)
                {
                    // The application name is not checked against the RegApp table in this stub,
                    // so any name is accepted; in AutoCAD, setting xdata for an application that
                    // is not registered throws.
                    if (tv.TypeCode == 1001) Xd[(string)tv.Value] = cur = new List<TypedValue>();
                    else if (cur == null) throw new AcEx("eBadDxfSequence");
                    else cur.Add(tv);
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            var app = Xd.Keys.FirstOrDefault(k => string.Equals(k, applicationName, StringComparison.OrdinalIgnoreCase));
            if (app == null) return null;
            var rb = new ResultBuffer(new TypedValue(1001, app));
            foreach (var tv in Xd[app]) rb.Add(tv);
            return rb;
        }

        // The type's name in the drawing file; null: not saved on its own.
        internal virtual string Kind => null;
        internal virtual void Save(JsonObject j) { }
        internal virtual void Load(JsonObject j) { }

        internal JsonObject ToJson()
        {
            var j = new JsonObject { ["handle"] = Handle.ToString() };
            if (Kind != null) j["type"] = Kind;
            if (Xd.Count > 0)
            {
                var x = new JsonObject();
                foreach (var kv in Xd) x[kv.Key] = new JsonArray(kv.Value.Select(t => (JsonNode)Convert.ToString(t.Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray());
                j["xdata"] = x;
            }
            Save(j);
            return j;
        }

        internal static T FromJson<T>(Database db, JsonObject j, T o) where T : DBObject
        {
            db.Register(o, (string)j["handle"]);
            if (j["xdata"] is JsonObject x)
                foreach (var kv in x) o.Xd[kv.Key] = kv.Value.AsArray().Select(v => new TypedValue(1000, (string)v)).ToList();
            o.Load(j);
            return o;
        }
    }

    public class Database : IDisposable
    {
        internal readonly SortedDictionary<long, DBObject> Objects = new();
        readonly List<DBObject> pending = new();
        long next = 1;
        BlockTable blocks;
        LayerTable layers;
        RegAppTable regApps;
        BlockTableRecord modelSpace;

        /// <summary>
        /// Both flags are ignored in this stub: it builds only the block, layer and regapp tables
        /// and model space, with no layer "0" record, whereas an AutoCAD default drawing starts
        /// with layer "0", paper space and the other standard records.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument) { Finish(); }
        Database() { }

        public TransactionManager TransactionManager => new TransactionManager(this);
        public ObjectId BlockTableId => blocks.ObjectId;
        public ObjectId LayerTableId => layers.ObjectId;
        public ObjectId RegAppTableId => regApps.ObjectId;
        public ObjectId CurrentSpaceId => modelSpace.ObjectId;

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (!Objects.ContainsKey(objHandle.Value)) throw new AcEx("eUnknownHandle");
            return new ObjectId(this, objHandle.Value);
        }

        /// <summary>
        /// Throws NotSupportedException in this stub, while in AutoCAD this reads a DWG file into
        /// the database.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => throw new NotSupportedException();
        /// <summary>
        /// Throws NotSupportedException in this stub, while in AutoCAD this copies the source
        /// drawing's model space into a block definition of this database under the given name.
        /// </summary>
        public ObjectId Insert(string blockName, Database source, bool preserveSourceDatabase) => throw new NotSupportedException();
        public void Dispose() { }

        internal DBObject Get(ObjectId id, bool openErased = false)
        {
            if (id.Db != this || !Objects.TryGetValue(id.H, out var o) || (o.Erased && !openErased))
                throw new AcEx(id.IsNull ? "eNullObjectId" : "eInvalidInput");
            return o;
        }

        internal ObjectId Add(DBObject o)
        {
            o.Db = this;
            o.H = next++;
            Objects[o.H] = o;
            return o.ObjectId;
        }

        // Loading: an object with a handle in the file keeps it; the others get free ones when loading ends.
        internal void Register(DBObject o, string handle)
        {
            o.Db = this;
            if (handle == null) { pending.Add(o); return; }
            o.H = Convert.ToInt64(handle, 16);
            Objects[o.H] = o;
            next = Math.Max(next, o.H + 1);
        }

        void Finish()
        {
            foreach (var o in pending) Add(o);
            pending.Clear();
            blocks = new BlockTable();
            layers = new LayerTable();
            regApps = new RegAppTable();
            modelSpace = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            foreach (DBObject o in new DBObject[] { blocks, layers, regApps, modelSpace }) Add(o);
        }

        // A new object of the drawing; an entity goes to model space.
        internal ObjectId AddNew(DBObject o)
        {
            if (o is Entity e) e.InModel = true;
            return Add(o);
        }

        internal IEnumerable<DBObject> Live => Objects.Values.Where(o => !o.Erased);
        internal IEnumerable<Entity> ModelEntities() => Live.OfType<Entity>().Where(e => e.InModel);
        internal IEnumerable<T> All<T>() where T : DBObject => Live.OfType<T>();
        internal ObjectId Ref(JsonNode handle) => handle == null || (string)handle == "0" ? ObjectId.Null : new ObjectId(this, Convert.ToInt64((string)handle, 16));

        static readonly Dictionary<string, Func<DBObject>> kinds = new()
        {
            ["BLOCK"] = () => new BlockTableRecord(),
            ["LAYER"] = () => new LayerTableRecord(),
            ["REGAPP"] = () => new RegAppTableRecord(),
            ["LWPOLYLINE"] = () => new Polyline(),
            ["POLYLINE"] = () => new Polyline3d(),
            ["INSERT"] = () => new BlockReference(),
            ["3DSOLID"] = () => new Solid3d(),
            ["CIRCLE"] = () => new Circle(),
            ["PARTSLIST"] = () => new Autodesk.Civil.DatabaseServices.Styles.PartsList(),
            ["PRESSURESTYLE"] = () => new Autodesk.Civil.DatabaseServices.Styles.StyleBase(),
            ["NETWORK"] = () => new Autodesk.Civil.DatabaseServices.Network(),
            ["AECC_STRUCTURE"] = () => new Autodesk.Civil.DatabaseServices.Structure(),
            ["AECC_PIPE"] = () => new Autodesk.Civil.DatabaseServices.Pipe(),
            ["PRESSUREPARTLIST"] = () => new Autodesk.Civil.DatabaseServices.PressurePartList(),
            ["PRESSURENETWORK"] = () => new Autodesk.Civil.DatabaseServices.PressurePipeNetwork(),
            ["AECC_PRESSURE_PIPE"] = () => new Autodesk.Civil.DatabaseServices.PressurePipe(),
            ["AECC_FITTING"] = () => new Autodesk.Civil.DatabaseServices.PressureFitting(),
            ["AECC_APPURTENANCE"] = () => new Autodesk.Civil.DatabaseServices.PressureAppurtenance(),
            ["AECC_ALIGNMENT"] = () => new Autodesk.Civil.DatabaseServices.Alignment(),
            ["PROPERTYSETDEFINITION"] = () => new Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition(),
            ["PROPERTYSET"] = () => new Autodesk.Aec.PropertyData.DatabaseServices.PropertySet(),
        };

        // Stand-in: the drawing file.
        public static Database Open(string fileName)
        {
            var db = new Database();
            var root = JsonNode.Parse(File.ReadAllText(fileName));
            foreach (JsonObject j in root["objects"].AsArray())
            {
                string kind = (string)j["type"];
                if (!kinds.TryGetValue(kind, out var make)) throw new InvalidDataException("unknown object type " + kind);
                DBObject.FromJson(db, j, make());
            }
            db.Finish();
            return db;
        }

        public void SaveAs(string fileName)
        {
            var objects = new JsonArray(Live.Where(o => o.Kind != null).Select(o => (JsonNode)o.ToJson()).ToArray());
            File.WriteAllText(fileName, new JsonObject { ["objects"] = objects }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        internal BlockTableRecord FindBlock(string name) => (BlockTableRecord)blocks.Find(name);
    }

    internal static class J
    {
        public static JsonArray Of(Point3d p) => new JsonArray(p.X, p.Y, p.Z);
        public static Point3d P3(JsonNode n) => n == null ? Point3d.Origin : new Point3d((double)n[0], (double)n[1], n.AsArray().Count > 2 ? (double)n[2] : 0);
        public static string Str(ObjectId id) => id.Handle.ToString();
        public static object Value(JsonNode n) => n is JsonValue v && v.TryGetValue(out double d) ? d : (string)n;
        public static JsonNode Node(object o) => o is string s ? JsonValue.Create(s) : JsonValue.Create(Convert.ToDouble(o));
    }

    public abstract class SymbolTable : DBObject
    {
        public bool Has(string name) => Find(name) != null;
        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new AcEx("eKeyNotFound");
        internal SymbolTableRecord Find(string name) => Records().FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Record names are not checked for duplicates in this stub, so a second record with an
        /// existing name is added; in AutoCAD, adding a record whose name is already in the table
        /// throws eDuplicateRecordName.
        /// </summary>
        public ObjectId Add(SymbolTableRecord record) => record.Db == null ? Db.Add(record) : record.ObjectId;
        internal abstract IEnumerable<SymbolTableRecord> Records();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
        internal override void Save(JsonObject j) { j["name"] = Name; }
        internal override void Load(JsonObject j) { Name = (string)j["name"]; }
    }

    public class BlockTable : SymbolTable
    {
        internal override IEnumerable<SymbolTableRecord> Records() => Db.All<BlockTableRecord>();
    }

    public class LayerTable : SymbolTable
    {
        internal override IEnumerable<SymbolTableRecord> Records() => Db.All<LayerTableRecord>();
    }

    public class RegAppTable : SymbolTable
    {
        internal override IEnumerable<SymbolTableRecord> Records() => Db.All<RegAppTableRecord>();
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        internal override string Kind => "LAYER";
        public Autodesk.AutoCAD.Colors.Color Color { get; set; }
    }

    public class RegAppTableRecord : SymbolTableRecord
    {
        internal override string Kind => "REGAPP";
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        readonly List<Entity> owned = new();
        // dynamic properties of the definition: name and allowed values (none: any value)
        internal readonly List<(string name, object[] allowed)> Dynamic = new();

        internal override string Kind => Name == ModelSpace ? null : "BLOCK";
        public Point3d Origin { get; set; }
        /// <summary>
        /// Always false in this stub, while in AutoCAD this is true when the block definition holds
        /// attribute definitions.
        /// </summary>
        public bool HasAttributeDefinitions => false;

        public ObjectId AppendEntity(Entity entity)
        {
            if (Name == ModelSpace)
            {
                entity.InModel = true;
                return entity.Db == null ? Db.Add(entity) : entity.ObjectId;
            }
            owned.Add(entity);
            return entity.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() =>
            (Name == ModelSpace ? Db.ModelEntities().Select(e => e.ObjectId) : owned.Select(e => e.ObjectId)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) =>
            new ObjectIdCollection(Db.ModelEntities().OfType<BlockReference>().Where(b => b.Definition == this).Select(b => b.ObjectId).ToArray());

        internal override void Save(JsonObject j)
        {
            base.Save(j);
            j["dynamic"] = new JsonArray(Dynamic.Select(d => (JsonNode)new JsonObject
            {
                ["name"] = d.name,
                ["allowed"] = new JsonArray(d.allowed.Select(J.Node).ToArray())
            }).ToArray());
        }

        internal override void Load(JsonObject j)
        {
            base.Load(j);
            if (j["dynamic"] is JsonArray a)
                foreach (var d in a) Dynamic.Add(((string)d["name"], d["allowed"]?.AsArray().Select(J.Value).ToArray() ?? Array.Empty<object>()));
        }
    }

    public abstract class Entity : DBObject
    {
        internal bool InModel;
        public string Layer { get; set; } = "0";
        internal string DxfName => Kind ?? GetType().Name.ToUpperInvariant();
        /// <summary>
        /// Empty in this stub, so a new entity keeps layer "0" and its own initial values; in
        /// AutoCAD this sets layer, colour, linetype and the other entity defaults from the
        /// database's current settings.
        /// </summary>
        public void SetDatabaseDefaults() { }
        /// <summary>
        /// Throws NotSupportedException in this stub, while in AutoCAD this returns the entity's
        /// bounding box.
        /// </summary>
        public Extents3d GeometricExtents => throw new NotSupportedException();
        /// <summary>
        /// Throws NotSupportedException in this stub, while in AutoCAD this adds the intersection
        /// points of the two entities to the points collection.
        /// </summary>
        public void IntersectWith(Entity entity, Intersect intersectType, Point3dCollection points, IntPtr thisGsMarker, IntPtr otherGsMarker) => throw new NotSupportedException();

        internal override void Save(JsonObject j) { j["layer"] = Layer; }
        internal override void Load(JsonObject j) { InModel = true; Layer = (string)j["layer"] ?? "0"; }
    }

    public class Solid3d : Entity
    {
        internal override string Kind => "3DSOLID";
    }

    public class Circle : Entity
    {
        internal override string Kind => "CIRCLE";
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        internal override void Save(JsonObject j) { base.Save(j); j["center"] = J.Of(Center); j["radius"] = Radius; }
        internal override void Load(JsonObject j) { base.Load(j); Center = J.P3(j["center"]); Radius = (double)j["radius"]; }
    }

    public abstract class Curve : Entity
    {
        public abstract Point3d StartPoint { get; }
        public abstract Point3d EndPoint { get; }
        public abstract double EndParam { get; }
        public abstract Point3d GetPointAtParameter(double value);
        /// <summary>
        /// Throws NotSupportedException in this stub unless a subclass overrides it, as Polyline
        /// does and Polyline3d does not; in AutoCAD every curve can reverse its direction.
        /// </summary>
        public virtual void ReverseCurve() => throw new NotSupportedException();
        /// <summary>
        /// Throws NotSupportedException in this stub, while in AutoCAD this returns the curve's
        /// geometry as a Curve3d.
        /// </summary>
        public Curve3d GetGeCurve() => throw new NotSupportedException();
    }

    public class Polyline : Curve
    {
        readonly List<(Point2d pt, double bulge)> v = new();
        internal override string Kind => "LWPOLYLINE";

        /// <summary>
        /// Start and end widths are ignored in this stub, which keeps only each vertex's point and
        /// bulge; an AutoCAD polyline stores both widths for each vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => v.Insert(index, (pt, bulge));
        public int NumberOfVertices => v.Count;
        public double GetBulgeAt(int index) => v[index].bulge;
        public override Point3d StartPoint => P(v[0].pt);
        public override Point3d EndPoint => P(v[^1].pt);
        public override double EndParam => v.Count - 1;
        public double Length => Enumerable.Range(0, v.Count - 1).Sum(SegLength);

        /// <summary>
        /// Every point of this stub's polyline lies at Z 0, since it has no elevation or normal; an
        /// AutoCAD polyline places its points at its Elevation in its own plane.
        /// </summary>
        static Point3d P(Point2d p) => new Point3d(p.X, p.Y, 0);

        // Segment i: a line, or an arc with centre c, radius r, start angle a0 and signed sweep th.
        (Point2d c, double r, double a0, double th) Arc(int i)
        {
            var (a, b) = (v[i].pt, v[i + 1].pt);
            double bu = v[i].bulge, dx = b.X - a.X, dy = b.Y - a.Y, f = (1 - bu * bu) / (4 * bu);
            var c = new Point2d((a.X + b.X) / 2 - dy * f, (a.Y + b.Y) / 2 + dx * f);
            return (c, c.GetDistanceTo(a), Math.Atan2(a.Y - c.Y, a.X - c.X), 4 * Math.Atan(bu));
        }

        double SegLength(int i)
        {
            if (v[i].bulge == 0) return v[i].pt.GetDistanceTo(v[i + 1].pt);
            var arc = Arc(i);
            return arc.r * Math.Abs(arc.th);
        }

        (int i, double t) Split(double param)
        {
            if (param < 0 || param > EndParam) throw new AcEx("eInvalidInput");
            int i = Math.Min((int)Math.Floor(param), v.Count - 2);
            return (i, param - i);
        }

        public override Point3d GetPointAtParameter(double value)
        {
            var (i, t) = Split(value);
            if (v[i].bulge == 0)
                return P(new Point2d(v[i].pt.X + (v[i + 1].pt.X - v[i].pt.X) * t, v[i].pt.Y + (v[i + 1].pt.Y - v[i].pt.Y) * t));
            var arc = Arc(i);
            double ang = arc.a0 + arc.th * t;
            return P(new Point2d(arc.c.X + arc.r * Math.Cos(ang), arc.c.Y + arc.r * Math.Sin(ang)));
        }

        public double GetDistanceAtParameter(double value)
        {
            var (i, t) = Split(value);
            return Enumerable.Range(0, i).Sum(SegLength) + t * SegLength(i);
        }

        public Point3d GetPointAtDist(double dist)
        {
            for (int i = 0; i < v.Count - 1; i++)
            {
                double len = SegLength(i);
                if (dist <= len || i == v.Count - 2) return GetPointAtParameter(i + Math.Min(1, len == 0 ? 0 : dist / len));
                dist -= len;
            }
            throw new AcEx("eInvalidInput");
        }

        // The closest point of segment i to p, as a parameter.
        double ClosestParam(int i, Point3d p)
        {
            var (a, b) = (v[i].pt, v[i + 1].pt);
            if (v[i].bulge == 0)
            {
                double dx = b.X - a.X, dy = b.Y - a.Y, dd = dx * dx + dy * dy;
                return i + (dd == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / dd, 0, 1));
            }
            var arc = Arc(i);
            double ang = Math.Atan2(p.Y - arc.c.Y, p.X - arc.c.X) - arc.a0;
            double t = ang / arc.th;
            for (int k = -2; k <= 2 && (t < 0 || t > 1); k++) t = (ang + k * 2 * Math.PI) / arc.th;
            if (t >= 0 && t <= 1) return i + t;
            return P(a).DistanceTo(p) < P(b).DistanceTo(p) ? i : i + 1;
        }

        public double GetParameterAtPoint(Point3d point)
        {
            double best = 0, bd = double.MaxValue;
            for (int i = 0; i < v.Count - 1; i++)
            {
                double prm = ClosestParam(i, point), d = GetPointAtParameter(prm).DistanceTo(new Point3d(point.X, point.Y, 0));
                if (d < bd) { bd = d; best = prm; }
            }
            if (bd > 1e-6) throw new AcEx("eInvalidInput");
            return best;
        }

        /// <summary>
        /// The extend flag is ignored in this stub, so the result always lies on the polyline
        /// itself; in AutoCAD, passing true lets the closest point fall on the curve's extension.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            var p = new Point3d(givenPoint.X, givenPoint.Y, 0);
            return Enumerable.Range(0, v.Count - 1).Select(i => GetPointAtParameter(ClosestParam(i, p))).OrderBy(q => q.DistanceTo(p)).First();
        }

        public double GetDistAtPoint(Point3d point) => GetDistanceAtParameter(GetParameterAtPoint(point));

        public override void ReverseCurve()
        {
            var r = new List<(Point2d, double)>();
            for (int i = v.Count - 1; i >= 0; i--) r.Add((v[i].pt, i > 0 ? -v[i - 1].bulge : 0));
            v.Clear();
            v.AddRange(r);
        }

        internal override void Save(JsonObject j)
        {
            base.Save(j);
            j["vertices"] = new JsonArray(v.Select(x => (JsonNode)new JsonArray(x.pt.X, x.pt.Y, x.bulge)).ToArray());
        }

        internal override void Load(JsonObject j)
        {
            base.Load(j);
            foreach (var x in j["vertices"].AsArray())
                v.Add((new Point2d((double)x[0], (double)x[1]), x.AsArray().Count > 2 ? (double)x[2] : 0));
        }
    }

    public class PolylineVertex3d : DBObject
    {
        public PolylineVertex3d(Point3d position) { Position = position; }
        public Point3d Position { get; }
    }

    public class Polyline3d : Curve
    {
        internal readonly List<Point3d> Vertices = new();
        internal override string Kind => "POLYLINE";
        public void AppendVertex(PolylineVertex3d vertex) => Vertices.Add(vertex.Position);
        public override Point3d StartPoint => Vertices[0];
        public override Point3d EndPoint => Vertices[^1];
        public override double EndParam => Vertices.Count - 1;

        public override Point3d GetPointAtParameter(double value)
        {
            if (value < 0 || value > EndParam) throw new AcEx("eInvalidInput");
            int i = Math.Min((int)Math.Floor(value), Vertices.Count - 2);
            return Vertices[i] + (Vertices[i + 1] - Vertices[i]) * (value - i);
        }

        // The point of the polyline that, seen along the direction, lies closest to the given point.
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend)
        {
            var n = direction * (1 / direction.Length);
            Vector3d Flat(Vector3d w) => w - n * w.DotProduct(n);
            return Enumerable.Range(0, Vertices.Count - 1).Select(i =>
            {
                Vector3d seg = Flat(Vertices[i + 1] - Vertices[i]), to = Flat(givenPoint - Vertices[i]);
                double ss = seg.DotProduct(seg), t = ss == 0 ? 0 : Math.Clamp(to.DotProduct(seg) / ss, 0, 1);
                return (pt: Vertices[i] + (Vertices[i + 1] - Vertices[i]) * t, off: (to - seg * t).Length);
            }).OrderBy(c => c.off).First().pt;
        }

        internal override void Save(JsonObject j) { base.Save(j); j["vertices"] = new JsonArray(Vertices.Select(p => (JsonNode)J.Of(p)).ToArray()); }
        internal override void Load(JsonObject j) { base.Load(j); Vertices.AddRange(j["vertices"].AsArray().Select(J.P3)); }
    }

    public class DynamicBlockReferenceProperty
    {
        readonly BlockReference owner;
        readonly (string name, object[] allowed) def;
        internal DynamicBlockReferenceProperty(BlockReference owner, (string, object[]) def) { this.owner = owner; this.def = def; }
        public string PropertyName => def.name;
        public object[] GetAllowedValues() => (object[])def.allowed.Clone();

        // A value the definition does not allow throws.
        public object Value
        {
            get => owner.Dyn.TryGetValue(def.name, out var val) ? val : def.allowed.FirstOrDefault();
            set
            {
                if (def.allowed.Length > 0 && !def.allowed.Any(a => Equals(a, value) || (a is double d && value is IConvertible && !(value is string) && d == Convert.ToDouble(value))))
                    throw new AcEx("eInvalidInput");
                owner.Dyn[def.name] = value;
            }
        }
    }

    public class DynamicBlockReferencePropertyCollection : IEnumerable<DynamicBlockReferenceProperty>
    {
        readonly List<DynamicBlockReferenceProperty> items;
        internal DynamicBlockReferencePropertyCollection(List<DynamicBlockReferenceProperty> items) { this.items = items; }
        public int Count => items.Count;
        public DynamicBlockReferenceProperty this[int index] => items[index];
        public IEnumerator<DynamicBlockReferenceProperty> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class AttributeCollection
    {
        /// <summary>
        /// Throws NotSupportedException in this stub, while in AutoCAD this adds the attribute to
        /// the block reference.
        /// </summary>
        public ObjectId AppendAttribute(AttributeReference attribute) => throw new NotSupportedException();
    }

    public class AttributeDefinition : Entity
    {
        public string Tag { get; set; }
        public string TextString { get; set; }
        public bool Constant { get; set; }
    }

    public class AttributeReference : Entity
    {
        public string TextString { get; set; }
        /// <summary>
        /// Throws NotSupportedException in this stub, while in AutoCAD this copies the attribute
        /// definition's settings, placed by the block transform, into this attribute.
        /// </summary>
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d blockTransform) => throw new NotSupportedException();
    }

    public class ViewTableRecord : DBObject
    {
        public Vector3d ViewDirection { get; set; }
        public Point3d Target { get; set; }
        public double ViewTwist { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Point2d CenterPoint { get; set; }
    }

    public class BlockReference : Entity
    {
        internal string BlockName;
        internal readonly Dictionary<string, object> Dyn = new();
        internal BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockName = ((BlockTableRecord)blockTableRecord.Database.Get(blockTableRecord)).Name;
        }
        internal override string Kind => "INSERT";
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        internal BlockTableRecord Definition => Db?.FindBlock(BlockName);
        public ObjectId BlockTableRecord => Definition?.ObjectId ?? ObjectId.Null;
        public bool IsDynamicBlock => Definition?.Dynamic.Count > 0;
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection =>
            new(Definition?.Dynamic.Select(d => new DynamicBlockReferenceProperty(this, d)).ToList() ?? new());
        /// <summary>
        /// Throws NotSupportedException in this stub, as does AttributeCollection below; in AutoCAD
        /// these return the reference's placement matrix and its attributes.
        /// </summary>
        public Matrix3d BlockTransform => throw new NotSupportedException();
        public AttributeCollection AttributeCollection => throw new NotSupportedException();

        internal override void Save(JsonObject j)
        {
            base.Save(j);
            j["block"] = BlockName;
            j["position"] = J.Of(Position);
            j["rotation"] = Rotation;
            var d = new JsonObject();
            foreach (var kv in Dyn) d[kv.Key] = J.Node(kv.Value);
            j["dynamic"] = d;
        }

        internal override void Load(JsonObject j)
        {
            base.Load(j);
            BlockName = (string)j["block"];
            Position = J.P3(j["position"]);
            Rotation = (double?)j["rotation"] ?? 0;
            if (j["dynamic"] is JsonObject d)
                foreach (var kv in d) Dyn[kv.Key] = J.Value(kv.Value);
        }
    }
}
