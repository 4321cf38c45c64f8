/*
 * Checks that PropertySetCommands attach the property sets SuPipes, SuNodes and SuCorridor to a 3D
 * solid. Each call takes the solid's hex handle followed by one value per property, in order.
 * Saved writes the drawing to a temp JSON file before reading the values back. The last tests
 * check two things: a second call replaces the values without adding a second set or definition,
 * and a handle to a block reference attaches nothing and defines nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using SmartLib;
using Xunit;

public class PropertySetTests : Drawing
{
    /// <summary>
    /// The order of each array matches the order of the values after the handle.
    /// </summary>
    static readonly string[] PipeProps = { "Network", "Tag", "Label", "StartNode", "EndNode", "StartInvert", "EndInvert", "Size", "Thickness", "Material" };
    static readonly string[] NodeProps = { "Network", "NodeID", "Tag", "Label", "CoverLevel", "Size", "BaseLevel", "Material", "Easting", "Northing" };
    static readonly string[] CorridorProps = { "Utility", "Section", "Height", "Width" };

    /// <summary>
    /// For example, ValuesFor("p", 3) gives p1, p2, p3.
    /// </summary>
    static string[] ValuesFor(string prefix, int n) => Enumerable.Range(1, n).Select(i => prefix + i).ToArray();

    // The values of the named set on the solid, by property name, read from the saved drawing reopened.
    string[] Saved(string handle, string setName, string[] props)
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "saved.json");
        Doc.Database.SaveAs(file);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(file);
        var solid = Get<Solid3d>(handle);
        // The definition is found by name in the drawing's dictionary, and then the solid's set of
        // that definition is looked up.
        var ps = Get<PropertySet>(PropertyDataServices.GetPropertySet(solid, new DictionaryPropertySetDefinitions(solid.Database).GetAt(setName)));
        // Each property name is turned into its id, and the value is cast to string.
        return props.Select(p => (string)ps.GetAt(ps.PropertyNameToId(p))).ToArray();
    }

    [Fact]
    public void Setppprop_fills_SuPipes()
    {
        // The handle comes first, then the ten values.
        new PropertySetCommands().SuPipeSetProp(Args(ValuesFor("p", 10).Prepend("60").ToArray()));
        Assert.Equal(ValuesFor("p", 10), Saved("60", "SuPipes", PipeProps));
    }

    [Fact]
    public void Setnnprop_fills_SuNodes()
    {
        new PropertySetCommands().SuNodeSetProp(Args(ValuesFor("n", 10).Prepend("61").ToArray()));
        Assert.Equal(ValuesFor("n", 10), Saved("61", "SuNodes", NodeProps));
    }

    [Fact]
    public void Setmofprop_fills_SuCorridor()
    {
        new PropertySetCommands().SuMofSetProp(Args(ValuesFor("c", 4).Prepend("62").ToArray()));
        Assert.Equal(ValuesFor("c", 4), Saved("62", "SuCorridor", CorridorProps));
    }

    [Fact]
    public void A_second_call_keeps_one_set_and_one_definition_with_the_new_values()
    {
        new PropertySetCommands().SuPipeSetProp(Args(ValuesFor("p", 10).Prepend("60").ToArray()));
        new PropertySetCommands().SuPipeSetProp(Args(ValuesFor("q", 10).Prepend("60").ToArray()));
        Assert.Equal(ValuesFor("q", 10), Saved("60", "SuPipes", PipeProps));

        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "again.json");
        Doc.Database.SaveAs(file);
        // The saved drawing is JSON, with an "objects" array whose items carry a "type".
        var objects = JsonNode.Parse(File.ReadAllText(file))["objects"].AsArray();
        Assert.Single(objects, o => (string)o["type"] == "PROPERTYSETDEFINITION");
        Assert.Single(objects, o => (string)o["type"] == "PROPERTYSET");
    }

    [Fact]
    public void A_handle_that_is_not_a_solid_fails_and_attaches_nothing()
    {
        // Handle 20 is a dynamic block reference, not a solid.
        Assert.ThrowsAny<Exception>(() => new PropertySetCommands().SuPipeSetProp(Args(ValuesFor("p", 10).Prepend("20").ToArray())));
        // The failed call did not leave the SuPipes definition behind.
        Assert.False(new DictionaryPropertySetDefinitions(Doc.Database).Has("SuPipes", null));
    }
}
