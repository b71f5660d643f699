/*
 * Writes a number or a text into each matching title frame across a batch of drawings, and can
 * also write the drawing's file name. Run walks the job's files; for each file, RunFile opens a
 * DwgSession and one transaction, picks spaces by S.Space, and collects frames for every
 * registered AdnFrameDef. It then filters them by OnlyHandles, sorts them, and passes each to
 * Apply with the next text from TextFor. One counter runs across all files and spaces, so
 * numbering carries on from one drawing to the next. Frame definitions and settings persist as XML
 * in Util.DataDir.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text;
using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry;

namespace BraroRen {
/// <summary>
/// One registered frame kind. Geom says how frames are found; the three tags name the attributes
/// for number, file name and scale. The Name fields place and style file-name text, with NameX and
/// NameY in the block's own coordinates.
/// </summary>
public class AdnFrameDef {
 public FrameGeom Geom = new FrameGeom();
 public string  NoTag = "", NameTag = "", ScaleTag = "";
 public bool ShowName; public bool NameField = true;
 public string NameLayer = "0", NameColor = "ByLayer", NameStyle = "Standard", NameJust = "왼쪽", NameAngle = "0°";
 public double NameX, NameY, NameHeight = 150, NameWidth = 1;
 public bool NameFull, NameExt;
}
public class AdnRegistry { public List<AdnFrameDef> Frames = new List<AdnFrameDef>();
 public static string FilePath { get { return Path.Combine(Util.DataDir, "adn_frames.xml"); } }
 public static AdnRegistry Load() { return Util.LoadXml<AdnRegistry>(FilePath); }
 public void Save() { Util.SaveXml(FilePath, this); } }
public class AdnSettings {
 /// <summary>
 /// Order, Basis and Tol go to Frames.Sort. Space and Mode are indexes into SpaceItems and
 /// ModeItems.
 /// </summary>
 public int Order, Basis, Space, Mode; public double Tol = 10;
 public string Prefix = "", Start = "1", Text = ""; public bool Incr = true;
 public int StartVal = 1, Digits = 1; public bool Replace = true;
 public List<string> Excel = new List<string>();
 public double Height = 5, Width = 1; public string Angle = "0°", Just = "중심", Layer = "0", Color = "ByLayer", Font = "Standard"; }
public class AdnState { public AdnSettings S = new AdnSettings(); public List<string> LastList = new List<string>();
 public static string FilePath { get { return Path.Combine(Util.DataDir, "adn_state.xml"); } }
 public static AdnState Load() { return Util.LoadXml<AdnState>(FilePath); }
 public void Save() { Util.SaveXml(FilePath, this); } }

public class AdnJob {
 public List<DwgItem> Files = new List<DwgItem>();
 public AdnSettings S; public AdnRegistry Reg;
 /// <summary>
 /// When non-null, only frames whose block reference handle string is in the set get written; null
 /// means every frame.
 /// </summary>
 public HashSet<string> OnlyHandles;
 public Action<string> Status = s => {};
 public Func<bool> Cancelled = () => false;
 /// <summary>
 /// Written is summed over all files; Errors gets one entry per file that threw.
 /// </summary>
 public int Written; public List<string> Errors = new List<string>();
}
public static partial class AdnEngine {
 /// <summary>
 /// Each index is the S.Space value handled by the switch in RunFile.
 /// </summary>
 public static readonly string[] SpaceItems = { "지금 보는 공간만", "모형 공간만", "모든 배치(Layout)", "모형 + 모든 배치" };
 public static readonly string[] ModeItems = { "번호를 직접 입력", "문구를 직접 입력", "엑셀 셀에서 읽어 오기" };
 public static readonly string[] AngleItems = { "0°", "90°", "180°", "270°" };
 public static readonly string[] JustItems = { "왼쪽", "중심", "오른쪽" };

 /// <summary>
 /// Here n is the zero-based position across the whole job. In mode 1, if Incr is set, each "?"
 /// becomes Pad(StartVal + n, Digits), so StartVal 1 and n=3 pass 4; otherwise every frame gets the
 /// same text. Mode 2 takes Excel[n], or an empty string past the end.
 /// </summary>
 public static string TextFor(AdnSettings S, int n) {
 switch (S.Mode) {
  // A failed parse starts at 1. With Start "3", the third frame (n=2) passes 5 to Pad.
  case 0: { int s0; if (!int.TryParse((S.Start ?? "1").Trim(), out s0)) s0 = 1; return S.Prefix + Util.Pad(s0 + n, S.Digits); }
  case 1: { string t = S.Text ?? ""; return (S.Incr && t.Contains("?")) ? t.Replace("?", Util.Pad(S.StartVal + n, S.Digits)) : t; }
  default: return (n < S.Excel.Count) ? S.Excel[n] : "";
 } }
 /// <summary>
 /// Cancelled is checked only before each file, so a file already started runs to the end. A
 /// failing file is logged and marked in Col2, and the loop moves on.
 /// </summary>
 public static void Run(AdnJob job) {
  int counter = 0;
  foreach (DwgItem it in job.Files) {
   if (job.Cancelled()) return;
   job.Status(it.Name + " 처리 중...");
   try { int w = RunFile(job, it, ref counter); it.Col2 = w > 0 ? "완료 (" + w + "개)" : "도곽 없음"; job.Written += w; }
   catch (System.Exception ex) { it.Col2 = "오류: " + ex.Message; job.Errors.Add(it.Name + " : " + ex.Message); Util.Log("ADN " + it.Path + ": " + ex); }
  }
 }
 /// <summary>
 /// Returns how many frames were written in this file; counter is passed by ref so the next file
 /// continues the numbering.
 /// </summary>
 static int RunFile(AdnJob job, DwgItem item, ref int counter) {
  AdnSettings S = job.S; int written = 0;
  using (DwgSession sess = DwgSession.Open(item.Path, true, false)) {
   Database db = sess.Db;
   using (Transaction tr = db.TransactionManager.StartTransaction()) {
    List<DwgSession.SpaceInfo> all = sess.Spaces(tr), target;
    switch (S.Space) {
     case 1: target = all.Where(x => x.IsModel).ToList(); break;
     case 2: target = all.Where(x => !x.IsModel).ToList(); break;
     case 3: target = all; break;
     // Current space: model space when TileMode is on, else the layout whose block is the current
     // space; if nothing matches, it falls back to model space.
     default: target = db.TileMode ? all.Where(x => x.IsModel).ToList() : all.Where(x => x.BtrId == db.CurrentSpaceId).ToList();
              if (target.Count == 0) target = all.Where(x => x.IsModel).ToList(); break; }
    foreach (DwgSession.SpaceInfo sp in target) {
     List<FrameInst> frames = new List<FrameInst>();
     foreach (AdnFrameDef d in job.Reg.Frames)
      foreach (FrameInst f in Frames.Collect(tr, sp.BtrId, sp.Name, sp.IsModel, d.Geom)) { f.Tag = d; frames.Add(f); }
     if (job.OnlyHandles != null) frames = frames.Where(f => job.OnlyHandles.Contains(f.RefId.Handle.ToString())).ToList();
     foreach (FrameInst f in Frames.Sort(frames, S.Order, S.Basis, S.Tol)) {
      // In Excel mode, writing stops once the cells run out; since counter is shared, later spaces
      // and files also stop right away.
      if (S.Mode == 2 && counter >= S.Excel.Count) break;
      string txt = TextFor(S, counter++);
      Apply(tr, db, sess, sp, f, (AdnFrameDef)f.Tag, S, txt); written++;
     }
    }
    // One commit per file. If Apply throws, the transaction is disposed uncommitted and none of
    // this file's changes stay.
    tr.Commit();
   }
   if (written > 0 && sess.Side) sess.Save(null);
  }
  return written;
 }
 // ---- 이름/번호 넣기 ----
 static void Apply(Transaction tr, Database db, DwgSession sess, DwgSession.SpaceInfo sp, FrameInst f, AdnFrameDef d, AdnSettings S, string txt) {
  BlockTableRecord btr = (BlockTableRecord)tr.GetObject(sp.BtrId, OpenMode.ForWrite);
  BlockReference br = (BlockReference)tr.GetObject(f.RefId, OpenMode.ForRead);

  // Tags match case-insensitively, and NoTag is tested first. Scale uses the X scale: 1200 gives
  // "1 / 1,200" and 0.5 gives "1 / 0.5". This branch returns early, so Replace, Just and ShowName
  // are not used here.
  if (d.Geom.Kind == "Attr") {
   br.UpgradeOpen();
   foreach (ObjectId id in br.AttributeCollection) {
    AttributeReference ar = (AttributeReference)tr.GetObject(id, OpenMode.ForWrite);
    if (!string.IsNullOrEmpty(d.NoTag) && ar.Tag.Equals(d.NoTag, StringComparison.OrdinalIgnoreCase)) ar.TextString = txt;
    else if (!string.IsNullOrEmpty(d.NameTag) && ar.Tag.Equals(d.NameTag, StringComparison.OrdinalIgnoreCase)) ar.TextString = FileText(sess, d);
    else if (!string.IsNullOrEmpty(d.ScaleTag) && ar.Tag.Equals(d.ScaleTag, StringComparison.OrdinalIgnoreCase)) ar.TextString = "1 / " + br.ScaleFactors.X.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture);
   }
   return;
  }

  // 도곽(사각형) 안쪽
  double ax = Math.Min(d.Geom.X1, d.Geom.X2), bx = Math.Max(d.Geom.X1, d.Geom.X2);
  double ay = Math.Min(d.Geom.Y1, d.Geom.Y2), by = Math.Max(d.Geom.Y1, d.Geom.Y2);
  if (S.Replace) EraseTextsInCell(tr, btr, f, ax, ay, bx, by);

  double my = (ay + by) / 2.0;
  // The text sits at the box's vertical middle and at its left edge, right edge or center per
  // Just. It is then mapped into the space by f.X and turned by the frame's rotation.
  double mx = S.Just == "왼쪽" ? ax : (S.Just == "오른쪽" ? bx : (ax + bx) / 2.0);
  Point3d p = new Point3d(mx, my, 0).TransformBy(f.X);
  AddText(tr, db, btr, p, f.RotDeg + AngleOf(S.Angle), txt,
          S.Height, S.Width, S.Just, S.Layer, S.Color, S.Font, false, null);

  if (d.ShowName) {
   Point3d np = new Point3d(d.NameX, d.NameY, 0).TransformBy(f.X);
   string name = FileText(sess, d);
   // The search radius scales with the block: NameHeight 150 at X scale 100 gives tol 15000, and
   // EraseTextsNear allows half of that, 7500. The scale never counts below 0.5.
   EraseTextsNear(tr, btr, np, d.NameHeight * Math.Max(0.5, br.ScaleFactors.X), d, name);
   // 이 문서가 지금 열려 있는 문서면 필드로, 아니면 일반 문구로
   bool isField = d.NameField && sess.Doc != null && sess.Doc == Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
   AddText(tr, db, btr, np, f.RotDeg + AngleOf(d.NameAngle), name,
           d.NameHeight, d.NameWidth, d.NameJust, d.NameLayer, d.NameColor, d.NameStyle, isField, d);
  }
 }
 /// <summary>
 /// "90°" gives 90; anything that won't parse gives 0.
 /// </summary>
 static double AngleOf(string a) { double v; return double.TryParse((a ?? "0").Replace("°", ""), out v) ? v : 0; }
 /// <summary>
 /// NameFull picks the full path or the bare name. Without NameExt only the extension is dropped,
 /// so "dir\b.dwg" becomes "dir\b".
 /// </summary>
 public static string FileText(DwgSession sess, AdnFrameDef d) {
  string s = d.NameFull ? sess.Path : sess.FileName;
  if (!d.NameExt) { string dir = Path.GetDirectoryName(s); s = string.IsNullOrEmpty(dir) ? Path.GetFileNameWithoutExtension(s) : Path.Combine(dir, Path.GetFileNameWithoutExtension(s)); }
  return s;
 }
 static string FieldCode(AdnFrameDef d) {
  // The four format codes cover the four combinations of NameFull and NameExt.
  string code = d.NameFull ? (d.NameExt ? "%fn7" : "%fn3") : (d.NameExt ? "%fn6" : "%fn2");
  return "%<\\AcVar Filename \\f \"" + code + "\">%";
 }
 // ---- 지우기: 찾은 네모칸(Box) 안에 있는 문구 ----
 static void EraseTextsInCell(Transaction tr, BlockTableRecord btr, FrameInst f, double x1, double y1, double x2, double y2) {
  // Each text's extents center is mapped back into block coordinates and checked against the box,
  // with 1e-6 slack on the edges. Entities whose extents throw are skipped.
  Matrix3d inv = f.X.Inverse();
  List<ObjectId> ids = new List<ObjectId>();
  foreach (ObjectId id in btr) {
   if (id.ObjectClass == null) continue;
   string cls = id.ObjectClass.DxfName;
   if (cls != "TEXT" && cls != "MTEXT") continue;
   Entity e = (Entity)tr.GetObject(id, OpenMode.ForRead);
   try {
    Point3d c = DwgUtil.Center(e.GeometricExtents).TransformBy(inv);
    if (c.X >= x1 - 1e-6 && c.X <= x2 + 1e-6 && c.Y >= y1 - 1e-6 && c.Y <= y2 + 1e-6) ids.Add(id);
   } catch { }
  }
  // Erasing happens after the scan so the record isn't changed while it is being enumerated.
  foreach (ObjectId id in ids) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
 }
 static void EraseTextsNear(Transaction tr, BlockTableRecord btr, Point3d p, double tol, AdnFrameDef d, string name) {
  List<ObjectId> ids = new List<ObjectId>();
  foreach (ObjectId id in btr) {
   if (id.ObjectClass == null || id.ObjectClass.DxfName != "TEXT") continue;
   DBText t = (DBText)tr.GetObject(id, OpenMode.ForRead);
   // Left-baseline text keeps its spot in Position; other justifications keep it in
   // AlignmentPoint.
   Point3d ap = (t.HorizontalMode == TextHorizontalMode.TextLeft && t.VerticalMode == TextVerticalMode.TextBase) ? t.Position : t.AlignmentPoint;
   if (ap.DistanceTo(p) > tol * 0.5) continue;
   // A bare file name holds no backslash; a full path does.
   if (t.TextString.IndexOf('\\') >= 0 && !d.NameFull) continue;
   // Only text that looks like a file name (".dwg", a field, or the name being written) is removed.
   // Other notes near the point stay.
   if (t.TextString.IndexOf(".dwg", StringComparison.OrdinalIgnoreCase) >= 0 || t.HasFields
       || string.Equals(t.TextString, name, StringComparison.OrdinalIgnoreCase)) ids.Add(id);
  }
  // Erased after the scan for the same reason as in EraseTextsInCell.
  foreach (ObjectId id in ids) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
 }
}
}
