/*
 * Finds a running Excel instance through OLE and reads the values of its current selection with
 * late-bound dynamic calls. The ProgID is first turned into a CLSID, which is then looked up among
 * running objects. ReadSelection relies on GetActive and never starts Excel itself. Failures come
 * back as null, except in Create.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace BraroRen {
    // Reads the current Excel selection over OLE automation late-bound.
    public static class ExcelBridge {
        [DllImport("ole32.dll")]
        private static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);
        [DllImport("oleaut32.dll")]
        private static extern int GetActiveObject(ref Guid rclsid, IntPtr pvReserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

        public static object GetActive() {
            try {
                Guid clsid;
                // A nonzero HRESULT means the ProgID is not registered on this machine, so the
                // method returns null.
                if (CLSIDFromProgID("Excel.Application", out clsid) != 0) return null;
                object app;
                // This fails when no Excel instance is registered as running, so null also means
                // Excel is closed.
                if (GetActiveObject(ref clsid, IntPtr.Zero, out app) != 0) return null;
                return app;
            } catch { return null; }
        }

        // Start a new Excel instance.
        public static object Create() {
            Type t = Type.GetTypeFromProgID("Excel.Application");
            if (t == null) return null;
            // Activator.CreateInstance is not wrapped in a try, so a failed launch throws to the
            // caller.
            return Activator.CreateInstance(t);
        }

        // Flat list of the selection's cell values as invariant text.
        public static List<string> ReadSelection() {
            List<string> list = new List<string>();
            object app = GetActive();
            // null means no running Excel, which is different from an empty list.
            if (app == null) return null;
            try {
                dynamic x = app;
                object v = x.Selection.Value2;
                // A multi-cell selection gives a 2-D array and a single cell gives a scalar. The
                // loops read their bounds from the array, which COM returns 1-based. Values are
                // added row by row, so A1:B2 yields A1, B1, A2, B2.
                object[,] arr = v as object[,];
                if (arr != null) {
                    int r0 = arr.GetLowerBound(0), r1 = arr.GetUpperBound(0);
                    int c0 = arr.GetLowerBound(1), c1 = arr.GetUpperBound(1);
                    for (int r = r0; r <= r1; r++) {
                        for (int c = c0; c <= c1; c++) {
                            object o = arr[r, c];
                            // Empty cells become "". Numbers use the invariant format, so 1.5 is
                            // always "1.5" whatever the locale.
                            list.Add(o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture));
                        }
                    }
                } else {
                    list.Add(v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture));
                }
            } catch (Exception ex) {
                Util.Log("excel selection: " + ex.Message);
                return null;
            }
            return list;
        }
    }
}
