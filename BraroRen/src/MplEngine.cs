/*
 * Finds what to plot in each drawing of a job and drives the host plot engine to send it to a
 * device or to files. Run opens each drawing as a session and calls Analyze, which collects frame
 * rectangles per space through FramesInSpace, names and orders them, and returns PageSpec entries.
 * PlotFile plots one drawing's pages; PlotAllMerged plots pages gathered from every drawing into
 * one file. Both use PrepareViews before DoPlot and CleanupViews after it. DoPlot builds one
 * PlotSettings per page with MakeSettings. The working database, the current layout and the
 * per-thread style warning are shared state that DoPlot switches or clears page by page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BraroRen
{
    /// <summary>
    /// 플롯 엔진. 도면에서 출력 대상(=Page)을 정하고,
    /// PlotEngine 으로 페이지별 또는 합쳐서 출력한다.
    /// </summary>
    public static class MplEngine
    {
        /// <summary>
        /// Per-thread slot that MakeSettings fills when a plot style fails or is replaced. DoPlot
        /// clears it before each page and moves any text into job.Errors, so a warning belongs only
        /// to the page that raised it.
        /// </summary>
        [ThreadStatic] static string styleWarn;

        // ============================= 분석 =============================

        /// <summary>한 파일에서 출력할 페이지 목록을 만든다.</summary>
        public static List<PageSpec> Analyze(DwgSession sess, MplJob job, string style)
        {
            // Opens one transaction for the whole analysis. Frames, text lookups and name
            // evaluation all read objects through it, and it is committed only after every page
            // has been named.
            MplSettings S = job.S;
            List<PageSpec> pages = new List<PageSpec>();
            Database db = sess.Db;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var spaces = sess.Spaces(tr);
                List<DwgSession.SpaceInfo> targets = new List<DwgSession.SpaceInfo>();
                // The Target values follow TargetItems: 1 keeps model space, 2 keeps every layout,
                // 3 keeps both, and any other value means the space being viewed now.
                switch (S.Target)
                {
                    case 1: targets = spaces.Where(x => x.IsModel).ToList(); break;
                    case 2: targets = spaces.Where(x => !x.IsModel).ToList(); break;
                    case 3: targets = spaces.ToList(); break;
                    default:
                        // 현재 보는 공간
                        bool inModel = true;
                        ObjectId cur = ObjectId.Null;
                        // If reading TileMode or CurrentSpaceId throws, inModel stays true, so the
                        // current-space case falls back to model space.
                        try { inModel = db.TileMode; cur = db.CurrentSpaceId; } catch (Exception ex) { Util.Log("CurrentSpace: " + ex.Message); }
                        if (inModel) targets = spaces.Where(x => x.IsModel).ToList();
                        else targets = spaces.Where(x => x.BtrId == cur).ToList();
                        // A paper space whose block id matches no listed space would leave nothing
                        // to plot, so model space is used instead.
                        if (targets.Count == 0) targets = spaces.Where(x => x.IsModel).ToList();
                        break;
                }
                // Counts across all target spaces rather than per space, so Seq and frame Index
                // run on without restarting. For example, 3 frames in model and 2 in a layout get
                // 1 to 5.
                int order = 0;
                foreach (var sp in targets)
                {
                    List<FrameInst> frames;
                    TextIndex ti = null;
                    try
                    {
                        // If collecting frames or building the text index throws, only this space
                        // is skipped and a message is added to job.Errors. The other spaces of the
                        // drawing are still analyzed.
                        frames = FramesInSpace(tr, sess, sp, job);
                        // 화면에서 고른 도곽만 출력: 활성 도면이면 고른 객체의 핸들과 맞는 것만 남김
                        if (job.OnlySelected && job.SelectedHandles != null
                            && sess.Doc != null && sess.Doc == Application.DocumentManager.MdiActiveDocument)
                            frames = frames.Where(f => job.SelectedHandles.Contains(f.RefId.Handle.ToString())).ToList();
                        // The text index is built only when Area is 0 (frame blocks), because only
                        // those frames carry an MplFrameDef whose name rules read text near the
                        // frame.
                        ti = S.Area == 0 ? TextIndex.Build(tr, sp.BtrId) : null;
                    }
                    catch (Exception ex) { Util.Log("analyze space '" + sp.Name + "' " + sess.Path + ": " + ex); job.Errors.Add(sess.FileName + " : '" + sp.Name + "' 공간은 건너뜀 (" + ex.Message + ")"); continue; }
                    foreach (var f in frames)
                        if (f.Tag is MplFrameDef fd) EvalNames(tr, ti, sp.BtrId, f, fd);
                    List<FrameInst> ordered;
                    // Order 4 sorts by the evaluated page number using a natural string
                    // comparison, so "2" comes before "10". Ties keep their collection order
                    // through Index. Other Order values go to Frames.Sort with the basis and
                    // tolerance settings.
                    if (S.Order == 4) ordered = frames.OrderBy(f => f.No, Comparer<string>.Create(Util.NaturalCompare)).ThenBy(f => f.Index).ToList();
                    else ordered = Frames.Sort(frames, S.Order, S.Basis, S.Tol);

                    foreach (var fr in ordered)
                    {
                        order++;
                        // Overwrites Index with the final running position, so after this loop
                        // Index and Seq agree for every frame.
                        fr.Index = order;
                        PageSpec pg = new PageSpec
                        {
                            Sess = sess, DwgPath = sess.Path, Space = sp.Name, IsModel = sp.IsModel,
                            LayoutId = sp.LayoutId,
                            Frame = fr, Seq = order,
                            Win = new Extents2d(fr.MinX, fr.MinY, fr.MaxX, fr.MaxY),
                            W = fr.W, H = fr.H, Rotated = fr.Rotated,
                            // 뷰 회전 = 도곽 회전의 반대
                            Twist = -fr.RotDeg * Math.PI / 180.0,
                            Style = style, No = fr.No
                        };
                        // Twist is the negative of the frame angle in radians. For example, a
                        // frame rotated by 30 degrees gives Twist = -0.5236, which PrepareViews
                        // later uses as the view twist.
                        pages.Add(pg);
                    }
                }

                // 페이지 이름: 도곽에서 파일 이름을 따기로 했으면 그 글자를,
                // 아니면 도면 이름 + 페이지 번호.
                string baseName = sess.BaseName;
                // Runs after all spaces are done, so the sequence number used for fallback names
                // is the position over the whole drawing.
                foreach (var p in pages)
                {
                    var def = p.Frame?.Tag as MplFrameDef;
                    string oname = null;
                    // A frame name made only of whitespace, or one that SafeFileName reduces to
                    // empty, drops through to the generated name.
                    if (def != null && def.UserFileName && !string.IsNullOrWhiteSpace(p.Frame.Name))
                        oname = Util.SafeFileName(p.Frame.Name);
                    // The pad width comes from the frame definition's IncDigits, with at least 1,
                    // or 3 when the page has no definition. Page 7 of a drawing with base name "A"
                    // is therefore "A_" followed by 7 padded to that width.
                    if (string.IsNullOrEmpty(oname)) oname = baseName + "_" + Util.Pad(p.Seq, def != null ? Math.Max(1, def.IncDigits) : 3);
                    p.Name = oname;
                }

                // Reversal comes after naming, so each page keeps the name and Seq from forward
                // order and only the plot order changes.
                if (S.Reverse) pages.Reverse();
                tr.Commit();
            }
            return pages;
        }

        // 도곽의 앞/뒤 번호 규칙으로 페이지 번호와 파일 이름을 계산한다.
        static void EvalNames(Transaction tr, TextIndex ti, ObjectId btr, FrameInst f, MplFrameDef d)
        {
            // Both rules are evaluated against the same frame and text index. The front result is
            // used only as part of the file name, while the back result becomes the page number.
            string no = NameEval.Eval(tr, ti, btr, f, d.Front);
            string bk = NameEval.Eval(tr, ti, btr, f, d.Back);
            f.No = bk;
            StringBuilder sb = new StringBuilder();
            // With front header "A-", front value "101", footer "-" and back value "03", Name
            // becomes "A-101-03" and No becomes "03". When the front rule is not set, Name is just
            // "03".
            if (d.Front.IsSet) sb.Append(d.Front.Header).Append(no).Append(d.Front.Footer);
            sb.Append(bk);
            f.Name = sb.ToString();
        }

        /// <summary>한 공간에서 출력 대상 도형을 모은다.</summary>
        public static List<FrameInst> FramesInSpace(Transaction tr, DwgSession sess, DwgSession.SpaceInfo sp, MplJob job)
        {
            MplSettings S = job.S;
            List<FrameInst> frames = new List<FrameInst>();
            // The Area codes follow AreaItems. Any code not listed here returns an empty list,
            // which Run reports as a drawing with nothing to plot.
            switch (S.Area)
            {
                case 0: // 도곽 블록
                    // Every registered frame definition is searched separately. One block
                    // reference could appear twice if two definitions match it, and each copy is
                    // tagged with the definition that found it.
                    foreach (var fd in job.Reg.Frames)
                    {
                        var found = Frames.Collect(tr, sp.BtrId, sp.Name, sp.IsModel, fd.Geom);
                        foreach (var f in found) { f.Tag = fd; frames.Add(f); }
                    }
                    break;
                case 4: // 사용자 지정 영역
                    // The same user-drawn windows are applied to every space of every drawing.
                    // They are not tied to the space where they were picked.
                    foreach (var w in job.UserWindows)
                        frames.Add(WindowFrame(sp, w.X1, w.Y1, w.X2, w.Y2));
                    break;
                case 5: // 자동 감지
                    frames.AddRange(AutoRects.Find(tr, sp, null, false));
                    break;
                case 6: // 도면 한계(LIMITS) — 모형 공간만
                    {
                        Database ldb = sess.Db;
                        // Limits exist only for model space, so this mode yields nothing in
                        // layouts.
                        if (sp.IsModel)
                            frames.Add(WindowFrame(sp, ldb.Limmin.X, ldb.Limmin.Y, ldb.Limmax.X, ldb.Limmax.Y));
                    }
                    break;
                case 2: // 도면층 영역
                    frames.AddRange(AutoRects.Find(tr, sp, S.AreaLayer, true));
                    break;
                case 3: // 도면층 뷰포트
                    frames.AddRange(AutoRects.Viewports(tr, sp, S.AreaLayer));
                    break;
                case 1: // 기준 문자 영역
                    frames.AddRange(AutoRects.ByText(tr, sp, S));
                    break;
            }
            return frames;
        }

        /// <summary>사용자가 지정한 사각 영역을 페이지로 만든다.</summary>
        public static FrameInst WindowFrame(DwgSession.SpaceInfo sp, double x1, double y1, double x2, double y2)
        {
            // Corners may be given in any order. For example, (10,50) and (0,0) become min (0,0)
            // and max (10,50), giving W 10 and H 50 with zero rotation.
            double minX = Math.Min(x1, x2), maxX = Math.Max(x1, x2), minY = Math.Min(y1, y2), maxY = Math.Max(y1, y2);
            return new FrameInst
            {
                Space = sp.Name, IsModel = sp.IsModel, X = Matrix3d.Identity,
                P1 = new Point3d(minX, minY, 0), P2 = new Point3d(maxX, minY, 0), P3 = new Point3d(maxX, maxY, 0), P4 = new Point3d(minX, maxY, 0),
                MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY,
                RotDeg = 0, W = maxX - minX, H = maxY - minY, Ins = new Point3d(minX, minY, 0),
                Geom = new FrameGeom { X1 = minX, X2 = maxX, Y1 = minY, Y2 = maxY }
            };
        }

        // ============================= 플롯 설정 =============================

        /// <summary>페이지 하나에 대한 PlotSettings 를 만든다. 배치(Layout)의 기본 설정에서 출발한다.</summary>
        public static PlotSettings MakeSettings(PageSpec pg, MplSettings S, Transaction tr)
        {
            Layout lay = (Layout)tr.GetObject(pg.LayoutId, OpenMode.ForRead);
            // Starts from a copy of the layout's own settings, so any value not overridden below
            // keeps the layout's value.
            PlotSettings ps = new PlotSettings(lay.ModelType);
            ps.CopyFrom(lay);
            PlotSettingsValidator psv = PlotSettingsValidator.Current;

            psv.SetPlotConfigurationName(ps, S.Printer, null);
            // The device lists are refreshed after the device change so that the media name set
            // next is checked against the new device's paper list.
            psv.RefreshLists(ps);

            if (!string.IsNullOrEmpty(S.Paper))
            {
                // If the media name is not accepted, the failure is only logged and the paper
                // copied from the layout (or the device default) stays in effect.
                try { psv.SetCanonicalMediaName(ps, S.Paper); }
                catch (Exception ex) { Util.Log("paper: " + ex.Message); }
            }
            psv.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);

            // 용지 방향 — 도곽 방향에 맞추거나 고정
            bool paperWider = ps.PlotPaperSize.X >= ps.PlotPaperSize.Y;
            bool wantLandscape;
            if (S.Orient == 1) wantLandscape = true;
            else if (S.Orient == 2) wantLandscape = false;
            else wantLandscape = pg.W >= pg.H;

            // Rotation is needed only when the paper's long side and the wanted orientation
            // disagree. On 297x210 paper, a 420x297 frame gives 0 degrees and a 210x297 frame
            // gives 90 degrees. Mirror then turns 0 into 180 and 90 into 270.
            PlotRotation rot = (paperWider == wantLandscape) ? PlotRotation.Degrees000 : PlotRotation.Degrees090;
            if (S.Mirror) rot = (rot == PlotRotation.Degrees000) ? PlotRotation.Degrees180 : PlotRotation.Degrees270;
            psv.SetPlotRotation(ps, rot);

            // 출력 범위
            if (pg.ViewName != null)
            {
                // A page with a view name plots that view. If setting the name before the type
                // throws, the fallback sets the type first and then the name. An exception on this
                // second try leaves the method.
                try
                {
                    psv.SetPlotViewName(ps, pg.ViewName);
                    psv.SetPlotType(ps, PlotType.View);
                }
                catch (Exception ex)
                {
                    Util.Log("view order A failed: " + ex.Message);
                    psv.SetPlotType(ps, PlotType.View);
                    psv.SetPlotViewName(ps, pg.ViewName);
                }
            }
            else
            {
                // The window is set before the plot type is switched to Window, so the type never
                // points at an empty area.
                psv.SetPlotWindowArea(ps, pg.Win);
                psv.SetPlotType(ps, PlotType.Window);
            }

            // 출력 축척 — 용지에 맞추기 또는 지정축척(1:N)
            if (S.FitToPaper || S.AutoFit)
            {
                // Either fit setting plots the area scaled to fit the paper, and ScaleN is then
                // ignored.
                psv.SetUseStandardScale(ps, true);
                psv.SetStdScaleType(ps, StdScaleType.ScaleToFit);
            }
            else
            {
                psv.SetUseStandardScale(ps, false);
                // A custom scale of 1 paper unit (millimeters here) to N drawing units. N is
                // floored at 1e-9 so that zero or a negative value does not reach the scale.
                double n = Math.Max(1e-9, S.ScaleN);
                psv.SetCustomPrintScale(ps, new CustomScale(1.0, n));
            }

            // 가운데 정렬 — 끄면 오프셋(S.OffX,Y)에서 출력
            if (S.Center) psv.SetPlotCentered(ps, true);
            else { psv.SetPlotCentered(ps, false); psv.SetPlotOrigin(ps, new Point2d(S.OffX, S.OffY)); }

            // 플롯 스타일 — 페이지 지정이 있으면 그것을, 없으면 작업 전체 설정
            string styleName = string.IsNullOrEmpty(pg.Style) ? S.Style : pg.Style;
            // The label "(없음)" in any letter case is treated like an empty name: the style copied
            // from the layout is left as it is.
            if (!string.IsNullOrEmpty(styleName) && !styleName.Equals("(없음)", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    psv.SetCurrentStyleSheet(ps, styleName);
                    // 조용한 실패 방지 — 적용한 뒤 실제로 쓰이는 스타일을 읽어 확인한다
                    string applied = null;
                    // Reading the style back can throw. In that case, or when it is empty, no
                    // warning is raised.
                    try { applied = ps.CurrentStyleSheet; } catch { }
                    if (!string.IsNullOrEmpty(applied) && !string.Equals(applied, styleName, StringComparison.OrdinalIgnoreCase))
                        styleWarn = "플롯 스타일 '" + styleName + "' 가 적용되지 않았습니다 (적용된 스타일: " + applied + ").";
                }
                catch (Exception ex)
                {
                    Util.Log("style " + styleName + ": " + ex.Message);
                    // A throwing SetCurrentStyleSheet is not fatal. The page still plots with the
                    // style already in the settings, and the warning text tells the user where to
                    // look.
                    styleWarn = "플롯 스타일 '" + styleName + "' 를 적용하지 못했습니다 (" + ex.Message +
                        "). 이 PC 의 플롯 스타일 폴더에 파일이 있는지, 도면이 '이름 기준(stb)' 플롯 스타일이 아닌지 확인하세요.";
                }
            }

            ps.PlotPlotStyles = true;                 // 플롯 스타일 표 사용
            // Each optional property is set on its own and a failure is ignored, so one property
            // the device or settings reject does not stop the others or the page.
            try { ps.PrintLineweights = !S.NoLineweight; } catch { }
            try { ps.ScaleLineweights = S.ScaleLw; } catch { }
            try { ps.PlotTransparency = S.Transparency; } catch { }
            // 모형 공간 객체를 뷰포트 위에 그릴지, 뷰포트를 먼저 그릴지
            try { ps.DrawViewportsFirst = !S.ModelOnTop; } catch { }
            if (S.Shade)
            {
                // ShadeMode 1 is wireframe, 2 is hidden, and any other value plots as displayed.
                // Nothing is set unless Shade is on.
                PlotSettingsShadePlotType sm = S.ShadeMode == 1 ? PlotSettingsShadePlotType.Wireframe
                    : S.ShadeMode == 2 ? PlotSettingsShadePlotType.Hidden : PlotSettingsShadePlotType.AsDisplayed;
                try { ps.ShadePlot = sm; } catch { }
            }
            return ps;
        }

        // ============================= 실제 출력 =============================

        /// <summary>작업을 실행한다.</summary>
        public static void Run(MplJob job)
        {
            // The active document is used only for its editor, to print the true color messages.
            // When no document is active, those messages are skipped.
            MplSettings S = job.S;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;

            // 다른 플롯이 진행 중이면 출력할 수 없다.
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
                throw new InvalidOperationException("이미 다른 플롯이 진행 중입니다.");

            // 백그라운드 플롯을 끄고, 원래 값은 끝에 되돌린다
            object prevBg = null;
            // Background plotting is turned off so each plot finishes inside the call that starts
            // it. prevBg stays null if reading or setting fails, and then the restore step does
            // nothing.
            try { prevBg = Application.GetSystemVariable("BACKGROUNDPLOT"); Application.SetSystemVariable("BACKGROUNDPLOT", 0); }
            catch { }
            // DoPlot switches the working database to each page's drawing, so the database current
            // before the run is saved here and put back in the outer finally.
            Database saveDb = HostApplicationServices.WorkingDatabase;
            // Paths are compared without regard to case. ResolveExisting records every output path
            // here, so two pages of this run never get the same file even before either is
            // written.
            HashSet<string> outUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // 같은 출력 폴더에 같은 이름 파일이 생기지 않도록
            try
            {
                // total and n count files, not pages. n goes up before the drawing is opened, so a
                // file that fails to open still uses up a number in the status text.
                int total = job.Files.Count;
                int n = 0;
                List<PageSpec> mergeAll = new List<PageSpec>();
                List<DwgSession> opened = new List<DwgSession>();
                try
                {
                foreach (var fitem in job.Files)
                {
                    if (job.Cancelled()) break;
                    n++;
                    job.Status($"{n}/{total} 파일 분석 중 : {fitem.Name}");
                    DwgSession sess;
                    try { sess = DwgSession.Open(fitem.Path, false, true); }
                    catch (Exception ex) { job.Errors.Add(fitem.Name + " : 열 수 없음 (" + ex.Message + ")"); continue; }
                    // Sessions stay open until the inner finally, after the merged plot. Pages
                    // gathered into mergeAll still refer to their session's database until then.
                    opened.Add(sess);

                    // A per-file style in Col2 takes precedence over the job's style. That choice
                    // decides whether the true color override below applies.
                    string style = string.IsNullOrEmpty(fitem.Col2) ? S.Style : fitem.Col2;

                    // 트루컬러(RGB) 객체 한시 덮어쓰기 — 출력하는 동안만 검정 계열로 바꾸고
                    // 닫을 때 원래 색으로 되돌린다
                    if (S.TrueColorBlack && Ctb.IsMonochrome(style))
                    {
                        try
                        {
                            // The override is kept on the session. Per the note above, closing the
                            // session puts the colors back, and a failure here is only logged
                            // while the file is still plotted.
                            var fix = ColorOverride.Apply(sess.Db);
                            sess.ColorFix = fix;
                            if (fix.Count > 0)
                            {
                                ed?.WriteMessage("\n[" + style + "] 트루컬러(RGB) 객체 " + fix.Count + "개를 출력하는 동안만 검정 계열로 바꿉니다 (도면 원본은 그대로).");
                                Util.Log("true color override " + fitem.Name + ": " + fix.Count);
                            }
                        }
                        catch (Exception ex) { Util.Log("true color override: " + ex.Message); }
                    }

                    List<PageSpec> fp;
                    // Analyze receives Col2 itself, not the resolved style. An empty value lets
                    // MakeSettings fall back to S.Style for each page.
                    try { fp = Analyze(sess, job, fitem.Col2); }
                    catch (Exception ex)
                    {
                        string[] sl = (ex.StackTrace ?? "").Split('\n');
                        // Only the first line of the stack trace is kept, to show roughly where
                        // analysis failed without dumping the whole trace into the error list.
                        string where = sl.Length > 0 ? sl[0].Trim() : "";
                        job.Errors.Add(fitem.Name + " : 분석 실패 (" + ex.Message + ")" + (where.Length > 0 ? "\n    위치: " + where : ""));
                        Util.Log("analyze " + fitem.Path + ": " + ex);
                        continue;
                    }
                    if (fp.Count == 0)
                    {
                        job.Errors.Add(fitem.Name + " : 출력할 도곽/영역이 없습니다." + (S.Area == 0 ? "\n    (지정한 도곽 블록이 이 도면의 출력 대상 공간에 없습니다. 도면에 도곽이 있는지, [출력할 공간] 설정이 맞는지 확인해 주세요.)" : ""));
                        continue;
                    }
                    // The whole-job merge applies only to file output on a PDF printer with
                    // merging on and per-file merging off. Those pages are gathered here and
                    // plotted together later.
                    if (S.ToFile && IsPdf(S) && S.PdfMerge && !S.MergePerFile)
                    {
                        mergeAll.AddRange(fp); // 전체 하나로는 모든 도면을 모은 뒤 마지막에 한 파일로 출력
                        continue;
                    }
                    PlotFile(job, sess, fp, n, total, outUsed);
                }
                // The combined plot is skipped when the job was cancelled or nothing was gathered.
                // VerifyPdfOutputs still runs over whatever files were produced.
                if (mergeAll.Count > 0 && !job.Cancelled()) PlotAllMerged(job, mergeAll, outUsed);
                VerifyPdfOutputs(job);
                }
                finally { foreach (var s in opened) s.Dispose(); }
            }
            finally
            {
                // Runs even after an exception or a busy-plotter error, so the host's working
                // database and background plot setting are put back.
                HostApplicationServices.WorkingDatabase = saveDb;
                try { if (prevBg != null) Application.SetSystemVariable("BACKGROUNDPLOT", prevBg); } catch { }
            }
        }

        /// <summary>지금 선택한 프린터가 PDF 를 만드는지.</summary>
        public static bool IsPdf(MplSettings S) { return (S.Printer ?? "").IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>
        /// PDF 를 만드는 프린터인지 — Microsoft Print to PDF 이거나, 이름에 PDF 가 든 .pc3.
        /// </summary>
        public static bool IsNativePdf(string printer)
        {
            // A null printer is treated as empty. For example, "DWG To PDF.pc3" is true, while a
            // name containing PDF without ".pc3" is true only if it names Microsoft Print to PDF.
            printer = printer ?? "";
            if (printer.IndexOf("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return printer.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase) && printer.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// 출력한 .pdf 파일이 진짜 PDF 인지 맨 앞 5바이트(%PDF-)로 확인한다.
        /// PDF 가 아닌 프린터로 '파일 출력'하면 확장명만 .pdf 인 다른 형식의 데이터가 나온다.
        /// </summary>
        static void VerifyPdfOutputs(MplJob job)
        {
            // Only outputs ending in .pdf that exist on disk are checked. A file shorter than 5
            // bytes counts as not PDF, and a read error is only logged.
            List<string> bad = new List<string>();
            foreach (string o in job.Outputs)
            {
                if (!o.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || !File.Exists(o)) continue;
                try
                {
                    byte[] h = new byte[5];
                    using (FileStream fs = File.OpenRead(o))
                        if (fs.Read(h, 0, 5) < 5 || Encoding.ASCII.GetString(h) != "%PDF-")
                            bad.Add(Path.GetFileName(o));
                }
                catch (Exception ex) { Util.Log("verify " + o + ": " + ex.Message); }
            }
            // At most one error line is added for the whole job. It names the first bad file and
            // adds a marker when there are more.
            if (bad.Count == 0) return;
            job.Errors.Add(bad.Count + "개 파일이 PDF 형식이 아닙니다 (" + bad[0] + (bad.Count > 1 ? " 등" : "") +
                ").\n    프린터 '" + job.S.Printer + "' 는 파일로 플롯하면 PDF 가 아닌 프린터 전용 데이터를 만듭니다.\n" +
                "    프린터를 'DWG To PDF.pc3' 또는 'AutoCAD PDF (General Documentation).pc3' 로 바꿔 다시 플롯하세요.");
        }

        /// <summary>사용할 확장명 — 프린터/사용자 지정에서 정한다.</summary>
        public static string Extension(MplSettings S)
        {
            // A user extension wins when set. "png" and ".png" both give ".png".
            if (S.UseExt && !string.IsNullOrWhiteSpace(S.Ext))
            {
                return S.Ext.StartsWith(".") ? S.Ext : "." + S.Ext;
            }
            // Order matters because names are matched by substring. DWFX is tested before DWF so
            // "DWFx" maps to .dwfx, and any printer matching none of these gets .plt.
            string p = (S.Printer ?? "").ToUpperInvariant();
            if (p.Contains("PDF")) return ".pdf";
            if (p.Contains("DWFX")) return ".dwfx";
            if (p.Contains("DWF")) return ".dwf";
            if (p.Contains("PNG")) return ".png";
            if (p.Contains("JPG") || p.Contains("JPEG")) return ".jpg";
            if (p.Contains("SVG")) return ".svg";
            if (p.Contains("EPS")) return ".eps";
            return ".plt";
        }

        /// <summary>결과를 둘 폴더 — 지정한 폴더, 없으면 도면 폴더(그것도 없으면 내 문서).</summary>
        static string OutDirFor(MplSettings S, string dwgPath)
        {
            // A blank output folder falls back to the drawing's folder. A drawing path with no
            // folder part falls back to My Documents. A folder that cannot be created is not
            // reported here, and the later plot to it is where the failure shows.
            string dir = S.SaveInDwgFolder || string.IsNullOrWhiteSpace(S.OutDir) ? Path.GetDirectoryName(dwgPath) : S.OutDir;
            if (string.IsNullOrEmpty(dir)) dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        /// <summary>같은 이름의 파일이 이미 있을 때 어떻게 할지.</summary>
        static string ResolveExisting(MplSettings S, string path, HashSet<string> used)
        {
            string dir = Path.GetDirectoryName(path), stem = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            string cand = path;
            int k = 1;
            while (used.Contains(cand)) cand = Path.Combine(dir, stem + "(" + (++k) + ")" + ext);
            if (File.Exists(cand))
            {
                // Exists 1 numbers from (1) upward until a name is free both on disk and in this
                // run. Exists 2 asks the user, and any other value deletes the old file.
                if (S.Exists == 1)
                {
                    int m = 1;
                    do { cand = Path.Combine(dir, stem + "(" + (m++) + ")" + ext); } while (File.Exists(cand) || used.Contains(cand));
                }
                else if (S.Exists == 2)
                {
                    using (System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog())
                    {
                        dlg.InitialDirectory = dir; dlg.FileName = Path.GetFileName(cand); dlg.Filter = "*" + ext + "|*" + ext;
                        dlg.Title = "이미 존재하는 파일입니다. 저장할 이름을 지정하세요.";
                        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) cand = dlg.FileName;
                    }
                    // After the dialog, the chosen name is deleted if it exists, including when
                    // the user cancels and the original name is kept, so the plot writes a fresh
                    // file.
                    if (File.Exists(cand)) { try { File.Delete(cand); } catch { } }
                }
                else
                {
                    try { File.Delete(cand); } catch (Exception ex) { Util.Log("delete " + cand + ": " + ex.Message); }
                }
            }
            // The final name is recorded even when deleting the old file failed, so later pages do
            // not try the same path.
            used.Add(cand);
            return cand;
        }

        /// <summary>한 도면의 페이지를 출력한다.</summary>
        static void PlotFile(MplJob job, DwgSession sess, List<PageSpec> pages, int fileNo, int total, HashSet<string> used)
        {
            MplSettings S = job.S;
            string ext = Extension(S);
            bool toFile = S.ToFile;
            // Merging per drawing needs file output, a PDF printer, merging on and per-file
            // merging chosen. Otherwise every page becomes its own file, or all pages go to the
            // device.
            bool mergePerFile = toFile && IsPdf(S) && S.PdfMerge && S.MergePerFile; // true 면 도면마다 하나로 합침
            // Views are created before any plotting and erased in the finally below, so no
            // temporary view stays in the drawing even if a plot throws.
            PrepareViews(sess, pages);
            try
            {
                if (!toFile)
                {
                    // Device output sends every page of the drawing as one plot document, using
                    // the copies and collate settings and reporting page progress.
                    DoPlot(job, sess.Db, pages, sess.BaseName, null, false, S.Copies, S.Collate, fileNo, total, job.PageStart);
                }
                else if (mergePerFile)
                {
                    // 페이지마다 따로 출력하고(별도 파일을 남길 때), 마지막에 모두 합쳐 하나의 PDF 를 만든다.
                    string dir = OutDirFor(S, sess.Path);
                    if (!S.DeleteIndividual)
                    {
                        int pageNo = 0;
                        foreach (var p in pages)
                        {
                            job.PageStart(++pageNo, pages.Count);
                            p.OutFile = ResolveExisting(S, Path.Combine(dir, p.Name + ext), used);
                            // Individual pages in merge mode always plot one copy. Progress for
                            // them is reported here, so the merged call below passes no reporter.
                            DoPlot(job, sess.Db, new List<PageSpec> { p }, p.Name, p.OutFile, true, 1, false, fileNo, total);
                            job.Outputs.Add(p.OutFile);
                        }
                    }
                    string mergedName = MergedName(S, sess.BaseName, true);
                    string mergedOut = ResolveExisting(S, Path.Combine(dir, mergedName + ext), used);
                    // The merged plot reports page progress only when no individual pass ran.
                    // Otherwise each page would be counted twice in PageStart.
                    DoPlot(job, sess.Db, pages, sess.BaseName, mergedOut, true, 1, false, fileNo, total,
                        S.DeleteIndividual ? job.PageStart : null);
                    job.Outputs.Add(mergedOut);
                }
                else
                {
                    // 매 페이지 별도 파일
                    string dir = OutDirFor(S, sess.Path);
                    // Each page is its own plot document, so pages are numbered per drawing, and
                    // cancelling stops before the next page starts.
                    int pn = 0;
                    foreach (var p in pages)
                    {
                        if (job.Cancelled()) break;
                        job.PageStart(++pn, pages.Count);
                        p.OutFile = ResolveExisting(S, Path.Combine(dir, p.Name + ext), used);
                        DoPlot(job, sess.Db, new List<PageSpec> { p }, p.Name, p.OutFile, true, S.Copies, false, fileNo, total);
                        job.Outputs.Add(p.OutFile);
                    }
                }
            }
            finally { CleanupViews(sess, pages); }
            // PagesPlotted counts every page of the drawing when not cancelled, including merge
            // mode where each page was plotted twice.
            if (!job.Cancelled()) job.PagesPlotted += pages.Count;
        }

        /// <summary>합본 파일 이름 — 전체 합본은 '합칠 때 이름'이 있으면 그것을(확장명은 Extension(S) 이 붙인다),
        /// 없으면 Merge_날짜시간 / 도면별 합본은 도면 이름.</summary>
        static string MergedName(MplSettings S, string dwgBase, bool perFile)
        {
            // A user merge name loses any extension and unsafe characters. Without one, the
            // whole-job name is "Merge_" plus the current date and time to the second.
            if (!perFile && !string.IsNullOrWhiteSpace(S.MergeName)) return Util.SafeFileName(Path.GetFileNameWithoutExtension(S.MergeName));
            if (perFile) return dwgBase;
            return "Merge_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        }

        /// <summary>모든 도면의 페이지를 하나의 파일로 출력한다.</summary>
        static void PlotAllMerged(MplJob job, List<PageSpec> pages, HashSet<string> used)
        {
            MplSettings S = job.S;
            string ext = Extension(S);
            // The combined file goes to the output folder resolved from the first page's drawing.
            // Individual files below use each page's own drawing folder.
            string dir = OutDirFor(S, pages[0].DwgPath);
            string mergedName = MergedName(S, "", false);
            string outFile = ResolveExisting(S, Path.Combine(dir, mergedName + ext), used);
            // 도면마다 필요한 뷰를 만든다
            foreach (var g in pages.GroupBy(p => p.Sess))
                PrepareViews(g.Key, g.ToList());
            try
            {
            // 먼저 페이지마다 따로 출력(별도 파일을 남기지 않을 때는 건너뛴다)
            if (!S.DeleteIndividual)
            {
                int pn = 0;
                foreach (var p in pages)
                {
                    if (job.Cancelled()) break;
                    job.PageStart(++pn, pages.Count);
                    p.OutFile = ResolveExisting(S, Path.Combine(OutDirFor(S, p.DwgPath), p.Name + ext), used);
                    // fileNo and total are 0 here, so DoPlot's status line leaves out the file
                    // counter for pages from several drawings.
                    DoPlot(job, p.Sess.Db, new List<PageSpec> { p }, p.Name, p.OutFile, true, 1, false, 0, 0);
                    job.Outputs.Add(p.OutFile);
                }
            }
            // 마지막으로 모든 페이지를 한 파일로
            DoPlot(job, null, pages, "merge", outFile, true, 1, false, 0, 0, S.DeleteIndividual ? job.PageStart : null);
            job.Outputs.Add(outFile);
            }
            finally
            {
                foreach (var g in pages.GroupBy(p => p.Sess))
                    CleanupViews(g.Key, g.ToList());
            }
            // Counts each page once, also when individual files were written as well.
            if (!job.Cancelled()) job.PagesPlotted += pages.Count;
        }

        /// <summary>페이지를 뷰로 출력해야 하는지 (모형 공간에서 회전된 도곽 등).</summary>
        static bool NeedsView(PageSpec p) { return p.IsModel && (p.Rotated || (p.Sess.Doc != null && !p.Sess.LivePlan)); }

        /// <summary>필요한 페이지마다 도곽을 정면에서 본 뷰를 한 트랜잭션으로 만든다.</summary>
        static void PrepareViews(DwgSession sess, List<PageSpec> pages)
        {
            // Returns without locking or opening a transaction when no page needs a view.
            if (!pages.Any(NeedsView)) return;
            // The document lock is taken only for drawings open in the editor. Side databases get
            // an empty disposable, so the same using statement covers both cases.
            using ((sess.Doc != null) ? (IDisposable)sess.Doc.LockDocument() : new NoLock())
            using (Transaction tr = sess.Db.TransactionManager.StartTransaction())
            {
                ViewTable vt = (ViewTable)tr.GetObject(sess.Db.ViewTableId, OpenMode.ForWrite);
                int vi = 0;
                foreach (PageSpec p in pages.Where(NeedsView))
                {
                    // 뷰 = 도곽 중심을 향하고 도곽 크기와 회전을 따른다
                    FrameInst fr = p.Frame;
                    Point3d center = new Point3d((fr.P1.X + fr.P3.X) / 2.0, (fr.P1.Y + fr.P3.Y) / 2.0, 0);
                    // The name joins a running number with six hex characters of a new GUID. This
                    // keeps it distinct from views already in the drawing and from views made in
                    // earlier calls.
                    var vtr = new ViewTableRecord { Name = "IJ_PLOT_" + (++vi) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) };
                    // The view looks at the frame center (the midpoint of corners P1 and P3) from
                    // straight above. With CenterPoint at the origin, that center sits in the
                    // middle of the view, which is frame-sized and twisted by the page's Twist.
                    vtr.CenterPoint = Point2d.Origin;
                    vtr.Target = center;
                    vtr.ViewDirection = Vector3d.ZAxis;
                    vtr.Width = fr.W;
                    vtr.Height = fr.H;
                    vtr.ViewTwist = p.Twist;
                    vtr.IsPaperspaceView = false;
                    vtr.PerspectiveEnabled = false;
                    vtr.FrontClipEnabled = false;
                    vtr.BackClipEnabled = false;
                    vtr.FrontClipAtEye = false;
                    vt.Add(vtr);
                    tr.AddNewlyCreatedDBObject(vtr, true);
                    // MakeSettings plots by this view name instead of the window, and CleanupViews
                    // finds the view to erase by it.
                    p.ViewName = vtr.Name;
                }
                tr.Commit();
            }
        }

        /// <summary>PrepareViews 가 만든 뷰를 지운다(플롯이 끝난 뒤 — 문서를 저장해도 남지 않도록).</summary>
        static void CleanupViews(DwgSession sess, List<PageSpec> pages)
        {
            // Uses the names stored on the pages, so only views this code made are erased.
            var names = pages.Where(p => p.ViewName != null).Select(p => p.ViewName).ToList();
            if (names.Count == 0) return;
            try
            {
                using ((sess.Doc != null) ? (IDisposable)sess.Doc.LockDocument() : new NoLock())
                using (Transaction tr = sess.Db.TransactionManager.StartTransaction())
                {
                    ViewTable vt = (ViewTable)tr.GetObject(sess.Db.ViewTableId, OpenMode.ForRead);
                    // A name no longer in the table is skipped. Any other failure is only logged
                    // so that the plot result is kept.
                    foreach (string nm in names) if (vt.Has(nm)) ((ViewTableRecord)tr.GetObject(vt[nm], OpenMode.ForWrite)).Erase();
                    tr.Commit();
                }
            }
            catch (Exception ex) { Util.Log("cleanup views: " + ex.Message); }
            // Names are cleared even if erasing failed, so a later plot of the same pages uses the
            // window rather than a stale view name.
            foreach (var p in pages) p.ViewName = null;
        }

        /// <summary>
        /// 페이지가 있는 배치를 현재 배치로 바꾼다. 처음 바꿀 때의 원래 배치 이름은 세션에 남긴다.
        /// </summary>
        static void EnsureLayoutCurrent(PageSpec pg)
        {
            try
            {
                // Compares the current layout name with the page's space name while ignoring case.
                // When they match, nothing changes and OrigLayout is not touched.
                LayoutManager lm = LayoutManager.Current;
                string cur = lm.CurrentLayout;
                if (string.Equals(cur, pg.Space, StringComparison.OrdinalIgnoreCase)) return;
                // Only the first switch records the starting layout, so later switches within the
                // same session do not overwrite it.
                if (pg.Sess.OrigLayout == null) pg.Sess.OrigLayout = cur;
                lm.CurrentLayout = pg.Space;
            }
            catch (Exception ex) { Util.Log("현재 배치 변경 실패 '" + pg.Space + "': " + ex.Message); }
        }

        /// <summary>페이지들을 PlotEngine 으로 한 문서에 출력하고, 만든 플롯 설정 객체를 정리한다.</summary>
        static void DoPlot(MplJob job, Database dbHint, List<PageSpec> pages, string docName, string outFile, bool toFile, int copies, bool collate, int fileNo, int total, Action<int, int> report = null)
        {
            MplSettings S = job.S;
            if (pages.Count == 0) return;
            var created = new List<PlotSettings>(); // 이 호출에서 만든 설정(정리용)
            try
            {
            // With collate on and copies above 1, the page loop repeats copies times inside one
            // document. Otherwise the loop runs once and the copy count goes to the document. For
            // example, 3 collated copies of 2 pages give 6 pages with document copies 1, while 3
            // uncollated copies give 2 pages with document copies 3.
            int copyCount = (collate && copies > 1) ? copies : 1;
            int docCopies = (collate && copies > 1) ? 1 : Math.Max(1, copies); // 한 부씩 묶지 않으면 문서 복사 매수로
            using (PlotEngine pe = PlotFactory.CreatePublishEngine())
            {
                // The document begins lazily with the first page's PlotInfo. If cancellation
                // happens before any page, neither BeginDocument nor EndDocument is called.
                pe.BeginPlot(null, null);
                bool docBegun = false;
                int plotted = 0;
                int totalPages = pages.Count * copyCount;

                for (int c = 0; c < copyCount; c++)
                {
                    foreach (var pg in pages)
                    {
                        // Cancelling leaves only the current pass over the pages. With collated
                        // copies, each further pass also stops at its first page.
                        if (job.Cancelled()) break;
                        Database pdb = pg.Sess.Db;
                        // The working database and current layout must be those of the page's own
                        // drawing before its settings and plot info are built. A merged document
                        // can change drawing from page to page.
                        HostApplicationServices.WorkingDatabase = pdb;
                        EnsureLayoutCurrent(pg);
                        using (Transaction tr = pdb.TransactionManager.StartTransaction())
                        {
                            styleWarn = null; // MakeSettings 가 채울 수 있음 — 페이지별로 초기화
                            PlotSettings psArg = MakeSettings(pg, S, tr);
                            if (styleWarn != null)
                            {
                                string w = pg.Sess.FileName + " : " + styleWarn;
                                // The same warning text is added once per drawing, even though
                                // MakeSettings runs for every page.
                                if (!job.Errors.Contains(w)) job.Errors.Add(w); // 파일마다 두 번 나오지 않도록
                                styleWarn = null;
                            }
                            // The settings object is kept until the finally, not disposed after
                            // the page. The plot info refers to it until the document ends.
                            created.Add(psArg);

                            PlotInfo pi = new PlotInfo();
                            pi.Layout = pg.LayoutId;
                            pi.OverrideSettings = psArg;
                            PlotInfoValidator piv = new PlotInfoValidator();
                            // The validator checks the overrides against the device and may
                            // substitute a matching paper when the exact media is not available.
                            piv.MediaMatchingPolicy = MatchingPolicy.MatchEnabled;
                            piv.Validate(pi);

                            if (!docBegun)
                            {
                                pe.BeginDocument(pi, docName, null, docCopies, toFile, outFile);
                                docBegun = true;
                            }

                            plotted++;
                            if (report != null) report(plotted, totalPages);
                            job.Status((total > 0 ? fileNo + "/" + total + " 파일  " : "") + pg.Space + " " + pg.Name + " (" + plotted + "/" + totalPages + ")");

                            PlotPageInfo pgi = new PlotPageInfo();
                            // The last-page flag is true only when the running count reaches pages
                            // times copy passes.
                            pe.BeginPage(pgi, pi, plotted == totalPages, null);
                            // Graphics generation begins and ends with no work in between, because
                            // the plot engine produces the page from the validated PlotInfo.
                            pe.BeginGenerateGraphics(null);
                            pe.EndGenerateGraphics(null);
                            pe.EndPage(null);

                            job.Step++;
                            job.Progress(job.Step, 0);
                            tr.Commit();
                        }
                        // Lets pending window messages run between pages, so the UI can repaint
                        // and a cancel request can register before the next page.
                        System.Windows.Forms.Application.DoEvents();
                    }
                }

                if (docBegun) pe.EndDocument(null);
                pe.EndPlot(null);
            }
            }
            finally
            {
                // Every settings object made in this call is disposed, even when a page throws.
                // Dispose errors are ignored so the rest are still freed.
                foreach (var ps in created) { try { ps.Dispose(); } catch { } }
            }
        }

        // ---- 대화상자에서 쓰는 값 ----
        public static readonly string[] AreaItems = { "도곽 블록 기준", "기준 문자 영역", "도면층 영역", "도면층 뷰포트", "직접 지정한 영역", "자동 감지", "도면 한계(Limits)" };
        /// <summary>
        /// The position of each label matches the Target code in Analyze: 0 current space, 1 model
        /// only, 2 all layouts, 3 model and layouts. The AreaItems labels match the Area codes in
        /// FramesInSpace the same way.
        /// </summary>
        public static readonly string[] TargetItems = { "지금 보는 공간", "모형 공간만", "모든 배치(Layout)", "모형 + 모든 배치" };

        /// <summary>문서가 없을 때 쓰는 빈 잠금.</summary>
        private class NoLock : IDisposable
        {
            /// <summary>
            /// Does nothing. It only fills the using slot where a document lock would go for
            /// drawings that have no open document.
            /// </summary>
            public void Dispose() { }
        }
    }
}
