/*
 * Reads a dBase table into its field names and a list of records, each mapping field name to
 * trimmed ASCII text. The header supplies the record count and header length, and the field
 * descriptors supply names and widths. Records are then read in order from the header length
 * onward, and deleted ones are dropped.
 */
namespace SmartLib;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public static class DbfReader
{
    public static (List<string> fields, List<Dictionary<string, string>> records) Read(string dbfPath)
    {
        using var fs = new FileStream(dbfPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
        using var br = new BinaryReader(fs);

        br.ReadBytes(4); // skip version/flags
        int recordCount = br.ReadInt32();
        int headerLen = br.ReadInt16();
        int recordLen = br.ReadInt16();
        br.ReadBytes(20); // reserved
        // Each descriptor is 32 bytes, following a 32-byte header plus a one-byte terminator, so a
        // header length of 97 gives (97 - 33) / 32 = 2 fields.
        int fieldCount = (headerLen - 33) / 32;
        var fieldNames = new List<string>();
        var fieldLengths = new List<int>();
        for (int i = 0; i < fieldCount; i++)
        {
            if (br.PeekChar() == 0x0D) { fieldCount = i; break; } // header terminator: a backlink or padding follows
            string name = Encoding.ASCII.GetString(br.ReadBytes(11)).TrimEnd('\0', ' ');
            char _type = (char)br.ReadByte();
            _ = br.ReadInt32(); // address
            int length = br.ReadByte();
            br.ReadBytes(15); // skip
            fieldNames.Add(name);
            fieldLengths.Add(length);
        }
        fs.Position = headerLen; // records start after the terminator and any backlink or padding

        long maxRecords = (fs.Length - fs.Position) / Math.Max(1, recordLen);
        // Capacity is capped by the bytes left in the file, so an oversized record count does not
        // over-allocate, and a negative one gives zero.
        var records = new List<Dictionary<string, string>>((int)Math.Max(0, Math.Min(recordCount, maxRecords)));
        for (int r = 0; r < recordCount; r++)
        {
            // A deleted record is still read in full so the stream stays on the next record's flag
            // byte.
            bool deleted = br.ReadByte() == '*'; // deletion flag
            var rec = new Dictionary<string, string>();
            for (int f = 0; f < fieldCount; f++)
            {
                string value = Encoding.ASCII.GetString(br.ReadBytes(fieldLengths[f])).Trim();
                rec[fieldNames[f]] = value;
            }
            if (!deleted) records.Add(rec);
        }

        return (fieldNames, records);
    }
}
