// AutoCAD stand-in: plot settings and their validator (devices, papers, plot styles), and the
// plot engine as a stand-in device: it writes a minimal PDF, one page per plotted page, each page
// naming the layout and the window or view it plots.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum PlotSettingsShadePlotType { AsDisplayed = 0, Wireframe = 1, Hidden = 2, Rendered = 3 }

    public struct CustomScale
    {
        public CustomScale(double numerator, double denominator) : this() { Numerator = numerator; Denominator = denominator; }
        public double Numerator { get; private set; }
        public double Denominator { get; private set; }
    }

    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType) { ModelType = modelType; PlotConfigurationName = "None"; CanonicalMediaName = ""; PlotType = PlotType.Extents; PlotCentered = true; }
        public bool ModelType { get; private set; }
        internal string PlotConfigurationName { get; set; }
        internal string CanonicalMediaName { get; set; }
        internal PlotPaperUnit PlotPaperUnits { get; set; }
        public PlotRotation PlotRotation { get; internal set; }
        internal PlotType PlotType { get; set; }
        internal Extents2d PlotWindowArea { get; set; }
        internal string PlotViewName { get; set; }
        internal bool UseStandardScale { get; set; }
        internal StdScaleType StdScaleType { get; set; }
        internal CustomScale CustomPrintScale { get; set; }
        internal bool PlotCentered { get; set; }
        internal Point2d PlotOrigin { get; set; }
        public string CurrentStyleSheet { get; internal set; }
        public bool PlotPlotStyles { get; set; }
        public bool PrintLineweights { get; set; }
        public bool ScaleLineweights { get; set; }
        public bool PlotTransparency { get; set; }
        public bool DrawViewportsFirst { get; set; }
        public PlotSettingsShadePlotType ShadePlot { get; set; }
        /// <summary>Paper width and height in millimetres, read from the media name.</summary>
        public Point2d PlotPaperSize { get { return PlotSettingsValidator.PaperOf(CanonicalMediaName); } }

        /// <summary>
        /// Only device, media, style sheet, rotation, plot type and model flag travel through the
        /// record, so window area, view name, scale, centring, origin, paper units and the plot
        /// flags are not copied, unlike AutoCAD's CopyFrom, which copies the whole set of plot
        /// settings.
        /// </summary>
        public void CopyFrom(PlotSettings other)
        {
            var r = new Rec();
            other.WritePlot(r);
            ReadPlot(r);
            ModelType = other.ModelType;
        }

        void WritePlot(Rec r)
        {
            r.Set("device", PlotConfigurationName); r.Set("media", CanonicalMediaName); r.Set("styles", CurrentStyleSheet);
            r.Set("plotrot", (int)PlotRotation); r.Set("plottype", (int)PlotType); r.Set("model", ModelType);
        }
        void ReadPlot(Rec r)
        {
            PlotConfigurationName = r.Str("device", "None"); CanonicalMediaName = r.Str("media"); CurrentStyleSheet = r["styles"];
            PlotRotation = (PlotRotation)(int)r.Num("plotrot"); PlotType = (PlotType)(int)r.Num("plottype", 1); ModelType = r.Bool("model");
        }
        internal override void WriteRec(Rec r) { base.WriteRec(r); WritePlot(r); }
        internal override void ReadRec(Rec r) { base.ReadRec(r); ReadPlot(r); }
    }

    public class PlotSettingsValidator
    {
        static readonly PlotSettingsValidator current = new PlotSettingsValidator();
        public static PlotSettingsValidator Current { get { return current; } }

        /// <summary>
        /// The device list is fixed to these two names, unlike AutoCAD, which lists the devices
        /// installed on the machine; every listed device offers the same ISO A4 to A0 papers, in
        /// both orientations.
        /// </summary>
        internal static readonly string[] Devices = { "DWG To PDF.pc3", "AutoCAD PDF (General Documentation).pc3" };
        static readonly double[][] Iso = { new[] { 1189.0, 841 }, new[] { 841.0, 594 }, new[] { 594.0, 420 }, new[] { 420.0, 297 }, new[] { 297.0, 210 } };
        static string Media(int a, bool land)
        {
            double w = Iso[a][land ? 0 : 1], h = Iso[a][land ? 1 : 0];
            return string.Format(CultureInfo.InvariantCulture, "ISO_full_bleed_A{0}_({1:0.00}_x_{2:0.00}_MM)", a, w, h);
        }
        static List<string> MediaList()
        {
            var l = new List<string>();
            for (int a = 4; a >= 0; a--) { l.Add(Media(a, true)); l.Add(Media(a, false)); }
            return l;
        }
        internal static Point2d PaperOf(string media)
        {
            var m = System.Text.RegularExpressions.Regex.Match(media ?? "", @"\(([\d.]+)_x_([\d.]+)_MM\)");
            if (!m.Success) return new Point2d(0, 0);
            return new Point2d(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
        }
        static StringCollection Col(IEnumerable<string> s) { var c = new StringCollection(); foreach (var x in s) c.Add(x); return c; }
        static void Need(bool ok, string what) { if (!ok) throw new Exception(ErrorStatus.InvalidInput, "eInvalidInput: " + what); }

        public StringCollection GetPlotDeviceList() { return Col(Devices); }
        public StringCollection GetPlotStyleSheetList()
        {
            return Col(Directory.GetFiles(Stand.PlotStyleDir).Select(Path.GetFileName)
                .Where(f => f.EndsWith(".ctb", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".stb", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
        }
        public StringCollection GetCanonicalMediaNameList(PlotSettings plotSet)
        { return Col(Devices.Contains(plotSet.PlotConfigurationName) ? MediaList() : new List<string>()); }
        public string GetLocaleMediaName(PlotSettings plotSet, int index) { return Locale(GetCanonicalMediaNameList(plotSet)[index]); }
        static string Locale(string m) { return m.Replace("_x_", " x ").Replace("_MM", " MM").Replace('_', ' '); }

        public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string mediaName)
        {
            Need(Devices.Contains(plotDeviceName), "device " + plotDeviceName);
            plotSet.PlotConfigurationName = plotDeviceName;
            if (mediaName != null) SetCanonicalMediaName(plotSet, mediaName);
            else if (!MediaList().Contains(plotSet.CanonicalMediaName)) plotSet.CanonicalMediaName = Media(3, true);
        }
        /// <summary>
        /// Does nothing in this stub; in AutoCAD it rebuilds the device, media and plot-style
        /// lists, which here are always read fresh anyway.
        /// </summary>
        public void RefreshLists(PlotSettings plotSet) { }
        public void SetCanonicalMediaName(PlotSettings plotSet, string mediaName)
        {
            Need(GetCanonicalMediaNameList(plotSet).Contains(mediaName), "media " + mediaName);
            plotSet.CanonicalMediaName = mediaName;
        }
        public void SetPlotPaperUnits(PlotSettings plotSet, PlotPaperUnit units) { plotSet.PlotPaperUnits = units; }
        public void SetPlotRotation(PlotSettings plotSet, PlotRotation rotationType) { plotSet.PlotRotation = rotationType; }
        public void SetPlotViewName(PlotSettings plotSet, string viewName)
        {
            Database d = HostApplicationServices.WorkingDatabase;
            Need(d != null && d.views.Has(viewName), "view " + viewName);
            plotSet.PlotViewName = viewName;
        }
        public void SetPlotType(PlotSettings plotSet, PlotType plotType)
        {
            if (plotType == PlotType.View) Need(!string.IsNullOrEmpty(plotSet.PlotViewName), "no view name");
            if (plotType == PlotType.Window)
                Need(plotSet.PlotWindowArea.MaxPoint.X > plotSet.PlotWindowArea.MinPoint.X && plotSet.PlotWindowArea.MaxPoint.Y > plotSet.PlotWindowArea.MinPoint.Y, "empty window");
            plotSet.PlotType = plotType;
        }
        public void SetPlotWindowArea(PlotSettings plotSet, Extents2d plotWindowArea) { plotSet.PlotWindowArea = plotWindowArea; }
        public void SetUseStandardScale(PlotSettings plotSet, bool useStandard) { plotSet.UseStandardScale = useStandard; }
        public void SetStdScaleType(PlotSettings plotSet, StdScaleType scaleType) { plotSet.StdScaleType = scaleType; }
        public void SetCustomPrintScale(PlotSettings plotSet, CustomScale scale) { plotSet.CustomPrintScale = scale; }
        public void SetPlotCentered(PlotSettings plotSet, bool isCentered) { plotSet.PlotCentered = isCentered; }
        public void SetPlotOrigin(PlotSettings plotSet, Point2d origin) { plotSet.PlotOrigin = origin; }
        public void SetCurrentStyleSheet(PlotSettings plotSet, string styleSheetName)
        {
            Need(GetPlotStyleSheetList().Cast<string>().Any(s => string.Equals(s, styleSheetName, StringComparison.OrdinalIgnoreCase)), "plot style " + styleSheetName);
            plotSet.CurrentStyleSheet = styleSheetName;
        }
    }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState { NotPlotting = 0, ForegroundPlotting = 1, BackgroundPlotting = 2 }
    public enum MatchingPolicy { MatchDisabled = 0, MatchEnabled = 1, MatchEnabledCustom = 2, MatchEnabledTmpCustom = 3 }

    public class PlotProgressDialog { }
    public class PlotPageInfo { }

    public class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        internal PlotSettings ValidatedSettings { get; set; }
    }

    public class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }
        /// <summary>
        /// Only the device name and a parsable paper size are checked here; MediaMatchingPolicy is
        /// stored but never consulted, unlike AutoCAD, which matches and validates the settings
        /// more fully.
        /// </summary>
        public void Validate(PlotInfo info)
        {
            var lay = info.Layout.Obj as Layout;
            if (lay == null) throw new Exception(ErrorStatus.InvalidPlotInfo, "eInvalidPlotInfo: no layout");
            PlotSettings ps = info.OverrideSettings ?? lay;
            if (!PlotSettingsValidator.Devices.Contains(ps.PlotConfigurationName) || ps.PlotPaperSize.X <= 0)
                throw new Exception(ErrorStatus.InvalidPlotInfo, "eInvalidPlotInfo: device " + ps.PlotConfigurationName + " / " + ps.CanonicalMediaName);
            info.ValidatedSettings = ps;
        }
    }

    public static class PlotFactory
    {
        internal static ProcessPlotState state = ProcessPlotState.NotPlotting;
        public static ProcessPlotState ProcessPlotState { get { return state; } }
        public static PlotEngine CreatePublishEngine() { return new PlotEngine(); }
    }

    /// <summary>The stand-in device: collects page descriptions and writes them as a PDF at the end of a document.</summary>
    public class PlotEngine : IDisposable
    {
        readonly List<Tuple<Point2d, List<string>>> pages = new List<Tuple<Point2d, List<string>>>();
        string file, docName;
        bool toFile;

        /// <summary>
        /// Nothing is rendered in this stub: unlike AutoCAD's engine, the graphics and page-end
        /// calls are empty, and each page holds only text lines describing the layout, area,
        /// device, paper, scale and style.
        /// </summary>
        public void BeginPlot(PlotProgressDialog plotProgressDialog, object parameters) { PlotFactory.state = ProcessPlotState.ForegroundPlotting; }
        /// <summary>
        /// The copies count is ignored. When plotToFile is false, the PDF still goes to a file in
        /// the spool folder, named after the document, instead of being sent to a device as in
        /// AutoCAD.
        /// </summary>
        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            docName = documentName; toFile = plotToFile; file = fileName; pages.Clear();
        }
        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters)
        {
            var lay = (Layout)plotInfo.Layout.Obj;
            PlotSettings ps = plotInfo.ValidatedSettings ?? plotInfo.OverrideSettings ?? lay;
            var lines = new List<string> { "Document: " + docName, "Layout: " + lay.LayoutName };
            if (ps.PlotType == PlotType.View)
            {
                var v = (ViewTableRecord)lay.Database.views[ps.PlotViewName].Obj;
                lines.Add("View: " + v.Name + "  twist " + F(v.ViewTwist * 180 / Math.PI) + " deg");
                lines.Add("Window: (" + F(v.Target.X - v.Width / 2) + "," + F(v.Target.Y - v.Height / 2) + ")-(" + F(v.Target.X + v.Width / 2) + "," + F(v.Target.Y + v.Height / 2) + ")");
            }
            else if (ps.PlotType == PlotType.Window)
                lines.Add("Window: (" + F(ps.PlotWindowArea.MinPoint.X) + "," + F(ps.PlotWindowArea.MinPoint.Y) + ")-(" + F(ps.PlotWindowArea.MaxPoint.X) + "," + F(ps.PlotWindowArea.MaxPoint.Y) + ")");
            else lines.Add("Area: " + ps.PlotType);
            lines.Add("Device: " + ps.PlotConfigurationName + "  Paper: " + ps.CanonicalMediaName + "  Rotation: " + ps.PlotRotation);
            lines.Add("Scale: " + (ps.UseStandardScale ? ps.StdScaleType.ToString() : "1:" + F(ps.CustomPrintScale.Denominator / Math.Max(1e-12, ps.CustomPrintScale.Numerator)))
                + "  Style: " + (ps.CurrentStyleSheet ?? "(none)"));
            Point2d paper = ps.PlotPaperSize;
            bool turn = ps.PlotRotation == PlotRotation.Degrees090 || ps.PlotRotation == PlotRotation.Degrees270;
            pages.Add(Tuple.Create(turn ? new Point2d(paper.Y, paper.X) : paper, lines));
        }
        public void BeginGenerateGraphics(object parameters) { }
        public void EndGenerateGraphics(object parameters) { }
        public void EndPage(object parameters) { }
        public void EndDocument(object parameters)
        {
            string path = toFile ? file : Path.Combine(Stand.SpoolDir, Path.GetFileName(docName ?? "plot") + ".pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllBytes(path, Pdf(pages));
        }
        public void EndPlot(object parameters) { PlotFactory.state = ProcessPlotState.NotPlotting; }
        public void Dispose() { PlotFactory.state = ProcessPlotState.NotPlotting; }

        static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>A minimal PDF: one page per entry, its lines in Helvetica (other characters as '?').</summary>
        static byte[] Pdf(List<Tuple<Point2d, List<string>>> pgs)
        {
            var objs = new List<string>();
            int n = pgs.Count, font = 3 + 2 * n;
            objs.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objs.Add("<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, n).Select(i => (3 + 2 * i) + " 0 R")) + "] /Count " + n + " >>");
            foreach (var p in pgs)
            {
                double w = p.Item1.X * 72 / 25.4, h = p.Item1.Y * 72 / 25.4;
                var s = new StringBuilder("BT /F1 10 Tf 24 " + F(h - 30) + " Td 14 TL\n");
                foreach (string l in p.Item2)
                {
                    var e = new StringBuilder();
                    // Characters outside printable ASCII become '?', so non-ASCII layout or file
                    // names do not appear as written on the page.
                    foreach (char c in l) e.Append(c > 126 || c < 32 ? "?" : c == '(' || c == ')' || c == '\\' ? "\\" + c : c.ToString());
                    s.Append("(" + e + ") Tj T*\n");
                }
                s.Append("ET\n");
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(w) + " " + F(h) + "] /Resources << /Font << /F1 " + font + " 0 R >> >> /Contents " + (objs.Count + 2) + " 0 R >>");
                objs.Add("<< /Length " + s.Length + " >>\nstream\n" + s + "endstream");
            }
            objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            var o = new StringBuilder("%PDF-1.4\n");
            var offs = new List<int>();
            for (int i = 0; i < objs.Count; i++) { offs.Add(o.Length); o.Append((i + 1) + " 0 obj\n" + objs[i] + "\nendobj\n"); }
            int x = o.Length;
            o.Append("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
            foreach (int off in offs) o.Append(off.ToString("D10") + " 00000 n \n");
            o.Append("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + x + "\n%%EOF\n");
            return Encoding.ASCII.GetBytes(o.ToString());
        }
    }
}
