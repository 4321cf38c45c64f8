// The host's part: a stand-in for AutoCAD Civil 3D's command line. It opens a drawing file, loads SmartLib as
// NETLOAD does, then reads standard input line by line: "(name args...)" calls an AutoLISP function
// (with ssget "X"), another line runs a command; prompts read the next line. At the end it saves to SAVEAS.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

static class Host
{
    /// <summary>
    /// Maps the GlobalName of each [LispFunction] method to that method, ignoring case, so (MYFN)
    /// and (myfn) find the same entry. NetLoad fills it before any input is read, and a later
    /// method with the same name replaces an earlier one.
    /// </summary>
    static readonly Dictionary<string, MethodInfo> lisp = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Main looks up the whole trimmed line here, so a command followed by extra words is reported
    /// as unknown.
    /// </summary>
    static readonly Dictionary<string, MethodInfo> commands = new(StringComparer.OrdinalIgnoreCase);

    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Host DRAWING [SAVEAS] < script"); return 2; }
        // The opened document is kept so the end of Main can save it.
        var doc = Application.DocumentManager.Open(args[0]);
        NetLoad(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SmartLib.dll")));
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with ";" are skipped without being echoed.
            if (line == "" || line.StartsWith(";")) continue;
            // Each output starts with a newline rather than ending with one, so the final
            // WriteLine closes the last line.
            Console.Write("\nCommand: " + line);
            try
            {
                if (line.StartsWith("("))
                    Console.Write("\n" + Print(Eval(new Reader(line).Read())));
                else if (commands.TryGetValue(line, out var cmd))
                    Invoke(cmd, Array.Empty<object>());
                else
                    Console.Write($"\nUnknown command \"{line.ToUpperInvariant()}\".");
            }
            catch (System.Exception ex)
            {
                // Reflection wraps an exception thrown inside the invoked method in a
                // TargetInvocationException, so the inner message is shown. A failing line does
                // not end the loop, and later lines still run.
                Console.Write("\n; error: " + (ex is TargetInvocationException t ? t.InnerException : ex).Message);
            }
        }
        Console.WriteLine();
        // Without a second argument the drawing file is not written, and changes are lost.
        if (args.Length > 1)
        {
            doc.Database.SaveAs(args[1]);
            Console.WriteLine("Saved " + args[1]);
        }
        return 0;
    }

    // As NETLOAD: initialize each extension application, register LISP functions and commands.
    static void NetLoad(Assembly asm)
    {
        foreach (var type in asm.GetTypes())
        {
            // Initialize runs on a fresh instance of every concrete implementing type, and that
            // instance is not kept.
            if (typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
                ((IExtensionApplication)Activator.CreateInstance(type)).Initialize();
            // Instance methods are registered as well as static ones, and Invoke creates their
            // object when they are called.
            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
            {
                if (m.GetCustomAttribute<LispFunctionAttribute>() is { } l) lisp[l.GlobalName] = m;
                if (m.GetCustomAttribute<CommandMethodAttribute>() is { } c) commands[c.GlobalName] = m;
            }
        }
    }

    /// <summary>
    /// An instance method gets a new object of its declaring type on every call, made through the
    /// parameterless constructor, so no instance state carries over between calls.
    /// </summary>
    static object Invoke(MethodInfo m, object[] args) =>
        m.Invoke(m.IsStatic ? null : Activator.CreateInstance(m.DeclaringType), args);

    // ---- AutoLISP values: string, int, double, SelectionSet, Sym, List (with an optional dotted tail) ----
    record Sym(string Name);
    /// <summary>
    /// A non-null Tail marks a dotted list, so (a . b) is a List holding a with Tail b.
    /// </summary>
    class List : List<object> { public object Tail; }

    static object Eval(object form)
    {
        // There are no variables: T evaluates to itself, nil to null, and any other symbol raises
        // an error.
        if (form is Sym s) return s.Name.Equals("T", StringComparison.OrdinalIgnoreCase) ? s : s.Name.Equals("nil", StringComparison.OrdinalIgnoreCase) ? null : throw new ArgumentException("unbound symbol " + s.Name);
        if (form is not List list) return form;
        // An empty list () evaluates to nil.
        if (list.Count == 0) return null;
        // Returns the argument unevaluated. The reader turns 'x into (quote x).
        if (list[0] is Sym { Name: "quote" }) return list[1];
        // If the head is not a symbol, as in (1 2), the cast throws, and Main prints the error.
        string name = ((Sym)list[0]).Name;
        // Arguments are evaluated left to right before dispatch, so nested calls run first.
        var args = list.Skip(1).Select(Eval).ToList();
        if (name.Equals("ssget", StringComparison.OrdinalIgnoreCase)) return SsGet(args);
        if (!lisp.TryGetValue(name, out var fn)) throw new ArgumentException("no function definition: " + name.ToUpperInvariant());
        var rb = new ResultBuffer();
        foreach (var a in args) ToBuffer(a, rb);
        // A call with no arguments passes null instead of an empty buffer. For (f "a" 1), the
        // buffer holds Text "a" followed by Int32 1.
        return FromBuffer(Invoke(fn, new object[] { args.Count == 0 ? null : rb }));
    }

    // (ssget "X" '((0 . "INSERT") (-3 ("APP")))): the whole drawing through a filter.
    static object SsGet(List<object> args)
    {
        // Only the "X" mode is accepted, and the comparison is case-sensitive.
        if (args.Count < 1 || args[0] as string != "X") throw new ArgumentException("the stand-in's ssget takes \"X\"");
        var filter = new List<TypedValue>();
        if (args.Count > 1)
            foreach (List pair in (List)args[1])
            {
                // Each filter element is either a pair (code . value) or an extended-data group
                // (-3 ("APP") ...).
                int code = Convert.ToInt32(pair[0]);
                if (code == -3)
                {
                    filter.Add(new TypedValue(-3));
                    // Each application name becomes a 1001 entry after the -3 marker, so '((0 .
                    // "INSERT") (-3 ("APP"))) gives (0,"INSERT"), (-3), (1001,"APP").
                    foreach (List apps in pair.Skip(1)) filter.AddRange(apps.Select(a => new TypedValue(1001, a)));
                }
                else filter.Add(new TypedValue(code, pair.Tail ?? pair[1]));
            }
        var res = Application.DocumentManager.MdiActiveDocument.Editor.SelectAll(new SelectionFilter(filter.ToArray()));
        // Any status other than OK, such as nothing matching the filter, returns nil.
        return res.Status == PromptStatus.OK ? res.Value : null;
    }

    static void ToBuffer(object v, ResultBuffer rb)
    {
        switch (v)
        {
            case null: rb.Add(new TypedValue((int)LispDataType.Nil)); break;
            case string s: rb.Add(new TypedValue((int)LispDataType.Text, s)); break;
            case int i: rb.Add(new TypedValue((int)LispDataType.Int32, i)); break;
            case double d: rb.Add(new TypedValue((int)LispDataType.Double, d)); break;
            case SelectionSet ss: rb.Add(new TypedValue((int)LispDataType.SelectionSet, ss)); break;
            // Eval only ever returns a Sym for T, so every symbol is written as T.
            case Sym: rb.Add(new TypedValue((int)LispDataType.T_atom)); break;
            case List l:
                rb.Add(new TypedValue((int)LispDataType.ListBegin));
                foreach (var x in l) ToBuffer(x, rb);
                // A dotted tail is written after the elements and closed with DottedPair instead
                // of ListEnd, so (1 . 2) becomes ListBegin, 1, 2, DottedPair.
                if (l.Tail != null) { ToBuffer(l.Tail, rb); rb.Add(new TypedValue((int)LispDataType.DottedPair)); }
                else rb.Add(new TypedValue((int)LispDataType.ListEnd));
                break;
        }
    }

    // A returned buffer of one value gives that value, of several a list.
    static object FromBuffer(object ret)
    {
        // A value that is not a buffer passes through unchanged, except that a bool becomes T or
        // nil.
        if (ret is not ResultBuffer rb) return ret is bool b ? (b ? new Sym("T") : null) : ret;
        // The stack holds the enclosing lists. top is the list being filled and starts as the
        // outer collector of the result.
        var stack = new Stack<List>();
        var top = new List();
        foreach (TypedValue tv in rb)
        {
            switch ((LispDataType)tv.TypeCode)
            {
                case LispDataType.ListBegin: stack.Push(top); top = new List(); break;
                case LispDataType.ListEnd: { var l = top; top = stack.Pop(); top.Add(l); break; }
                // The last element collected becomes the Tail, so ListBegin 1 2 DottedPair
                // rebuilds (1 . 2).
                case LispDataType.DottedPair: { var l = top; l.Tail = l[^1]; l.RemoveAt(l.Count - 1); top = stack.Pop(); top.Add(l); break; }
                case LispDataType.Nil: top.Add(null); break;
                case LispDataType.T_atom: top.Add(new Sym("T")); break;
                // Int16 values are widened to int, so the rest of the host handles a single
                // integer type.
                case LispDataType.Int16: case LispDataType.Int32: top.Add(Convert.ToInt32(tv.Value)); break;
                default: top.Add(tv.Value); break;
            }
        }
        // An empty buffer gives nil.
        return top.Count == 1 ? top[0] : top.Count == 0 ? null : top;
    }

    /// <summary>
    /// Strings are printed with their backslashes and quotes escaped, and an empty list without a
    /// tail prints as nil.
    /// </summary>
    static string Print(object v) => v switch
    {
        null => "nil",
        string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        double d => Real(d),
        Sym s => s.Name,
        SelectionSet => "<Selection set>",
        List { Count: 0 } l when l.Tail == null => "nil",
        List l => "(" + string.Join(" ", l.Select(Print)) + (l.Tail != null ? " . " + Print(l.Tail) : "") + ")",
        _ => Convert.ToString(v, CultureInfo.InvariantCulture),
    };

    static string Real(double d)
    {
        // The value is formatted to 6 significant digits with a shortened lowercase exponent. For
        // example, 1234567 gives "1.23457E+06", which becomes "1.23457e+6".
        string s = d.ToString("G6", CultureInfo.InvariantCulture).Replace("E+0", "e+").Replace("E-0", "e-").Replace("E", "e");
        // An integral real still looks real, so 2.0 prints as "2.0" instead of "2".
        return s.Contains('.') || s.Contains('e') ? s : s + ".0";
    }

    // Reads one AutoLISP expression: lists, 'quote, strings, integers, reals, symbols, dotted pairs.
    class Reader
    {
        readonly string text;
        /// <summary>
        /// pos is the cursor. Each Read advances it past one expression, and Main reads only the
        /// first expression on a line.
        /// </summary>
        int pos;
        public Reader(string text) { this.text = text; }

        public object Read()
        {
            Skip();
            if (pos >= text.Length) throw new ArgumentException("malformed list on input");
            char c = text[pos];
            if (c == '\'') { pos++; return new List { new Sym("quote"), Read() }; }
            if (c == '(')
            {
                pos++;
                var list = new List();
                while (true)
                {
                    Skip();
                    if (pos >= text.Length) throw new ArgumentException("malformed list on input");
                    if (text[pos] == ')') { pos++; return list; }
                    // The dot must be followed by whitespace, so ".5" is still read as a number.
                    if (text[pos] == '.' && pos + 1 < text.Length && char.IsWhiteSpace(text[pos + 1])) { pos++; list.Tail = Read(); continue; }
                    list.Add(Read());
                }
            }
            if (c == '"')
            {
                var sb = new StringBuilder();
                for (pos++; pos < text.Length && text[pos] != '"'; pos++)
                    sb.Append(text[pos] == '\\' && pos + 1 < text.Length ? text[++pos] switch { 'n' => '\n', 't' => '\t', var e => e } : text[pos]);
                pos++;
                return sb.ToString();
            }
            int start = pos;
            while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && text[pos] != '(' && text[pos] != ')') pos++;
            string atom = text[start..pos];
            // Integers are tried first, so "12" is an int while "12.5" and "1e3" are doubles.
            // Anything else, such as "-", becomes a symbol.
            if (int.TryParse(atom, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int i)) return i;
            if (double.TryParse(atom, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
            return new Sym(atom);
        }

        void Skip() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; }
    }
}
