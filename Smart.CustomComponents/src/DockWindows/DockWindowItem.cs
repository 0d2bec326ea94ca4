/*
 * Holds the designer-editable settings of one dock window: class name, title, persist key, dock
 * state, sizes, flags and XML bodies. Setters normalize their input: blank names and titles fall
 * back to defaults, sizes are clamped to minimums, and null XML strings become "". The persist key
 * follows ClassName until it is set explicitly. ExplicitPersistString exposes only that explicit
 * value, which is what DockWindowStore saves, while DockLayoutXmlBuilder matches windows by
 * PersistString.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace Smart.CustomComponents.DockWindows
{
    public class DockWindowItem
    {
        private string _className = "DockWindow";
        private string _title = "停靠窗口";
        private string _persistString;      // 持久键（布局匹配 PersistString）；为空时回退为 ClassName
        private bool _persistStringDirty;   // 标记 PersistString 是否被显式设置（区分显式值与回退值）
        private DockState _dockState = DockState.DockLeft;
        private int _defaultWidth = 220;
        private int _defaultHeight = 180;
        private bool _fixedPosition = false;
        private bool _showCloseButton = true;
        /// <summary>
        /// The XML strings start as "" and their getters also map null to "", so readers never see
        /// null.
        /// </summary>
        private string _contentXml = "";
        private string _columnsXml = "";
        private string _sourceFile = "";

        public DockWindowItem()
        {
        }

        [Category("设计")]
        [Description("生成的窗口类名，如 ToolWindow；也是布局文件匹配用的默认 PersistString")]
        [DefaultValue("DockWindow")]
        [DisplayName("类名")]
        public string ClassName
        {
            get { return _className; }
            set
            {
                // The value is trimmed after the blank check, so "  Tool  " becomes "Tool". While
                // no key has been set explicitly, the key is copied along with it.
                if (string.IsNullOrWhiteSpace(value)) value = "DockWindow";
                _className = value.Trim();
                if (!_persistStringDirty) _persistString = _className;
            }
        }

        [Category("设计")]
        [Description("停靠窗口的标题文字")]
        [DefaultValue("停靠窗口")]
        [DisplayName("标题")]
        public string Title
        {
            get { return _title; }
            set { _title = string.IsNullOrWhiteSpace(value) ? "停靠窗口" : value; }
        }

        [Category("设计")]
        [Description("布局文件恢复时的匹配键，一般与类名相同；改过类名后如需保持旧布局可单独固定")]
        [DefaultValue("")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string PersistString
        {
            // Example: after ClassName "A" and PersistString "Old", this returns "Old" and keeps
            // it when ClassName later becomes "B". An empty stored key reads back as the current
            // class name.
            get { return string.IsNullOrEmpty(_persistString) ? _className : _persistString; }
            // Any assignment, even "", marks the key explicit, so later ClassName changes stop
            // copying into the field. An empty value still reads as ClassName through the getter.
            set { _persistString = value; _persistStringDirty = true; }
        }

        /// <summary>The key as set explicitly, or "" while it follows ClassName; this is what is saved.</summary>
        internal string ExplicitPersistString { get { return _persistStringDirty ? _persistString ?? "" : ""; } }

        [Category("布局")]
        [Description("窗口停靠的位置")]
        [DefaultValue(DockState.DockLeft)]
        [TypeConverter(typeof(DockStateChineseConverter))]
        [DisplayName("停靠位置")]
        public DockState DockState
        {
            get { return _dockState; }
            set { _dockState = value; }
        }

        [Category("布局")]
        [Description("停靠在左侧/右侧时的窗口宽度（像素）")]
        [DefaultValue(220)]
        [DisplayName("默认宽度")]
        public int DefaultWidth
        {
            get { return _defaultWidth; }
            // Widths below 80 are raised to 80; for example, 50 becomes 80.
            set { _defaultWidth = Math.Max(80, value); }
        }

        [Category("布局")]
        [Description("停靠在顶部/底部时的窗口高度（像素）")]
        [DefaultValue(180)]
        [DisplayName("默认高度")]
        public int DefaultHeight
        {
            get { return _defaultHeight; }
            // Heights below 60 are raised to 60.
            set { _defaultHeight = Math.Max(60, value); }
        }

        [Category("布局")]
        [Description("固定位置：True=窗口固定在设定的停靠位置，运行时不可拖动或改停靠")]
        [DefaultValue(false)]
        [DisplayName("固定位置")]
        public bool FixedPosition
        {
            get { return _fixedPosition; }
            set { _fixedPosition = value; }
        }

        [Category("布局")]
        [Description("显示关闭按钮：False=窗口标题栏不显示 × 且不可关闭")]
        [DefaultValue(true)]
        [DisplayName("显示关闭按钮")]
        public bool ShowCloseButton
        {
            get { return _showCloseButton; }
            set { _showCloseButton = value; }
        }

        /// <summary>
        /// 窗口正文的 XML 字符串；null 视为空串。
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string ContentXml
        {
            get { return _contentXml ?? ""; }
            set { _contentXml = value ?? ""; }
        }

        /// <summary>
        /// 列模板的 XML 字符串；null 视为空串。
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string ColumnsXml
        {
            get { return _columnsXml ?? ""; }
            set { _columnsXml = value ?? ""; }
        }

        /// <summary>
        /// 正文来源文件的路径；null 视为空串。
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string SourceFile
        {
            get { return _sourceFile ?? ""; }
            set { _sourceFile = value ?? ""; }
        }

        /// <summary>是否带有窗口正文 XML。</summary>
        [Browsable(false)]
        public bool HasContent
        {
            // Reads the field directly, so whitespace-only content counts as no content.
            get { return !string.IsNullOrWhiteSpace(_contentXml); }
        }

        public override string ToString()
        {
            // Formats as class name with the title in full-width parentheses, for example
            // ToolWindow（Output）.
            return string.IsNullOrEmpty(Title) ? ClassName : ClassName + "（" + Title + "）";
        }
    }
}
