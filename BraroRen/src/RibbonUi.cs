/*
 * Adds a ribbon tab with one panel per Panels entry and one large button per command. Install
 * builds the tab and skips the work when the tab already exists. Every button gets its own Cmd
 * instance, which sends the button's command text to the active drawing's command line.
 */
using System;
using System.Linq;
using Autodesk.Windows;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BraroRen
{
    /// <summary>리본의 [PELVOVAN PLOT] 탭. 단추를 누르면 그 명령을 명령줄로 보낸다.</summary>
    public static class RibbonUi
    {
        /// <summary>
        /// Install also uses this id to find out whether the tab is already present.
        /// </summary>
        public const string TabId = "BRAROREN_TAB";

        /// <summary>패널 이름, 그 안의 (단추 글자, 명령) 들.</summary>
        static readonly Tuple<string, string[][]>[] Panels =
        {
            Tuple.Create("출력", new[] { new[] { "다중 출력", "IJPLOT" } }),
            Tuple.Create("도면 정리", new[] { new[] { "번호 입력", "IJNUM" }, new[] { "분할 저장", "IJSPLIT" }, new[] { "다중 삽입", "IJINS" } }),
            Tuple.Create("도곽 정보", new[] { new[] { "속성 편집", "IJATTR" }, new[] { "목록표", "IJLIST" }, new[] { "축척 조회", "IJSCALE" } }),
            Tuple.Create("라이선스", new[] { new[] { "라이선스", "IJLIC" } }),
        };

        public static void Install()
        {
            RibbonControl r = ComponentManager.Ribbon;
            // When the ribbon does not exist yet, nothing is added; the tab appears only if
            // Install is called again after the ribbon exists.
            if (r == null) { Util.Log("ribbon: 리본이 아직 없습니다."); return; }
            // 다시 불려도 탭이 두 개가 되지 않게 한다.
            if (r.Tabs.Any(t => t.Id == TabId)) return;
            RibbonTab tab = new RibbonTab { Id = TabId, Title = "PELVOVAN PLOT" };
            foreach (var p in Panels)
            {
                RibbonPanelSource src = new RibbonPanelSource { Title = p.Item1 };
                // Each button id is the prefix plus the command name. The trailing space in
                // CommandParameter acts as Enter once the text reaches the command line.
                foreach (string[] b in p.Item2)
                    src.Items.Add(new RibbonButton { Id = "BRAROREN_" + b[1], Text = b[0], ShowText = true, Size = RibbonItemSize.Large,
                        ToolTip = b[0] + " (" + b[1] + ")", CommandParameter = b[1] + " ", CommandHandler = new Cmd() });
                tab.Panels.Add(new RibbonPanel { Source = src });
            }
            r.Tabs.Add(tab);
            Util.Log("ribbon: tab installed (" + tab.Panels.Sum(p => p.Source.Items.Count) + " buttons)");
        }

        /// <summary>단추의 CommandParameter(명령 이름과 빈칸)를 지금 도면의 명령줄로 보낸다.</summary>
        class Cmd : System.Windows.Input.ICommand
        {
            /// <summary>
            /// The accessors are empty because CanExecute always returns true, so the change event
            /// never needs to be raised.
            /// </summary>
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) { return true; }
            public void Execute(object parameter)
            {
                // The parameter is expected to be the pressed RibbonButton. Any other parameter,
                // or having no open drawing, does nothing.
                RibbonButton b = parameter as RibbonButton;
                var doc = AcAp.DocumentManager.MdiActiveDocument;
                // The arguments activate the document, do not wrap up an inactive document, and
                // echo the command on the command line.
                if (b != null && doc != null) doc.SendStringToExecute((string)b.CommandParameter, true, false, true);
            }
        }
    }
}
