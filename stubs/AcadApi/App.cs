// AutoCAD stand-in: the application, its documents and the editor. The editor's prompts print
// their message on the command line and read one line from standard input: a point "x,y[,z]", an
// entity by its handle (hex), a selection as handles separated by spaces; an empty line is Enter
// and "ESC" cancels. Modal dialogs are shown as real Windows Forms dialogs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("acad")]

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        static readonly DocumentCollection docs = new DocumentCollection();
        public static DocumentCollection DocumentManager { get { return docs; } }
        /// <summary>
        /// The known names are only those in Stand.SysVars, which start with BACKGROUNDPLOT alone.
        /// Any other name throws eInvalidInput in this stub, unlike AutoCAD, which knows its full
        /// set of system variables.
        /// </summary>
        public static object GetSystemVariable(string name)
        {
            object v;
            if (!Stand.SysVars.TryGetValue(name.ToUpperInvariant(), out v)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: " + name);
            return v;
        }
        public static void SetSystemVariable(string name, object value) { GetSystemVariable(name); Stand.SysVars[name.ToUpperInvariant()] = value; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get { return Core.Application.DocumentManager; } }
        /// <summary>
        /// The form is shown with no owner window in this stub, unlike AutoCAD, which shows it
        /// modal over its main window.
        /// </summary>
        public static DialogResult ShowModalDialog(Form formToShow) { return formToShow.ShowDialog(); }
    }

    /// <summary>
    /// Dispose does nothing and LockDocument locks nothing in this stub, unlike AutoCAD, which
    /// holds a document lock until it is disposed.
    /// </summary>
    public sealed class DocumentLock : IDisposable { public void Dispose() { } }

    public sealed class Document
    {
        internal Document(Database db, string name) { Database = db; Name = name; Editor = new Editor(this); }
        public string Name { get; private set; }
        public Database Database { get; private set; }
        public Editor Editor { get; private set; }
        public DocumentLock LockDocument() { return new DocumentLock(); }
        /// <summary>Queues a command line (a command name and a space) that the host runs next.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // The activate, wrapUpInactiveDoc and echoCommand arguments are ignored in this stub.
            // The string is only queued for the host.
            Stand.Queue.Enqueue(command);
        }
    }

    public sealed class DocumentCollection : IEnumerable
    {
        readonly List<Document> docs = new List<Document>();
        Document active;
        public int Count { get { return docs.Count; } }
        public Document MdiActiveDocument
        {
            get { return active; }
            set { active = value; HostApplicationServices.WorkingDatabase = null; }
        }
        /// <summary>Opens a drawing file (or activates it when it is already open).</summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            // forReadOnly is ignored in this stub, so every drawing opens the same way, unlike
            // AutoCAD, which opens it read-only when asked.
            string full = Path.GetFullPath(fileName);
            Document d = docs.FirstOrDefault(x => string.Equals(x.Name, full, StringComparison.OrdinalIgnoreCase));
            if (d == null)
            {
                var db = new Database(false, false);
                db.ReadDwgFile(full, FileOpenMode.OpenForReadAndAllShare, true, "");
                d = new Document(db, full);
                docs.Add(d);
            }
            MdiActiveDocument = d;
            return d;
        }
        /// <summary>A new document for a database that has no file yet (the host's first drawing).</summary>
        internal Document Add(Database db, string name)
        {
            var d = new Document(db, Path.GetFullPath(name));
            docs.Add(d);
            MdiActiveDocument = d;
            return d;
        }
        public IEnumerator GetEnumerator() { return docs.ToList().GetEnumerator(); }
    }

    /// <summary>What the stand-in keeps for the host: folders, system variables, queued commands.</summary>
    internal static class Stand
    {
        static string Dir(string name)
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AcadStandIn", name);
            Directory.CreateDirectory(d);
            return d;
        }
        /// <summary>The plot-style folder, first filled with a few style tables (files only the stand-in device reads by name).</summary>
        public static string PlotStyleDir
        {
            get
            {
                string d = Dir("Plot Styles");
                if (Directory.GetFiles(d).Length == 0)
                    foreach (string f in new[] { "monochrome.ctb", "acad.ctb", "Grayscale.ctb", "acad.stb", "monochrome.stb" })
                        File.WriteAllText(Path.Combine(d, f), "stand-in plot style table\n");
                return d;
            }
        }
        public static string SupportDir { get { return Dir("Support"); } }
        public static string SpoolDir { get { return Dir("Plots"); } }
        public static readonly Dictionary<string, object> SysVars = new Dictionary<string, object>
        { { "BACKGROUNDPLOT", (short)2 } };
        public static readonly Queue<string> Queue = new Queue<string>();
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    using Autodesk.AutoCAD.ApplicationServices;

    public enum PromptStatus { Cancel = -5002, Error = -5001, Keyword = -5005, None = 5000, Modeless = 5027, Other = 5028, OK = 5100 }

    public class PromptResult
    {
        internal PromptResult(PromptStatus s) { Status = s; }
        public PromptStatus Status { get; private set; }
    }
    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus s, Point3d v) : base(s) { Value = v; }
        public Point3d Value { get; private set; }
    }
    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus s, ObjectId id) : base(s) { ObjectId = id; }
        public ObjectId ObjectId { get; private set; }
    }
    public class SelectionSet
    {
        readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] i) { ids = i; }
        public ObjectId[] GetObjectIds() { return ids.ToArray(); }
    }
    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus s, SelectionSet v) : base(s) { Value = v; }
        public SelectionSet Value { get; private set; }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
    }
    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool UseDashedLine { get; set; }
    }
    public class PromptCornerOptions : PromptPointOptions
    {
        /// <summary>
        /// The base point is dropped in this stub, so a corner prompt acts as a plain point prompt,
        /// unlike AutoCAD, which rubber-bands a rectangle from it.
        /// </summary>
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { }
    }
    public class PromptEntityOptions : PromptOptions
    {
        internal readonly List<Tuple<Type, bool>> allowed = new List<Tuple<Type, bool>>();
        internal string reject = "\n*Invalid selection*";
        public PromptEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public void SetRejectMessage(string message) { reject = message; }
        public void AddAllowedClass(Type type, bool exactMatch) { allowed.Add(Tuple.Create(type, exactMatch)); }
    }
    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }
    public class SelectionFilter
    {
        internal readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] value) { values = value; }
    }

    public sealed class EditorUserInteraction : IDisposable
    {
        readonly Form form;
        readonly System.Drawing.Point at;
        internal EditorUserInteraction(Form f)
        {
            form = f;
            if (f == null) return;
            at = f.Location;
            f.Location = new System.Drawing.Point(-30000, -30000);
        }
        public void Dispose() { if (form != null && !form.IsDisposed) form.Location = at; }
    }

    public sealed class Editor
    {
        readonly Document doc;
        internal Editor(Document d) { doc = d; CurrentUserCoordinateSystem = Matrix3d.Identity; }
        public Matrix3d CurrentUserCoordinateSystem { get; set; }

        public void WriteMessage(string message, params object[] parameter)
        {
            Console.Write(parameter != null && parameter.Length > 0 ? string.Format(message, parameter) : message);
            Console.Out.Flush();
        }

        /// <summary>Moves the modal dialog out of the way while the user picks; disposing brings it back.</summary>
        public EditorUserInteraction StartUserInteraction(IntPtr hwnd) { return new EditorUserInteraction(Control.FromHandle(hwnd) as Form); }

        /// <summary>The current model view: plan, untwisted, around the drawing.</summary>
        public ViewTableRecord GetCurrentView()
        {
            // A fixed 1000 by 700 plan view is returned in this stub whatever the drawing holds,
            // unlike AutoCAD, which returns the current viewport's view.
            return new ViewTableRecord { ViewDirection = Vector3d.ZAxis, ViewTwist = 0, Width = 1000, Height = 700 };
        }

        static string Ask(string message)
        {
            Console.Write(message);
            Console.Out.Flush();
            string l = Console.In.ReadLine();
            if (l != null && Console.IsInputRedirected) Console.WriteLine(l);
            return l == null ? null : l.Trim();
        }
        static bool Esc(string l) { return l == null || l.Equals("ESC", StringComparison.OrdinalIgnoreCase); }

        static bool TryPoint(string s, out Point3d p)
        {
            p = Point3d.Origin;
            string[] v = s.Split(',');
            double[] d = new double[3];
            if (v.Length < 2 || v.Length > 3) return false;
            for (int i = 0; i < v.Length; i++)
                if (!double.TryParse(v[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d[i])) return false;
            p = new Point3d(d[0], d[1], d[2]);
            return true;
        }

        public PromptPointResult GetPoint(string message) { return GetPoint(new PromptPointOptions(message)); }
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string l = Ask(options.Message);
                if (Esc(l)) { Console.WriteLine("*Cancel*"); return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin); }
                if (l.Length == 0) return new PromptPointResult(PromptStatus.None, Point3d.Origin);
                Point3d p;
                if (TryPoint(l, out p)) return new PromptPointResult(PromptStatus.OK, p);
                Console.Write("\nPoint or option keyword required.");
            }
        }
        public PromptPointResult GetCorner(PromptCornerOptions options) { return GetPoint(options); }
        public PromptPointResult GetCorner(string message, Point3d basePoint) { return GetPoint(new PromptCornerOptions(message, basePoint)); }

        DBObject Lookup(string hex)
        {
            long h;
            if (!long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out h)) return null;
            ObjectId id;
            if (!doc.Database.TryGetObjectId(new Handle(h), out id) || id.IsErased || !(id.Obj is Entity) || id.Obj is AttributeReference) return null;
            return id.Obj;
        }

        public PromptEntityResult GetEntity(string message) { return GetEntity(new PromptEntityOptions(message)); }
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string l = Ask(options.Message);
                if (Esc(l)) { Console.WriteLine("*Cancel*"); return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null); }
                if (l.Length == 0) return new PromptEntityResult(options.AllowNone ? PromptStatus.None : PromptStatus.Error, ObjectId.Null);
                DBObject o = Lookup(l.Split(' ')[0]);
                if (o == null) { Console.Write("\n*Invalid selection*"); continue; }
                if (options.allowed.Count > 0 && !options.allowed.Any(a => a.Item2 ? o.GetType() == a.Item1 : a.Item1.IsInstanceOfType(o)))
                { Console.Write(options.reject); continue; }
                return new PromptEntityResult(PromptStatus.OK, o.ObjectId);
            }
        }

        static bool Passes(DBObject o, SelectionFilter f)
        {
            // Only DxfCode.Start entries are checked in this stub and any other filter code is
            // ignored, unlike AutoCAD, which applies every code in the filter.
            if (f == null) return true;
            // Object types by DXF name, comma-separated.
            foreach (TypedValue v in f.values)
                if (v.TypeCode == (int)DxfCode.Start && !Convert.ToString(v.Value).Split(',').Any(w => string.Equals(w.Trim(), o.ObjectId.ObjectClass.DxfName, StringComparison.OrdinalIgnoreCase)))
                    return false;
            return true;
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            string l = Ask(options.MessageForAdding ?? "\nSelect objects: ");
            if (Esc(l)) { Console.WriteLine("*Cancel*"); return new PromptSelectionResult(PromptStatus.Cancel, null); }
            var ids = new List<ObjectId>();
            foreach (string h in l.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                DBObject o = Lookup(h);
                if (o != null && Passes(o, filter) && !ids.Contains(o.ObjectId)) ids.Add(o.ObjectId);
            }
            Console.Write("\n" + ids.Count + " found");
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids.ToArray()));
        }
    }
}

namespace Autodesk.AutoCAD.Windows { internal class StandIn { } }
namespace Autodesk.AutoCAD.GraphicsInterface { internal class StandIn { } }
namespace Autodesk.AutoCAD.Publishing { internal class StandIn { } }
