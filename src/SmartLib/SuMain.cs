/*
 * Creates AutoCAD drawing objects in the active document's database: 3D and lightweight polylines,
 * circles, layers, block definitions and references, and whole drawing files inserted as blocks.
 * An extension-application class reports loading on the command line, while a static helper class
 * does the work. Every database helper fetches the active document on each call, opens its own
 * transaction, adds its new objects and commits, so callers need no transaction of their own.
 * Several helpers catch exceptions, print the message to the editor and return null or
 * ObjectId.Null.
 */
using System.IO;
using System.Linq;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;

using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SmartLib
{
    /// <summary>
    /// AutoCAD calls Initialize when the assembly is loaded and Terminate when the application
    /// shuts down, because the class implements IExtensionApplication.
    /// </summary>
    public class SuMain : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        public void Initialize()
        {
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            ed.WriteMessage(" Loading SmartLib ");
        }

        public void Terminate()
        {
        }
    }
    /// <summary>
    /// Static helpers that work on whichever document is active at the moment of the call, each
    /// inside a transaction it starts and ends itself.
    /// </summary>
    class SuMk
    {

        /// <summary>
        /// Builds a 3D polyline in model space on layer lay, with one vertex per point in
        /// collection order; any exception is reported and null returned, and because the
        /// transaction is then disposed without Commit, nothing is added.
        /// </summary>
        public static Polyline3d Polyline3D(Point3dCollection pts3d, string lay)
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    // The polyline is appended to model space and registered with the transaction
                    // before the loop, because AppendVertex needs a polyline that is already in
                    // the database.
                    Polyline3d pline3d = new Polyline3d();
                    pline3d.SetDatabaseDefaults();
                    // Assigning a layer name that is not in the layer table throws, which the
                    // catch below reports.
                    pline3d.Layer = lay;
                    btr.AppendEntity(pline3d);
                    tr.AddNewlyCreatedDBObject(pline3d, true);

                    foreach (Point3d pt in pts3d)
                    {
                        PolylineVertex3d v = new PolylineVertex3d(pt);
                        pline3d.AppendVertex(v);
                        // Each vertex is a separate database object, so each must be registered
                        // with the transaction just like the polyline.
                        tr.AddNewlyCreatedDBObject(v, true);
                    }
                    tr.Commit();
                    return pline3d;
                }
            }
            catch (System.Exception ex) { doc.Editor.WriteMessage("\nError: {0}", ex.Message); }
            return null;
        }
        /// <summary>
        /// Builds a lightweight polyline in model space from 2D points taken in collection order
        /// and puts it on layer sLay; errors are reported and give null.
        /// </summary>
        public static Polyline LwPolyline(Point2dCollection p2dCollVerts, string sLay)
        {
            // Get the current document and database, and start a transaction
            Document oAcDoc = AcAp.DocumentManager.MdiActiveDocument;
            Database oAcDb = oAcDoc.Database;
            Transaction oAcTr = oAcDb.TransactionManager.StartTransaction();
            try
            {
                using (oAcTr)
                {
                    // Open the Block table for read
                    BlockTable oAcBlkTab;
                    oAcBlkTab = oAcTr.GetObject(oAcDb.BlockTableId, OpenMode.ForRead) as BlockTable;

                    // Open the Block table record Model space for write
                    BlockTableRecord oAcBlkTabRec;
                    ObjectId oAcObjId = oAcBlkTab[BlockTableRecord.ModelSpace];
                    oAcBlkTabRec = oAcTr.GetObject(oAcObjId, OpenMode.ForWrite) as BlockTableRecord;

                    Polyline oAcPoly2d = new Polyline();
                    oAcPoly2d.SetDatabaseDefaults();

                    foreach (Point2d pt in p2dCollVerts)
                    {
                        // Inserting at NumberOfVertices appends after the current last vertex; the
                        // zeros are bulge (straight segment) and start and end width. Example:
                        // (0,0), (10,0), (10,5) become vertices 0, 1 and 2 joined by two straight
                        // segments.
                        oAcPoly2d.AddVertexAt(oAcPoly2d.NumberOfVertices, pt, 0.0, 0.0, 0.0);
                    }

                    oAcPoly2d.Layer = sLay;
                    oAcBlkTabRec.AppendEntity(oAcPoly2d);
                    oAcTr.AddNewlyCreatedDBObject(oAcPoly2d, true);
                    oAcTr.Commit();
                    return oAcPoly2d;
                }
            }
            catch (System.Exception ex) { oAcDoc.Editor.WriteMessage("\nError: {0}", ex.Message); }
            return null;
        }
        /// <summary>
        /// Creates a circle in model space with the given center and radius, on layer slay or, when
        /// slay is empty, on the current layer.
        /// </summary>
        public static Circle Circle(Point3d p3dCen, double dRad, string slay)
        {
            // Get the current document and database, and start a transaction
            Document oAcDoc = AcAp.DocumentManager.MdiActiveDocument;
            Database oAcDb = oAcDoc.Database;
            // CLAYER is read before the transaction so the fallback layer is known when the layer
            // is chosen below.
            string sCurLay = Application.GetSystemVariable("CLAYER").ToString();
            try
            {
                using (Transaction oAcTr = oAcDb.TransactionManager.StartTransaction())
                {
                    // Open the Block table for read
                    BlockTable oAcBlkTab = oAcTr.GetObject(oAcDb.BlockTableId, OpenMode.ForRead) as BlockTable;

                    // Open the Block table record Model space for write
                    BlockTableRecord oAcBlkTabRec = oAcTr.GetObject(oAcBlkTab[
                                                    BlockTableRecord.ModelSpace], OpenMode.ForWrite)
                                                    as BlockTableRecord;

                    // Create a circle that is at ptCen with radius dRadius
                    Circle oAcCircle = new Circle();

                    // Set db defautlts
                    oAcCircle.SetDatabaseDefaults();

                    // Set the provided Center
                    oAcCircle.Center = p3dCen;

                    // Set the provided Radius
                    oAcCircle.Radius = dRad;

                    // Only the empty string selects the fallback. Example: slay "" with CLAYER "0"
                    // puts the circle on layer 0; any other name is used as given.
                    oAcCircle.Layer = slay != "" ? slay : sCurLay;

                    // Add the new object to the block table record and the transaction
                    oAcBlkTabRec.AppendEntity(oAcCircle);
                    oAcTr.AddNewlyCreatedDBObject(oAcCircle, true);
                    oAcTr.Commit();

                    return oAcCircle;
                }
            }
            catch (System.Exception ex) { oAcDoc.Editor.WriteMessage("\nError: {0}", ex.Message); }
            return null;
        }
        /// <summary>
        /// Adds a layer with the given ACI color and returns its record; it returns null both when
        /// the name already exists and when an error occurs.
        /// </summary>
        public static LayerTableRecord Layer(string sLayerName, short iColor)
        {
            // Get the current document and database, and start a transaction
            Document oAcDoc = AcAp.DocumentManager.MdiActiveDocument;
            Database oAcDb = oAcDoc.Database;

            try
            {
                using (Transaction oAcTr = oAcDb.TransactionManager.StartTransaction())
                {
                    LayerTable oAcLayTab = oAcTr.GetObject(oAcDb.LayerTableId, OpenMode.ForRead) as LayerTable;

                    // When the layer already exists the using block ends without Commit, which
                    // changes nothing because nothing was written.
                    if (!oAcLayTab.Has(sLayerName))
                    {
                        LayerTableRecord oAcLayer = new LayerTableRecord();
                        // ByAci means iColor is an AutoCAD Color Index number, for example 1 for
                        // red.
                        oAcLayer.Color = Color.FromColorIndex(ColorMethod.ByAci, iColor);
                        oAcLayer.Name = sLayerName;

                        // The table was opened for read for the Has check and is upgraded to write
                        // only when a layer is really added.
                        oAcLayTab.UpgradeOpen();
                        oAcLayTab.Add(oAcLayer);
                        oAcTr.AddNewlyCreatedDBObject(oAcLayer, true);

                        oAcTr.Commit();
                        return oAcLayer;
                    }
                }
            }
            catch (System.Exception ex) { oAcDoc.Editor.WriteMessage("\nError: {0}", ex.Message); }
            return null;
        }
        /// <summary>
        /// Opens the given lightweight polyline and collects the point at each whole parameter
        /// below EndParam; the method returns ObjectId.Null and does not read il1 or il2. The cast
        /// throws if the id does not refer to a Polyline.
        /// </summary>
        public static ObjectId Poly3D(ObjectId lwpoly, double il1, double il2)
        {
            // Get the current document and database, and start a transaction
            Document oAcDoc = AcAp.DocumentManager.MdiActiveDocument;
            Database oAcDb = oAcDoc.Database;

            using (Transaction oAcTr = oAcDb.TransactionManager.StartTransaction())
            {
                Polyline poly = (Polyline)oAcTr.GetObject(lwpoly, OpenMode.ForRead);
                Point3dCollection collPts = new Point3dCollection();

                // On a Polyline each whole parameter is a vertex. Example: a closed polyline with
                // four vertices has EndParam 4, so parameters 0 to 3 give its four vertices.
                for (int i = 0; i < poly.EndParam; i++)
                {
                    Point3d p3d = poly.GetPointAtParameter(i);
                    collPts.Add(p3d);
                }
            }
            return ObjectId.Null;
        }
        /// <summary>
        /// Inserts a reference to an existing block definition named insName at insPt and returns
        /// the definition's id, not the reference's; when no such block exists it returns
        /// ObjectId.Null and the commit changes nothing.
        /// </summary>
        public static ObjectId Insertion(Point3d insPt, string insName)
        {
            Database curDb = AcAp.DocumentManager.MdiActiveDocument.Database;
            ObjectId rtnVal = ObjectId.Null;

            using (Transaction tr = curDb.TransactionManager.StartTransaction())
            {
                BlockTable blkTbl = tr.GetObject(curDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                ObjectId btrId = ObjectId.Null;
                if (!blkTbl.Has(insName))
                {
                    // Default Behavior: Do nothing if block with given name does not exist
                }
                else
                {
                    // get block reference
                    btrId = blkTbl[insName];
                }

                // Insertion only possible if we have a valid block reference from above code...
                if (btrId != ObjectId.Null)
                {
                    // Add a block reference to the model space
                    using (global::Autodesk.AutoCAD.DatabaseServices.BlockReference acBlkRef = new global::Autodesk.AutoCAD.DatabaseServices.BlockReference(insPt, btrId))
                    {
                        // CurrentSpaceId is whichever space is active, so with a paper space
                        // layout active the reference goes there despite the variable name.
                        BlockTableRecord modelSpace = tr.GetObject(curDb.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;

                        // ... and add new block reference to it
                        modelSpace.AppendEntity(acBlkRef);

                        // .. and inform the transaction
                        tr.AddNewlyCreatedDBObject(acBlkRef, true);
                        rtnVal = btrId;
                    }
                }
                tr.Commit();
            }
            return rtnVal;
        }
        /// <summary>
        /// Makes a new block definition named blkName from the given entities, then inserts one
        /// reference to it in model space. It returns null without touching ents when the name is
        /// already taken.
        /// </summary>
        public static global::Autodesk.AutoCAD.DatabaseServices.BlockReference Block(DBObjectCollection ents, string blkName, Point3d insPt)
        {
            // Get the current document and database
            Document acDoc = AcAp.DocumentManager.MdiActiveDocument;
            Database acCurDb = acDoc.Database;
            Editor ed = acDoc.Editor;
            ed.WriteMessage("\n xxx ");
            // Start a transaction
            using (Transaction acTrans = acCurDb.TransactionManager.StartTransaction())
            {
                // Open the Block table for read
                BlockTable acBlkTbl;
                acBlkTbl = acTrans.GetObject(acCurDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                // Returning here disposes the transaction without committing, so the drawing is
                // unchanged.
                if (acBlkTbl.Has(blkName))
                {
                    return null;
                }
                ObjectId acBlkDefId;
                BlockTableRecord acBlkTblRec;
                BlockReference acBlkRef;

                using (BlockTableRecord acBlkDef = new global::Autodesk.AutoCAD.DatabaseServices.BlockTableRecord())
                {
                    acBlkDef.Name = blkName;
                    // Origin and reference position are both insPt, so the entities appear where
                    // their own coordinates place them. Example: an entity at (5,5) with insPt
                    // (2,2) sits at offset (3,3) from the origin, and the reference at (2,2) draws
                    // it at (5,5).
                    acBlkDef.Origin = insPt;

                    foreach (Entity ent in ents)
                    {
                        // The definition becomes the owner of each entity, so the entities must
                        // not already belong to another owner.
                        acBlkDef.AppendEntity(ent);
                    }

                    // The block table is opened for write only after the name check has passed.
                    acBlkTbl.UpgradeOpen();
                    acBlkDefId = acBlkTbl.Add(acBlkDef);
                    acTrans.AddNewlyCreatedDBObject(acBlkDef, true);
                }
                acBlkTblRec = acTrans.GetObject(acBlkTbl[BlockTableRecord.ModelSpace], OpenMode.ForWrite)
                                  as BlockTableRecord;
                acBlkRef = new BlockReference(insPt, acBlkDefId);
                acBlkTblRec.AppendEntity(acBlkRef);
                acTrans.AddNewlyCreatedDBObject(acBlkRef, true);
                acTrans.Commit();
                return acBlkRef;
            }
        }
        /// <summary>
        /// Reads a drawing file into a separate database, copies it into the current drawing as a
        /// block definition named after the file's base name and places one reference at insertPt
        /// in model space; returns the definition id, or ObjectId.Null after reporting an error.
        /// </summary>
        public static ObjectId InsertDwg(string dwgName, Point3d insertPt)
        {
            Document curDoc = AcAp.DocumentManager.MdiActiveDocument;
            Database curDb = curDoc.Database;

            try
            {
                ObjectId btrId = ObjectId.Null;

                using (Transaction tr = curDb.TransactionManager.StartTransaction())
                {
                    // ObjectId.GetObject opens through the top transaction, which is tr here, so
                    // these objects close when tr ends.
                    BlockTable blkTbl = curDb.BlockTableId.GetObject(OpenMode.ForRead) as BlockTable;
                    BlockTableRecord modelSpace = blkTbl[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForWrite) as BlockTableRecord;

                    // The side database is created without default contents and without a
                    // document, as ReadDwgFile needs.
                    using (Database sourceDb = new Database(false, true))
                    {
                        sourceDb.ReadDwgFile(dwgName, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
                        // Example: a file named bolt.dwg becomes a block named bolt; the final
                        // true keeps the source database intact during the copy.
                        btrId = curDb.Insert(Path.GetFileNameWithoutExtension(dwgName), sourceDb, true);
                    }
                    BlockReference blkRef = new BlockReference(insertPt, btrId);
                    modelSpace.AppendEntity(blkRef);
                    tr.AddNewlyCreatedDBObject(blkRef, true);
                    tr.Commit();
                    return btrId;
                }
            }
            catch (System.Exception ex)
            {
                curDoc.Editor.WriteMessage("\nError: {0}", ex.Message);
                return ObjectId.Null;
            }
        }
        /// <summary>
        /// Returns the centroid as the mean of each coordinate. Example: (0,0,0), (3,0,0) and
        /// (0,3,0) give (1,1,0).
        /// </summary>
        public static Point3d Centroid3Points(Point3d a, Point3d b, Point3d c)
        {
            return new Point3d((a.X + b.X + c.X) / 3.0, (a.Y + b.Y + c.Y) / 3.0, (a.Z + b.Z + c.Z) / 3.0);
        }
    }
}
