/*
 * Swaps Civil 3D parts in a selection set to a named family and size, exposed to AutoLISP as
 * su_mswap. The Lisp caller passes a selection set, a parts list name, a family name, a size name
 * and a domain string. GetPartlstIds first turns the three names into object ids. Su_Mswap then
 * opens each selected object for write inside one transaction and swaps it to that family and
 * size.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace SmartLib
{
    public class SuDotC3D
    {
        [LispFunction("su_mswap")]
        #region su_mswap
        public void Su_Mswap(ResultBuffer args)
        {
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            TypedValue[] arrayValues = args.AsArray();
            SelectionSet ss = (SelectionSet)arrayValues[0].Value;
            // Only the exact string "AECC_PIPE" selects the pipe domain; any other value,
            // including lowercase, searches structure families.
            DomainType domn = (string)arrayValues[4].Value == "AECC_PIPE" ? DomainType.Pipe : DomainType.Structure;
            // Names that match nothing leave their slots as ObjectId.Null, and the swap below is
            // still attempted with those ids.
            ObjectId[] ids = GetPartlstIds((string)arrayValues[1].Value, (string)arrayValues[2].Value, (string)arrayValues[3].Value, domn);
            int cnt = 0;
            ObjectId partFamilyId = ids[1];
            ObjectId partSizeId = ids[2];

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId objId in ss.GetObjectIds())
                    {
                        // Each object has its own try, so one failure does not stop the loop. A
                        // non-Part object makes part1 null, and the resulting exception is
                        // swallowed without being counted.
                        try
                        {
                            Part part1 = tr.GetObject(objId, OpenMode.ForWrite) as Part;
                            part1.SwapPartFamilyAndSize(partFamilyId, partSizeId);                          
                            cnt++;
                        }
                        catch { }
                    }
                    // A single commit applies every successful swap together once the loop is
                    // done.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nError: {0}", ex.Message);
                return;
            }
            // cnt counts successful swaps only: selecting 5 objects where 2 fail prints "Done 3".
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nDone {0}", cnt);
        }
        #endregion
        public ObjectId[] GetPartlstIds(string plst, string fam, string sze, DomainType domn)
        {
            CivilDocument cDoc = CivilApplication.ActiveDocument;
            // Slot 0 holds the parts list, slot 1 the family and slot 2 the size.
            ObjectId[] ids = new ObjectId[3];
            PartsListCollection pLstCol = cDoc.Styles.PartsListSet;

            try
            {
                using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId item in pLstCol)
                    {
                        PartsList lst = tr.GetObject(item, OpenMode.ForRead) as PartsList;
                        // Names are compared with ordinal, case-sensitive string equality.
                        if (plst == lst.Name)
                        {
                            ids[0] = lst.ObjectId;
                            ObjectIdCollection partfamIds = lst.GetPartFamilyIdsByDomain(domn);
                            foreach (ObjectId id in partfamIds)
                            {
                                PartFamily fam_ = tr.GetObject(id, OpenMode.ForRead) as PartFamily;
                                if (fam == fam_.Name)
                                {
                                    ids[1] = fam_.ObjectId;
                                    int cnt = fam_.PartSizeCount;
                                    // Sizes are read by index from 0 to PartSizeCount - 1 through
                                    // the family's indexer.
                                    for (int i = 0; i < cnt; i++)
                                    {
                                        PartSize kid = tr.GetObject(fam_[i], OpenMode.ForRead) as PartSize;
                                        if (sze == kid.Name)
                                        {
                                            ids[2] = kid.ObjectId;
                                            break;
                                        }
                                    }
                                    // Each break stops at the first name match, so duplicate names
                                    // after it are ignored.
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
            }
            catch (System.Exception ex) { Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nError: {0}", ex.Message); }
            // The transaction is disposed without a commit, since it only reads objects.
            return ids;
        }
    }
}
