/*
 * Exposes two AutoLISP functions that attach property sets of text values to a 3D solid named by
 * its handle string. One function is for drainage nodes and the other is for pipes. Each LISP
 * entry point opens the solid for write in an outer transaction and then calls a setter once per
 * property. Every setter call first gets or creates its property set definition, attaches that set
 * to the solid, and writes one value in a nested transaction. Node and pipe data use separate
 * definitions, SuNodes and SuPipes, which share some property names but are otherwise independent.
 */
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using static SmartLib.SuLib;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core;
using DictionaryRecord = Autodesk.Aec.DatabaseServices.DictionaryRecord;

namespace SmartLib
{
    /// <summary>
    /// Has no fields, so each command builds everything it needs from the active document at call
    /// time.
    /// </summary>
    public class PropertySetCommands
    {
        /// <summary>
        /// Returns the id of the SuNodes definition, creating it on first use. Both branches set
        /// defId. The existing-definition branch returns whatever definition is stored under that
        /// name without comparing its properties with the ten created below, so later
        /// PropertyNameToId lookups depend on that stored definition having the same property
        /// names.
        /// </summary>
        private ObjectId GetOrCreateNNPropertySetDefinition(Database db)
        {
            ObjectId defId = ObjectId.Null;
            // Dictionary key for the node definition; SetNNPropertySetProperty reaches the
            // definition only through this method.
            string name = "SuNodes";

            // The dictionary wrapper is created outside the transaction; the lookup below passes
            // the transaction to Has explicitly.
            var defDictionary = new DictionaryPropertySetDefinitions(db);

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // When called from SuNodeSetProp, this transaction is nested inside the command's
                // open transaction, so committing here hands changes to the outer one rather than
                // making them permanent on its own.
                if (defDictionary.Has(name, tr))
                {
                    defId = defDictionary.GetAt(name);
                    // Committed even on a pure lookup so the transaction ends normally instead of
                    // being aborted when it is disposed.
                    tr.Commit();
                }
                else
                {
                    // Create a new property set definition
                    PropertySetDefinition definition = (PropertySetDefinition)defDictionary.NewEntry();

                    definition.Description = "My Custom Property Set Definition";

                    bool exclude;

                    // Specify AppliesToFilter as Solid3d as per definition
                    exclude = false;
                    var coll = new System.Collections.Specialized.StringCollection();

                    coll.Add("Solid3d");
                    // With exclude set to false the filter is an include list, so only Solid3d
                    // objects take this definition, which matches the Solid3d cast in
                    // SuNodeSetProp.
                    definition.SetAppliesToFilter(coll, exclude);

                    // Ten properties follow, all Text with an empty default, so levels and
                    // coordinates are stored exactly as the string the caller passes, for example
                    // "12.345" for a cover level.
                    PropertyDefinition intDef = new PropertyDefinition
                    {
                        Name = "Network",
                        Description = "Network name",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "NodeID",
                        Description = "Node ID",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "CoverLevel",
                        Description = "Node cover level",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "Size",
                        Description = "Node diameter or width x height",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "BaseLevel",
                        Description = "Node Sump level",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "Tag",
                        Description = "Node tag",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "Label",
                        Description = "Node label",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "Material",
                        Description = "Node material type",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "Easting",
                        Description = "X-axis corrdinated",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "Northing",
                        Description = "Y-axis coordinates",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);

                    // Add the newly created definition
                    // to the property set definition dictionary
                    defDictionary.AddNewRecord(name, (DictionaryRecord)definition);

                    // Add the definition to the transaction
                    tr.AddNewlyCreatedDBObject(definition, true);

                    // Commit the transaction (definitions dictionary & definition)
                    tr.Commit();

                    // Get the dictionary entry Id to return to the caller
                    defId = definition.ObjectId;
                }
            }
            // Holds either the existing or the new definition id; the setters treat ObjectId.Null
            // as failure.
            return defId;
        }

