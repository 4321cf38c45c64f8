/*
 * Exposes two AutoLISP functions. su:shp2csv converts a shapefile and its same-named .dbf to CSV.
 * su:setviz collects dynamic blocks by network id or from a selection set, sets their visibility
 * state through SuLib and returns the count that SetDynViz reports.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Diagnostics;
using System.IO;

namespace SmartLib25
{
    public class SuLspFuncs
    {
        /// <summary>
        /// Takes the .shp path and, optionally, the CSV path; without it, the CSV is written beside
        /// the .shp with the same base name. The .dbf must sit next to the .shp with the same base
        /// name.
        /// </summary>
        [LispFunction("su:shp2csv")]
        public static void SuShp2csv(ResultBuffer args)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            if (args == null) return;
            TypedValue[] tvs = args.AsArray();
            if (tvs.Length > 2)
            {
                ed.WriteMessage("\nError: Too many arguments. Provide only the SHP file path.");
                return;
            }
            string inSHPFile = (string)tvs[0].Value;
            string inDBFFile = Path.ChangeExtension(inSHPFile, ".dbf");
            if (tvs.Length == 1)
            {
                string outCSVFile = Path.ChangeExtension(inSHPFile, ".csv");
                SmartLib.ShapefileToCsv.ConvertShp2Csv(inSHPFile, inDBFFile, outCSVFile);
            }
            else
            {
                string outCSVFile = (string)tvs[1].Value;
                SmartLib.ShapefileToCsv.ConvertShp2Csv(inSHPFile, inDBFFile, outCSVFile);
            }
        }

        /// <summary>
        /// Takes a network id string or a selection set, then a visibility index or a state name.
        /// Returns nil for bad input, and otherwise a list holding the result of SetDynViz.
        /// </summary>
        [LispFunction("su:setviz")]
        public static ResultBuffer? SuSetViz(ResultBuffer args)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            Stopwatch sw = Stopwatch.StartNew();

            if (args == null) return null;
            TypedValue[] tvs = args.AsArray();
            if (tvs.Length != 2)
            {
                ed.WriteMessage(" Args(2): networkId or Selset , VizNum or Name");
                return null;
            }
            TypedValue key = tvs[0];
            //get viz
            TypedValue viz = tvs[1];
            SelectionSet ss = null;
            ObjectId[] blockIds = null;
            int vizIndex = 0;
            object visState = null;
            if (key.TypeCode == (int)LispDataType.Text)
            {
                string npNetworkId = (string)key.Value;
                string domId = SuLib.GetDomId(npNetworkId);
                if (domId is null)
                {
                    return null;
                }
                // Picks every INSERT in the drawing that carries XData of the application N plus
                // the id's last 15 characters.
                ss = SuLib.SsGet("X", "INSERT", ("N" + domId.Substring(1)));
                if (ss is null)
                {
                    return null;
                }
                blockIds = ss.GetObjectIds();
            }
            else if (key.TypeCode == (int)LispDataType.SelectionSet)
            {
                ss = (SelectionSet)key.Value;
                blockIds = ss.GetObjectIds();
            }
            else
            {
                return null;
            }

            // get viznum by using the first member in ids
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                // The first block decides the property index used for all blocks; the transaction
                // only reads, so it is not committed.
                BlockReference blk = (BlockReference)t.GetObject(blockIds[0], OpenMode.ForRead);
                vizIndex = SuLib.GetVizParamNo(blk);
                if (viz.TypeCode == (int)LispDataType.Int32 || viz.TypeCode == (int)LispDataType.Int16) //visNum
                {
                    short vz = System.Convert.ToInt16(viz.Value);
                    DynamicBlockReferenceProperty p = blk.DynamicBlockReferencePropertyCollection[vizIndex];
                    // An integer picks from the property's allowed values, so 2 gives the third
                    // state name.
                    visState = p.GetAllowedValues()[vz];
                }
                else if (viz.TypeCode == (int)LispDataType.Text)
                {
                    visState = (string)viz.Value;
                }
                else
                {
                    return null;
                }
            }
            ResultBuffer rb = new ResultBuffer();
            int cg = SuLib.SetDynViz(ss, vizIndex, visState);
            rb.Add(new TypedValue((int)LispDataType.Int32, cg));
            sw.Stop();
            ed.WriteMessage($"\nChanged {cg} in {sw.ElapsedMilliseconds}ms");
            return rb;
        }
    }
}
