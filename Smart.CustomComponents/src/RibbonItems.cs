/*
 * Defines the editable ribbon model of tabs, groups and buttons: a tab holds its groups in a
 * BindingList and a group holds its buttons in one. Every level raises PropertyChanged. Each tab
 * and group also turns any ListChanged from its own list into PropertyChanged("Groups") or
 * PropertyChanged("Buttons"). BindingList reports PropertyChanged from its items as ItemChanged,
 * so a button edit rises to its group and then to its tab. A button's icon is held as a file path
 * and loaded into an Image as soon as the path is set.
 */
using System;
using System.ComponentModel;
using System.Drawing;

namespace Smart.CustomComponents
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class RibbonTab : INotifyPropertyChanged
    {
        /// <summary>
        /// The list is created and subscribed here, so Groups is never null and list changes are
        /// forwarded from the start.
        /// </summary>
        public RibbonTab() { _groups = new BindingList<RibbonGroup>(); _groups.ListChanged += OnGroupsListChanged; }

        [DisplayName("选项卡名称")]
        [Category("功能区")]
        [Description("选项卡顶部显示的文字。")]
        [DefaultValue("")]
        public string Text
        {
            get { return _text; }
            set
            {
                // A null value is stored as "", so Text is never null and ToString only has to
                // test for empty. Assigning the current value raises no event.
                string v = value ?? "";
                if (_text != v) { _text = v; OnPropertyChanged("Text"); }
            }
        }

        /// <summary>
        /// Content visibility makes the designer write code that fills the existing list item by
        /// item rather than assigning a new list.
        /// </summary>
        [DisplayName("分组集合")]
        [Category("功能区")]
        [Description("选项卡内的分组集合。每组可在其\"按钮集合\"中编辑按钮。")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Editor(typeof(RibbonGroupsEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [Localizable(false)]
        public BindingList<RibbonGroup> Groups
        {
            get { return _groups; }
            // The ListChanged forwarding moves from the old list to the new one.
            set { if (value == null) value = new BindingList<RibbonGroup>(); _groups.ListChanged -= OnGroupsListChanged; _groups = value; _groups.ListChanged += OnGroupsListChanged; OnGroupsChanged(); OnPropertyChanged("Groups"); }
        }

        /// <summary>
        /// Raised only when the whole list is replaced through the setter, not when groups are
        /// added or removed. Browsable(false) hides it from the property window.
        /// </summary>
        [Browsable(false)]
        public event EventHandler GroupsChanged;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local first, so a handler removed between the null check and
        /// the call cannot cause a null call.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(propertyName)); }
        protected virtual void OnGroupsChanged() { var h = GroupsChanged; if (h != null) h(this, EventArgs.Empty); }
        /// <summary>
        /// Every kind of list change (add, remove, reset, item edit) becomes one
        /// PropertyChanged("Groups") event that does not say which group changed.
        /// </summary>
        private void OnGroupsListChanged(object sender, ListChangedEventArgs e) { OnPropertyChanged("Groups"); }

        /// <summary>
        /// Shown by the collection editors and the property grid; a placeholder stands in while the
        /// name is empty.
        /// </summary>
        public override string ToString() { return string.IsNullOrEmpty(_text) ? "(未命名选项卡)" : _text; }

        private BindingList<RibbonGroup> _groups;
        private string _text = "";
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class RibbonGroup : INotifyPropertyChanged
    {
        /// <summary>
        /// Same pattern as RibbonTab: the list always exists and its ListChanged is forwarded from
        /// construction.
        /// </summary>
        public RibbonGroup() { _buttons = new BindingList<RibbonButton>(); _buttons.ListChanged += OnButtonsListChanged; }

        [DisplayName("分组名称")]
        [Category("功能区")]
        [Description("分组底部居中显示的名称。")]
        [DefaultValue("")]
        public string Text
        {
            get { return _text; }
            set
            {
                string v = value ?? "";
                if (_text != v) { _text = v; OnPropertyChanged("Text"); }
            }
        }

        [DisplayName("按钮集合")]
        [Category("功能区")]
        [Description("分组内的按钮集合。可设置每个按钮的文字与大小。")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Editor(typeof(RibbonButtonsEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [Localizable(false)]
        public BindingList<RibbonButton> Buttons
        {
            get { return _buttons; }
            // The ListChanged forwarding moves from the old list to the new one.
            set { if (value == null) value = new BindingList<RibbonButton>(); _buttons.ListChanged -= OnButtonsListChanged; _buttons = value; _buttons.ListChanged += OnButtonsListChanged; OnButtonsChanged(); OnPropertyChanged("Buttons"); }
        }

        /// <summary>
        /// Fires only when Buttons is assigned a new list; item edits arrive as
        /// PropertyChanged("Buttons").
        /// </summary>
        [Browsable(false)]
        public event EventHandler ButtonsChanged;
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(propertyName)); }
        protected virtual void OnButtonsChanged() { var h = ButtonsChanged; if (h != null) h(this, EventArgs.Empty); }
        private void OnButtonsListChanged(object sender, ListChangedEventArgs e) { OnPropertyChanged("Buttons"); }

        public override string ToString() { return string.IsNullOrEmpty(_text) ? "(未命名分组)" : _text; }

        private BindingList<RibbonButton> _buttons;
        private string _text = "";
    }

    /// <summary>
    /// Ribbon 按钮：支持大/小两种尺寸、图标、显示名称与启用状态。
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class RibbonButton : INotifyPropertyChanged
    {
        /// <summary>
        /// Kept apart from Text, so changing the visible caption does not change the value the
        /// click handlers dispatch on.
        /// </summary>
        [DisplayName("名称")]
        [Category("功能区")]
        [Description("按钮的编程名称(如 btnPaste)。在 ButtonClick 事件里按 e.Button.Name 派发逻辑,改显示文字不影响。")]
        [DefaultValue("")]
        public string Name
        {
            get { return _name; }
            set { string v = value ?? ""; if (_name != v) { _name = v; OnPropertyChanged("Name"); } }
        }

        // 主属性 = 图片文件路径。
        // 运行时按路径加载到带 Tag=路径 的 Image,展示/运行时读取无需资源。
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string ImageFile
        {
            get { return _imageFile; }
            // Setting the same path returns early with no reload. A new path is loaded at once,
            // and a failed load leaves the path stored with a null image. Both ImageFile and Image
            // are reported because the two change together.
            set {
                string v = value ?? "";
                if (_imageFile == v) return;
                _imageFile = v;
                _image = FromFile(v);
                OnPropertyChanged("ImageFile");
                OnPropertyChanged("Image");
            }
        }

        /// <summary>按文件路径加载图片(设计器展示 + 运行时共用);Image.Tag 记录路径供序列化辨认。失败返回 null。</summary>
        public static Image FromFile(string path)
        {
            // An empty or missing path returns null before any file is opened.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
            // Any exception from opening, copying or decoding the file ends in the catch, which
            // returns null.
            try
            {
                // The file is copied into a MemoryStream first so the file handle closes when the
                // using block ends. The image is created from that memory copy rather than the
                // open file; the copy is rewound first and stays undisposed, because GDI+ reads
                // it for as long as the image lives.
                using (var fs = System.IO.File.OpenRead(path))
                {
                    var ms = new System.IO.MemoryStream();
                    fs.CopyTo(ms);
                    ms.Position = 0;
                    Image img = Image.FromStream(ms);
                    // The path is stored on the image itself, so later code can tell which file an
                    // Image came from.
                    img.Tag = path;
                    return img;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Stores the given image as is, with no equality check, and leaves ImageFile as it was.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Image Image
        {
            get { return _image; }
            set { _image = value; OnPropertyChanged("Image"); }
        }

        /// <summary>
        /// This is the visible, serialized face of the icon path, while ImageFile is hidden from
        /// both grid and code. Naming the editor by string resolves FileNameEditor at design time
        /// without a compile-time reference to System.Design.
        /// </summary>
        [DisplayName("图标")]
        [Category("功能区")]
        [Description("选择图标图片文件。保存后以路径形式写进代码,不产生 resx 依赖;留空则清除图标。")]
        [Editor("System.Windows.Forms.Design.FileNameEditor, System.Design", typeof(System.Drawing.Design.UITypeEditor))]
        public string 图标
        {
            get { return _imageFile; }        // 直接用我们自己的文件路径属性,FileNameEditor 读写它
            // Goes through ImageFile, so choosing a file in the editor loads the image and raises
            // both notifications.
            set { ImageFile = value ?? ""; }
        }

        [DisplayName("显示文字")]
        [Category("功能区")]
        [Description("按钮上显示的文字。")]
        [DefaultValue("")]
        public string Text
        {
            get { return _text; }
            set { string v = value ?? ""; if (_text != v) { _text = v; OnPropertyChanged("Text"); } }
        }

        /// <summary>
        /// The DefaultValue matches the field initializer Small, so an unchanged size is not
        /// written into the generated code.
        /// </summary>
        [DisplayName("按钮大小")]
        [Category("功能区")]
        [Description("大按钮为整块竖排(上图标位下文字),小按钮为细长条。")]
        [DefaultValue(RibbonButtonSize.Small)]
        public RibbonButtonSize SizeStyle
        {
            get { return _sizeStyle; }
            set { if (_sizeStyle != value) { _sizeStyle = value; OnPropertyChanged("SizeStyle"); } }
        }

        [DisplayName("是否启用")]
        [Category("功能区")]
        [Description("禁用后按钮文字变灰且不响应点击。")]
        [DefaultValue(true)]
        public bool Enabled
        {
            get { return _enabled; }
            set { if (_enabled != value) { _enabled = value; OnPropertyChanged("Enabled"); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(propertyName)); }
        public override string ToString() { return string.IsNullOrEmpty(_text) ? "(未命名按钮)" : _text; }

        private string _text = "";
        private string _name = "";
        private string _imageFile = "";
        private Image _image;
        private RibbonButtonSize _sizeStyle = RibbonButtonSize.Small;
        private bool _enabled = true;
    }
}
