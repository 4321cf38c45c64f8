/*
 * Finds and marks clearance clashes between two networks. Each network has pipes (lightweight
 * polylines) and nodes (block references), and the selection filters here match them by the xdata
 * application names "P"+id and "N"+id. NwkXnwk drives the search. For each item in the first
 * network, a Get-Near selector collects candidates from the other network inside a window widened
 * by the largest radii plus the required clearance. PxP, NxP or NxN then measures the true 3D
 * distance between curves obtained through SuLib and inserts an attributed marker block where the
 * clearance falls short. Sdv, CurveXcurve, GetPPxLw and GetNearPipes2Pipe are separate helpers,
 * and GetPPxLw builds on CurveXcurve.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core;

namespace SmartLib
{
    class SuClashes
    {
        // ********************************************************
        public static void NwkXnwk(string nwkId1, string nwknam1, string nwkId2, string nwknam2, double minClear, bool doNodeX)
        {
            // Both the editor and the database come from whichever document is active when the
            // command runs, so every later call works on that same drawing.
            Editor ed = Acad.Application.DocumentManager.MdiActiveDocument.Editor;
            Database db = Acad.Application.DocumentManager.MdiActiveDocument.Database;
            SelectionSet C1 = SuLib.SsGet("X", "LWPOLYLINE", "P" + nwkId1);
            SelectionSet C2 = SuLib.SsGet("X", "LWPOLYLINE", "P" + nwkId2);
            SelectionSet C1n = SuLib.SsGet("X", "INSERT", "N" + nwkId1);
            SelectionSet C2n = SuLib.SsGet("X", "INSERT", "N" + nwkId2);
            SelectionSet C1p, C2p, C1np, C2np;
            string nwkIDL, nwkIDS, nwknmL, nwknmS;

            // Swaps the roles so that C1p is the network with no more pipes than the other. The
            // outer loops run one crossing-window selection per item, so iterating the smaller set
            // means fewer selections. After the swap, every ...L variable refers to the network
            // with fewer (or equal) pipes and every ...S variable refers to the other one.
            if (C1.Count > C2.Count)
            {
                C1p = C2;
                C2p = C1;
                C1np = C2n;
                C2np = C1n;
                nwkIDL = nwkId2;
                nwkIDS = nwkId1;
                nwknmL = nwknam2;
                nwknmS = nwknam1;
            }
            else
            {
                C1p = C1;
                C2p = C2;
                C1np = C1n;
                C2np = C2n;
                nwkIDL = nwkId1;
                nwkIDS = nwkId2;
                nwknmL = nwknam1;
                nwknmS = nwknam2;
            }

            // The largest radius found in each set is used only to size the search windows below.
            // A window built from the largest radii cannot miss a pair whose surfaces come within
            // minClear.
            double maxRad1 = SuLib.MaxBoundRad(C1p, "P" + nwkIDL);
            double maxRad2 = SuLib.MaxBoundRad(C2p, "P" + nwkIDS);
            double maxRad1n = SuLib.MaxBoundRad(C1np, "N" + nwkIDL);
            double maxRad2n = SuLib.MaxBoundRad(C2np, "N" + nwkIDS);

            // Zooms the view to the pipes of the network that every inner selection searches.
            // SelectCrossingWindow only finds objects within the current view, so entities outside
            // it could be missed.
            ObjectIdCollection objIdCol = new ObjectIdCollection(C2p.GetObjectIds());
            SuLib.ZoomObjects(objIdCol);

            int iterations_P1_P2 = 0;
            int iterations_N1_P2 = 0;
            int iterations_P1_N2 = 0;
            int iterations_N1_N2 = 0;
            // Each term matches one of the four loops below, in order: C1p, C1np, C2np and C1np
            // again. Because of this, the limit equals the number of MeterProgress calls, except
            // in the first loop, where a skipped pipe does not advance the meter.
            int totalIterations = doNodeX ? C1p.Count + C1np.Count + C2np.Count + C1np.Count : C1p.Count;
            int iterationsCounter = 0;
            ProgressMeter pm = new ProgressMeter();
            pm.Start(nwknmL + " X " + nwknmS);
            pm.SetLimit(totalIterations);
            DateTime t0 = DateTime.Now;
            int found_PxP = 0;

            double warningDistance;

            // The window margin adds both maximum outer radii and the required clearance. For
            // example, maximum radii of 0.3 and 0.5 with minClear 0.2 widen the pipe's extents by
            // 1.0 on each side.
            warningDistance = maxRad1 + maxRad2 + minClear;
            foreach (ObjectId l1 in C1p.GetObjectIds())
            {
                double l1SmallRad = SuLib.GetBoundaryRad(l1, "P" + nwkIDL);
                // A value of -1 marks a pipe whose radius could not be read. Such a pipe is
                // skipped before the meter advances, so the meter may stop short of its limit.
                if (l1SmallRad == -1)
                    continue;
                pm.MeterProgress();
                iterationsCounter++;
                // A null result means the window selection found nothing, or did not return OK,
                // for the other network's pipes near this one.
                SelectionSet near2 = GetNearPipes2PipesZ(l1, nwkIDS, warningDistance);
                if (near2 != null)
                    foreach (ObjectId l2 in near2.GetObjectIds())
                    {
                        iterations_P1_P2++;
                        double l2SmallRad = SuLib.GetBoundaryRad(l2, "P" + nwkIDS);
                        if (l2SmallRad == -1)
                            continue;

                        // PxP inserts the marker itself. Here the result is only counted.
                        bool found = PxP(l1, l2, nwkIDL, nwknmL, nwkIDS, nwknmS, l1SmallRad, l2SmallRad, minClear);
                        if (found)
                            found_PxP++;
                    }
            }

            // When node checks are off, only the pipe-against-pipe total is reported and the meter
            // is stopped.
            if (doNodeX == false)
            {
                pm.Stop();
                ed.WriteMessage($"\n Found pipe clashes: {found_PxP}");
                ed.WriteMessage($"\n Time: {DateTime.Now - t0}");
            }
            else
            {
                int found_NxP = 0;

                // Node-against-pipe pass: nodes of the first network against pipes of the second.
                // The margin pairs the node maximum radius with the pipe maximum radius of the
                // other network.
                warningDistance = maxRad1n + maxRad2 + minClear;
                foreach (ObjectId l1 in C1np.GetObjectIds())
                {
                    pm.MeterProgress();
                    iterationsCounter++;
                    double l1Rad = SuLib.GetBoundaryRad(l1, "N" + nwkIDL);

                    SelectionSet near2 = GetNearPipeZ2Node(l1, nwkIDS, warningDistance);
                    if (near2 != null)
                        foreach (ObjectId l2 in near2.GetObjectIds())
                        {
                            iterations_N1_P2++;
                            double l2Rad = SuLib.GetBoundaryRad(l2, "P" + nwkIDS);
                            bool found = NxP(l1, l2, nwkIDL, nwknmL, nwkIDS, nwknmS, l1Rad, l2Rad, minClear);
                            if (found)
                                found_NxP++;
                        }
                }

                // Mirror pass: nodes of the second network against pipes of the first. The NxP
                // arguments below are swapped so that the node network always comes first.
                warningDistance = maxRad2n + maxRad1 + minClear;
                foreach (ObjectId l1 in C2np.GetObjectIds())
                {
                    pm.MeterProgress();
                    iterationsCounter++;
                    double l1Rad = SuLib.GetBoundaryRad(l1, "N" + nwkIDS);

                    SelectionSet near2 = GetNearPipeZ2Node(l1, nwkIDL, warningDistance);
                    if (near2 != null)
                        foreach (ObjectId l2 in near2.GetObjectIds())
                        {
                            iterations_P1_N2++;
                            double l2Rad = SuLib.GetBoundaryRad(l2, "P" + nwkIDL);
                            bool found = NxP(l1, l2, nwkIDS, nwknmS, nwkIDL, nwknmL, l1Rad, l2Rad, minClear);
                            if (found)
                                found_NxP++;
                        }
                }

                // Node-against-node pass. Its margin uses both node maximum radii.
                warningDistance = maxRad1n + maxRad2n + minClear;
                int found_NxN = 0;
                foreach (ObjectId l1 in C1np.GetObjectIds())
                {
                    pm.MeterProgress();
                    iterationsCounter++;
                    double l1Rad = SuLib.GetBoundaryRad(l1, "N" + nwkIDL);

                    SelectionSet near2 = GetNearNodeZ(l1, nwkIDS, warningDistance);
                    if (near2 != null)
                    {
                        // This counter rises once per node that has any neighbours, not once per
                        // pair checked.
                        iterations_N1_N2++;
                        foreach (ObjectId l2 in near2.GetObjectIds())
                        {
                            double l2Rad = SuLib.GetBoundaryRad(l2, "N" + nwkIDS);
                            bool found = NxN(l1, l2, nwkIDL, nwknmL, nwkIDS, nwknmS, l1Rad, l2Rad, minClear);
                            if (found)
                                found_NxN++;
                        }
                    }
                }
                ed.WriteMessage($"\n Time: {DateTime.Now - t0}");
                pm.Stop();
                // Found counts are reported per kind of pair. The iteration counters are not
                // printed.
                ed.WriteMessage($"\n Pipes-X-Pipes: {found_PxP}   Nodes-X-Pipes: {found_NxP}   Nodes-X-Nodes: {found_NxN}\n");
            }
        }

        // ********************************************************
        public static double Sdv(double iL1, double iL2, double Len)
        {

            // Returns the ratio of sloped length to horizontal length, 1/cos(atan(rise/run)),
            // which equals sqrt(1+(rise/run)^2). For example, levels 10 and 13 over Len 4 give
            // atan(0.75), whose cosine is 0.8, so the result is 1.25. Double division does not
            // throw, so Len 0 gives a very large value or NaN rather than reaching the catch.
            try
            {
                return 1.0 / Math.Cos(Math.Atan(Math.Abs(iL2 - iL1) / Len));
            }
            catch
            {
                return 0;
            }
        }

        // ********************************************************
        public static bool PxP(ObjectId oPl1, ObjectId oPl2, string nwkId1, string nwkName1, string nwkId2, string nwkName2, double outRad1, double outRad2, double minClear)
        {
            Document mdiActiveDocument = Acad.Application.DocumentManager.MdiActiveDocument;
            Database database = mdiActiveDocument.Database;
            Editor ed = mdiActiveDocument.Editor;

            // Name of the marker block that is inserted for each clash.
            string bName = Suvar.SUX01;

            double clearance;
            Point3d pClearance = new Point3d();
            Dictionary<string, string> atDictionary = new Dictionary<string, string>();
            try
            {
                // The transaction is disposed without Commit, so any database change made inside
                // it is rolled back. Only reading happens here; the marker is inserted after the
                // transaction ends.
                using (Transaction tx = database.TransactionManager.StartTransaction())
                {
                    // SuLib.LwUpOneTS returns an id that is opened below as a Polyline3d. A null
                    // id aborts the check and reports the pipe's handle.
                    ObjectId l1O = SuLib.LwUpOneTS(oPl1, nwkId1, tx);
                    if (l1O == ObjectId.Null)
                    {
                        ed.WriteMessage($"\n Error in pipe {oPl1.Handle}");
                        return false;
                    }
                    ObjectId l2O = SuLib.LwUpOneTS(oPl2, nwkId2, tx);
                    if (l2O == ObjectId.Null)
                    {
                        ed.WriteMessage($"\n Error in pipe {oPl2.Handle}");
                        return false;
                    }

                    Polyline3d l1 = tx.GetObject(l1O, OpenMode.ForRead) as Polyline3d;
                    Polyline3d l2 = tx.GetObject(l2O, OpenMode.ForRead) as Polyline3d;

                    // The distance between the two curves is measured in 3D, so pipes that cross
                    // in plan but sit at different levels are not reported unless they come within
                    // reach of each other.
                    double minDistance = l1.GetGeCurve().GetDistanceTo(l2.GetGeCurve());
                    // Clearance is the centreline distance minus both outer radii. For example, a
                    // distance of 1.2 with radii 0.3 and 0.4 gives 0.5, which is a clash when
                    // minClear is 0.6.
                    clearance = minDistance - outRad1 - outRad2;

                    if (clearance < minClear)
                    {
                        var c1Points = l1.GetGeCurve().GetClosestPointTo(l2.GetGeCurve());
                        var c2Points = l2.GetGeCurve().GetClosestPointTo(l1.GetGeCurve());
                        if (c1Points.Length > 0 && c2Points.Length > 0)
                        {
                            Point3d c1Point = c1Points[0].Point;
                            Point3d c2Point = c2Points[0].Point;

                            // The marker goes at the closest point on the first curve, flattened
                            // to Z 0.
                            pClearance = new Point3d(c1Point.X, c1Point.Y, 0);

                            // The level shown for each pipe is the Z of its closest point minus
                            // its outer radius, which is the bottom of the pipe surface at that
                            // spot.
                            string iL1 = " (IL=" + (c1Point.Z - outRad1).ToString("F2") + ")";
                            string iL2 = " (IL=" + (c2Point.Z - outRad2).ToString("F2") + ")";
                            string nw1;
                            string nw2;
                            // The pipe whose closest point is higher is listed first, in ND1. %%C
                            // is the drawing's diameter-symbol code, and the diameter is twice the
                            // radius scaled by Suvar.UUB2S, shown with no decimals.
                            if (c2Point.Z > c1Point.Z)
                            {
                                nw1 = nwkName2 + " %%C" + (2 * outRad2 * Suvar.UUB2S).ToString("F0") + iL2;
                                nw2 = nwkName1 + " %%C" + (2 * outRad1 * Suvar.UUB2S).ToString("F0") + iL1;
                            }
                            else
                            {
                                nw1 = nwkName1 + " %%C" + (2 * outRad1 * Suvar.UUB2S).ToString("F0") + iL1;
                                nw2 = nwkName2 + " %%C" + (2 * outRad2 * Suvar.UUB2S).ToString("F0") + iL2;
                            }
                            atDictionary.Add("CLEA", "Clearance: " + $"{clearance:F2}");
                            atDictionary.Add("ND1", nw1);
                            atDictionary.Add("ND2", nw2);
                            // Every attribute key is filled, some with empty text, so the block
                            // always receives the same six keys.
                            atDictionary.Add("PRO", "");
                            atDictionary.Add("ND1B", "");
                            atDictionary.Add("ND2B", "");
                        }
                    }
                }
                // This check is outside the transaction. It still inserts a marker, at the origin
                // with no attributes, when a clash was found but no closest points came back.
                if (clearance < minClear)
                {
                    SuLib.InsertAndFillAttrib(pClearance, bName, atDictionary, "0");
                    return true;
                }
            }
            catch
            {
                // Any exception, whether from opening the entities, the geometry calls or the
                // insert, is reported with both handles and counts as no clash.
                ed.WriteMessage($"\n Error in {oPl1.Handle} or {oPl2.Handle}");
                return false;
            }

            return false;
        }

        // ********************************************************
        public static bool NxP(ObjectId Nod, ObjectId Pip, string nodNwId, string nodNwName, string pipNwId, string PipNwName, double nodRad, double pipRad, double minClear)
        {
            Document mdiActiveDocument = Acad.Application.DocumentManager.MdiActiveDocument;
            Database database = mdiActiveDocument.Database;

            string bName = Suvar.SUX01;

            double clearance;
            Point3d pClearance = new Point3d();
            Dictionary<string, string> atDictionary = new Dictionary<string, string>();
            // Unlike PxP, this method has no try/catch, so exceptions from SuLib or the geometry
            // calls propagate to NwkXnwk.
            using (Transaction tx = database.TransactionManager.StartTransaction())
            {
                // The node is turned into a curve through SuLib.LwUpOneNodeTS and read as a
                // Polyline3d. This lets the same curve-to-curve distance work for a node against a
                // pipe.
                ObjectId nO = SuLib.LwUpOneNodeTS(Nod, nodNwId, tx);
                if (nO == ObjectId.Null) return false;
                ObjectId pO = SuLib.LwUpOneTS(Pip, pipNwId, tx);
                if (pO == ObjectId.Null) return false;

                Polyline3d node = tx.GetObject(nO, OpenMode.ForRead) as Polyline3d;
                Polyline3d pipe = tx.GetObject(pO, OpenMode.ForRead) as Polyline3d;

                double minDistance = node.GetGeCurve().GetDistanceTo(pipe.GetGeCurve());
                // The node radius takes the place of the second pipe radius in the same clearance
                // formula that PxP uses.
                clearance = minDistance - nodRad - pipRad;

                if (clearance < minClear)
                {
                    var cPoints = node.GetGeCurve().GetClosestPointTo(pipe.GetGeCurve());
                    var pPoints = pipe.GetGeCurve().GetClosestPointTo(node.GetGeCurve());
                    if (cPoints.Length > 0 && pPoints.Length > 0)
                    {
                        Point3d cPoint = cPoints[0].Point;
                        Point3d pPoint = pPoints[0].Point;
                        pClearance = new Point3d(cPoint.X, cPoint.Y, 0);
                        // The pipe label follows PxP's format: diameter plus the bottom-of-pipe
                        // level at its closest point.
                        string pipeName = PipNwName + " %%C" + (pipRad * Suvar.UUB2S * 2).ToString("F0") + " (IL=" + (pPoint.Z - pipRad).ToString("F2") + ")";
                        // The node label shows the Z of the closest point on the node curve, after
                        // "AT:".
                        string nodeName = nodNwName + "  AT:" + cPoint.Z.ToString("F2");

                        atDictionary.Add("CLEA", "Clearance: " + $"{clearance:F2}");
                        // The pipe text goes in ND1 and the node text goes in ND2B. The other keys
                        // are left empty.
                        atDictionary.Add("ND1", pipeName);
                        atDictionary.Add("ND2", "");
                        atDictionary.Add("PRO", "");
                        atDictionary.Add("ND1B", "");
                        atDictionary.Add("ND2B", nodeName);
                    }
                }
            }
            if (clearance < minClear)
            {
                SuLib.InsertAndFillAttrib(pClearance, bName, atDictionary, "0");
                return true;
            }
            return false;
        }

        // ********************************************************
        public static bool NxN(ObjectId Nod1, ObjectId Nod2, string nodNwId1, string nw1nm, string nodNwId2, string nw2nm, double nRad1, double nRad2, double minClear)
        {
            Document mdiActiveDocument = Acad.Application.DocumentManager.MdiActiveDocument;
            Database database = mdiActiveDocument.Database;

            string bName = Suvar.SUX01;

            double clearance;
            Point3d pClearance = new Point3d();
            Dictionary<string, string> atDictionary = new Dictionary<string, string>();
            using (Transaction tx = database.TransactionManager.StartTransaction())
            {
                // Both nodes go through the same conversion as in NxP, and a failure on either one
                // returns false without a message.
                ObjectId n1O = SuLib.LwUpOneNodeTS(Nod1, nodNwId1, tx);
                if (n1O == ObjectId.Null) return false;
                ObjectId n2O = SuLib.LwUpOneNodeTS(Nod2, nodNwId2, tx);
                if (n2O == ObjectId.Null) return false;

                Polyline3d n1 = tx.GetObject(n1O, OpenMode.ForRead) as Polyline3d;
                Polyline3d n2 = tx.GetObject(n2O, OpenMode.ForRead) as Polyline3d;

                double minDistance = n1.GetGeCurve().GetDistanceTo(n2.GetGeCurve());
                clearance = minDistance - nRad1 - nRad2;

                if (clearance < minClear)
                {
                    var c1Points = n1.GetGeCurve().GetClosestPointTo(n2.GetGeCurve());
                    var c2Points = n2.GetGeCurve().GetClosestPointTo(n1.GetGeCurve());
                    if (c1Points.Length > 0 && c2Points.Length > 0)
                    {
                        Point3d c1Point = c1Points[0].Point;
                        Point3d c2Point = c2Points[0].Point;
                        // The marker sits midway between the two closest points in plan. For
                        // example, (10,4) and (12,8) give (11,6).
                        double x = (c1Point.X + c2Point.X) / 2;
                        double y = (c1Point.Y + c2Point.Y) / 2;
                        pClearance = new Point3d(x, y, 0);

                        string nw1 = nw1nm;
                        string nw2 = nw2nm;

                        atDictionary.Add("CLEA", "Clearance: " + $"{clearance:F2}");
                        atDictionary.Add("ND1", "");
                        atDictionary.Add("ND2", "");
                        atDictionary.Add("PRO", "");
                        // Node-against-node markers carry only the two network names, in ND1B and
                        // ND2B, with no size or level.
                        atDictionary.Add("ND1B", nw1);
                        atDictionary.Add("ND2B", nw2);
                    }
                }
            }
            if (clearance < minClear)
            {
                SuLib.InsertAndFillAttrib(pClearance, bName, atDictionary, "0");
                return true;
            }
            return false;
        }

        // ********************************************************
        public static SelectionSet GetNearPipeZ2Node(ObjectId oNodId, string nwkid, double margin)
        {
            Editor ed = Acad.Application.DocumentManager.MdiActiveDocument.Editor;
            Database db = Acad.Application.DocumentManager.MdiActiveDocument.Database;
            try
            {
                Transaction tx = db.TransactionManager.StartTransaction();
                using (tx)
                {
                    // The cast throws if the id is not a block reference. The catch below turns
                    // that into a message and a null result.
                    BlockReference bRef = (BlockReference)tx.GetObject(oNodId, OpenMode.ForRead);
                    Point3d minPoint = bRef.Position;
                    Point3d maxPoint = bRef.Position;
                    var flt = new[]
                    {
                        new TypedValue((int) DxfCode.Start,"LWPOLYLINE"),
                        new TypedValue((int) DxfCode.XDataStart),
                        new TypedValue((int) DxfCode.ExtendedDataRegAppName, "P"+nwkid),
                    };
                    // The window is a square of side 2×margin centred on the insertion point, in
                    // plan at Z 0. The insertion point alone is used, so the node's own extent
                    // must be covered by the margin.
                    minPoint = new Point3d(minPoint.X - margin, minPoint.Y - margin, 0);
                    maxPoint = new Point3d(maxPoint.X + margin, maxPoint.Y + margin, 0);
                    SelectionFilter filter = new SelectionFilter(flt);
                    // Crossing selection returns every matching polyline that touches the window,
                    // not only those fully inside it. It only sees objects within the current
                    // view.
                    PromptSelectionResult selRes = ed.SelectCrossingWindow(minPoint, maxPoint, filter);
                    if (selRes.Status == PromptStatus.OK)
                    {
                        return selRes.Value;
                    }
                }
                // Null covers both an empty selection and a cancelled or failed selection. Callers
                // treat null as no candidates.
                return null;
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n Error in node {oNodId.Handle}: {ex.Message}");
                return null;
            }
        }

        // ********************************************************
        public static SelectionSet GetNearNodeZ(ObjectId oNode, string nwkid, double margin)
        {
            Editor ed = Acad.Application.DocumentManager.MdiActiveDocument.Editor;
            Database db = Acad.Application.DocumentManager.MdiActiveDocument.Database;
            // Same window search as GetNearPipeZ2Node, but for block references tagged "N"+nwkid.
            // There is no catch here, so an id that is not a block reference throws to the caller.
            Transaction tx = db.TransactionManager.StartTransaction();
            using (tx)
            {
                BlockReference bRef = (BlockReference)tx.GetObject(oNode, OpenMode.ForRead);
                Point3d minPoint = bRef.Position;
                Point3d maxPoint = bRef.Position;
                var flt = new[]
                {
                    new TypedValue((int) DxfCode.Start,"INSERT"),
                    new TypedValue((int) DxfCode.XDataStart),
                    new TypedValue((int) DxfCode.ExtendedDataRegAppName, "N"+nwkid)
                };
                minPoint = new Point3d(minPoint.X - margin, minPoint.Y - margin, 0);
                maxPoint = new Point3d(maxPoint.X + margin, maxPoint.Y + margin, 0);
                SelectionFilter filter = new SelectionFilter(flt);
                PromptSelectionResult selRes = ed.SelectCrossingWindow(minPoint, maxPoint, filter);
                if (selRes.Status == PromptStatus.OK)
                {
                    return selRes.Value;
                }
            }
            return null;
        }

        // ********************************************************
        public static SelectionSet GetNearPipes2PipesZ(ObjectId lwPipe, string nwkid, double margin)
        {
            Editor ed = Acad.Application.DocumentManager.MdiActiveDocument.Editor;
            Database db = Acad.Application.DocumentManager.MdiActiveDocument.Database;
            Transaction tx = db.TransactionManager.StartTransaction();
            using (tx)
            {
                // The `as` cast yields null for anything other than a lightweight polyline. The
                // extents read on the next line would then throw, with no catch in this method.
                Polyline pPoly = tx.GetObject(lwPipe, OpenMode.ForRead) as Polyline;
                Point3d minPoint = pPoly.GeometricExtents.MinPoint;
                Point3d maxPoint = pPoly.GeometricExtents.MaxPoint;
                // The window is the polyline's plan extents grown by margin on every side. Z is
                // dropped because the selection works in plan.
                minPoint = new Point3d(minPoint.X - margin, minPoint.Y - margin, 0);
                maxPoint = new Point3d(maxPoint.X + margin, maxPoint.Y + margin, 0);
                var flt = new[]
                {
                    new TypedValue((int) DxfCode.Start,"LWPOLYLINE"),
                    new TypedValue((int) DxfCode.XDataStart),
                    new TypedValue((int) DxfCode.ExtendedDataRegAppName, "P"+nwkid)
                };
                SelectionFilter filter = new SelectionFilter(flt);
                PromptSelectionResult selRes = ed.SelectCrossingWindow(minPoint, maxPoint, filter);
                if (selRes.Status == PromptStatus.OK)
                {
                    SelectionSet sSet = selRes.Value;
                    return sSet;
                }
            }
            return null;
        }

        // ********************************************************
        public static SelectionSet GetNearPipes2Pipe(ObjectId lwPipe, string nwkid, double margin)
        {
            Editor ed = Acad.Application.DocumentManager.MdiActiveDocument.Editor;
            Database db = Acad.Application.DocumentManager.MdiActiveDocument.Database;
            Transaction tx = db.TransactionManager.StartTransaction();
            using (tx)
            {
                // Any entity is accepted here, because only its extents are read.
                Entity pPoly = tx.GetObject(lwPipe, OpenMode.ForRead) as Entity;
                Point3d minPoint = pPoly.GeometricExtents.MinPoint;
                Point3d maxPoint = pPoly.GeometricExtents.MaxPoint;
                minPoint = new Point3d(minPoint.X - margin, minPoint.Y - margin, 0);
                maxPoint = new Point3d(maxPoint.X + margin, maxPoint.Y + margin, 0);
                // Instead of a view-based window, this method uses SelectAll with relational
                // operators. These keep polylines whose group-10 coordinate is above minPoint and
                // below maxPoint in X and Y, and equal in Z, which is 0 for both corners.
                // Visibility in the current view does not matter.
                var flt = new[]
                {
                    new TypedValue((int) DxfCode.Operator, ">,>,="),
                    new TypedValue((int)DxfCode.XCoordinate, minPoint),
                    new TypedValue((int)DxfCode.Operator, "<,<,="),
                    new TypedValue((int)DxfCode.XCoordinate, maxPoint),
                    new TypedValue((int) DxfCode.Start,"LWPOLYLINE"),
                    new TypedValue((int) DxfCode.XDataStart),
                    new TypedValue((int) DxfCode.ExtendedDataRegAppName, "P"+nwkid)
                };
                SelectionFilter filter = new SelectionFilter(flt);
                PromptSelectionResult selRes = ed.SelectAll(filter);
                if (selRes.Status == PromptStatus.OK)
                {
                    SelectionSet sSet = selRes.Value;
                    return sSet;
                }
            }
            return null;
        }

        // ********************************************************
        public static Point3dCollection CurveXcurve(ObjectId c1, ObjectId c2)
        {
            Editor ed = Acad.Application.DocumentManager.MdiActiveDocument.Editor;
            Database db = Acad.Application.DocumentManager.MdiActiveDocument.Database;
            Point3dCollection returnValue = new Point3dCollection();
            try
            {
                using (Transaction tx = db.TransactionManager.StartTransaction())
                {
                    Entity pipe1 = tx.GetObject(c1, OpenMode.ForRead) as Entity;
                    Entity pipe2 = tx.GetObject(c2, OpenMode.ForRead) as Entity;
                    Point3dCollection colPoint3d = new Point3dCollection();
                    // OnBothOperands keeps only points that lie on both entities as they are,
                    // without extending either one.
                    pipe1.IntersectWith(pipe2, Intersect.OnBothOperands, colPoint3d, IntPtr.Zero, IntPtr.Zero);
                    // The points are copied into a separate collection, so callers get an empty
                    // collection when there is no crossing and null only when an exception
                    // occurred.
                    foreach (Point3d point3d in colPoint3d)
                    {
                        returnValue.Add(point3d);
                    }
                }
            }
            catch
            {
                return null;
            }
            return returnValue;
        }

        // ********************************************************
        public static List<Tuple<ObjectId, double, double, double, double, double, double>> GetPPxLw(ObjectId oRefP, ObjectId oXngP, string app)
        {
            Document mdiActiveDocument = Acad.Application.DocumentManager.MdiActiveDocument;
            Database database = mdiActiveDocument.Database;
            // Finds where the crossing polyline oXngP meets the reference polyline oRefP. Each
            // result tuple is: crossing id, distance along the reference, level on the crossing at
            // that point, diameter, THK value, BWD value and height.
            Point3dCollection retPoints = CurveXcurve(oRefP, oXngP);
            List<Tuple<ObjectId, double, double, double, double, double, double>> cln =
                new List<Tuple<ObjectId, double, double, double, double, double, double>>();
            // A null retPoints, meaning CurveXcurve failed, gives null. No intersections give an
            // empty list.
            if (retPoints != null)
            {
                using (Transaction tx = database.TransactionManager.StartTransaction())
                {
                    Dictionary<string, string> edXdata = SuLib.GetXdata(oXngP, app);
                    if (edXdata == null) return null;
                    double diam = SuLib.XdAssocDbl("DIA", edXdata);
                    // -100000000 is the value that the XdAssocDbl calls are compared against
                    // before any field is used. Any required field matching it makes the whole
                    // result null.
                    if (diam == -100000000) return null;
                    double il1 = SuLib.XdAssocDbl("IL1", edXdata);
                    if (il1 == -100000000) return null;
                    double il2 = SuLib.XdAssocDbl("IL2", edXdata);
                    if (il2 == -100000000) return null;
                    double thk = SuLib.XdAssocDbl("THK", edXdata);
                    if (thk == -100000000) return null;

                    string sct = SuLib.XdAssocStr("SCT", edXdata);
                    // The diameter is scaled by Suvar.UUS2B before it is used in the channel
                    // height below.
                    diam = diam * Suvar.UUS2B;
                    double bwd = -1;
                    double hgt = -1;
                    // Circular or unspecified sections leave bwd and hgt at -1, as does any SCT
                    // value not listed here. RECT uses bwd for the height as well. CHNL adds
                    // diam×(SS1+SS2) to bwd, so bwd 2, diam 1 and SS1 = SS2 = 1.5 give a height of
                    // 5.
                    switch (sct)
                    {
                        case "CIRC":
                        case "":
                            break;
                        case "RECT":
                            bwd = SuLib.XdAssocDbl("BWD", edXdata);
                            if (bwd == -100000000) return null;
                            bwd = bwd * Suvar.UUS2B;
                            hgt = bwd;
                            break;
                        case "CHNL":
                            bwd = SuLib.XdAssocDbl("BWD", edXdata);
                            if (bwd == -100000000) return null;
                            bwd = bwd * Suvar.UUS2B;
                            double ss1 = SuLib.XdAssocDbl("SS1", edXdata);
                            if (ss1 == -100000000) return null;
                            double ss2 = SuLib.XdAssocDbl("SS2", edXdata);
                            if (ss2 == -100000000) return null;
                            hgt = bwd + diam * (ss1 + ss2);
                            break;
                    }
                    foreach (Point3d pt in retPoints)
                    {
                        Polyline pp1 = tx.GetObject(oRefP, OpenMode.ForRead) as Polyline;
                        Polyline xp2 = tx.GetObject(oXngP, OpenMode.ForRead) as Polyline;
                        // Distance along the reference polyline to the crossing point. This is the
                        // station at which the crossing occurs.
                        double d = pp1.GetDistAtPoint(pt);
                        // The crossing's level is interpolated linearly from IL1 at its start to
                        // IL2 at its end. For example, IL1 100, IL2 98, length 50 and a point 20
                        // along give a slope of -0.04 and a level of 99.2.
                        double s = (il2 - il1) / xp2.Length;
                        double i = xp2.GetDistAtPoint(pt) * s + il1;
                        cln.Add(new Tuple<ObjectId, double, double, double, double, double, double>(oXngP, d, i, diam, thk, bwd, hgt));
                    }
                    // The transaction only wraps the reads. It is disposed on return without
                    // Commit, which changes nothing because nothing was written.
                    return cln;
                }
            }
            return null;
        }
    }
}
