/*
 * Exposes three AutoLISP functions, each of which takes an entity handle and a list of strings and
 * stores those strings as text properties on a 3D solid. Each function writes into a named
 * property set definition (SuPipes, SuNodes or SuCorridor), which is looked up in the drawing and
 * created on first use. Each property is written by a helper that, on every call, fetches the
 * definition, attaches the set to the object and writes one value in its own transaction. These
 * inner transactions run nested inside the LISP function's transaction, which opens the solid for
 * write and commits at the end. The helpers are chained with &&, so the first false result stops
 * the remaining writes.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;

namespace SmartLib
{
    public class PropertySetCommands
    {
        /// <summary>
        /// Returns the id of the "SuNodes" definition, creating it with ten text properties if it
        /// is absent. Callers treat ObjectId.Null as failure.
        /// </summary>
        private ObjectId GetOrCreateNNPropertySetDefinition(Database db)
        {
            ObjectId id = ObjectId.Null;
            string psdName = "SuNodes";
            var dict = new DictionaryPropertySetDefinitions(db);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // An existing definition is reused as it stands. Properties added to the creation
                // code below never reach drawings that already contain "SuNodes", and later writes
                // to such names depend on the stored definition.
                if (dict.Has(psdName, tr))
                {
                    id = dict.GetAt(psdName);
                    tr.Commit();
                    return id;
                }
                // NewEntry only builds the object. It becomes part of the drawing once
                // AddNewRecord and AddNewlyCreatedDBObject run and the transaction commits.
                PropertySetDefinition psd = (PropertySetDefinition)dict.NewEntry();
                psd.Description = "My Custom Property Set Definition";

                // Filter for Solid3d (can be empty for all)
                bool onlyObjectsInDefinition = false;
                System.Collections.Specialized.StringCollection appliesToFilter = new System.Collections.Specialized.StringCollection();
                appliesToFilter.Add("Solid3d");
                psd.SetAppliesToFilter(appliesToFilter, onlyObjectsInDefinition);

                // Network property
                var networkDef = new PropertyDefinition() { Name = "Network" };
                networkDef.Description = "Network name";
                networkDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                networkDef.DefaultData = "";
                psd.Definitions.Add(networkDef);

                // Node ID property
                var nidDef = new PropertyDefinition() { Name = "NodeID" };
                nidDef.Description = "Node ID";
                nidDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                nidDef.DefaultData = "";
                psd.Definitions.Add(nidDef);

                // Node Cover level property
                var clevlDef = new PropertyDefinition() { Name = "CoverLevel" };
                clevlDef.Description = "Node cover level";
                clevlDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                clevlDef.DefaultData = "";
                psd.Definitions.Add(clevlDef);

                // Size property
                var sizeDef = new PropertyDefinition() { Name = "Size" };
                sizeDef.Description = "Node diameter or width x height";
                sizeDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                sizeDef.DefaultData = "";
                psd.Definitions.Add(sizeDef);

                // Node Base level property
                var blevlDef = new PropertyDefinition() { Name = "BaseLevel" };
                blevlDef.Description = "Node Sump level";
                blevlDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                blevlDef.DefaultData = "";
                psd.Definitions.Add(blevlDef);

                // Tag property
                var tagDef = new PropertyDefinition() { Name = "Tag" };
                tagDef.Description = "Node tag";
                tagDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                tagDef.DefaultData = "";
                psd.Definitions.Add(tagDef);

                // Node Label property
                var labelDef = new PropertyDefinition() { Name = "Label" };
                labelDef.Description = "Node label";
                labelDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                labelDef.DefaultData = "";
                psd.Definitions.Add(labelDef);

                // Node Material property
                var matDef = new PropertyDefinition() { Name = "Material" };
                matDef.Description = "Node material type";
                matDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                matDef.DefaultData = "";
                psd.Definitions.Add(matDef);

                // Node X coordinate (Easting) property
                var eastDef = new PropertyDefinition() { Name = "Easting" };
                eastDef.Description = "X-axis corrdinated";
                eastDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                eastDef.DefaultData = "";
                psd.Definitions.Add(eastDef);

                // Node Y coordinate (Northing) property
                var northDef = new PropertyDefinition() { Name = "Northing" };
                northDef.Description = "Y-axis coordinates";
                northDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                northDef.DefaultData = "";
                psd.Definitions.Add(northDef);

                // AddNewRecord files the definition under psdName. AddNewlyCreatedDBObject hands
                // it to the transaction, so disposing without Commit discards it.
                dict.AddNewRecord(psdName, psd);
                tr.AddNewlyCreatedDBObject(psd, true);
                tr.Commit();
                // The id is read after Commit, so the returned value refers to the stored
                // definition.
                id = psd.ObjectId;
            }
            return id;
        }

        /// <summary>
        /// Returns the id of the "SuPipes" definition, creating it with ten text properties on
        /// first use, the same way the SuNodes definition is built.
        /// </summary>
        private ObjectId GetOrCreatePPPropertySetDefinition(Database db)
        {
            ObjectId id = ObjectId.Null;
            string psdName = "SuPipes";
            var dict = new DictionaryPropertySetDefinitions(db);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                if (dict.Has(psdName, tr))
                {
                    id = dict.GetAt(psdName);
                    tr.Commit();
                    return id;
                }
                PropertySetDefinition psd = (PropertySetDefinition)dict.NewEntry();
                psd.Description = "My Custom Property Set Definition";

                // Filter for Solid3d (can be empty for all)
                bool onlyObjectsInDefinition = false;
                System.Collections.Specialized.StringCollection appliesToFilter = new System.Collections.Specialized.StringCollection();
                appliesToFilter.Add("Solid3d");
                psd.SetAppliesToFilter(appliesToFilter, onlyObjectsInDefinition);

                // Network property
                var networkDef = new PropertyDefinition() { Name = "Network" };
                networkDef.Description = "Network name";
                networkDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                networkDef.DefaultData = "";
                psd.Definitions.Add(networkDef);

                // Tag property
                var tagDef = new PropertyDefinition() { Name = "Tag" };
                tagDef.Description = "Pipe tag";
                tagDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                tagDef.DefaultData = "";
                psd.Definitions.Add(tagDef);

                // Pipe Label property
                var labelDef = new PropertyDefinition() { Name = "Label" };
                labelDef.Description = "Pipe Label";
                labelDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                labelDef.DefaultData = "";
                psd.Definitions.Add(labelDef);

                // Node Start ID property
                var startDef = new PropertyDefinition() { Name = "StartNode" };
                startDef.Description = "Start node ID of the pipe";
                startDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                startDef.DefaultData = "";
                psd.Definitions.Add(startDef);

                // Node End ID property
                var endDef = new PropertyDefinition() { Name = "EndNode" };
                endDef.Description = "End node ID of the pipe";
                endDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                endDef.DefaultData = "";
                psd.Definitions.Add(endDef);

                // Start Invert level property
                var invertStartDef = new PropertyDefinition() { Name = "StartInvert" };
                // Levels and sizes are stored as text, so callers pass them as strings and no
                // numeric check or unit conversion happens here.
                invertStartDef.Description = "Start invert level (m)";
                invertStartDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                invertStartDef.DefaultData = "";
                psd.Definitions.Add(invertStartDef);

                // End Invert level property
                var invertEndDef = new PropertyDefinition() { Name = "EndInvert" };
                invertEndDef.Description = "Stop invert level (m)";
                invertEndDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                invertEndDef.DefaultData = "";
                psd.Definitions.Add(invertEndDef);

                // Size property
                var sizeDef = new PropertyDefinition() { Name = "Size" };
                sizeDef.Description = "Diameter or Base X Height of pipe according to shape";
                sizeDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                sizeDef.DefaultData = "";
                psd.Definitions.Add(sizeDef);

                // Thickness property
                var thickDef = new PropertyDefinition() { Name = "Thickness" };
                thickDef.Description = "Thichkness of pipe";
                thickDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                thickDef.DefaultData = "";
                psd.Definitions.Add(thickDef);

                // Pipe Material property
                var matDef = new PropertyDefinition() { Name = "Material" };
                matDef.Description = "Pipe material type";
                matDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                matDef.DefaultData = "";
                psd.Definitions.Add(matDef);

                dict.AddNewRecord(psdName, psd);
                tr.AddNewlyCreatedDBObject(psd, true);
                tr.Commit();
                id = psd.ObjectId;
            }
            return id;
        }

        /// <summary>
        /// Writes one text value into the SuPipes set of dbObject. The definition is fetched or
        /// created and the set attached before anything is written. The value is written in a
        /// transaction of its own, which commits into the caller's outer transaction.
        /// </summary>
        private bool SetPPPropertySetProperty(ref DBObject dbObject, string textValue, string propName, Database db)
        {
            ObjectId psdId = GetOrCreatePPPropertySetDefinition(db);
            if (psdId == ObjectId.Null) return false;
            // This runs on every call, so one su:setppprop call makes ten attach-and-fetch passes
            // on the same solid before GetPropertySet returns the set's id.
            PropertyDataServices.AddPropertySet(dbObject, psdId);
            ObjectId psId = PropertyDataServices.GetPropertySet(dbObject, psdId);
            // This transaction is nested inside the caller's. Its changes become permanent only
            // when that outer transaction commits.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                PropertySet ps = (PropertySet)tr.GetObject(psId, OpenMode.ForWrite);
                // PropertyNameToId turns the property name into the set's internal id. propName
                // must match a Name added in GetOrCreatePPPropertySetDefinition.
                ps.SetAt(ps.PropertyNameToId(propName), textValue);
                tr.Commit();
            }
            return true;
        }

        /// <summary>
        /// Does the same as SetPPPropertySetProperty, but against the SuNodes definition.
        /// </summary>
        private bool SetNNPropertySetProperty(ref DBObject dbObject, string textValue, string propName, Database db)
        {
            ObjectId psdId = GetOrCreateNNPropertySetDefinition(db);
            if (psdId == ObjectId.Null) return false;
            PropertyDataServices.AddPropertySet(dbObject, psdId);
            ObjectId psId = PropertyDataServices.GetPropertySet(dbObject, psdId);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                PropertySet ps = (PropertySet)tr.GetObject(psId, OpenMode.ForWrite);
                ps.SetAt(ps.PropertyNameToId(propName), textValue);
                tr.Commit();
            }
            return true;
        }

        /// <summary>
        /// values[0] is the handle and values[1] to values[10] supply Network, Tag, Label,
        /// StartNode, EndNode, StartInvert, EndInvert, Size, Thickness and Material, in that order.
        /// Each is cast to string, so every argument must be a LISP string.
        /// </summary>
        [LispFunction("su:setppprop")]
        public void SuPipeSetProp(ResultBuffer args)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            TypedValue[] values = args.AsArray();

            string hand = (string)values[0].Value;
            // SuLib.HandEnt turns the handle string into the ObjectId that is opened below.
            ObjectId id = SuLib.HandEnt(hand);

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The cast requires the handle to name a Solid3d, matching the definition's
                // Solid3d filter. Opening it for write lets the helpers attach and fill the
                // property set inside this transaction.
                Solid3d pipe = (Solid3d)tr.GetObject(id, OpenMode.ForWrite);
                DBObject dbObj = pipe;

                // && short-circuits, so after the first false no later property is written. Values
                // already written stay in place.
                bool success =
                    SetPPPropertySetProperty(ref dbObj, (string)values[1].Value, "Network", db) &&
                    SetPPPropertySetProperty(ref dbObj, (string)values[2].Value, "Tag", db) &&
                    SetPPPropertySetProperty(ref dbObj, (string)values[3].Value, "Label", db) &&
                    SetPPPropertySetProperty(ref dbObj, (string)values[4].Value, "StartNode", db) &&
                    SetPPPropertySetProperty(ref dbObj, (string)values[5].Value, "EndNode", db) &&
                    SetPPPropertySetProperty(ref dbObj, (string)values[6].Value, "StartInvert", db) &&
                    SetPPPropertySetProperty(ref dbObj, (string)values[7].Value, "EndInvert", db) &&
                    SetPPPropertySetProperty(ref dbObj, (string)values[8].Value, "Size", db) &&
                    SetPPPropertySetProperty(ref dbObj, (string)values[9].Value, "Thickness", db) &&
                    SetPPPropertySetProperty(ref dbObj, (string)values[10].Value, "Material", db);

                if (!success)
                    ed.WriteMessage("\nFailed to add PropertySet to pipe: " + (string)values[3].Value);

                // Commit runs even after a failure, so any properties written before the failing
                // call are kept.
                tr.Commit();
            }
        }

        /// <summary>
        /// values[0] is the handle and values[1] to values[10] supply Network, NodeID, Tag, Label,
        /// CoverLevel, Size, BaseLevel, Material, Easting and Northing. This argument order differs
        /// from the definition's order, which is harmless because each write looks its property up
        /// by name.
        /// </summary>
        [LispFunction("su:setnnprop")]
        public void SuNodeSetProp(ResultBuffer args)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            TypedValue[] values = args.AsArray();

            string hand = (string)values[0].Value;
            // Resolves the handle in the same way as su:setppprop, and the object found must again
            // be a Solid3d.
            ObjectId id = SuLib.HandEnt(hand);

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Solid3d node = (Solid3d)tr.GetObject(id, OpenMode.ForWrite);
                DBObject dbObj = node;

                // Writes stop at the first false result, and everything before it is kept by the
                // Commit below.
                bool success =
                    SetNNPropertySetProperty(ref dbObj, (string)values[1].Value, "Network", db) &&
                    SetNNPropertySetProperty(ref dbObj, (string)values[2].Value, "NodeID", db) &&
                    SetNNPropertySetProperty(ref dbObj, (string)values[3].Value, "Tag", db) &&
                    SetNNPropertySetProperty(ref dbObj, (string)values[4].Value, "Label", db) &&
                    SetNNPropertySetProperty(ref dbObj, (string)values[5].Value, "CoverLevel", db) &&
                    SetNNPropertySetProperty(ref dbObj, (string)values[6].Value, "Size", db) &&
                    SetNNPropertySetProperty(ref dbObj, (string)values[7].Value, "BaseLevel", db) &&
                    SetNNPropertySetProperty(ref dbObj, (string)values[8].Value, "Material", db) &&
                    SetNNPropertySetProperty(ref dbObj, (string)values[9].Value, "Easting", db) &&
                    SetNNPropertySetProperty(ref dbObj, (string)values[10].Value, "Northing", db);

                if (!success)
                    ed.WriteMessage("\nFailed to add PropertySet to node: " + (string)values[2].Value);

                tr.Commit();
            }
        }

        /// <summary>
        /// Returns the id of the "SuCorridor" definition, creating it on first use with four text
        /// properties: Utility, Section, Width and Height.
        /// </summary>
        private ObjectId GetOrCreateMofPropertySetDefinition(Database db)
        {
            ObjectId id = ObjectId.Null;
            string psdName = "SuCorridor";
            var dict = new DictionaryPropertySetDefinitions(db);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // As with the other definitions, an existing SuCorridor is returned untouched,
                // even if its properties differ from those built below.
                if (dict.Has(psdName, tr))
                {
                    id = dict.GetAt(psdName);
                    tr.Commit();
                    return id;
                }
                PropertySetDefinition psd = (PropertySetDefinition)dict.NewEntry();
                psd.Description = "My Custom Property Set Definition";

                // Filter for Solid3d (can be empty for all)
                bool onlyObjectsInDefinition = false;
                System.Collections.Specialized.StringCollection appliesToFilter = new System.Collections.Specialized.StringCollection();
                appliesToFilter.Add("Solid3d");
                psd.SetAppliesToFilter(appliesToFilter, onlyObjectsInDefinition);

                // Utility property
                var utilDef = new PropertyDefinition() { Name = "Utility" };
                utilDef.Description = "Utility name";
                utilDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                utilDef.DefaultData = "";
                psd.Definitions.Add(utilDef);

                // Section property
                var secDef = new PropertyDefinition() { Name = "Section" };
                secDef.Description = "Section name (id)";
                secDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                secDef.DefaultData = "";
                psd.Definitions.Add(secDef);

                // Width property
                var wdthDef = new PropertyDefinition() { Name = "Width" };
                wdthDef.Description = "Corridor width";
                wdthDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                wdthDef.DefaultData = "";
                psd.Definitions.Add(wdthDef);

                // Height property
                var hghtDef = new PropertyDefinition() { Name = "Height" };
                hghtDef.Description = "Corridor height";
                hghtDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
                hghtDef.DefaultData = "";
                psd.Definitions.Add(hghtDef);

                dict.AddNewRecord(psdName, psd);
                tr.AddNewlyCreatedDBObject(psd, true);
                tr.Commit();
                id = psd.ObjectId;
            }
            return id;
        }

        /// <summary>
        /// Does the same as the SuPipes helper, but against the SuCorridor definition. The
        /// definition lookup, attach and fetch are repeated for each of the four writes.
        /// </summary>
        private bool SetMofPropertySetProperty(ref DBObject dbObject, string textValue, string propName, Database db)
        {
            ObjectId psdId = GetOrCreateMofPropertySetDefinition(db);
            if (psdId == ObjectId.Null) return false;
            PropertyDataServices.AddPropertySet(dbObject, psdId);
            ObjectId psId = PropertyDataServices.GetPropertySet(dbObject, psdId);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                PropertySet ps = (PropertySet)tr.GetObject(psId, OpenMode.ForWrite);
                ps.SetAt(ps.PropertyNameToId(propName), textValue);
                tr.Commit();
            }
            return true;
        }

        /// <summary>
        /// values[0] is the handle and values[1] to values[4] supply Utility, Section, Height and
        /// Width. Height comes before Width here, even though the definition adds Width first,
        /// because each value is matched to its property by name.
        /// </summary>
        [LispFunction("su:setmofprop")]
        public void SuMofSetProp(ResultBuffer args)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            TypedValue[] values = args.AsArray();

            string hand = (string)values[0].Value;
            ObjectId id = SuLib.HandEnt(hand);

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Solid3d node = (Solid3d)tr.GetObject(id, OpenMode.ForWrite);
                DBObject dbObj = node;

                // The first failed write skips the rest. For example, if the Section write returns
                // false, Height and Width are left at their empty defaults.
                bool success =
                    SetMofPropertySetProperty(ref dbObj, (string)values[1].Value, "Utility", db) &&
                    SetMofPropertySetProperty(ref dbObj, (string)values[2].Value, "Section", db) &&
                    SetMofPropertySetProperty(ref dbObj, (string)values[3].Value, "Height", db) &&
                    SetMofPropertySetProperty(ref dbObj, (string)values[4].Value, "Width", db);

                if (!success)
                    ed.WriteMessage("\nFailed to add PropertySet to node: " + (string)values[2].Value);

                // Commit runs whether or not every write succeeded, keeping whatever was written.
                tr.Commit();
            }
        }
    }
}