        /// <summary>
        /// Same get-or-create pattern as the node version, under the key SuPipes with ten pipe
        /// properties. The two definitions are independent, so changing one property list does not
        /// affect the other.
        /// </summary>
        private ObjectId GetOrCreatePPPropertySetDefinition(Database db)
        {
            ObjectId defId = ObjectId.Null;
            string name = "SuPipes";

            // Get the Property Definitions dictionary
            var defDictionary = new DictionaryPropertySetDefinitions(db);

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Return the definition if it exists
                if (defDictionary.Has(name, tr))
                {
                    defId = defDictionary.GetAt(name);
                    tr.Commit();
                }
                else
                {
                    // Create a new property set definition
                    PropertySetDefinition definition = (PropertySetDefinition)defDictionary.NewEntry();

                    definition.Description = "My Custom Property Set Definition";

                    bool exclude;

                    // Specify AppliesToFilter as Solid3d as per definition
                    exclude = false;
                    var coll = new System.Collections.Specialized.StringCollection();

                    coll.Add("Solid3d");
                    // Include filter for Solid3d only, matching the cast in SuPipeSetProp.
                    definition.SetAppliesToFilter(coll, exclude);

                    // These property names must match the strings SuPipeSetProp passes, because
                    // each value is located by name through PropertyNameToId.
                    PropertyDefinition intDef = new PropertyDefinition
                    {
                        Name = "Network",
                        Description = "Network name",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "Tag",
                        Description = "Pipe tag",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "Label",
                        Description = "Pipe Label",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "StartNode",
                        Description = "Start node ID of the pipe",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "EndNode",
                        Description = "End node ID of the pipe",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "StartInvert",
                        Description = "Start invert level (m)",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "EndInvert",
                        Description = "Stop invert level (m)",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "Size",
                        Description = "Diameter or Base X Height of pipe according to shape",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "Thickness",
                        Description = "Thichkness of pipe",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);
                    intDef = new PropertyDefinition
                    {
                        Name = "Material",
                        Description = "Pipe material type",
                        DataType = Autodesk.Aec.PropertyData.DataType.Text,
                        DefaultData = ""
                    };
                    definition.Definitions.Add(intDef);

                    // Add the newly created definition
                    // to the property set definition dictionary
                    defDictionary.AddNewRecord(name, (DictionaryRecord)definition);

                    // Add the definition to the transaction
                    tr.AddNewlyCreatedDBObject(definition, true);

                    // Commit the transaction (definitions dictionary & definition)
                    tr.Commit();

                    // Get the dictionary entry Id to return to the caller
                    defId = definition.ObjectId;
                }
            }

