using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;

namespace SmartLib
{
    /// <summary>
    /// LISP and command entry points that turn polylines and blocks carrying network xdata into
    /// Civil 3D pipes and structures, and that list parts lists and networks.
    /// </summary>
    public class SuGravity
    {
        /// <summary>
        /// Selects every lightweight polyline carrying xdata under the application name "P" plus
        /// the id. Returns null, not an empty set, when the selection fails or finds nothing.
        /// </summary>
        public static SelectionSet GetPipes(string sNetworkID)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            TypedValue[] filterlist =
            {
                    new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, ("P" + sNetworkID))  //not the actual NetName
            };

            SelectionFilter filter = new SelectionFilter(filterlist);
            PromptSelectionResult psr = ed.SelectAll(filter);

            if (psr.Status == PromptStatus.OK)
            {
                SelectionSet sset = psr.Value;
                ed.WriteMessage("\nfound " + sset.Count.ToString() + (" pipes"));
                return sset;
            }

            else
            {
                ed.WriteMessage("\nfound 0 pipes");
                return null;
            }
        }
        /// <summary>
        /// Selects every block reference carrying xdata under "N" plus the id. Returns null when
        /// nothing is found.
        /// </summary>
        public static SelectionSet GetNodes(string sNetworkID)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            TypedValue[] filterlist =
            {
                    new TypedValue((int)DxfCode.Start, "INSERT"),
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, ("N" + sNetworkID))  //not the actual NetName
            };

            SelectionFilter filter = new SelectionFilter(filterlist);
            PromptSelectionResult psr = ed.SelectAll(filter);

            if (psr.Status == PromptStatus.OK)
            {
                SelectionSet sset = psr.Value;
                ed.WriteMessage("\nfound " + sset.Count.ToString() + (" nodes"));
                return sset;
            }

            else
            {
                ed.WriteMessage("\nfound 0 nodes");
                return null;
            }
        }
        /// <summary>
        /// Returns the names of all pipe networks in the active drawing. The list is empty when
        /// there are none.
        /// </summary>
        public static List<string> GetNetworks()
        {
            CivilDocument civDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
            List<string> networklist = new List<string>();
            using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                ObjectIdCollection testobj = civDoc.GetPipeNetworkIds();
                if (!(testobj == null || testobj.Count < 1))
                {
                    foreach (ObjectId id in testobj)
                    {
                        Autodesk.Civil.DatabaseServices.Network lay = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Network;
                        networklist.Add(lay.Name);
                    }
                }
                tr.Commit();
                return networklist;
            }
        }
        /// <summary>
        /// Returns the first network whose name matches exactly, case included, or ObjectId.Null
        /// when there is no match or no network.
        /// </summary>
        public static ObjectId GetNetworkIdByName(string network)
        { 
            CivilDocument civDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;

            using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                ObjectIdCollection testobj = civDoc.GetPipeNetworkIds();
                if (testobj == null)
                {
                    return ObjectId.Null;
                }
                if (testobj.Count < 1)
                {
                    return ObjectId.Null;
                }
                ObjectId networkId = ObjectId.Null;
                foreach (ObjectId id in testobj)
                {
                    Autodesk.Civil.DatabaseServices.Network lay = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Network;
                    if (network == lay.Name)
                    {
                        networkId = id;
                        break;
                    }
                }
                tr.Commit();
                tr.Dispose();
                return networkId;
            }
        }

        /// <summary>
        /// With no arguments, returns the names of all parts lists. Otherwise the first argument
        /// names a parts list and the second selects pipe families when it is "Pipes" and structure
        /// families for any other value. Each family is written as "[name]", followed by its size
        /// names. Only the first list with that name is read. Any exception returns nil.
        /// </summary>
        [LispFunction("su_getplist")]
        public ResultBuffer SuGetPList(ResultBuffer args)
        {

            ResultBuffer rsbf = new ResultBuffer();
            string plname, duty;
            if (args == null)
            {
                plname = "*";
                duty = "";
            }
            else
            {
                TypedValue[] tvs = args.AsArray();
                plname = (string)tvs[0].Value;
                if (tvs.Length == 1)
                {
                    duty = "";
                }
                else
                {
                    duty = (string)tvs[1].Value;
                }
            }

            CivilDocument civDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;

            
            try
            {
                using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
                {
                    Autodesk.Civil.DatabaseServices.Styles.PartsListCollection myplset = civDoc.Styles.PartsListSet;

                    if (plname == "*")
                    {
                        foreach (ObjectId id in myplset)
                        {
                            Autodesk.Civil.DatabaseServices.Styles.PartsList MyPartsList = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.PartsList;
                            rsbf.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, MyPartsList.Name));
                        }
                    }
                    else
                    {
                        foreach (ObjectId id in myplset)
                        {
                            Autodesk.Civil.DatabaseServices.Styles.PartsList MyPartsList = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.PartsList;


                            if (MyPartsList.Name == plname)
                            {
                                ObjectIdCollection PartIds;
                                if (duty == "Pipes")
                                {
                                    PartIds = MyPartsList.GetPartFamilyIdsByDomain(Autodesk.Civil.DatabaseServices.DomainType.Pipe);
                                }

                                else
                                {
                                    PartIds = MyPartsList.GetPartFamilyIdsByDomain(Autodesk.Civil.DatabaseServices.DomainType.Structure);
                                }

                                for (int i = 0; i < PartIds.Count; i++)
                                {
                                    ObjectId pid = PartIds[i];
                                    Autodesk.Civil.DatabaseServices.Styles.PartFamily MyWorkingObject = tr.GetObject(pid, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.PartFamily;

                                    if (MyWorkingObject.Domain == Autodesk.Civil.DatabaseServices.DomainType.Pipe)
                                    {

                                        int wobpcount = MyWorkingObject.PartSizeCount;
                                        string wobname = MyWorkingObject.Name;
                                        rsbf.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "[" + wobname + "]"));

                                        for (int i2 = 0; i2 < wobpcount; i2++)
                                        {
                                            Autodesk.Civil.DatabaseServices.Styles.PartSize PartBaseObject = tr.GetObject(MyWorkingObject[i2], OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Styles.PartSize;

                                            rsbf.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, PartBaseObject.Name));

                                        }
                                    }

                                    else
                                    {
                                        int wobpcount = MyWorkingObject.PartSizeCount;
                                        string wobname = MyWorkingObject.Name;
                                        rsbf.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "[" + wobname + "]"));

                                        for (int i2 = 0; i2 < wobpcount; i2++)
                                        {
                                            Autodesk.Civil.DatabaseServices.Styles.PartSize PartBaseObject = tr.GetObject(MyWorkingObject[i2], OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Styles.PartSize;

                                            rsbf.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, PartBaseObject.Name));

                                        }
                                    }
                                }
                                break;
                            }


                        }
                    }

                    
                    tr.Commit();
                    tr.Dispose();
                }
                
            }
            catch { return null; }
            return rsbf;
        }

        [LispFunction("suToC3d")]

        public void SuToC3d(ResultBuffer args)
        {
            // Expects exactly five strings in this order: network id, network name, node label
            // choice, pipe description choice, pipe name choice. A non-string argument throws on
            // the casts below, before the try.
            if (args == null) throw new System.ArgumentException("Requires five arguments");

            TypedValue[] aargs = args.AsArray();
            if (!(aargs.Length == 5)) throw new System.ArgumentException("Wrong number of arguments");

            string sNetworkID = (string)aargs[0].Value;
            string sNetworkName = (string)aargs[1].Value;
            string sNlabel = (string)aargs[2].Value;
            string sNetworkLabelstyle = (string)aargs[3].Value;
            string sPipeLabelStyle = (string)aargs[4].Value;

            bool emptyLevelFound = false;

            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            CivilDocument civDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
            try
            {
                using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
                {
                    // Looks the network up by exact name and creates it when no match exists.
                    // Create takes the name by ref and may change it.
                    ObjectId networkId = GetNetworkIdByName(sNetworkName);

                    if (networkId == ObjectId.Null)
                    {
                        ed.WriteMessage("\nCreating network {0}", sNetworkName);
                        networkId = Autodesk.Civil.DatabaseServices.Network.Create(Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument, ref sNetworkName);
                    }
                    else
                    {
                        ed.WriteMessage("\nAdding to existing network : {0}", sNetworkName);
                    }
                    SelectionSet pipeselection = GetPipes(sNetworkID);
                    SelectionSet nodeselection = GetNodes(sNetworkID);
                    // GetPipes and GetNodes return null when nothing matches, so a null selection
                    // becomes an empty collection here.
                    ObjectIdCollection pipeIds = new ObjectIdCollection(pipeselection?.GetObjectIds() ?? new ObjectId[0]);
                    ObjectIdCollection nodeIds = new ObjectIdCollection(nodeselection?.GetObjectIds() ?? new ObjectId[0]);


                    Autodesk.Civil.DatabaseServices.Styles.PartsListCollection myplset = civDoc.Styles.PartsListSet;

                    Autodesk.AutoCAD.Runtime.ProgressMeter pmeter = new Autodesk.AutoCAD.Runtime.ProgressMeter();
                    pmeter.Start("Done so far");
                    // One meter step is counted for each node and each pipe polyline.
                    pmeter.SetLimit(pipeIds.Count + nodeIds.Count);

                    Autodesk.Civil.DatabaseServices.Network Mynetwork = tr.GetObject(networkId,OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Network;

                    if (Mynetwork == null)
                    {
                        ed.WriteMessage("\nError: Can't create the network {0}\n", sNetworkName);
                        pmeter.Stop();
                        return;
                    }

                    ObjectIdCollection sysnwks = civDoc.GetPipeNetworkIds();
                    if (sysnwks == null)
                    {

                        ed.WriteMessage(" .... Oops can't create it\n", sNetworkName);
                        return;

                    }

                    Dictionary<string, ObjectId> nodedictionary = new Dictionary<string, ObjectId>();
                    List<string> problemNodes = new List<string>();

                    ed.WriteMessage("\nProcessing Nodes..");
                    foreach (ObjectId id in nodeIds)
                    {

                        pmeter.MeterProgress();
                        BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        ResultBuffer nodedata = br.GetXDataForApplication("N" + sNetworkID);
                        TypedValue[] label_data = nodedata.AsArray();

                        Dictionary<string, string> datadictionary = new Dictionary<string, string>();

                        foreach (TypedValue tv in label_data)
                        {
                            switch ((DxfCode)tv.TypeCode)
                            {
                                case DxfCode.ExtendedDataAsciiString:
                                    string kandv = (string)tv.Value;
                                    // Each xdata string must hold a three-letter key, one
                                    // separator character at index 3, then the value. A string
                                    // shorter than four characters throws here, and so does a
                                    // repeated key on Add. This parsing sits outside the per-node
                                    // try, so the error reaches the outer catch and the
                                    // transaction is disposed without commit, discarding every
                                    // part added so far.
                                    string key = kandv.Substring(0, 3);
                                    string val = kandv.Substring(4);
                                    datadictionary.Add(key, val);
                                    break;

                            }
                        }
                        string sFullFamPath = "";
                        string spFamily, spSize, spCVL, spNID, spLBL, spTAG;
                        if (!datadictionary.TryGetValue("FAM", out spFamily)) spFamily = "";
                        if (!datadictionary.TryGetValue("SZE", out spSize)) spSize = "";
                        if (!datadictionary.TryGetValue("CVL", out spCVL)) spCVL = "";
                        if (!datadictionary.TryGetValue("NID", out spNID)) spNID = "";
                        if (!datadictionary.TryGetValue("LBL", out spLBL)) spLBL = "";
                        if (!datadictionary.TryGetValue("TAG", out spTAG)) spTAG = "";

                        // A missing cover level becomes 0, and the flag is reported once after all
                        // nodes are processed.
                        if (spCVL=="")
                        {
                            spCVL = "0";
                            emptyLevelFound = true;
                        }


                        // A FAM value of the form "list;[family]" holds the parts list name before
                        // the first ';' and the family after it. For example "PL;[Fam]" gives
                        // sFullFamPath "PL" and family "Fam". Without a ';' the parts list name
                        // stays empty.
                        if (!(spFamily.IndexOf(";")==-1))
                        {
                            sFullFamPath= spFamily.Substring(0, spFamily.IndexOf(';'));
                            spFamily = spFamily.Substring(spFamily.IndexOf(';') + 1);
                            
 
                        }
                        // Strips the brackets that su_getplist puts around family names, so a name
                        // copied from that list matches partsList[spFamily].
                        spFamily = spFamily.TrimEnd(']').TrimStart('[');

                        // Nodes with no family or the "Null Structure" family create no structure.
                        // Pipes that point at them stay unconnected at that end.
                        if (spFamily != "" & spFamily != "Null Structure")
                        {
                            // This conversion runs before the per-node try, so a non-numeric cover
                            // level aborts the whole run rather than just this node.
                            double structureCVL = Convert.ToDouble(spCVL);
                            // The structure is placed at the block's XY position, with the cover
                            // level as Z.
                            Point3d structureLocation = new Point3d(br.Position.X, br.Position.Y, structureCVL); 

                            ObjectId sizeId = ObjectId.Null;

                            try
                            {
                                ObjectId sFullPathID = myplset[sFullFamPath];
                                Autodesk.Civil.DatabaseServices.Styles.PartsList partsList = tr.GetObject(sFullPathID, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.PartsList;
                            
                                ObjectId famId = partsList[spFamily];

                                Autodesk.Civil.DatabaseServices.Styles.PartFamily partFamily = tr.GetObject(famId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.PartFamily;
                                sizeId = partFamily[spSize];

                                ObjectId sid = ObjectId.Null;

                                Mynetwork.AddStructure(famId, sizeId, structureLocation, 0, ref sid, false);

                                // The key is the block reference handle string. Pipes find their
                                // end structures by matching their STA and END xdata values
                                // against these keys. Nodes that fail or are skipped never get an
                                // entry.
                                nodedictionary.Add(id.Handle.ToString(), sid);

                                Autodesk.Civil.DatabaseServices.Part node = tr.GetObject(sid, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Part;
                                if (spNID != "")
                                {
                                    // The description is set only when the node has an NID. "0"
                                    // uses TAG, "1" uses LBL, and other values leave it unchanged.
                                    switch (sNlabel)
                                    {
                                        case "0": node.Description = spTAG; break;
                                        case "1": node.Description = spLBL; break;
                                    }
                                    // Replaces '/', ';', ',' and '\' with '-', so "A/1;2" becomes
                                    // "A-1-2". The same mapping is applied to pipe names.
                                    if (spNID.Contains("/") | spNID.Contains(";") | spNID.Contains(",") | spNID.Contains(@"\"))
                                    { node.Name = spNID.Replace("/", @"-").Replace(";", @"-").Replace(",", @"-").Replace(@"\", @"-"); }
                                    else
                                    { node.Name = spNID; }
                                }
                            }
                            catch (System.Exception ex)
                            {
                                // The node is recorded by handle with the error text and skipped.
                                // Later nodes are still processed.
                                problemNodes.Add(id.Handle + " (" + ex.Message + ")");
                            }
                        }
                    }

                    if (problemNodes.Count > 0) ed.WriteMessage("\nProblem nodes: {0} ", string.Join(", ", problemNodes));
                    if (emptyLevelFound) { ed.WriteMessage("...Done but some nodes have no Cover Levels! 0 level used."); }
                    else { ed.WriteMessage("...Done:"); }
                    ed.WriteMessage("\nProcessing Pipes..");

                    foreach (ObjectId id in pipeIds)
                    {
                        pmeter.MeterProgress();
                        Polyline polyline = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                        ResultBuffer linedata = polyline.GetXDataForApplication("P" + sNetworkID);

                        TypedValue[] label_data = linedata.AsArray();

                        Dictionary<string, string> datadictionary = new Dictionary<string, string>();

                        foreach (TypedValue tv in label_data)
                        {
                            switch ((DxfCode)tv.TypeCode)
                            {
                                case DxfCode.ExtendedDataAsciiString:
                                    string kandv = (string)tv.Value;
                                    // Same key/value layout as the node xdata. A malformed or
                                    // duplicated entry also escapes the per-pipe try and ends the
                                    // whole run uncommitted.
                                    string key = kandv.Substring(0, 3);
                                    string val = kandv.Substring(4);
                                    datadictionary.Add(key, val);
                                    break;

                            }
                        }
                        string sFullFamPath = "";
                        string spFamily, spSize, spLBL, spTAG;
                        string pipename="";
                        if (!datadictionary.TryGetValue("FAM", out spFamily)) spFamily = "";
                        if (!datadictionary.TryGetValue("SZE", out spSize)) spSize = "";
                        if (!datadictionary.TryGetValue("LBL", out spLBL)) spLBL = "";
                        if (!datadictionary.TryGetValue("TAG", out spTAG)) spTAG = "";

                        switch (sPipeLabelStyle)

                        {   case "0": pipename = spTAG;break; 
                            case "1": pipename = spLBL; break; 
                        }
                        if (pipename.Contains("/") | pipename.Contains(";") | pipename.Contains(",") |pipename.Contains(@"\"))
                        { pipename = pipename.Replace("/", @"-").Replace(";", @"-").Replace(",", @"-").Replace(@"\", @"-"); }



                        if (!(spFamily.IndexOf(";")==-1))

                        {
                            sFullFamPath = spFamily.Substring(0, spFamily.IndexOf(';'));
                            spFamily = spFamily.Substring(spFamily.IndexOf(';') + 1);


                        }
                        
                        spFamily = spFamily.TrimEnd(']').TrimStart('[');

                        ObjectId pipepartId = ObjectId.Null;

                        try
                        {

                            ObjectId sFullPathID = myplset[sFullFamPath];
                            Autodesk.Civil.DatabaseServices.Styles.PartsList partsList = tr.GetObject(sFullPathID, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.PartsList;
                            
                            ObjectId famId = partsList[spFamily];

                            Autodesk.Civil.DatabaseServices.Styles.PartFamily partFamily = tr.GetObject(famId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.PartFamily;

                            pipepartId = partFamily[spSize];
                            Autodesk.Civil.DatabaseServices.Styles.PartSize pipesize = tr.GetObject(pipepartId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.PartSize;

                            Autodesk.Civil.DatabaseServices.PartDataRecord myrec = pipesize.SizeDataRecord;
                            Autodesk.Civil.DatabaseServices.PartDataField MyField;

                            // The Height field is tried first. Only if that lookup throws does the
                            // width or diameter field give the size.
                            try
                            {
                                MyField = myrec.GetDataFieldBy(Autodesk.Civil.DatabaseServices.PartContextType.Height);
                            }
                            catch
                            {
                                MyField = myrec.GetDataFieldBy(Autodesk.Civil.DatabaseServices.PartContextType.WidthOrDiameter);
                            }

                            double pipeDia = (double)MyField.Value; 

                            // Each invert level is raised by pipeDia × 0.0005, for example 0.15
                            // for a value of 300. IL1 or IL2 missing from the xdata throws
                            // KeyNotFoundException, which the per-pipe catch reports.
                            double pipeIL1 = Convert.ToDouble(datadictionary["IL1"]) + (pipeDia * 0.0005);
                            double pipeIL2 = Convert.ToDouble(datadictionary["IL2"]) + (pipeDia * 0.0005);
                            // For a polyline, EndParam counts the segments, and each whole
                            // parameter step from js to js+1 becomes one network pipe.
                            double numberOfSections = polyline.EndParam;



                            for (int js = 0; js < numberOfSections; js++)
                            {
                                double plinelength = polyline.Length;
                                // The slope spans the whole polyline length, so levels are
                                // interpolated linearly along the distance from the start. For
                                // example, IL1 10, IL2 9 and length 100 give slope -0.01, and a
                                // vertex at distance 40 gets level 9.6.
                                double slope = (pipeIL2 - pipeIL1) / plinelength;

                                double sPipeIL = (polyline.GetDistanceAtParameter(js) * slope) + pipeIL1;
                                double ePipeIL = (polyline.GetDistanceAtParameter(js + 1) * slope) + pipeIL1;
                                double mPipeIL = (polyline.GetDistanceAtParameter(js + 0.5) * slope) + pipeIL1;

                                Point3d sPoint = polyline.GetPointAtParameter(js);
                                Point3d ePoint = polyline.GetPointAtParameter((js + 1));
                                // The point at half a parameter step lies on the segment, giving
                                // the third point that defines the arc.
                                Point3d mPoint = polyline.GetPointAtParameter(js + 0.5);
                                double bulge = polyline.GetBulgeAt(js);

                                Point3d newStart = new Point3d(sPoint.X, sPoint.Y, sPipeIL);
                                Point3d newEnd = new Point3d(ePoint.X, ePoint.Y, ePipeIL);
                                Point3d newMid = new Point3d(mPoint.X, mPoint.Y, mPipeIL);


                                // A negative bulge marks a clockwise segment and is passed to
                                // AddCurvePipe as the flip flag.
                                bool flip = (bulge < 0.0);
                                ObjectId newPipeId = ObjectId.Null;

                                if (!(bulge == 0.0))
                                {
                                    CircularArc3d Marc = new CircularArc3d(newStart, newMid, newEnd);
                                    Mynetwork.AddCurvePipe(famId, pipepartId, Marc, flip, ref newPipeId, false);
                                }
                                else
                                {
                                    LineSegment3d MSegment = new LineSegment3d(newStart, newEnd);
                                    Mynetwork.AddLinePipe(famId, pipepartId, MSegment, ref newPipeId, false);
                                }

                                Autodesk.Civil.DatabaseServices.Pipe pipe = tr.GetObject(newPipeId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Pipe;
                                // Failures while naming, describing or connecting are swallowed
                                // here. The pipe segment already added stays in the network.
                                try
                                {
                                    ObjectId startnodeId = nodedictionary.GetValueOrDefault(datadictionary.GetValueOrDefault("STA", ""));
                                    ObjectId endnodeId = nodedictionary.GetValueOrDefault(datadictionary.GetValueOrDefault("END", ""));

                                    // The fourth LISP argument picks the pipe description and the
                                    // fifth picks the pipe name: "0" uses TAG, "1" uses LBL, and
                                    // any other value leaves the property unset.
                                    switch (sNetworkLabelstyle)

                                    {
                                        case "0": pipe.Description = spTAG; break;
                                        case "1": pipe.Description = spLBL; break;
                                    }

                                    if (pipename !="")

                                    {
                                        // The first segment keeps the plain name and later ones
                                        // get the segment index, for example "P1", "P1-1", "P1-2".
                                        if (js == 0) 
                                        {
                                            pipe.Name = pipename;
                                           
                                        }
                                        else 
                                        { 
                                            pipe.Name = pipename + "-" + js.ToString(); 
                                        }
                                    }


                                    
                                    // Only the first segment can attach to the start structure and
                                    // only the last to the end structure. Joints between segments
                                    // of one polyline are not connected to anything. The
                                    // unconnected warning is written once per polyline.
                                    if (js == 0 && (startnodeId == ObjectId.Null || endnodeId == ObjectId.Null)) ed.WriteMessage("\nPipe {0}: node not found, left unconnected", polyline.Handle);
                                    if (js == 0 && startnodeId != ObjectId.Null) pipe.ConnectToStructure(Autodesk.Civil.DatabaseServices.ConnectorPositionType.Start, startnodeId,false );
                                    if (js == numberOfSections - 1 && endnodeId != ObjectId.Null) pipe.ConnectToStructure(Autodesk.Civil.DatabaseServices.ConnectorPositionType.End, endnodeId,false);
                                }
                                catch
                                {

                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            ed.WriteMessage("\nProblem with pipe {0}: {1}", polyline.Handle, ex.Message);
                        }
                    }

                    
                    ed.WriteMessage("...Done.");
                    pmeter.Stop();
                    tr.Commit();
                    tr.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nError: {0}", ex.Message);
            }
            // Runs after both the normal path and the failing path. Any error from Stop is
            // ignored.
            try
            {
                Autodesk.AutoCAD.Runtime.ProgressMeter pmeter = new Autodesk.AutoCAD.Runtime.ProgressMeter();
                pmeter.Stop();
            }
            catch { }



        }

        /// <summary>
        /// Returns the network names as strings, or nil when the drawing has none.
        /// </summary>
        [LispFunction("su_getc3dnwks")]
        public ResultBuffer GetC3dNetworks(ResultBuffer args)
        {
            ResultBuffer rsbf = new ResultBuffer();
            
                
            List<string> networks = GetNetworks();
              
            
            if (networks.Count > 0)
            {

                foreach (string nwk in networks)
                {
                    rsbf.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, nwk));
                }
                return rsbf;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Prints every part data field, by description and value, for one picked pipe or
        /// structure.
        /// </summary>
        [CommandMethod("w3x")]
        public static void ShowPartData()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            PromptEntityOptions peo = new PromptEntityOptions("\nSelect network part: ");
            peo.SetRejectMessage("\nOnly network parts");            
            peo.AddAllowedClass(typeof(Autodesk.Civil.DatabaseServices.Part), false);
            PromptEntityResult per = ed.GetEntity(peo);

            if (per.Status != PromptStatus.OK) return;

            ObjectId netObjId = per.ObjectId;

            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                Autodesk.Civil.DatabaseServices.Part netobj = trans.GetObject(netObjId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Part;
                Autodesk.Civil.DatabaseServices.PartDataField[] dataFields = netobj.PartData.GetAllDataFields();
                foreach (Autodesk.Civil.DatabaseServices.PartDataField dataField in dataFields)
                {
                    ed.WriteMessage("\n{0}: {1}", dataField.Description, dataField.Value);
                } 
                trans.Commit();
                trans.Dispose();
            }

        }


        public SuGravity() 
        { 
        }
    }
}
