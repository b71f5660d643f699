/*
 * Holds an ordered list of drawing paths for a WinForms dialog. It shows them in a two-column
 * details list, where the second column is free text kept per drawing. Every change to Drawings
 * (add, remove, move, sort, clear) ends in RefreshRows, which rebuilds the rows from Drawings,
 * keeps the selection and raises ListChanged. Paths come from file or folder dialogs, from the
 * documents open in AutoCAD, or from dropped files and folders, and DwgSession.SamePath keeps
 * duplicates out. Opening is deferred: OpenSelected queues paths in a static list, and
 * OpenPending, called after the dialog closes, activates or opens each queued path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BraroRen
{
    /// <summary>목록의 도면 한 줄. Col2 는 작업 결과(또는 다중 출력의 플롯 스타일).</summary>
    public class DwgItem
    {
        public string Path = "";
        public string Col2 = "";
        /// <summary>
        /// Only the file-name part of Path, used for the first column and for name sorting.
        /// </summary>
        public string Name { get { return System.IO.Path.GetFileName(Path); } }
    }

    /// <summary>우클릭 메뉴의 종류. Mpl 은 플롯 스타일·목록 파일·미리보기 항목이 더 있다.</summary>
    public enum ListMenuKind { Simple, Divd, Mpl }

    /// <summary>대상 도면 목록: 추가(파일·폴더·활성·열린 도면), 끌어다 놓기, 빼기, 순서, 정렬, 열기.</summary>
    public class DwgListView : ListView
    {
        public const string AddFiles = "도면 파일로 추가", AddFolder = "폴더로 도면 추가", AddActiveKey = "활성 도면 추가", AddOpen = "열린 도면 추가";
        /// <summary>
        /// A null entry becomes a separator. Every other string is raised through ExtraAction as
        /// its own text, so handlers must match these exact strings.
        /// </summary>
        static readonly string[] MplExtra = { "선택 도면만 스타일 적용", "모든 도면에 스타일 적용", null, "현재 목록 저장", "저장 목록 열기", null, "현재 도면 미리보기", "선택 도면 미리보기", "선택 도곽 미리보기" };
        /// <summary>대화상자가 닫힌 뒤 열 도면(OpenSelected 가 모으고 OpenPending 이 연다).</summary>
        static readonly List<string> pending = new List<string>();

        /// <summary>
        /// Drawings is the source for the rows. Code that edits it directly must call RefreshRows
        /// afterwards, and MoveSelected may replace the list object itself.
        /// </summary>
        public List<DwgItem> Drawings = new List<DwgItem>();
        /// <summary>새로 넣는 도면의 Col2 (다중 출력에서는 지금 고른 플롯 스타일).</summary>
        public string DefaultCol2 = "";
        public event EventHandler ListChanged;
        /// <summary>Mpl 메뉴의 추가 항목을 누르면 그 항목 이름으로 알린다.</summary>
        public event Action<string> ExtraAction;

        public DwgListView(string col2Title, ListMenuKind kind)
        {
            View = View.Details; FullRowSelect = true; HideSelection = false; GridLines = false;
            Font = Ui.F; AllowDrop = true;
            Columns.Add("도면", 200);
            Columns.Add(col2Title, 150);
            ContextMenuStrip cm = new ContextMenuStrip { Font = Ui.F };
            // Each handler captures its own copy of the loop value, so each item passes its own
            // key to AddByKind.
            foreach (string k in new[] { AddFiles, AddFolder, AddActiveKey, AddOpen }) { string key = k; cm.Items.Add(key, null, delegate { AddByKind(key); }); }
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("선택 도면 열기", null, delegate { OpenSelected(); });
            cm.Items.Add("목록에서 빼기", null, delegate { RemoveSelected(); });
            cm.Items.Add("목록 비우기", null, delegate { ClearDrawings(); });
            cm.Items.Add(new ToolStripSeparator());
            string[] moves = { "맨 앞으로", "앞으로", "뒤로", "맨 뒤로" };
            // The for variable is shared across iterations, so without the copy m every handler
            // would see i after the loop, which is 4, and fall into the "move to end" branch.
            for (int i = 0; i < 4; i++) { int m = i; cm.Items.Add(moves[i], null, delegate { MoveSelected(m); }); }
            cm.Items.Add("이름순 정렬", null, delegate { SortByName(true); });
            cm.Items.Add("이름 역순 정렬", null, delegate { SortByName(false); });
            if (kind == ListMenuKind.Mpl)
            {
                cm.Items.Add(new ToolStripSeparator());
                foreach (string k in MplExtra)
                {
                    if (k == null) { cm.Items.Add(new ToolStripSeparator()); continue; }
                    string key = k;
                    cm.Items.Add(key, null, delegate { if (ExtraAction != null) ExtraAction(key); });
                }
            }
            ContextMenuStrip = cm;
            // Only file drops are accepted, and they are shown as a copy.
            DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            DragDrop += (s, e) =>
            {
                string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Dropped folders expand to every drawing below them, while dropped files are
                // filtered by extension, so other files are ignored silently.
                if (paths != null) AddPaths(paths.SelectMany(p => Directory.Exists(p) ? DwgsIn(p) : new[] { p }).Where(IsDwg));
            };
            // Column 0 takes the remaining width, with at least 120 and 4 px of slack. For
            // example, a client width of 376 and a second column of 150 give 222.
            Resize += delegate { if (Columns.Count == 2) Columns[0].Width = Math.Max(120, ClientSize.Width - Columns[1].Width - 4); };
        }

        public IEnumerable<DwgItem> SelectedDrawings
        {
            // The result is copied to a list, so callers can keep using it after RefreshRows
            // clears Items.
            get { return SelectedItems.Cast<ListViewItem>().Select(li => (DwgItem)li.Tag).ToList(); }
        }

        public string CountText { get { return "도면 " + Drawings.Count + "개"; } }

        static bool IsDwg(string p)
        {
            string x = Path.GetExtension(p);
            // The extension check ignores case and accepts only .dwg and .dxf.
            return string.Equals(x, ".dwg", StringComparison.OrdinalIgnoreCase) || string.Equals(x, ".dxf", StringComparison.OrdinalIgnoreCase);
        }
        static IEnumerable<string> DwgsIn(string dir)
        {
            // Subfolders are searched too, and the result is ordered by natural comparison of the
            // full paths.
            return Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories).Where(IsDwg).OrderBy(p => p, Comparer<string>.Create(Util.NaturalCompare));
        }

        /// <summary>목록을 Drawings 대로 다시 그린다. 고른 줄은 그대로 둔다.</summary>
        public void RefreshRows()
        {
            // The selection is read before Items.Clear, which would lose it, and is matched again
            // by DwgItem reference.
            HashSet<DwgItem> sel = new HashSet<DwgItem>(SelectedDrawings);
            BeginUpdate();
            Items.Clear();
            foreach (DwgItem it in Drawings)
            {
                ListViewItem li = new ListViewItem(it.Name) { ToolTipText = it.Path, Tag = it };
                li.SubItems.Add(it.Col2 ?? "");
                Items.Add(li);
                li.Selected = sel.Contains(it);
            }
            EndUpdate();
            // ListChanged fires after every rebuild, including rebuilds that change nothing.
            if (ListChanged != null) ListChanged(this, EventArgs.Empty);
        }

        /// <summary>이미 있는 도면은 다시 넣지 않는다.</summary>
        public void AddPaths(IEnumerable<string> paths)
        {
            // Each path is compared with everything already in Drawings, including paths added
            // earlier in the same call. Empty strings are skipped.
            foreach (string p in paths)
                if (!string.IsNullOrEmpty(p) && !Drawings.Any(i => DwgSession.SamePath(i.Path, p)))
                    Drawings.Add(new DwgItem { Path = p, Col2 = DefaultCol2 });
            RefreshRows();
        }

        public void AddByKind(string kind)
        {
            switch (kind)
            {
                case AddFiles:
                    using (OpenFileDialog d = new OpenFileDialog { Multiselect = true, Title = "추가할 도면", Filter = "도면 (*.dwg;*.dxf)|*.dwg;*.dxf|모든 파일 (*.*)|*.*" })
                        if (d.ShowDialog(FindForm()) == DialogResult.OK) AddPaths(d.FileNames);
                    break;
                case AddFolder:
                    using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "도면이 든 폴더를 고르세요. (하위 폴더 포함)" })
                        if (d.ShowDialog(FindForm()) == DialogResult.OK) AddPaths(DwgsIn(d.SelectedPath));
                    break;
                case AddActiveKey: AddActive(); break;
                // Every open AutoCAD document is offered by its Name, and AddPaths drops those
                // already listed.
                case AddOpen: AddPaths(AcAp.DocumentManager.Cast<Document>().Select(d => d.Name)); break;
            }
        }

        public void AddActive()
        {
            Document d = AcAp.DocumentManager.MdiActiveDocument;
            if (d != null) AddPaths(new[] { d.Name });
        }

        /// <summary>고른 도면은 이 대화상자가 닫힌 뒤 AutoCAD 에서 연다.</summary>
        public void OpenSelected()
        {
            List<string> l = SelectedDrawings.Select(i => i.Path).ToList();
            if (l.Count == 0) return;
            // pending is static, so the queue outlives this control. A path already queued is not
            // added twice.
            foreach (string p in l) if (!pending.Any(x => DwgSession.SamePath(x, p))) pending.Add(p);
            Ui.Info("고른 도면 " + l.Count + "개는 이 창을 닫으면 열립니다.", "PELVOVAN PLOT");
        }

        /// <summary>명령이 대화상자를 닫은 뒤 부른다. 열려 있는 도면은 앞으로 가져온다.</summary>
        public static void OpenPending()
        {
            // The queue is copied and emptied first, so each call drains it once. A failing path
            // is logged and reported, and the remaining paths are still handled.
            List<string> l = pending.ToList();
            pending.Clear();
            foreach (string p in l)
            {
                try
                {
                    Document d = DwgSession.FindOpen(p);
                    // A drawing that is already open is brought to the front instead of being
                    // opened again.
                    if (d != null) AcAp.DocumentManager.MdiActiveDocument = d;
                    else AcAp.DocumentManager.Open(p, false);
                }
                catch (Exception ex)
                {
                    Util.Log("open " + p + ": " + ex);
                    AcAp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n도면을 열지 못했습니다: " + p + " (" + ex.Message + ")\n");
                }
            }
        }

        public void RemoveSelected()
        {
            HashSet<DwgItem> sel = new HashSet<DwgItem>(SelectedDrawings);
            // Items are removed by reference to the selected DwgItem objects.
            Drawings.RemoveAll(sel.Contains);
            RefreshRows();
        }

        public void ClearDrawings() { Drawings.Clear(); RefreshRows(); }

        /// <summary>0 맨 앞으로, 1 한 칸 앞으로, 2 한 칸 뒤로, 3 맨 뒤로. 고른 줄끼리의 순서는 그대로.</summary>
        public void MoveSelected(int mode)
        {
            List<DwgItem> sel = SelectedDrawings.ToList();
            if (sel.Count == 0) return;
            if (mode == 0 || mode == 3)
            {
                List<DwgItem> rest = Drawings.Where(i => !sel.Contains(i)).ToList();
                // Both the selected items and the others keep their relative order. Only the two
                // groups swap places.
                Drawings = mode == 0 ? sel.Concat(rest).ToList() : rest.Concat(sel).ToList();
            }
            else if (mode == 1)
            {
                // A selected item swaps only with an unselected predecessor, so a selected block
                // at the top stays put and a block moves as a unit. For example, [A, B*, C*]
                // becomes [B, A, C] at i=1 and then [B, C, A] at i=2.
                for (int i = 1; i < Drawings.Count; i++)
                    if (sel.Contains(Drawings[i]) && !sel.Contains(Drawings[i - 1])) { DwgItem t = Drawings[i]; Drawings[i] = Drawings[i - 1]; Drawings[i - 1] = t; }
            }
            else
            {
                // This mirrors mode 1, walking backwards so that selected items move one step
                // towards the end.
                for (int i = Drawings.Count - 2; i >= 0; i--)
                    if (sel.Contains(Drawings[i]) && !sel.Contains(Drawings[i + 1])) { DwgItem t = Drawings[i]; Drawings[i] = Drawings[i + 1]; Drawings[i + 1] = t; }
            }
            RefreshRows();
        }

        public void SortByName(bool ascending)
        {
            // Items are sorted by file name only, not by folder, using natural order. Descending
            // order swaps the arguments.
            Drawings.Sort((a, b) => ascending ? Util.NaturalCompare(a.Name, b.Name) : Util.NaturalCompare(b.Name, a.Name));
            RefreshRows();
        }
    }
}
