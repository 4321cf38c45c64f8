/*
 * Gives every test class its own copy of the test drawing and helpers to drive it and read it
 * back. Editor output goes into Out, so tests check messages through Out.ToString(). Args packs C#
 * values into a ResultBuffer. SsGet, All and Get find entities by type, xdata application or hex
 * handle, and each read uses its own short transaction. Test parallelization is off for the whole
 * assembly, so tests never run at once against the one static DocumentManager.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test opens the test drawing afresh, as the active document, with the command line in a StringWriter.
public abstract class Drawing
{
    /// <summary>
    /// The path is relative, so the data folder is looked up from the test run's working directory.
    /// </summary>
    protected readonly Document Doc = Application.DocumentManager.Open(Path.Combine("data", "drawing.json"));
    protected readonly StringWriter Out = new();

    /// <summary>
    /// Field initializers run before this body, so Doc is already open when its editor output is
    /// redirected.
    /// </summary>
    protected Drawing() { Doc.Editor.Output = Out; }

    // The arguments of an AutoLISP call, as AutoCAD hands them on.
    protected static ResultBuffer Args(params object[] values) => new(values.Select(v => v switch
    {
        string s => new TypedValue((int)LispDataType.Text, s),
        int i => new TypedValue((int)LispDataType.Int32, i),
        SelectionSet ss => new TypedValue((int)LispDataType.SelectionSet, ss),
        _ => new TypedValue((int)LispDataType.Double, v),
    }).ToArray());

    /// <summary>
    /// The tolerance is 1e-9 drawing units, measured as 3D distance, and the failure message shows
    /// both points.
    /// </summary>
    protected static void Near(Point3d expected, Point3d actual) => Assert.True(expected.DistanceTo(actual) < 1e-9, $"{expected} != {actual}");

    /// <summary>
    /// Returns null for a null buffer instead of an empty array.
    /// </summary>
    protected static object[] Values(ResultBuffer rb) => rb?.AsArray().Select(t => t.Value).ToArray();

    // (ssget "X" '((0 . type))) with an optional xdata application
    protected SelectionSet SsGet(string type, string app = null)
    {
        // Group 0 filters by entity type. When app is given, -3 opens the xdata part of the filter
        // and 1001 names the application, so only entities carrying that application's xdata
        // match.
        var filter = app == null ? new[] { new TypedValue(0, type) } : new[] { new TypedValue(0, type), new TypedValue(-3), new TypedValue(1001, app) };
        return Doc.Editor.SelectAll(new SelectionFilter(filter)).Value;
    }

    protected T[] All<T>(string type) where T : DBObject
    {
        using var tr = Doc.Database.TransactionManager.StartTransaction();
        // When nothing matches there is no selection set, so the ?. and ?? give an empty array
        // instead of throwing.
        return SsGet(type)?.GetObjectIds().Select(id => (T)tr.GetObject(id, OpenMode.ForRead)).ToArray() ?? new T[0];
    }

    protected T Get<T>(ObjectId id) where T : DBObject
    {
        using var tr = Doc.Database.TransactionManager.StartTransaction();
        return (T)tr.GetObject(id, OpenMode.ForRead);
    }

    /// <summary>
    /// The handle string is read as hexadecimal, so "60" is handle 96.
    /// </summary>
    protected T Get<T>(string handle) where T : DBObject =>
        Get<T>(Doc.Database.GetObjectId(false, new Handle(System.Convert.ToInt64(handle, 16)), 0));
}
