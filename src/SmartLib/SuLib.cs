/*
 * Static helpers for an AutoCAD and Civil 3D drawing whose objects keep their data as extended
 * data strings of the form "KEY:value", under registered application names made of a letter prefix
 * and a network id. Pipes are lightweight polylines under a "P"-prefixed name and nodes are block
 * references under an "N"-prefixed name. GetXdata turns those strings into dictionaries, and the
 * sizing, level, filtering and grouping methods read their values from them. ModXdata and SetXData
 * write values back. Handles stored in the data are turned into object ids through HandEnt. Most
 * methods open and commit their own transaction on the active document. The *TS methods and
 * SetDynViz work inside a transaction the caller passes in, and the caller must commit it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Acrx = Autodesk.AutoCAD.Runtime;
using AcRtEx = Autodesk.AutoCAD.Runtime.Exception;
using Autodesk.AutoCAD.Internal;
using TinSurface = Autodesk.Civil.DatabaseServices.TinSurface;

namespace SmartLib
{
    /// <summary>
    /// Holds no state; every method looks up the active document when it is called, so each call
    /// works on whichever drawing is current at that moment.
    /// </summary>
    class SuLib
    {
        // Return a point collection which represents the data corresponding to the points
        public static Point3dCollection SampleSurf(ObjectId surf, ObjectId curv)     // Surface and Polyline id
        {
              {
                // Samples the TIN surface along the given curve with SampleElevations and returns
                // those points; an empty sample set and any exception both give null, so a caller
                // cannot tell the two apart.
                Database acCurDb;
                acCurDb = Application.DocumentManager.MdiActiveDocument.Database;
                //--------------------------------------------------------------
                //https://www.theswamp.org/index.php?topic=50583.0
                Transaction acTrans = acCurDb.TransactionManager.StartTransaction();
                try
                {
                    using (acTrans)
                    {
                        // For an id that is not a TinSurface, the "as" cast gives null and the
                        // next call throws into the empty catch, so the method then returns null.
                        TinSurface myTin = acTrans.GetObject(surf, OpenMode.ForRead) as TinSurface;
                        
                        // Create a point collection to hold the 3D 
                        // points created by the sample
                        // Call the SampleElevations function
                        Point3dCollection sampledPoints = myTin.SampleElevations(curv);
                        if (sampledPoints.Count != 0)
                        {
                            return sampledPoints;
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        // Return list of Double which represents the elevations at the sample interval along the curve
        public static List<double> SampleSurf(ObjectId surf, ObjectId curv, double interval)     // Surface and Polyline id
        {
            // Returns surface elevations at evenly spaced distances along a polyline, with a
            // spacing no larger than interval; the start point is never sampled, but the end point
            // always is, so there is one value per step.
            Database acCurDb;
            acCurDb = Application.DocumentManager.MdiActiveDocument.Database;

            //-------------------------------
            //https://www.theswamp.org/index.php?topic=50583.0
            Transaction acTrans = acCurDb.TransactionManager.StartTransaction();
            
            try
            {
                using (acTrans)
                {
                    TinSurface myTin = acTrans.GetObject(surf, OpenMode.ForRead) as TinSurface;
                     // The cast gives null for anything that is not a Polyline, and reading Length
                     // then throws into the catch, which makes the result null.
                     Polyline myPl = acTrans.GetObject(curv, OpenMode.ForRead) as Polyline;
                    double len = myPl.Length;
                    // Shrinks the step so it divides the length exactly: len 10 and interval 3
                    // give Math.Ceiling(3.33) = 4 steps, so dd = 2.5 and the samples fall at 2.5,
                    // 5, 7.5 and 10.
                    double dd = len / Math.Ceiling(len / (interval));
                    List<double> sampledPoints = new List<double>();
                    double dd1 = dd;
                    // The loop stops when dd1 passes len + dd/2 rather than len, so a sum that
                    // drifts just past the length through rounding still yields the final sample;
                    // in the example, 12.5 is greater than 11.25 and the loop ends.
                    do
                    {
                        // Math.Min keeps the distance from going past the polyline's end after
                        // rounding; a point outside the surface or any other exception drops every
                        // sample and the method returns null.
                        Point3d p3d = myPl.GetPointAtDist(Math.Min(dd1, len));
                        double surfEl = myTin.FindElevationAtXY(p3d.X, p3d.Y);
                        sampledPoints.Add(surfEl);
                        dd1 = dd1 + dd;

                    } while (dd1 <= len + dd / 2);
                    
                    if (sampledPoints.Count != 0)
                    {
                        return sampledPoints;
                    }
                }
            }
            catch { }
            
            return null;
        }

        /// <summary>
        /// Turns a hexadecimal handle string into an object id in the active database; leading
        /// zeros make no difference ("001A" and "1A" give the same handle). A non-hex or empty
        /// string makes Convert.ToInt64 throw, and that exception reaches the caller.
        /// </summary>
        public static ObjectId HandEnt(string HandleString)
        {
            //1) Give a valid handle string(even if it contains leading zeroes)
            // 2) Convert it to int64
            // 3) Create a handle instance out of it.
            var l = Convert.ToInt64(HandleString, 16);
            Handle h = new Handle(l);

            // 4)Get ObjectId for the handle in the current database.
            var objectId = Application.DocumentManager.MdiActiveDocument.Database.GetObjectId(false, h, 0);
            return objectId;
        }

        /// <summary>
        /// Erases one object in its own committed transaction, opening it for write first.
        /// </summary>
        public static void EntDel(ObjectId idOfObjectToErase)
        {
            Database acCurDb = Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction txn = acCurDb.TransactionManager.StartTransaction())
            {
                DBObject obj = txn.GetObject(idOfObjectToErase, OpenMode.ForWrite);

                if (obj != null)
                {
                    obj.Erase();
                }

                txn.Commit();
            }
        }

        /// <summary>
        /// Reads the extended data of one application into a dictionary; an entry "DIA:300" becomes
        /// key "DIA" and value "300". Null means either that the entity has no data for app or that
        /// the read failed; callers treat both the same way.
        /// </summary>
        public static Dictionary<string, string> GetXdata(ObjectId oid, string app)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Dictionary<string, string> dn = new Dictionary<string, string>();
            Transaction tr = doc.TransactionManager.StartTransaction();
            try
            {
                using (tr)
                {
                    // The direct cast throws for an id that is not an Entity, and the catch then
                    // turns that into null.
                    Entity ent = (Entity)tr.GetObject(oid, OpenMode.ForRead);
                    ResultBuffer rb = ent.GetXDataForApplication(app);
                    if (rb == null) return null;

                    TypedValue[] tvs = rb.AsArray();

                    foreach (TypedValue tv in tvs)
                    {
                        // Only ASCII string entries are kept; the application name and any numeric
                        // or other typed entries are skipped.
                        DxfCode code = (DxfCode)tv.TypeCode;
                        switch (code)
                        {
                            case DxfCode.ExtendedDataAsciiString:
                                string sv = (string)tv.Value;
                                // The key is always the first three characters and the value
                                // starts after the fourth, so the separator at index 3 is dropped
                                // whatever it is. A string shorter than four characters, or a key
                                // seen twice, throws and makes the whole result null.
                                string key = sv.Substring(0, 3);
                                string val = sv.Substring(4);
                                dn.Add(key, val);
                                break;
                        }
                    }
                }
                // The dictionary can be empty when the application has no string entries.
                return dn;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first application name on the entity that fits the network naming pattern,
        /// or null when none fits, when the entity has no extended data, or on any error.
        /// </summary>
        public static string GetSuApp(ObjectId oEnt)
        {
            Transaction tr = Application.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction();
            try
            {
                using (tr)
                {
                    Entity ent = (Entity)tr.GetObject(oEnt, OpenMode.ForRead);
                    ResultBuffer rb = ent.XData;
                    if (rb == null)
                    {
                        return null;
                    }
                    ResultBufferEnumerator enRb = rb.GetEnumerator();
                    while (enRb.MoveNext())
                    {
                        TypedValue td = enRb.Current;
                        // In the wildcard syntax used here, @ matches one letter and # matches one
                        // digit, so a name fits only with an A, K, N, P or V, then a letter, then
                        // fourteen digits.
                        if (td.TypeCode == (int)DxfCode.ExtendedDataRegAppName && Utils.WcMatchEx((string)td.Value, "[AKNPV]@##############", false))
                        {
                            return (string)td.Value;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Lists the names of every application attached to the entity, in stored order; it gives
        /// null when the entity has no extended data or when reading fails.
        /// </summary>
        public static List<string> GetXdataApps(ObjectId oEnt)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            
            List<string> apl = new List<string>();

            Transaction tr = doc.TransactionManager.StartTransaction();
            try
            {
                using (tr)
                {
                    Entity ent = (Entity)tr.GetObject(oEnt, OpenMode.ForRead);
                    ResultBuffer rb = ent.XData;
                    if (rb == null)
                    {
                        return null;
                    }
                    ResultBufferEnumerator enRb = rb.GetEnumerator();
                    while (enRb.MoveNext())
                    {
                        TypedValue td = enRb.Current;
                        if (td.TypeCode == (int)DxfCode.ExtendedDataRegAppName )
                        {
                            apl.Add(td.Value.ToString());
                        }
                    }
                }
                return apl;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Finds the largest DIA among the pipes listed in a node's CPP entry; 0 means no CPP entry
        /// or no parsable diameter, and -1 means an exception such as a bad handle.
        /// </summary>
        public static double MaxCppSize(ObjectId oNode, string appN)
        {

            // Derives the pipe application from the node application by swapping only the first
            // letter: "N" followed by the id becomes "P" followed by the same id.
            string appP = "P" + appN.Substring(1);
            double mxSize = 0;
            try
            {
                Dictionary<string, string> ndXd = GetXdata(oNode, appN);
                if (ndXd != null && ndXd.TryGetValue("CPP", out string cp))
                {
                    // CPP holds comma-separated pipe handles; "1A,2B" gives two lookups, and a
                    // pipe with DIA 200 and another with DIA 300 make the result 300.
                    string[] hndls = cp.Split(",");
                    foreach (string hnd in hndls)
                    {
                        ObjectId oCp = HandEnt(hnd);
                        Dictionary<string, string> plXd = GetXdata(oCp, appP);
                        string dia;
                        if (plXd != null && plXd.TryGetValue("DIA", out dia))
                        {
                            double dv;
                            if (double.TryParse(dia, out dv))
                            {
                                if (dv > mxSize)
                                {
                                    mxSize = dv;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                return -1;
            }
            return mxSize;
        }

        /// <summary>
        /// Returns the radius of a circle that encloses a pipe's or node's cross section, scaled by
        /// Suvar.UUS2B. It gives -1 when DIA, BWD or WID, SCT or THK is missing, and 0 for the FTNG
        /// section.
        /// </summary>
        public static double GetBoundaryRad(ObjectId oPipeOrNode, string appNP)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            string bwd;



            Dictionary<string, string> pDat = GetXdata(oPipeOrNode, appNP);
            // Because of short-circuit evaluation, BWD is used when present and WID only when BWD
            // is absent; values that fail to parse count as 0.
            if (pDat != null && pDat.TryGetValue("DIA", out string dia)
             && (pDat.TryGetValue("BWD", out bwd) || pDat.TryGetValue("WID", out bwd))
             && pDat.TryGetValue("SCT", out string sct)
             && pDat.TryGetValue("THK", out string thk))
            {
                double diaD;
                if (!double.TryParse(dia, out diaD)) diaD = 0;
                double bwdD;
                if (!double.TryParse(bwd, out bwdD)) bwdD = 0;
                double thkD;
                if (!double.TryParse(thk, out thkD)) thkD = 0;
                switch (sct)
                {
                    case "FTNG":
                        return 0;
                    case "RECT":
                        // Half the diagonal of the outer rectangle, with the wall thickness added
                        // on both sides: DIA 300, BWD 400 and THK 0 give sqrt(300² + 400²) = 500,
                        // and the result is UUS2B × 250.
                        double len = Math.Sqrt((diaD + thkD + thkD) * (diaD + thkD + thkD) + (bwdD + thkD + thkD) * (bwdD + thkD + thkD));
                        return Suvar.UUS2B * len / 2;
                    default:
                        // Any section other than RECT or FTNG is treated as round: half the outer
                        // diameter, DIA + 2·THK, times UUS2B.
                        return Suvar.UUS2B * (diaD + thkD + thkD) / 2;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the largest enclosing radius in the selection. Objects without the needed data
        /// are reported on the command line and left out. It gives 0 for an empty selection and -1
        /// if an exception occurs.
        /// </summary>
        public static double MaxBoundRad(SelectionSet ssnp, string appNP)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            // The word used in messages depends only on the first letter of the application name;
            // any letter other than P gives "Node".
            string objTp = appNP.Substring(0, 1) == "P" ? "Pipe" : "Node";

            double mx = 0;
            try
            {
                foreach (ObjectId i in ssnp.GetObjectIds())
                {
                    double brr = GetBoundaryRad(i, appNP);
                    if (brr == -1)
                    {
                        ed.WriteMessage($"\nError in {objTp} {i.Handle}");
                
                    } else  if (brr > mx) mx = brr;
                }
            }
            catch
            {
                return -1;
            }
            return mx;
        }

        /// <summary>
        /// Rewrites DIA, WID and BWD with at most two decimals and returns how many objects
        /// changed. An exception, such as a null dictionary from GetXdata, ends the loop, and the
        /// count reached so far is returned.
        /// </summary>
        public static int DiaFix(SelectionSet ss, string appl)
        {
            if (ss == null) return 0;
            ObjectId[] oa = ss.GetObjectIds();
            int ctr = 0;
            try
            {
                foreach (ObjectId ol in oa)
                {
                    Dictionary<string, string> xdl = new Dictionary<string, string>();
                    bool modif = false;

                    Dictionary<string, string> xd = GetXdata(ol, appl);
                    if (xd.TryGetValue("DIA", out string dk) && double.TryParse(dk, out double dd))
                    {
                        // The "0.##" format rounds and removes trailing zeros, so 300.0 becomes
                        // "300" and 12.345 becomes "12.35"; a value that does not parse is left as
                        // it is.
                        xdl.Add("DIA", dd.ToString("0.##"));
                        modif = true;
                    }
                    if (xd.TryGetValue("WID", out string wk) && double.TryParse(wk, out double wd))
                    {
                        xdl.Add("WID", wd.ToString("0.##"));
                        modif = true;
                    }
                    if (xd.TryGetValue("BWD", out string bk) && double.TryParse(bk, out double bd))
                    {
                        xdl.Add("BWD", bd.ToString("0.##"));
                        modif = true;
                    }
                    // Only the keys that parsed are passed on, so ModXdata leaves the other
                    // entries alone.
                    if (modif) { ctr++; ModXdata(ol, xdl); }
                }
            }
            catch { }
            return ctr;
        }

        /// <summary>
        /// Rebuilds the entity's complete extended data, putting the new values from xdlist in
        /// place of entries whose first three characters match a key. Keys that are not already
        /// present are not added, and an entity with no extended data ends up with an empty buffer.
        /// </summary>
        public static void ModXdata(ObjectId ent, Dictionary<string, string> xdlist)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Transaction tr = doc.TransactionManager.StartTransaction();
            using (tr)
            {
                DBObject obj = tr.GetObject(ent, OpenMode.ForWrite);
                ResultBuffer rb = obj.XData;
                ResultBuffer okrb = new ResultBuffer();
                if (rb != null)
                {
                    ResultBufferEnumerator enRb = rb.GetEnumerator();
                    while (enRb.MoveNext())
                    {
                        TypedValue tv = enRb.Current;
                        // Every entry is read as a string, including the application name entries,
                        // and entries under every application attached to the entity are checked
                        // against the keys.
                        string kv = (string)tv.Value;
                        string aKey = kv.Substring(0, 3);
                        string aValue;
                        if (xdlist.TryGetValue(aKey, out aValue))
                        {
                            // A replaced entry is always written back as an ASCII string
                            // "KEY:value", the format GetXdata reads.
                            okrb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, aKey + ":" + aValue));
                        }
                        else
                        {
                            okrb.Add(tv);
                        }
                    } // end while
                }
                // Assigning the new buffer replaces all the old data at once; the buffer is
                // disposed once assigned, and the transaction is committed after that.
                obj.XData = okrb;
                okrb.Dispose();
                tr.Commit();
            } // end using
        }

        /// <summary>
        /// Puts rbXdata on the entity, first registering the application named by the buffer's
        /// first entry. The method disposes rbXdata, so the caller must not use it afterwards.
        /// </summary>
        public static void SetXData(ObjectId oEnt, ResultBuffer rbXdata)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Transaction tr = doc.TransactionManager.StartTransaction();
            using (tr)
            {
                DBObject ent = tr.GetObject(oEnt, OpenMode.ForWrite);
                // The first entry must hold the application name; an empty buffer makes the
                // indexer throw before anything is written.
                string addregname = rbXdata.AsArray()[0].Value.ToString();
                // AutoCAD refuses extended data whose application is not in the RegApp table, so
                // registration has to come before the assignment.
                RegApp(addregname);
                ent.XData = rbXdata;
                rbXdata.Dispose();
                tr.Commit();
            }
        }

        /// <summary>
        /// Adds appName to the RegApp table when it is missing. When called from SetXData, its
        /// transaction is nested inside the caller's, and it still commits whether or not anything
        /// was added.
        /// </summary>
        private static void RegApp(string appName)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            Transaction tr = doc.TransactionManager.StartTransaction();
            using (tr)
            {
                RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead, false);
                if (!rat.Has(appName))
                {
                    // The table is opened for read and upgraded only when a record must be added,
                    // so an existing name costs no write open.
                    rat.UpgradeOpen();
                    RegAppTableRecord rar = new RegAppTableRecord() { Name = appName };
                    rat.Add(rar);
                    tr.AddNewlyCreatedDBObject(rar, true);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Returns the length of the longest polyline in the drawing carrying the pipe application
        /// of this network, or 0 when there are none. App must have 15 or 16 characters, because
        /// any other length makes GetDomId return null.
        /// </summary>
        public static double LongestPipe(string App)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            Database db = Application.DocumentManager.MdiActiveDocument.Database;

            string domId = GetDomId(App);
            // Both accepted lengths lead to the same pipe name: a 15-character id gets "?" put in
            // front, and that first character is then replaced by "P".
            SelectionSet ss = SsGet("X", "LWPOLYLINE", "P" + domId.Substring(1));
            double maxLen = 0.0;
            Transaction tr = db.TransactionManager.StartTransaction();
            using (tr)
            {
                // SsGet returns null when nothing matches, so an empty id array stands in for it
                // and the loop is skipped.
                foreach (ObjectId o in ss?.GetObjectIds() ?? new ObjectId[0])
                {
                    Polyline op = (Polyline)tr.GetObject(o, OpenMode.ForRead);
                    if (maxLen < op.Length) maxLen = op.Length;
                }
            }
            return maxLen;
        }

        /// <summary>
        /// Inserts a block reference into the current space on sLayer and creates its attributes,
        /// taking values from inputAtt. If the block is not defined, nothing is added and the
        /// transaction ends without a commit.
        /// </summary>
        public static void InsertAndFillAttrib(Point3d insPt, string insName, Dictionary<string, string> inputAtt, string sLayer)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            // Insert the block and fill its attributes
            using (Transaction trx = db.TransactionManager.StartTransaction())
            {
                //-------------------------------
                BlockTable bt = trx.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (bt.Has(insName))
                {

                    BlockTableRecord btr = (BlockTableRecord)trx.GetObject(bt[insName], OpenMode.ForWrite);
                    // The reference is created at insPt with default scale and rotation, so
                    // BlockTransform places the attributes relative to that point.
                    BlockReference br = new BlockReference(insPt, btr.ObjectId) { Layer = sLayer };
                    BlockTableRecord ms = trx.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    ms.AppendEntity(br);
                    trx.AddNewlyCreatedDBObject(br, true);

                    if (btr.HasAttributeDefinitions)
                    {
                        foreach (ObjectId bo in btr)
                        {
                            AttributeDefinition ad = trx.GetObject(bo, OpenMode.ForRead) as AttributeDefinition;
                            if (ad != null)
                            {
                                AttributeReference ar = new AttributeReference();
                                // The attribute is placed from its definition before the Constant
                                // check; constant attributes are then skipped and never appended
                                // to the reference.
                                ar.SetAttributeFromBlock(ad, br.BlockTransform);
                                if (ad.Constant)
                                    continue;
                                ar.TextString = ad.TextString;

                                // get tag from definition
                                // get attributes and their original values (default values of the definitions)
                                // matche the tag with attributes name
                                // replace default value with NEW value (use inputAtt dictionary)
                                // create new attibute reference and append to blockreference
                                string tg = ad.Tag.ToUpper();
                                string ans;
                                // Tags are upper-cased before the lookup, so inputAtt must use
                                // upper-case keys; a tag not found in it keeps the definition's
                                // default text.
                                if (inputAtt.TryGetValue(tg, out ans))
                                {
                                    ar.TextString = ans;
                                }


                                br.AttributeCollection.AppendAttribute(ar);
                                // Each new attribute has to be appended to the reference and
                                // registered with the transaction, or it is not saved.
                                trx.AddNewlyCreatedDBObject(ar, true);
                            }
                        }
                    }
                    trx.Commit();
                }
            }
        }


        /// <summary>
        /// Returns the lowest outside invert level among the pipes listed in cppxd for this node.
        /// -1E8 is returned for an empty list, for any pipe that lacks STA, IL1, IL2 or THK, and
        /// for any exception.
        /// </summary>
        public static double LowestLevel(ObjectId oNod, string nwkId, string cppxd, double smp, bool noThk)
        {
            if (cppxd == "")
            {
               return -1E8;
            }
            // nwkId is the id without a prefix, so the pipe application is "P" plus the id.
            string appNId = "P" + nwkId;
            double ll = 1E8;
            try
            {
                string[] hnL = cppxd.Split(",");
                foreach (string s in hnL)
                {
                    double cpIlvl = 0;
                    ObjectId oPl = SuLib.HandEnt(s);

                    var plXd = SuLib.GetXdata(oPl, appNId);
                    if (plXd != null && plXd.TryGetValue("STA", out string plSta) && plSta != "" && plXd.TryGetValue("IL1", out string plI1) && plXd.TryGetValue("IL2", out string plI2)
                        && plXd.TryGetValue("THK", out string plThk))
                    {

                        double plThkD;
                        if (!double.TryParse(plThk, out plThkD))
                            plThkD = 0;
                        // A pipe whose STA handle is this node meets it at its start, so IL1 is
                        // used; any other pipe in the list is taken to end at this node, so IL2 is
                        // used.
                        if (plSta == oNod.Handle.ToString())
                        {
                            if (!double.TryParse(plI1, out cpIlvl)) cpIlvl = 0;
                        }
                        else
                        {
                            if (!double.TryParse(plI2, out cpIlvl)) cpIlvl = 0;
                        }
                        if (noThk) plThkD = 0;
                        // The level is lowered by the wall thickness plus smp, scaled by UUS2B: IL
                        // 10.0, THK 0.1 and smp 0.2 give 10.0 − UUS2B × 0.3. With noThk only smp
                        // is taken off.
                        double ilvlOutside = cpIlvl - Suvar.UUS2B * (plThkD + smp);
                        if (ilvlOutside < ll)
                        {
                            ll = ilvlOutside;
                        }
                    }

                    else
                    {
                        // A single incomplete pipe makes the whole result invalid, rather than
                        // leaving that pipe out.
                        return -1E8;
                    }
                }
                return ll;
            }
            catch
            {
                return -1E8;
            }
        }
        // Raises a single pipeline
        public static ObjectId LwUpOneTS(ObjectId oPLw, string nwId, Transaction tr)
        {
            // Builds a 3D polyline along a pipe, lifting each vertex onto a straight grade from
            // IL1 + radius at the start to IL2 + radius at the end, with the radius equal to
            // UUS2B·DIA/2. The caller's transaction must be committed by the caller. It returns
            // Null for missing data, a zero or unparsable DIA, or an error.
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            Dictionary<string, string> dn = GetXdata(oPLw, "P" + nwId);

            if (dn != null && dn.TryGetValue("DIA", out string dia)
                && dn.TryGetValue("STA", out string sta)
                && dn.TryGetValue("IL1", out string ilv1)
                && dn.TryGetValue("IL2", out string ilv2))
            {
                double l1;
                if (!double.TryParse(ilv1, out l1))
                {
                    l1 = 0;
                }
                double l2;
                if (!double.TryParse(ilv2, out l2))
                {
                    l2 = 0;
                }
                double diav;
                if (!double.TryParse(dia, out diav))
                {
                    diav = 0;
                }
                if (diav == 0)
                {
                    return ObjectId.Null;
                }
                double rad = Suvar.UUS2B * diav / 2;
                Point3dCollection pts = new Point3dCollection();
                Polyline pl = (Polyline)tr.GetObject(oPLw, OpenMode.ForWrite);
                BlockReference nd = (BlockReference)tr.GetObject(HandEnt(sta), OpenMode.ForRead);
                // The pipe is reversed when its end lies nearer to the STA node than its start, so
                // that StartPoint always gets IL1; this changes the drawing's polyline too.
                if ((nd.Position).DistanceTo(pl.StartPoint) > nd.Position.DistanceTo(pl.EndPoint))
                {
                    pl.ReverseCurve();
                }
                Point3d p1 = pl.StartPoint;
                Point3d p1a = new Point3d(p1.X, p1.Y, l1 + rad);
                Point3d p2 = pl.EndPoint;
                Point3d p2a = new Point3d(p2.X, p2.Y, l2 + rad);
                LineSegment3d kidLine1 = new LineSegment3d(p1a, p2a);

                double sep = pl.EndParam;
                try
                {
                    // Integer parameters are the vertices: an open polyline with three vertices
                    // has EndParam 2, so i takes the values 0, 1 and 2.
                    for (double i = 0; i <= sep; i++)
                    {
                        Point3d pp1 = pl.GetPointAtParameter(i);
                        // Projecting along Z picks the point on the graded line that is closest in
                        // plan, so a vertex off the chord still gets a height proportional to its
                        // position between the ends.
                        PointOnCurve3d par1 = kidLine1.GetProjectedClosestPointTo(pp1, Vector3d.ZAxis);
                        Point3d pp1a = new Point3d(pp1.X, pp1.Y, par1.Point.Z);
                        pts.Add(pp1a);
                        // insert kindpts
                        double cbul = pl.GetBulgeAt((int)i);
                        // A bulged segment is an arc, so it also gets the intermediate parameters
                        // i+0.1 to i+0.9 to follow its curve; the last vertex has no following
                        // segment, which is why i < sep is checked.
                        if (cbul != 0 && i < sep)
                        {
                            // The 0.95 bound ends the loop after nine points even when repeated
                            // additions of 0.1 drift slightly off.
                            for (double t = i + 0.1; t < i + 0.95; t = t + 0.1)
                            {
                                Point3d pp1t = pl.GetPointAtParameter(t);
                                PointOnCurve3d par1t = kidLine1.GetProjectedClosestPointTo(pp1t, Vector3d.ZAxis);
                                Point3d pp1at = new Point3d(pp1t.X, pp1t.Y, par1t.Point.Z);
                                pts.Add(pp1at);
                            }
                        }
                    }
                    // The point list is passed to SuMk.Polyline3D, and the id of the object it
                    // returns is the result.
                    Polyline3d c3 = SuMk.Polyline3D(pts, "0");
                    ObjectId r = c3.ObjectId;
                    return r;
                }
                catch
                {
                    ed.WriteMessage($"\nError in pipe: {oPLw.Handle} ");
                }
            }
            return ObjectId.Null;
        }


        /// <summary>
        /// Reverses a pipe whose start lies farther from its STA node than its end. It returns
        /// false when the data is missing, when STA or END is empty, or on an exception, and true
        /// otherwise, whether or not it reversed anything.
        /// </summary>
        public static bool FixReversedPipe(ObjectId oLw, string App, Transaction trx)
        {
            try
            {
                Dictionary<string, string> dn = SuLib.GetXdata(oLw, App);
                if (dn == null)
                {
                    return false; 
                }
          
                if (dn.TryGetValue("STA", out string sta) && sta != "" && dn.TryGetValue("END", out string end) && end != "")
                {
                    BlockReference nd = (BlockReference)trx.GetObject(HandEnt(sta), OpenMode.ForRead);
                    Curve pl = trx.GetObject(oLw, OpenMode.ForWrite) as Curve;

                    // The same rule as in LwUpOneTS, so a pipe fixed here already starts at its
                    // STA node when it is raised.
                    if ((nd.Position).DistanceTo(pl.StartPoint) > nd.Position.DistanceTo(pl.EndPoint))
                    {
                        pl.ReverseCurve();
                    }
                }
                else
                {
                    return false;
                }
            }
            catch
            { return false; }
                return true;
        }

    // Raises a single Node
        public static ObjectId LwUpOneNodeTS(ObjectId oNod, string nwrkId, Transaction tr)
        {
           // Builds a vertical two-point 3D polyline at the node's insertion point, running from
           // the lowest outside level of its connected pipes up to CVL. Null is returned when the
           // data is missing or bad, or when the lowest level is not below CVL.
           Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            // nwrkId has no prefix; the node application is "N" plus the id, and LowestLevel adds
            // "P" for the pipes.
            Dictionary<string, string> dn = GetXdata(oNod, "N" + nwrkId);

            if (dn != null && dn.TryGetValue("CPP", out string cpphr) && cpphr != "" 
                && dn.TryGetValue("CVL", out string cvl) && cvl != "" 
                && dn.TryGetValue("SMP", out string smp))
            {
                double cpVl;
                if (!double.TryParse(cvl, out cpVl))
                  return ObjectId.Null;

                double smpD;
                if (!double.TryParse(smp, out smpD))
                   smpD = 0;
                //----------------------------------
                double lowestLev = LowestLevel(oNod, nwrkId, cpphr, smpD, false);
                // -1E8 is LowestLevel's signal that a connected pipe could not be read.
                if (lowestLev == -1E8) return ObjectId.Null;

                // When the lowest level is not below CVL, there is nothing to draw.
                if (lowestLev >= cpVl) return ObjectId.Null;

                Point3dCollection pts = new Point3dCollection();
                BlockReference kindNd = (BlockReference)tr.GetObject(oNod, OpenMode.ForWrite);
                Point3d kPoin = kindNd.Position;
                Point3d p1a = new Point3d(kPoin.X, kPoin.Y, lowestLev);
                Point3d p1ae = new Point3d(kPoin.X, kPoin.Y, cpVl);
                if (p1a.DistanceTo(p1ae) == 0)
                {
                    ed.WriteMessage("\nDist err");
                    return ObjectId.Null;
                }
                pts.Add(p1a);
                pts.Add(p1ae);

                Polyline3d cpl = SuMk.Polyline3D(pts, "0");
                return cpl.ObjectId;
            }
            return ObjectId.Null;
        }

        // Returns SelectionSet(null if no match) matching prompt, type and
        // xdApp(regappName). prompt=="X" returns complete selection contained in drawing
        public static SelectionSet SsGet(string prompt, string types, string xdApp)
        {
            // Returns the objects of the given DXF type names that carry extended data under
            // xdApp, or null when the result status is not OK, for example when nothing matches or
            // the user cancels.
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            // The XDataStart entry followed by the application name makes the filter keep only
            // objects that have data under that name.
            TypedValue[] tv =
            {
                new TypedValue((int) DxfCode.Start, types),
                new TypedValue((int) DxfCode.XDataStart),
                new TypedValue((int) DxfCode.ExtendedDataRegAppName, xdApp)
            };
            SelectionFilter sf = new SelectionFilter(tv);
            PromptSelectionResult psrn;
            // "X" selects the whole drawing without prompting; an empty prompt uses the default
            // message.
            if (prompt == "X")
            {
                psrn = ed.SelectAll(sf);
            }
            else
            {
                PromptSelectionOptions pso = new PromptSelectionOptions
                {
                    MessageForAdding = prompt == "" ? "Select Objects " : prompt,

                    AllowDuplicates = false
                };
                psrn = ed.GetSelection(pso, sf);
            }

            return psrn.Status == PromptStatus.OK ? psrn.Value : null;
        }

        /// <summary>
        /// Returns every dynamic property as a name and value-text pair; a null or non-dynamic
        /// reference gives an empty list.
        /// </summary>
        public static List<Tuple<string, string>> GetDynProps(BlockReference brBlk)
        {
            List<Tuple<string, string>> dpList = new List<Tuple<string, string>>();
            if (brBlk != null && brBlk.IsDynamicBlock)
            {
                DynamicBlockReferencePropertyCollection pc = brBlk.DynamicBlockReferencePropertyCollection;
                foreach (DynamicBlockReferenceProperty prop in pc)
                {
                    dpList.Add(new Tuple<string, string>(prop.PropertyName, prop.Value.ToString()));
                }
            }
            return dpList;
        }

        /// <summary>
        /// Returns the text of the first dynamic property named exactly sPropName, or null when
        /// there is none or the block is not dynamic.
        /// </summary>
        public static string GetDynProp(BlockReference brBlk, string sPropName)
        {
            if (brBlk != null && brBlk.IsDynamicBlock)
            {
                DynamicBlockReferencePropertyCollection pc = brBlk.DynamicBlockReferencePropertyCollection;
                foreach (DynamicBlockReferenceProperty prop in pc)
                {
                    if (sPropName == prop.PropertyName)
                    {
                        return prop.Value.ToString();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the name, not the value, of the first dynamic property whose name starts with
        /// "Vis"; this name is what GetDynProp needs to read the visibility state.
        /// </summary>
        public static string GetVizParam(BlockReference brBlk)
        {
            if (brBlk != null && brBlk.IsDynamicBlock)
            {
                DynamicBlockReferencePropertyCollection pc = brBlk.DynamicBlockReferencePropertyCollection;
                foreach (DynamicBlockReferenceProperty prop in pc)
                {
                    if (prop.PropertyName.StartsWith("Vis"))
                    {
                        return prop.PropertyName;
                    }
                }
            }
            return null;
        }

        public static int GetVizParamNo(BlockReference brBlk)
        {
            //returns -1 if there is no visibility param
            int pno = -1;
            if (brBlk != null && brBlk.IsDynamicBlock)
            {
                DynamicBlockReferencePropertyCollection pc = brBlk.DynamicBlockReferencePropertyCollection;
                foreach (DynamicBlockReferenceProperty prop in pc)
                {
                    pno++;
                    // The prefix tested here is the shorter "Vi", so this index can point to a
                    // different property than the one GetVizParam names.
                    if (prop.PropertyName.StartsWith("Vi"))
                    {
                        return pno;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Sets the first property named sPropName and returns true; when there is no such
        /// property, or the block is not dynamic, it returns false and changes nothing.
        /// </summary>
        public static bool SetDynProp(BlockReference brBlk, string sPropName, object sPropValue)
        {
            if (brBlk != null && brBlk.IsDynamicBlock)
            {
                DynamicBlockReferencePropertyCollection pc = brBlk.DynamicBlockReferencePropertyCollection;
                foreach (DynamicBlockReferenceProperty prop in pc)
                {
                    if (sPropName == prop.PropertyName)
                    {
                        prop.Value = sPropValue;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps the selected objects that meet every criterion in inputList, and returns null for
        /// a null selection. The application name is taken from the first selected object and used
        /// for all of them.
        /// </summary>
        public static ObjectIdCollection Nwss(SelectionSet ss, Dictionary<string, string> inputList)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument; // curdoc is set here
            Editor ed = doc.Editor;

            if (ss == null)
            {
                return null;
            }
            // if selection has elements whose xdata is not examined, it chokes on empty sel    

            string xdappl = SuLib.GetSuApp(ss.GetObjectIds()[0]);

            // The progress meter is advanced once per object, and it must be stopped before
            // returning.
            ObjectIdCollection oIds = new();
            Acrx.ProgressMeter pmf = new Acrx.ProgressMeter();
            pmf.Start("Filtering");
            pmf.SetLimit(ss.Count);
            foreach (ObjectId oEnt in ss.GetObjectIds())
            {
                pmf.MeterProgress();
                bool matchFail = false;
                // Criteria are joined with AND: the first failure sets matchFail and ends the
                // checks for that object.
                foreach (KeyValuePair<string, string> fld in inputList)
                {
                    string keyWd = fld.Key;
                    string valWd = fld.Value;
                    
                    Dictionary<string, string> xIn;
                    // VIZ compares the value of the visibility property with the text of valWd.
                    if (keyWd == "VIZ")
                    {
                        using (Transaction tr = doc.TransactionManager.StartTransaction())
                        {
                            BlockReference brBlk = tr.GetObject(oEnt, OpenMode.ForRead) as BlockReference;
                            string dynP = GetVizParam(brBlk);
                            if (GetDynProp(brBlk, dynP) != valWd)
                            {
                                matchFail = true;
                                break;
                            }                            
                        }
                    }                        
                    else {  xIn = GetXdata(oEnt, xdappl);

                        switch (keyWd)
                        {
                            // LRG matches when the largest DIA among the node's connected pipes
                            // equals the number in valWd; text that does not parse counts as 0.
                            case "LRG":
                                {
                                    if (!xIn.TryGetValue("CPP", out string cpp))
                                    {
                                        matchFail = true;
                                        break;
                                    }
                                    double cppSize;
                                    double.TryParse(valWd, out cppSize);

                                    // MaxCppSize returns -1 after an exception, which is reported
                                    // and counts as a mismatch.
                                    double szMax = SuLib.MaxCppSize(oEnt, xdappl);
                                    if (szMax == -1)
                                    {
                                        ed.WriteMessage("\nError in node: {0}", oEnt.Handle.ToString());
                                        matchFail = true; break;
                                    }
                                    else if (szMax != cppSize)
                                    {
                                        matchFail = true;
                                    }
                                    break;
                                }

                            // CPP matches when the number of connected pipe handles equals valWd
                            // as a whole number: "1A,2B" matches "2".
                            case "CPP":
                                {
                                    if (xIn.TryGetValue("CPP", out string cpSiz))
                                    {
                                        string[] cpHandles = cpSiz.Split(",");
                                        if (!int.TryParse(valWd, out int cpCount) || cpHandles.Length != cpCount)
                                        {
                                            matchFail = true;
                                        }
                                        break;
                                    }
                                    else {
                                         matchFail = true; break;
                                    }
                                }
                            // DIA compares the size label from GetXSze exactly, for example "600 X
                            // 900" or "300".
                            case "DIA":
                                {
                                    string szString = GetXSze(oEnt, xdappl);
                                    if (szString != valWd) { matchFail = true; }
                                    break;
                                }
                            // PID matches when the NID of the start node or of the end node fits
                            // the valWd wildcard pattern.
                            case "PID":
                                {
                                    if (!xIn.TryGetValue("STA", out string sstahnd) || !xIn.TryGetValue("END", out string sendhnd))
                                    {
                                        matchFail = true; break;
                                    }
                                    // Node data is read under the node application of the same
                                    // network, made by putting "N" in place of the first letter.
                                    string sstaId = GetNodeId(sstahnd, "N" + xdappl.Substring(1));
                                    string sendId = GetNodeId(sendhnd, "N" + xdappl.Substring(1));

                                    if (Utils.WcMatchEx(sstaId, valWd, false) || Utils.WcMatchEx(sendId, valWd, false))
                                    {
                                        break;
                                    }
                                    else { matchFail = true; break; }
                                }
                            // Any other key is a wildcard match of valWd against that entry; a
                            // missing entry is a mismatch.
                            default:
                                {
                                    if (xIn.TryGetValue(keyWd, out string saval))
                                    {
                                        if (!Utils.WcMatchEx(saval, valWd, false))
                                        {
                                            matchFail = true;
                                        }
                                    }
                                    else
                                    {
                                        matchFail = true;
                                    break;
                                    }
                                    break;
                                }
                        }
                        // Inside a case, break only leaves the switch, so this check is what ends
                        // the loop over criteria.
                        if (matchFail) break;
                    }
                }
                if (!matchFail) oIds.Add(oEnt);
            }
            pmf.Stop();
            return oIds;
        }

        /// <summary>
        /// Returns the NID value of the node with the given handle, or null when the node has no
        /// data or no NID.
        /// </summary>
        public static string GetNodeId(string nodHandle, string app)
        {
            Dictionary<string, string> xin = GetXdata(HandEnt(nodHandle), app);
            if (xin == null || (!xin.TryGetValue("NID", out string sNid)))
                 return null;
            else
                return sNid;
        }

        /// <summary>
        /// Sets the visibility state of every block in the selection to the allowed value at index
        /// state. It returns how many were set, -1 when any block refuses, and -1 for an empty
        /// selection. The caller commits trans.
        /// </summary>
        public static int SetDynViz(SelectionSet blkSS, int state, Transaction trans)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            if (blkSS == null || blkSS.Count == 0)
            {
                return -1;
            }
            Acrx.ProgressMeter pmsd = new Acrx.ProgressMeter();
            pmsd.Start("Setting");
            pmsd.SetLimit(blkSS.Count);
            int count = 0;
            int paramPos = 0;
            bool fstCycl = true;
            foreach (ObjectId o in blkSS.GetObjectIds())
            {
                pmsd.MeterProgress();
                BlockReference blk = (BlockReference)trans.GetObject(o, OpenMode.ForWrite);
                // The position of the visibility property is found on the first block only and
                // reused for the rest, so all blocks must list their properties in the same order.
                if (fstCycl)
                {
                    paramPos = GetVizParamNo(blk);
                    fstCycl = false;
                }
                try
                {
                    // A first block without a visibility property gives position -1, and then
                    // every indexer call throws.
                    DynamicBlockReferenceProperty dbrp = blk.DynamicBlockReferencePropertyCollection[paramPos];
                    // state is an index into the allowed values: 0 picks the first listed state.
                    dbrp.Value = dbrp.GetAllowedValues()[state];
                    if (count >= 0) count++; // -1 stays once a block has refused the state
                }
                catch
                {
                    count = -1;
                }
            }
            pmsd.Stop();
            return count;
        }

        /// <summary>
        /// Builds the size label for one object: "DIA X width" for RECT, DIA alone for CIRC, and
        /// "SCT-DIA" for any other section. It returns null when any needed entry is missing.
        /// </summary>
        public static string GetXSze(ObjectId oPipNod, string appNP)
        {
            // Pipes take their width from BWD and nodes from WID.
            string sz = appNP.Substring(0, 1) == "P" ? "BWD" : "WID";
            Dictionary<string, string> ndXdata = GetXdata(oPipNod, appNP);
            if (ndXdata == null)
            {
                return null;
            }
            else if (!ndXdata.TryGetValue("DIA", out string dia))
            {
                return null;
            }
            else if (!ndXdata.TryGetValue(sz, out string wid))
            {
                return null;
            }
            else if (!ndXdata.TryGetValue("SCT", out string sect))
            {
                return null;
            }
            else
            {
                switch (sect)
                {
                    // DIA 600 and width 900 give "600 X 900".
                    case "RECT":
                        return (dia + " X " + wid);
                    case "CIRC":
                        return dia;
                    default:
                        return (sect + "-" + dia);
                }
            }
        }

        /// <summary>
        /// Returns the distinct size labels of every pipe or node of this application in the
        /// drawing, in sorted order. A single object without DIA, its width entry or SCT makes the
        /// whole result null, and no matches give an empty list.
        /// </summary>
        public static List<string> DiaGroups(string appNP)
        {
            // The first letter of the application name decides the object type: P selects
            // polylines and any other letter selects block inserts.
            SelectionSet ss = SuLib.SsGet("X", appNP.Substring(0, 1) == "P" ? "LWPOLYLINE" : "INSERT", appNP);
            string sz = appNP.Substring(0, 1) == "P" ? "BWD" : "WID";
            List<string> grpz = new List<string>();
            foreach (ObjectId o in ss?.GetObjectIds() ?? new ObjectId[0])
            {
                Dictionary<string, string> ndXdata = SuLib.GetXdata(o, appNP);
                if (!ndXdata.TryGetValue("DIA", out string dia))
                {
                    return null;
                }
                else if (!ndXdata.TryGetValue(sz, out string wid))
                {
                    return null;
                }
                else if (!ndXdata.TryGetValue("SCT", out string sect))
                {
                    return null;
                }
                else
                {
                    string grp;
                    switch (sect)
                    {
                        case "RECT":
                            grp = (dia + " X " + wid);
                            break;
                        case "CIRC":
                            grp = dia;
                            break;
                        default:
                            grp = (sect + "-" + dia);
                            break;
                    }

                    if (!grpz.Contains(grp))
                    {
                        grpz.Add(grp);
                    }

                }
            }
            // The sort compares text, not numbers, so "1000" comes before "300".
            grpz.Sort();
            return grpz;
        }

        /// <summary>
        /// Works like the other overload but on the given selection, which must not be null.
        /// </summary>
        public static List<string> DiaGroups(string appNP, SelectionSet ssNP)
        {
            string sz = appNP.Substring(0, 1) == "P" ? "BWD" : "WID";
            List<string> grpz = new List<string>();
            foreach (ObjectId o in ssNP.GetObjectIds())
            {
                Dictionary<string, string> ndXdata = SuLib.GetXdata(o, appNP);
                if (!ndXdata.TryGetValue("DIA", out string dia))
                {
                    return null;
                }
                else if (!ndXdata.TryGetValue(sz, out string wid))
                {
                    return null;
                }
                else if (!ndXdata.TryGetValue("SCT", out string sect))
                {
                    return null;
                }
                else
                {
                    string grp;
                    switch (sect)
                    {
                        case "RECT":
                            grp = (dia + " X " + wid);
                            break;
                        case "CIRC":
                            grp = dia;
                            break;
                        default:
                            grp = (sect + "-" + dia);
                            break;
                    }

                    if (!grpz.Contains(grp))
                    {
                        grpz.Add(grp);
                    }

                }
            }
            grpz.Sort();
            return grpz;
        }

        /// <summary>
        /// Zooms the current view so that it shows the combined extents of every id in idCol; the
        /// collection must have at least one id.
        /// </summary>
        public static void ZoomObjects(ObjectIdCollection idCol)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                using (ViewTableRecord viewTableRecord = ed.GetCurrentView())
                {
                    // Translate WCS coordinates to DCS
                    Matrix3d mat = Matrix3d.PlaneToWorld(viewTableRecord.ViewDirection);
                    // The matrix maps display coordinates to world coordinates by using the view
                    // direction, moving to the target and undoing the twist; its inverse then
                    // takes world extents into the view's own plane.
                    mat = Matrix3d.Displacement(viewTableRecord.Target - Point3d.Origin) * mat;
                    mat = Matrix3d.Rotation(-viewTableRecord.ViewTwist,
                                            viewTableRecord.ViewDirection,
                                            viewTableRecord.Target)
                          * mat;
                    // Once inverted, the matrix takes world coordinates into display coordinates,
                    // which is the space where CenterPoint, Width and Height are measured.
                    mat = mat.Inverse();
                    // Get geometric extents of the 0th object
                    Entity entity = (Entity)tr.GetObject(idCol[0], OpenMode.ForRead);  // The selection-set is already open for read
                    // The box starts from the first object and grows with each of the others,
                    // always in display coordinates.
                    Extents3d ext = entity.GeometricExtents;
                    ext.TransformBy(mat);

                    // Add the other objects´ extents
                    for(int i = 1; i < idCol.Count; i++)
                    {
                        entity = (Entity)tr.GetObject(idCol[i], OpenMode.ForRead);  // The selection-set is already open for read
                        Extents3d ext2 = entity.GeometricExtents;
                        ext2.TransformBy(mat);
                        // AddExtents widens the box to take in each object in turn.
                        ext.AddExtents(ext2);
                    }

                // Calculate the ratio between width and height of the current view; this will be used
                    // later to keep 'uniform' zoom scale
                    double viewRatio;
                    viewRatio = (viewTableRecord.Width / viewTableRecord.Height);

                    // Calculate the new width and height of the current view
                    double width;
                    double height;
                    // Width and height come from the box in display coordinates, since the view is
                    // sized in that space.
                    width = ext.MaxPoint.X - ext.MinPoint.X;
                    height = ext.MaxPoint.Y - ext.MinPoint.Y;

                    // Get the center of the 'box' containing the given entities
                    // (it needs to be further processed to be a center relative to the current view)
                    Point2d center;
                    // The center is the middle of that box and is already in view coordinates, as
                    // CenterPoint expects.
                    center = new Point2d((ext.MaxPoint.X + ext.MinPoint.X) * 0.5,
                                         (ext.MaxPoint.Y + ext.MinPoint.Y) * 0.5);

                    // Check to see if the new width fits in current window, and
                    // adjust as necessary
                    if (width > (height * viewRatio)) height = width / viewRatio;

                    // Resize and center the view
                    viewTableRecord.Height = height;
                    // With a view ratio of 2 and a box 100 wide and 30 high, 100 > 60, so the
                    // height grows to 50 and the box keeps the window's shape; a box taller than
                    // the ratio keeps its own size.
                    viewTableRecord.Width = width;
                    viewTableRecord.CenterPoint = center;

                    // Update the view
                    ed.SetCurrentView(viewTableRecord);
                }
                // Committing the transaction has no effect on the view, because it was set through
                // SetCurrentView.
                tr.Commit();
            }
        }

        // Select an entity
        public static ObjectId EntSel(PromptEntityOptions peo)
        {
            // Asks the user to pick one object and returns its id, or Null when the pick is
            // cancelled or fails.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // A null options object is replaced by a plain "Select Object" prompt.
            if (peo == null)
            {
                peo = new PromptEntityOptions("\nSelect Object: ");
            }

            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status == PromptStatus.OK)
            {
                return per.ObjectId;
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Builds a graded 3D polyline for each pipe, with the top of each pipe at IL + DIA/2 +
        /// THK, without UUS2B scaling and without reversing any pipe. One pipe with missing or
        /// unparsable values makes the whole call return null with no commit.
        /// </summary>
        public static ObjectIdCollection LwUp(ObjectId[] oPlArray, string pipNwId)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            // The first element is read before the try, so an empty array throws to the caller.
            ObjectId oPLw = oPlArray[0];
            ObjectIdCollection oc3s = new ObjectIdCollection();
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId o in oPlArray)
                    {
                        Dictionary<string, string> dn = GetXdata(o, "P" + pipNwId);
                        if (dn == null)
                        {
                            return null;
                        }
                        // The order of checks matters: keys are looked up first, then values
                        // parsed, and each failure returns at once.
                        if (!dn.TryGetValue("IL1", out string ilv1) || !dn.TryGetValue("IL2", out string ilv2))
                        {
                            return null;
                        }
                        if (!double.TryParse(ilv1, out double l1) || !double.TryParse(ilv2, out double l2))
                        {
                            return null;
                        }
                        if (!dn.TryGetValue("DIA", out string dia) || !dn.TryGetValue("THK", out string thk))
                        {
                            return null;
                        }
                        if (!double.TryParse(dia, out double diav) || !double.TryParse(thk, out double thkv))
                        {
                            return null;
                        }

                        Point3dCollection pts = new Point3dCollection();
                        Polyline pl = (Polyline)tr.GetObject(o, OpenMode.ForWrite);
                        Point3d p1 = pl.StartPoint;
                        // The end heights come from the unscaled DIA/2 + THK, whereas LwUpOneTS
                        // uses UUS2B × DIA/2.
                        Point3d p1a = new Point3d(p1.X, p1.Y, l1 + diav / 2 + thkv);
                        Point3d p2 = pl.EndPoint;
                        Point3d p2a = new Point3d(p2.X, p2.Y, l2 + diav / 2 + thkv);
                        LineSegment3d kidLine1 = new LineSegment3d(p1a, p2a);

                        double sep = pl.EndParam;
                        for (double i = 0; i <= sep; i++)
                        {
                            Point3d pp1 = pl.GetPointAtParameter(i);
                            PointOnCurve3d par1 = kidLine1.GetProjectedClosestPointTo(pp1, Vector3d.ZAxis);
                            Point3d pp1a = new Point3d(pp1.X, pp1.Y, par1.Point.Z);
                            pts.Add(pp1a);
                            // insert kindpts
                            double cbul = pl.GetBulgeAt((int)i);
                            if (cbul != 0 && i < sep)
                            {
                                for (double t = i + 0.1; t < i + 0.95; t += 0.1)
                                {
                                    Point3d pp1t = pl.GetPointAtParameter(t);
                                    PointOnCurve3d par1t = kidLine1.GetProjectedClosestPointTo(pp1t, Vector3d.ZAxis);
                                    Point3d pp1at = new Point3d(pp1t.X, pp1t.Y, par1t.Point.Z);
                                    pts.Add(pp1at);
                                }
                            }
                        }
                        // The vertex and arc sampling follows the same steps as in LwUpOneTS.
                        Polyline3d c3 = SuMk.Polyline3D(pts, "0");
                        oc3s.Add(c3.ObjectId);
                    }
                    tr.Commit();
                    return oc3s;
                }
            }
            catch { }
            return null;
        }

        // Raise a single row of pipes
        public static ObjectId LwUpOne(ObjectId oPLw, string pipNwId)
        {
            // Works like LwUp for a single pipe in its own transaction; it returns Null for
            // missing data or any exception, and otherwise returns the id of the new 3D polyline.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            ObjectId o3L = ObjectId.Null;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Dictionary<string, string> dn = GetXdata(oPLw, "P" + pipNwId);
                    if (dn == null) return ObjectId.Null;
                    if (!dn.TryGetValue("IL1", out string ilv1) || !dn.TryGetValue("IL2", out string ilv2))
                    {
                        return ObjectId.Null;
                    }
                    if (!double.TryParse(ilv1, out double l1) || !double.TryParse(ilv2, out double l2))
                    {
                        return ObjectId.Null;
                    }
                    if (!dn.TryGetValue("DIA", out string dia) || !dn.TryGetValue("THK", out string thk))
                    {
                        return ObjectId.Null;
                    }
                    if (!double.TryParse(dia, out double diav) || !double.TryParse(thk, out double thkv))
                    {
                        return ObjectId.Null;
                    }
                        Point3dCollection pts = new Point3dCollection();
                        Polyline pl = (Polyline)tr.GetObject(oPLw, OpenMode.ForWrite);
                        Point3d p1 = pl.StartPoint;
                        Point3d p1a = new Point3d(p1.X, p1.Y, l1 + diav / 2 + thkv);
                        Point3d p2 = pl.EndPoint;
                        Point3d p2a = new Point3d(p2.X, p2.Y, l2 + diav / 2 + thkv);
                        LineSegment3d kidLine1 = new LineSegment3d(p1a, p2a);

                        double sep = pl.EndParam;
                        for (double i = 0; i <= sep; i++)
                        {
                            Point3d pp1 = pl.GetPointAtParameter(i);
                            PointOnCurve3d par1 = kidLine1.GetProjectedClosestPointTo(pp1, Vector3d.ZAxis);
                            Point3d pp1a = new Point3d(pp1.X, pp1.Y, par1.Point.Z);
                            pts.Add(pp1a);
                            // insert kindpts
                            double cbul = pl.GetBulgeAt((int)i);
                            if (cbul != 0 && i < sep)
                            {
                                for (double t = i + 0.1; t < i + 0.95; t += 0.1)
                                {
                                    Point3d pp1t = pl.GetPointAtParameter(t);
                                    PointOnCurve3d par1t = kidLine1.GetProjectedClosestPointTo(pp1t, Vector3d.ZAxis);
                                    Point3d pp1at = new Point3d(pp1t.X, pp1t.Y, par1t.Point.Z);
                                    pts.Add(pp1at);
                                }
                            }
                        }
                        Polyline3d c3 = SuMk.Polyline3D(pts,"0");
                        o3L = c3.ObjectId;
                    
                    // The commit is reached only after the polyline has been built, since every
                    // early return leaves the using block first.
                    tr.Commit();
                    
                    
                }
            }
            catch { }
            return o3L;
        }

        /// <summary>
        /// Returns the angle, from 0 to 2π, measured about normal from the X axis of the plane with
        /// that normal to vector projected onto that plane.
        /// </summary>
        public static double GetRotation(Vector3d vector, Vector3d normal)
        {
            Plane plane = new Plane(Point3d.Origin, normal);
            // PlaneToWorld gives the plane's own X direction, so the angle for a tilted normal is
            // measured from that axis rather than from world X.
            Vector3d xAxis = Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(plane));
            // The vector is projected along the normal onto the plane, so any part of it along the
            // normal has no effect on the angle.
            return xAxis.GetAngleTo(vector.ProjectTo(normal, normal), normal);
        }

        /// <summary>
        /// Intersects the lines p1–p2 and p3–p4; with onSeg only points on both finite segments
        /// count, and otherwise the lines are infinite. The result of IntersectWith is returned as
        /// it is.
        /// </summary>
        public static Point3d[] Inters(Point3d p1, Point3d p2, Point3d p3, Point3d p4, bool onSeg)
        {
            LinearEntity3d l1;
            LinearEntity3d l2;
            if (onSeg)
            {
                l1 = new LineSegment3d(p1, p2);
                l2 = new LineSegment3d(p3, p4);
            }
            else
            {
                l1 = new Line3d(p1, p2);
                l2 = new Line3d(p3, p4);
            }
            return l1.IntersectWith(l2);
        }

        /// <summary>
        /// Brings a network id to 16 characters: a 15-character id gets "?" in front, a
        /// 16-character id is returned unchanged, and any other length gives null. Callers then
        /// replace the first character with the type letter.
        /// </summary>
        public static string GetDomId(string npNwkId)
        {
            switch (npNwkId.Length)
            {
                case 15:
                    return "?" + npNwkId;
                case 16:
                    return npNwkId;
                default:
                    return null;
            }
        }

        // Erase Block by Name

        public static bool EraseBlkByName(string blkName)
        {
            // Erases every reference to the named block and then its definition. It returns false
            // when the block is not found, when the definition still has references, or on an
            // exception; references that are already erased stay erased.
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            try
            {
                ObjectId blkId = GetBlkTblRecId(db, blkName);
                if (blkId.IsNull)
                {
                    return false;
                }

                EraseBlkRef(blkId); // false when the block has no references to erase

                // The definition is erased only when it has no references left, so its result
                // alone decides the return value.
                if (!EraseBlkTblRec(blkId))
                {
                    return false;
                }
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// Returns the block table record id for blkName, or Null for a null database, a blank name
        /// or an unknown block.
        /// </summary>
        public static ObjectId GetBlkTblRecId(Database db, string blkName)
        {
            ObjectId blkRecId = ObjectId.Null;

            if (db == null)
            {
                return ObjectId.Null;
            }

            if (String.IsNullOrWhiteSpace(blkName))
            {
                return ObjectId.Null;
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable blkTbl = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (blkTbl.Has(blkName)) blkRecId = blkTbl[blkName];
                tr.Commit();
            }
            return blkRecId;
        }

        /// <summary>
        /// Erases each reference that GetBlockReferenceIds reports for the block, and returns true
        /// only when there was at least one.
        /// </summary>
        public static bool EraseBlkRef(ObjectId blkId)
        {
            bool blkRefsExisted = false;

            if (blkId.IsNull) return false;

            Database db = blkId.Database;
            if (db == null) return false;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord blkTblRec = (BlockTableRecord)tr.GetObject(blkId, OpenMode.ForRead);
                ObjectIdCollection blkRefIds = blkTblRec.GetBlockReferenceIds(true, true);
                if (blkRefIds != null && blkRefIds.Count > 0)
                {
                    foreach (ObjectId oid in blkRefIds)
                    {
                        BlockReference blkRef = (BlockReference)tr.GetObject(oid, OpenMode.ForWrite);
                        blkRef.Erase();
                    }
                    blkRefsExisted = true;
                }
                tr.Commit();
            }
            return blkRefsExisted;
        }

        /// <summary>
        /// Erases the block definition only when it has no references, and returns whether it did.
        /// </summary>
        public static bool EraseBlkTblRec(ObjectId blkTblRecId)
        {
            bool eraseOK = false;
            if (blkTblRecId.IsNull) return false;

            Database db = blkTblRecId.Database;
            if (db == null) return false;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord blkTblRec = (BlockTableRecord)tr.GetObject(blkTblRecId, OpenMode.ForRead);
                ObjectIdCollection blkRefIds = blkTblRec.GetBlockReferenceIds(true, true);
                if (blkRefIds == null || blkRefIds.Count == 0)
                {
                    blkTblRec.UpgradeOpen();
                    blkTblRec.Erase();
                    eraseOK = true;
                }
                tr.Commit();
            }
            return eraseOK;
        }

        /// <summary>
        /// Reads one value as a number: -1E8 when the key is missing and 0 when the text does not
        /// parse.
        /// </summary>
        public static double XdAssocDbl(string xdkey, Dictionary<string, string> xdataDic)
        {
            if (!xdataDic.TryGetValue(xdkey, out string vs))
            {
                return -1E8;
            }
            if (!double.TryParse(vs, out double vd))
            {
                return 0;
            }
            else return vd;
        }

        /// <summary>
        /// Returns the raw text for xdkey, or null when it is absent.
        /// </summary>
        public static string XdAssocStr(string xdkey, Dictionary<string, string> xdataDic)
        {
            if (!xdataDic.TryGetValue(xdkey, out string vs))
            {
                return null;
            }
            else return vs;
        }

        /// <summary>
        /// Drops the first and last characters, which are the outer delimiters, and then splits at
        /// commas outside double quotes; "(a,\"b,c\",d)" gives a, "b,c" and d, with the quotes
        /// kept. Input shorter than two characters throws.
        /// </summary>
        public static string[] CsvToArray(string csv)
        {
            // A comma is a split point only when an even number of quotes follows it, which means
            // it lies outside any quoted part.
            Regex CSVParser = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
            return CSVParser.Split(csv.Substring(1, csv.Length - 2));
        }

        /// <summary>
        /// From entries of the form "key value", returns the values whose key is str, in list
        /// order: "STA" with ["STA 1A", "END 2B", "STA 3C"] gives ["1A", "3C"].
        /// </summary>
        public static List<string> Assoc(string str, List<string> hnd_lst)
        {
            List<string> lst_outwords = new List<string>();
            foreach (string w in hnd_lst)
            {
                // The space in the test stops "ST" from matching an entry that starts with "STA".
                if (w.StartsWith(str + " "))
                {
                    lst_outwords.Add(w.Substring(str.Length + 1));
                }
            }
            return lst_outwords;
        }
    }
}
