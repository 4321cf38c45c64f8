// Stand-in for the AutoCAD .NET API's runtime, application, editor and internal parts
// (Autodesk.AutoCAD.Runtime, .ApplicationServices(.Core), .EditorInput, .Internal, .Colors):
// only the members SmartLib and the host call. The editor writes to and reads from the host's text streams.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    /// <summary>
    /// Only a message is carried here, while AutoCAD's runtime exception also reports an
    /// ErrorStatus code.
    /// </summary>
    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }

    public enum LispDataType
    {
        None = 5000, Double = 5001, Int16 = 5003, Text = 5005, SelectionSet = 5007, Int32 = 5010,
        ListBegin = 5016, ListEnd = 5017, DottedPair = 5018, Nil = 5019, T_atom = 5021
    }

    // The stand-in shows no progress bar.
    public class ProgressMeter
    {
        public void Start(string displayString) { }
        public void SetLimit(int max) { }
        public void MeterProgress() { }
        public void Stop() { }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByAci = 195 }

    public class Color
    {
        public short ColorIndex { get; private set; }
        /// <summary>
        /// The method argument is ignored and only the index is stored, whereas AutoCAD's Color
        /// also records its color method.
        /// </summary>
        public static Color FromColorIndex(ColorMethod method, short index) => new Color { ColorIndex = index };
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        // AutoCAD wildcards: # digit, @ letter, . non-alphanumeric, * any run, ? any one character,
        // ~ first negates, [...] one of, [~...] none of, - range in brackets, ` escapes, ',' separates patterns.
        public static bool WcMatchEx(string text, string pattern, bool ignoreCase)
        {
            foreach (string alt in Split(pattern))
            {
                bool negate = alt.StartsWith("~") && alt.Length > 1;
                var rx = new Regex("^" + ToRegex(negate ? alt.Substring(1) : alt) + "$",
                    (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None) | RegexOptions.Singleline);
                if (rx.IsMatch(text) != negate) return true;
            }
            return false;
        }

        static IEnumerable<string> Split(string pattern)
        {
            var sb = new StringBuilder();
            bool inBracket = false;
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '`' && i + 1 < pattern.Length) { sb.Append(c).Append(pattern[++i]); continue; }
                if (c == '[') inBracket = true;
                else if (c == ']') inBracket = false;
                else if (c == ',' && !inBracket) { yield return sb.ToString(); sb.Clear(); continue; }
                sb.Append(c);
            }
            yield return sb.ToString();
        }

        static string ToRegex(string p)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < p.Length; i++)
            {
                char c = p[i];
                switch (c)
                {
                    case '`': if (i + 1 < p.Length) sb.Append(Regex.Escape(p[++i].ToString())); break;
                    case '#': sb.Append("[0-9]"); break;
                    case '@': sb.Append("[A-Za-z]"); break;
                    case '.': sb.Append("[^A-Za-z0-9]"); break;
                    case '*': sb.Append(".*"); break;
                    case '?': sb.Append('.'); break;
                    case '[':
                        int end = p.IndexOf(']', i + 1);
                        if (end < 0) { sb.Append("\\["); break; }
                        string set = p.Substring(i + 1, end - i - 1);
                        bool none = set.StartsWith("~");
                        if (none) set = set.Substring(1);
                        sb.Append(none ? "[^" : "[");
                        foreach (char s in set) sb.Append(s == '-' ? "-" : Regex.Escape(s.ToString()).Replace("]", "\\]"));
                        sb.Append(']');
                        i = end;
                        break;
                    default: sb.Append(Regex.Escape(c.ToString())); break;
                }
            }
            return sb.ToString();
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public class Document
    {
        internal Document(string name, Database db) { Name = name; Database = db; Editor = new Autodesk.AutoCAD.EditorInput.Editor(this); }
        public string Name { get; }
        public Database Database { get; }
        public Autodesk.AutoCAD.EditorInput.Editor Editor { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;
        /// <summary>
        /// The returned lock locks nothing and disposing it does nothing, whereas in AutoCAD the
        /// document stays locked until the lock is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; private set; }

        // Stand-in: opens a drawing file (section "drawing file" of the README) and makes it active.
        public Document Open(string fileName)
        {
            MdiActiveDocument = new Document(fileName, Database.Open(fileName));
            return MdiActiveDocument;
        }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        /// <summary>
        /// Every system variable name throws NotSupportedException here, with the name as the
        /// message, while AutoCAD returns the variable's current value.
        /// </summary>
        public static object GetSystemVariable(string name) => throw new NotSupportedException(name);
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Error = -5001, Cancel = -5002, OK = 5100 }

    public class SelectedObject
    {
        public SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : IEnumerable<SelectedObject>
    {
        readonly ObjectId[] ids;
        public SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
        public IEnumerator<SelectedObject> GetEnumerator() => ids.Select(i => new SelectedObject(i)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value) { Value = value; }
        public TypedValue[] Value { get; }

        // Group codes 0 (entity type), -3 (has xdata) and 1001 (xdata application), wildcards allowed.
        internal bool Matches(Entity e)
        {
            foreach (TypedValue tv in Value)
            {
                switch (tv.TypeCode)
                {
                    case 0: if (!Internal.Utils.WcMatchEx(e.DxfName, (string)tv.Value, true)) return false; break;
                    case -3: if (e.Xd.Count == 0) return false; break;
                    case 1001: if (!e.Xd.Keys.Any(a => Internal.Utils.WcMatchEx(a, (string)tv.Value, true))) return false; break;
                    // Only group codes 0, -3 and 1001 are understood, and any other code throws,
                    // whereas AutoCAD filters on many more group codes and logical operators.
                    default: throw new NotSupportedException("filter group code " + tv.TypeCode);
                }
            }
            return true;
        }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public bool AllowDuplicates { get; set; }
    }

    public class PromptEntityOptions
    {
        internal readonly List<(Type type, bool exact)> Allowed = new();
        internal string Reject = "";
        public PromptEntityOptions(string message) { Message = message; }
        public string Message { get; set; }
        public void SetRejectMessage(string message) { Reject = message; }
        public void AddAllowedClass(Type type, bool exactMatch) { Allowed.Add((type, exactMatch)); }
    }

    public class PromptEntityResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id) { Status = status; ObjectId = id; }
        public PromptStatus Status { get; }
        public ObjectId ObjectId { get; }
    }

    public class Editor
    {
        readonly Document doc;
        internal Editor(Document doc) { this.doc = doc; }

        // Stand-in: the host's command line.
        public TextWriter Output { get; set; } = Console.Out;
        public TextReader Input { get; set; } = Console.In;

        public void WriteMessage(string message, params object[] parameter)
        {
            Output.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));
        }

        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            ObjectId[] ids = doc.Database.ModelEntities().Where(e => filter == null || filter.Matches(e)).Select(e => e.ObjectId).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        // Prints the prompt and reads a handle from the next input line; end of input cancels.
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                Output.Write(options.Message);
                string line = Input.ReadLine();
                if (line == null) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null);
                Output.Write(line);
                Entity e = long.TryParse(line.Trim(), System.Globalization.NumberStyles.HexNumber, null, out long h)
                    ? doc.Database.ModelEntities().FirstOrDefault(x => x.H == h) : null;
                if (e == null) { Output.Write("\n*Invalid selection*"); continue; }
                if (options.Allowed.Count > 0 && !options.Allowed.Any(a => a.exact ? e.GetType() == a.type : a.type.IsInstanceOfType(e)))
                {
                    Output.Write(options.Reject);
                    continue;
                }
                return new PromptEntityResult(PromptStatus.OK, e.ObjectId);
            }
        }

        /// <summary>
        /// Interactive selection and view access throw NotSupportedException in this stub, while
        /// AutoCAD prompts the user or reads and sets the view.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter) => throw new NotSupportedException();
        public PromptSelectionResult SelectCrossingWindow(Point3d a, Point3d b, SelectionFilter filter) => throw new NotSupportedException();
        public ViewTableRecord GetCurrentView() => throw new NotSupportedException();
        public void SetCurrentView(ViewTableRecord view) => throw new NotSupportedException();
    }
}
