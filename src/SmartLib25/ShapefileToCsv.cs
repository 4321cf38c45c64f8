/*
 * Converts a shapefile's geometry and its DBF attribute table into one CSV file, with one row for
 * each shape record of a supported type. ConvertShp2Csv first gets every DBF row as a ready-made
 * CSV line from SuLib.ReadDbfFile and writes that list's header line. It then walks the .shp
 * records in order and pairs record n with attribute line n+1. The shape-type code of each record
 * picks one Read* method, which reads the geometry from the shared BinaryReader and returns quoted
 * WKT followed by x and y columns. After each record the stream is moved to the record's declared
 * end, so anything a reader leaves unread is skipped.
 */
using System;
using System.IO;
using System.Text;

namespace SmartLib25
{
    public static class ShapefileToCsv
    {
        /// <summary>
        /// Both input files are opened, and the CSV is created or overwritten as UTF-8. The DBF
        /// list must hold a header line at index 0 and then one line per record, in the same order
        /// as the .shp records.
        /// </summary>
        public static void ConvertShp2Csv(string shpPath, string dbfPath, string csvPath)
        {
            var attributes = SuLib.ReadDbfFile(dbfPath);
            using var stream = new FileStream(shpPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
            using var reader = new BinaryReader(stream);
            using var writer = new StreamWriter(csvPath, false, Encoding.UTF8, 65536);
            // The header is the DBF columns (starting with No) followed by WKT, x and y; point
            // rows fill x and y, while line and polygon rows leave them empty.
            writer.Write(attributes[0] + ",WKT,x,y");
            writer.WriteLine();
            // The fixed 100-byte main header holds bounds and the file's shape type; each record
            // carries its own type, so the header is skipped.
            reader.ReadBytes(100); // Skip the file header
            int recordIndex = 0;

            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                // Each record starts with an 8-byte header: the record number and then the content
                // length, both big-endian in the shapefile format. The record number is not used;
                // the counter recordIndex gives the row.
                var recordNumber = reader.ReadInt32();
                // Content length counts 16-bit words and excludes the 8-byte header. For example,
                // bytes 00 00 00 0A become 10 after Swap, so the content is 20 bytes: a point
                // record (4-byte type plus two doubles).
                var recordLength = Swap(reader.ReadInt32()) * 2; // Convert 16-bit words to bytes
                // Saved so the position can be reset to the record's end, whatever the reader
                // consumed.
                var recordStart = reader.BaseStream.Position;
                // The shape type inside the record content is little-endian, so it is read without
                // Swap.
                var shapeType = (ShapeType)reader.ReadInt32();

                // Null shapes and any type not in the switch give an empty string, so no row is
                // written for them.
                string output = shapeType switch
                {
                    ShapeType.Point => ReadPoint(reader),
                    ShapeType.PointZ => ReadPointZ(reader),
                    ShapeType.Polyline => ReadPolyline(reader),
                    ShapeType.PolylineZ => ReadPolylineZ(reader),
                    ShapeType.Polygon => ReadPolygon(reader),
                    ShapeType.PolygonZ => ReadPolygonZ(reader),
                    _ => ""
                };
                if (!string.IsNullOrEmpty(output))
                {
                    writer.Write($"{attributes[recordIndex + 1]},{output}");
                    writer.WriteLine();
                }
                // Incremented even when no row was written, so later shapes stay paired with their
                // own DBF row.
                recordIndex++;
                // Jumping to the declared end skips data the readers don't consume, such as the M
                // values that follow the Z block in Z records.
                reader.BaseStream.Position = recordStart + recordLength;
            }
        }

        /// <summary>
        /// Reads the two doubles after the type code. 2D points are written with Z 0 so that every
        /// row uses the Z form of WKT. Invariant formatting keeps '.' as the decimal separator,
        /// which matters because ',' is the CSV delimiter.
        /// </summary>
        private static string ReadPoint(BinaryReader br)
        {
            var x = br.ReadDouble();
            var y = br.ReadDouble();
            return FormattableString.Invariant($"POINT Z ({x} {y} 0),{x},{y}");
        }
        private static string ReadPointZ(BinaryReader br)
        {
            var x = br.ReadDouble();
            var y = br.ReadDouble();
            var z = br.ReadDouble();
            // Read only to move past it; M is not written.
            var m = br.ReadDouble(); // M value
            return FormattableString.Invariant($"POINT Z ({x} {y} {z}),{x},{y}");
        }

