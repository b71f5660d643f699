/*
 * Shows a dialog inside AutoCAD that gathers multi-drawing plot settings, keeps them in an
 * MplSettings object owned by MplState, and hands a job to MplEngine. LoadFromSettings copies the
 * settings into the controls while the loading flag keeps change handlers quiet. Capture copies
 * them back and saves both state and registry; it runs before every preview, favorite save, area
 * pick and plot run. Plot devices, paper sizes and style sheets come from PlotSettingsValidator,
 * and canonical paper names are kept in a list parallel to the localized names on screen. Area
 * picks hide the form and prompt in the drawing editor, and RunPlot validates the settings, builds
 * an MplJob and runs it while the form is disabled.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Ap = Autodesk.AutoCAD.ApplicationServices;

namespace BraroRen
{
  /// <summary>다중 출력 창 — 2열 본체 + 오른쪽 세부 설정.</summary>
  public class MplForm : Form
  {
    /// <summary>
    /// Persistent state: the current settings, the last drawing list with its per-row styles, the
    /// favorites and the expanded flag.
    /// </summary>
    MplState state;
    /// <summary>
    /// Always the same object as state.Current; LoadFav replaces state.Current and must rebind this
    /// field too.
    /// </summary>
    MplSettings S;
    MplRegistry reg;
    HashSet<string> implicitSel;
    /// <summary>
    /// True while controls are filled from code, so the change handlers (manual scale, style sync,
    /// printer refill, favorite load) do not react to programmatic changes.
    /// </summary>
    bool loading;

    ComboBox cbPrinter, cbPaper, cbStyle, cbArea, cbTarget, cbSortBasis, cbExists,
      cbShade, cbOrient, cbScaleMode, cbFav;
    CheckBox chkStb, chkFit, chkAuto, chkCenter, chkToFile, chkExt, chkInDwg, chkPdf,
      chkPerFile, chkDelInd, chkShade, chkFrameOff, chkMirror, chkNoLw, chkTrans,
      chkCollate, chkReverse, chkScaleLw, chkModelTop;
    TextBox txtScale, txtX, txtY, txtExt, txtDir, txtMerge, txtTol, txtFavName, txtSelPath;
    NumericUpDown numCopies;
    DwgListView list;
    Label lblCount, lblStatus, lblMerge;
    /// <summary>
    /// Index i matches S.Order; the first four are created by Parts.OrderRadios and the fifth by
    /// BuildRight.
    /// </summary>
    RadioButton[] rbOrder = new RadioButton[5];
    Button btnReg, btnInfo, btnAll, btnSel, btnClose, btnHelp, btnToggle, btnPath;
    PictureBox pic;
    GroupBox gScale, gGap;

    /// <summary>
    /// World-coordinate rectangles from PickUserWindows; they live only as long as this form and
    /// are copied into each job, and Capture does not persist them.
    /// </summary>
    readonly List<Win> userWins = new List<Win>();
    /// <summary>
    /// Same index as cbPaper.Items: the combo shows localized names and this list holds the
    /// canonical names that are stored in S.Paper.
    /// </summary>
    List<string> paperCanon = new List<string>();
    /// <summary>
    /// Right-column group boxes hidden or shown as one by ApplyExpanded.
    /// </summary>
    List<Control> rightCtrls = new List<Control>();
    bool expanded = true;

    /// <summary>
    /// The open instance, or null once it has been closed.
    /// </summary>
    public static MplForm Current;

    /// <summary>
    /// WExp is the width with the right column and WCol the width without it; WCol is also the X
    /// where every right-column group starts, so the collapsed size cuts exactly at that column.
    /// </summary>
    const int WExp = 1094, WCol = 684, HContent = 578, HAll = 680;
    /// <summary>
    /// styleFill is true while FillStyles rebuilds cbStyle, so that rebuild does not restyle list
    /// rows; prevStyle is the style the rows were last synced to.
    /// </summary>
    bool styleFill; string prevStyle;

    public MplForm(MplState st, MplRegistry rg, HashSet<string> implicitSelection)
    {
      state = st; S = st.Current; reg = rg; implicitSel = implicitSelection;
      Text = "PELVOVAN PLOT - 다중 출력"; Font = Ui.F;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
      ClientSize = new Size(WExp, HAll);
      // Build must run first because LoadFromSettings writes into the controls it creates.
      Build();
      LoadFromSettings();
      Current = this;
      FormClosed += delegate { Current = null; };
    }

    // ── 설정 → 컨트롤 ──
    void LoadFromSettings()
    {
      // Without this flag, setting txtScale.Text would run ManualScale and clear the fit and auto
      // checks that were just loaded.
      loading = true;
      try
      {
        // Also refills the paper list for whichever printer ends up selected.
        FillPrinters();
        // The loaded setting's style wins over the one on screen, which FillStyles would keep.
        cbStyle.SelectedIndex = -1;
        // FillStyles reads the box, so it is set first.
        chkStb.Checked = S.HideStb;
        FillStyles();
        chkFit.Checked = S.FitToPaper; chkAuto.Checked = S.AutoFit;
        txtScale.Text = Util.Fmt(S.ScaleN);
        // Every index is clamped into its combo's range, so an out-of-range stored value still
        // selects an item instead of throwing.
        cbScaleMode.SelectedIndex = Math.Max(0, Math.Min(1, S.ScaleMode));
        chkCenter.Checked = S.Center; txtX.Text = Util.Fmt(S.OffX); txtY.Text = Util.Fmt(S.OffY);
        cbArea.SelectedIndex = Math.Max(0, Math.Min(cbArea.Items.Count - 1, S.Area));
        cbTarget.SelectedIndex = Math.Max(0, Math.Min(cbTarget.Items.Count - 1, S.Target));
        for (int i = 0; i < 5; i++) rbOrder[i].Checked = (i == S.Order);
        cbSortBasis.SelectedIndex = Math.Max(0, Math.Min(4, S.Basis));
        txtTol.Text = Util.Fmt(S.Tol);
        chkToFile.Checked = S.ToFile;
        // When no extension is used, the box shows a placeholder word; Capture stores an empty Ext
        // in that case, so the placeholder never becomes the extension.
        chkExt.Checked = S.UseExt; txtExt.Text = S.UseExt ? S.Ext : "자동";
        chkInDwg.Checked = S.SaveInDwgFolder; txtDir.Text = S.OutDir;
        cbExists.SelectedIndex = Math.Max(0, Math.Min(2, S.Exists));
        chkPdf.Checked = S.PdfMerge; chkPerFile.Checked = S.MergePerFile;
        chkDelInd.Checked = S.DeleteIndividual; txtMerge.Text = S.MergeName;
        chkShade.Checked = S.Shade; cbShade.SelectedIndex = Math.Max(0, Math.Min(2, S.ShadeMode));
        cbShade.Enabled = S.Shade;
        chkFrameOff.Checked = S.FrameOff;
        cbOrient.SelectedIndex = Math.Max(0, Math.Min(2, S.Orient));
        chkMirror.Checked = S.Mirror;
        chkNoLw.Checked = S.NoLineweight; chkTrans.Checked = S.Transparency;
        // Clamped to 1–999, the range given to the NumericUpDown in BuildRight; assigning a Value
        // outside that range would throw.
        numCopies.Value = Math.Max(1, Math.Min(999, S.Copies));
        chkCollate.Checked = S.Collate; chkReverse.Checked = S.Reverse;
        chkScaleLw.Checked = S.ScaleLw; chkModelTop.Checked = S.ModelOnTop;
        list.Drawings.Clear();
        // Paths and styles are stored as two lists paired by index; a path with no matching style
        // gets an empty style, which is filled below.
        for (int i = 0; i < state.LastList.Count; i++)
          list.Drawings.Add(new DwgItem { Path = state.LastList[i], Col2 = i < state.LastStyles.Count ? state.LastStyles[i] : "" });
        RefreshFavs();
        expanded = state.Expanded;
      }
      finally { loading = false; }

      // 대상 도면이 새로 취급된 경우 — 현재 플롯 스타일을 모든 도면에 적용.
      bool firstTime = (state.StyleSync < 1);
      // Only the first load ever overwrites every row; later loads fill only rows whose style is
      // empty.
      state.StyleSync = 1;
      foreach (var it in list.Drawings)
        if (firstTime || string.IsNullOrEmpty(it.Col2)) it.Col2 = CurrentStyleName();
      // prevStyle must match the current style, so that OnStyleChanged can tell which rows follow
      // the combo.
      list.DefaultCol2 = prevStyle = CurrentStyleName();
      list.RefreshRows();
      // Enable states are computed here because the handlers that normally update them were
      // suppressed while loading.
      ScaleUi(); FileUi(); AreaUi();
      ApplyExpanded();
      // Runs when the form first appears: an empty list gets the active drawing, and a preview of
      // the first or selected drawing is drawn.
      Shown += delegate
      {
        if (list.Drawings.Count == 0) list.AddActive();
        list.DefaultCol2 = CurrentStyleName();
        UpdatePreview();
      };
    }

    string CurrentStyleName()
    {
      // Falls back to the saved style when the combo has no selection, for example when no style
      // sheets could be listed.
      return cbStyle.SelectedItem as string ?? S.Style;
    }

    /// <summary>플롯 스타일을 바꾸면 목록에서 그 스타일을 쓰던 항목만 따라 바꾼다.</summary>
    void OnStyleChanged()
    {
      // Rows whose style is empty or equal to the previous style (case-insensitive) follow the new
      // one; rows set to another style keep it. Example: previous monochrome.ctb, rows
      // [monochrome.ctb, acad.ctb, ""], choosing grayscale.ctb gives [grayscale.ctb, acad.ctb,
      // grayscale.ctb].
      string now = CurrentStyleName();
      foreach (var it in list.Drawings)
        if (string.IsNullOrEmpty(it.Col2) || string.Equals(it.Col2, prevStyle, StringComparison.OrdinalIgnoreCase))
          it.Col2 = now;
      list.DefaultCol2 = now; prevStyle = now;
      list.RefreshRows();
    }

    // ── 컨트롤 → 설정 ──
    void Capture()
    {
      // A missing selection keeps the old printer instead of writing null.
      S.Printer = (cbPrinter.SelectedItem as string) ?? S.Printer;
      // The paper is stored by canonical name, looked up through paperCanon at the same index as
      // the combo.
      S.Paper = (cbPaper.SelectedIndex >= 0 && cbPaper.SelectedIndex < paperCanon.Count)
        ? paperCanon[cbPaper.SelectedIndex] : S.Paper;
      S.Style = CurrentStyleName();
      S.HideStb = chkStb.Checked;
      S.FitToPaper = chkFit.Checked; S.AutoFit = chkAuto.Checked;
      S.ScaleN = Util.ParseDouble(txtScale.Text, 1); S.ScaleMode = cbScaleMode.SelectedIndex;
      S.Center = chkCenter.Checked;
      S.OffX = Util.ParseDouble(txtX.Text); S.OffY = Util.ParseDouble(txtY.Text);
      S.Area = cbArea.SelectedIndex; S.Target = cbTarget.SelectedIndex;
      // FindIndex gives -1 when no radio is checked, which is stored as 0.
      S.Order = Array.FindIndex(rbOrder, r => r.Checked); if (S.Order < 0) S.Order = 0;
      S.Basis = cbSortBasis.SelectedIndex; S.Tol = Util.ParseDouble(txtTol.Text, 10);
      S.ToFile = chkToFile.Checked;
      // Ext stays empty unless the extension box is ticked, matching how LoadFromSettings shows
      // the placeholder.
      S.UseExt = chkExt.Checked; S.Ext = chkExt.Checked ? txtExt.Text : "";
      S.SaveInDwgFolder = chkInDwg.Checked; S.OutDir = txtDir.Text;
      S.Exists = cbExists.SelectedIndex;
      S.PdfMerge = chkPdf.Checked; S.MergePerFile = chkPerFile.Checked;
      S.DeleteIndividual = chkDelInd.Checked; S.MergeName = txtMerge.Text;
      S.Shade = chkShade.Checked; S.ShadeMode = cbShade.SelectedIndex;
      S.FrameOff = chkFrameOff.Checked;
      S.Orient = cbOrient.SelectedIndex; S.Mirror = chkMirror.Checked;
      S.NoLineweight = chkNoLw.Checked; S.Transparency = chkTrans.Checked;
      S.Copies = (int)numCopies.Value; S.Collate = chkCollate.Checked; S.Reverse = chkReverse.Checked;
      S.ScaleLw = chkScaleLw.Checked; S.ModelOnTop = chkModelTop.Checked;
      // The list is saved as parallel path and style lists, in row order.
      state.LastList = list.Drawings.Select(i => i.Path).ToList();
      state.LastStyles = list.Drawings.Select(i => i.Col2).ToList();
      state.Expanded = expanded;
      // Writes both the settings state and the frame registry on every capture.
      state.Save(); reg.Save();
    }

    // ── 준비 ──
    void FillPrinters()
    {
      cbPrinter.Items.Clear();
      // A failure is only logged and leaves the combo empty; the selection below then becomes -1.
      try { foreach (string p in PlotSettingsValidator.Current.GetPlotDeviceList()) cbPrinter.Items.Add(p); }
      catch (Exception ex) { Util.Log("printers: " + ex.Message); }
      // Selection order: the saved printer, then DWG To PDF.pc3, then the first device; with no
      // devices the index stays -1.
      int i = cbPrinter.Items.IndexOf(S.Printer);
      if (i < 0) i = cbPrinter.Items.IndexOf("DWG To PDF.pc3");
      if (i < 0 && cbPrinter.Items.Count > 0) i = 0;
      cbPrinter.SelectedIndex = i;
      // Papers depend on the printer, so they are always rebuilt after it.
      FillPapers();
    }

    void FillPapers()
    {
      cbPaper.Items.Clear(); paperCanon.Clear();
      try
      {
        var v = PlotSettingsValidator.Current;
        // A throwaway PlotSettings object used only to ask the validator which media the chosen
        // device offers; it is disposed at the end.
        using (PlotSettings ps = new PlotSettings(true))
        {
          v.SetPlotConfigurationName(ps, cbPrinter.SelectedItem as string, null);
          // RefreshLists makes the media list reflect the device that was just set.
          v.RefreshLists(ps);
          var names = v.GetCanonicalMediaNameList(ps);
          for (int i = 0; i < names.Count; i++)
          {
            paperCanon.Add(names[i]);
            string loc;
            // The localized name at index i belongs to canonical name i; on failure or an empty
            // result the canonical name is shown.
            try { loc = v.GetLocaleMediaName(ps, i); } catch { loc = names[i]; }
            cbPaper.Items.Add(string.IsNullOrEmpty(loc) ? names[i] : loc);
          }
        }
      }
      catch (Exception ex) { Util.Log("papers: " + ex.Message); }
      // A placeholder item with an empty canonical name keeps both lists parallel and index 0
      // valid.
      if (cbPaper.Items.Count == 0) { cbPaper.Items.Add("없음"); paperCanon.Add(""); }
      // Selection order: the saved paper, then a canonical name starting with
      // ISO_full_bleed_A3_(420, then any name containing both A3 and 420, then the first item.
      int pi = paperCanon.IndexOf(S.Paper);
      if (pi < 0) pi = paperCanon.FindIndex(p => p.StartsWith("ISO_full_bleed_A3_(420", StringComparison.OrdinalIgnoreCase));
      if (pi < 0) pi = paperCanon.FindIndex(p => p.IndexOf("A3", StringComparison.OrdinalIgnoreCase) >= 0 && p.IndexOf("420", StringComparison.OrdinalIgnoreCase) >= 0);
      cbPaper.SelectedIndex = pi >= 0 ? pi : 0;
    }

    void FillStyles()
    {
      // Keeps the on-screen style across the rebuild; LoadFromSettings clears the selection first
      // so that S.Style is kept instead.
      string keep = cbStyle.SelectedItem as string ?? S.Style;
      styleFill = true;
      try
      {
        cbStyle.Items.Clear();
        try
        {
          foreach (string s in PlotSettingsValidator.Current.GetPlotStyleSheetList())
            if (!(chkStb.Checked && s.EndsWith(".stb", StringComparison.OrdinalIgnoreCase))) cbStyle.Items.Add(s);
        }
        catch (Exception ex) { Util.Log("styles: " + ex.Message); }
        int i = cbStyle.Items.Cast<string>().ToList().FindIndex(x => string.Equals(x, keep, StringComparison.OrdinalIgnoreCase));
        // The warning is shown only when a non-empty kept style is missing and is not
        // monochrome.ctb itself.
        if (i < 0 && !string.IsNullOrEmpty(keep) && !keep.Equals("monochrome.ctb", StringComparison.OrdinalIgnoreCase) && lblStatus != null)
          lblStatus.Text = "플롯 스타일 '" + keep + "' 이(가) 이 PC 의 플롯 스타일 폴더에 없어 monochrome.ctb 로 바꿨습니다. [ctb 가져오기…] 로 파일을 추가하세요.";
        // Falls back to monochrome.ctb; if that is missing too, Math.Max turns -1 into the first
        // item.
        if (i < 0) i = cbStyle.Items.Cast<string>().ToList().FindIndex(x => string.Equals(x, "monochrome.ctb", StringComparison.OrdinalIgnoreCase));
        if (cbStyle.Items.Count > 0) cbStyle.SelectedIndex = Math.Max(0, i);
      }
      finally { styleFill = false; }
      // Set only once, on the first fill, so later refills do not move the sync point.
      if (prevStyle == null) prevStyle = CurrentStyleName();
    }

    void OnAddCtb()
    {
      using (OpenFileDialog dlg = new OpenFileDialog())
      {
        dlg.Title = "가져올 플롯 스타일(ctb) 고르기";
        dlg.Filter = "플롯 스타일 (*.ctb)|*.ctb";
        dlg.Multiselect = true;
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // StyleDir returns null when the plot-style folder cannot be found, and then nothing is
        // copied.
        string dir = Ctb.StyleDir();
        if (dir == null) { Ui.Warn("AutoCAD 의 플롯 스타일 폴더를 찾지 못했습니다.", "PELVOVAN PLOT"); return; }
        string last = null;
        foreach (string f in dlg.FileNames)
        {
          try
          {
            string dst = Path.Combine(dir, Path.GetFileName(f));
            // A file already inside the style folder is not copied onto itself; any other file
            // overwrites a same-named file there.
            if (!string.Equals(Path.GetFullPath(f), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
              File.Copy(f, dst, true);
            // Holds the last file that copied without error; a failed file is reported and the
            // loop goes on with the next one.
            last = Path.GetFileName(f);
          }
          catch (Exception ex) { Ui.Warn(Path.GetFileName(f) + " 을(를) 플롯 스타일 폴더로 복사하지 못했습니다.\n" + ex.Message, "PELVOVAN PLOT"); }
        }
        // If no file was copied, the style list is left as it is.
        if (last == null) return;
        FillStyles();
        int i = cbStyle.Items.Cast<string>().ToList().FindIndex(x => string.Equals(x, last, StringComparison.OrdinalIgnoreCase));
        // This selection is made outside loading and styleFill, so OnStyleChanged runs and the
        // rows following the old style switch to the imported one.
        if (i >= 0) cbStyle.SelectedIndex = i;
        lblStatus.Text = "플롯 스타일 '" + last + "' 을(를) 가져왔습니다.";
      }
    }

    // ── UI 상태 ──
    void ScaleUi()
    {
      // 『용지 맞춤』·『배율 자동 계산』과 직접 쓴 배율은 함께 쓰지 않고 — 세 가지 중 하나만
      // 골라서 쓴다. 배율은 항상 입력할 수 있다.
      txtScale.Enabled = true;
      cbScaleMode.Enabled = true;
      // The offsets can only be edited when the drawing is not centered on the paper.
      txtX.Enabled = !chkCenter.Checked;
      txtY.Enabled = !chkCenter.Checked;
    }

    /// <summary>배율을 직접 입력하면 다른 자동 방식은 끈다.</summary>
    void ManualScale()
    {
      // A typed scale switches off both automatic modes, so only one of the three scaling choices
      // is in force at a time.
      if (chkFit.Checked || chkAuto.Checked) { chkFit.Checked = false; chkAuto.Checked = false; }
      ScaleUi();
    }

    void FileUi()
    {
      // Every file option depends on plotting to file; the folder box and button are also disabled
      // when files go next to each drawing.
      bool f = chkToFile.Checked;
      chkExt.Enabled = f; txtExt.Enabled = f && chkExt.Checked;
      chkInDwg.Enabled = f; btnPath.Enabled = f && !chkInDwg.Checked; txtDir.Enabled = f && !chkInDwg.Checked;
      cbExists.Enabled = f;
      // A temporary settings object holding only the printer name is enough to ask whether the
      // device produces PDF.
      bool pdf = f && MplEngine.IsPdf(new MplSettings { Printer = (cbPrinter.SelectedItem as string) ?? "" });
      chkPdf.Enabled = pdf;
      // The merge controls are shown whenever merging is ticked, but they are enabled only for a
      // PDF device when plotting to file.
      bool mg = chkPdf.Checked;
      lblMerge.Visible = txtMerge.Visible = mg;
      chkDelInd.Visible = chkPerFile.Visible = mg;
      chkPerFile.Enabled = chkDelInd.Enabled = pdf && mg;
      // A single merged file name is needed only when all drawings are merged into one PDF, not
      // when each drawing file gets its own.
      txtMerge.Enabled = pdf && mg && !chkPerFile.Checked;
    }

    void AreaUi()
    {
      // Area indexes: 0 frame block, 1 reference text, 2 and 3 layer, 4 user windows, and any
      // other index needs nothing picked; OnRegister, OnInfo and RunPlot use the same mapping.
      switch (cbArea.SelectedIndex)
      {
        case 0: btnReg.Text = "도곽 지정…"; btnReg.Enabled = true; break;
        case 1: btnReg.Text = "기준 문자 지정…"; btnReg.Enabled = true; break;
        case 2: btnReg.Text = "도면층 지정…"; btnReg.Enabled = true; break;
        case 3: btnReg.Text = "도면층 지정…"; btnReg.Enabled = true; break;
        case 4: btnReg.Text = "영역 지정…"; btnReg.Enabled = true; break;
        default: btnReg.Text = "지정 불필요"; btnReg.Enabled = false; break;
      }
    }

    void PickDir()
    {
      using (FolderBrowserDialog dlg = new FolderBrowserDialog())
      {
        dlg.Description = "출력 파일을 저장할 폴더를 고르세요.";
        dlg.SelectedPath = txtDir.Text;
        if (dlg.ShowDialog() == DialogResult.OK) txtDir.Text = dlg.SelectedPath;
      }
    }

    void ToggleOptions()
    {
      expanded = !expanded;
      ApplyExpanded();
    }

    void ApplyExpanded()
    {
      foreach (Control c in rightCtrls) c.Visible = expanded;
      btnToggle.Text = expanded ? "세부 설정 접기" : "세부 설정 펼치기";
      // The right-column groups are hidden and the width also shrinks to WCol, which is where that
      // column begins.
      ClientSize = new Size(expanded ? WExp : WCol, HAll);
    }

    // ── 목록 메뉴 추가 항목 ──
    void OnListExtra(string key)
    {
      // The keys are the extra menu item texts of the list view, so each case must match those
      // texts exactly.
      switch (key)
      {
        case "선택 도면만 스타일 적용":
        {
          string st = CurrentStyleName();
          foreach (var it in list.SelectedDrawings) it.Col2 = st;
          list.RefreshRows();
          break;
        }
        case "모든 도면에 스타일 적용":
        {
          string st = CurrentStyleName();
          foreach (var it in list.Drawings) it.Col2 = st;
          list.RefreshRows();
          break;
        }
        case "현재 목록 저장":
        {
          using (SaveFileDialog dlg = new SaveFileDialog())
          {
            dlg.Filter = "도면 목록 (*.ijl)|*.ijl"; dlg.FileName = "도면목록.ijl";
            if (dlg.ShowDialog() != DialogResult.OK) return;
            // Format is one line per drawing, "path|style", in UTF-8; LoadList below reads the
            // same layout.
            File.WriteAllLines(dlg.FileName, list.Drawings.Select(i => i.Path + "|" + i.Col2), Encoding.UTF8);
          }
          break;
        }
        case "저장 목록 열기":
        {
          using (OpenFileDialog dlg = new OpenFileDialog())
          {
            dlg.Filter = "도면 목록 (*.ijl;*.zdl)|*.ijl;*.zdl";
            if (dlg.ShowDialog() != DialogResult.OK) return;
            // The list is replaced, not merged. A line whose first field is not an existing file
            // is skipped; a missing or empty style becomes the current style. Example:
            // "C:\a.dwg|acad.ctb" keeps acad.ctb, while "C:\b.dwg" gets the combo's style.
            list.Drawings.Clear();
            foreach (string line in File.ReadAllLines(dlg.FileName, Encoding.UTF8))
            {
              string[] p = line.Split('|');
              if (p.Length == 0 || !File.Exists(p[0])) continue;
              list.Drawings.Add(new DwgItem { Path = p[0], Col2 = p.Length > 1 && p[1].Length > 0 ? p[1] : CurrentStyleName() });
            }
            list.RefreshRows();
          }
          break;
        }
        case "현재 도면 미리보기":
          // Previews the active drawing without marking frames.
          ShowPreview(Ap.Application.DocumentManager.MdiActiveDocument?.Name, false);
          break;
        case "선택 도면 미리보기":
          ShowPreview(list.SelectedDrawings.FirstOrDefault()?.Path, false);
          break;
        case "선택 도곽 미리보기":
          ShowPreview(list.SelectedDrawings.FirstOrDefault()?.Path, true);
          break;
      }
    }

    // ── 미리보기 ──
    void UpdatePreview()
    {
      // Uses the first selected row, or the first row when none is selected; an empty list gives
      // no preview.
      string p = list.SelectedDrawings.FirstOrDefault()?.Path ?? list.Drawings.FirstOrDefault()?.Path;
      if (p != null) ShowPreview(p, true);
    }

    void ShowPreview(string path, bool frames)
    {
      // The path must exist on disk or already be open in the session.
      if (string.IsNullOrEmpty(path) || (!File.Exists(path) && DwgSession.FindOpen(path) == null)) return;
      try
      {
        // Capture makes the preview use what is on screen; this also saves the state on every
        // preview.
        Capture();
        var job = MakeJob(false);
        using (var src = DwgSession.Open(path, false, false))
        {
          var pages = MplEngine.Analyze(src, job, "");
          // The old bitmap is disposed before it is replaced, so each preview does not leak a GDI
          // image.
          pic.Image?.Dispose();
          // Rendered at twice the box size; Zoom mode scales it down to fit the box.
          pic.Image = Preview.Render(src, pages, frames, pic.Width * 2, pic.Height * 2);
          lblStatus.Text = frames
            ? Path.GetFileName(path) + " : 도곽 " + pages.Count + "개"
            : Path.GetFileName(path);
        }
      }
      catch (Exception ex) { Util.Log("preview: " + ex.Message); lblStatus.Text = "미리보기를 만들지 못했습니다: " + ex.Message; }
    }

    // ── 설정 보관 ──
    void RefreshFavs()
    {
      cbFav.Items.Clear();
      // With no favorites a placeholder is shown; LoadFav returns early when the list is empty, so
      // choosing it does nothing.
      if (state.Favorites.Count == 0) { cbFav.Items.Add("보관한 설정 없음"); cbFav.SelectedIndex = 0; return; }
      foreach (var f in state.Favorites) cbFav.Items.Add(f.Name);
      // No favorite is preselected, so picking one is always a real change that triggers LoadFav.
      cbFav.SelectedIndex = -1;
    }

    void SaveFav()
    {
      string name = txtFavName.Text.Trim();
      if (name.Length == 0) { Ui.Warn("보관할 설정의 이름을 입력해 주세요.", "PELVOVAN PLOT"); return; }
      Capture();
      // A favorite with the same name (exact, case-sensitive match) is replaced, not duplicated.
      state.Favorites.RemoveAll(f => f.Name == name);
      // A copy, so later edits to S do not change the stored favorite.
      state.Favorites.Add(new MplFavorite { Name = name, S = S.Copy() });
      state.Save();
      // Stops the SelectedItem change below from loading the favorite that was just saved.
      loading = true;
      RefreshFavs();
      cbFav.SelectedItem = name;
      loading = false;
    }

    void LoadFav()
    {
      // Skipped while the code itself changes the combo, with no selection, or when only the
      // placeholder is listed.
      if (loading || cbFav.SelectedIndex < 0 || state.Favorites.Count == 0) return;
      var f = state.Favorites.FirstOrDefault(x => x.Name == (cbFav.SelectedItem as string));
      if (f == null) return;
      // LoadFromSettings rebuilds the list from state.LastList, so the current rows are kept here
      // and put back afterwards.
      var keep = list.Drawings.ToList();   // 설정을 불러와도 도면 목록은 그대로 둔다.
      // A copy again, so editing after a load leaves the favorite untouched; S is rebound to the
      // new current settings.
      state.Current = f.S.Copy(); S = state.Current;
      LoadFromSettings();
      list.Drawings = keep;
      list.RefreshRows();
      txtFavName.Text = f.Name;
      // LoadFromSettings clears the combo's selection; it is put back so the delete button finds
      // the loaded favorite.
      loading = true; cbFav.SelectedItem = f.Name; loading = false;
    }

    void DelFav(bool all)
    {
      if (state.Favorites.Count == 0) return;
      // Clearing all asks for confirmation first; deleting the selected one does not, and with no
      // selection nothing matches.
      if (all) { if (!Ui.Ask("보관한 설정을 모두 지울까요?", "PELVOVAN PLOT")) return; state.Favorites.Clear(); }
      else
      {
        string n = cbFav.SelectedItem as string;
        state.Favorites.RemoveAll(f => f.Name == n);
      }
      state.Save(); loading = true; RefreshFavs(); loading = false;
    }

    // ── 영역 지정(등록해도 창은 닫지 않는다) ──
    void OnRegister(object s, EventArgs e)
    {
      // Saves the on-screen settings before the form is hidden or a modal window opens.
      Capture();
      switch (cbArea.SelectedIndex)
      {
        case 0:
          // The frame registration window edits reg directly; afterwards the registry is saved and
          // the preview redrawn.
          using (MplRegForm rf = new MplRegForm(reg, this)) Ui.Show(rf);
          reg.Save();
          UpdatePreview();
          break;
        case 4: PickUserWindows(); break;
        case 1: PickTextArea(); break;
        case 2:
        case 3: PickLayer(); break;
      }
    }

    void PickUserWindows()
    {
      Editor ed = Ap.Application.DocumentManager.MdiActiveDocument.Editor;
      // The form is hidden while the user picks in the drawing and shown again when the delegate
      // returns.
      Ui.WhileHidden<object>(this, delegate
      {
        // Each pick session replaces the earlier windows.
        userWins.Clear();
        for (; ; )
        {
          var p1 = ed.GetPoint(new PromptPointOptions("\n출력 영역의 첫 모서리를 클릭 <끝내려면 Enter>: ") { AllowNone = true });
          // Enter (allowed by AllowNone) or Escape on the first corner ends the loop, keeping the
          // windows made so far.
          if (p1.Status != PromptStatus.OK) break;
          var p2 = ed.GetCorner(new PromptCornerOptions("\n반대쪽 모서리를 클릭: ", p1.Value) { UseDashedLine = true });
          if (p2.Status != PromptStatus.OK) break;
          Matrix3d ucs = ed.CurrentUserCoordinateSystem;
          // Points come in the current UCS and are turned into world coordinates; the two corners
          // may be in any order.
          Point3d a = p1.Value.TransformBy(ucs), b = p2.Value.TransformBy(ucs);
          userWins.Add(new Win { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y });
        }
        return null;
      });
      lblStatus.Text = "직접 지정한 영역 " + userWins.Count + "개";
    }

    void PickTextArea()
    {
      Editor ed = Ap.Application.DocumentManager.MdiActiveDocument.Editor;
      Ui.WhileHidden<object>(this, delegate
      {
        var pr = ed.GetEntity(new PromptEntityOptions("\n기준으로 삼을 문자를 선택하세요: "));
        if (pr.Status != PromptStatus.OK) return null;
        using (var tr = pr.ObjectId.Database.TransactionManager.StartTransaction())
        {
          var ent = (Entity)tr.GetObject(pr.ObjectId, OpenMode.ForRead);
          string txt;
          // Only text objects are accepted; anything else prints a message and changes no setting.
          if (!DwgUtil.TryText(ent, out txt)) { ed.WriteMessage("\n문자 객체가 아닙니다."); return null; }
          // Stored as plain, trimmed text.
          S.AreaText = Util.PlainText(txt).Trim();
          Point3d c = DwgUtil.Center(ent.GeometricExtents);
          var p1 = ed.GetPoint("\n출력 영역의 첫 모서리를 클릭: ");
          if (p1.Status != PromptStatus.OK) return null;
          var p2 = ed.GetCorner("\n반대쪽 모서리를 클릭: ", p1.Value);
          if (p2.Status != PromptStatus.OK) return null;
          Matrix3d ucs = ed.CurrentUserCoordinateSystem;
          Point3d a = p1.Value.TransformBy(ucs), b = p2.Value.TransformBy(ucs);
          // The area is stored relative to the center of the text's extents. Example: center
          // (100,50) and corners (80,40), (180,110) give Dx -20, Dy -10, W 100, H 70.
          S.TextAreaDx = Math.Min(a.X, b.X) - c.X; S.TextAreaDy = Math.Min(a.Y, b.Y) - c.Y;
          S.TextAreaW = Math.Abs(a.X - b.X); S.TextAreaH = Math.Abs(a.Y - b.Y);
        }
        return null;
      });
      lblStatus.Text = "기준 문자 \"" + S.AreaText + "\" 에 맞춘 영역을 지정했습니다.";
    }

    void PickLayer()
    {
      Editor ed = Ap.Application.DocumentManager.MdiActiveDocument.Editor;
      Ui.WhileHidden<object>(this, delegate
      {
        var pr = ed.GetEntity(new PromptEntityOptions("\n기준이 될 도면층의 객체(영역 사각형 또는 뷰포트)를 선택하세요: "));
        if (pr.Status != PromptStatus.OK) return null;
        using (var tr = pr.ObjectId.Database.TransactionManager.StartTransaction())
        {
          var ent = (Entity)tr.GetObject(pr.ObjectId, OpenMode.ForRead);
          // Only the layer name of the picked object is kept.
          S.AreaLayer = ent.Layer;
        }
        return null;
      });
      lblStatus.Text = "도면층 : " + S.AreaLayer;
    }

    // ── 출력 영역 현황 ──
    void OnInfo(object s, EventArgs e)
    {
      StringBuilder sb = new StringBuilder();
      switch (cbArea.SelectedIndex)
      {
        case 0:
          if (reg.Frames.Count == 0) sb.AppendLine("지정된 도곽이 없습니다. [도곽 지정…] 으로 먼저 지정해 주세요.");
          foreach (MplFrameDef f in reg.Frames)
          {
            sb.AppendLine("● 도곽 : " + f.Geom.BlockName + "  (" + f.Geom.KindText + ")");
            // Corners are shown in block coordinates with four decimals.
            sb.AppendLine("   출력 영역(블록 좌표) : (" + Util.Fmt(f.Geom.X1, 4) + ", " + Util.Fmt(f.Geom.Y1, 4)
              + ") ~ (" + Util.Fmt(f.Geom.X2, 4) + ", " + Util.Fmt(f.Geom.Y2, 4) + ")");
            // Shows either the user-built name (front and back parts) or automatic numbering with
            // its digit count.
            sb.AppendLine("   파일 이름 : " + (f.UserFileName
              ? "직접 구성 (" + ModeText(f.Front) + " / " + ModeText(f.Back) + ")"
              : "자동 번호 (" + f.IncDigits + "자리)"));
          }
          break;
        case 4:
          sb.AppendLine("직접 지정한 영역 " + userWins.Count + "개");
          break;
        case 1:
          sb.AppendLine("기준 문자 : \"" + S.AreaText + "\"");
          break;
        case 2:
        case 3:
          sb.AppendLine("도면층 : " + (string.IsNullOrEmpty(S.AreaLayer) ? "(없음)" : S.AreaLayer));
          break;
        default:
          sb.AppendLine(cbArea.SelectedItem + " : 따로 지정할 것이 없습니다.");
          break;
      }
      Ui.Info(sb.ToString(), "출력 영역 현황");
    }

    public static string ModeText(NameSpec n)
    {
      // Tags are joined with TagSep, and a null separator joins them with nothing between.
      switch (n.Mode)
      {
        case "Text": return "지정한 위치의 문자";
        case "FrameAttr": return "도곽 속성값 [" + string.Join(n.TagSep ?? "", n.Tags) + "]";
        case "AttrBlock": return "속성 블록값 [" + string.Join(n.TagSep ?? "", n.Tags) + "]";
        default: return "없음";
      }
    }

    void OnHelp(object s, EventArgs e)
    {
      Ui.Info(
        "다중 출력 [IJPLOT]\n\n" +
        "여러 도면의 도곽을 찾아 한 번에 출력합니다. 파일로 저장할 때는 도곽 안의 문자나 속성값을 읽어 파일 이름으로 쓸 수 있습니다.\n\n" +
        "1) 출력 영역이 '도곽 블록 기준' 일 때 [도곽 지정…] 을 눌러 도곽(블록/외부참조)을 고르고, 출력할 범위의 두 모서리를 클릭합니다.\n" +
        "2) 파일 이름을 직접 구성하려면 앞부분(도면 이름)과 뒷부분(도면 번호)을 읽을 위치를 지정합니다.\n" +
        "3) 프린터, 용지, 플롯 스타일을 고르고 [모든 도곽 출력] 또는 [선택 도곽만 출력] 을 누릅니다.\n\n" +
        "도곽마다 크기·회전이 달라도, 한 파일에 서로 다른 도곽이 섞여 있어도 용지에 맞춰 출력됩니다.",
        "다중 출력 사용법");
    }

    // ── 출력 ──
    MplJob MakeJob(bool onlySelected)
    {
      // Settings are copied and each list row is copied into a new DwgItem, so the job is separate
      // from the form; the registry is the same shared object.
      MplJob job = new MplJob { S = S.Copy(), Reg = reg };
      foreach (var it in list.Drawings) job.Files.Add(new DwgItem { Path = it.Path, Col2 = it.Col2 });
      job.UserWindows = userWins.ToList();
      return job;
    }

    void RunPlot(bool onlySelected)
    {
      Capture();
      // PDF 를 만들 수 있는 전용 인쇄기가 아닌 프린터로 파일 저장 — PDF(.pdf) 로 보이지만
      // 실체는 프린터 전용 출력 데이터라 PDF 뷰어에서 열리지 않습니다. DWG To PDF 로 바꿉니다.
      if (S.ToFile && string.Equals(MplEngine.Extension(S), ".pdf", StringComparison.OrdinalIgnoreCase)
        && !MplEngine.IsNativePdf(S.Printer))
      {
        // Switching is only offered when DWG To PDF.pc3 is in the printer list; otherwise the run
        // stops with a warning.
        int pdf = cbPrinter.Items.IndexOf("DWG To PDF.pc3");
        if (pdf < 0)
        {
          Ui.Warn("프린터 '" + S.Printer + "' 로 파일 저장을 하면 PDF 가 아닌 프린터 전용 데이터가 만들어져 PDF 뷰어에서 열리지 않습니다.\n"
            + "'DWG To PDF.pc3' 또는 'AutoCAD PDF (General Documentation).pc3' 를 선택해 주세요.", "다중 출력");
          return;
        }
        if (!Ui.Ask("프린터 '" + S.Printer + "' 로 파일 저장을 하면 PDF 가 아닌 프린터 전용 데이터가 만들어져\n"
          + "PDF 뷰어(알PDF 등)에서 열리지 않습니다.\n\n"
          + "'DWG To PDF.pc3' 로 바꿔서 출력할까요?", "PELVOVAN PLOT")) return;
        // Changing the printer refills papers and file options through its handler; the second
        // Capture then stores the new device and paper.
        cbPrinter.SelectedIndex = pdf; Capture();
      }
      MplJob job = MakeJob(onlySelected);
      // Checks run in order and each failure stops the run: no frames registered, no user windows,
      // zero-size frames, no drawings, no output folder, no merge name.
      if (S.Area == 0 && reg.Frames.Count == 0)
      { Ui.Warn("지정된 도곽이 없습니다.\n먼저 [도곽 지정…] 으로 도곽을 지정해 주세요.", "PELVOVAN PLOT"); return; }
      if (S.Area == 4 && userWins.Count == 0)
      { Ui.Warn("직접 지정한 영역이 없습니다. [영역 지정…] 을 눌러 출력할 영역을 지정해 주세요.", "PELVOVAN PLOT"); return; }
      if (S.Area == 0)
      {
        // A frame whose area is narrower or shorter than 1e-6 is rejected, except frames whose
        // Kind is "Attr".
        bool bad = reg.Frames.Any(f => f.Geom.Kind != "Attr"
          && (Math.Abs(f.Geom.X2 - f.Geom.X1) < 1e-6 || Math.Abs(f.Geom.Y2 - f.Geom.Y1) < 1e-6));
        if (bad)
        { Ui.Warn("지정한 도곽의 출력 영역이 올바르지 않습니다(넓이가 0).\n[도곽 지정…] 에서 도곽의 서로 다른 두 모서리를 다시 지정해 주세요.", "다중 출력"); return; }
      }
      if (onlySelected)
      {
        // Selected-only mode: the user picks block references (INSERT) in the active drawing, and
        // their handles as strings limit the job to those frames.
        var doc = Ap.Application.DocumentManager.MdiActiveDocument;
        var sel = new HashSet<string>();
        Ui.WhileHidden<object>(this, delegate
        {
          var pso = new PromptSelectionOptions { MessageForAdding = "\n출력할 도곽을 선택하세요: " };
          var sr = doc.Editor.GetSelection(pso, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") }));
          if (sr.Status == PromptStatus.OK) foreach (var id in sr.Value.GetObjectIds()) sel.Add(id.Handle.ToString());
          return null;
        });
        // An empty or cancelled selection ends the run without a message.
        if (sel.Count == 0) return;
        job.OnlySelected = true; job.SelectedHandles = sel;
        job.Files = new List<DwgItem> { new DwgItem { Path = doc.Name, Col2 = CurrentStyleName() } };
        var cur = list.Drawings.FirstOrDefault(i => DwgSession.SamePath(i.Path, doc.Name));
        // If the active drawing is also a list row, its row style is used instead of the combo's.
        if (cur != null) job.Files[0].Col2 = cur.Col2;
      }
      if (job.Files.Count == 0) { Ui.Warn("출력할 도면이 목록에 없습니다.", "PELVOVAN PLOT"); return; }
      if (S.ToFile && !S.SaveInDwgFolder && string.IsNullOrWhiteSpace(S.OutDir))
      { Ui.Warn("저장할 폴더를 지정하거나 [도면과 같은 폴더에 저장] 을 선택해 주세요.", "PELVOVAN PLOT"); return; }
      if (S.ToFile && S.PdfMerge && MplEngine.IsPdf(S) && !S.MergePerFile && string.IsNullOrWhiteSpace(S.MergeName))
      { Ui.Info("합친 PDF 의 파일 이름을 입력해 주세요.", "다중 출력"); return; }

      Editor ed = Ap.Application.DocumentManager.MdiActiveDocument.Editor;
      bool cancel = false;
      job.Cancelled = () => cancel;
      // Progress goes to the command line, and DoEvents lets the form repaint during a long plot;
      // Status shows engine messages in the status label.
      job.PageStart = (k, n) => { ed.WriteMessage("\n" + n + "개 도곽 중 " + k + "번째 출력 중.."); System.Windows.Forms.Application.DoEvents(); };
      job.Status = t => { lblStatus.Text = t; };
      // The form is disabled during the run and enabled again in finally; an exception is logged
      // and also listed as an error.
      Enabled = false;
      try { MplEngine.Run(job); }
      catch (Exception ex) { Util.Log("plot: " + ex); job.Errors.Add(ex.Message); }
      finally { Enabled = true; }
      ed.WriteMessage("\n");
      if (job.Errors.Count > 0)
      {
        // 확인할 내용이 있으면 창을 닫지 않는다.
        StringBuilder sb = new StringBuilder("다음 내용을 확인해 주세요.\n");
        // At most twelve errors are listed, and the form stays open so the settings can be
        // corrected.
        foreach (string er in job.Errors.Take(12)) sb.AppendLine(" · " + er);
        Ui.Warn(sb.ToString(), "다중 출력");
        lblStatus.Text = "확인할 내용이 있습니다.";
        return;
      }
      // Captured again after a clean run, then the form closes.
      Capture();
      Close();
    }

    // ══════ UI 구성 ══════
    void Build()
    {
      // All controls are placed at fixed pixel positions; the left column holds the preview,
      // style, scale, offset and space groups.
      pic = new PictureBox
      {
        Left = 12, Top = 8, Width = 252, Height = 198, BackColor = Color.Black,
        SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle
      };
      Controls.Add(pic);

      // ── 좌열 ──
      var gStyle = Ui.Grp(this, "플롯 스타일", 12, 214, 252, 88);
      cbStyle = Ui.Cmb(gStyle, 10, 24, 232);
      // Rows are restyled only for a user's change, not during loading or a list rebuild.
      cbStyle.SelectedIndexChanged += delegate { if (!loading && !styleFill) OnStyleChanged(); };
      // Toggling STB rebuilds the style list, keeping the current choice when it is still listed.
      chkStb = Ui.Chk(gStyle, "STB 숨기기", 10, 56, 0, true, delegate { if (!loading) FillStyles(); });
      Ui.Btn(gStyle, "ctb 가져오기…", 122, 52, 120, 26, delegate { OnAddCtb(); });

      gScale = Ui.Grp(this, "출력 배율", 12, 310, 252, 112);
      chkFit = Ui.Chk(gScale, "용지 크기에 맞추기", 10, 22, 0, false, delegate { ScaleUi(); });
      chkAuto = Ui.Chk(gScale, "배율 자동 계산", 10, 46, 0, true, delegate { ScaleUi(); });
      Label lS = Ui.Lbl(gScale, "배율 1 :", 22, 78, 0, 17);
      txtScale = Ui.Txt(gScale, Ui.After(lS), 74, 90, "1");
      cbScaleMode = Ui.Cmb(gScale, Ui.After(txtScale, 6), 74, 74, new[] { "비율", "고정" }, 1);
      cbScaleMode.Visible = false;   // 비율/고정 배율 방식은 쓰지 않으려고 숨김
      // Typing a scale, or changing its mode, clears both automatic scaling options.
      txtScale.TextChanged += delegate { if (!loading) ManualScale(); };
      cbScaleMode.SelectedIndexChanged += delegate { if (!loading) ManualScale(); };
      gGap = Ui.Grp(this, "출력 위치", 12, 430, 252, 78);
      Ui.Lbl(gGap, "X 이동", 10, 30, 46, 17);
      txtX = Ui.Txt(gGap, 60, 26, 64, "0");
      Ui.Lbl(gGap, "Y 이동", 10, 54, 46, 17);
      txtY = Ui.Txt(gGap, 60, 50, 64, "0");
      chkCenter = Ui.Chk(gGap, "용지 가운데", 138, 28, 0, true, delegate { ScaleUi(); });

      Section gW = Ui.Grp(this, "출력할 공간", 12, 516, 252, 54);
      cbTarget = Ui.Cmb(gW, 10, 24, 232, MplEngine.TargetItems);

      // ── 가운데 열 ──
      Section gDev = Ui.Grp(this, "출력 장치", 276, 8, 396, 84);
      Ui.Lbl(gDev, "프린터", 12, 28, 44, 17);
      cbPrinter = Ui.Cmb(gDev, 62, 24, 322);
      Ui.Lbl(gDev, "용지", 12, 54, 44, 17);
      cbPaper = Ui.Cmb(gDev, 62, 50, 322);
      // 프린터가 바뀌면 용지 종류를 자동으로 다시 채워 목록을 갱신합니다.
      cbPrinter.SelectedIndexChanged += delegate { if (!loading) { FillPapers(); FileUi(); } };

      Section gList = Ui.Grp(this, "대상 도면", 276, 100, 396, 402);
      Ui.Lbl(gList, "끌어다 놓거나 우클릭으로 도면 추가 · 스타일 적용", 10, 24, 376, 17, true);
      list = new DwgListView("플롯 스타일", ListMenuKind.Mpl) { Left = 10, Top = 46, Width = 376, Height = 274 };
      gList.Controls.Add(list);
      // The count label follows every change to the list.
      list.ListChanged += delegate { lblCount.Text = list.CountText; };
      list.ExtraAction += OnListExtra;
      list.SelectedIndexChanged += delegate { txtSelPath.Text = list.SelectedDrawings.FirstOrDefault()?.Path ?? ""; };
      lblCount = Ui.Lbl(gList, "", 10, 332, 100, 17, true);
      Label lP = Ui.Lbl(gList, "경로 :", 112, 332);
      // The width fills the group up to a 10-pixel right margin.
      txtSelPath = Ui.Txt(gList, Ui.After(lP, 6), 328, 396 - Ui.After(lP, 6) - 10, "", true);
      lblStatus = Ui.Lbl(gList, "", 10, 358, 376, 34, true);

      Section gArea = Ui.Grp(this, "출력 영역", 276, 510, 396, 60);
      cbArea = Ui.Cmb(gArea, 10, 24, 150, MplEngine.AreaItems);
      cbArea.DropDownWidth = 200;   // "도곽(문자 기준)" 처럼 항목이 긴 줄이 옆 칸에 덮이지 않게
      btnInfo = Ui.Btn(gArea, "현황", 326, 22, 60, 26, OnInfo);
      // The register button fills the space between the area combo and the info button, with
      // 6-pixel gaps.
      btnReg = Ui.Btn(gArea, "도곽 지정…", Ui.After(cbArea, 6), 22,
        btnInfo.Left - 6 - Ui.After(cbArea, 6), 26, OnRegister);
      cbArea.SelectedIndexChanged += delegate { AreaUi(); };

      BuildRight();

      // 프레임 아래 단추들
      var fr = Ui.Frame(this, "다중 출력", WExp, HContent,
        Ui.Fb("세부 설정 접기", delegate { ToggleOptions(); }, false, false),
        Ui.Fb("사용법", OnHelp),
        Ui.Fb("닫기", delegate { Capture(); Close(); }),
        Ui.Fb("선택 도곽만 출력", delegate { RunPlot(true); }),
        Ui.Fb("모든 도곽 출력", delegate { RunPlot(false); }, true, true));
      // Keeps references to the five frame buttons returned above.
      btnToggle = fr[0]; btnHelp = fr[1]; btnClose = fr[2]; btnSel = fr[3]; btnAll = fr[4];
      // 단추 글자가 정해둔 폭보다 길면 줄임표(…)로 줄어들고, 버튼을 늘려도 같이
      // 늘지 않습니다. 가로로 차지하는 폭을 늘려 글자를 가운데에 둡니다.
      btnToggle.Width = Math.Max(btnToggle.Width, Ui.TextW("세부 설정 펼치기") + 32);
    }

    void BuildRight()
    {
      // Every right-column group starts at X = WCol (the last column at WCol + 202) and is added
      // to rightCtrls, so folding hides it.
      Section g1 = Ui.Grp(this, "읽는 순서", WCol, 8, 398, 100);
      rightCtrls.Add(g1);
      Label l1 = Ui.Lbl(g1, "진행 방향", 10, 28);
      // Creates the first four order radios; the fifth, for drawing-number order, is made on the
      // next line.
      Parts.OrderRadios(g1, Ui.After(l1, 8), 26, rbOrder, 0);
      rbOrder[4] = Ui.Rad(g1, "도면 번호 순서대로", Ui.After(l1, 8), 52, 0, false, null);
      Label l2 = Ui.Lbl(g1, "기준점", 10, 78);
      cbSortBasis = Ui.Cmb(g1, Ui.After(l2, 6), 74, 140, Parts.BasisItems);
      Label l3 = Ui.Lbl(g1, "허용 오차", Ui.After(cbSortBasis, 12), 78);
      txtTol = Ui.Txt(g1, Ui.After(l3, 6), 75, 48, "10");

      Section g2 = Ui.Grp(this, "파일로 저장", WCol, 116, 398, 124);
      rightCtrls.Add(g2);
      chkToFile = Ui.Chk(g2, "파일로 저장", 10, 22, 0, true, delegate { FileUi(); });
      chkExt = Ui.Chk(g2, "확장자 지정 :", Ui.After(chkToFile, 8), 22, 0, false, delegate { FileUi(); });
      txtExt = Ui.Txt(g2, Ui.After(chkExt, 6), 21, 80, "자동");
      chkInDwg = Ui.Chk(g2, "도면과 같은 폴더에 저장", 10, 46, 0, true, delegate { FileUi(); });
      btnPath = Ui.Btn(g2, "폴더…", 10, 70, 56, 24, delegate { PickDir(); });
      txtDir = Ui.Txt(g2, Ui.After(btnPath, 6), 71, 398 - Ui.After(btnPath, 6) - 10, "");
      Label l5 = Ui.Lbl(g2, "같은 이름이 있으면 :", 10, 100);
      cbExists = Ui.Cmb(g2, Ui.After(l5, 6), 96, 170, new[] { "덮어쓰기", "번호를 붙여 저장", "저장할 때마다 묻기" });

      Section g3 = Ui.Grp(this, "PDF 합치기", WCol, 248, 398, 72);
      rightCtrls.Add(g3);
      chkPdf = Ui.Chk(g3, "한 PDF 로 합치기", 10, 22, 0, false, delegate { FileUi(); });
      chkPerFile = Ui.Chk(g3, "도면 파일마다", Ui.After(chkPdf, 8), 22, 0, false, delegate { FileUi(); });
      chkDelInd = Ui.Chk(g3, "합친 뒤 낱장 PDF 삭제", Ui.After(chkPerFile, 8), 22);
      lblMerge = Ui.Lbl(g3, "합친 파일 이름 :", 10, 48);
      txtMerge = Ui.Txt(g3, Ui.After(lblMerge, 6), 45, 220, "");

      Section g4 = Ui.Grp(this, "음영 처리", WCol, 328, 196, 62);
      rightCtrls.Add(g4);
      chkShade = Ui.Chk(g4, "음영", 10, 26, 0, false, delegate { cbShade.Enabled = chkShade.Checked; });
      cbShade = Ui.Cmb(g4, Ui.After(chkShade, 4), 24, 126, new[] { "화면 그대로", "와이어프레임", "은선 제거" });
      cbShade.Enabled = false;
      chkFrameOff = Ui.Chk(g4, "프레임 숨기기", 10, 54, 0, false);
      chkFrameOff.Visible = false;   // 프레임 숨기기 기능은 쓰지 않으려고 숨김

      Section g5 = Ui.Grp(this, "도면 방향", WCol, 398, 196, 114);
      rightCtrls.Add(g5);
      Label l7 = Ui.Lbl(g5, "방향", 10, 38);
      cbOrient = Ui.Cmb(g5, Ui.After(l7, 8), 34, 80, new[] { "자동", "가로", "세로" });
      chkMirror = Ui.Chk(g5, "180° 돌려서 출력", 10, 72, 0, false);

      Section g6 = Ui.Grp(this, "출력 옵션", WCol + 202, 328, 196, 184);
      rightCtrls.Add(g6);
      chkNoLw = Ui.Chk(g6, "선 굵기 무시", 10, 22);
      chkTrans = Ui.Chk(g6, "투명도 반영", 10, 44);
      Label l8 = Ui.Lbl(g6, "출력 매수", 10, 72);
      numCopies = Ui.Num(g6, Ui.After(l8, 6), 68, 52, 1, 1, 999);
      chkCollate = Ui.Chk(g6, "부 단위로 묶기", 10, 96);
      chkReverse = Ui.Chk(g6, "출력 순서 거꾸로", 10, 118);
      chkScaleLw = Ui.Chk(g6, "배치 선 굵기에 배율 적용", 10, 140);
      chkModelTop = Ui.Chk(g6, "모형 공간을 맨 위로", 10, 162);

      Section g7 = Ui.Grp(this, "설정 보관", WCol, 520, 398, 50);
      rightCtrls.Add(g7);
      Label l9 = Ui.Lbl(g7, "이름", 10, 26);
      txtFavName = Ui.Txt(g7, Ui.After(l9, 6), 22, 116, "");
      // Icon kind 0 saves, 1 deletes the selected favorite and 2 deletes all of them.
      Button bsave = IconBtn(g7, Ui.After(txtFavName, 6), 21, 0, delegate { SaveFav(); });
      cbFav = Ui.Cmb(g7, Ui.After(bsave, 8), 22, 124, new string[0]);
      // Choosing a favorite loads it straight away, unless loading is set.
      cbFav.SelectedIndexChanged += delegate { LoadFav(); };
      Button bdel = IconBtn(g7, Ui.After(cbFav, 8), 21, 1, delegate { DelFav(false); });
      IconBtn(g7, Ui.After(bdel, 4), 21, 2, delegate { DelFav(true); });
    }

    /// <summary>종이 모양과 화살표로 만든 작은 아이콘 단추.</summary>
    Button IconBtn(Control p, int x, int y, int kind, EventHandler click)
    {
      TButton b = new TButton { Left = x, Top = y, Width = 26, Height = 24, Image = ToolIcon(kind) };
      b.Click += click;
      p.Controls.Add(b);
      return b;
    }

    static Image ToolIcon(int kind)
    {
      // A 16×16 transparent bitmap with navy strokes; the caller keeps the returned image.
      Bitmap bmp = new Bitmap(16, 16);
      using (Graphics g = Graphics.FromImage(bmp))
      {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        using (Pen p = new Pen(Ui.Navy, 1.4f))
        {
          if (kind == 0) { g.DrawRectangle(p, 2, 2, 12, 12); g.FillRectangle(Brushes.DimGray, 5, 2, 6, 4); g.DrawRectangle(p, 4, 9, 8, 5); }   // 보관(저장)
          else if (kind == 1) { g.DrawLine(p, 3, 3, 13, 13); g.DrawLine(p, 13, 3, 3, 13); }   // 목록에서 지우기
          else { g.DrawRectangle(p, 4, 5, 8, 9); g.DrawLine(p, 2, 5, 14, 5); g.DrawLine(p, 6, 2, 10, 2); g.DrawLine(p, 6, 7, 6, 12); g.DrawLine(p, 10, 7, 10, 12); }   // 모두 지우기
        }
      }
      return bmp;
    }

    /// <summary>진행 방향 단추에 놓을 2×2 번호 칸(왼쪽 위부터 순서대로).</summary>
    internal static Image OrderIcon(int k)
    {
      // 순서대로 올 칸에 번호를 적는다. 1 인 칸을 강조한다.
      int[] seq;
      // seq gives the number drawn in each cell, in the order top-left, top-right, bottom-left,
      // bottom-right. Example k=1 [2,4,1,3]: start bottom-left, go up, then the right column
      // bottom to top. k=2 runs down columns, and any k above 2 runs rows from the bottom.
      switch (k)
      {
        case 0: seq = new[] { 1, 2, 3, 4 }; break;
        case 1: seq = new[] { 2, 4, 1, 3 }; break;
        case 2: seq = new[] { 1, 3, 2, 4 }; break;
        default: seq = new[] { 3, 4, 1, 2 }; break;
      }
      Bitmap bmp = new Bitmap(36, 24);
      using (Graphics g = Graphics.FromImage(bmp))
      {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(Color.Transparent);
        using (Font f = new Font(Ui.F.FontFamily, 9f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (Pen p = new Pen(Color.FromArgb(154, 166, 200)))
        using (StringFormat sf = new StringFormat
        {
          Alignment = StringAlignment.Center,
          LineAlignment = StringAlignment.Center
        })
        {
          for (int i = 0; i < 4; i++)
          {
            // i%2 picks the column and i/2 the row; 16×10 cells at an 18×12 pitch fit the 36×24
            // bitmap, so i=3 lands at (19,13).
            Rectangle rc = new Rectangle(1 + (i % 2) * 18, 1 + (i / 2) * 12, 16, 10);
            using (GraphicsPath gp = Ui.RoundRect(rc, 2))
            {
              // The cell numbered 1 is filled amber to mark the start.
              using (SolidBrush sb = new SolidBrush(seq[i] == 1 ? Ui.Amber : Color.FromArgb(230, 234, 246)))
                g.FillPath(sb, gp);
              g.DrawPath(p, gp);
            }
            // The text rectangle is one pixel taller than the cell, which nudges the number down
            // slightly.
            g.DrawString(seq[i].ToString(), f, Brushes.Black,
              new RectangleF(rc.X, rc.Y, rc.Width, rc.Height + 1), sf);
          }
        }
      }
      return bmp;
    }
  }
}
