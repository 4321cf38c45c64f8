/*
 * Checks SuGravity's gravity-network commands, and SuDotC3D's size swap, against the test drawing.
 * Build converts network Id into a Civil 3D network named "Sewer". Most tests then read its
 * structures and pipes back by selection type and name. Expected pipe ends follow from the data: a
 * pipe end sits at its invert plus half its diameter. A curved segment's ends and arc middle must
 * all lie on the pipe's circle.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using SmartLib;
using Xunit;

public class GravityTests : Drawing
{
    const string Id = "G20241210000001";

    /// <summary>
    /// The five string arguments are the network id, the new network name and three flags; the last
    /// test shows that four are refused.
    /// </summary>
    void Build() => new SuGravity().SuToC3d(Args(Id, "Sewer", "1", "0", "1"));

    /// <summary>
    /// Single throws unless exactly one pipe in the drawing has the name.
    /// </summary>
    Pipe PipeNamed(string name) => All<Pipe>("AECC_PIPE").Single(p => p.Name == name);

    [Fact]
    public void Getplist_lists_parts_lists_then_families_and_sizes_by_duty()
    {
        var plugin = new SuGravity();
        // With no arguments it gives the parts list names. With a list name and "Pipes" it gives
        // bracketed families, each followed by its sizes. With the name alone it gives structure
        // families.
        Assert.Equal(new object[] { "Standard" }, Values(plugin.SuGetPList(null)));
        Assert.Equal(new object[] { "[Concrete Pipe]", "300 mm", "450 mm" }, Values(plugin.SuGetPList(Args("Standard", "Pipes"))));
        Assert.Equal(new object[] { "[Concentric Manhole]", "1200 mm", "1500 mm" }, Values(plugin.SuGetPList(Args("Standard"))));
    }

    [Fact]
    public void ToC3d_builds_structures_at_cover_levels_and_pipes_joining_them_at_the_inverts()
    {
        Build();

        var structures = All<Structure>("AECC_STRUCTURE");
        Assert.Equal(new[] { "MH1", "MH2", "MH3" }, structures.Select(s => s.Name).OrderBy(n => n));
        var mh1 = structures.Single(s => s.Name == "MH1");
        var mh2 = structures.Single(s => s.Name == "MH2");
        Near(new Point3d(0, 0, 10.5), mh1.Position);
        Assert.Equal("Manhole 1", mh1.Description);

        var pipe = PipeNamed("Sewer 1");
        Assert.Equal("S1", pipe.Description);
        Near(new Point3d(0, 0, 9.15), pipe.StartPoint);   // IL1 + half the 300 mm diameter
        // By the same rule as the start point, this end's invert is 8.95 - 0.15 = 8.80.
        Near(new Point3d(30, 0, 8.95), pipe.EndPoint);
        // A radius of 0 marks a straight pipe, unlike the curve pipe tested next.
        Assert.Equal(0, pipe.Radius);
        Assert.Equal(mh1.ObjectId, pipe.StartStructureId);
        Assert.Equal(mh2.ObjectId, pipe.EndStructureId);
    }

    [Fact]
    public void ToC3d_lays_a_curved_segment_as_a_curve_pipe_on_the_arc()
    {
        Build();
        var pipe = PipeNamed("Sewer 2");
        Near(new Point3d(30, 0, 8.95), pipe.StartPoint);
        Near(new Point3d(50, 20, 8.75), pipe.EndPoint);
        // bulge 0.4 on a chord of 20√2: the arc's middle stands 0.4 * 10√2 right of the chord's middle
        var middle = new Point3d(44, 6, 8.85);
        // In plan, the chord middle (40,10) moved 0.4·10√2 along the unit normal (1,-1)/√2 gives
        // (44,6). Its z, 8.85, is the mean of 8.95 and 8.75. Assert.Equal here compares to 9
        // decimal places.
        foreach (var p in new[] { pipe.StartPoint, pipe.EndPoint, middle })
            Assert.Equal(pipe.Radius, p.DistanceTo(pipe.Center), 9);
    }

    [Fact]
    public void ToC3d_skips_a_node_whose_family_the_parts_list_lacks()
    {
        Build();
        Assert.DoesNotContain(All<Structure>("AECC_STRUCTURE"), s => s.Name == "MH4");
        // Only two pipes remain, so each pipe that would join MH4 is dropped along with it.
        Assert.Equal(2, All<Pipe>("AECC_PIPE").Length);
        // Only the start of the message is checked, up to the opening parenthesis.
        Assert.Contains("Problem nodes: 23 (", Out.ToString());
    }

    [Fact]
    public void ToC3d_builds_nodes_only_or_pipes_only_and_tells_what_it_cannot_join_build_or_convert()
    {
        new SuGravity().SuToC3d(Args("G20241210000009", "Nodes", "1", "0", "1"));
        // The nodes-only network gives one structure and, as the next check shows, no pipe.
        Assert.Equal("MH9", All<Structure>("AECC_STRUCTURE").Single().Name);

        new SuGravity().SuToC3d(Args("G20241210000008", "Pipes", "1", "0", "1"));
        var pipe = All<Pipe>("AECC_PIPE").Single();
        // Without structures, the pipe's start structure id stays null.
        Assert.Equal(("Sewer 8", "S8", ObjectId.Null), (pipe.Name, pipe.Description, pipe.StartStructureId));
        // Out holds the output of all three calls in this test, so earlier messages are still
        // there.
        Assert.Contains("Pipe 32: node not found", Out.ToString());
        Assert.Contains("Problem with pipe 33", Out.ToString());

        new SuGravity().SuToC3d(Args("G20241210000007", "Level", "1", "0", "1"));
        // The dot does not match a newline, so "Error: " and "n/a" must be on the same line.
        Assert.Matches("\nError: .*n/a", Out.ToString());
    }

    [Fact]
    public void ToC3d_needs_five_arguments()
    {
        Assert.Throws<ArgumentException>(() => new SuGravity().SuToC3d(Args(Id, "Sewer", "1", "0")));
    }

    [Fact]
    public void Getc3dnwks_names_the_built_network()
    {
        Assert.Null(new SuGravity().GetC3dNetworks(null));
        Build();
        Assert.Equal(new object[] { "Sewer" }, Values(new SuGravity().GetC3dNetworks(null)));
    }

    [Fact]
    public void W3x_prints_the_picked_part_data()
    {
        Build();
        // The pipe's handle and a newline are fed in as the answer to the pick prompt.
        Doc.Editor.Input = new StringReader(PipeNamed("Sewer 1").Handle + "\n");
        SuGravity.ShowPartData();
        Assert.Contains("\nInner Pipe Diameter: 300\nWall Thickness: 50", Out.ToString());
    }

    [Fact]
    public void Mswap_changes_the_size_of_the_selected_parts()
    {
        Build();
        // The arguments are the selection, the parts list, the family, the new size and the entity
        // type. "Done 2" counts both pipes as changed.
        new SuDotC3D().Su_Mswap(Args(SsGet("AECC_PIPE"), "Standard", "Concrete Pipe", "450 mm", "AECC_PIPE"));
        Assert.Contains("Done 2", Out.ToString());
        Assert.All(All<Pipe>("AECC_PIPE"), p => Assert.Equal(450.0, p.PartData.GetDataFieldBy(PartContextType.WidthOrDiameter).Value));
    }

    [Fact]
    public void Mswap_to_a_size_the_family_lacks_changes_nothing()
    {
        Build();
        new SuDotC3D().Su_Mswap(Args(SsGet("AECC_PIPE"), "Standard", "Concrete Pipe", "999 mm", "AECC_PIPE"));
        // No pipe changes, so the count is 0 and every diameter stays 300.
        Assert.Contains("Done 0", Out.ToString());
        Assert.All(All<Pipe>("AECC_PIPE"), p => Assert.Equal(300.0, p.PartData.GetDataFieldBy(PartContextType.WidthOrDiameter).Value));
    }
}