        /// <summary>
        /// Reads the bounding box, the part and point counts, the part start indices and then all
        /// X,Y pairs, and builds a quoted MULTILINESTRING Z with Z 0.
        /// </summary>
        private static string ReadPolyline(BinaryReader br)
        {
            // These 32 bytes are the bounding box (four doubles), which WKT doesn't need.
            br.ReadBytes(32);
            var numParts = br.ReadInt32();
            var numPoints = br.ReadInt32();
            var partIndex = new int[numParts];
            for (int i = 0; i < numParts; i++)
                partIndex[i] = br.ReadInt32();
            var xCoords = new double[numPoints];
            var yCoords = new double[numPoints];
            for (int i = 0; i < numPoints; i++)
            {
                xCoords[i] = br.ReadDouble();
                yCoords[i] = br.ReadDouble();
            }
            var sb = new StringBuilder();
            // The WKT is quoted because it contains commas; the trailing ,, after the closing
            // quote fills the empty x and y columns.
            sb.Append("\"MULTILINESTRING Z (");
            for (int i = 0; i < numParts; i++)
            {
                var start = partIndex[i];
                // A part runs up to the next part's start or, for the last part, up to numPoints.
                // For example, numPoints 7 with partIndex {0,4} gives points 0-3 and 4-6.
                var end = i == numParts - 1 ? numPoints : partIndex[i + 1];
                sb.Append("(");
                for (int p = start; p < end; p++)
                    sb.Append(FormattableString.Invariant($"{xCoords[p]} {yCoords[p]} 0,"));
                sb.Length--; // Remove trailing comma
                sb.Append("),");
            }
            sb.Length--; // Remove trailing comma after last ring
            sb.Append(")\",,");
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same layout as ReadPolyline, then reads a Z range and one Z per point. The Z
        /// values come after all the X,Y pairs because the format stores them as a separate block.
        /// </summary>
        private static string ReadPolylineZ(BinaryReader br)
        {
            br.ReadBytes(32);
            var numParts = br.ReadInt32();
            var numPoints = br.ReadInt32();

            var partIndex = new int[numParts];
            for (int i = 0; i < numParts; i++)
                partIndex[i] = br.ReadInt32();

            var xCoords = new double[numPoints];
            var yCoords = new double[numPoints];
            for (int i = 0; i < numPoints; i++)
            {
                xCoords[i] = br.ReadDouble();
                yCoords[i] = br.ReadDouble();
            }

            // zMin and zMax are discarded; they only precede the Z array.
            br.ReadDouble(); // zMin
            br.ReadDouble(); // zMax
            var zCoords = new double[numPoints];
            for (int i = 0; i < numPoints; i++)
                zCoords[i] = br.ReadDouble();

            var sb = new StringBuilder();
            sb.Append("\"MULTILINESTRING Z (");
            for (int i = 0; i < numParts; i++)
            {
                var start = partIndex[i];
                var end = i == numParts - 1 ? numPoints : partIndex[i + 1];
                sb.Append("(");
                for (int p = start; p < end; p++)
                    sb.Append(FormattableString.Invariant($"{xCoords[p]} {yCoords[p]} {zCoords[p]},"));
                sb.Length--; // Remove trailing comma
                sb.Append("),");
            }
            sb.Length--; // Remove trailing comma after last ring
            sb.Append(")\",,");
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same parsing as ReadPolyline, but each part becomes one ring of a single
        /// POLYGON Z. A multi-part polygon therefore stays one WKT polygon, with its rings in
        /// record order.
        /// </summary>
        private static string ReadPolygon(BinaryReader br)
        {
            br.ReadBytes(32);
            var numParts = br.ReadInt32();
            var numPoints = br.ReadInt32();
            var partIndex = new int[numParts];
            for (int i = 0; i < numParts; i++)
                partIndex[i] = br.ReadInt32();
            var xCoords = new double[numPoints];
            var yCoords = new double[numPoints];
            for (int i = 0; i < numPoints; i++)
            {
                xCoords[i] = br.ReadDouble();
                yCoords[i] = br.ReadDouble();
            }
            var sb = new StringBuilder();
            sb.Append("\"POLYGON Z (");
            for (int i = 0; i < numParts; i++)
            {
                var start = partIndex[i];
                var end = i == numParts - 1 ? numPoints : partIndex[i + 1];
                sb.Append("(");
                for (int p = start; p < end; p++)
                    sb.Append(FormattableString.Invariant($"{xCoords[p]} {yCoords[p]} 0,"));
                sb.Length--; // Remove trailing comma
                sb.Append("),");
            }
            sb.Length--; // Remove trailing comma after last ring
            sb.Append(")\",,");
            return sb.ToString();
        }

        /// <summary>
        /// Builds a polygon with Z values from the record's Z block; any M data after it is skipped
        /// by the caller's jump to the record end.
        /// </summary>
        private static string ReadPolygonZ(BinaryReader br)
        {
            br.ReadBytes(32);
            var numParts = br.ReadInt32();
            var numPoints = br.ReadInt32();
            var partIndex = new int[numParts];
            for (int i = 0; i < numParts; i++)
                partIndex[i] = br.ReadInt32();
            var xCoords = new double[numPoints];
            var yCoords = new double[numPoints];
            for (int i = 0; i < numPoints; i++)
            {
                xCoords[i] = br.ReadDouble();
                yCoords[i] = br.ReadDouble();
            }
            br.ReadDouble(); // zMin
            br.ReadDouble(); // zMax
            var zCoords = new double[numPoints];
            for (int i = 0; i < numPoints; i++)
                zCoords[i] = br.ReadDouble();

            var sb = new StringBuilder();
            sb.Append("\"POLYGON Z (");
            for (int i = 0; i < numParts; i++)
            {
                var start = partIndex[i];
                var end = i == numParts - 1 ? numPoints : partIndex[i + 1];
                sb.Append("(");
                for (int p = start; p < end; p++)
                    sb.Append(FormattableString.Invariant($"{xCoords[p]} {yCoords[p]} {zCoords[p]},"));
                sb.Length--; // Remove trailing comma
                sb.Append("),");
            }
            sb.Length--; // Remove trailing comma after last ring
            sb.Append(")\",,");
            return sb.ToString();
        }

        /// <summary>
        /// Reverses the four bytes to turn a big-endian record-header integer into the host order
        /// that BitConverter uses; on a little-endian machine, 0x0A000000 becomes 10.
        /// </summary>
        private static int Swap(int v)
        {
            var b = BitConverter.GetBytes(v);
            Array.Reverse(b);
            return BitConverter.ToInt32(b, 0);
        }
    }

    /// <summary>
    /// The values are the shapefile type codes read from each record; each Z variant is its 2D code
    /// plus 10.
    /// </summary>
    public enum ShapeType
    {
        NullShape = 0,
        Point = 1,
        Polyline = 3,
        Polygon = 5,
        PointZ = 11,
        PolylineZ = 13,
        PolygonZ = 15
    }
}
