// AutoCAD stand-in: the runtime types (command registration, load entry point, class
// information and the API's exception) that the plug-in calls.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; private set; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum ErrorStatus { OK = 0, InvalidInput, KeyNotFound, DuplicateKey, WasErased, FileNotFound, NotApplicable, InvalidPlotInfo, DwgNeedsRecovery, FilerError }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus es) : base(es.ToString()) { }
        public Exception(ErrorStatus es, string message) : base(message) { }
    }

    /// <summary>Class information of a database object, with the DXF name AutoCAD gives it.</summary>
    public class RXClass
    {
        static readonly Dictionary<Type, RXClass> known = new Dictionary<Type, RXClass>();
        readonly Type type;
        RXClass(Type t) { type = t; }
        internal static RXClass Of(Type t)
        {
            lock (known)
            {
                RXClass c;
                if (!known.TryGetValue(t, out c)) known[t] = c = new RXClass(t);
                return c;
            }
        }
        public string DxfName
        {
            get
            {
                var f = type.GetField("Dxf", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                return f == null ? "" : (string)f.GetValue(null);
            }
        }
        public bool IsDerivedFrom(RXClass other) { return type == other.type || type.IsSubclassOf(other.type); }
    }

    public class RXObject : IDisposable
    {
        public static RXClass GetClass(Type t) { return RXClass.Of(t); }
        public virtual void Dispose() { }
    }
}
