/*
 * Reads a dBASE table file into memory. It first parses the fixed header and the 32-byte field
 * descriptors, then reads each fixed-length record and splits it into values using the descriptor
 * lengths. Values are decoded as ASCII, trimmed, and keyed by field name. Records flagged as
 * deleted are read but dropped, and the field names come back in file order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace SmartLib
{
    public static class DbfReader
    {
        public static (List<string> columnNames, List<Dictionary<string, string>> rows) Read(string dbfPath)
        {
            using var fs = new FileStream(dbfPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
            using var br = new BinaryReader(fs);

            // Header
            br.ReadBytes(4); // skip version and date
            int recordCount = br.ReadInt32();
            short headerLength = br.ReadInt16();
            short recordLength = br.ReadInt16();
            br.ReadBytes(20); // skip reserved bytes

            // The 33 covers the 32-byte fixed header plus the one-byte 0x0D terminator. For
            // example, a headerLength of 97 gives (97 - 33) / 32 = 2 descriptors, and integer
            // division discards any padding remainder.
            int fieldCount = (headerLength - 33) / 32;
            var fieldNames = new List<string>();
            var fieldLengths = new List<int>();

            for (int i = 0; i < fieldCount; i++)
            {
                var nameBytes = br.ReadBytes(11);
                // If the terminator comes before the computed count, fieldCount is cut to the
                // descriptors actually read, and the record loop below relies on that smaller
                // value.
                if (nameBytes[0] == 0x0D) { fieldCount = i; break; } // header terminator: a backlink or padding follows
                string name = Encoding.ASCII.GetString(nameBytes).TrimEnd('\0', ' ');
                char type = (char)br.ReadByte();
                br.ReadInt32(); // skip field address
                int length = br.ReadByte();
                br.ReadBytes(15); // skip decimal count and remaining bytes
                fieldNames.Add(name);
                fieldLengths.Add(length);
            }

            fs.Position = headerLength; // records start after the header terminator and any backlink or padding

            var records = new List<Dictionary<string, string>>(recordCount);

            for (int r = 0; r < recordCount; r++)
            {
                bool deleted = br.ReadByte() == '*'; // deleted flag
                var record = new Dictionary<string, string>();

                for (int f = 0; f < fieldCount; f++)
                {
                    // Fields are read in descriptor order. If two descriptors share a name, the
                    // later value overwrites the earlier one in the dictionary.
                    string value = Encoding.ASCII.GetString(br.ReadBytes(fieldLengths[f])).Trim();
                    record[fieldNames[f]] = value;
                }

                // A deleted record's bytes have still been consumed, so the next record starts at
                // the right offset.
                if (!deleted) records.Add(record);
            }

            return (fieldNames, records);
        }
    }
}
