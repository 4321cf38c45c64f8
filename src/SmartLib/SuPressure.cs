/*
 * Exposes Civil 3D pressure-network data to AutoLISP and builds pressure networks from drawing
 * polylines and block references that carry xdata. The Lisp-callable methods return flat or nested
 * ResultBuffers: style names, part-list families with their sizes, network names, or per-part data
 * for one network. SuToPressC3d first reads each polyline's "P"-prefixed xdata, looks up a size
 * through SuGetPressurePartSze, and creates either pipes or a pipe run. While doing so it records
 * which node value each new pipe end belongs to. It then reads "N"-prefixed xdata on block
 * references to add fittings or appurtenances and connect them through ConnectToPipe or
 * ConnectThe3rd, so the pipe pass must run before the node pass. The class has no fields; data
 * between steps travels only in local lists and ObjectIds.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using System;
using System.Collections.Generic;
using System.Linq;

using Exception = Autodesk.AutoCAD.Runtime.Exception;
using Math = System.Math;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace SmartLib
{
    /// <summary>
    /// Methods tagged with LispFunction are the entry points AutoLISP calls; the rest are helpers
    /// they share. Most methods start their own transaction on the active document's database
    /// rather than receiving one.
    /// </summary>
    public class SuPressure
    {
        /// <summary>
        /// Returns the names of all pressure fitting, appurtenance and pipe styles in one flat list
        /// of strings. Each group is preceded by a marker string, so the Lisp side splits on
        /// "&gt;Fittn&gt;", "&gt;Appur&gt;" and "&gt;Pipes&gt;". For example, one fitting style and
        /// two pipe styles yield ("&gt;Fittn&gt;" F1 "&gt;Appur&gt;" "&gt;Pipes&gt;" P1 P2). The
        /// args buffer is ignored.
        /// </summary>
        [LispFunction("su_getPStylist")]
        public ResultBuffer SuGetPPStyList(ResultBuffer args)
        {

            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var cd = CivilApplication.ActiveDocument;
            var rb = new ResultBuffer();

            // The three style collections are fetched before the transaction starts; only
            // ObjectIds are held here, and each one is opened for reading inside the loops below.
            var fittingStyles = cd.Styles.GetPressureFittingStyles();
            var appurtenanceStyles = cd.Styles.GetPressureAppurtenanceStyles();
            var pipeStyles = cd.Styles.GetPressurePipeStyles();

            // Nothing is written, so the transaction is never committed and simply ends when it is
            // disposed.
            using (Transaction trx = db.TransactionManager.StartTransaction())
            {
                try
                {
                    rb.Add(new TypedValue((int)LispDataType.Text, ">Fittn>"));
                    foreach (ObjectId id in fittingStyles)
                    {
                        // The as-cast yields null for an object that is not a StyleBase; reading
                        // Name then throws, and the catch below stops the listing with whatever
                        // was already added.
                        StyleBase sb = trx.GetObject(id, OpenMode.ForRead) as StyleBase;
                        rb.Add(new TypedValue((int)LispDataType.Text, sb.Name));
                    }

                    rb.Add(new TypedValue((int)LispDataType.Text, ">Appur>"));
                    foreach (ObjectId id in appurtenanceStyles)
                    {
                        StyleBase sb = trx.GetObject(id, OpenMode.ForRead) as StyleBase;
                        rb.Add(new TypedValue((int)LispDataType.Text, sb.Name));
                    }

                    rb.Add(new TypedValue((int)LispDataType.Text, ">Pipes>"));
                    foreach (ObjectId id in pipeStyles)
                    {
                        StyleBase sb = trx.GetObject(id, OpenMode.ForRead) as StyleBase;
                        rb.Add(new TypedValue((int)LispDataType.Text, sb.Name));
                    }

                }
                catch
                {
                    // Nothing to do here
                }
            }

            // Because the catch swallows errors, a failure part-way returns a partial list,
            // possibly holding only markers, and the caller cannot tell it from a complete one.
            return rb;
        }

        /// <summary>
        /// <para>Used to retreive a list of part families or sizes found in a pressure part list</para>
        /// <para>This function has two optional arguments, the first one is the name of the pressure part list to retreive the info from, as a string</para>
        ///<para>if no argument is passed then a "*" is first assumed and the general list of part lists will be retrieved</para>
        ///<para>from there find your users PList and send it BACK into the function</para>  
        ///<para>The second, optional, argument specifies the types of pressure parts we are trying to get, it can be any of the following : "Fittings", "Pipes" or "Appurtenances"</para>
        /// <para>if not set the function defaults to "Appurtenances"</para>
        /// <para>For each family found, its alias is returned in brackets followed by its sizes</para>
        /// <para>This function returns a list of suitable values to a calling Lisp Function</para>
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        [LispFunction("su_getPPartList")]
        public ResultBuffer SuGetPPList(ResultBuffer args)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;
            var cd = CivilApplication.ActiveDocument;
            var rb = new ResultBuffer();
            string strPP, domain;

            // Called with no arguments, the function lists part-list names (the "*" case) and
            // leaves the domain empty.
            if (args == null)
            {
                strPP = "*";
                domain = "";
            }
            else
            {
                // The first argument is cast straight to string, so a non-text value throws here,
                // outside the try block, and reaches the Lisp caller as an error. The second
                // argument is optional, and any further ones are ignored.
                var values = args.AsArray();
                strPP = (string)values[0].Value;
                // For example, ("MainList" "Fittings") lists the fitting families of the part list
                // MainList, while ("MainList") alone lists its appurtenance families.
                domain = values.Length == 1 ? "" : (string)values[1].Value;
            }

            try
            {

                // All part lists of the drawing are scanned. The "*" name is a sentinel meaning
                // list names only, so a part list literally called "*" cannot be queried for its
                // families.
                var PPs = cd.Styles.GetPressurePartLists();

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    if (strPP == "*")
                    {
                        foreach (ObjectId oPl in PPs)
                        {
                            PressurePartList tList = tr.GetObject(oPl, OpenMode.ForRead) as PressurePartList;
                            rb.Add(new TypedValue((int)LispDataType.Text, tList.Name));
                        }
                    }
                    else
                    {
                        foreach (ObjectId oPl in PPs)
                        {

                            var tPartList = tr.GetObject(oPl, OpenMode.ForRead) as PressurePartList;
                            // Names are compared exactly and case-sensitively. The loop does not
                            // stop on a match, so every part list with that name contributes its
                            // families in turn.
                            if (tPartList.Name == strPP)
                            {
                                //found it 

                                List<PressurePartType> ptList;
                                // The domain text is upper-cased before comparing, so "pipes",
                                // "Pipes" and "PIPES" all select pipes. An empty or unrecognised
                                // domain falls through to appurtenances.
                                if (domain.ToUpper() == "PIPES")
                                    ptList = tPartList.GetPartTypes(PressurePartDomainType.Pipe);
                                else if (domain.ToUpper() == "FITTINGS")
                                    ptList = tPartList.GetPartTypes(PressurePartDomainType.Fitting);
                                else
                                    ptList = tPartList.GetPartTypes(PressurePartDomainType.Appurtenance);

                                if (ptList.Count > 0)
                                {
                                    foreach (var pt in ptList)
                                    {
                                        // Each part type's alias is read from its first size and
                                        // emitted in square brackets, followed by all of its
                                        // sizes. Two families give a list like ("[A]" "s1" "s2"
                                        // "[B]" "s3"), so the caller groups sizes under the most
                                        // recent bracketed entry. A part type with no sizes makes
                                        // the [0] index throw, and the outer catch keeps only what
                                        // was already added.
                                        var tmpStr = tPartList.GetParts(pt)[0].GetProperty(PressurePartContextType.Alias);
                                        rb.Add(new TypedValue((int)LispDataType.Text, ("[" + tmpStr + "]")));

                                        var tmpSTyles = tPartList.GetParts(pt);
                                        foreach (var tSty in tmpSTyles)
                                        {
                                            rb.Add(new TypedValue((int)LispDataType.Text, (tSty.GetProperty(PressurePartContextType.Size))));
                                        }
                                    }
                                }
                            }
                        }
                    }

                }
            }
            catch
            {
            }

            // An empty buffer is turned into null so that Lisp receives nil. This happens both
            // when nothing matched and when an early error was swallowed.
            if (rb.AsArray().Length == 0) return null;
            return rb;
        }

        /// <summary>
        /// returns the first pressure network with a certain name
        /// this function will return ObjectId.Null if it cannot find
        /// the pressure network you are looking for
        /// </summary>
        /// <param name="network"></param>
        /// <returns></returns>
        public static ObjectId GetPressureNwkIdByName(string network)
        {
            // The objects are only read, so this transaction is disposed without a commit.
            using (Transaction trx = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                ObjectIdCollection ids = CivilApplication.ActiveDocument.GetPressurePipeNetworkIds();
                ObjectId outId = ObjectId.Null;
                // Networks are scanned in the order the drawing returns them, and the loop stops
                // at the first whose Name matches exactly, case included. With no networks or no
                // match, ObjectId.Null comes back, which SuToPressC3d checks to decide whether to
                // create the network.
                if (ids != null && ids.Count >= 1)
                    foreach (ObjectId id in ids) // For each network
                    {
                        PressurePipeNetwork pNetwork = trx.GetObject(id, OpenMode.ForRead) as PressurePipeNetwork;
                        if (network == pNetwork.Name)
                        {
                            outId = id;
                            break;
                        }
                    }
                return outId;
            }
        }

        /// <summary>
        /// returns a list of pressure network names in the active drawing
        /// </summary>
        /// <returns></returns>
        public static List<string> GetPNetworks()
        {
            // Names come back in the order GetPressurePipeNetworkIds yields them. When the drawing
            // has no networks the result is an empty list, not null.
            List<string> pNetworks = new List<string>();

            using (Transaction trx = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                ObjectIdCollection ids = CivilApplication.ActiveDocument.GetPressurePipeNetworkIds();

                if (!(ids == null || ids.Count < 1))
                    foreach (ObjectId id in ids) // For each network
                    {
                        PressurePipeNetwork pNetwork = trx.GetObject(id, OpenMode.ForRead) as PressurePipeNetwork;
                        pNetworks.Add(pNetwork.Name);
                    }

                // The commit changes nothing, since the networks were only read.
                trx.Commit();
                return pNetworks;
            }
        }

        /// <summary>
        /// returns a list Pressure Nmrk name strings currrently in the Drawing,  with no argument..
        /// </summary>
        /// <remarks>Call with the optional Name argument returns data about pipes, 
        /// appurtenances and fittings for that network. </remarks>
        /// <param name="args">--> optional network name.</param>
        /// <returns>returns a list of pressure network names in the active drawing.</returns>
        [LispFunction("su_getC3dPNwks")]
        public static ResultBuffer GetPressureNetworks(ResultBuffer args)
        {
            // With no argument this acts as a name listing. With exactly one text argument it
            // returns three nested lists describing that network's pipes, appurtenances and
            // fittings.
            var ret = new ResultBuffer();

            if (args == null)
            {
                List<string> pNetworks = GetPNetworks();
                // A drawing without networks yields null rather than an empty buffer, so Lisp
                // receives nil.
                if (pNetworks.Count > 0)
                {
                    foreach (string pNetwork in pNetworks)
                    {
                        ret.Add(new TypedValue((int)LispDataType.Text, pNetwork));
                    }
                    return ret;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                var args2 = args.AsArray();
                // A non-null buffer with zero or several items is rejected with an
                // ArgumentException before the drawing is touched.
                if (args2.Length != 1)
                    throw new ArgumentException("Wrong number of arguments");

                // The single argument is cast to string, so a non-text value throws before the try
                // block is entered.
                string myPNwName = (string)args2[0].Value;
                Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

                try
                {
                    using (Transaction tr2 = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
                    {

                        // For an unknown name the helper returns ObjectId.Null, which is passed
                        // straight to GetObject without a check. The helper opens its own
                        // transaction while tr2 is active.
                        PressurePipeNetwork cNetwork = tr2.GetObject(GetPressureNwkIdByName(myPNwName), OpenMode.ForRead) as PressurePipeNetwork;

                        // Pipe section
                        ObjectIdCollection ids = cNetwork.GetPipeIds();
                        // The result is shaped as (("pipes" (part...) ...) ("appurtenances" ...)
                        // ("fittings" ...)). Each part is its own sub-list of alternating key
                        // strings and values, for example ("name" "P-1" "n1" "F-3" "n2" "*" "p1x"
                        // 100.0 ...).
                        ret.Add(new TypedValue((int)LispDataType.ListBegin, ""));
                        ret.Add(new TypedValue((int)LispDataType.Text, ("pipes")));
                        foreach (ObjectId id in ids)
                        {
                            PressurePipe pPipe = tr2.GetObject(id, OpenMode.ForRead) as PressurePipe;
                            ret.Add(new TypedValue((int)LispDataType.ListBegin, ""));

                            ObjectId nstaPid = pPipe.StartPartId;
                            ObjectId nenPid = pPipe.EndPartId;

                            // A pipe end with no connected part reports "*" in place of a part
                            // name.
                            string nstaNm = "";
                            if (nstaPid != ObjectId.Null)
                            {
                                PressurePart sTstart = tr2.GetObject(nstaPid, OpenMode.ForRead) as PressurePart;
                                nstaNm = sTstart.Name;
                            }
                            else
                            {
                                nstaNm = "*";
                            }

                            string nendNm = "";
                            if (nenPid != ObjectId.Null)
                            {
                                PressurePart sTend = tr2.GetObject(nenPid, OpenMode.ForRead) as PressurePart;
                                nendNm = sTend.Name;
                            }
                            else
                            {
                                nendNm = "*";
                            }

                            ret.Add(new TypedValue((int)LispDataType.Text, ("name")));
                            ret.Add(new TypedValue((int)LispDataType.Text, (pPipe.Name)));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("n1")));
                            ret.Add(new TypedValue((int)LispDataType.Text, (nstaNm)));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("n2")));
                            ret.Add(new TypedValue((int)LispDataType.Text, (nendNm)));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("p1x")));
                            ret.Add(new TypedValue((int)LispDataType.Double, pPipe.StartPoint.X));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("p1y")));
                            ret.Add(new TypedValue((int)LispDataType.Double, pPipe.StartPoint.Y));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("p2x")));
                            ret.Add(new TypedValue((int)LispDataType.Double, pPipe.EndPoint.X));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("p2y")));
                            ret.Add(new TypedValue((int)LispDataType.Double, pPipe.EndPoint.Y));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("il1")));
                            // Invert levels are derived as each end elevation minus half the inner
                            // diameter: a start elevation of 10.0 and an inner diameter of 0.3
                            // give il1 = 10.0 - 0.15 = 9.85. Only the X and Y of the end points
                            // are exported; heights travel through il1 and il2.
                            ret.Add(new TypedValue((int)LispDataType.Double, (pPipe.StartElevation - (pPipe.InnerDiameter * .5))));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("il2")));
                            ret.Add(new TypedValue((int)LispDataType.Double, (pPipe.EndElevation - (pPipe.InnerDiameter * .5))));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("bulge")));
                            // Bulge, inner diameter and wall thickness are passed on unchanged,
                            // and desc carries the part description.
                            ret.Add(new TypedValue((int)LispDataType.Double, pPipe.Bulge));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("india")));
                            ret.Add(new TypedValue((int)LispDataType.Double, pPipe.InnerDiameter));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("thk")));
                            ret.Add(new TypedValue((int)LispDataType.Double, pPipe.WallThickness));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("desc")));
                            ret.Add(new TypedValue((int)LispDataType.Text, pPipe.PartDescription));
                            ret.Add(new TypedValue((int)LispDataType.ListEnd, ""));
                        }
                        // Every section list is closed even when the network has no parts of that
                        // kind, which leaves just ("pipes") and so on.
                        ret.Add(new TypedValue((int)LispDataType.ListEnd, ""));

                        // Appurtenances ...
                        ObjectIdCollection apps = cNetwork.GetAppurtenanceIds();
                        ret.Add(new TypedValue((int)LispDataType.ListBegin, ""));
                        ret.Add(new TypedValue((int)LispDataType.Text, ("appurtenances")));
                        foreach (ObjectId id in apps)
                        {
                            PressureAppurtenance pApp = tr2.GetObject(id, OpenMode.ForRead) as PressureAppurtenance;
                            ret.Add(new TypedValue((int)LispDataType.ListBegin, ""));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("name")));
                            ret.Add(new TypedValue((int)LispDataType.Text, (pApp.Name)));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("x")));
                            ret.Add(new TypedValue((int)LispDataType.Double, pApp.Position.X));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("y")));
                            ret.Add(new TypedValue((int)LispDataType.Double, pApp.Position.Y));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("z")));
                            ret.Add(new TypedValue((int)LispDataType.Double, pApp.Position.Z));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("desc")));
                            ret.Add(new TypedValue((int)LispDataType.Text, pApp.Description));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("type")));
                            ret.Add(new TypedValue((int)LispDataType.Text, pApp.PartType.ToString()));

                            // Only the first occupied connection slot is inspected. Slots whose
                            // connected id has the null handle "0" are skipped, and the loop
                            // breaks on the first other slot. If that neighbour is a pressure
                            // pipe, its inner diameter is added as "dia"; otherwise the part gets
                            // no "dia" key at all.
                            int connCount = pApp.ConnectionCount;
                            if (connCount > 0)
                            {
                                for (int i = 0; i < connCount; i++)
                                {
                                    ObjectId CId = pApp.GetConnectionAt(i).ConnectedId;
                                    if (CId.Handle.ToString() != "0")
                                    {
                                        PressurePipe pPipe = tr2.GetObject(CId, OpenMode.ForRead) as PressurePipe;
                                        if (pPipe != null)
                                        {
                                            double pDia = pPipe.InnerDiameter;
                                            ret.Add(new TypedValue((int)LispDataType.Text, ("dia")));
                                            ret.Add(new TypedValue((int)LispDataType.Double, pDia));
                                        }
                                        break;
                                    }
                                }
                            }

                            ret.Add(new TypedValue((int)LispDataType.ListEnd, ""));
                        }
                        ret.Add(new TypedValue((int)LispDataType.ListEnd, ""));

                        // Fittings
                        ObjectIdCollection fitts = cNetwork.GetFittingIds();
                        ret.Add(new TypedValue((int)LispDataType.ListBegin, ""));
                        ret.Add(new TypedValue((int)LispDataType.Text, ("fittings")));
                        foreach (ObjectId id in fitts)
                        {
                            PressureFitting pFit = tr2.GetObject(id, OpenMode.ForRead) as PressureFitting;
                            ret.Add(new TypedValue((int)LispDataType.ListBegin, ""));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("name")));
                            ret.Add(new TypedValue((int)LispDataType.Text, (pFit.Name)));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("x")));
                            ret.Add(new TypedValue((int)LispDataType.Double, pFit.Position.X));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("y")));
                            ret.Add(new TypedValue((int)LispDataType.Double, pFit.Position.Y));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("z")));
                            ret.Add(new TypedValue((int)LispDataType.Double, pFit.Position.Z));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("desc")));
                            ret.Add(new TypedValue((int)LispDataType.Text, pFit.Description));
                            ret.Add(new TypedValue((int)LispDataType.Text, ("type")));
                            ret.Add(new TypedValue((int)LispDataType.Text, pFit.PartType.ToString()));

                            // The rule is the same as for appurtenances: the diameter comes from
                            // the first connected object. The key is missing when that object is
                            // not a pipe or when nothing is connected.
                            int connCount = pFit.ConnectionCount;
                            if (connCount > 0)
                            {
                                for (int i = 0; i < connCount; i++)
                                {
                                    ObjectId CId = pFit.GetConnectionAt(i).ConnectedId;
                                    if (CId.Handle.ToString() != "0")
                                    {
                                        PressurePipe pPipe = tr2.GetObject(CId, OpenMode.ForRead) as PressurePipe;
                                        if (pPipe != null)
                                        {
                                            double pDia = pPipe.InnerDiameter;
                                            ret.Add(new TypedValue((int)LispDataType.Text, ("dia")));
                                            ret.Add(new TypedValue((int)LispDataType.Double, pDia));
                                        }
                                        break;
                                    }
                                }
                            }
                            ret.Add(new TypedValue((int)LispDataType.ListEnd, ""));
                        }
                        ret.Add(new TypedValue((int)LispDataType.ListEnd, ""));
                    }
                }

                catch (Exception)
                {
                    // Only the AutoCAD runtime exception type (aliased as Exception at the top) is
                    // caught here. It prints a message and returns nil, discarding any partial
                    // buffer.
                    ed.WriteMessage("Problem importing the network");
                    return null;
                }

                return ret;
            }
        }

        /// <summary>
        /// Imports one set of drawing objects, chosen by the name in the first argument, into the
        /// pressure network named by the second. Arguments three to five are "0" or "1" switches
        /// that choose TAG or LBL xdata for node descriptions, pipe descriptions and pipe names
        /// respectively. Any other value leaves those descriptions unset and the pipe names at
        /// their defaults. All five are cast to string, so non-text values throw.
        /// </summary>
        [LispFunction("suToPressC3d")]
        public void SuToPressC3d(ResultBuffer args)
        {
            if (args == null)
                throw new ArgumentException("Requires five arguments");

            var myval = args.AsArray();
            if (myval.Length != 5)
                throw new ArgumentException("Wrong number of arguments");

            string mySu = (string)(myval[0].Value);
            string myNetNam = (string)(myval[1].Value);
            string myNtLab = (string)(myval[2].Value);
            string myStLab = (string)(myval[3].Value);
            string myPLab = (string)(myval[4].Value);

            // Set when any node lacks a cover level value, so that the closing message can warn
            // that 0 was used.
            bool cvChk = false;
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            var acc3doc = CivilApplication.ActiveDocument;
            try
            {
                using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
                {
                    // find network id with own GetPressureNwkIdByName function.
                    ObjectId nwkId = GetPressureNwkIdByName(myNetNam);

                    // A missing network is created and an existing one is appended to, so running
                    // the import twice adds the pipes again rather than replacing them.
                    if (nwkId == ObjectId.Null)  // check if pipe network doesn't exist
                    {
                        ed.WriteMessage("\nCreating network {0}", myNetNam);
                        nwkId = PressurePipeNetwork.Create(db, myNetNam);
                    }
                    else
                    {
                        ed.WriteMessage("\nAdding to existing network : {0}", myNetNam);
                    }
                    // SuGravity supplies the polylines and block references for this name. A null
                    // selection set is turned into an empty id collection, so the matching loop
                    // below does nothing.
                    SelectionSet ss = SuGravity.GetPipes(mySu);
                    SelectionSet nn = SuGravity.GetNodes(mySu);
                    ObjectIdCollection myIDsP = new ObjectIdCollection(ss?.GetObjectIds() ?? new ObjectId[0]);
                    ObjectIdCollection myIDsN = new ObjectIdCollection(nn?.GetObjectIds() ?? new ObjectId[0]);
                    // The meter limit is the total of pipes and nodes. MeterProgress is called
                    // once per object in both loops, so a full run reaches the limit at the end.
                    var pMeter = new ProgressMeter();
                    pMeter.Start("Done so far");
                    pMeter.SetLimit(myIDsP.Count + myIDsN.Count);

                    // The network is opened for write in the import transaction, and the additions
                    // below are kept only when this transaction commits near the end.
                    PressurePipeNetwork pNwk = tr.GetObject(nwkId, OpenMode.ForWrite) as PressurePipeNetwork;

                    if (pNwk == null) // Check that network creation is done properly
                    {
                        ed.WriteMessage("\nError: Can't create the network {0}\n", myNetNam);
                        return;
                    }

                    // A null id collection stops the import before anything is added, and the
                    // transaction is then disposed without a commit.
                    ObjectIdCollection pNn = acc3doc.GetPressurePipeNetworkIds();
                    if (pNn == null) // Check that network creation is done properly
                    {
                        ed.WriteMessage(" .... Oops can't create it\n", myNetNam);
                        return;
                    }

                    // Let's start creating the pipes...
                    var allP = new List<string>();
                    ed.WriteMessage("\nProcessing Pipes..");

                    // allP collects strings of the form "<node value> <part handle>", one for each
                    // pipe end recorded below. The node loop later matches its own handle against
                    // these entries to find which pipes to connect. prCount numbers the pipe runs
                    // so each gets its own name within this import.
                    int prCount = 0;
                    foreach (ObjectId plId in myIDsP)
                    {
                        pMeter.MeterProgress();
                        var tmpPl = tr.GetObject(plId, OpenMode.ForRead) as Polyline;
                        // Each polyline is expected to carry xdata under the application name "P"
                        // plus the first argument. AsArray is called without a null check, so a
                        // polyline without that xdata throws, and the outer catch ends the whole
                        // import without a commit.
                        ResultBuffer nXd = tmpPl.GetXDataForApplication("P" + mySu);
                        TypedValue[] nXdAA = nXd.AsArray();
                        var xdict = new Dictionary<string, string>();
                        foreach (var xitm in nXdAA)
                        {
                            var ddt = (DxfCode)xitm.TypeCode;
                            switch (ddt)
                            {
                                case DxfCode.ExtendedDataAsciiString:
                                    // Each ASCII xdata item is read as a three-character key, one
                                    // separator character, and then the value from index 4 on;
                                    // other xdata types are ignored. A string shorter than four
                                    // characters, or a key seen twice, throws outside the
                                    // per-polyline try and ends the import.
                                    var kvPair = (string)xitm.Value;
                                    var kvKey = kvPair.Substring(0, 3);
                                    var kvVal = kvPair.Substring(4);
                                    xdict.Add(kvKey, kvVal);
                                    break;
                            }
                        }
                        //find "actual" Pipe style
                        var cFam = "";
                        var fPLab = "";
                        string fam, sze, tLab, tTag;
                        string sSrt, sEnd;

                        // Missing keys become empty strings. IL1 and IL2, however, are read
                        // directly further down, so a polyline lacking them is reported and
                        // skipped by the inner catch.
                        if (!xdict.TryGetValue("FAM", out fam)) fam = "";
                        if (!xdict.TryGetValue("SZE", out sze)) sze = "";
                        if (!xdict.TryGetValue("LBL", out tLab)) tLab = "";
                        if (!xdict.TryGetValue("TAG", out tTag)) tTag = "";
                        if (!xdict.TryGetValue("STA", out sSrt)) sSrt = "";
                        if (!xdict.TryGetValue("END", out sEnd)) sEnd = "";

                        switch (myPLab)
                        {
                            case "0":
                                fPLab = tTag;
                                break;
                            case "1":
                                fPLab = tLab;
                                break;
                        }

                        // in case fPLab has a value or , / \ ; in the para
                        string cppNa;
                        // Slash, semicolon, comma and backslash in the chosen name are each
                        // replaced by a hyphen, so "A/B;2" becomes "A-B-2". The result is used as
                        // the pipe name.
                        if (fPLab.Contains('/') | fPLab.Contains(';') | fPLab.Contains(',') | fPLab.Contains(@"\"))
                        {
                            cppNa = fPLab.Replace(@"/", "-").Replace(@";", "-").Replace(@",", "-").Replace(@"\", "-");
                        }
                        else
                            cppNa = fPLab;

                        // If it allready has a fam consisting of PartList;Fam 
                        if (fam.IndexOf(";") != -1)
                        {
                            // A FAM value of the form "PartList;[Family]" is split at the first
                            // semicolon. cFam gets the part-list name and fam gets the rest, whose
                            // surrounding brackets are then trimmed: "Main;[Ductile]" gives "Main"
                            // and "Ductile". Without a semicolon, cFam stays empty and the size
                            // lookup receives an empty part-list name.
                            cFam = fam.Substring(0, fam.IndexOf(';'));
                            fam = fam.Substring(fam.IndexOf(';') + 1);
                        }
                        fam = fam.TrimEnd(']').TrimStart('[');
                        PressurePartSize tSze = null;
                        try
                        {
                            // SuGetPressurePartSze returns null when the list, family or size is
                            // not found. The next line then throws, the catch at the end of this
                            // block reports it, and this polyline is skipped while the import goes
                            // on.
                            tSze = SuGetPressurePartSze(cFam, fam, sze, "Pipe");
                            var szeOD = Convert.ToDouble(tSze.GetProperty(PressurePartContextType.Diameter));
                            var szeWid = Convert.ToDouble(tSze.GetProperty(PressurePartContextType.WallThickness));
                            var inv1 = Convert.ToDouble(xdict["IL1"]);
                            var inv2 = Convert.ToDouble(xdict["IL2"]);
                            // The offset raises each invert by szeOD * 0.0005 (0.15 for a diameter
                            // of 300), minus the wall thickness scaled by Suvar.UUS2B. Only the
                            // single-segment branch below uses inVert1 and inVert2; pipe runs take
                            // their heights from the 3D polyline instead.
                            var offSet = (szeOD * .0005) - (szeWid * Suvar.UUS2B);
                            var inVert1 = inv1 + offSet;
                            var inVert2 = inv2 + offSet;
                            var endParam = tmpPl.EndParam;
                            // A polyline with more than one segment (end parameter above 1)
                            // becomes a pipe run that follows it. A single segment goes to the
                            // per-segment loop in the else branch.
                            if (endParam > 1)
                            {
                                prCount++;

                                // SuLib.LwUpOneTS is given the polyline id, the set name and this
                                // transaction, and the id it returns is opened as a Polyline3d.
                                // Its geometry is the height reference for every part placed in
                                // this run.
                                var c3dPl = SuLib.LwUpOneTS(plId, mySu, tr);
                                var tmpPl3 = tr.GetObject(c3dPl, OpenMode.ForRead) as Polyline3d; // not for write because error

                                // Run names count up within one import as PipeRun-1, PipeRun-2 and
                                // so on. The same name is used right after to fetch the run's
                                // alignment and parts from PipeRuns.
                                var prName = "PipeRun-" + prCount.ToString();
                                pNwk.PipeRuns.createPipeRun(prName, tmpPl, tSze, 0, true);
                                var prAlignmentId = pNwk.PipeRuns[prName].AlignmentId;
                                // The run's alignment is opened for write and updated before the
                                // run's parts are read back.
                                Alignment prAlignment = (Alignment)tr.GetObject(prAlignmentId, OpenMode.ForWrite);
                                prAlignment.Update();

                                // The first part of the run is paired with the STA node value and
                                // the last with the END value. A run made of a single part gets
                                // both entries.
                                var pipeIds = pNwk.PipeRuns[prName].GetPartIds();
                                int partCnt = pipeIds.Count;
                                int nInFitt = 0;
                                int pCount = 0;
                                double mPoint = 0;

                                foreach (ObjectId tId in pipeIds)
                                {
                                    pCount++;

                                    if (pCount == 1)
                                    {
                                        allP.Add(sSrt + " " + tId.Handle);
                                    }
                                    if (pCount == partCnt)
                                    {
                                        allP.Add(sEnd + " " + tId.Handle);
                                    }

                                    var tPart = tr.GetObject(tId, OpenMode.ForRead) as PressurePart;

                                    // Fittings inside the run are counted in order, and the nth
                                    // fitting is placed at parameter n of the 2D polyline, its nth
                                    // vertex. That point is projected along Z onto the 3D polyline
                                    // to get X and Y.
                                    if (tPart is PressureFitting)
                                    {
                                        nInFitt++;
                                        var cFitt = tPart as PressureFitting;
                                        if (mPoint == 0)
                                        {
                                            mPoint = nInFitt;
                                        }

                                        var xPoint = tmpPl3.GetClosestPointTo(tmpPl.GetPointAtParameter(nInFitt), Vector3d.ZAxis, false);
                                        // The fitting's height comes from the 3D polyline at the
                                        // parameter halfway between its vertex and mPoint, the end
                                        // parameter of the preceding pipe. A first pipe ending at
                                        // parameter 0.9 and the first fitting at vertex 1 take Z
                                        // from parameter 0.95. mPoint is seeded from nInFitt only
                                        // while it is still 0, as before any pipe has been seen.
                                        var tVal = tmpPl3.GetClosestPointTo(tmpPl.GetPointAtParameter((nInFitt + mPoint) / 2), Vector3d.ZAxis, false).Z;
                                        cFitt.Position = new Point3d(xPoint.X, xPoint.Y, tVal);
                                    }
                                    else if (tPart is PressurePipe)
                                    {
                                        var cPipe = tPart as PressurePipe;
                                        // Each pipe end is snapped to the 2D polyline and turned
                                        // into a parameter, then projected along Z onto the 3D
                                        // polyline. The pipe keeps its plan position but takes the
                                        // 3D heights.
                                        var stPa = tmpPl.GetParameterAtPoint(tmpPl.GetClosestPointTo(cPipe.StartPoint, false));
                                        var ndpA = tmpPl.GetParameterAtPoint(tmpPl.GetClosestPointTo(cPipe.EndPoint, false));

                                        cPipe.StartPoint = tmpPl3.GetClosestPointTo(tmpPl.GetPointAtParameter(stPa), Vector3d.ZAxis, false);
                                        cPipe.EndPoint = tmpPl3.GetClosestPointTo(tmpPl.GetPointAtParameter(ndpA), Vector3d.ZAxis, false);

                                        // Storing this pipe's end parameter lets the next fitting
                                        // compute its height from the midpoint described above.
                                        mPoint = ndpA;
                                    }
                                    else
                                    {
                                        // Parts that are neither fittings nor pipes are reported
                                        // and left where the run placed them.
                                        ed.WriteMessage($"\nUnknown Type: {tPart.GetType()}");
                                    }
                                }

                            }
                            else {
                                // Each polyline segment i becomes one pipe; with an end parameter
                                // of 1, the loop runs once, for i = 0.
                                for (int i = 0; i < endParam; i++)
                                {
                                    // interpolate inverts
                                    var plLen = tmpPl.Length;
                                    // Inverts are interpolated linearly along the polyline length,
                                    // and oLen is the change per unit length. With inverts 10.0
                                    // and 9.0 over a length of 50, oLen is -0.02, so a point 25
                                    // along gets 9.5. tmpC is taken at the segment's mid-parameter
                                    // and gives the middle point of an arc.
                                    var oLen = (inVert2 - inVert1)/ plLen;
                                    var tmpA = ((tmpPl.GetDistanceAtParameter(i) * oLen) + inVert1);
                                    var tmpB = ((tmpPl.GetDistanceAtParameter(i + 1) * oLen) + inVert1);
                                    var tmpC = ((tmpPl.GetDistanceAtParameter(i + 0.5) * oLen) + inVert1);
                                    var ptA = tmpPl.GetPointAtParameter(i);
                                    var ptB = tmpPl.GetPointAtParameter(i + 1);
                                    var ptC = tmpPl.GetPointAtParameter(i + 0.5);
                                    var intAng = tmpPl.GetBulgeAt(i);
                                    Point3d plPtA = new Point3d(ptA.X, ptA.Y, tmpA);
                                    Point3d plPtB = new Point3d(ptB.X, ptB.Y, tmpB);
                                    Point3d plPtC = new Point3d(ptC.X, ptC.Y, tmpC);
                                    ObjectId ObjectIdToBeUsed = ObjectId.Null;
                                    // A segment with a bulge becomes a curved pipe through its
                                    // start, middle and end points; a straight segment becomes a
                                    // line pipe.
                                    if (intAng != 0)
                                    {
                                        ObjectIdToBeUsed = pNwk.AddCurvePipe(plPtA, plPtC, plPtB, tSze);
                                    }
                                    else
                                    {
                                        LineSegment3d tSeg3d = new LineSegment3d(plPtA, plPtB);
                                        ObjectIdToBeUsed = pNwk.AddLinePipe(tSeg3d, tSze);
                                    }

                                    PressurePipe tPipe = tr.GetObject(ObjectIdToBeUsed, OpenMode.ForWrite) as PressurePipe;
                                    // Each segment pipe is paired with both the STA and the END
                                    // node value, so the nodes at either end will look for it when
                                    // connecting.
                                    allP.Add(sSrt + " " + ObjectIdToBeUsed.Handle);
                                    allP.Add(sEnd + " " + ObjectIdToBeUsed.Handle);

                                    // Adding default label
                                    try
                                    {
                                        // Failures while setting the description or name are
                                        // swallowed, so the pipe is still kept when these
                                        // properties cannot be set.
                                        switch (myStLab)
                                        {
                                            case "0":
                                                tPipe.Description = tTag;
                                                break;
                                            case "1":
                                                tPipe.Description = tLab;
                                                break;
                                        }
                                        // An empty chosen name leaves the pipe's default name.
                                        // Otherwise the first segment gets the name as is and
                                        // later ones get a "-i" suffix, as in "W12" and "W12-1".
                                        if (cppNa != "")
                                        {
                                            if (i == 0)
                                                tPipe.Name = cppNa;
                                            else
                                                tPipe.Name = cppNa + "-" + i.ToString();
                                        }
                                    }
                                    catch
                                    {
                                        ; // nothing silly things will happen...
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // Errors for one polyline, such as a missing size or invert, are
                            // reported, and the next polyline is processed.
                            ed.WriteMessage($"\nError:> {ex.Message}");
                        }
                    }

            

                    // CASTING STRUCTURE!
                    ed.WriteMessage("\nProcessing Nodes..None");
                    // Nodes are processed after all pipes, so allP already lists every pipe end
                    // they may connect to.
                    foreach (ObjectId stId in myIDsN)
                    {
                        pMeter.MeterProgress();
                        BlockReference tmpSt = tr.GetObject(stId, OpenMode.ForRead) as BlockReference;
                        // Node xdata is read under "N" plus the set name and parsed with the same
                        // three-character key rule as the pipes. Missing xdata or malformed
                        // entries fail the same way.
                        ResultBuffer nXd = tmpSt.GetXDataForApplication("N" + mySu);
                        TypedValue[] nXdAA = nXd.AsArray();
                        var xditems = new Dictionary<string, string>();

                        foreach (var xitm in nXdAA)
                        {
                            var ddt = (DxfCode)xitm.TypeCode;
                            switch (ddt)
                            {
                                case DxfCode.ExtendedDataAsciiString:
                                    var kvPair = (string)xitm.Value;
                                    var kvKey = kvPair.Substring(0, 3);
                                    var kvVal = kvPair.Substring(4);
                                    xditems.Add(kvKey, kvVal);
                                    break;
                                default:
                                    break;
                            }
                        }
                        var dAngL = tmpSt.Rotation + Convert.ToDouble(SuLib.GetDynProp(tmpSt, "Angle1"));

                        var cFam = "";
                        string fam, sze, cvl, nid, lab, tag, sct, cpp;

                        if (!xditems.TryGetValue("FAM", out fam)) fam = "";
                        if (!xditems.TryGetValue("SZE", out sze)) sze = "";
                        if (!xditems.TryGetValue("CVL", out cvl)) cvl = "";
                        if (!xditems.TryGetValue("NID", out nid)) nid = "";
                        if (!xditems.TryGetValue("LBL", out lab)) lab = "";
                        if (!xditems.TryGetValue("TAG", out tag)) tag = "";
                        if (!xditems.TryGetValue("SCT", out sct)) sct = "";
                        if (!xditems.TryGetValue("CPP", out cpp)) cpp = "";

                        // A missing cover level is replaced with "0" and raises the flag that is
                        // read at the end for the warning message.
                        if (cvl == "")
                        {
                            cvl = "0";
                            cvChk = true;
                        }

                        // The FAM value is split and trimmed exactly as for pipes.
                        if (fam.IndexOf(";") != -1)
                        {
                            cFam = fam.Substring(0, fam.IndexOf(';'));
                            fam = fam.Substring(fam.IndexOf(';') + 1);
                        }
                        fam = fam.TrimEnd(']').TrimStart('[');
                        // Nodes with no family, or with the family "Null Structure", are skipped
                        // without creating a part.
                        if (fam != "" & fam != "Null Structure")
                        {
                            // The part is placed at the block's X and Y, with a height from
                            // GetNodeCenL, which reads the first pipe handle listed in the node's
                            // CPP value.
                            var nodeCenL = GetNodeCenL(tmpSt.Handle.ToString(), "P" + mySu, cpp);
                            Point3d pos = new Point3d(tmpSt.Position.X, tmpSt.Position.Y, nodeCenL);
                            try
                            {
                                // The first four characters of the SCT value choose the domain:
                                // "FTNG" makes a fitting, and anything else an appurtenance. An
                                // SCT shorter than four characters throws, and only this node is
                                // reported and skipped.
                                var pSize = SuGetPressurePartSze(cFam, fam, sze, sct.Substring(0, 4));

                                ObjectId attId = ObjectId.Null;
                                if (sct.Substring(0, 4) == "FTNG")
                                {
                                    attId = pNwk.AddFitting(pos, pSize);
                                }
                                else
                                {
                                    attId = pNwk.AddAppurtenance(pos, pSize);
                                }

                                PressurePart pStr = tr.GetObject(attId, OpenMode.ForWrite) as PressurePart;

                                // The node ID becomes the part name, with / ; , and \ changed to
                                // hyphens. An empty ID gives an empty name and also skips the
                                // description below.
                                pStr.Name = nid.Replace(@"/", "-").Replace(@";", "-").Replace(@",", "-").Replace(@"\", "-"); // setting the name to SUID value
                                if (nid != "")
                                {
                                    switch (myNtLab)
                                    {
                                        case "0":
                                            pStr.Description = tag;
                                            break;
                                        case "1":
                                            pStr.Description = lab;
                                            break;

                                    }
                                }
                                // SuLib.Assoc is given this block's handle and the pipe list, and
                                // its result is used as pipe handles resolved through
                                // SuLib.HandEnt. Three matches go to ConnectThe3rd, and two or one
                                // go to ConnectToPipe; zero, or more than three, connect nothing.
                                var cAss = SuLib.Assoc(stId.Handle.ToString(), allP);
                                if (cAss.Count == 3)
                                {
                                    ConnectThe3rd(attId, SuLib.HandEnt(cAss[0]), SuLib.HandEnt(cAss[1]), SuLib.HandEnt(cAss[2]));
                                }

                                if (cAss.Count == 2)
                                {
                                    ConnectToPipe(attId, SuLib.HandEnt(cAss[0]));
                                    ConnectToPipe(attId, SuLib.HandEnt(cAss[1]));
                                }

                                if (cAss.Count == 1)
                                {
                                    ConnectToPipe(attId, SuLib.HandEnt(cAss[0]));
                                }
                            }
                            catch (System.Exception ex)
                            {
                                // A failure on one node is reported and the loop continues. The
                                // part may already exist unconnected if the error came after it
                                // was added.
                                ed.WriteMessage("\n" + ex.Message);
                            }
                        }
                    }
                    if (cvChk)
                    {
                        ed.WriteMessage("...Done but some nodes have no Cover Levels! 0 level used.");
                    }
                    else
                    {
                        ed.WriteMessage("...Done:");
                    }

                    ed.WriteMessage("...Done.");
                    pMeter.Stop();
                    // The commit keeps every network addition. An exception anywhere outside the
                    // inner catches skips it, and the using block then ends the transaction
                    // without keeping anything.
                    tr.Commit();
                    tr.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                // Anything not caught per polyline or per node lands here. The message is printed
                // and the method returns after the transaction has been ended without a commit.
                ed.WriteMessage(ex.Message);
            }
            // A fresh ProgressMeter is created and stopped here, with any error ignored; this runs
            // after both the normal and the failing path.
            try
            {
                var pMeter = new ProgressMeter();
                pMeter.Stop();
            }
            catch
            {
            }
        }

        /// <summary>
        /// gets the cover level for a structure using the pipe it attaches to, the attached pipe has to have the structure handle on the
        /// cpp string
        /// </summary>
        /// <param name="nodSuHnd"></param>
        /// <param name="app"></param>
        /// <param name="cpp"></param>
        /// <returns></returns>
        public static double GetNodeCenL(string nodSuHnd, string app, string cpp)
        {
            // Getting the inv lvl on the node side.
            var pipTm = cpp.IndexOf(",") == -1 ? cpp : cpp.Substring(0, cpp.IndexOf(","));
            // Only the first comma-separated entry of the CPP value is used, so "2A4F,2A50" gives
            // "2A4F". That entry is resolved as a handle, and its xdata is read under the given
            // application name.
            ObjectId pipTma = SuLib.HandEnt(pipTm);
            var nInVs = SuLib.GetXdata(pipTma, app);
            string il1;
            // A missing IL1, IL2 or DIA defaults to "0". A missing STA defaults to empty, which
            // never matches the node handle.
            if (!nInVs.TryGetValue("IL1", out il1)) il1 = "0";
            string il2;
            if (!nInVs.TryGetValue("IL2", out il2)) il2 = "0";
            string dia;
            if (!nInVs.TryGetValue("DIA", out dia)) dia = "0";
            string sta;
            if (!nInVs.TryGetValue("STA", out sta)) sta = "";
            var curIn = nodSuHnd == sta ? il1 : il2;
            var cuInvM = Convert.ToDouble(curIn) + (Convert.ToDouble(dia) * Suvar.UUS2B) / 2;
            return cuInvM;
        }

        /// <summary>
        /// Finds a pipe size by part-list name, family alias and size text. Unlike
        /// SuGetPressurePartSze, it searches only the pipe domain and reports no errors.
        /// </summary>
        public PressurePartSize SuGetPPFamSze(string pls, string fam, string sze)
        {
            var acc3doc = CivilApplication.ActiveDocument;
            PressurePartSize mySze = null;
            try
            {
                using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
                {
                    var PPs = acc3doc.Styles.GetPressurePartLists();
                    // The part list is looked up by name through the collection indexer. If that
                    // or any later step throws, the error is swallowed and null is returned.
                    var oPl = PPs[pls];
                    PressurePartList cList = tr.GetObject(oPl, OpenMode.ForRead) as PressurePartList;
                    List<PressurePartType> PTs = cList.GetPartTypes(PressurePartDomainType.Pipe);
                    foreach (var tItem in PTs)
                    {
                        // A family is identified by the alias of its first size, and the search
                        // stops at the first family whose alias matches. If that family lacks the
                        // requested size, the result is null even when another family with the
                        // same alias has it.
                        var tmpStr = cList.GetParts(tItem)[0].GetProperty(PressurePartContextType.Alias);
                        if (fam == tmpStr.ToString())
                        {
                            var tmpSTyles = cList.GetParts(tItem);
                            foreach (var tSty in tmpSTyles)
                            {
                                // Sizes are compared as exact text, so "150" does not match
                                // "150.0".
                                if (sze == tSty.GetProperty(PressurePartContextType.Size).ToString())
                                {
                                    mySze = tSty;
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            return mySze;
        }

        /// <summary>
        /// Shared size lookup for the import. dom selects the part-type domain: "Pipe" means pipes,
        /// "FTNG" means fittings, and any other text means appurtenances. Returns null when nothing
        /// matches, and also after an exception, which is printed to the command line.
        /// </summary>
        public PressurePartSize SuGetPressurePartSze(string pls, string fam, string sze, string dom)
        {
            var acc3doc = CivilApplication.ActiveDocument;
            PressurePartSize mySze = null;
            try
            {
                using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
                {
                    var PPs = acc3doc.Styles.GetPressurePartLists();
                    var oPl = PPs[pls];
                    PressurePartList cList = tr.GetObject(oPl, OpenMode.ForRead) as PressurePartList;
                    List<PressurePartType> PTs;
                    switch (dom)
                    {
                        case "Pipe":
                            PTs = cList.GetPartTypes(PressurePartDomainType.Pipe);
                            break;
                        case "FTNG":
                            PTs = cList.GetPartTypes(PressurePartDomainType.Fitting);
                            break;
                        default:
                            PTs = cList.GetPartTypes(PressurePartDomainType.Appurtenance);
                            break;
                    }
                    foreach (var tItem in PTs)
                    {
                        // This is the same alias-then-size search as in SuGetPPFamSze, including
                        // stopping at the first family whose alias matches.
                        var tmpStr = cList.GetParts(tItem)[0].GetProperty(PressurePartContextType.Alias);
                        if (fam == tmpStr.ToString())
                        {
                            var tmpSTyles = cList.GetParts(tItem);
                            foreach (var tSty in tmpSTyles)
                            {
                                if (sze == tSty.GetProperty(PressurePartContextType.Size).ToString())
                                {
                                    mySze = tSty;
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n" + ex.Message);
            }
            // A null result tells the caller that no size matched the part list, family and size
            // it passed.
            return mySze;
        }

        /// <summary>
        /// 
        /// ///// PipeNetwork Extensions ... //////
        /// Used to connect a structure to a pipe
        /// </summary>
        /// <param name="oStruct"></param>
        /// <param name="oPipe"></param>
        /// <returns></returns>
        public static void ConnectToPipe(ObjectId oStruct, ObjectId oPipe)
        {
            // Connects one pipe to the free connection slot of a fitting or appurtenance that lies
            // nearest the pipe end closer to the part. It runs in its own transaction. When called
            // while another transaction is open, as during SuToPressC3d, that transaction is
            // nested, and its changes last only if the outer one also commits.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            using (Transaction Trans1 = db.TransactionManager.StartTransaction())
            {
                PressurePipe tPipe = (PressurePipe)Trans1.GetObject(oPipe, OpenMode.ForRead);
                PressurePart tStr = (PressurePart)Trans1.GetObject(oStruct, OpenMode.ForRead);
                // Fittings are handled in this branch; a part of any other domain goes to the else
                // branch, which opens it as a PressureAppurtenance.
                if (tStr.PartDomain == PressurePartDomainType.Fitting)
                {
                    PressureFitting cStr1 = (PressureFitting)Trans1.GetObject(oStruct, OpenMode.ForWrite);
                    //get that point
                    Point3d spt = cStr1.Position;

                    // Get which side of the pipe is closest to the point, 0 - start, 1 - end
                    int g_eP = tPipe.StartPoint.DistanceTo(spt) < tPipe.EndPoint.DistanceTo(spt) ? 0 : 1;
                    // g_eP is 0 when the start point is strictly nearer the part and 1 otherwise,
                    // so an equal distance picks the end. The same 0/1 value is passed to
                    // ConnectToPipe as the pipe end to attach.
                    var pPt = (g_eP == 0) ? tPipe.StartPoint : tPipe.EndPoint;

                    // Test for case when multiple connections on a structure, choose the closest one
                    int connCount = cStr1.ConnectionCount;
                    // Among free slots (ConnectedId is null), the one nearest that pipe end wins,
                    // and 100000 caps the search, so slots farther away are never chosen. When
                    // every slot is taken, nothing is connected and no error is raised.
                    double cDist = 100000;
                    int pConn = -1;
                    for (int i = 0; i < connCount; i++)
                    {
                        PressurePartConnection cConn = cStr1.GetConnectionAt(i);
                        if (cConn.ConnectedId == ObjectId.Null & pPt.DistanceTo(cConn.Position) < cDist)
                        {
                            pConn = i;
                            cDist = pPt.DistanceTo(cConn.Position);
                        }
                    }

                    if (pConn != -1)
                    {
                        //connect it - value depending on appers of start/end !!
                        cStr1.ConnectToPipe(pConn, oPipe, g_eP);
                    }

                }
                else
                {
                    // In this branch it is an import of an appurtenance
                    PressureAppurtenance cStr1 = (PressureAppurtenance)Trans1.GetObject(oStruct, OpenMode.ForWrite);
                    //get that point
                    Point3d spt = cStr1.Position;

                    // Get which side of the pipe is closest to the point, 0 - start, 1 - end
                    int g_eP = tPipe.StartPoint.DistanceTo(spt) < tPipe.EndPoint.DistanceTo(spt) ? 0 : 1;
                    // The same end and slot selection as for fittings is applied to the
                    // appurtenance.
                    var pPt = (g_eP == 0) ? tPipe.StartPoint : tPipe.EndPoint;

                    // Test for case when multiple connections on a structure, choose the closest one
                    int connCount = cStr1.ConnectionCount;
                    double cDist = 100000;
                    int pConn = -1;
                    for (int i = 0; i < connCount; i++)
                    {
                        PressurePartConnection cConn = cStr1.GetConnectionAt(i);
                        if (cConn.ConnectedId == ObjectId.Null & pPt.DistanceTo(cConn.Position) < cDist)
                        {
                            pConn = i;
                            cDist = pPt.DistanceTo(cConn.Position);
                        }
                    }

                    if (pConn != -1)
                    {
                        //connect it - value depending on appers of start/end !!
                        cStr1.ConnectToPipe(pConn, oPipe, g_eP);
                    }

                }
                // The commit is reached in both branches, whether or not a free slot was found.
                Trans1.Commit();
            }
        }

        /// <summary>
        /// Used to connect a fitting to three pipes; the pipe whose direction (heading) differs from the two
        /// closest ones goes on the third connection, this method tries to get the structure in the line
        /// </summary>
        /// <param name="oStructure"></param>
        /// <param name="oPipe1"></param>
        /// <param name="oPipe2"></param>
        /// <param name="oPipe3"></param>
        public static void ConnectThe3rd(ObjectId oStructure, ObjectId oPipe1, ObjectId oPipe2, ObjectId oPipe3)
        {
            // Attaches a fitting to three pipes by comparing the absolute direction of each pipe
            // at the end nearer the fitting. The pipe outside the closest-direction pair goes on
            // connection index 2. The remaining two are attached through ConnectToPipe, which
            // picks the nearest free slot for each.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            ed.WriteMessage("\nConnecting to third");

            using (Transaction Trans1 = db.TransactionManager.StartTransaction())
            {


                // The part is cast directly to PressureFitting, so passing an appurtenance id here
                // throws an InvalidCastException.
                PressureFitting cStr1 = (PressureFitting)Trans1.GetObject(oStructure, OpenMode.ForWrite);
                PressurePipe cPipe1 = (PressurePipe)Trans1.GetObject(oPipe1, OpenMode.ForRead);
                PressurePipe cPipe2 = (PressurePipe)Trans1.GetObject(oPipe2, OpenMode.ForRead);
                PressurePipe cPipe3 = (PressurePipe)Trans1.GetObject(oPipe3, OpenMode.ForRead);

                var spt = cStr1.Position;
                var cDirec1 = 0.0;
                var cDirec2 = 0.0;
                var cDirec3 = 0.0;
                var cEnd1 = 0;
                var cEnd2 = 0;
                var cEnd3 = 0;

                // For each pipe, the end nearer the fitting decides both the direction used
                // (StartDir or EndDir, as an absolute value) and the 0 or 1 end flag passed when
                // connecting.
                if (spt.DistanceTo(cPipe1.StartPoint) < spt.DistanceTo(cPipe1.EndPoint))
                {
                    cDirec1 = Math.Abs(cPipe1.StartDir);
                    cEnd1 = 0;
                }
                else
                {
                    cDirec1 = Math.Abs(cPipe1.EndDir);
                    cEnd1 = 1;
                }

                if (spt.DistanceTo(cPipe2.StartPoint) < spt.DistanceTo(cPipe2.EndPoint))
                {
                    cDirec2 = Math.Abs(cPipe2.StartDir);
                    cEnd2 = 0;
                }
                else
                {
                    cDirec2 = Math.Abs(cPipe2.EndDir);
                    cEnd2 = 1;
                }

                if (spt.DistanceTo(cPipe3.StartPoint) < spt.DistanceTo(cPipe3.EndPoint))
                {
                    cDirec3 = Math.Abs(cPipe3.StartDir);
                    cEnd3 = 0;
                }
                else
                {
                    cDirec3 = Math.Abs(cPipe3.EndDir);
                    cEnd3 = 1;
                }

                // Depending on closest directions ...
                if (Math.Abs(cDirec1 - cDirec2) < Math.Abs(cDirec1 - cDirec3) && Math.Abs(cDirec1 - cDirec2) < Math.Abs(cDirec2 - cDirec3))
                {
                    // Pipes 1 and 2 have the closest directions, so pipe 3 is the branch.
                    // Directions 1.57, 1.60 and 0.00 give differences 0.03, 1.57 and 1.60, so pipe
                    // 3 goes to slot 2 with end flag cEnd3.
                    cStr1.ConnectToPipe(2, oPipe3, cEnd3);
                    ConnectToPipe(oStructure, oPipe2);
                    ConnectToPipe(oStructure, oPipe1);
                }
                else if (Math.Abs(cDirec3 - cDirec2) < Math.Abs(cDirec1 - cDirec2) && Math.Abs(cDirec3 - cDirec2) < Math.Abs(cDirec1 - cDirec3))
                {
                    // Pipes 2 and 3 have the closest directions, so pipe 1 takes slot 2.
                    cStr1.ConnectToPipe(2, oPipe1, cEnd1);
                    ConnectToPipe(oStructure, oPipe2);
                    ConnectToPipe(oStructure, oPipe3);
                }
                else
                {
                    // This is the remaining case, where pipes 1 and 3 are closest or two
                    // differences tie; pipe 2 takes slot 2.
                    cStr1.ConnectToPipe(2, oPipe2, cEnd2);
                    ConnectToPipe(oStructure, oPipe3);
                    ConnectToPipe(oStructure, oPipe1);
                }

                // The ConnectToPipe calls above run in nested transactions inside Trans1, so their
                // connections are kept together with slot 2's only once this commit runs.
                Trans1.Commit();
            }
        }

        /// <summary>
        /// Connects up a node entity's pipe runs
        /// </summary>
        /// <param name="oStructure"></param>
        /// <param name="cppls"></param>
        /// <param name="hndlPipe"></param>
        public static void ConnectNode(ObjectId oStructure, string[] cppls, Dictionary<string, ObjectId> hndlPipe)
        {
            // Connects a part to each pipe whose key appears both in cppls and in hndlPipe; keys
            // missing from the dictionary are only echoed to the command line. Each connection
            // goes through ConnectToPipe, so the order of cppls decides which pipe gets the
            // nearest free slot first.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            foreach (var cStr in cppls)
            {
                ed.WriteMessage("\ntryGet: " + cStr);
                if (hndlPipe.TryGetValue(cStr, out ObjectId oPipe))
                {
                    ed.WriteMessage(" --> opphndle: " + cStr);
                    ConnectToPipe(oStructure, oPipe);
                }
            }
        }
    }
}
