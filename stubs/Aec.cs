// Stand-in for the AEC property-data .NET API (Autodesk.Aec.PropertyData.*): only the members SmartLib calls.
// Property set definitions and the sets attached to objects live in the drawing and are saved with it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Aec.PropertyData
{
    public enum DataType { Integer = 0, Real = 1, Text = 2, TrueFalse = 3 }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    public class PropertyDefinition
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public DataType DataType { get; set; }
        public object DefaultData { get; set; }
    }

    public class PropertyDefinitionCollection : Collection<PropertyDefinition>
    {
    }

    public class PropertySetDefinition : DBObject
    {
        internal readonly List<string> AppliesTo = new();
        internal override string Kind => "PROPERTYSETDEFINITION";
        public string Name { get; internal set; }
        public string Description { get; set; }
        public PropertyDefinitionCollection Definitions { get; } = new();

        /// <summary>
        /// In this stub the appliesToAll argument is ignored, and an empty filter list is what lets
        /// AddPropertySet attach to any object. In the AEC API, appliesToAll set to true makes the
        /// definition apply to all objects whatever the filter holds.
        /// </summary>
        public void SetAppliesToFilter(StringCollection appliesToFilter, bool appliesToAll)
        {
            AppliesTo.Clear();
            foreach (string s in appliesToFilter) AppliesTo.Add(s);
        }

        internal override void Save(JsonObject j)
        {
            j["name"] = Name; j["description"] = Description;
            j["appliesTo"] = new JsonArray(AppliesTo.Select(a => (JsonNode)a).ToArray());
            j["definitions"] = new JsonArray(Definitions.Select(d => (JsonNode)new JsonObject
            {
                ["name"] = d.Name, ["description"] = d.Description, ["dataType"] = d.DataType.ToString(), ["default"] = J.Node(d.DefaultData)
            }).ToArray());
        }

        internal override void Load(JsonObject j)
        {
            Name = (string)j["name"]; Description = (string)j["description"];
            AppliesTo.AddRange(j["appliesTo"].AsArray().Select(a => (string)a));
            foreach (var d in j["definitions"].AsArray())
                Definitions.Add(new PropertyDefinition
                {
                    Name = (string)d["name"], Description = (string)d["description"],
                    DataType = Enum.Parse<DataType>((string)d["dataType"]), DefaultData = J.Value(d["default"])
                });
        }
    }

    public class DictionaryPropertySetDefinitions
    {
        readonly Database db;
        public DictionaryPropertySetDefinitions(Database db) { this.db = db; }
        PropertySetDefinition Find(string name) => db.All<PropertySetDefinition>().FirstOrDefault(d => d.Name == name);
        public bool Has(string name, Transaction tr) => Find(name) != null;
        public ObjectId GetAt(string name) => Find(name)?.ObjectId ?? throw new AcEx("eKeyNotFound");
        public DBObject NewEntry() => new PropertySetDefinition();

        public void AddNewRecord(string name, DBObject newRecord)
        {
            if (Find(name) != null) throw new AcEx("eDuplicateKey");
            ((PropertySetDefinition)newRecord).Name = name;
            db.AddNew(newRecord);
        }
    }

    public class PropertySet : DBObject
    {
        internal ObjectId OwnerId, DefinitionId;
        internal readonly Dictionary<string, object> Values = new();
        internal override string Kind => "PROPERTYSET";
        PropertySetDefinition Definition => (PropertySetDefinition)Db.Get(DefinitionId);

        public int PropertyNameToId(string name)
        {
            int i = Definition.Definitions.ToList().FindIndex(d => d.Name == name);
            return i >= 0 ? i : throw new AcEx("eKeyNotFound");
        }

        public void SetAt(int id, object value) => Values[Definition.Definitions[id].Name] = value;

        public object GetAt(int id)
        {
            var def = Definition.Definitions[id];
            return Values.TryGetValue(def.Name, out var v) ? v : def.DefaultData;
        }

        internal override void Save(JsonObject j)
        {
            j["owner"] = J.Str(OwnerId); j["definition"] = J.Str(DefinitionId);
            var v = new JsonObject();
            foreach (var kv in Values) v[kv.Key] = J.Node(kv.Value);
            j["values"] = v;
        }

        internal override void Load(JsonObject j)
        {
            OwnerId = Db.Ref(j["owner"]); DefinitionId = Db.Ref(j["definition"]);
            foreach (var kv in j["values"].AsObject()) Values[kv.Key] = J.Value(kv.Value);
        }
    }

    public static class PropertyDataServices
    {
        static PropertySet Find(DBObject obj, ObjectId definitionId) =>
            obj.Database.All<PropertySet>().FirstOrDefault(s => s.OwnerId == obj.ObjectId && s.DefinitionId == definitionId);

        // Attaches a set of the definition to the object, unless it has one already.
        public static void AddPropertySet(DBObject obj, ObjectId propertySetDefinitionId)
        {
            var def = (PropertySetDefinition)obj.Database.Get(propertySetDefinitionId);
            if (def.AppliesTo.Count > 0 && !def.AppliesTo.Contains(obj.GetType().Name)) throw new AcEx("eNotApplicable");
            if (Find(obj, propertySetDefinitionId) == null)
                obj.Database.AddNew(new PropertySet { OwnerId = obj.ObjectId, DefinitionId = propertySetDefinitionId });
        }

        public static ObjectId GetPropertySet(DBObject obj, ObjectId propertySetDefinitionId) =>
            Find(obj, propertySetDefinitionId)?.ObjectId ?? throw new AcEx("eKeyNotFound");
    }
}
