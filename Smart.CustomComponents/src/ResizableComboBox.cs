/*
 * A custom-drawn combo box whose height can be set freely, unlike the native control, with items,
 * selection and text all kept in its own fields. ComboBoxItemCollection writes straight into the
 * owner's _selectedIndex and _sorted so the selection stays in step as items are inserted, removed
 * or sorted, and it repaints the owner after each change. In DropDown style a borderless child
 * TextBox handles editing; in the other styles the text is painted directly. Opening the list
 * creates a topmost DropDownForm holding an owner-drawn ListBox filled from a copy of the items.
 * Picking a row sets SelectedIndex and closes the form, and the form's Closed handler clears the
 * open state. The designer turns off design-time hit testing and allows sizing from all four
 * sides.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Smart.CustomComponents
{
    [ToolboxItem(true)]
    [ToolboxBitmap(typeof(ComboBox))]
    [DefaultProperty("Items")]
    [DefaultEvent("SelectedIndexChanged")]
    [Designer(typeof(ResizableComboBoxDesigner))]
    public class ResizableComboBox : Control
    {
        public event EventHandler SelectedIndexChanged;
        public event EventHandler SelectedValueChanged;
        public event EventHandler DropDown;
        public event EventHandler DropDownClosed;
        /// <summary>
        /// Raised only when the user types in the inner edit box, after Text has already taken the
        /// new value; Text changes made in code raise the base TextChanged instead.
        /// </summary>
        public event EventHandler TextChangedEx;

        /// <summary>
        /// Owned by this control for its whole lifetime; its overrides read and write
        /// _selectedIndex and _sorted directly.
        /// </summary>
        private readonly ResizableComboBox.ComboBoxItemCollection _items;
        /// <summary>
        /// Runs from -1 (no selection) to Count - 1; the SelectedIndex setter enforces this range,
        /// but the collection can also change this field directly.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// Never null, because the Text setter turns null into "".
        /// </summary>
        private string _text = "";
        private ComboBoxStyle _dropDownStyle = ComboBoxStyle.DropDownList;
        private bool _isHoverArrow;
        private bool _isPressedArrow;
        private bool _isHover;
        private int _maxDropDownItems = 8;
        /// <summary>
        /// A value of 0 or less makes the list use the control's own width.
        /// </summary>
        private int _dropDownWidth = 0;
        /// <summary>
        /// A value of 0 or less makes the list height come from the row count (see OpenDropDown).
        /// </summary>
        private int _dropDownHeight = 0;
        private bool _integralHeight = true;
        private bool _sorted = false;
        private bool _flat = false;
        /// <summary>
        /// Becomes true in OpenDropDown and goes back to false only in the drop-down form's Closed
        /// handler.
        /// </summary>
        private bool _dropDownOpen;
        /// <summary>
        /// Created on first use, only when the style becomes DropDown; after that it is hidden, not
        /// removed, when the style changes.
        /// </summary>
        private TextBox _innerEdit;
        /// <summary>
        /// Non-null only while a list is open; a new form is built each time the list opens.
        /// </summary>
        private DropDownForm _dropDownForm;

        private Color _borderColor = Color.FromArgb(173, 178, 184);
        private Color _hoverBorderColor = Color.FromArgb(64, 158, 255);
        private Color _arrowColor = Color.FromArgb(96, 98, 102);
        private Color _arrowHoverColor = Color.FromArgb(64, 158, 255);
        private Color _focusBackColor = Color.White;
        private Color _itemHoverColor = Color.FromArgb(230, 243, 255);
        /// <summary>
        /// Background of the highlighted row in the list, read directly by DropDownForm.OnDrawItem.
        /// </summary>
        private Color _itemSelectedColor = Color.FromArgb(200, 225, 250);

        public ResizableComboBox()
        {
            // Selectable lets the control take focus, so OnKeyDown receives keys.
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.DoubleBuffer |
                     ControlStyles.OptimizedDoubleBuffer, true);
            // With FixedHeight turned off, the control keeps whatever Height it is given.
            SetStyle(ControlStyles.FixedHeight, false);
            _items = new ResizableComboBox.ComboBoxItemCollection(this);
            BackColor = Color.White;
            ForeColor = Color.FromArgb(48, 49, 51);
            Font = new Font("微软雅黑", 9f);
            Cursor = Cursors.Hand;
            Size = new Size(120, 36);
        }

        /// <summary>
        /// Content serialization makes the designer write out the individual entries of the
        /// collection rather than replace the collection.
        /// </summary>
        [Editor(typeof(StringItemsEditor), typeof(UITypeEditor))]
        [Localizable(true)]
        [MergableProperty(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public ResizableComboBox.ComboBoxItemCollection Items => _items;

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public override string Text
        {
            get => _text;
            set
            {
                // Null becomes "", so _text is never null.
                string str = value ?? "";
                // This early return, together with the difference check in SyncInnerEditText,
                // stops the loop between the edit box's TextChanged event and this setter.
                if (_text == str)
                    return;
                _text = str;
                SyncInnerEditText();
                Refresh();
                // The value lives in _text and not in base.Text, so TextChanged has to be raised
                // here by hand. Setting Text never changes SelectedIndex.
                base.OnTextChanged(EventArgs.Empty);
            }
        }

        [Browsable(true)]
        [DefaultValue(-1)]
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // The range check runs before the equality test, so any value outside -1..Count-1
                // throws. Passing -1 clears the selection.
                if (value < -1 || value >= _items.Count)
                    throw new ArgumentOutOfRangeException(nameof(value));
                if (_selectedIndex == value)
                    return;
                _selectedIndex = value;
                // Text is updated before either event fires, so handlers see the new text. For
                // example, with items {"A","B"}, setting 1 makes Text "B"; a null item gives "".
                if (_selectedIndex >= 0)
                    Text = _items[_selectedIndex]?.ToString() ?? "";
                else
                    Text = "";
                OnSelectedIndexChanged(EventArgs.Empty);
                OnSelectedValueChanged(EventArgs.Empty);
            }
        }

        [Browsable(false)]
        public object SelectedItem
        {
            // Returns null instead of throwing when the stored index is out of range.
            get => _selectedIndex >= 0 && _selectedIndex < _items.Count ? _items[_selectedIndex] : null;
            set
            {
                // A value that is not in the list is ignored and the current selection stays.
                // IndexOf matches items using Equals.
                if (value == null) { SelectedIndex = -1; return; }
                int idx = _items.IndexOf(value);
                if (idx >= 0)
                    SelectedIndex = idx;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string SelectedText
        {
            get => _text;
            set
            {
                // Text is set first; the index then points at the first item whose ToString
                // matches it exactly (an ordinal, case-sensitive compare), or -1 if none matches.
                // For example, with items {"A","B","A"}, setting "A" gives index 0. The field is
                // written directly, so only SelectedIndexChanged fires, and it fires even when the
                // index stays the same.
                if (_text == value)
                    return;
                Text = value;
                int index = -1;
                for (int i = 0; i < _items.Count; i++)
                {
                    if (string.Equals(_items[i]?.ToString(), _text))
                    {
                        index = i;
                        break;
                    }
                }
                _selectedIndex = index;
                OnSelectedIndexChanged(EventArgs.Empty);
            }
        }

        [DefaultValue(ComboBoxStyle.DropDownList)]
        [Category("Behavior")]
        public ComboBoxStyle DropDownStyle
        {
            get => _dropDownStyle;
            set
            {
                if (_dropDownStyle == value)
                    return;
                _dropDownStyle = value;
                // Creates and shows the edit box when switching to DropDown, and hides it for the
                // other styles.
                SetupInnerEdit();
                Refresh();
            }
        }

        [DefaultValue(8)]
        [Localizable(true)]
        public int MaxDropDownItems
        {
            get => _maxDropDownItems;
            set
            {
                // Values below 1 are raised to 1.
                if (value < 1) value = 1;
                _maxDropDownItems = value;
            }
        }

        [DefaultValue(0)]
        [Localizable(true)]
        public int DropDownWidth
        {
            get => _dropDownWidth;
            set => _dropDownWidth = value;
        }

        [DefaultValue(0)]
        [Localizable(true)]
        public int DropDownHeight
        {
            get => _dropDownHeight;
            set
            {
                _dropDownHeight = value;
                // Any assignment turns IntegralHeight off, so IntegralHeight must be set after
                // DropDownHeight if it is to stay on.
                _integralHeight = false;
            }
        }

        [DefaultValue(true)]
        [Localizable(true)]
        public bool IntegralHeight
        {
            get => _integralHeight;
            set => _integralHeight = value;
        }

        [DefaultValue(false)]
        public bool Sorted
        {
            get => _sorted;
            set
            {
                if (_sorted == value) return;
                _sorted = value;
                // Turning Sorted on sorts the items now; turning it off leaves them in their
                // current order.
                if (_sorted)
                    _items.ApplySort();
            }
        }

        [DefaultValue(false)]
        [Category("Appearance")]
        public bool Flat
        {
            get => _flat;
            set
            {
                if (_flat == value) return;
                // When Flat is on, only the bottom border line is drawn (see OnPaint).
                _flat = value;
                Refresh();
            }
        }

        [Category("Appearance")]
        public Color BorderColor
        {
            get => _borderColor;
            // These colour setters repaint every time, with no check for an unchanged value.
            set { _borderColor = value; Refresh(); }
        }

        [Category("Appearance")]
        public Color HoverBorderColor
        {
            get => _hoverBorderColor;
            set { _hoverBorderColor = value; Refresh(); }
        }

        [Category("Appearance")]
        public Color ArrowColor
        {
            get => _arrowColor;
            set { _arrowColor = value; Refresh(); }
        }

        [Category("Appearance")]
        public Color ArrowHoverColor
        {
            get => _arrowHoverColor;
            set { _arrowHoverColor = value; Refresh(); }
        }

        [Browsable(false)]
        public bool DroppedDown => _dropDownOpen;

        /// <summary>
        /// Height - 4, kept between 20 and 28. For example, Height 36 gives 28 and Height 20 gives
        /// 20. Painting, hit testing and edit-box layout all use this value, so an override changes
        /// all three together.
        /// </summary>
        protected virtual int ArrowButtonWidth => Math.Min(28, Math.Max(20, Height - 4));

        private void SetupInnerEdit()
        {
            if (_dropDownStyle == ComboBoxStyle.DropDown)
            {
                if (_innerEdit == null)
                {
                    // Font and colours are copied once, here. Later, only a font change is passed
                    // on, through OnFontChanged.
                    _innerEdit = new TextBox
                    {
                        BorderStyle = BorderStyle.None,
                        Font = Font,
                        ForeColor = ForeColor,
                        BackColor = BackColor
                    };
                    _innerEdit.TextChanged += InnerEdit_TextChanged;
                    _innerEdit.KeyDown += InnerEdit_KeyDown;
                    // Added as a child so it receives focus and keys; while visible, its handlers
                    // route Enter and Escape to the list.
                    Controls.Add(_innerEdit);
                    LayoutInnerEdit();
                }
                _innerEdit.Visible = true;
            }
            else
            {
                if (_innerEdit != null)
                    _innerEdit.Visible = false;
            }
        }

        private void LayoutInnerEdit()
        {
            if (_innerEdit == null) return;
            int left = 6;
            int arrowW = ArrowButtonWidth;
            int inputH = FontHeight + 4;
            int top = Math.Max(0, (Height - inputH) / 2);
            // Inset 6 px on the left, ending 6 px short of the arrow, and centred vertically. For
            // example, with Width 120, Height 36, an arrow width of 28 and a FontHeight of 17:
            // inputH = 21, top = 7, width = 80.
            _innerEdit.Bounds = new Rectangle(left, top, Width - arrowW - left * 2, inputH);
        }

        private void SyncInnerEditText()
        {
            // Writes only when the text differs, which stops the TextChanged loop.
            if (_innerEdit != null && _innerEdit.Text != _text)
                _innerEdit.Text = _text;
        }

        private void InnerEdit_TextChanged(object sender, EventArgs e)
        {
            Text = _innerEdit.Text;
            TextChangedEx?.Invoke(this, EventArgs.Empty);
        }

        private void InnerEdit_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter or Ctrl+Down opens the list, which does nothing if it is already open or has
            // no items; Escape closes it only while it is open.
            if (e.KeyCode == Keys.Return || (e.KeyCode == Keys.Down && e.Control))
            {
                OpenDropDown();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape && _dropDownOpen)
            {
                CloseDropDown();
                e.Handled = true;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The edit box's bounds depend on Width, Height and the arrow width, so it has to be
            // laid out again.
            LayoutInnerEdit();
            Refresh();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // The edit box keeps its own font copy, so it is updated before layout, because its
            // height depends on FontHeight.
            if (_innerEdit != null)
                _innerEdit.Font = Font;
            LayoutInnerEdit();
            Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rect = ClientRectangle;
            using (SolidBrush brush = new SolidBrush(BackColor))
                g.FillRectangle(brush, rect);
            // The border uses the hover colour while the mouse is over the control or the list is
            // open.
            Color borderColor = (_isHover || _isHoverArrow || _dropDownOpen)
                ? _hoverBorderColor : _borderColor;
            using (Pen p = new Pen(borderColor))
            {
                if (_flat)
                    g.DrawLine(p, rect.Left, rect.Bottom - 1, rect.Right - 1, rect.Bottom - 1);
                else
                    g.DrawRectangle(p, 0, 0, rect.Width - 1, rect.Height - 1);
            }
            int arrowW = ArrowButtonWidth;
            // The arrow button takes the full height at the right edge, matching the area tested
            // by IsInArrowArea.
            Rectangle arrowRect = new Rectangle(rect.Right - arrowW, rect.Top, arrowW, rect.Height);
            DrawArrowButton(g, arrowRect);
            // The text is painted only when no visible edit box is showing it, so it is never
            // drawn twice.
            if (_dropDownStyle != ComboBoxStyle.DropDown || _innerEdit == null || !_innerEdit.Visible)
            {
                Rectangle textRect = new Rectangle(rect.Left + 6, rect.Top, rect.Width - arrowW - 12, rect.Height);
                DrawText(g, textRect);
            }
        }

        private void DrawArrowButton(Graphics g, Rectangle rect)
        {
            if (_isPressedArrow)
            {
                // A pressed button gets an alpha-40 tint, stronger than the alpha-20 tint used for
                // hover.
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(40, _arrowHoverColor)))
                    g.FillRectangle(bg, rect);
            }
            else if (_isHoverArrow)
            {
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(20, _arrowHoverColor)))
                    g.FillRectangle(bg, rect);
            }
            Color arrowColor = (_isHoverArrow || _isPressedArrow) ? _arrowHoverColor : _arrowColor;
            float cx = rect.X + rect.Width / 2f;
            float cy = rect.Y + rect.Height / 2f;
            // The triangle's half-width is 22% of the button's shorter side. For example, a 28x36
            // button gives size 6.16, with points (cx±6.16, cy-3.08) and (cx, cy+4.31), which
            // makes a triangle pointing down.
            float size = Math.Min(rect.Width, rect.Height) * 0.22f;
            using (SolidBrush brush = new SolidBrush(arrowColor))
            {
                PointF[] pts = new PointF[]
                {
                    new PointF(cx - size, cy - size * 0.5f),
                    new PointF(cx + size, cy - size * 0.5f),
                    new PointF(cx, cy + size * 0.7f)
                };
                g.FillPolygon(brush, pts);
            }
        }

        private void DrawText(Graphics g, Rectangle rect)
        {
            string text = _text;
            // Drawing is skipped only when the text is empty and nothing is selected.
            if (string.IsNullOrEmpty(text) && _selectedIndex < 0)
                return;
            using (SolidBrush brush = new SolidBrush(ForeColor))
            {
                using (StringFormat sf = new StringFormat
                {
                    LineAlignment = StringAlignment.Center,
                    Alignment = StringAlignment.Near,
                    FormatFlags = StringFormatFlags.NoWrap,
                    Trimming = StringTrimming.EllipsisCharacter
                })
                    g.DrawString(text, Font, brush, rect, sf);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool hoverArrow = IsInArrowArea(e.Location);
            // Repaints only when the arrow-hover state changes, not on every mouse move.
            if (hoverArrow != _isHoverArrow)
            {
                _isHoverArrow = hoverArrow;
                Refresh();
            }
            _isHover = true;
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
            _isHover = false;
            _isHoverArrow = false;
            Refresh();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
                return;
            // Focus is taken first so that later key presses reach OnKeyDown.
            Focus();
            // Clicking the arrow toggles the list in every style; clicking the body toggles it
            // only in DropDownList, so in Simple style a body click does nothing.
            if (IsInArrowArea(e.Location))
            {
                _isPressedArrow = true;
                Refresh();
                ToggleDropDown();
            }
            else if (_dropDownStyle == ComboBoxStyle.DropDownList)
            {
                ToggleDropDown();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_isPressedArrow)
            {
                _isPressedArrow = false;
                Refresh();
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
        }

        private bool IsInArrowArea(Point p)
        {
            int aw = ArrowButtonWidth;
            // Only X is tested: any point within the rightmost ArrowButtonWidth pixels counts,
            // whatever its Y.
            return p.X >= Width - aw && p.X < Width;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // F4 or Alt+Up/Down toggles the list. A plain Up or Down moves the selection one step
            // and stops at either end. From -1, Down selects 0 and Up does nothing; with no items,
            // neither key does anything.
            if (e.KeyCode == Keys.F4 || (e.Alt && (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)))
            {
                ToggleDropDown();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Down && _selectedIndex < _items.Count - 1)
            {
                SelectedIndex = _selectedIndex + 1;
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Up && _selectedIndex > 0)
            {
                SelectedIndex = _selectedIndex - 1;
                e.Handled = true;
            }
        }

        public void ToggleDropDown()
        {
            if (_dropDownOpen)
                CloseDropDown();
            else
                OpenDropDown();
        }

        public void OpenDropDown()
        {
            // Does nothing if the list is already open or there are no items.
            if (_dropDownOpen || _items.Count == 0)
                return;
            // Set before the form is built, so calls that arrive while it opens do nothing.
            _dropDownOpen = true;
            Point screenPos = PointToScreen(Point.Empty);
            Point dropDownPos = new Point(screenPos.X, screenPos.Y + Height);
            // A DropDownWidth above 0 replaces the control's width.
            int dropWidth = _dropDownWidth > 0 ? _dropDownWidth : Width;
            int itemH = Math.Max(22, FontHeight + 8);
            int maxItems = Math.Min(_maxDropDownItems, _items.Count);
            // Each row is at least 22 px high, or FontHeight + 8 if that is larger. For example,
            // with FontHeight 17 (so itemH = 25) and 10 items, 8 rows are shown and the height is
            // 8*25+2 = 202. With DropDownHeight 100, IntegralHeight on gives (98/25 = 3)*25+2 =
            // 77; with it off, the height is 100.
            int dropHeight = itemH * maxItems + 2;
            // A DropDownHeight above 0 replaces the row count; with IntegralHeight on it is cut
            // down to whole rows (at least one).
            if (_dropDownHeight > 0)
                dropHeight = _integralHeight ? Math.Max(1, (_dropDownHeight - 2) / itemH) * itemH + 2 : _dropDownHeight;
            // Uses the working area of the screen that contains the point just below the control.
            Rectangle screenRect = Screen.GetWorkingArea(dropDownPos);
            // If the list would run past the bottom, it moves above the control, but only if it
            // fits there; otherwise it stays below and overflows.
            if (dropDownPos.Y + dropHeight > screenRect.Bottom)
            {
                int flippedY = screenPos.Y - dropHeight;
                if (flippedY >= screenRect.Top)
                    dropDownPos = new Point(dropDownPos.X, flippedY);
            }
            // The list is shifted left to keep its right edge on screen; the left edge is not
            // checked.
            if (dropDownPos.X + dropWidth > screenRect.Right)
                dropDownPos = new Point(screenRect.Right - dropWidth, dropDownPos.Y);
            _dropDownForm = new DropDownForm(this, dropWidth, dropHeight, itemH);
            _dropDownForm.StartPosition = FormStartPosition.Manual;
            _dropDownForm.Location = dropDownPos;
            // A selection in the list comes back through OnDropDownSelected.
            _dropDownForm.SelectedIndexChanged += OnDropDownSelected;
            // This is the only place that resets _dropDownOpen and _dropDownForm, and it runs
            // however the form closes.
            _dropDownForm.Closed += delegate
            {
                _dropDownOpen = false;
                _dropDownForm = null;
                Refresh();
                OnDropDownClosed(EventArgs.Empty);
            };
            // DropDown is raised before the form appears.
            DropDown?.Invoke(this, EventArgs.Empty);
            // Show is not modal, so OpenDropDown returns while the list is still open.
            _dropDownForm.Show();
            Refresh();
        }

        public void CloseDropDown()
        {
            // Does nothing when no list is open; Close runs synchronously, so the Closed handler
            // has already reset the state when this call returns.
            _dropDownForm?.BeginClose();
        }

        private void OnDropDownSelected(object sender, int newIndex)
        {
            // Any change of the list selection, arrow keys included, sets the selection and closes
            // the list.
            SelectedIndex = newIndex;
            CloseDropDown();
        }

        protected virtual void OnSelectedIndexChanged(EventArgs e)
        {
            SelectedIndexChanged?.Invoke(this, e);
        }

        protected virtual void OnSelectedValueChanged(EventArgs e)
        {
            SelectedValueChanged?.Invoke(this, e);
        }

        protected virtual void OnDropDownClosed(EventArgs e)
        {
            DropDownClosed?.Invoke(this, e);
        }

        /// <summary>
        /// Collection overrides that repaint the owner and keep its selection index pointing at the
        /// same item.
        /// </summary>
        public class ComboBoxItemCollection : Collection<object>, IList, ICollection, IEnumerable
        {
            private readonly ResizableComboBox _owner;

            public ComboBoxItemCollection(ResizableComboBox owner)
            {
                _owner = owner;
            }

            protected override void InsertItem(int index, object item)
            {
                base.InsertItem(index, item);
                // With Sorted on, every insert re-sorts the whole list, so the insert index may
                // not be the item's final position.
                if (_owner._sorted) ApplySort();
                _owner.Refresh();
            }

            protected override void SetItem(int index, object item)
            {
                // Replacing an item does not re-sort the list or update the owner's Text.
                base.SetItem(index, item);
                _owner.Refresh();
            }

            protected override void RemoveItem(int index)
            {
                // Captured before removal so it can be compared with the removed index. For
                // example, with selection 3, removing index 1 gives 2.
                int selected = _owner._selectedIndex;
                base.RemoveItem(index);
                // Removing an item before the selection keeps the same item selected. Removing the
                // selected item clears the selection through SelectedIndex, which clears Text and
                // raises the selection events.
                if (index < selected) _owner._selectedIndex--;
                else if (index == selected) _owner.SelectedIndex = -1;
                // Clamps the index if it now points past the end.
                FixSelection();
            }

            protected override void ClearItems()
            {
                base.ClearItems();
                // After the items are cleared, -1 passes the range check; if the selection was
                // already -1, no events are raised.
                _owner.SelectedIndex = -1;
                _owner.Refresh();
            }

            public void AddRange(IEnumerable c)
            {
                // Each Add goes through InsertItem, so with Sorted on the list is re-sorted after
                // each item and again once at the end.
                foreach (object item in c) Add(item);
                if (_owner._sorted) ApplySort();
                _owner.Refresh();
            }

            public void Remove(object item)
            {
                // An item that is not found is ignored.
                int index = IndexOf(item);
                if (index >= 0) RemoveAt(index);
            }

            public new bool Contains(object item) => base.Contains(item);

            public new int IndexOf(object item) => base.IndexOf(item);

            /// <summary>
            /// Passes the ICollection copy on to the underlying list.
            /// </summary>
            public void CopyTo(Array array, int index) => ((ICollection)Items).CopyTo(array, index);

            /// <summary>
            /// Returns the position right after appending, which may not be where the item ends up
            /// when Sorted is on.
            /// </summary>
            int IList.Add(object item) { Add(item); return Count - 1; }
            object IList.this[int index]
            {
                get => base[index];
                set => base[index] = value;
            }
            bool IList.IsFixedSize => false;
            bool IList.IsReadOnly => false;
            bool ICollection.IsSynchronized => false;
            object ICollection.SyncRoot => this;

            internal void ApplySort()
            {
                // List.Sort uses the default comparer, so items must be comparable with one
                // another (for example, all strings); otherwise it throws
                // InvalidOperationException.
                if (Items is System.Collections.Generic.List<object> list)
                {
                    // The selected item is captured before sorting and looked up again afterwards;
                    // when items are equal, the first match wins.
                    object selected = _owner.SelectedItem;
                    list.Sort();
                    if (_owner._selectedIndex >= 0)
                    {
                        _owner._selectedIndex = selected != null ? IndexOf(selected) : -1;
                    }
                }
                _owner.Refresh();
            }

            private void FixSelection()
            {
                // With Count 0 this gives -1.
                if (_owner._selectedIndex >= Count) _owner._selectedIndex = Count - 1;
                _owner.Refresh();
            }
        }

        /// <summary>
        /// A borderless, topmost, fixed-size popup with no taskbar entry. It shows a copy of the
        /// owner's items made when it opens, so later changes to Items do not appear until it opens
        /// again.
        /// </summary>
        private class DropDownForm : Form
        {
            private readonly ResizableComboBox _owner;
            private readonly int _itemHeight;
            private readonly ListBox _listBox;
            /// <summary>
            /// Set once closing starts, so the deactivation timer does not close the form a second
            /// time.
            /// </summary>
            private bool _closing;

            /// <summary>
            /// Carries the list's new selected index to the owner.
            /// </summary>
            public event Action<object, int> SelectedIndexChanged;

            public DropDownForm(ResizableComboBox owner, int width, int height, int itemHeight)
            {
                _owner = owner;
                _itemHeight = itemHeight;
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                ControlBox = false;
                MinimizeBox = MaximizeBox = false;
                TopMost = true;
                BackColor = Color.White;
                AutoSize = false;
                // Equal minimum and maximum sizes lock the form to the size worked out by
                // OpenDropDown.
                MinimumSize = new Size(width, height);
                MaximumSize = new Size(width, height);
                _listBox = new ListBox
                {
                    Dock = DockStyle.Fill,
                    BorderStyle = BorderStyle.None,
                    Font = owner.Font,
                    ForeColor = owner.ForeColor,
                    BackColor = Color.White,
                    ItemHeight = itemHeight,
                    DrawMode = DrawMode.OwnerDrawFixed,
                    IntegralHeight = false,
                    MinimumSize = Size.Empty
                };
                foreach (object item in owner.Items)
                    _listBox.Items.Add(item);
                // The first selection is made before the handlers are attached, so it neither
                // sends a selection to the owner nor closes the form.
                if (owner.SelectedIndex >= 0 && owner.SelectedIndex < _listBox.Items.Count)
                    _listBox.SelectedIndex = owner.SelectedIndex;
                _listBox.DrawItem += OnDrawItem;
                _listBox.SelectedIndexChanged += OnListSelected;
                _listBox.MouseClick += OnListMouseClick;
                Controls.Add(_listBox);
                ClientSize = new Size(width, height);
            }

            private void OnDrawItem(object sender, DrawItemEventArgs e)
            {
                // Guards against the -1 index the ListBox can pass when it is empty.
                if (e.Index < 0 || e.Index >= _listBox.Items.Count)
                    return;
                e.DrawBackground();
                bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                Color bgColor = isSelected ? _owner._itemSelectedColor : Color.White;
                Color textColor = _owner.ForeColor;
                using (SolidBrush b = new SolidBrush(bgColor))
                    e.Graphics.FillRectangle(b, e.Bounds);
                using (SolidBrush brush = new SolidBrush(textColor))
                {
                    using (StringFormat sf = new StringFormat
                    {
                        LineAlignment = StringAlignment.Center,
                        FormatFlags = StringFormatFlags.NoWrap,
                        Trimming = StringTrimming.EllipsisCharacter
                    })
                        e.Graphics.DrawString(_listBox.Items[e.Index]?.ToString() ?? "", _listBox.Font, brush,
                            new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height), sf);
                }
                e.DrawFocusRectangle();
            }

            private void OnListSelected(object sender, EventArgs e)
            {
                // Ignores -1, so clearing the list selection sends nothing to the owner.
                if (_listBox.SelectedIndex >= 0)
                    SelectedIndexChanged?.Invoke(this, _listBox.SelectedIndex);
            }

            private void OnListMouseClick(object sender, MouseEventArgs e)
            {
                // Clicking a row closes the list even when that row was already selected and no
                // selection event fired.
                if (_listBox.IndexFromPoint(e.Location) >= 0)
                    BeginClose();
            }

            public void BeginClose()
            {
                // The flag is set before Close, which runs the owner's Closed handler
                // synchronously.
                _closing = true;
                Close();
            }

            protected override void OnDeactivate(EventArgs e)
            {
                base.OnDeactivate(e);
                if (!_closing)
                {
                    // A one-shot 100 ms WinForms timer checks again after the form loses
                    // activation, and closes it only if focus has not returned in the meantime.
                    Timer t = new Timer { Interval = 100 };
                    t.Tick += delegate
                    {
                        t.Stop();
                        t.Dispose();
                        if (!_closing && !ContainsFocus)
                            BeginClose();
                    };
                    t.Start();
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Rectangle rect = ClientRectangle;
                // Draws a one-pixel border in the owner's border colour.
                using (Pen p = new Pen(_owner._borderColor))
                    e.Graphics.DrawRectangle(p, 0, 0, rect.Width - 1, rect.Height - 1);
            }
        }
    }

    public class ResizableComboBoxDesigner : System.Windows.Forms.Design.ControlDesigner
    {
        public override void Initialize(System.ComponentModel.IComponent component)
        {
            base.Initialize(component);
        }

        protected override bool GetHitTest(Point point)
        {
            // Returning false means design-time mouse clicks go to the designer, not the control,
            // so clicking does not open the list.
            return false;
        }

        public override System.Windows.Forms.Design.SelectionRules SelectionRules
        {
            get
            {
                // Sizing from all four sides, together with FixedHeight turned off in the control,
                // lets the height be dragged in the designer.
                return System.Windows.Forms.Design.SelectionRules.Moveable
                     | System.Windows.Forms.Design.SelectionRules.Visible
                     | System.Windows.Forms.Design.SelectionRules.TopSizeable
                     | System.Windows.Forms.Design.SelectionRules.BottomSizeable
                     | System.Windows.Forms.Design.SelectionRules.LeftSizeable
                     | System.Windows.Forms.Design.SelectionRules.RightSizeable;
            }
        }
    }
}
