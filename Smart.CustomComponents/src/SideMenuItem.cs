/*
 * Holds the side menu's data and design-time support. SideMenuItem nodes form a tree and raise
 * PropertyChanged("Children") for any change inside their Children list, so edits deep in the tree
 * reach every ancestor. SideMenuPage and SideMenuContentPanel are the right-hand containers. The
 * two designers route mouse hits and drops between the menu strip and the active page.
 * SideMenuPanelDesigner adds sample items to a fresh panel, adds each unsited page to the designer
 * container, and re-syncs pages on every ComponentChanged. SideMenuPageCollection keeps one page
 * per MenuKey. StringItemsEditor edits an Items collection as one entry per line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Windows.Forms.Design.Behavior;

namespace Smart.CustomComponents
{
    /// <summary>
    /// 菜单项节点数据模型 (纯数据)。
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class SideMenuItem : System.ComponentModel.INotifyPropertyChanged
    {
        private Image _icon;
        private bool _isExpanded;
        /// <summary>
        /// After construction _children is never null, because the constructor installs a list and
        /// the Children setter swaps a null value for an empty one.
        /// </summary>
        private BindingList<SideMenuItem> _children;
        private string _text = "";
        /// <summary>空构造 : Children 默认为空 BindingList。</summary>
        public SideMenuItem()
        {
            _children = new BindingList<SideMenuItem>();
            // Subscribing here means that adding, removing or resetting entries in the initial
            // list raises PropertyChanged("Children") on this node.
            HookChildren(_children);
        }

        /// <summary>节点显示文本。</summary>
        [DisplayName("显示文字")]
        [Category("菜单项")]
        [Description("菜单项显示文字。")]
        [DefaultValue("")]
        public string Text
        {
            get { return _text; }
            set
            {
                // Null is stored as an empty string, so Text never returns null, and assigning
                // null to an empty item raises no notification.
                string s = value ?? "";
                if (_text != s)
                {
                    _text = s;
                    OnPropertyChanged("Text");
                }
            }
        }

        /// <summary>节点图标 (可为 null)。</summary>
        [DisplayName("图标")]
        [Category("菜单项")]
        [Description("菜单项图标。")]
        [DefaultValue((string)null)]
        public Image Icon
        {
            get { return _icon; }
            set
            {
                // The comparison is by reference: a different Image object with the same pixels
                // still notifies, and assigning the same instance again does not.
                if (!object.ReferenceEquals(_icon, value))
                {
                    _icon = value;
                    OnPropertyChanged("Icon");
                }
            }
        }

        /// <summary>节点是否展开其子节点。</summary>
        [DisplayName("是否展开")]
        [Category("菜单项")]
        [Description("是否有子节点时展开子级。")]
        [DefaultValue(false)]
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        /// <summary>子节点集合。</summary>
        [DisplayName("子菜单")]
        [Category("菜单项")]
        [Description("子菜单集合。每项可继续编辑其 Children 形成多级菜单。")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Editor(typeof(MenuItemsChineseEditor), typeof(UITypeEditor))]
        [Localizable(false)]
        public BindingList<SideMenuItem> Children
        {
            get { return _children; }
            set
            {
                // Unhooking the old list before hooking the new one leaves exactly one ListChanged
                // subscription, even when the same list instance is assigned again. This setter
                // has no equality check, so both events always fire.
                if (value == null) value = new BindingList<SideMenuItem>();
                UnhookChildren(_children);
                _children = value;
                HookChildren(_children);
                // ChildrenChanged fires only when the whole list is replaced.
                // PropertyChanged("Children") follows it and also fires for edits inside the list,
                // through OnChildrenListChanged.
                OnChildrenChanged();
                OnPropertyChanged("Children");
            }
        }

        /// <summary>
        /// Children 集合被整体替换时触发。
        /// </summary>
        [Browsable(false)]
        public event EventHandler ChildrenChanged;

        /// <summary>属性变更通知。</summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>触发单个属性变更通知。</summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>触发 Children 集合变更事件。</summary>
        protected virtual void OnChildrenChanged()
        {
            if (ChildrenChanged != null)
                ChildrenChanged(this, EventArgs.Empty);
        }

        private void HookChildren(System.ComponentModel.IBindingList list)
        {
            if (list == null) return;
            list.ListChanged += OnChildrenListChanged;
        }

        private void UnhookChildren(System.ComponentModel.IBindingList list)
        {
            if (list == null) return;
            list.ListChanged -= OnChildrenListChanged;
        }

        /// <summary>
        /// Every ListChanged kind maps to the same notification. BindingList forwards
        /// PropertyChanged from its SideMenuItem entries as ItemChanged, so a grandchild's Text
        /// edit surfaces as PropertyChanged("Children") on its parent, then on the grandparent, and
        /// so on.
        /// </summary>
        private void OnChildrenListChanged(object sender, System.ComponentModel.ListChangedEventArgs e)
        {
            OnPropertyChanged("Children");
        }

        /// <summary>用于调试方便: 显示文本。</summary>
        public override string ToString()
        {
            // Empty text yields a placeholder instead of an empty string.
            return string.IsNullOrEmpty(_text) ? "(空)" : _text;
        }
    }

    /// <summary>
    /// SelectedNode 改变的事件参数。
    /// </summary>
    public class SelectedNodeChangedEventArgs : EventArgs
    {
        /// <summary>新选中的菜单项 (可为 null)。</summary>
        public SideMenuItem Node { get; private set; }
        /// <summary>构造事件参数。</summary>
        public SelectedNodeChangedEventArgs(SideMenuItem node)
        {
            Node = node;
        }
    }

    /// <summary>右侧内容页容器。</summary>
    [System.ComponentModel.ToolboxItem(false)]
    public class SideMenuPage : System.Windows.Forms.Panel
    {
        /// <summary>关联的菜单项文字(Key)。与 SideMenuPanel.MenuItems 中的菜单 Text 对应。</summary>
        [DisplayName("关联菜单键")]
        [Category("数据")]
        [Description("关联的菜单项文字(Key)。点击匹配的菜单项时自动显示本页。")]
        [DefaultValue("")]
        public string MenuKey { get => _menuKey; set => _menuKey = value ?? ""; }

        /// <summary>
        /// The MenuKey setter maps null to an empty string, so _menuKey is never null.
        /// </summary>
        private string _menuKey = "";

        /// <summary>构造 Page。</summary>
        public SideMenuPage()
        {
            this.BackColor = Color.White;
            // Dock Fill makes each page occupy its parent's whole client area.
            this.Dock = DockStyle.Fill;
        }
        public override string ToString() => string.IsNullOrEmpty(_menuKey) ? "(未关联)" : _menuKey;
    }

    /// <summary>
    /// 右侧内容容器占位 Panel。
    /// </summary>
    [ToolboxItem(false)]
    public class SideMenuContentPanel : Panel
    {
        /// <summary>
        /// While this field is null, the designer's CanDropAt allows every drop and
        /// GetActiveDropTarget returns null.
        /// </summary>
        internal SideMenuPanel Owner;
        public SideMenuContentPanel()
        {
            this.BackColor = Color.White;
        }
    }

    /// <summary>
    /// SideMenuContentPanel 的设计器 : 报告当前激活 Page 作为真正的 drop 目标。
    /// </summary>
    public class SideMenuContentPanelDesigner : ParentControlDesigner
    {
        /// <summary>
        /// 命中测试 : 未关联 Panel 时总是允许; 否则仅当存在激活 Page 时允许 drop。
        /// </summary>
        public bool CanDropAt(Point screenPt)
        {
            SideMenuContentPanel cp = Component as SideMenuContentPanel;
            // With no owner there is no page to route a drop to, so the check does not block it.
            if (cp?.Owner == null) return true;
            bool ok = cp.Owner.ActivePage != null;
            SideMenuPanel.DbgLog("ContentPanel.CanDropAt: ActivePage=" + (cp.Owner.ActivePage?.MenuKey ?? "NULL") + " => " + ok);
            return ok;
        }

        /// <summary>真正的 drop 目标是当前激活 Page。</summary>
        public Control GetActiveDropTarget()
        {
            SideMenuContentPanel cp = Component as SideMenuContentPanel;
            return cp?.Owner?.ActivePage;
        }
    }

    /// <summary>
    /// 侧滑菜单设计器 : 菜单区保留给控件自身交互,
    /// 暴露 ContentPanel 与各 Page 作为嵌套 drop 目标, 并在组件变更时同步页面。
    /// </summary>
    [ToolboxBitmap(typeof(TreeView))]
    public class SideMenuPanelDesigner : ParentControlDesigner
    {
        /// <summary>
        /// _exposedPages records the pages already added to the designer container, so repeated
        /// list changes do not add them twice. _contentExposed guards the one-time EnableDesignMode
        /// call. _missCount caps miss logging at three entries and is never reset.
        /// </summary>
        private readonly HashSet<SideMenuPage> _exposedPages = new HashSet<SideMenuPage>();
        private SideMenuPanel _panel;
        private int _missCount;
        private bool _contentExposed;
        private SideMenuItem _lastDesignSelected;

        /// <summary>初始化: 订阅设计器服务、补默认示例、暴露内部容器。</summary>
        public override void Initialize(System.ComponentModel.IComponent component)
        {
            SideMenuPanel.DbgLog("Designer.Initialize ENTER: component=" + (component?.GetType().FullName ?? "NULL"));
            base.Initialize(component);
            _panel = component as SideMenuPanel;
            if (_panel != null)
            {
                // Marks the panel as designer-hosted before the sample items and page sync below
                // run.
                _panel._designTimeFlag = true;
                var host  = GetService(typeof(IDesignerHost)) as IDesignerHost;
                // Sample items are added only when the host is not loading. While a saved form
                // loads, MenuItems may still be filling in from serialized code, so an empty count
                // then does not mean a new control.
                bool loading = host != null && host.Loading;
                // 首次创建 : 补默认菜单示例 + 生成页面
                if (host != null && !loading && _panel.MenuItems.Count == 0)
                {
                    _panel.AddDefaultSampleItems();
                    _panel.SyncPagesWithMenuItems();
                }
                // 把 ContentPanel 以及每个 Page 暴露给 Designer
                ExposeInnerContainers();

                // 订阅 SelectedNodeChanged : 自动把 PropertyGrid 选中对象替换为激活 Page
                _panel.SelectedNodeChanged += OnSelectedNodeChangedDesign;
                // 订阅 Pages 集合变化 : 自动暴露新增的 Page
                _panel.Pages.ListChanged += OnPagesListChangedDesign;

                // 订阅全局 ComponentChanged : 任意组件变更后自动同步 Pages
                var ccs = GetService(typeof(IComponentChangeService)) as IComponentChangeService;
                if (ccs != null)
                {
                    // The subscription is to the whole host, so a change to any component, not
                    // just this panel, triggers a page sync.
                    ccs.ComponentChanged += OnComponentChangedDesign;
                    SideMenuPanel.DbgLog("Designer: 已订阅 IComponentChangeService.ComponentChanged");
                }

                // Shows the page whose key matches the selected node's Text, or passes null when
                // no node is selected.
                _panel.ShowPage(_panel.SelectedNode?.Text);
            }
            SideMenuPanel.DbgLog("Designer.Initialize DONE: _panel=" + (_panel != null ? "OK" : "NULL"));
        }

        /// <summary>释放资源 : 退订事件。</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _panel != null)
            {
                // Detaches the same three handlers that Initialize attached, so a disposed
                // designer stops reacting to panel and host events.
                _panel.SelectedNodeChanged -= OnSelectedNodeChangedDesign;
                _panel.Pages.ListChanged -= OnPagesListChangedDesign;
                var ccs = GetService(typeof(IComponentChangeService)) as IComponentChangeService;
                if (ccs != null) ccs.ComponentChanged -= OnComponentChangedDesign;
            }
            base.Dispose(disposing);
        }

        /// <summary>任意设计时组件变更时: 同步 Pages</summary>
        private void OnComponentChangedDesign(object sender, ComponentChangedEventArgs e)
        {
            if (_panel == null) return;
            SideMenuPanel.DbgLog("OnComponentChangedDesign: component=" + (e.Component?.GetType().Name ?? "NULL")
                + " member=" + (e.Member?.Name ?? "NULL"));
            // e.Component is only logged; the sync always runs in full, whichever component
            // changed.
            _panel.SyncPagesWithMenuItems();
        }

        /// <summary>页面列表变化时尝试暴露新页面给 Designer。</summary>
        private void OnPagesListChangedDesign(object sender, System.ComponentModel.ListChangedEventArgs e)
        {
            // Every ListChanged kind re-runs exposure. The Site and _exposedPages checks inside
            // skip pages that were already handled.
            ExposeInnerContainers();
        }

        /// <summary>
        /// 通过 EnableDesignMode 暴露 ContentPanel, 并把每个尚无 Site 的 SideMenuPage 加入设计器容器,
        /// 使其获得 Site/Name, 从而可在 Page 上拖放控件并被正确序列化。
        /// </summary>
        private void ExposeInnerContainers()
        {
            if (_panel == null) return;
            try
            {
                // 1) ContentPanel 只暴露一次
                if (!_contentExposed)
                {
                    // EnableDesignMode makes the nested ContentPanel a design surface under the
                    // name ContentPanel. The flag prevents a second call on later list changes.
                    this.EnableDesignMode(_panel.ContentPanel, "ContentPanel");
                    _contentExposed = true;
                }
                // 2) 每个 Page → container.Add(page, name)
                var host = GetService(typeof(IDesignerHost)) as IDesignerHost;
                if (host != null)
                {
                    var nameSvc = host.GetService(typeof(System.ComponentModel.Design.Serialization.INameCreationService))
                        as System.ComponentModel.Design.Serialization.INameCreationService;
                    foreach (var page in _panel.Pages)
                    {
                        // A page is skipped if it already has a Site or was added here earlier.
                        if (page.Site == null && !_exposedPages.Contains(page))
                        {
                            // INameCreationService picks a name that is unique in the container.
                            // Without it, every page gets the fixed name sideMenuPage. If Add
                            // throws, for example on a name already in use, the catch below ends
                            // the loop and the remaining pages wait for the next call.
                            string name = nameSvc != null
                                ? nameSvc.CreateName(host.Container, page.GetType())
                                : "sideMenuPage";
                            host.Container.Add(page, name);
                            // A page is recorded only after Add succeeds, so a page whose Add
                            // threw is tried again on the next call.
                            _exposedPages.Add(page);
                            SideMenuPanel.DbgLog("Designer.Container.Add 页面: " + name);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                SideMenuPanel.DbgLog("Designer.ExposeInnerContainers 失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 设计时: SelectedNode 改变时，把 PropertyGrid 选中对象换成激活 Page。
        /// </summary>
        private void OnSelectedNodeChangedDesign(object sender, SelectedNodeChangedEventArgs e)
        {
            if (_panel == null) return;
            try
            {
                var selSvc = GetService(typeof(ISelectionService)) as ISelectionService;
                if (selSvc == null) return;

                // The selection moves only when a page is active; with no active page, the current
                // designer selection stays.
                if (_panel.ActivePage != null)
                {
                    selSvc.SetSelectedComponents(new[] { _panel.ActivePage }, SelectionTypes.Auto);
                    SideMenuPanel.DbgLog("Designer 选中 Page: " + _panel.ActivePage.MenuKey);
                }
            }
            catch (System.Exception ex)
            {
                SideMenuPanel.DbgLog("Designer 选中 Page 失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 命中测试: 仅在 MenuWidth 区返回 true (菜单区鼠标交互交给控件本身),
        /// 其余区域返回 false。
        /// </summary>
        protected override bool GetHitTest(Point point)
        {
            // Returning true passes the mouse message to the control itself. Design-time clicks in
            // the menu strip therefore reach the panel's own menu handling instead of selecting or
            // dragging the panel.
            if (_panel == null) return false;
            Point client;
            try { client = _panel.PointToClient(point); }
            catch (System.Exception ex)
            {
                SideMenuPanel.DbgLog("GetHitTest 坐标转换异常: " + ex.Message);
                return false;
            }
            // point is in screen coordinates; after conversion, the menu strip is 0 <= X <
            // MenuWidth across the full height. Example: with MenuWidth 200, client point (150,
            // 40) is a hit, while (200, 40) lies in the content side and returns false.
            bool inMenu = client.X >= 0 && client.X < _panel.MenuWidth
                       && client.Y >= 0 && client.Y < _panel.Height;
            if (inMenu)
            {
                SideMenuPanel.DbgLog(string.Format(
                    "GetHitTest HIT: screen={0},{1} client={2},{3} MenuWidth={4}",
                    point.X, point.Y, client.X, client.Y, _panel.MenuWidth));
                return true;
            }
            else
            {
                // Only the first three misses are ever logged by this designer, because the
                // counter is never reset.
                if (_missCount < 3)
                {
                    _missCount++;
                    SideMenuPanel.DbgLog(string.Format(
                        "GetHitTest MISS#{0}: adorner={1},{2} client={3},{4} MenuWidth={5} Size={6}x{7}",
                        _missCount, point.X, point.Y, client.X, client.Y,
                        _panel.MenuWidth, _panel.Width, _panel.Height));
                }
                return false;
            }
        }

        /// <summary>
        /// 可否放置 : MenuWidth 区域不允许 drop，其余区域允许。
        /// </summary>
        public bool CanDropAt(Point screenPt)
        {
            // CanDropAt answers true when there is no panel or the coordinate conversion fails.
            // Only the menu strip refuses drops, the inverse of GetHitTest.
            if (_panel == null) return true;
            Point client;
            try { client = _panel.PointToClient(screenPt); }
            catch { return true; }
            bool inMenu = client.X >= 0 && client.X < _panel.MenuWidth && client.Y >= 0 && client.Y < _panel.Height;
            // 菜单区不接收 drop
            if (inMenu)
            {
                return false;
            }
            return true;  // 内容区/其他 → 允许 drop
        }

        /// <summary>
        /// 真正的 drop 目标: 把当前激活的 Page 暴露给 IDropTarget 协议。
        /// </summary>
        public Control GetActiveDropTarget()
        {
            if (_panel == null) return null;
            var ap = _panel.ActivePage;
            SideMenuPanel.DbgLog("SideMenuPanelDesigner.GetActiveDropTarget: ActivePage=" + (ap?.MenuKey ?? "NULL"));
            // Returns the active page rather than the panel, so dropped controls land on the
            // visible page; the result is null when no page is active.
            return ap;
        }
    }

    /// <summary>
    /// 右侧内容页容器的集合 : 插入时按 MenuKey 去重。
    /// </summary>
    internal class SideMenuPageCollection : System.ComponentModel.BindingList<SideMenuPage>
    {
        /// <summary>插入时移除相同 MenuKey (大小写不敏感) 的旧项。</summary>
        protected override void InsertItem(int index, SideMenuPage item)
        {
            // Pages with an empty key are inserted without de-duplication, so several unkeyed
            // pages can coexist.
            if (item != null && !string.IsNullOrEmpty(item.MenuKey))
            {
                // Walking backwards keeps the indexes of unvisited items valid while RemoveAt
                // shifts the later ones.
                for (int i = Count - 1; i >= 0; i--)
                {
                    var exist = this[i];
                    // Re-inserting the same instance does not count as a duplicate of itself.
                    if (!ReferenceEquals(exist, item)
                        && string.Equals(exist.MenuKey, item.MenuKey, StringComparison.OrdinalIgnoreCase))
                    {
                        bool wasActive = false;
                        // The panel is resolved before RemoveAt, because FindPanel starts from
                        // this[0], and the page being removed may be that first, or only, entry.
                        SideMenuPanel panel = FindPanel();
                        if (panel != null && ReferenceEquals(panel.ActivePage, exist)) wasActive = true;
                        this.RemoveAt(i);
                        // Removing an item before the insertion point shifts the target slot left
                        // by one. Example: Count 3, index 3 (append), duplicate at 1. After the
                        // removal Count is 2 and index becomes 2, so the new page still goes to
                        // the end.
                        if (i < index) index--;
                        // When the removed page was the active one, the panel is asked to show the
                        // new page's key.
                        if (wasActive && panel != null) panel.ShowPage(item.MenuKey);
                    }
                }
            }
            base.InsertItem(index, item);
        }

        private SideMenuPanel FindPanel()
        {
            // FindPanel climbs from the first page's Parent. It returns null when the list is
            // empty or that page is not parented under a SideMenuPanel.
            System.Windows.Forms.Control c = Count > 0 ? this[0].Parent : null;
            while (c != null)
            {
                SideMenuPanel p = c as SideMenuPanel;
                if (p != null) return p;
                c = c.Parent;
            }
            return null;
        }
    }

    /// <summary>
    /// 多行列表编辑器 (每行一项)。
    /// </summary>
    internal class StringItemsEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
        {
            // Modal style makes the property grid show a button that opens the dialog.
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(System.ComponentModel.ITypeDescriptorContext context,
            IServiceProvider provider, object value)
        {
            // Without a context or an editor service, the value is returned unchanged and nothing
            // is edited.
            if (provider == null || context == null) return value;
            IWindowsFormsEditorService edSvc =
                (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            if (edSvc == null) return value;

            string current = "";
            if (value != null)
            {
                var list = new System.Collections.Generic.List<string>();
                // The current value may be any enumerable. Each entry becomes one line, and null
                // entries become empty lines, which the save step drops again.
                foreach (object item in (System.Collections.IEnumerable)value)
                    list.Add(item != null ? item.ToString() : "");
                current = string.Join(Environment.NewLine, list);
            }

            using (var dlg = new StringItemsDialog(current))
            {
                if (edSvc.ShowDialog(dlg) != DialogResult.OK) return value;
                string text = dlg.ItemsText;

                object instance = context.Instance;
                if (instance != null)
                {
                    // The edit is applied in place, through reflection on the instance's Items
                    // property, whatever that property's type is. The value parameter supplies
                    // only the initial text and the fallback result.
                    PropertyInfo pi = instance.GetType().GetProperty("Items");
                    if (pi != null)
                    {
                        object col = pi.GetValue(instance, null);
                        if (col != null)
                        {
                            MethodInfo clearM = col.GetType().GetMethod("Clear");
                            // Add overloads are tried in order: (object), then (string), then any
                            // method named Add.
                            MethodInfo addM = col.GetType().GetMethod("Add", new Type[] { typeof(object) })
                                           ?? col.GetType().GetMethod("Add", new Type[] { typeof(string) })
                                           ?? col.GetType().GetMethod("Add");
                            if (clearM != null && addM != null)
                            {
                                IComponentChangeService ccs =
                                    (IComponentChangeService)provider.GetService(typeof(IComponentChangeService));
                                PropertyDescriptor pd = context.PropertyDescriptor;
                                if (ccs != null && instance is System.ComponentModel.IComponent)
                                {
                                    // Changing and Changed notifications are sent around the edit
                                    // in place, so the designer marks the form as modified and can
                                    // undo the change. A refused Changing (e.g. a failed checkout)
                                    // cancels the edit; a failed Changed is ignored.
                                    try { ccs.OnComponentChanging((System.ComponentModel.IComponent)instance, pd); } catch { return value; }
                                }
                                // Clear runs before parsing, so confirming an empty dialog empties
                                // the collection.
                                clearM.Invoke(col, null);
                                // Splitting on CRLF, LF and CR handles mixed line endings.
                                // RemoveEmptyEntries together with the trim below means blank and
                                // whitespace-only lines add nothing. Example: "A\r\n\r\n  B \n"
                                // adds "A" and then "B".
                                foreach (string part in text.Split(new[] { Environment.NewLine, "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    string t = part.Trim();
                                    if (!string.IsNullOrEmpty(t)) addM.Invoke(col, new object[] { t });
                                }
                                if (ccs != null && instance is System.ComponentModel.IComponent)
                                {
                                    // The same collection is reported as both the old and the new
                                    // value, because it was changed in place.
                                    try { ccs.OnComponentChanged((System.ComponentModel.IComponent)instance, pd, col, col); } catch { }
                                }
                                return col;
                            }
                        }
                    }
                }
                return value;
            }
        }
    }

    /// <summary>
    /// 选项列表编辑窗口。
    /// </summary>
    internal class StringItemsDialog : Form
    {
        private TextBox _textBox;
        private Button _btnOk, _btnCancel;
        private Label _label;
        /// <summary>
        /// Read by the editor after the dialog closes; the splitting into items happens there, not
        /// here.
        /// </summary>
        public string ItemsText { get { return _textBox.Text; } }
        public StringItemsDialog(string currentText)
        {
            this.Text = "编辑选项（每行一个）";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            this.ClientSize = new System.Drawing.Size(350, 320);
            this.Font = new System.Drawing.Font("微软雅黑", 9f);

            _label = new Label();
            _label.Text = "每行输入一个选项：";
            _label.Location = new System.Drawing.Point(12, 12);
            _label.Size = new System.Drawing.Size(320, 20);

            _textBox = new TextBox();
            _textBox.Multiline = true;
            _textBox.ScrollBars = ScrollBars.Vertical;
            _textBox.Location = new System.Drawing.Point(12, 38);
            _textBox.Size = new System.Drawing.Size(326, 230);
            _textBox.Text = currentText ?? "";

            _btnOk = new Button();
            _btnOk.Text = "确定";
            // Setting DialogResult on the buttons closes the modal dialog with that result without
            // any click handlers. Only OK makes the editor apply the text.
            _btnOk.DialogResult = DialogResult.OK;
            _btnOk.Location = new System.Drawing.Point(180, 280);
            _btnOk.Size = new System.Drawing.Size(75, 30);

            _btnCancel = new Button();
            _btnCancel.Text = "取消";
            _btnCancel.DialogResult = DialogResult.Cancel;
            _btnCancel.Location = new System.Drawing.Point(263, 280);
            _btnCancel.Size = new System.Drawing.Size(75, 30);

            this.Controls.AddRange(new Control[] { _label, _textBox, _btnOk, _btnCancel });
            // The Esc key maps to the Cancel button.
            CancelButton = _btnCancel;
        }
    }
}
