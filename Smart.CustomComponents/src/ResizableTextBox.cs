/*
 * A WinForms control that draws its own border and placeholder around a borderless TextBox child,
 * which does the actual editing. At run time the constructor, or OnHandleCreated if the
 * constructor did not, creates the child, centres it vertically and sets its visibility. At design
 * time no child exists, and the pass-through properties keep their values in fields. Focus and
 * hover flags, set from the child's focus events and the outer mouse events, choose the border
 * colour in OnPaint. The child is hidden when it is empty, unfocused and a placeholder is set, so
 * the placeholder can be painted in its place; clicks and Tab entry reveal and focus the child
 * again.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Smart.CustomComponents
{
    /// <summary>
    /// 可调整大小的文本框（支持占位符、悬停/聚焦边框颜色与扁平模式）
    /// 设计器特性：
    ///   - 可直接从工具箱拖放到窗体设计器
    ///   - 设计时可通过大小调整句柄改变控件尺寸
    /// </summary>
    [ToolboxItem(true)]
    [DefaultProperty("Text")]
    [DefaultEvent("TextChanged")]
    [Designer(typeof(ResizableTextBoxDesigner))]
    [ToolboxBitmap(typeof(TextBox))]
    public class ResizableTextBox : Control
    {
        // ================= 内部声明 =================
        private TextBox _innerEdit;

        /// <summary>
        /// _isHover stays true while the pointer is over the outer control or its child. _isFocused
        /// follows the child's GotFocus/LostFocus, not the outer control's focus, and takes
        /// priority over hover when OnPaint picks the border colour.
        /// </summary>
        private bool _isHover = false;
        private bool _isFocused = false;

        // 内部文本框内容变化时触发
        public event EventHandler TextChanged;

        /// <summary>
        /// Placeholder and colour state read by OnPaint; the public setters for these repaint
        /// immediately.
        /// </summary>
        private string _placeholderText = "";
        private Color _placeholderColor = Color.FromArgb(192, 196, 206);
        private Color _borderColor = Color.FromArgb(173, 178, 184);
        private Color _hoverBorderColor = Color.FromArgb(64, 158, 255);
        private Color _focusBorderColor = Color.FromArgb(64, 158, 255);
        private bool _flat = false;
        // Values of the pass-through properties, kept while there is no inner box (at design time)
        private int _maxLength = 32767;
        private bool _readOnly = false;
        private CharacterCasing _characterCasing = CharacterCasing.Normal;
        private char _passwordChar = '\0';
        private HorizontalAlignment _textAlign = HorizontalAlignment.Left;

        // ================= 构造函数 =================
        public ResizableTextBox()
        {
            // 启用绘画样式（双缓冲）
            SetStyle(ControlStyles.UserPaint | 
                     ControlStyles.ResizeRedraw | 
                     ControlStyles.Selectable | 
                     ControlStyles.AllPaintingInWmPaint | 
                     ControlStyles.DoubleBuffer | 
                     ControlStyles.OptimizedDoubleBuffer, true);

            // Cleared so the height can be set freely; LayoutInnerEdit then centres the
            // single-line child within whatever height is chosen.
            SetStyle(ControlStyles.FixedHeight, false);

            // 默认白色背景
            BackColor = Color.White;
            ForeColor = Color.FromArgb(48, 49, 51);
            Font = new Font("微软雅黑", 9F);

            // The I-beam also shows over the padding around the child, so the whole frame reads as
            // one text field.
            Cursor = Cursors.IBeam;

            // 默认大小：宽 120 × 高 36（外框大小，内部文本框垂直居中）
            Size = new Size(120, 36);

            // 设计时不创建内部文本框
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                // Order matters: the child must exist before it can be laid out. Visibility is
                // evaluated with an empty placeholder here, so the child starts visible.
                CreateInnerEdit();
                LayoutInnerEdit();
                UpdateInnerEditVisibility();
            }
        }

        /// <summary>
        /// 控件句柄已创建：若内部文本框尚未创建，则在此补建。
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // 设计模式下不创建内部文本框
            if (this.DesignMode) return;

            // DesignMode only becomes true once the control is sited, so the license usage mode is
            // checked as well, matching the constructor's test.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;
            // Covers the case where the constructor skipped creation; the null check keeps a
            // second child from being added when one already exists.
            if (_innerEdit == null)
            {
                CreateInnerEdit();
                LayoutInnerEdit();
                UpdateInnerEditVisibility();
            }
        }

        private void CreateInnerEdit()
        {
            // The child copies the outer font and colours and takes the pass-through values held
            // in the fields, so settings made before the child existed are applied to it.
            _innerEdit = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Font = this.Font,
                ForeColor = this.ForeColor,
                BackColor = this.BackColor,
                Text = "",
                Multiline = false,
                MaxLength = _maxLength,
                ReadOnly = _readOnly,
                CharacterCasing = _characterCasing,
                PasswordChar = _passwordChar,
                TextAlign = _textAlign
            };
            // Uses the same dimmed background the ReadOnly setter applies, so a box created
            // read-only looks the same as one switched to read-only later.
            if (_readOnly) _innerEdit.BackColor = SystemColors.Control;

            _innerEdit.TextChanged += InnerEdit_TextChanged;
            // 聚焦状态以内部文本框的 GotFocus/LostFocus 为准
            _innerEdit.GotFocus += InnerEdit_GotFocus;
            _innerEdit.LostFocus += InnerEdit_LostFocus;
            // 按键事件转发给外层控件的 virtual 方法
            _innerEdit.KeyDown += (s, e) => this.OnKeyDown(e);
            _innerEdit.KeyPress += (s, e) => this.OnKeyPress(e);
            _innerEdit.KeyUp += (s, e) => this.OnKeyUp(e);
            // Leaving the child onto the outer frame must keep hover on, so the pointer is tested
            // against the outer client area. Hover only clears when the pointer leaves the whole
            // control.
            _innerEdit.MouseLeave += (s, e) => { _isHover = ClientRectangle.Contains(PointToClient(Cursor.Position)); Refresh(); };

            // As a child control, the TextBox paints over the outer control's drawn background
            // within its own bounds.
            Controls.Add(_innerEdit);
        }

        private void LayoutInnerEdit()
        {
            // Returns early when there is no usable child, which is the case at design time and
            // after disposal.
            if (_innerEdit == null || _innerEdit.IsDisposed) return;

            // 扁平/实线两种模式左右内边距不同；按当前控件高度垂直居中。
            int hPad = _flat ? 2 : 4;
            // PreferredHeight follows the font; with a height of 36 and a preferred height of,
            // say, 17, the child is placed at py = (36 - 17) / 2 = 9.
            int ph = _innerEdit.PreferredHeight;
            int py = (Height - ph) / 2;
            // When the control is shorter than a text line, the offset is clamped to 0 so the
            // child starts at the top.
            if (py < 0) py = 0;
            // For example, a width of 120 in bordered mode gives w = 120 - 8 = 112. If the control
            // is narrower than twice the padding, w falls back to Width - 2, and never goes below
            // 1.
            int w = Width - hPad * 2;
            if (w < 1) w = Math.Max(1, Width - 2);
            _innerEdit.Bounds = new Rectangle(hPad, py, w, ph);
            _innerEdit.Padding = new Padding(1, 0, 0, 0);
        }

        private void InnerEdit_TextChanged(object sender, EventArgs e)
        {
            // base.OnTextChanged runs the inherited text-changed handling, then this class's own
            // TextChanged event is raised with this control as sender. Visibility is rechecked
            // because switching between empty and non-empty can show or hide the placeholder.
            base.OnTextChanged(EventArgs.Empty);
            TextChanged?.Invoke(this, e);
            UpdateInnerEditVisibility();
            Refresh();
        }

        private void InnerEdit_GotFocus(object sender, EventArgs e)
        {
            _isFocused = true;
            UpdateInnerEditVisibility();
            Refresh();
        }

        private void UpdateInnerEditVisibility()
        {
            if (_innerEdit == null || _innerEdit.IsDisposed) return;

            // The child is shown when it has text, has focus, or no placeholder is set. Only the
            // remaining case (empty, unfocused, placeholder set) hides it, so that OnPaint draws
            // the placeholder.
            bool shouldShow = (!string.IsNullOrEmpty(_innerEdit.Text) || _isFocused)
                              || string.IsNullOrEmpty(_placeholderText);
            // Visible is written only when it changes, so keystrokes that don't change the outcome
            // leave it alone.
            if (_innerEdit.Visible != shouldShow)
            {
                _innerEdit.Visible = shouldShow;
            }
        }

        private void InnerEdit_LostFocus(object sender, EventArgs e)
        {
            _isFocused = false;
            UpdateInnerEditVisibility();
            Refresh();
        }

        // ================= 设计器属性 =================
        // 注意：以下属性以内置 TextBox 为蓝本进行公开/转发。
        // 这样设计器生成的代码（textBox1.Text = ..., .MaxLength = ... 等）可以直接作用到本控件上。

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public override string Text
        {
            // With a child, Text reads from and writes to the child. Without one, as at design
            // time, it uses the inherited storage, which is what the designer serializes.
            get => _innerEdit?.Text ?? base.Text;
            set
            {
                if (_innerEdit != null)
                {
                    // The comparison skips the write, and the child's TextChanged, when the value
                    // is unchanged; null is written as an empty string.
                    if (_innerEdit.Text != value)
                    {
                        _innerEdit.Text = value ?? "";
                    }
                }
                else
                {
                    base.Text = value;
                }
            }
        }

        [DefaultValue(32767)]
        [Category("Behavior")]
        [Description("用户可在文本框中输入的最大字符数")]
        public int MaxLength
        {
            // Each pass-through property keeps its value in a field while there is no inner box,
            // so a designer-set value is shown and serialized, and a box created later takes it.
            get => _innerEdit?.MaxLength ?? _maxLength;
            set
            {
                _maxLength = value;
                if (_innerEdit != null) _innerEdit.MaxLength = value;
            }
        }

        [DefaultValue(false)]
        [Category("Behavior")]
        [Description("是否只读(只读时不可编辑,但仍可聚焦选中文本)")]
        public bool ReadOnly
        {
            get => _innerEdit?.ReadOnly ?? _readOnly;
            set
            {
                _readOnly = value;
                if (_innerEdit != null)
                {
                    _innerEdit.ReadOnly = value;
                    // 只读时稍微调暗底色，与 TextBox 的默认观感一致
                    _innerEdit.BackColor = value ? SystemColors.Control : this.BackColor;
                }
            }
        }

        [DefaultValue(CharacterCasing.Normal)]
        [Category("Behavior")]
        [Description("字符大小写转换:Normal=不转换 / Upper=全大写 / Lower=全小写")]
        public CharacterCasing CharacterCasing
        {
            get => _innerEdit?.CharacterCasing ?? _characterCasing;
            set
            {
                _characterCasing = value;
                if (_innerEdit != null) _innerEdit.CharacterCasing = value;
            }
        }

        [DefaultValue('\0')]
        [Category("Behavior")]
        [Description("密码遮罩字符。设为非 \\0 则输入内容显示为该字符(如 '*')")]
        public char PasswordChar
        {
            get => _innerEdit?.PasswordChar ?? _passwordChar;
            set
            {
                _passwordChar = value;
                if (_innerEdit != null) _innerEdit.PasswordChar = value;
            }
        }

        [DefaultValue(HorizontalAlignment.Left)]
        [Category("Behavior")]
        [Description("文本水平对齐方式")]
        public HorizontalAlignment TextAlign
        {
            get => _innerEdit?.TextAlign ?? _textAlign;
            set
            {
                _textAlign = value;
                if (_innerEdit != null) _innerEdit.TextAlign = value;
            }
        }

        [DefaultValue("")]
        [Category("Appearance")]
        [Description("占位符文本。当 Text 为空且未聚焦时显示,提示用户输入")]
        public string PlaceholderText
        {
            get => _placeholderText;
            set
            {
                if (_placeholderText != value)
                {
                    // Null is stored as empty, so the getter never returns null and the visibility
                    // test treats it as "no placeholder".
                    _placeholderText = value ?? "";
                    UpdateInnerEditVisibility();
                    Refresh();
                }
            }
        }

        [DefaultValue(false)]
        [Category("Appearance")]
        [Description("扁平化模式:只画底边线(类似 Material Design 输入框)")]
        public bool Flat
        {
            get => _flat;
            set
            {
                if (_flat != value)
                {
                    _flat = value;
                    // The horizontal padding depends on Flat (2 when flat, 4 when bordered), so
                    // the child is laid out again before repainting.
                    LayoutInnerEdit();
                    Refresh();
                }
            }
        }

        [Category("Appearance")]
        [Description("常态边框颜色")]
        public Color BorderColor
        {
            get => _borderColor;
            // The colour setters repaint even when the value is unchanged.
            set { _borderColor = value; Refresh(); }
        }

        [Category("Appearance")]
        [Description("悬停时边框颜色")]
        public Color HoverBorderColor
        {
            get => _hoverBorderColor;
            set { _hoverBorderColor = value; Refresh(); }
        }

        [Category("Appearance")]
        [Description("聚焦时边框颜色")]
        public Color FocusBorderColor
        {
            get => _focusBorderColor;
            set { _focusBorderColor = value; Refresh(); }
        }

        [Category("Appearance")]
        [Description("占位符文字颜色")]
        public Color PlaceholderColor
        {
            get => _placeholderColor;
            set { _placeholderColor = value; Refresh(); }
        }

        /// <summary>
        /// Hides Control.Focus rather than overriding it, so only calls made through a
        /// ResizableTextBox reference reach the child. With no child it does nothing.
        /// </summary>
        public new void Focus()
        {
            _innerEdit?.Focus();
        }

        public void SelectAll()
        {
            _innerEdit?.SelectAll();
        }

        public void Select(int start, int length)
        {
            _innerEdit?.Select(start, length);
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int SelectionStart
        {
            // Without a child, the selection reads as start 0, length 0 and empty text.
            get => _innerEdit?.SelectionStart ?? 0;
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int SelectionLength
        {
            get => _innerEdit?.SelectionLength ?? 0;
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string SelectedText
        {
            get => _innerEdit?.SelectedText ?? "";
            set { if (_innerEdit != null) _innerEdit.SelectedText = value; }
        }

        // ================= 重写事件 =================
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Re-centres the child for the new size before repainting the frame.
            LayoutInnerEdit();
            Refresh();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            if (_innerEdit != null) _innerEdit.Font = this.Font;
            LayoutInnerEdit();
            Refresh();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            // A read-only child keeps its dimmed system colour instead of following BackColor.
            if (_innerEdit != null && !_innerEdit.ReadOnly)
                _innerEdit.BackColor = this.BackColor;
            Refresh();
        }

        protected override void OnForeColorChanged(EventArgs e)
        {
            base.OnForeColorChanged(e);
            if (_innerEdit != null) _innerEdit.ForeColor = this.ForeColor;
            Refresh();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _isHover = true;
            Refresh();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Moving onto the inner box also leaves this control; the pointer is still over it.
            _isHover = ClientRectangle.Contains(PointToClient(Cursor.Position));
            Refresh();
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (!this.DesignMode && _innerEdit != null)
            {
                // The child is unhidden first, because it is invisible while the placeholder shows
                // and a hidden control cannot take focus. Its GotFocus then sets _isFocused, which
                // keeps it visible.
                if (!_innerEdit.Visible) _innerEdit.Visible = true;
                _innerEdit.Focus();
            }
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            // Tabbing onto the control gives focus to this outer control, which takes no text: the
            // inner box is revealed and focused as on a click, so typed keys reach it.
            if (!this.DesignMode && _innerEdit != null)
            {
                if (!_innerEdit.Visible) _innerEdit.Visible = true;
                _innerEdit.Focus();
            }
        }

        // ================= 绘制 =================
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Named 'inner', but this is the whole client area, not the child's bounds.
            Rectangle inner = ClientRectangle;

            // 底色
            using (var bg = new SolidBrush(BackColor))
                g.FillRectangle(bg, inner);

            // 边框颜色
            Color borderColor = _isFocused ? _focusBorderColor
                              : _isHover ? _hoverBorderColor
                              : _borderColor;

            // Focus beats hover, and hover beats the normal colour; a focused control under the
            // pointer draws FocusBorderColor.
            using (var pen = new Pen(borderColor, 1.0f))
            {
                if (_flat)
                {
                    // 扁平模式:只画底边线
                    g.DrawLine(pen, inner.Left, inner.Bottom - 1, inner.Right - 1, inner.Bottom - 1);
                }
                else
                {
                    // Width - 1 and Height - 1 keep the one-pixel right and bottom edges inside
                    // the client area, where they would otherwise be clipped.
                    g.DrawRectangle(pen, 0, 0, inner.Width - 1, inner.Height - 1);
                }
            }

            // 占位符
            if (_innerEdit != null && !_innerEdit.Visible && !string.IsNullOrEmpty(_placeholderText))
            {
                // Painted only when UpdateInnerEditVisibility has hidden the child. At design time
                // there is no child, so no placeholder is drawn.
                using (var brush = new SolidBrush(_placeholderColor))
                using (var sf = new StringFormat
                {
                    LineAlignment = StringAlignment.Center,
                    Alignment = StringAlignment.Near,
                    FormatFlags = StringFormatFlags.NoWrap,
                    Trimming = StringTrimming.EllipsisCharacter
                })
                {
                    // Uses the same horizontal padding as LayoutInnerEdit so the placeholder
                    // starts where typed text would. It is vertically centred, kept to one line
                    // and trimmed with an ellipsis.
                    int hPad = _flat ? 2 : 4;
                    var r = new Rectangle(hPad, 0, inner.Width - hPad * 2, inner.Height);
                    g.DrawString(_placeholderText, Font, brush, r, sf);
                }
            }
        }
    }

    // ================= 设计器 =================
    /// <summary>
    /// ResizableTextBox 自定义设计器
    /// 允许用户通过设计器的大小调整句柄调整控件物理尺寸
    /// （内部文本框会随外部控件尺寸自动垂直居中）
    /// </summary>
    internal class ResizableTextBoxDesigner : ControlDesigner
    {
        public ResizableTextBoxDesigner()
        {
            // Shows sizing handles; together with FixedHeight being cleared, this lets the height
            // be dragged in the designer.
            AutoResizeHandles = true;
        }

        /// <summary>
        /// Returning false means the designer never passes mouse input to the control, so clicks
        /// select and drag it.
        /// </summary>
        protected override bool GetHitTest(Point point)
        {
            // 禁用命中测试，确保设计时可以直接选中控件
            return false;
        }

        protected override void PreFilterProperties(System.Collections.IDictionary properties)
        {
            base.PreFilterProperties(properties);

            // 设计时隐藏不合适的设计器属性
            string[] propsToHide = new string[] 
            { 
                "Margin",
                "Padding",
                "ImeMode",
                "AccessibleDescription",
                "AccessibleName",
                "AccessibleRole",
                "AllowDrop"
            };

            // Each listed property that is present is replaced by a copy marked Browsable(false),
            // which hides it from the property grid. Names that are absent are skipped.
            foreach (var prop in propsToHide)
            {
                if (properties.Contains(prop))
                {
                    var descriptor = properties[prop] as PropertyDescriptor;
                    if (descriptor != null)
                    {
                        properties[prop] = TypeDescriptor.CreateProperty(
                            descriptor.ComponentType,
                            descriptor,
                            new Attribute[] { new BrowsableAttribute(false) });
                    }
                }
            }
        }
    }
}
