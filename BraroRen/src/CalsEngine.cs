/*
 * Exports the attribute values of matching block references (Form blocks) from a set of drawings
 * into a table, and writes edited values back. CollectRows opens each file in job.Files, picks
 * spaces with ChooseSpaces according to S.Target, and lists each space's forms with FormsIn,
 * numbering them per space in sorted order. ToTable turns those rows into a header plus one line
 * per form. Import reads a workbook, groups its rows by drawing path, and finds each form by
 * handle. When that fails it falls back to the same space|sequence numbering that FormsIn
 * produces, so that fallback only lines up when the same settings are used for export and import.
 * A failure in one file is recorded in job.Errors and on the item instead of stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace BraroRen
{
    /// <summary>
    /// CALS 엑셀 내보내기 / 가져오기.
    /// 공간에서 Form 블록을 찾아 속성 값을 표로 내보내고, 핸들 기준으로 값을 되돌려 쓴다.
    /// </summary>
    public static class CalsEngine
    {
        /// <summary>
        /// The position of each label lines up with the S.Target values handled in ChooseSpaces: 0
        /// model, 1 layouts, 2 both, 3 the named layout, and any other value the current space.
        /// </summary>
        public static readonly string[] TargetItems =
            { "모형 공간", "배치(Layout)", "모형 + 배치", "지정한 배치", "지금 보는 공간" };

        /// <summary>대상에 따른 공간 선택.</summary>
        public static List<DwgSession.SpaceInfo> ChooseSpaces(DwgSession sess, Transaction tr, CalsSettings S)
        {
            var sp = sess.Spaces(tr);
            switch (S.Target)
            {
                case 0: return sp.Where(x => x.IsModel).ToList();
                case 1: return sp.Where(x => !x.IsModel).ToList();
                case 2: return sp;
                // The layout name is compared ignoring case; if no layout matches, the result is
                // empty and that drawing yields no forms.
                case 3: return sp.Where(x => string.Equals(x.Name, S.LayoutName,
                                          StringComparison.OrdinalIgnoreCase)).ToList();
                default:
                    // When TileMode is true, model space is the active space; otherwise the space
                    // whose block record is CurrentSpaceId is used, and an empty match falls back
                    // to model space.
                    var cur = sess.Db.TileMode
                        ? sp.Where(x => x.IsModel).ToList()
                        : sp.Where(x => x.BtrId == sess.Db.CurrentSpaceId).ToList();
                    return cur.Count > 0 ? cur : sp.Where(x => x.IsModel).ToList();
            }
        }

        /// <summary>공간에서 Form 블록 = 이름이 일치하고 속성이 1개 이상</summary>
        public static List<Tuple<BlockReference, FrameInst>> FormsIn(
            Transaction tr, DwgSession.SpaceInfo sp, CalsSettings S)
        {
            var btr = (BlockTableRecord)tr.GetObject(sp.BtrId, OpenMode.ForRead);
            var raw = new List<Tuple<BlockReference, FrameInst>>();
            foreach (ObjectId id in btr)
            {
                // Only inserts with at least one attribute qualify; the name filter applies only
                // when FormName is non-blank, comparing the effective name to the trimmed setting
                // through Frames.NameEq.
                if (!DwgUtil.IsInsert(id)) continue;
                var br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                if (br.AttributeCollection.Count == 0) continue;
                if (!string.IsNullOrWhiteSpace(S.FormName)
                    && !Frames.NameEq(DwgUtil.EffName(br, tr), S.FormName.Trim())) continue;

                Extents3d ext;
                // GeometricExtents can throw, so a zero-size box at the insertion point is used
                // instead, which still gives the sort a position.
                try { ext = br.GeometricExtents; }
                catch { ext = new Extents3d(br.Position, br.Position); }

                var f = new FrameInst
                {
                    RefId = id, Ins = br.Position,
                    MinX = ext.MinPoint.X, MaxX = ext.MaxPoint.X,
                    MinY = ext.MinPoint.Y, MaxY = ext.MaxPoint.Y,
                    BlockName = DwgUtil.EffName(br, tr), Space = sp.Name,
                };
                raw.Add(Tuple.Create(br, f));
            }
            // 설정한 순서로 정렬하고 “순번” 번호도 같은 순서로 매긴다. 결과 순서 = 표에 나가는 순서
            var sorted = Frames.Sort(raw.Select(t => t.Item2), S.Order, 0, S.Tol);
            // Each sorted FrameInst is matched back to its tuple with ==, which recovers the
            // BlockReference in the sorted order.
            return sorted.Select(f => raw.First(t => t.Item2 == f)).ToList();
        }

        public static void CollectRows(CalsJob job)
        {
            // Rows are cleared so each run holds only the current collection.
            job.Rows.Clear();
            foreach (var it in job.Files)
            {
                if (job.Cancelled()) break;
                job.Status($"{it.Name} 검색 중...");
                try
                {
                    // The transaction is only read through and never committed; the session and
                    // transaction are disposed per file.
                    using (var sess = DwgSession.Open(it.Path, false, false))
                    using (var tr = sess.Db.TransactionManager.StartTransaction())
                    {
                        int n = 0;
                        foreach (var sp in ChooseSpaces(sess, tr, job.S))
                        {
                            // seq restarts in every space while n counts the whole file: two forms
                            // in model space and three in a layout give seq 1,2 and 1,2,3, and
                            // Col2 becomes "5개 검색".
                            int seq = 0;
                            foreach (var t in FormsIn(tr, sp, job.S))
                            {
                                seq++; n++;
                                job.Rows.Add(new CalsRow
                                {
                                    Path = it.Path, Space = sp.Name, Seq = seq, Block = t.Item2.BlockName,
                                    Handle = t.Item1.Handle.ToString(), Attrs = DwgUtil.Attrs(t.Item1, tr),
                                });
                            }
                        }
                        it.Col2 = n > 0 ? n + "개 검색" : "Form 없음";
                    }
                }
                catch (Exception e)
                {
                    // The error is shown on the item and listed, and the loop moves on to the next
                    // file.
                    it.Col2 = "오류: " + e.Message;
                    job.Errors.Add(it.Name + " : " + e.Message);
                    Util.Log("CALS " + it.Path + ": " + e);
                }
            }
        }

        /// <summary>수집된 행 → xlsx 시트. 모든 행의 속성을 합쳐 가로 열을 만든다.</summary>
        public static List<List<string>> ToTable(List<CalsRow> rows)
        {
            // Attribute tags are merged ignoring case in first-seen order, and the first spelling
            // met becomes the column header.
            var keys = new List<string>();
            foreach (var r in rows)
                foreach (var a in r.Attrs)
                    if (!keys.Any(t => string.Equals(t, a.Key, StringComparison.OrdinalIgnoreCase)))
                        keys.Add(a.Key);

            var table = new List<List<string>>();
            var head = new List<string> { "도면", "공간", "순번", "블록" };
            head.AddRange(keys);
            head.Add("핸들");                 // 맨 오른쪽 (다시 가져오기 키)
            table.Add(head);

            foreach (var r in rows)
            {
                var line = new List<string> { r.Path, r.Space, r.Seq.ToString(), r.Block };
                foreach (var k in keys)
                {
                    // A missing tag yields a default pair whose Key is null, which is written as
                    // an empty cell.
                    var hit = r.Attrs.FirstOrDefault(a =>
                        string.Equals(a.Key, k, StringComparison.OrdinalIgnoreCase));
                    line.Add(hit.Key == null ? "" : Util.PlainText(hit.Value));
                }
                line.Add(r.Handle);
                table.Add(line);
            }
            return table;
        }

        /// <summary>엑셀 → 같은 핸들 Form의 속성 값 반영</summary>
        public static int Import(CalsJob job, string xlsx)
        {
            var table = Xlsx.Read(xlsx);
            // At least a header row and one data row are required.
            if (table.Count < 2) throw new InvalidOperationException("엑셀에 데이터가 없습니다.");
            var head = table[0];
            // Headers are matched exactly; only the path column is required, while handle, space
            // and sequence are optional.
            int cPath = head.FindIndex(h => h == "도면");
            int cHandle = head.FindIndex(h => h == "핸들");
            int cSpace = head.FindIndex(h => h == "공간");
            int cSeq = head.FindIndex(h => h == "순번");
            if (cPath < 0) throw new InvalidOperationException(
                "내보내기 한 형식의 엑셀이 아닙니다. (도면 열이 없음)");

            // 속성 태그 열 = 고정 열이 아닌 나머지
            var atcol = new List<KeyValuePair<int, string>>();
            // Every non-blank header not listed in Fixed is taken as an attribute tag column.
            for (int c = 0; c < head.Count; c++)
                if (!Fixed.Contains(head[c]) && !string.IsNullOrWhiteSpace(head[c]))
                    atcol.Add(new KeyValuePair<int, string>(c, head[c]));

            int updated = 0;
            // Rows too short to reach the path column, or with a blank path, are skipped; grouping
            // ignores case, so each drawing is opened once.
            foreach (var grp in table.Skip(1).Where(r => r.Count > cPath
                                   && !string.IsNullOrWhiteSpace(r[cPath]))
                                 .GroupBy(r => r[cPath], StringComparer.OrdinalIgnoreCase))
            {
                if (job.Cancelled()) break;
                string path = grp.Key;
                // it is null when the path is not among job.Files; the drawing is still processed,
                // only its status text is not set.
                DwgItem it = job.Files.FirstOrDefault(i => DwgSession.SamePath(i.Path, path));
                job.Status($"{System.IO.Path.GetFileName(path)} 반영 중...");
                int n = 0;
                try
                {
                    using (var sess = DwgSession.Open(path, true, false))
                    {
                        using (var tr = sess.Db.TransactionManager.StartTransaction())
                        {
                            // 핸들로 찾지 못할 때 쓸 공간|순번 인덱스
                            var spaces = sess.Spaces(tr);
                            // The fallback index covers all spaces regardless of S.Target, keyed
                            // as space name, "|", then the 1-based position from FormsIn.
                            var bySeq = new Dictionary<string, BlockReference>();
                            foreach (var sp in spaces)
                            {
                                int seq = 0;
                                foreach (var t in FormsIn(tr, sp, job.S))
                                    bySeq[sp.Name + "|" + (++seq)] = t.Item1;
                            }

                            foreach (var row in grp)
                            {
                                BlockReference target = null;
                                long hv;
                                ObjectId oid;
                                // The handle cell is parsed as hex; unknown or erased handles, or
                                // an object that is not a BlockReference, leave target null.
                                if (cHandle >= 0 && cHandle < row.Count
                                    && long.TryParse(row[cHandle], System.Globalization.NumberStyles.HexNumber,
                                                     null, out hv)
                                    && sess.Db.TryGetObjectId(new Handle(hv), out oid)
                                    && !oid.IsErased)
                                    target = tr.GetObject(oid, OpenMode.ForRead) as BlockReference;

                                // The fallback key is built from the row's space and sequence
                                // cells and must match the dictionary key exactly, including case.
                                if (target == null && cSpace >= 0 && cSeq >= 0
                                    && cSpace < row.Count && cSeq < row.Count)
                                    bySeq.TryGetValue(row[cSpace] + "|" + row[cSeq], out target);

                                // Rows matched neither way are skipped without any error.
                                if (target == null) continue;

                                foreach (ObjectId aid in target.AttributeCollection)
                                {
                                    var ar = (AttributeReference)tr.GetObject(aid, OpenMode.ForRead);
                                    // Tags are mapped to columns ignoring case; if two columns
                                    // share a tag, the first one is used.
                                    var ac = atcol.FirstOrDefault(c =>
                                        string.Equals(c.Value, ar.Tag, StringComparison.OrdinalIgnoreCase));
                                    if (ac.Value == null || ac.Key >= row.Count) continue;
                                    string nv = row[ac.Key] ?? "";
                                    // A cell equal to the current plain text counts as unchanged,
                                    // so the attribute is not opened for write or counted.
                                    if (nv == Util.PlainText(ar.TextString)) continue;
                                    ar.UpgradeOpen();
                                    ar.TextString = nv;
                                    n++;
                                }
                            }
                            // All changes for the drawing are committed together after every row
                            // in the group.
                            tr.Commit();
                        }
                        // The file is saved only when something changed and sess.Side is true.
                        if (n > 0 && sess.Side) sess.Save(null);
                    }
                    if (it != null) it.Col2 = n + "개 수정";
                    // updated counts changed attributes across all drawings, not rows.
                    updated += n;
                }
                catch (Exception e)
                {
                    if (it != null) it.Col2 = "오류: " + e.Message;
                    job.Errors.Add(System.IO.Path.GetFileName(path) + " : " + e.Message);
                    Util.Log("CALS import " + path + ": " + e);
                }
            }
            return updated;
        }

        /// <summary>
        /// These must equal the fixed headers written by ToTable, or those columns would be treated
        /// as attribute tags on import.
        /// </summary>
        private static readonly string[] Fixed = { "도면", "공간", "순번", "블록", "핸들" };
    }
}
