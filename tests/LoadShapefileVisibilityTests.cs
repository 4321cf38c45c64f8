/*
 * Covers three things: the load banner each library prints on Initialize, SuShp2csv's export of a
 * shapefile and its .dbf attributes to CSV, and SuSetViz switching the visibility state of dynamic
 * block references. The shapefile tests copy the samples into a fresh temp folder, so both the
 * files written and their absence can be checked by path. Visibility reads the first dynamic
 * property of a reference found by handle, and every state assertion goes through it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

public class LoadShapefileVisibilityTests : Drawing
{
    /// <summary>
    /// These are the handles of the four references in network G20241210000001, matching the count
    /// 4 that SuSetViz returns for it.
    /// </summary>
    static readonly string[] NetworkG = { "20", "21", "22", "23" };

    string Visibility(string handle) => (string)Get<BlockReference>(handle).DynamicBlockReferencePropertyCollection[0].Value;

    [Fact]
    public void Initialize_announces_both_libraries()
    {
        new SmartLib25.suMain().Initialize();
        new SmartLib.SuMain().Initialize();
        // The banners are compared as one exact string, with no newlines, in call order.
        Assert.Equal(" Loading SmartLib 2025  Loading SmartLib ", Out.ToString());
    }

    [Fact]
    public void Shp2csv_writes_each_shape_with_its_attributes()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // The .shp and .dbf files are copied under the same base name, roads.
        foreach (var ext in new[] { ".shp", ".dbf" }) File.Copy(Path.Combine("data", "sample" + ext), Path.Combine(dir, "roads" + ext));
        string shp = Path.Combine(dir, "roads.shp"), own = Path.Combine(dir, "own.csv");

        // With one argument the CSV is written beside the shapefile as roads.csv; with two it goes
        // to the given path.
        SmartLib25.SuLspFuncs.SuShp2csv(Args(shp));
        SmartLib25.SuLspFuncs.SuShp2csv(Args(shp, own));

        string[] expected =
        {
            "No,NAME,ID,WKT,x,y",
            "0,Valve,1,POINT Z (1.5 2.5 0),1.5,2.5",
            "1,Main,2,\"MULTILINESTRING Z ((0 0 0,10 0 0,10 5 0))\",,",
            "2,Plot,3,\"POLYGON Z ((0 0 0,4 0 0,4 4 0,0 0 0))\",,",
        };
        // WKT that contains commas is quoted, and the x and y columns are filled only for the
        // point.
        Assert.Equal(expected, File.ReadAllLines(Path.Combine(dir, "roads.csv")));
        Assert.Equal(expected, File.ReadAllLines(own));
    }

    [Fact]
    public void Shp2csv_keeps_its_columns_under_a_comma_culture_for_a_value_with_a_comma_and_a_dbf_open_elsewhere()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, dbf = Path.Combine(dir, "roads.dbf");
        File.Copy(Path.Combine("data", "sample.shp"), Path.Combine(dir, "roads.shp"));
        // Latin1 maps each byte to one character, so the round trip keeps every other byte. "M,in"
        // has the same four characters as "Main", so the dbf's fixed field widths still hold.
        File.WriteAllBytes(dbf, Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine("data", "sample.dbf"))).Replace("Main", "M,in")));
        var culture = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma, yet the expected 1.5 and 2.5 still use a point.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // This handle stays open during the export and lets others only read the dbf.
            using (File.Open(dbf, FileMode.Open, FileAccess.Read, FileShare.Read))
                SmartLib25.SuLspFuncs.SuShp2csv(Args(Path.Combine(dir, "roads.shp")));
        }
        finally { CultureInfo.CurrentCulture = culture; }
        var csv = File.ReadAllLines(Path.Combine(dir, "roads.csv"));
        Assert.Equal("0,Valve,1,POINT Z (1.5 2.5 0),1.5,2.5", csv[1]);
        // The comma inside the attribute is quoted, so the row keeps its six columns.
        Assert.Equal("1,\"M,in\",2,\"MULTILINESTRING Z ((0 0 0,10 0 0,10 5 0))\",,", csv[2]);
    }

    [Fact]
    public void Shp2csv_refuses_three_arguments()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        SmartLib25.SuLspFuncs.SuShp2csv(Args(Path.Combine("data", "sample.shp"), Path.Combine(dir, "a.csv"), "b"));
        Assert.Contains("Too many arguments", Out.ToString());
        // The empty folder shows that no a.csv was written.
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void Setviz_sets_the_state_by_network_id_and_name_and_by_selection_set_and_index()
    {
        var byId = SmartLib25.SuLspFuncs.SuSetViz(Args("G20241210000001", "Chamber"));
        Assert.Equal(new object[] { 4 }, Values(byId));
        Assert.All(NetworkG, h => Assert.Equal("Chamber", Visibility(h)));

        // The references are chosen by their NW20241210000002 xdata, and the state by index 2; the
        // result counts the two references changed.
        var bySelection = SmartLib25.SuLspFuncs.SuSetViz(Args(SsGet("INSERT", "NW20241210000002"), 2));
        Assert.Equal(new object[] { 2 }, Values(bySelection));
        Assert.Equal("Hidden", Visibility("40"));
        Assert.Equal("Hidden", Visibility("41"));
        // Reference 20 keeps the state from the first call, so only the selected references were
        // touched.
        Assert.Equal("Chamber", Visibility("20"));
    }

    [Fact]
    public void Setviz_errors_change_nothing()
    {
        Assert.Null(SmartLib25.SuLspFuncs.SuSetViz(Args("G20241210000001")));
        // With one argument the result is nil and the message names the expected count.
        Assert.Contains("Args(2)", Out.ToString());

        Assert.Null(SmartLib25.SuLspFuncs.SuSetViz(Args("Z99999999999999", "Chamber")));

        Assert.Equal(new object[] { -1 }, Values(SmartLib25.SuLspFuncs.SuSetViz(Args("G20241210000001", "Lid"))));
        // An unknown state name returns -1, and all four references keep their starting state.
        Assert.All(NetworkG, h => Assert.Equal("Manhole", Visibility(h)));

        // a dynamic block with no visibility property: an error, and its other property is left
        Assert.ThrowsAny<Exception>(() => SmartLib25.SuLspFuncs.SuSetViz(Args("G20241210000009", 1)));
        Assert.ThrowsAny<Exception>(() => SmartLib25.SuLspFuncs.SuSetViz(Args("G20241210000009", "Flipped")));
        // The first dynamic property of reference 24 is the non-visibility one, and the failed
        // calls did not change it.
        Assert.Equal("Not flipped", Visibility("24"));
    }
}
