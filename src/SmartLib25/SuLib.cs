/*
 * Helpers for the AutoCAD functions: reading a DBF table into CSV lines, selecting entities by
 * type and XData application, and finding and setting the visibility state of dynamic blocks.
 * ReadDbfFile feeds ShapefileToCsv. SsGet, GetVizParamNo and SetDynViz work together in su:setviz,
 * which selects blocks, finds the visibility property index on the first block and applies a state
 * to all of them. GetDomId turns a network id into the key from which the XData application name
 * is built.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SmartLib25
{
    public class SuLib
    {
        /// <summary>
        /// Returns a header line 'No,&lt;field names&gt;' followed by one CSV line per DBF record.
        /// Each record line starts with its zero-based record number, which ConvertShp2Csv matches
        /// to shape order.
        /// </summary>
        public static List<string> ReadDbfFile(string dbffn)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            // Structure to hold field information
            List<string> returntable = new List<string>();

            // Read DBF file
            using (BinaryReader reader = new BinaryReader(File.Open(dbffn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Read DBF header
                byte version = reader.ReadByte();
                // The header holds the version, three date bytes, the record count, the header
                // length and the record length, then 20 reserved bytes, 32 bytes in all;
                // BinaryReader reads the integers as little-endian.
                byte[] date = reader.ReadBytes(3);
                int recordCount = reader.ReadInt32();
                short headerLength = reader.ReadInt16();
                short recordLength = reader.ReadInt16();

                // Skip reserved bytes
                reader.ReadBytes(20);

                // Read field descriptors
                var fields = new List<(string Name, char Type, int Length)>();
                byte b;
                // Field descriptors are 32 bytes each, and the list ends at a 0x0D byte. The byte
                // read for this test is already the first byte of the name.
                while ((b = reader.ReadByte()) != 0x0D)
                {
                    // Read field descriptor
                    var fieldNameBytes = new byte[11];
                    fieldNameBytes[0] = b;
                    reader.Read(fieldNameBytes, 1, 10);

                    // Names are 11 bytes padded with NULs, which are trimmed here.
                    string fieldName = Encoding.ASCII.GetString(fieldNameBytes).TrimEnd('\0', ' ');

                    char fieldType = (char)reader.ReadByte();
                    reader.ReadBytes(4); // Field data address
                    // Only the length byte is kept; the decimal count and the rest are skipped, so
                    // every value is taken as text.
                    byte fieldLength = reader.ReadByte();
                    reader.ReadBytes(15); // Rest of field descriptor

                    fields.Add((fieldName, fieldType, fieldLength));
                }
                // Seeking to headerLength, rather than reading on, keeps the reader aligned even
                // when bytes sit between the terminator and the first record.
                reader.BaseStream.Position = headerLength; // records start after the header (past any backlink or padding)
                // add a row for header
                returntable.Add("No" + "," + string.Join(",", fields.Select(x => x.Name)));
                // Read records
                for (int i = 0; i < recordCount; i++)
                {
                    // Each record is a deletion-flag byte followed by fixed-width fields. The flag
                    // is read and ignored, so deleted records still produce a line and the
                    // numbering stays aligned with the shapes.
                    var record = new Dictionary<string, string>();

                    // Read deletion flag
                    reader.ReadByte();


                    // Read field values
                    foreach (var field in fields)
                    {
                        // Values are fixed width, so exactly field.Length bytes are read and the
                        // padding spaces trimmed.
                        string v = Encoding.ASCII.GetString(reader.ReadBytes(field.Length)).Trim();
                        record[field.Name] = v;
                    }

                    // A value containing a comma, quote, CR or LF is wrapped in quotes and its
                    // quotes are doubled, so He said "hi" becomes "He said ""hi"""; other values
                    // are written as they are.
                    returntable.Add($"{i},{string.Join(",", record.Select(kv => kv.Value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? kv.Value : "\"" + kv.Value.Replace("\"", "\"\"") + "\""))}");


                }
            }
            return returntable;
        }

        /// <summary>
        /// Builds a filter that matches entities of type types that carry XData for the application
        /// xdApp. A prompt of "X" selects the whole drawing without asking, and an empty prompt
        /// uses a default message. Returns null when the result isn't OK, for example on cancel or
        /// when nothing matches.
        /// </summary>
        public static SelectionSet? SsGet(string prompt, string types, string xdApp)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            TypedValue[] filterlist = new TypedValue[3]
     {
                        new TypedValue((int)DxfCode.Start, types),
                        new TypedValue((int)DxfCode.XDataStart),
                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, xdApp)
     };
            SelectionFilter filter = new SelectionFilter(filterlist);

            PromptSelectionResult selRes;
            if (prompt == "X")
            {
                selRes = ed.SelectAll(filter);
            }
            else
            {
                PromptSelectionOptions options = new PromptSelectionOptions
                {
                    MessageForAdding = (prompt == "") ? "Select Objects " : prompt,
                    AllowDuplicates = false,
                };
                selRes = ed.GetSelection(options, filter);
            }
            if (selRes.Status == PromptStatus.OK)
            {
                return selRes.Value;
            }
            return null;
        }

        /// <summary>
        /// Returns the name of the first dynamic property whose name starts with "Vis". Returns
        /// null for a null or non-dynamic block, or when no property matches.
        /// </summary>
        public static string? GetVizParamName(BlockReference brBlk)
        {
            if ((brBlk != null) && brBlk.IsDynamicBlock)
            {
                DynamicBlockReferencePropertyCollection props = brBlk.DynamicBlockReferencePropertyCollection;
                foreach (DynamicBlockReferenceProperty property in props)
                {
                    if (property.PropertyName.StartsWith("Vis"))
                    {
                        return property.PropertyName;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Runs the same search as GetVizParamName but returns the zero-based position in the
        /// property collection. cnt is incremented before the test, so a match on the first
        /// property gives 0; no match gives -1.
        /// </summary>
        public static int GetVizParamNo(BlockReference brBlk)
        {
            int cnt = -1;
            if ((brBlk != null) && brBlk.IsDynamicBlock)
            {
                DynamicBlockReferencePropertyCollection props = brBlk.DynamicBlockReferencePropertyCollection;

                foreach (DynamicBlockReferenceProperty property in props)
                {
                    cnt++;
                    // First try by looking at whether the name
                    // starts with "Visibility" (and optional
                    // trailing number)
                    if (property.PropertyName.StartsWith("Vis"))
                    {
                        return cnt;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Set dynamic block viz or other property
        /// </summary>
        /// <param name="blkSS">The block selset</param>
        /// <param name="vizIndex">viz property number in the block</param>
        /// <param name="vizStateNametoSet">viz property text to set</param>
        /// <returns></returns>
        public static int SetDynViz(SelectionSet blkSS, int vizIndex, object vizStateNametoSet)
        {
            // Returns -1 for a null or empty set. Otherwise it returns the number of blocks whose
            // state changed, or -1 once any block rejects the value. vizIndex is used for every
            // block, so all blocks must list their properties in the same order as the block it
            // came from.
            Document acDoc = Application.DocumentManager.MdiActiveDocument;
            Database acCurDb = acDoc.Database;
            Editor ed = acDoc.Editor;

            if (blkSS is null || blkSS.Count == 0)
            {
                return -1;
            }

            var pm = new ProgressMeter();
            pm.Start($"Processing {blkSS.Count} blocks");
            pm.SetLimit(blkSS.Count);
            int cg = 0;

            var ids = blkSS.GetObjectIds();
            //lock doc
            using (acDoc.LockDocument())
            {
                using (Transaction tr = acCurDb.TransactionManager.StartTransaction())
                {
                    // With a null state nothing is written and the transaction is disposed without
                    // a commit, so 0 is returned.
                    if (vizStateNametoSet != null)
                    {
                        foreach (var bid in ids)
                        {
                            pm.MeterProgress();
                            BlockReference? blk = (BlockReference)tr.GetObject(bid, OpenMode.ForWrite);
                            // The comparison ignores case; blocks already in the state are skipped
                            // and not counted.
                            bool isAlreadySet = string.Equals((string)blk.DynamicBlockReferencePropertyCollection[vizIndex].Value, (string)vizStateNametoSet, StringComparison.OrdinalIgnoreCase);

                            try
                            {
                                if (isAlreadySet)
                                {
                                    continue;
                                }
                                blk.DynamicBlockReferencePropertyCollection[vizIndex].Value = vizStateNametoSet;
                                if (cg >= 0) cg++; // -1 stays once a block has refused the state
                            }
                            catch
                            {
                                // The visibility state value is invalid for this block
                                cg = -1;
                            }
                        }
                        // All changes are committed together, even when cg is -1, so the blocks
                        // that accepted the state keep it.
                        tr.Commit();
                    }
                    pm.Stop();
                    return cg;
                }
            }
        }

        /// <summary>
        /// Copies the ids in the selection, skipping null entries and null ids.
        /// </summary>
        public static List<ObjectId> SS2List(SelectionSet ss)
        {
            List<ObjectId> oids = new List<ObjectId>();
            foreach (SelectedObject item in ss)
            {
                if (item is not null && item.ObjectId != ObjectId.Null)
                {
                    oids.Add(item.ObjectId);
                }
            }
            return oids;
        }

        /// <summary>
        /// A 15-char id abc... becomes ?abc..., and any length other than 15 or 16 gives null.
        /// su:setviz drops the first character and prefixes N, so both lengths yield N plus the
        /// id's last 15 characters.
        /// </summary>
        public static string GetDomId(string npNwkId)
        {
            // A 15-char network id gets a leading "?"; a 16-char id is used as is
            switch (npNwkId.Length)
            {
                case 15:
                    return ("?" + npNwkId);
                case 16:
                    return (npNwkId);
                default:
                    break;
            }
            return null;
        }
    }
}
