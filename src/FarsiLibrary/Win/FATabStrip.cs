/*
 * Hosts WinForms tabs that each hold one control filling the page, and reports changes through its
 * own events. AddTab adds the tab, raises Added and then selects it. RemoveTab first lets
 * TabStripItemClosing handlers cancel, then removes the tab, raises Removed and disposes it. Each
 * selection change raises SelectionChanged. All three kinds go out through the one
 * TabStripItemSelectionChanged event, so handlers tell them apart by the change type.
 */
using System.Windows.Forms;

namespace FarsiLibrary.Win
{
    public enum FATabStripItemChangeTypes
    {
        Added,
        Removed,
        SelectionChanged
    }

    public delegate void TabStripItemClosingHandler(TabStripItemClosingEventArgs e);
    public delegate void TabStripItemChangedHandler(TabStripItemChangedEventArgs e);

    /// <summary>
    /// A tab holding one control, filling it.
    /// </summary>
    public class FATabStripItem : TabPage
    {
        public FATabStripItem(string p_title, Control p_control) : base(p_title)
        {
            // Docking before adding makes the control follow the page's size as the strip resizes.
            p_control.Dock = DockStyle.Fill;
            Controls.Add(p_control);
        }
    }

    /// <summary>
    /// A strip of tabs that asks before a tab closes and reports every change.
    /// </summary>
    public class FATabStrip : TabControl
    {
        public event TabStripItemClosingHandler TabStripItemClosing;
        public event TabStripItemChangedHandler TabStripItemSelectionChanged;

        public FATabStripItem SelectedItem
        {
            // Null when no tab is selected; the cast fails for a plain TabPage put into TabPages
            // directly.
            get { return (FATabStripItem)SelectedTab; }
            set { SelectedTab = value; }
        }

        public void AddTab(FATabStripItem p_item)
        {
            TabPages.Add(p_item);
            OnChanged(p_item, FATabStripItemChangeTypes.Added);
            // Selecting after OnChanged means handlers see Added before any SelectionChanged for
            // the new tab.
            SelectedItem = p_item;
        }

        //Closes the tab unless a TabStripItemClosing handler cancels
        public bool RemoveTab(FATabStripItem p_item)
        {
            TabStripItemClosingEventArgs args = new TabStripItemClosingEventArgs(p_item);
            if (TabStripItemClosing != null)
            {
                TabStripItemClosing(args);
            }
            // args.Item is checked rather than p_item, so a tab that is not in this strip returns
            // false and nothing is disposed.
            if (args.Cancel || !TabPages.Contains(args.Item))
            {
                return false;
            }
            TabPages.Remove(args.Item);
            OnChanged(args.Item, FATabStripItemChangeTypes.Removed);
            // Disposed only after the Removed handlers have run, so they can still read the tab.
            args.Item.Dispose();
            return true;
        }

        protected override void OnSelectedIndexChanged(System.EventArgs e)
        {
            // The base call raises SelectedIndexChanged, so its subscribers run before
            // SelectionChanged handlers.
            base.OnSelectedIndexChanged(e);
            OnChanged(SelectedItem, FATabStripItemChangeTypes.SelectionChanged);
        }

        private void OnChanged(FATabStripItem p_item, FATabStripItemChangeTypes p_type)
        {
            if (TabStripItemSelectionChanged != null)
            {
                TabStripItemSelectionChanged(new TabStripItemChangedEventArgs(p_item, p_type));
            }
        }
    }
}
