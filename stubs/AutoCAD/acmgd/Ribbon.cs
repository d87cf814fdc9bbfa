// Stand-in for the AutoCAD ribbon API (Autodesk.Windows, AdWindows): tabs, panels, buttons kept as a model; nothing is drawn.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard = 0, Large = 1 }
    [Flags] public enum RibbonItemResizeStyles { None = 0, HideText = 1 }
    public enum RibbonSplitButtonListStyle { List = 1 }

    public class RibbonItemCollection : ObservableCollection<RibbonItem> { }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public object ExpandedContent { get; set; }
        public string Command { get; set; }
    }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public bool ShowText { get; set; } = true;
        public bool ShowImage { get; set; } = true;
        public RibbonItemSize Size { get; set; }
        public Orientation Orientation { get; set; } = Orientation.Horizontal;
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public object ToolTip { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public object Tag { get; set; }
        public RibbonItemResizeStyles ResizeStyle { get; set; }
    }

    public class RibbonCommandItem : RibbonItem
    {
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
        public bool IsChecked { get; set; }
    }
    public class RibbonButton : RibbonCommandItem { }
    public class RibbonToggleButton : RibbonButton { }
    public class RibbonMenuItem : RibbonCommandItem { public RibbonItemCollection Items { get; } = new(); }
    public class RibbonMenuButton : RibbonButton { public RibbonItemCollection Items { get; } = new(); }
    public class RibbonListButton : RibbonMenuButton
    {
        public RibbonItem Current { get; set; }
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }
    public class RibbonSplitButton : RibbonListButton
    {
        public bool IsSplit { get; set; } = true;
        public RibbonSplitButtonListStyle ListStyle { get; set; }
    }
    public class RibbonSeparator : RibbonItem { }
    public class RibbonRowBreak : RibbonItem { }
    public class RibbonPanelBreak : RibbonItem { }
    public class RibbonRowPanel : RibbonItem { public RibbonItemCollection Items { get; } = new(); }

    public class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public RibbonItemCollection Items { get; } = new();
    }
    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
    }
    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public bool IsVisible { get; set; } = true;
        public ObservableCollection<RibbonPanel> Panels { get; } = new();
    }
    public class RibbonControl
    {
        private RibbonTab _active;
        public ObservableCollection<RibbonTab> Tabs { get; } = new();
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
        public RibbonTab ActiveTab { get => _active; set { if (_active != null) _active.IsActive = false; _active = value; if (value != null) value.IsActive = true; } }
    }

    public class RibbonItemEventArgs : EventArgs
    {
        public RibbonItemEventArgs(RibbonItem item) { Item = item; }
        public RibbonItem Item { get; }
    }

    /// The ribbon exists only where AutoCAD has a UI; the console host has none (Ribbon is null).
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; internal set; }
        public static ToolBars.QuickAccessToolBarSource QuickAccessToolBar { get; internal set; }
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
    }
}

namespace Autodesk.Windows.ToolBars
{
    public class QuickAccessToolBarSource
    {
        public Autodesk.Windows.RibbonItemCollection Items { get; } = new();
        public void AddStandardItem(Autodesk.Windows.RibbonItem item) => Items.Add(item);
        public void RemoveStandardItem(Autodesk.Windows.RibbonItem item) { if (!Items.Remove(item)) throw new ArgumentException("not on the toolbar"); }
    }
}
