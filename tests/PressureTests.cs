/*
 * Exercises SuPressure: style and parts-list queries, conversion of network W20241210000002 into
 * "Water Main", and the report GetPressureNetworks builds back from it. Built parts are found by
 * selection type, or in order along a pipe run. Elevations inside a run come from a 3D line
 * between the run's end heights, with each interior vertex projected onto it. One test first
 * writes its own valve and polyline, with xdata, into the drawing and converts those.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using SmartLib;
using Xunit;

public class PressureTests : Drawing
{
    const string Id = "W20241210000002";

    void Build() => new SuPressure().SuToPressC3d(Args(Id, "Water Main", "1", "0", "1"));

    /// <summary>
    /// The property runs a new selection each time it is read, so it always reflects the drawing as
    /// it is now.
    /// </summary>
    PressurePipe[] Pipes => All<PressurePipe>("AECC_PRESSURE_PIPE");
    PressureFitting Fitting(string name) => All<PressureFitting>("AECC_FITTING").Single(f => f.Name == name);

    [Fact]
    public void GetPStylist_lists_fitting_appurtenance_and_pipe_styles()
    {
        // The result is one flat list: each marker string is followed by the style names of its
        // kind.
        Assert.Equal(new object[] { ">Fittn>", "Standard", ">Appur>", "Standard", ">Pipes>", "Standard", "Water Main" },
            Values(new SuPressure().SuGetPPStyList(null)));
    }

    [Fact]
    public void GetPPartList_lists_part_lists_then_aliases_and_sizes_by_domain()
    {
        var plugin = new SuPressure();
        Assert.Equal(new object[] { "Water" }, Values(plugin.SuGetPPList(null)));
        Assert.Equal(new object[] { "[PVC Pipe]", "150 mm", "200 mm" }, Values(plugin.SuGetPPList(Args("Water", "Pipes"))));
        Assert.Equal(new object[] { "[PVC Bend]", "150 mm", "[Tee]", "150 mm" }, Values(plugin.SuGetPPList(Args("Water", "Fittings"))));
        Assert.Equal(new object[] { "[Gate Valve]", "150 mm" }, Values(plugin.SuGetPPList(Args("Water"))));
        // An unknown parts list gives nil rather than an empty list.
        Assert.Null(plugin.SuGetPPList(Args("No such list")));
    }

    [Fact]
    public void ToPressC3d_builds_pipes_fittings_and_appurtenances()
    {
        Build();
        var main = Pipes.Single(p => p.Name == "Main 1");
        Near(new Point3d(100, 0, 11.0723), main.StartPoint);   // IL1 + 160/2 mm - 7.7 mm wall
        // The same offset of 0.0723 added to the end invert of 10.9 gives 10.9723.
        Near(new Point3d(140, 0, 10.9723), main.EndPoint);
        Assert.Equal("W1", main.Description);
        var valve = All<PressureAppurtenance>("AECC_APPURTENANCE").Single();
        Assert.Equal("V1", valve.Name);
        Assert.Equal("Valve 1", valve.Description);
        Near(new Point3d(100, 0, 11.08), valve.Position);      // the pipe's IL1 + half its 160 mm
        Assert.Equal(valve.ObjectId, main.StartPartId);
        Assert.Equal(4, Pipes.Length);
        // The fitting types are sorted by enum value, so the order they were built in does not
        // matter.
        Assert.Equal(new[] { PressurePartType.Elbow, PressurePartType.Tee }, All<PressureFitting>("AECC_FITTING").Select(f => f.PartType).OrderBy(t => t));
    }

    [Fact]
    public void ToPressC3d_lays_a_multi_segment_polyline_as_a_pipe_run_on_the_3d_line()
    {
        Build();
        var network = Get<PressurePipeNetwork>(SuPressure.GetPressureNwkIdByName("Water Main"));
        // The run's part ids come in order along the run, here pipe, bend, pipe.
        var parts = network.PipeRuns["PipeRun-1"].GetPartIds().Select(Get<PressurePart>).ToArray();
        Assert.IsType<PressurePipe>(parts[0]);
        var bend = Assert.IsType<PressureFitting>(parts[1]);
        Assert.IsType<PressurePipe>(parts[2]);
        var (first, second) = ((PressurePipe)parts[0], (PressurePipe)parts[2]);
        // the 3D line from (140,0) at 10.9 to (170,30) at 10.3, raised by the 80 mm radius; (170,0) projects to its middle
        Near(new Point3d(140, 0, 10.98), first.StartPoint);
        // The line runs from 10.9+0.08=10.98 to 10.3+0.08=10.38. (170,0) projects to 0.5 of it,
        // giving 10.98-0.3=10.68.
        Near(new Point3d(170, 0, 10.68), first.EndPoint);
        Near(new Point3d(170, 0, 10.68), second.StartPoint);
        Near(new Point3d(170, 30, 10.38), second.EndPoint);
        Near(new Point3d(170, 0, 10.68), bend.Position);
        Assert.Equal(PressurePartType.Elbow, bend.PartType);
        // The bend is the end part of the first pipe and the start part of the second.
        Assert.Equal(bend.ObjectId, first.EndPartId);
        Assert.Equal(bend.ObjectId, second.StartPartId);
    }

    [Fact]
    public void ToPressC3d_lays_a_pipe_run_with_an_arc_segment_at_the_polyline_vertices()
    {
        const string arcId = "W20241210000003";
        // The xdata is the application name (1001) followed by one 1000 string for each item.
        static ResultBuffer Xd(string app, params string[] items) =>
            new(items.Select(s => new TypedValue(1000, s)).Prepend(new TypedValue(1001, app)).ToArray());
        using (var tr = Doc.Database.TransactionManager.StartTransaction())
        {
            var model = (BlockTableRecord)tr.GetObject(Doc.Database.CurrentSpaceId, OpenMode.ForWrite);
            // The new valve reuses the block of the first block reference in the drawing.
            var block = ((BlockReference)tr.GetObject(SsGet("INSERT").GetObjectIds()[0], OpenMode.ForRead)).BlockTableRecord;
            var valve = new BlockReference(new Point3d(200, 0, 0), block);
            // The node's xdata application is "N" plus the network id; the pipe below uses "P"
            // plus the id.
            valve.XData = Xd("N" + arcId, "FAM:Water;[Gate Valve]", "SZE:150 mm", "SCT:VALVE", "NID:V8");
            model.AppendEntity(valve);
            var pl = new Polyline();
            // A bulge of 0.5 on the first vertex makes the segment from (200,0) to (240,0) an arc.
            pl.AddVertexAt(0, new Point2d(200, 0), 0.5, 0, 0);
            pl.AddVertexAt(1, new Point2d(240, 0), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(240, 30), 0, 0, 0);
            // STA links the pipe's start to the valve by handle, and END is empty, so the far end
            // connects to nothing.
            pl.XData = Xd("P" + arcId, "FAM:Water;[PVC Pipe]", "SZE:150 mm", "DIA:160", "IL1:19.0", "IL2:18.7", "STA:" + valve.Handle, "END:");
            model.AppendEntity(pl);
        }
        new SuPressure().SuToPressC3d(Args(arcId, "Arc Main", "1", "0", "1"));
        var network = Get<PressurePipeNetwork>(SuPressure.GetPressureNwkIdByName("Arc Main"));
        var parts = network.PipeRuns["PipeRun-1"].GetPartIds().Select(Get<PressurePart>).ToArray();
        var (arc, bend, straight) = ((PressurePipe)parts[0], (PressureFitting)parts[1], (PressurePipe)parts[2]);
        // the 3D line from (200,0) at 19.08 to (240,30) at 18.78; (240,0) projects to 0.64 of it
        Near(new Point3d(200, 0, 19.08), arc.StartPoint);
        // The direction is (40,30) and |d|² = 2500. (40,0)·(40,30)/2500 = 0.64, so z = 19.08 -
        // 0.64·0.3 = 18.888.
        Near(new Point3d(240, 0, 18.888), arc.EndPoint);
        Near(new Point3d(240, 0, 18.888), bend.Position);
        Near(new Point3d(240, 0, 18.888), straight.StartPoint);
        Near(new Point3d(240, 30, 18.78), straight.EndPoint);
    }

    [Fact]
    public void ToPressC3d_connects_a_tee_to_its_three_pipes()
    {
        Build();
        var tee = Fitting("T1");
        // These are the ids of whatever is attached at each of the tee's connection points.
        var connected = Enumerable.Range(0, tee.ConnectionCount).Select(i => tee.GetConnectionAt(i).ConnectedId).ToArray();
        // These are the pipes that start or end at (140,0), where the tee stands.
        var expected = Pipes.Where(p => p.StartPoint.X == 140 && p.StartPoint.Y == 0 || p.EndPoint.X == 140 && p.EndPoint.Y == 0).Select(p => p.ObjectId);
        Assert.Equal(expected.OrderBy(i => i.Handle.Value), connected.OrderBy(i => i.Handle.Value));
        Assert.Equal(3, connected.Distinct().Count());
        // Each connection is also recorded from the pipe's side.
        Assert.All(connected.Select(Get<PressurePipe>), p => Assert.Contains(tee.ObjectId, new[] { p.StartPartId, p.EndPartId }));
    }

    [Fact]
    public void ToPressC3d_builds_a_network_of_pipes_only()
    {
        new SuPressure().SuToPressC3d(Args("W20241210000005", "Pipes", "1", "0", "1"));
        Assert.Equal("Main 5", Pipes.Single().Name);
        // The progress message must be the last thing written.
        Assert.EndsWith("...Done.", Out.ToString());
    }

    [Fact]
    public void ToPressC3d_needs_five_arguments()
    {
        Assert.Throws<ArgumentException>(() => new SuPressure().SuToPressC3d(Args(Id, "Water Main", "1", "0")));
    }

    [Fact]
    public void GetC3dPNwks_reports_the_network_parts()
    {
        // Before Build there is no pressure network, so the result is nil.
        Assert.Null(SuPressure.GetPressureNetworks(null));
        Build();
        Assert.Equal(new object[] { "Water Main" }, Values(SuPressure.GetPressureNetworks(null)));

        var report = Values(SuPressure.GetPressureNetworks(Args("Water Main")));
        int main = Array.IndexOf(report, "Main 1");
        // The report lists each pipe as its name, then its two part names, then key/value pairs,
        // so the slice is 13 items.
        Assert.Equal(new object[] { "Main 1", "n1", "V1", "n2", "T1", "p1x", 100.0, "p1y", 0.0, "p2x", 140.0, "p2y", 0.0 }, report[main..(main + 13)]);
        // Values are rounded to 9 places to hide floating-point noise. india is 0.16 - 2·0.0077 =
        // 0.1446.
        Assert.Equal(new object[] { "il1", 11.0, "il2", 10.9, "bulge", 0.0, "india", 0.1446, "thk", 0.0077, "desc", "PVC pipe 160 x 7.7" },
            report[(main + 13)..(main + 25)].Select(v => v is double d ? Math.Round(d, 9) : v));
        // The search starts after the "appurtenances" marker, so it skips the earlier "V1" that is
        // Main 1's n1 value.
        int valve = Array.IndexOf(report, "V1", Array.IndexOf(report, "appurtenances"));
        Assert.Equal(new object[] { "V1", "x", 100.0, "y", 0.0, "z", 11.08, "desc", "Valve 1", "type", "Valve", "dia", 0.1446 },
            report[valve..(valve + 13)].Select(v => v is double d ? Math.Round(d, 9) : v));
        // The same applies here: the search starts after "fittings" to pass over Main 1's n2
        // value.
        int tee = Array.IndexOf(report, "T1", Array.IndexOf(report, "fittings"));
        Assert.Equal(new object[] { "T1", "x", 140.0, "y", 0.0, "z", 10.98, "desc", "Tee 1", "type", "Tee" },
            report[tee..(tee + 11)].Select(v => v is double d ? Math.Round(d, 9) : v));
    }

    [Fact]
    public void GetC3dPNwks_of_an_unknown_network_is_nil()
    {
        Build();
        Assert.Null(SuPressure.GetPressureNetworks(Args("No such network")));
        // The failure is reported through the editor as the last output.
        Assert.EndsWith("Problem importing the network", Out.ToString());
    }
}
