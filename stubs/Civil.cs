// Stand-in for the Civil 3D .NET API (Autodesk.Civil.*): only the members SmartLib calls.
// Parts lists, pressure part lists and styles come from the drawing file; networks hold their parts,
// which are entities of the drawing (AECC_PIPE, AECC_STRUCTURE, AECC_PRESSURE_PIPE, AECC_FITTING, AECC_APPURTENANCE).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Civil.ApplicationServices
{
    public static class CivilApplication
    {
        public static CivilDocument ActiveDocument => new CivilDocument(AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database);
    }

    public class CivilDocument
    {
        internal readonly Database Db;
        internal CivilDocument(Database db) { Db = db; }
        public StylesRoot Styles => new StylesRoot(Db);
        public ObjectIdCollection GetPipeNetworkIds() => new(Db.All<Network>().Select(n => n.ObjectId).ToArray());
        public ObjectIdCollection GetPressurePipeNetworkIds() => new(Db.All<PressurePipeNetwork>().Select(n => n.ObjectId).ToArray());
    }
}

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class StylesRoot
    {
        readonly Database db;
        internal StylesRoot(Database db) { this.db = db; }
        public PartsListCollection PartsListSet => new(db.All<PartsList>().Select(l => (l.Name, l.ObjectId)));
        public StyleCollectionBase GetPressurePipeStyles() => Styles("Pipe");
        public StyleCollectionBase GetPressureFittingStyles() => Styles("Fitting");
        public StyleCollectionBase GetPressureAppurtenanceStyles() => Styles("Appurtenance");
        public StyleCollectionBase GetPressurePartLists() => new(db.All<PressurePartList>().Select(l => (l.Name, l.ObjectId)));
        StyleCollectionBase Styles(string kind) => new(db.All<StyleBase>().Where(s => s.StyleKind == kind).Select(s => (s.Name, s.ObjectId)));
    }

    public class StyleCollectionBase : IEnumerable<ObjectId>
    {
        readonly List<(string name, ObjectId id)> items;
        internal StyleCollectionBase(IEnumerable<(string, ObjectId)> items) { this.items = items.ToList(); }
        public ObjectId this[string name]
        {
            get
            {
                foreach (var i in items) if (i.name == name) return i.id;
                throw new ArgumentException("No item named " + name);
            }
        }
        public IEnumerator<ObjectId> GetEnumerator() => items.Select(i => i.id).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PartsListCollection : StyleCollectionBase
    {
        internal PartsListCollection(IEnumerable<(string, ObjectId)> items) : base(items) { }
    }

    public class StyleBase : DBObject
    {
        internal string StyleKind;
        internal override string Kind => "PRESSURESTYLE";
        public string Name { get; set; }
        internal override void Save(JsonObject j) { j["kind"] = StyleKind; j["name"] = Name; }
        internal override void Load(JsonObject j) { StyleKind = (string)j["kind"]; Name = (string)j["name"]; }
    }

    public class PartsList : DBObject
    {
        internal readonly List<PartFamily> Families = new();
        internal override string Kind => "PARTSLIST";
        public string Name { get; set; }
        public ObjectIdCollection GetPartFamilyIdsByDomain(DomainType domain) => new(Families.Where(f => f.Domain == domain).Select(f => f.ObjectId).ToArray());
        public ObjectId this[string familyName] => Families.FirstOrDefault(f => f.Name == familyName)?.ObjectId ?? throw new ArgumentException("No part family " + familyName);

        internal override void Save(JsonObject j) { j["name"] = Name; j["families"] = new JsonArray(Families.Select(f => (JsonNode)f.ToJson()).ToArray()); }
        internal override void Load(JsonObject j)
        {
            Name = (string)j["name"];
            foreach (JsonObject f in j["families"].AsArray()) Families.Add(FromJson(Db, f, new PartFamily()));
        }
    }

    public class PartFamily : DBObject
    {
        internal readonly List<PartSize> Sizes = new();
        internal string Shape;
        public string Name { get; set; }
        public DomainType Domain { get; set; }
        public int PartSizeCount => Sizes.Count;
        public ObjectId this[int index] => Sizes[index].ObjectId;
        public ObjectId this[string sizeName] => Sizes.FirstOrDefault(s => s.Name == sizeName)?.ObjectId ?? throw new ArgumentException("No part size " + sizeName);

        internal override void Save(JsonObject j)
        {
            j["name"] = Name; j["domain"] = Domain.ToString(); j["shape"] = Shape;
            j["sizes"] = new JsonArray(Sizes.Select(s => (JsonNode)s.ToJson()).ToArray());
        }
        internal override void Load(JsonObject j)
        {
            Name = (string)j["name"]; Domain = Enum.Parse<DomainType>((string)j["domain"]); Shape = (string)j["shape"];
            foreach (JsonObject s in j["sizes"].AsArray()) Sizes.Add(FromJson(Db, s, new PartSize { Family = this }));
        }
    }

    public class PartSize : DBObject
    {
        internal PartFamily Family;
        internal readonly List<PartDataField> Fields = new();
        public string Name { get; set; }
        public PartDataRecord SizeDataRecord => new PartDataRecord(Fields);

        internal override void Save(JsonObject j)
        {
            j["name"] = Name;
            j["fields"] = new JsonArray(Fields.Select(f => (JsonNode)new JsonObject
            { ["description"] = f.Description, ["context"] = f.Context.ToString(), ["value"] = J.Node(f.Value) }).ToArray());
        }
        internal override void Load(JsonObject j)
        {
            Name = (string)j["name"];
            foreach (var f in j["fields"].AsArray())
                Fields.Add(new PartDataField((string)f["description"], Enum.Parse<PartContextType>((string)f["context"] ?? "Undefined"), J.Value(f["value"])));
        }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public enum DomainType { Pipe = 1, Structure = 2 }
    public enum PartContextType { Undefined = 0, WidthOrDiameter, Height, WallThickness }
    public enum ConnectorPositionType { Start = 0, End = 1 }

    public class PartDataField
    {
        internal PartDataField(string description, PartContextType context, object value) { Description = description; Context = context; Value = value; }
        public string Description { get; }
        public PartContextType Context { get; }
        public object Value { get; }
    }

    public class PartDataRecord
    {
        readonly List<PartDataField> fields;
        internal PartDataRecord(List<PartDataField> fields) { this.fields = fields; }
        public PartDataField GetDataFieldBy(PartContextType context) => fields.FirstOrDefault(f => f.Context == context) ?? throw new ArgumentException("No data field for " + context);
        public PartDataField[] GetAllDataFields() => fields.ToArray();
    }

    public class TinSurface : Entity
    {
        /// <summary>
        /// Throws NotSupportedException in this stub, while in Civil 3D this samples the surface's
        /// elevations along the given curve and returns them as points.
        /// </summary>
        public Point3dCollection SampleElevations(ObjectId curveId) => throw new NotSupportedException();
        /// <summary>
        /// Throws NotSupportedException in this stub, while in Civil 3D this returns the surface's
        /// elevation at the given X and Y.
        /// </summary>
        public double FindElevationAtXY(double x, double y) => throw new NotSupportedException();
    }

    public class Network : DBObject
    {
        internal override string Kind => "NETWORK";
        public string Name { get; set; }
        public static ObjectId Create(CivilDocument doc, ref string name) => doc.Db.AddNew(new Network { Name = name });

        /// <summary>
        /// The applyRules argument is ignored in this stub, so the structure is only placed with
        /// the given family, size, location and rotation; in Civil 3D, passing true applies the
        /// network's part rules to the new structure.
        /// </summary>
        public void AddStructure(ObjectId partFamilyId, ObjectId partSizeId, Point3d location, double rotation, ref ObjectId newStructureId, bool applyRules)
        {
            newStructureId = Add(new Structure { Position = location, Rotation = rotation }, partFamilyId, partSizeId);
        }

        /// <summary>
        /// The applyRules argument is ignored in this stub, so the pipe just takes the segment's
        /// two end points; in Civil 3D, passing true applies the network's part rules to the new
        /// pipe.
        /// </summary>
        public void AddLinePipe(ObjectId partFamilyId, ObjectId partSizeId, LineSegment3d line, ref ObjectId newPipeId, bool applyRules)
        {
            newPipeId = Add(new Pipe { StartPoint = line.StartPoint, EndPoint = line.EndPoint }, partFamilyId, partSizeId);
        }

        /// <summary>
        /// The isClockwise and applyRules arguments are ignored in this stub, so the pipe just
        /// copies the arc's start, end, centre and radius as given; in Civil 3D, passing true for
        /// applyRules applies the network's part rules.
        /// </summary>
        public void AddCurvePipe(ObjectId partFamilyId, ObjectId partSizeId, CircularArc3d arc, bool isClockwise, ref ObjectId newPipeId, bool applyRules)
        {
            newPipeId = Add(new Pipe { StartPoint = arc.StartPoint, EndPoint = arc.EndPoint, Center = arc.Center, Radius = arc.Radius }, partFamilyId, partSizeId);
        }

        ObjectId Add(Part part, ObjectId familyId, ObjectId sizeId)
        {
            part.NetworkId = ObjectId;
            part.SwapPartFamilyAndSize(familyId, sizeId, Db);
            part.Name = $"{part.GetType().Name} - ({Db.All<Part>().Count(p => p.GetType() == part.GetType()) + 1})";
            return Db.AddNew(part);
        }

        internal override void Save(JsonObject j) { j["name"] = Name; }
        internal override void Load(JsonObject j) { Name = (string)j["name"]; }
    }

    public abstract class Part : Entity
    {
        internal ObjectId NetworkId, FamilyId, SizeId;
        public string Name { get; set; }
        public string Description { get; set; } = "";
        public PartDataRecord PartData => ((PartSize)Db.Get(SizeId)).SizeDataRecord;
        internal abstract DomainType Domain { get; }

        public void SwapPartFamilyAndSize(ObjectId partFamilyId, ObjectId partSizeId) => SwapPartFamilyAndSize(partFamilyId, partSizeId, Db);

        internal void SwapPartFamilyAndSize(ObjectId partFamilyId, ObjectId partSizeId, Database db)
        {
            if (partFamilyId.IsNull || partSizeId.IsNull) throw new ArgumentException("Part family and size are required");
            var family = (PartFamily)db.Get(partFamilyId);
            var size = (PartSize)db.Get(partSizeId);
            if (size.Family != family) throw new ArgumentException("The size is not of the family");
            if (family.Domain != Domain) throw new ArgumentException("The family is not of the part's domain");
            FamilyId = partFamilyId;
            SizeId = partSizeId;
        }

        internal override void Save(JsonObject j)
        {
            base.Save(j);
            j["network"] = J.Str(NetworkId); j["family"] = J.Str(FamilyId); j["size"] = J.Str(SizeId);
            j["name"] = Name; j["description"] = Description;
        }
        internal override void Load(JsonObject j)
        {
            base.Load(j);
            NetworkId = Db.Ref(j["network"]); FamilyId = Db.Ref(j["family"]); SizeId = Db.Ref(j["size"]);
            Name = (string)j["name"]; Description = (string)j["description"];
        }
    }

    public class Structure : Part
    {
        internal override string Kind => "AECC_STRUCTURE";
        internal override DomainType Domain => DomainType.Structure;
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        internal override void Save(JsonObject j) { base.Save(j); j["position"] = J.Of(Position); j["rotation"] = Rotation; }
        internal override void Load(JsonObject j) { base.Load(j); Position = J.P3(j["position"]); Rotation = (double)j["rotation"]; }
    }

    public class Pipe : Part
    {
        internal override string Kind => "AECC_PIPE";
        internal override DomainType Domain => DomainType.Pipe;
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        // a curved pipe's arc; a straight pipe has radius 0
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public ObjectId StartStructureId { get; private set; }
        public ObjectId EndStructureId { get; private set; }

        /// <summary>
        /// The applyRules argument is ignored in this stub, so only the pipe's link to the
        /// structure at that end is recorded; in Civil 3D, passing true applies the network's part
        /// rules on connection.
        /// </summary>
        public void ConnectToStructure(ConnectorPositionType position, ObjectId structureId, bool applyRules)
        {
            if (!(Db.Get(structureId) is Structure)) throw new ArgumentException("Not a structure");
            if (position == ConnectorPositionType.Start) StartStructureId = structureId; else EndStructureId = structureId;
        }

        internal override void Save(JsonObject j)
        {
            base.Save(j);
            j["start"] = J.Of(StartPoint); j["end"] = J.Of(EndPoint); j["center"] = J.Of(Center); j["radius"] = Radius;
            j["startStructure"] = J.Str(StartStructureId); j["endStructure"] = J.Str(EndStructureId);
        }
        internal override void Load(JsonObject j)
        {
            base.Load(j);
            StartPoint = J.P3(j["start"]); EndPoint = J.P3(j["end"]); Center = J.P3(j["center"]); Radius = (double)j["radius"];
            StartStructureId = Db.Ref(j["startStructure"]); EndStructureId = Db.Ref(j["endStructure"]);
        }
    }

    // ---- pressure networks ----
    public enum PressurePartDomainType { Pipe = 1, Fitting = 2, Appurtenance = 3 }
    public enum PressurePartType { Pipe, Elbow, Tee, Cross, Cap, Reducer, Valve, Hydrant }
    public enum PressurePartContextType { Alias, Size, Diameter, WallThickness }

    public class PressurePartList : DBObject
    {
        internal readonly List<PressurePartSize> Sizes = new();
        internal override string Kind => "PRESSUREPARTLIST";
        public string Name { get; set; }
        public List<PressurePartType> GetPartTypes(PressurePartDomainType domain) => Sizes.Where(s => s.Domain == domain).Select(s => s.PartType).Distinct().ToList();
        public List<PressurePartSize> GetParts(PressurePartType partType) => Sizes.Where(s => s.PartType == partType).ToList();

        internal override void Save(JsonObject j) { j["name"] = Name; j["sizes"] = new JsonArray(Sizes.Select(s => (JsonNode)s.ToJson()).ToArray()); }
        internal override void Load(JsonObject j)
        {
            Name = (string)j["name"];
            foreach (JsonObject s in j["sizes"].AsArray()) Sizes.Add(FromJson(Db, s, new PressurePartSize { List = this }));
        }
    }

    // A size of a pressure part list; millimetres.
    public class PressurePartSize : DBObject
    {
        internal PressurePartList List;
        internal PressurePartType PartType;
        internal PressurePartDomainType Domain;
        internal string Alias, Size, Description;
        internal double Diameter, WallThickness;

        public object GetProperty(PressurePartContextType context) => context switch
        {
            PressurePartContextType.Alias => Alias,
            PressurePartContextType.Size => Size,
            PressurePartContextType.Diameter => Diameter,
            _ => WallThickness,
        };

        internal override void Save(JsonObject j)
        {
            j["partType"] = PartType.ToString(); j["domain"] = Domain.ToString(); j["alias"] = Alias; j["size"] = Size;
            j["description"] = Description; j["diameter"] = Diameter; j["wallThickness"] = WallThickness;
        }
        internal override void Load(JsonObject j)
        {
            PartType = Enum.Parse<PressurePartType>((string)j["partType"]); Domain = Enum.Parse<PressurePartDomainType>((string)j["domain"]);
            Alias = (string)j["alias"]; Size = (string)j["size"]; Description = (string)j["description"] ?? "";
            Diameter = (double?)j["diameter"] ?? 0; WallThickness = (double?)j["wallThickness"] ?? 0;
        }
    }

    public class PressurePipeNetwork : DBObject
    {
        internal override string Kind => "PRESSURENETWORK";
        public string Name { get; set; }
        public PressurePipeRunCollection PipeRuns { get; private set; }
        internal PressurePipeNetwork() { PipeRuns = new PressurePipeRunCollection(this); }

        public static ObjectId Create(Database db, string name) => db.AddNew(new PressurePipeNetwork { Name = name });

        IEnumerable<PressurePart> Parts => Db.All<PressurePart>().Where(p => p.NetworkId == ObjectId);
        public ObjectIdCollection GetPipeIds() => new(Parts.OfType<PressurePipe>().Select(p => p.ObjectId).ToArray());
        public ObjectIdCollection GetFittingIds() => new(Parts.OfType<PressureFitting>().Select(p => p.ObjectId).ToArray());
        public ObjectIdCollection GetAppurtenanceIds() => new(Parts.OfType<PressureAppurtenance>().Select(p => p.ObjectId).ToArray());

        public ObjectId AddLinePipe(LineSegment3d line, PressurePartSize size) =>
            Add(new PressurePipe { StartPoint = line.StartPoint, EndPoint = line.EndPoint }, size);

        // The arc from start through its midpoint mid to end; the bulge is taken in plan.
        public ObjectId AddCurvePipe(Point3d start, Point3d mid, Point3d end, PressurePartSize size)
        {
            double cx = end.X - start.X, cy = end.Y - start.Y, c = Math.Sqrt(cx * cx + cy * cy);
            double cross = cx * (mid.Y - start.Y) - cy * (mid.X - start.X);
            return Add(new PressurePipe { StartPoint = start, EndPoint = end, Bulge = -2 * cross / (c * c) }, size);
        }

        public ObjectId AddFitting(Point3d position, PressurePartSize size) => Add(new PressureFitting { Position = position }, size);
        public ObjectId AddAppurtenance(Point3d position, PressurePartSize size) => Add(new PressureAppurtenance { Position = position }, size);

        internal ObjectId Add(PressurePart part, PressurePartSize size)
        {
            if (size == null) throw new ArgumentNullException(nameof(size));
            if (size.Domain != part.Domain) throw new ArgumentException("The size is not of the part's domain");
            part.NetworkId = ObjectId;
            part.SizeId = size.ObjectId;
            part.Name = $"{size.PartType} - ({Db.All<PressurePart>().Count(p => p.Size?.PartType == size.PartType) + 1})";
            part.Init(size);
            return Db.AddNew(part);
        }

        internal override void Save(JsonObject j) { j["name"] = Name; j["runs"] = PipeRuns.Save(); }
        internal override void Load(JsonObject j) { Name = (string)j["name"]; PipeRuns.Load(j["runs"]?.AsArray()); }
    }

    public class PressurePipeRun
    {
        internal readonly List<ObjectId> Parts = new();
        internal PressurePipeRun(string name) { Name = name; }
        public string Name { get; }
        public ObjectId AlignmentId { get; internal set; }
        public ObjectIdCollection GetPartIds() => new(Parts.ToArray());
    }

    public class PressurePipeRunCollection
    {
        readonly PressurePipeNetwork network;
        readonly List<PressurePipeRun> runs = new();
        internal PressurePipeRunCollection(PressurePipeNetwork network) { this.network = network; }
        public PressurePipeRun this[string name] => runs.FirstOrDefault(r => r.Name == name) ?? throw new ArgumentException("No pipe run " + name);

        // Lays a pipe of the size along each segment of the path, at the elevation, with a bend of the same
        // size from the pipe's part list at each inner vertex when addBends is set.
        public void createPipeRun(string name, Polyline path, PressurePartSize pipeSize, double elevation, bool addBends)
        {
            if (runs.Any(r => r.Name == name)) throw new ArgumentException("The network has a pipe run named " + name);
            var db = network.Database;
            var run = new PressurePipeRun(name);
            PressurePipe previous = null;
            for (int i = 0; i < path.EndParam; i++)
            {
                Point3d a = path.GetPointAtParameter(i), b = path.GetPointAtParameter(i + 1);
                var pipe = (PressurePipe)db.Get(network.Add(new PressurePipe
                { StartPoint = new Point3d(a.X, a.Y, elevation), EndPoint = new Point3d(b.X, b.Y, elevation), Bulge = path.GetBulgeAt(i) }, pipeSize));
                if (previous != null && addBends)
                {
                    var bendSize = pipeSize.List.Sizes.FirstOrDefault(s => s.PartType == PressurePartType.Elbow && s.Size == pipeSize.Size)
                        ?? throw new InvalidOperationException($"The part list {pipeSize.List.Name} has no bend of size {pipeSize.Size}");
                    var bend = (PressureFitting)db.Get(network.AddFitting(pipe.StartPoint, bendSize));
                    bend.ConnectToPipe(0, previous.ObjectId, 1);
                    bend.ConnectToPipe(1, pipe.ObjectId, 0);
                    run.Parts.Add(bend.ObjectId);
                }
                run.Parts.Add(pipe.ObjectId);
                previous = pipe;
            }
            run.AlignmentId = db.AddNew(new Alignment { Name = name });
            runs.Add(run);
        }

        internal JsonArray Save() => new(runs.Select(r => (JsonNode)new JsonObject
        {
            ["name"] = r.Name, ["alignment"] = J.Str(r.AlignmentId),
            ["parts"] = new JsonArray(r.Parts.Select(p => (JsonNode)J.Str(p)).ToArray())
        }).ToArray());

        internal void Load(JsonArray a)
        {
            foreach (var r in a ?? new JsonArray())
            {
                var run = new PressurePipeRun((string)r["name"]) { AlignmentId = network.Database.Ref(r["alignment"]) };
                run.Parts.AddRange(r["parts"].AsArray().Select(network.Database.Ref));
                runs.Add(run);
            }
        }
    }

    // Stand-in: a pipe run's alignment, by name only; it has no geometry of its own to update.
    public class Alignment : Entity
    {
        internal override string Kind => "AECC_ALIGNMENT";
        public string Name { get; set; }
        public void Update() { }
        internal override void Save(JsonObject j) { base.Save(j); j["name"] = Name; }
        internal override void Load(JsonObject j) { base.Load(j); Name = (string)j["name"]; }
    }

    public class PressurePartConnection
    {
        internal PressurePartConnection(ObjectId connectedId, Point3d position) { ConnectedId = connectedId; Position = position; }
        public ObjectId ConnectedId { get; }
        public Point3d Position { get; }
    }

    public abstract class PressurePart : Entity
    {
        internal ObjectId NetworkId, SizeId;
        public string Name { get; set; }
        public string Description { get; set; } = "";
        internal PressurePartSize Size => SizeId.IsNull ? null : (PressurePartSize)Db.Get(SizeId);
        public PressurePartType PartType => Size.PartType;
        public PressurePartDomainType PartDomain => Domain;
        internal abstract PressurePartDomainType Domain { get; }
        internal virtual void Init(PressurePartSize size) { }

        internal override void Save(JsonObject j)
        {
            base.Save(j);
            j["network"] = J.Str(NetworkId); j["size"] = J.Str(SizeId); j["name"] = Name; j["description"] = Description;
        }
        internal override void Load(JsonObject j)
        {
            base.Load(j);
            NetworkId = Db.Ref(j["network"]); SizeId = Db.Ref(j["size"]); Name = (string)j["name"]; Description = (string)j["description"];
        }
    }

    public class PressurePipe : PressurePart
    {
        internal override string Kind => "AECC_PRESSURE_PIPE";
        internal override PressurePartDomainType Domain => PressurePartDomainType.Pipe;
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public double Bulge { get; internal set; }
        public double StartElevation => StartPoint.Z;
        public double EndElevation => EndPoint.Z;
        // drawing units (metres) from the size's millimetres
        public double InnerDiameter => (Size.Diameter - 2 * Size.WallThickness) / 1000;
        public double WallThickness => Size.WallThickness / 1000;
        public string PartDescription => Size.Description;
        public ObjectId StartPartId { get; internal set; }
        public ObjectId EndPartId { get; internal set; }
        // heading of the pipe at its ends, radians
        double Chord => Math.Atan2(EndPoint.Y - StartPoint.Y, EndPoint.X - StartPoint.X);
        public double StartDir => Chord - 2 * Math.Atan(Bulge);
        public double EndDir => Chord + 2 * Math.Atan(Bulge);

        internal override void Save(JsonObject j)
        {
            base.Save(j);
            j["start"] = J.Of(StartPoint); j["end"] = J.Of(EndPoint); j["bulge"] = Bulge;
            j["startPart"] = J.Str(StartPartId); j["endPart"] = J.Str(EndPartId);
        }
        internal override void Load(JsonObject j)
        {
            base.Load(j);
            StartPoint = J.P3(j["start"]); EndPoint = J.P3(j["end"]); Bulge = (double)j["bulge"];
            StartPartId = Db.Ref(j["startPart"]); EndPartId = Db.Ref(j["endPart"]);
        }
    }

    // A fitting or appurtenance: its connectors all stand at its position.
    public abstract class PressureConnectedPart : PressurePart
    {
        ObjectId[] connections = Array.Empty<ObjectId>();
        public Point3d Position { get; set; }
        public int ConnectionCount => connections.Length;
        public PressurePartConnection GetConnectionAt(int index) => new(connections[index], Position);

        internal override void Init(PressurePartSize size)
        {
            connections = new ObjectId[size.PartType switch { PressurePartType.Tee => 3, PressurePartType.Cross => 4, PressurePartType.Cap or PressurePartType.Hydrant => 1, _ => 2 }];
        }

        // end: 0 the pipe's start, 1 its end
        public void ConnectToPipe(int index, ObjectId pipeId, int end)
        {
            if (index < 0 || index >= connections.Length) throw new ArgumentOutOfRangeException(nameof(index));
            if (!connections[index].IsNull) throw new AcEx("eAlreadyConnected");
            var pipe = (PressurePipe)Db.Get(pipeId);
            connections[index] = pipeId;
            if (end == 0) pipe.StartPartId = ObjectId; else pipe.EndPartId = ObjectId;
        }

        internal override void Save(JsonObject j)
        {
            base.Save(j);
            j["position"] = J.Of(Position);
            j["connections"] = new JsonArray(connections.Select(c => (JsonNode)J.Str(c)).ToArray());
        }
        internal override void Load(JsonObject j)
        {
            base.Load(j);
            Position = J.P3(j["position"]);
            connections = j["connections"].AsArray().Select(Db.Ref).ToArray();
        }
    }

    public class PressureFitting : PressureConnectedPart
    {
        internal override string Kind => "AECC_FITTING";
        internal override PressurePartDomainType Domain => PressurePartDomainType.Fitting;
    }

    public class PressureAppurtenance : PressureConnectedPart
    {
        internal override string Kind => "AECC_APPURTENANCE";
        internal override PressurePartDomainType Domain => PressurePartDomainType.Appurtenance;
    }
}
