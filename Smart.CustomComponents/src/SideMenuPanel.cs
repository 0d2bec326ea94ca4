using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Smart.CustomComponents
{
    /// <summary>
    ///     侧滑菜单：左侧宽 MenuWidth 的菜单区手绘多级菜单项，右侧 ContentPanel 放置各 SideMenuPage；
    ///     点击菜单项选中它(有子项时展开/折叠)，触发 SelectedNodeChanged，并显示 MenuKey 与其 Text 相同的页面。
    /// </summary>
    [ToolboxItem(true)]
    [DefaultProperty("MenuItems")]
    [DefaultEvent("SelectedNodeChanged")]
    [ToolboxBitmap(typeof(TreeView))]
    [Designer(typeof(SideMenuPanelDesigner))]
    public class SideMenuPanel : UserControl
    {
        /// <summary>
        /// Each visible row is 32 pixels tall, and each level indents 16 pixels. For example,
        /// level-2 text starts at 8 + 2 × 16 = 40 when the item has no icon.
        /// </summary>
        private const int ItemHeight = 32;
        private const int Indent = 16;

        private readonly BindingList<SideMenuItem> _menuItems = new BindingList<SideMenuItem>();
        private readonly SideMenuPageCollection _pages = new SideMenuPageCollection();
        /// <summary>
        /// Holds exactly the items that are currently subscribed, so RehookItems can unsubscribe
        /// items even after they have left the tree.
        /// </summary>
        private readonly List<SideMenuItem> _hooked = new List<SideMenuItem>();
        private readonly SideMenuContentPanel _contentPanel = new SideMenuContentPanel();
        private int _menuWidth = 150;
        /// <summary>
        /// Null means no key is active, and every page is hidden.
        /// </summary>
        private string _activeKey;
        // 强制设计时标记，由设计器在补示例项之前置位。
        internal bool _designTimeFlag;

        private readonly Color _menuBackColor = Color.FromArgb(243, 242, 241);
        private readonly Color _selectedColor = Color.FromArgb(205, 230, 247);
        private readonly Color _accentColor = Color.FromArgb(33, 115, 70);
        private readonly Color _textColor = Color.FromArgb(68, 68, 68);

        public event EventHandler<SelectedNodeChangedEventArgs> SelectedNodeChanged;

        public SideMenuPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            _contentPanel.Owner = this;
            Controls.Add(_contentPanel);
            // Any change to the top-level list re-walks and re-hooks the whole tree.
            _menuItems.ListChanged += (s, e) => RehookItems();
            _pages.ListChanged += OnPagesChanged;
            Size = new Size(500, 300);
        }

        [DisplayName("菜单项集合")]
        [Category("侧滑菜单")]
        [Description("菜单项集合。每项可在其\"子菜单\"中继续编辑形成多级菜单。")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Editor(typeof(MenuItemsChineseEditor), typeof(UITypeEditor))]
        [Localizable(false)]
        public BindingList<SideMenuItem> MenuItems { get { return _menuItems; } }

        /// <summary>右侧内容页集合；按 MenuKey 去重，页面放在 ContentPanel 中。</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public BindingList<SideMenuPage> Pages { get { return _pages; } }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public SideMenuContentPanel ContentPanel { get { return _contentPanel; } }

        [DisplayName("菜单宽度")]
        [Category("侧滑菜单")]
        [Description("左侧菜单区宽度(像素)，其余区域为内容区。")]
        [DefaultValue(150)]
        public int MenuWidth
        {
            get { return _menuWidth; }
            // Negative widths are stored as 0. Layout runs again so ContentPanel moves to the new
            // left edge.
            set { _menuWidth = Math.Max(0, value); PerformLayout(); Invalidate(); }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public SideMenuItem SelectedNode { get; private set; }

        /// <summary>MenuKey 与最近一次 ShowPage 的键相同(大小写不敏感)的页面；没有时为 null。</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public SideMenuPage ActivePage
        {
            // When several pages could match, the first one in the list wins.
            get { return _activeKey == null ? null : _pages.FirstOrDefault(p => string.Equals(p.MenuKey, _activeKey, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>显示 MenuKey 为 key 的页面并隐藏其余页面；key 为 null 或无匹配时全部隐藏。之后加入的同键页面也会显示。</summary>
        public void ShowPage(string key)
        {
            _activeKey = key;
            SideMenuPage active = ActivePage;
            foreach (var p in _pages) p.Visible = ReferenceEquals(p, active);
        }

        /// <summary>每个非空 Text 的菜单项(含各级子项)对应一个页面：补上缺少的页面，移除没有菜单项的页面。</summary>
        public void SyncPagesWithMenuItems()
        {
            // Text is never null, so reading Length is safe, and empty texts get no page. Texts
            // that differ only by case share one page; "Home" and "home" give one key.
            List<string> keys = AllItems(_menuItems).Select(i => i.Text).Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The loop runs backwards so that RemoveAt does not shift indexes still to be checked.
            for (int i = _pages.Count - 1; i >= 0; i--)
                if (!keys.Contains(_pages[i].MenuKey, StringComparer.OrdinalIgnoreCase)) _pages.RemoveAt(i);
            foreach (string key in keys)
                if (!_pages.Any(p => string.Equals(p.MenuKey, key, StringComparison.OrdinalIgnoreCase)))
                    _pages.Add(new SideMenuPage { MenuKey = key });
            DbgLog("SyncPagesWithMenuItems: 页面数=" + _pages.Count);
        }

        // 将默认菜单演示项播种进 MenuItems。
        internal void AddDefaultSampleItems()
        {
            var settings = new SideMenuItem { Text = "设置", IsExpanded = true };
            settings.Children.Add(new SideMenuItem { Text = "常规" });
            settings.Children.Add(new SideMenuItem { Text = "高级" });
            _menuItems.Add(new SideMenuItem { Text = "首页" });
            _menuItems.Add(settings);
            _menuItems.Add(new SideMenuItem { Text = "关于" });
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // If MenuWidth is larger than Width, the content width is clamped to 0 instead of
            // going negative.
            _contentPanel.SetBounds(_menuWidth, 0, Math.Max(0, Width - _menuWidth), Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            using (var back = new SolidBrush(_menuBackColor)) g.FillRectangle(back, 0, 0, _menuWidth, Height);
            foreach (var row in VisibleRows())
            {
                Rectangle r = row.Bounds;
                if (ReferenceEquals(row.Item, SelectedNode))
                {
                    using (var sel = new SolidBrush(_selectedColor)) g.FillRectangle(sel, r);
                    using (var bar = new SolidBrush(_accentColor)) g.FillRectangle(bar, r.X, r.Y, 3, r.Height);
                }
                int x = 8 + row.Level * Indent;
                if (row.Item.Icon != null)
                {
                    // The 16×16 icon is centred vertically. With 32-pixel rows its top is 8 pixels
                    // below the row top.
                    g.DrawImage(row.Item.Icon, new Rectangle(x, r.Y + (r.Height - 16) / 2, 16, 16));
                    x += 20;
                }
                // The 16 pixels on the right are kept free for the expand arrow.
                var textRect = new Rectangle(x, r.Y, Math.Max(0, r.Right - x - 16), r.Height);
                TextRenderer.DrawText(g, row.Item.Text, Font, textRect, _textColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                if (row.Item.Children.Count > 0)
                {
                    // 展开时向下、折叠时向右的小三角
                    int cx = r.Right - 12, cy = r.Y + r.Height / 2;
                    Point[] tri = row.Item.IsExpanded
                        ? new[] { new Point(cx - 4, cy - 2), new Point(cx + 4, cy - 2), new Point(cx, cy + 3) }
                        : new[] { new Point(cx - 2, cy - 4), new Point(cx - 2, cy + 4), new Point(cx + 3, cy) };
                    using (var arrow = new SolidBrush(_textColor)) g.FillPolygon(arrow, tri);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            foreach (var row in VisibleRows())
            {
                if (!row.Bounds.Contains(e.Location)) continue;
                SideMenuItem item = row.Item;
                // Clicking the item that is already selected still toggles expansion and raises
                // SelectedNodeChanged again.
                SelectedNode = item;
                if (item.Children.Count > 0) item.IsExpanded = !item.IsExpanded;
                DbgLog("点击菜单项: " + item.Text);
                // Pages are looked up by the item's Text, so items with the same text share one
                // page.
                ShowPage(item.Text);
                SelectedNodeChanged?.Invoke(this, new SelectedNodeChangedEventArgs(item));
                Invalidate();
                return;
            }
        }

        // 当前可见的菜单行：顶层项及其已展开的子项，自上而下每行 ItemHeight。
        private List<(Rectangle Bounds, SideMenuItem Item, int Level)> VisibleRows()
        {
            var rows = new List<(Rectangle, SideMenuItem, int)>();
            AddRows(_menuItems, 0, rows);
            return rows;
        }

        private void AddRows(IEnumerable<SideMenuItem> items, int level, List<(Rectangle, SideMenuItem, int)> rows)
        {
            foreach (var item in items)
            {
                if (item == null) continue;
                // Y comes from the running row count, so a row's position depends on the expanded
                // rows above it. The third visible row sits at Y = 2 × 32 = 64.
                rows.Add((new Rectangle(0, rows.Count * ItemHeight, _menuWidth, ItemHeight), item, level));
                if (item.IsExpanded) AddRows(item.Children, level + 1, rows);
            }
        }

        private static IEnumerable<SideMenuItem> AllItems(IEnumerable<SideMenuItem> items)
        {
            foreach (var item in items)
            {
                if (item == null) continue;
                yield return item;
                foreach (var child in AllItems(item.Children)) yield return child;
            }
        }

        // 每次菜单结构变化后重新订阅整棵树，使任意层级的属性变化都触发重绘。
        private void RehookItems()
        {
            // Everything is unsubscribed first, so an item never holds this handler twice.
            foreach (var item in _hooked) item.PropertyChanged -= OnItemPropertyChanged;
            _hooked.Clear();
            foreach (var item in AllItems(_menuItems))
            {
                item.PropertyChanged += OnItemPropertyChanged;
                _hooked.Add(item);
            }
            Invalidate();
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A Children change can add or remove whole subtrees, so the tree is re-hooked instead
            // of only repainted.
            if (e.PropertyName == "Children") RehookItems();
            else Invalidate();
        }

        // Pages 变化后让 ContentPanel 中的页面与 Pages 一致，并按当前键重新显示。
        private void OnPagesChanged(object sender, ListChangedEventArgs e)
        {
            // ToList copies the matches before any are removed, so Controls is not changed while
            // it is being enumerated.
            foreach (var old in _contentPanel.Controls.OfType<SideMenuPage>().Where(p => !_pages.Contains(p)).ToList())
                _contentPanel.Controls.Remove(old);
            foreach (var page in _pages)
                if (page.Parent != _contentPanel) _contentPanel.Controls.Add(page);
            // Re-applying the current key shows a newly added page that matches it.
            ShowPage(_activeKey);
        }

        /// <summary>
        /// Appends one line per call to a file next to the application, with time and managed
        /// thread id. Any I/O error is swallowed so logging never breaks painting or input.
        /// </summary>
        internal static void DbgLog(string msg)
        {
            try
            {
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SideMenuPanel.debug.log");
                System.IO.File.AppendAllText(path, string.Format("{0:HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, msg, Environment.NewLine));
            }
            catch { }
        }
    }
}