            return defId;
        }

        /// <summary>
        /// Writes one text value into the SuPipes property set of dbObject and returns true, or
        /// returns false when no definition id was obtained. It repeats the definition lookup and
        /// the attach step on every call, so a command that sets ten properties runs ten lookups.
        /// The object arrives already open for write inside the caller's outer transaction.
        /// </summary>
        private bool SetPPPropertySetProperty(ref DBObject dbObject, string textValue, string propName, Database db)
        {
            var propSetDefId = GetOrCreatePPPropertySetDefinition(db);

            // Null means neither lookup nor creation produced a definition; nothing is attached in
            // that case.
            if (propSetDefId == ObjectId.Null)
            {
                return false;
            }

            // Attaches the set before reading its id, so GetPropertySet can find a set on a solid
            // that previously had none.
            PropertyDataServices.AddPropertySet(dbObject, propSetDefId);
            var sumpPropSetId = PropertyDataServices.GetPropertySet(dbObject, propSetDefId);

            // Nested under the caller's transaction; this commit only becomes permanent when the
            // caller commits.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                PropertySet sumpProperySet = (PropertySet)tr.GetObject(sumpPropSetId, OpenMode.ForWrite);
                // propName is converted to the property's id within this set before the value is
                // written, so the caller's names must be among the definition's property names.
                sumpProperySet.SetAt(sumpProperySet.PropertyNameToId(propName), textValue);
                tr.Commit();
            }

            return true;
        }

        /// <summary>
        /// Node counterpart of SetPPPropertySetProperty; the only difference is that it uses the
        /// SuNodes definition.
        /// </summary>
        private bool SetNNPropertySetProperty(ref DBObject dbObject, string textValue, string propName, Database db)
        {
            var propSetDefId = GetOrCreateNNPropertySetDefinition(db);

            if (propSetDefId == ObjectId.Null)
            {
                return false;
            }

            // Same attach-then-fetch order as the pipe setter, for the same reason.
            PropertyDataServices.AddPropertySet(dbObject, propSetDefId);
            var sumpPropSetId = PropertyDataServices.GetPropertySet(dbObject, propSetDefId);

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                PropertySet sumpProperySet = (PropertySet)tr.GetObject(sumpPropSetId, OpenMode.ForWrite);
                sumpProperySet.SetAt(sumpProperySet.PropertyNameToId(propName), textValue);
                tr.Commit();
            }

            return true;
        }

        /// <summary>
        /// Callable from AutoLISP as (su:setppprop handle network tag label startNode endNode
        /// startInvert endInvert size thickness material), with eleven string arguments in that
        /// order.
        /// </summary>
        [LispFunction("su:setppprop")]
        public void SuPipeSetProp(ResultBuffer args)
        {
            Document acDoc = Acad.Application.DocumentManager.MdiActiveDocument;
            Database acCurDb = acDoc.Database;
            Editor acEd = acDoc.Editor;

            ResultBuffer acResBuf = new ResultBuffer();
            // The array must hold at least eleven items. A shorter list raises
            // IndexOutOfRangeException at the first missing index, and a non-string item raises
            // InvalidCastException at its string cast.
            TypedValue[] acTypValArr = args.AsArray();

            // entity handle passed in the first argument
            string handle = (string)acTypValArr[0].Value;

            // Get the 3D solid object id for the provided entity handle
            var ent = HandEnt(handle);

            // Start a transaction to add the properties 
            // to the pipe & to potentially create
            // a default Property Set Definition
            using (Transaction tr = acCurDb.TransactionManager.StartTransaction())
            {
                // Opened for write before any property set is attached. The cast throws if the
                // handle resolves to an entity that is not a Solid3d.
                Solid3d sewerChamber = (Solid3d)tr.GetObject(ent, OpenMode.ForWrite);
                DBObject dbObject = sewerChamber;

                // The && chain short-circuits, so the first setter that returns false skips the
                // rest. For example, a failure on StartNode leaves Network, Tag and Label already
                // written, and those values are kept because the transaction is still committed
                // below.
                if (
                    SetPPPropertySetProperty(ref dbObject, (string)acTypValArr[1].Value, "Network", acCurDb) &&
                    SetPPPropertySetProperty(ref dbObject, (string)acTypValArr[2].Value, "Tag", acCurDb) &&
                    SetPPPropertySetProperty(ref dbObject, (string)acTypValArr[3].Value, "Label", acCurDb) &&
                    SetPPPropertySetProperty(ref dbObject, (string)acTypValArr[4].Value, "StartNode", acCurDb) &&
                    SetPPPropertySetProperty(ref dbObject, (string)acTypValArr[5].Value, "EndNode", acCurDb) &&
                    SetPPPropertySetProperty(ref dbObject, (string)acTypValArr[6].Value, "StartInvert", acCurDb) &&
                    SetPPPropertySetProperty(ref dbObject, (string)acTypValArr[7].Value, "EndInvert", acCurDb) &&
                    SetPPPropertySetProperty(ref dbObject, (string)acTypValArr[8].Value, "Size", acCurDb) &&
                    SetPPPropertySetProperty(ref dbObject, (string)acTypValArr[9].Value, "Thickness", acCurDb) &&
                    SetPPPropertySetProperty(ref dbObject, (string)acTypValArr[10].Value, "Material", acCurDb)
                    )
                {
                }
                else
                {
                    // Reports the pipe by its Label argument at index 3; the command returns
                    // normally either way.
                    acEd.WriteMessage(
                        "\nFailed to add PropertySet to pipe: "
                        + (string)acTypValArr[3].Value
                    );
                }
                // Commit all changes made during the transaction
                tr.Commit();
            }
        }

        /// <summary>
        /// AutoLISP entry (su:setnnprop handle network nodeId tag label coverLevel size baseLevel
        /// material easting northing). This argument order differs from the definition's property
        /// order, which has no effect because each value is written by name.
        /// </summary>
        [LispFunction("su:setnnprop")]
        public void SuNodeSetProp(ResultBuffer args)
        {
            Document acDoc = Acad.Application.DocumentManager.MdiActiveDocument;
            Database acCurDb = acDoc.Database;
            Editor acEd = acDoc.Editor;

            ResultBuffer acResBuf = new ResultBuffer();
            // Same eleven-item requirement as su:setppprop, with index 0 holding the handle
            // string.
            TypedValue[] acTypValArr = args.AsArray();

            // entity handle passed in the first argument
            string handle = (string)acTypValArr[0].Value;

            // Get the 3D solid object (sewer chamber) id for the provided entity handle
            var ent = HandEnt(handle);

            // Start a transaction to add the properties 
            // to the manhole & to potentially create
            // a default Property Set Definition
            using (Transaction tr = acCurDb.TransactionManager.StartTransaction())
            {
                // Same write-open and Solid3d cast as the pipe command; any other entity type
                // throws here.
                Solid3d sewerChamber = (Solid3d)tr.GetObject(ent, OpenMode.ForWrite);
                DBObject dbObject = sewerChamber;

                // Values are paired with names by position, so index 2 is NodeID, and indices 9
                // and 10 are Easting and Northing. A false result stops the chain, but earlier
                // writes are still committed.
                if (
                    SetNNPropertySetProperty(ref dbObject, (string)acTypValArr[1].Value, "Network", acCurDb) &&
                    SetNNPropertySetProperty(ref dbObject, (string)acTypValArr[2].Value, "NodeID", acCurDb) &&
                    SetNNPropertySetProperty(ref dbObject, (string)acTypValArr[3].Value, "Tag", acCurDb) &&
                    SetNNPropertySetProperty(ref dbObject, (string)acTypValArr[4].Value, "Label", acCurDb) &&
                    SetNNPropertySetProperty(ref dbObject, (string)acTypValArr[5].Value, "CoverLevel", acCurDb) &&
                    SetNNPropertySetProperty(ref dbObject, (string)acTypValArr[6].Value, "Size", acCurDb) &&
                    SetNNPropertySetProperty(ref dbObject, (string)acTypValArr[7].Value, "BaseLevel", acCurDb) &&
                    SetNNPropertySetProperty(ref dbObject, (string)acTypValArr[8].Value, "Material", acCurDb) &&
                    SetNNPropertySetProperty(ref dbObject, (string)acTypValArr[9].Value, "Easting", acCurDb) &&
                    SetNNPropertySetProperty(ref dbObject, (string)acTypValArr[10].Value, "Northing", acCurDb)
                    )
                {
                }
                else
                {
                    // Identifies the node by its NodeID argument at index 2.
                    acEd.WriteMessage(
                        "\nFailed to add PropertySet to node: "
                        + (string)acTypValArr[2].Value
                    );
                }
                // Commit all changes made during the transaction
                tr.Commit();
            }
        }
    }
}
