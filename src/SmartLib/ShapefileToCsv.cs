/*
 * Converts a shapefile's geometry and its attribute rows into a CSV with WKT, x and y columns.
 * ConvertShp2Csv walks the shape records in order and dispatches each on its shape type to a
 * reader. That reader returns the WKT cell plus the x and y cells, which are paired with the
 * attribute row at the same index. The part readers share one layout: bounding box, counts, part
 * start indexes and XY pairs, followed by Z values for the Z types. They validate counts and
 * indexes through CheckCounts and CheckParts before allocating arrays or indexing into them.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using SmartLib25;

namespace SmartLib;
public static class ShapefileToCsv
{
    public static void ConvertShp2Csv(string shpPath, string dbfPath, string csvPath)
    {

        // Element 0 becomes the CSV header and element i+1 the row for shape record i, so indexing
        // fails unless the list holds one more entry than there are shape records.
        List<string> lsAttribute = SmartLib25.SuLib.ReadDbfFile(dbfPath);
        using var fs = new FileStream(shpPath,
                   FileMode.Open, FileAccess.Read, FileShare.Read,
                   bufferSize: 1 << 16, FileOptions.SequentialScan);
        using var br = new BinaryReader(fs);

        using var sw = new StreamWriter(csvPath, false, Encoding.UTF8, 1 << 16);
        sw.Write(lsAttribute[0] + ",WKT,x,y");
        sw.WriteLine();

        // 100 bytes header, skip
        br.ReadBytes(100);
        int recordIndex = 0;
        while (br.BaseStream.Position < br.BaseStream.Length)
        {
            int recNo = br.ReadInt32();
            // The content length is stored big-endian in 16-bit words while BinaryReader reads
            // little-endian, so it is byte-swapped and doubled; bytes 00 00 00 0A give 10 words,
            // which is 20 bytes.
            int contLen = Swap(br.ReadInt32()) * 2;
            long recStart = br.BaseStream.Position;
            var type = (ShapeType)br.ReadInt32();

            string geomWkt = type switch
            {
                ShapeType.Point => ReadPoint(br),
                ShapeType.PointZ => ReadPointZ(br),
                ShapeType.Polyline => ReadPolyline(br),
                ShapeType.PolylineZ => ReadPolylineZ(br),
                ShapeType.Polygon => ReadPolygon(br),
                ShapeType.PolygonZ => ReadPolygonZ(br),
                _ => ""
            };
            // An unsupported shape type returns an empty string and writes no row, but recordIndex
            // still advances so later shapes stay paired with their own attribute rows.
            if (!string.IsNullOrEmpty(geomWkt))
            {
                sw.Write(lsAttribute[recordIndex+1] + "," + geomWkt);
                sw.WriteLine();
            }
            recordIndex++;

            // Seeking by the declared length skips unsupported types and any bytes a reader leaves
            // unread, such as trailing measure data.
            br.BaseStream.Position = recStart + contLen; // on to the next record
        }

    }
    /// <summary>
    /// Returns three CSV cells: WKT with Z set to 0, then x and y. The invariant culture keeps '.'
    /// as the decimal separator, so no comma leaks into a cell.
    /// </summary>
    static string ReadPoint(BinaryReader br)
    {
        double x = br.ReadDouble(), y = br.ReadDouble();
        return FormattableString.Invariant($"POINT Z ({x} {y} 0),{x},{y}");          // no Z: 0
    }
    /// <summary>
    /// The measure value is read to consume the record but is not written.
    /// </summary>
    static string ReadPointZ(BinaryReader br)
    {
        double x = br.ReadDouble(), y = br.ReadDouble(),
               z = br.ReadDouble(), _m = br.ReadDouble();
        return FormattableString.Invariant($"POINT Z ({x} {y} {z}),{x},{y}");
    }
    /// <summary>
    /// Part starts index into the flat point list, and each part runs to the next start or to
    /// numPoints. With parts {0, 3} and 5 points, the output is "MULTILINESTRING Z
    /// ((p0,p1,p2),(p3,p4))" with Z 0. It is quoted because it contains commas and is followed by
    /// ,, to leave x and y empty.
    /// </summary>
    static string ReadPolyline(BinaryReader br)
    {


        br.ReadBytes(32); // 32 byte bounding box
        int numParts = br.ReadInt32();
        int numPoints = br.ReadInt32();
        CheckCounts(br, numParts, numPoints);

        var parts = new int[numParts];
        for (int i = 0; i < numParts; i++)
            parts[i] = br.ReadInt32();
        CheckParts(parts, numPoints);

        var xs = new double[numPoints];
        var ys = new double[numPoints];
        for (int i = 0; i < numPoints; i++)
        {
            xs[i] = br.ReadDouble();
            ys[i] = br.ReadDouble();
        }
        var sb = new StringBuilder();
        sb.Append("\"MULTILINESTRING Z (");
        for (int i = 0; i < numParts; i++)
        {
            int startIdx = parts[i];
            int endIdx = (i == numParts - 1) ? numPoints : parts[i + 1];

            sb.Append("(");
            for (int j = startIdx; j < endIdx; j++)
            {
                sb.Append(FormattableString.Invariant($"{xs[j]} {ys[j]} 0,"));
            }

            // Drops the comma after the part's last point.
            sb.Length--;
            sb.Append("),");
        }
        sb.Length--;
        sb.Append(")\",,");
        return sb.ToString();
    }
    /// <summary>
    /// Same layout as ReadPolyline, but the XY array is followed by the Z range and one Z per
    /// point, which becomes the third coordinate.
    /// </summary>
    static string ReadPolylineZ(BinaryReader br)
    {
        br.ReadBytes(32); // 32 byte bounding box
        int numParts = br.ReadInt32();
        int numPoints = br.ReadInt32();
        CheckCounts(br, numParts, numPoints);

        var parts = new int[numParts];
        for (int i = 0; i < numParts; i++)
            parts[i] = br.ReadInt32();
        CheckParts(parts, numPoints);

        var xs = new double[numPoints];
        var ys = new double[numPoints];
        for (int i = 0; i < numPoints; i++)
        {
            xs[i] = br.ReadDouble();
            ys[i] = br.ReadDouble();
        }

        br.ReadDouble(); // Z min
        br.ReadDouble(); // Z max

        var zs = new double[numPoints];
        for (int i = 0; i < numPoints; i++)
            zs[i] = br.ReadDouble();
        var sb = new StringBuilder();
        sb.Append("\"MULTILINESTRING Z (");
        for (int i = 0; i < numParts; i++)
        {
            int startIdx = parts[i];
            int endIdx = (i == numParts - 1) ? numPoints : parts[i + 1];

            sb.Append("(");
            for (int j = startIdx; j < endIdx; j++)
            {
                sb.Append(FormattableString.Invariant($"{xs[j]} {ys[j]} {zs[j]},"));
            }

            sb.Length--;
            sb.Append("),");
        }
        sb.Length--;
        sb.Append(")\",,");
        return sb.ToString();
    }
    /// <summary>
    /// Same as ReadPolyline, except each part is emitted as a ring of a POLYGON.
    /// </summary>
    static string ReadPolygon(BinaryReader br)
    {
        br.ReadBytes(32); // 32 byte bounding box
        int numParts = br.ReadInt32();
        int numPoints = br.ReadInt32();
        CheckCounts(br, numParts, numPoints);

        var parts = new int[numParts];
        for (int i = 0; i < numParts; i++)
            parts[i] = br.ReadInt32();
        CheckParts(parts, numPoints);

        var xs = new double[numPoints];
        var ys = new double[numPoints];
        for (int i = 0; i < numPoints; i++)
        {
            xs[i] = br.ReadDouble();
            ys[i] = br.ReadDouble();
        }
        var sb = new StringBuilder();
        sb.Append("\"POLYGON Z (");
        for (int i = 0; i < numParts; i++)
        {
            int startIdx = parts[i];
            int endIdx = (i == numParts - 1) ? numPoints : parts[i + 1];

            sb.Append("(");
            for (int j = startIdx; j < endIdx; j++)
            {
                sb.Append(FormattableString.Invariant($"{xs[j]} {ys[j]} 0,"));
            }

            sb.Length--;
            sb.Append("),");
        }
        sb.Length--;
        sb.Append(")\",,");
        return sb.ToString();
    }
    static string ReadPolygonZ(BinaryReader br)
    {
        br.ReadBytes(32); // 32 byte bounding box
        int numParts = br.ReadInt32();
        int numPoints = br.ReadInt32();
        CheckCounts(br, numParts, numPoints);

        var parts = new int[numParts];
        for (int i = 0; i < numParts; i++)
            parts[i] = br.ReadInt32();
        CheckParts(parts, numPoints);

        var xs = new double[numPoints];
        var ys = new double[numPoints];
        for (int i = 0; i < numPoints; i++)
        {
            xs[i] = br.ReadDouble();
            ys[i] = br.ReadDouble();
        }

        br.ReadDouble(); // Z min
        br.ReadDouble(); // Z max

        var zs = new double[numPoints];
        for (int i = 0; i < numPoints; i++)
            zs[i] = br.ReadDouble();
        var sb = new StringBuilder();
        sb.Append("\"POLYGON Z (");
        for (int i = 0; i < numParts; i++)
        {
            int startIdx = parts[i];
            int endIdx = (i == numParts - 1) ? numPoints : parts[i + 1];

            sb.Append("(");
            for (int j = startIdx; j < endIdx; j++)
            {
                sb.Append(FormattableString.Invariant($"{xs[j]} {ys[j]} {zs[j]},"));
            }

            sb.Length--;
            sb.Append("),");
        }
        sb.Length--;
        sb.Append(")\",,");
        return sb.ToString();
    }
    /// <summary>
    /// Rejects negative counts, and counts whose part indexes (4 bytes each) and XY pairs (16 bytes
    /// each) need more bytes than remain, before any array is allocated. The long arithmetic keeps
    /// large counts from overflowing; one part with 1000 points needs 16004 bytes.
    /// </summary>
    private static void CheckCounts(BinaryReader br, int numParts, int numPoints)
    {
        long remaining = br.BaseStream.Length - br.BaseStream.Position;
        if (numParts < 0 || numPoints < 0 || (long)numParts * 4 + (long)numPoints * 16 > remaining)
            throw new InvalidDataException("Invalid part or point count in shape record.");
    }
    /// <summary>
    /// Each start must be non-negative and no greater than the following start, or numPoints for
    /// the last part, so every part's point range lies inside the arrays; parts {0, 3} with 5
    /// points pass and {4, 2} fail.
    /// </summary>
    private static void CheckParts(int[] parts, int numPoints)
    {
        for (int i = 0; i < parts.Length; i++)
        {
            int next = (i == parts.Length - 1) ? numPoints : parts[i + 1];
            if (parts[i] < 0 || parts[i] > next)
                throw new InvalidDataException("Invalid part index in shape record.");
        }
    }
    /// <summary>
    /// Reverses the value's bytes as BitConverter lays them out, turning a big-endian field read on
    /// a little-endian machine into its value.
    /// </summary>
    private static int Swap(int v)
    {

        byte[] bytes = BitConverter.GetBytes(v);
        Array.Reverse(bytes);
        return BitConverter.ToInt32(bytes, 0);
    }
}
