/*
 * Builds a drawing name or number string for one frame, using a NameSpec mode. "Text" reads the
 * spec's windows from a TextIndex built beforehand. "FrameAttr" joins the frame insert's own
 * attributes. "AttrBlock" finds the named block nearest the anchor inside the frame rectangle and
 * joins its attributes. An unset spec or an unknown mode yields an empty string, and NoSpace is
 * applied last to whatever was assembled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BraroRen
{
    /// <summary>도면명/번호 조립 규칙 + 속성 블록 식별.</summary>
    public static class NameEval
    {
        /// <summary>이름/번호를 조립한다.</summary>
        public static string Eval(Transaction tr, TextIndex ti, ObjectId spaceBtr, FrameInst f, NameSpec n)
        {
            // A null spec or an empty Mode produces an empty string.
            if (n == null || !n.IsSet) return "";
            string raw = "";
            switch (n.Mode)
            {
                case "Text":
                    var vals = new List<string>();
                    // Sorting works on a copy, so the spec's own window order is left unchanged.
                    var wins = n.Wins.ToList();
                    // Left-to-right orders windows by left edge, then by higher top edge.
                    // Otherwise windows go by top edge descending, then by left edge.
                    if (n.SortWins && wins.Count > 1)
                        wins = n.LeftToRight
                            ? wins.OrderBy(w => Math.Min(w.X1, w.X2)).ThenByDescending(w => Math.Max(w.Y1, w.Y2)).ToList()
                            : wins.OrderByDescending(w => Math.Max(w.Y1, w.Y2)).ThenBy(w => Math.Min(w.X1, w.X2)).ToList();
                    foreach (var w in wins)
                    {
                        // Windows are read in row order unless SortWins and LeftToRight are both
                        // on. A null index makes every window empty, and empty results are dropped
                        // so the separator never doubles.
                        var v = ti == null ? null : ti.ReadWindow(f, w, " ", n.SortWins && n.LeftToRight);
                        if (!string.IsNullOrEmpty(v)) vals.Add(v);
                    }
                    raw = string.Join(n.Sep ?? "", vals);
                    break;
                case "FrameAttr": // 프레임 블록의 속성
                    // If the frame insert cannot be opened, raw stays empty.
                    BlockReference br = null; try { br = (BlockReference)tr.GetObject(f.RefId, OpenMode.ForRead); } catch { }
                    if (br != null) raw = JoinTags(DwgUtil.Attrs(br, tr), n);
                    break;
                case "AttrBlock":
                    var ab = FindAttrBlock(tr, spaceBtr, f, n);
                    if (ab != null) raw = JoinTags(DwgUtil.Attrs(ab, tr), n);
                    break;
            }
            // Runs after joining, so spaces inside Sep or TagSep are removed too.
            if (n.NoSpace) raw = Util.RemoveSpaces(raw);
            return raw;
        }

        private static string JoinTags(List<KeyValuePair<string, string>> attrs, NameSpec n)
        {
            var parts = new List<string>();
            // The output follows the order of n.Tags, not the attributes. Each tag takes its first
            // case-insensitive match.
            foreach (var tag in n.Tags)
            {
                var a = attrs.FirstOrDefault(x => string.Equals(x.Key, tag, StringComparison.OrdinalIgnoreCase));
                // A null Key is the default pair, meaning no attribute carried this tag, so the
                // tag is skipped.
                if (a.Key != null) parts.Add(Util.PlainText(a.Value).Trim());
            }
            return string.Join(n.TagSep ?? "", parts);
        }

        /// <summary>프레임 인식 박스 안에서 지정 블록명의 삽입을 찾는다 → (기준점에 가장 가까운 것).</summary>
        public static BlockReference FindAttrBlock(Transaction tr, ObjectId spaceBtr, FrameInst f, NameSpec n)
        {
            if (spaceBtr.IsNull) return null;
            var btr = (BlockTableRecord)tr.GetObject(spaceBtr, OpenMode.ForRead);
            // The inverse maps insert positions back into the frame's block coordinates, so the
            // box test works whatever the frame's rotation or scale.
            var gx = f.X.Inverse();
            BlockReference best = null; double bestD = double.MaxValue;
            double rx0 = Math.Min(f.Geom.X1, f.Geom.X2), rx1 = Math.Max(f.Geom.X1, f.Geom.X2);
            double ry0 = Math.Min(f.Geom.Y1, f.Geom.Y2), ry1 = Math.Max(f.Geom.Y1, f.Geom.Y2);
            foreach (ObjectId id in btr)
            {
                // The frame insert itself is excluded, even if its name matches.
                if (!DwgUtil.IsInsert(id) || id == f.RefId) continue;
                BlockReference br;
                try { br = (BlockReference)tr.GetObject(id, OpenMode.ForRead); } catch { continue; }
                try
                {
                    if (!Frames.NameEq(DwgUtil.EffName(br, tr), n.AttrBlock)) continue;
                    var pos = br.Position.TransformBy(gx);
                    // Edges are inclusive, with a 1e-6 slack.
                    if (pos.X < rx0 - 1e-6 || pos.X > rx1 + 1e-6 || pos.Y < ry0 - 1e-6 || pos.Y > ry1 + 1e-6) continue;
                    // Manhattan distance to the anchor: position (3,4) with anchor (0,0) gives 7.
                    // Strict < keeps the first one found in record order on ties.
                    double d = Math.Abs(pos.X - n.AX) + Math.Abs(pos.Y - n.AY);
                    if (d < bestD) { bestD = d; best = br; }
                }
                catch (Exception ex) { Util.Log("FindAttrBlock 블록 건너뜀 (" + id.Handle + "): " + ex.Message); continue; }
            }
            // Null when no matching insert lies inside the rectangle.
            return best;
        }
    }
}
