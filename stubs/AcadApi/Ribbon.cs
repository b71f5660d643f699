// AutoCAD stand-in: the ribbon classes only hold what the plug-in puts in them; the host prints
// them and its RIBBON line runs a button's command handler, as a click would.
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        static readonly RibbonControl ribbon = new RibbonControl();
        public static RibbonControl Ribbon { get { return ribbon; } }
    }

    public class RibbonControl
    {
        public RibbonControl() { Tabs = new Collection<RibbonTab>(); }
        public Collection<RibbonTab> Tabs { get; private set; }
        public RibbonTab ActiveTab { get; set; }
    }

    public class RibbonTab
    {
        public RibbonTab() { Panels = new Collection<RibbonPanel>(); IsVisible = true; IsEnabled = true; }
        public string Id { get; set; }
        public string Title { get; set; }
        public bool IsVisible { get; set; }
        public bool IsEnabled { get; set; }
        public Collection<RibbonPanel> Panels { get; private set; }
        public bool IsActive
        {
            get { return ComponentManager.Ribbon.ActiveTab == this; }
            set { if (value) ComponentManager.Ribbon.ActiveTab = this; }
        }
    }

    public class RibbonPanel
    {
        public RibbonPanel() { IsVisible = true; }
        public RibbonPanelSource Source { get; set; }
        public bool IsVisible { get; set; }
    }

    public class RibbonPanelSource
    {
        public RibbonPanelSource() { Items = new Collection<RibbonItem>(); }
        public string Title { get; set; }
        public Collection<RibbonItem> Items { get; private set; }
    }

    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public RibbonItemSize Size { get; set; }
        public object ToolTip { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }
}
