/*
 * A hand-painted ribbon control. OnPaint lays out the tab strip and the active tab's groups and
 * buttons from the Tabs → Groups → Buttons object tree, and records every drawn tab and button
 * rectangle in _tabHits and _hits. The mouse handlers test positions only against those
 * rectangles, so hit testing reflects the most recent paint and finds nothing before the first
 * one. Clicking a tab changes ActiveTabIndex. At run time, a press and release on the same enabled
 * button raises ButtonClick; at design time the same gesture can drag the button to a new position
 * in a Buttons collection and notify the designer's change service. The Hook/Unhook methods
 * subscribe to list and property change notifications across the whole tree, so any edit triggers
 * a repaint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Threading;

namespace Smart.CustomComponents
{
    /// <summary>
    ///     仿 Office 功能区(Ribbon)组件，外观由 OnPaint 纯手绘：
    ///       · 顶部选项卡标签条，点击标签切换活动选项卡；
    ///       · 下方内容区绘制活动选项卡的分组，分组内为大按钮与小按钮(小按钮每列 3 行)，组名在底部；
    ///       · 运行时点击按钮触发 ButtonClick；设计时点击按钮不触发事件，可拖动按钮调整顺序。
    /// </summary>
    [ToolboxItem(true)]
    [DefaultProperty("Tabs")]
    [DefaultEvent("ButtonClick")]
    [ToolboxBitmap(typeof(MenuStrip))]
    [Designer(typeof(RibbonStripDesigner))]
    public class RibbonStrip : UserControl
    {
        /// <summary>
        /// Base layout sizes in pixels. The tab bar, group label and large-button text heights can
        /// be raised further by the font-derived properties below.
        /// </summary>
        internal const int TabBarHeight = 26;
        private const int GroupLabelHeight = 18;
        private const int ContentPadding = 4;
        private const int GroupGap = 4;
        private const int LargeButtonWidth = 58;
        private const int LargeButtonHeight = 64;
        private const int SmallButtonHeight = 24;
        private const int SmallButtonWidth = 46;
        private const int SmallRowsPerColumn = 3;

        /// <summary>
        /// Each height grows with the font. With a Font.Height of 17, GroupLabelH is Math.Max(18,
        /// 21) = 21 and TabBarH is Math.Max(26, 26) = 26. Only fonts taller than these thresholds
        /// push the layout down.
        /// </summary>
        private int GroupLabelH { get { return Math.Max(GroupLabelHeight, Font.Height + 4); } }
        private int TabBarH { get { return Math.Max(TabBarHeight, Font.Height + 9); } }
        private int LargeButtonTextH { get { return Math.Max(20, Font.Height + 4); } }

        /// <summary>
        /// Every layout size is computed from Font during painting, so a repaint is all that is
        /// needed to apply a new font.
        /// </summary>
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            Invalidate();
        }

        /// <summary>
        /// Raised from OnMouseUp, and only at run time, when the left button is pressed and
        /// released over the same enabled button.
        /// </summary>
        public event EventHandler<RibbonButtonEventArgs> ButtonClick;

        // ── 选项卡状态 ───────────────────────────────────────────
        private BindingList<RibbonTab> _tabs;
        /// <summary>
        /// Index into _tabs of the tab whose groups are painted. The ActiveTabIndex setter and
        /// ClampActiveTab keep it within 0..Count-1, or at 0 when there are no tabs.
        /// </summary>
        private int _activeTabIndex;
        // 强制设计时标记，用于在 Site 尚未挂接时仍判定为设计时。
        internal bool _designTimeFlag;

        public RibbonStrip()
        {
            // Layout depends on Width and Height, so ResizeRedraw repaints on every resize.
            // AllPaintingInWmPaint together with OptimizedDoubleBuffer draws through an off-screen
            // buffer, so the full redraw done on each Invalidate does not flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            // Field initializers run before the constructor body, so _tabBarColor already holds
            // its default here, and BackColor starts out matching TabBarColor.
            BackColor = _tabBarColor;
            Font = new Font("Microsoft YaHei UI", 9f);
            // Hooking the empty list subscribes to its ListChanged event, so tabs added later by
            // SeedDefaultTabs or the designer are hooked through OnTabListChanged.
            _tabs = new BindingList<RibbonTab>();
            HookTabs(_tabs);
            MinimumSize = new Size(240, 80);
            Size = new Size(600, 150);
        }
        // 将默认选项卡演示项播种进 Tabs。
        internal void SeedDefaultTabs()
        {
            // Builds two demo tabs whose groups each hold one large and two small buttons. Each
            // call appends them again to the current Tabs list, and the list hooks trigger the
            // repaint.
            var home = new RibbonTab { Text = "开始" };
            var clip = new RibbonGroup { Text = "剪贴板" };
            clip.Buttons.Add(new RibbonButton { Text = "粘贴", SizeStyle = RibbonButtonSize.Large });
            clip.Buttons.Add(new RibbonButton { Text = "剪切" });
            clip.Buttons.Add(new RibbonButton { Text = "复制" });
            home.Groups.Add(clip);
            var fmt = new RibbonGroup { Text = "字体" };
            fmt.Buttons.Add(new RibbonButton { Text = "加粗", SizeStyle = RibbonButtonSize.Large });
            fmt.Buttons.Add(new RibbonButton { Text = "斜体" });
            fmt.Buttons.Add(new RibbonButton { Text = "下划线" });
            home.Groups.Add(fmt);
            var align = new RibbonGroup { Text = "对齐方式" };
            align.Buttons.Add(new RibbonButton { Text = "左对齐", SizeStyle = RibbonButtonSize.Large });
            align.Buttons.Add(new RibbonButton { Text = "居中" });
            align.Buttons.Add(new RibbonButton { Text = "右对齐" });
            home.Groups.Add(align);
            var ins = new RibbonTab { Text = "插入" };
            var charts = new RibbonGroup { Text = "图表" };
            charts.Buttons.Add(new RibbonButton { Text = "柱形图", SizeStyle = RibbonButtonSize.Large });
            charts.Buttons.Add(new RibbonButton { Text = "折线图" });
            charts.Buttons.Add(new RibbonButton { Text = "饼图" });
            ins.Groups.Add(charts);
            _tabs.Add(home);
            _tabs.Add(ins);
        }

        /// <summary>
        /// Content serialization makes the designer write out the items inside the list rather than
        /// assign a new list. The custom editor edits the nested tab/group/button tree.
        /// </summary>
        [DisplayName("选项卡集合")]
        [Category("功能区")]
        [Description("功能区选项卡集合。每项可在其\"分组集合\"中继续编辑分组,分组内可编辑按钮。")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Editor(typeof(RibbonTabsEditor), typeof(UITypeEditor))]
        [Localizable(false)]
        public BindingList<RibbonTab> Tabs
        {
            get { return _tabs; }
            set
            {
                // Null is replaced by an empty list so painting and hit testing can read Count
                // without checks. The old list is unhooked before the swap so its later edits no
                // longer repaint this control; then the active index is pulled back into the range
                // of the new list.
                if (value == null) value = new BindingList<RibbonTab>();
                UnhookTabs(_tabs);
                _tabs = value;
                HookTabs(_tabs);
                DbgLog("Tabs setter: 替换集合, 项数=" + _tabs.Count);
                ClampActiveTab();
                Invalidate();
            }
        }

        [DisplayName("活动选项卡索引")]
        [Category("功能区")]
        [Description("当前显示的选项卡索引(从 0 开始)。")]
        [DefaultValue(0)]
        public int ActiveTabIndex
        {
            get { return _activeTabIndex; }
            set
            {
                // Clamps into range before storing. With 3 tabs, a value of 5 becomes 2 and -1
                // becomes 0; with no tabs, any value is stored as 0. A repaint is requested only
                // when the stored index actually changes.
                int idx = value;
                if (idx < 0) idx = 0;
                if (_tabs.Count > 0 && idx > _tabs.Count - 1) idx = _tabs.Count - 1;
                if (_tabs.Count == 0) idx = 0;
                if (_activeTabIndex != idx)
                {
                    _activeTabIndex = idx;
                    Invalidate();
                }
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public RibbonTab ActiveTab
        {
            get
            {
                // Returns null instead of throwing when the list is empty or the index is out of
                // range. OnPaint uses this null to draw the empty-state hint.
                if (_tabs == null || _activeTabIndex < 0 || _activeTabIndex >= _tabs.Count) return null;
                return _tabs[_activeTabIndex];
            }
        }

        /// <summary>
        /// Each appearance setter repaints immediately. The DefaultValue matches the field's
        /// initial color, so an unchanged value is treated as default by the designer.
        /// </summary>
        [DisplayName("强调色")]
        [Category("功能区外观")]
        [Description("选中选项卡下划线与文字强调色(默认 Excel 绿)。")]
        [DefaultValue(typeof(Color), "33, 115, 70")]
        public Color AccentColor
        {
            get { return _accentColor; }
            set { _accentColor = value; Invalidate(); }
        }

        [DisplayName("选项卡条底色")]
        [Category("功能区外观")]
        [Description("顶部选项卡条的背景色。")]
        [DefaultValue(typeof(Color), "243, 242, 241")]
        public Color TabBarColor
        {
            get { return _tabBarColor; }
            // The tab bar color is also copied into BackColor so the base class background matches
            // the strip.
            set { _tabBarColor = value; BackColor = value; Invalidate(); }
        }

        [DisplayName("内容区底色")]
        [Category("功能区外观")]
        [Description("选项卡下方内容区的背景色。")]
        [DefaultValue(typeof(Color), "255, 255, 255")]
        public Color ContentColor
        {
            get { return _contentColor; }
            set { _contentColor = value; Invalidate(); }
        }

        [DisplayName("分组分隔线颜色")]
        [Category("功能区外观")]
        [Description("分组右侧竖线与组名上方横线的颜色。")]
        [DefaultValue(typeof(Color), "180, 180, 180")]
        public Color SeparatorColor
        {
            get { return _separatorColor; }
            set { _separatorColor = value; Invalidate(); }
        }

        // 外观由本组件自绘，隐藏基类的前景色与背景图属性。
        [System.ComponentModel.Browsable(false)]
        public new Color ForeColor { get { return base.ForeColor; } set { base.ForeColor = value; } }
        /// <summary>
        /// These still forward to the base properties; only their appearance in the property
        /// browser is suppressed.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public new Image BackgroundImage { get { return base.BackgroundImage; } set { base.BackgroundImage = value; } }
        [System.ComponentModel.Browsable(false)]
        public new ImageLayout BackgroundImageLayout { get { return base.BackgroundImageLayout; } set { base.BackgroundImageLayout = value; } }

        // ── 状态 ──────────────────────────────────────────────
        private Color _tabBarColor = Color.FromArgb(243, 242, 241);
        /// <summary>
        /// State colors used by the painting code. Of these, only the accent, tab bar, content and
        /// separator colors are exposed as properties.
        /// </summary>
        private Color _contentColor = Color.White;
        private Color _accentColor = Color.FromArgb(33, 115, 70);
        private Color _tabTextColor = Color.FromArgb(68, 68, 68);
        private Color _hoverColor = Color.FromArgb(205, 230, 247);
        private Color _pressedColor = Color.FromArgb(172, 211, 233);
        private Color _separatorColor = Color.FromArgb(180, 180, 180);
        private Color _groupLabelColor = Color.FromArgb(110, 110, 110);
        /// <summary>
        /// _hoverIndex and _pressedIndex are positions in _hits, not in any Buttons collection, and
        /// -1 means none. They stay meaningful only while the layout does not change between
        /// paints.
        /// </summary>
        private int _hoverIndex = -1;
        private int _pressedIndex = -1;

        // 点击命中记录: 每帧 OnPaint 时重建。
        private readonly List<RibbonHit> _hits = new List<RibbonHit>();
        /// <summary>
        /// Tab label rectangles from the last paint, each paired with its index in _tabs. Tabs that
        /// did not fit within the width are absent, so they cannot be clicked.
        /// </summary>
        private readonly List<RibbonTabHit> _tabHits = new List<RibbonTabHit>();
        /// <summary>
        /// A tab index as returned by HitTestTab, or -1 when the pointer is over no tab.
        /// </summary>
        private int _hoverTabIndex = -1;

        // 拖拽换位: 设计时在按钮上按下并拖动 → 实时高亮落点 → 完成时更改按钮在集合中的顺序。
        private RibbonButton _dragBtn;
        /// <summary>
        /// The source group is captured at mouse down so the button can be removed from it on drop,
        /// even after _hits has been rebuilt.
        /// </summary>
        private RibbonGroup _dragSrcGroup;
        /// <summary>
        /// _dragArmed is set by a design-time press over a button. _dragActive becomes true only
        /// after the pointer moves far enough, so a plain click never reorders anything.
        /// </summary>
        private bool _dragArmed;
        private bool _dragActive;
        private Point _dragStart;
        private Point _dragCur;
        private RibbonGroup _dropGroup;
        /// <summary>
        /// An index within _dropGroup.Buttons; -1 means there is no valid target, and a release
        /// then cancels the drag.
        /// </summary>
        private int _dropIndex = -1;            // 插入位置(0..n)
        private Point _dropIndicator;           // 落点竖线起点
        private int _dropIndicatorHeight;

        // ════════════════════════════════════════════════════
        //  绘制(纯手绘)
        // ════════════════════════════════════════════════════
        /// <summary>
        /// 绘制顶部选项卡条与活动选项卡的内容区(分组、大/小按钮、组名、分隔线)，
        /// 并记录标签命中区(_tabHits)与按钮命中区(_hits)；拖拽中再绘制落点竖线与跟随提示。
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.None;
            // The hit lists are cleared before drawing so they describe exactly this frame. Every
            // later mouse handler, and FillButtonState, index into them.
            _hits.Clear();
            _tabHits.Clear();

            int w = Width;
            int h = Height;

            // ── 1) 顶部选项卡 ──────────────────────────────────
            using (SolidBrush brTabBar = new SolidBrush(_tabBarColor))
            {
                g.FillRectangle(brTabBar, 0, 0, w, TabBarH);
            }
            // Tabs are laid out left to right starting at x = 2. Each label is its text width plus
            // 24 pixels of padding.
            int tx = 2;
            for (int i = 0; i < _tabs.Count; i++)
            {
                RibbonTab t = _tabs[i];
                string text = string.IsNullOrEmpty(t.Text) ? "(未命名)" : t.Text;
                int tw = TextRenderer.MeasureText(text, Font).Width + 24;
                bool active = (i == _activeTabIndex);
                Rectangle rc = new Rectangle(tx, 0, tw, TabBarH);
                _tabHits.Add(new RibbonTabHit(rc, i));

                // The active tab is filled with the content color down to 2 pixels below the bar,
                // which is where the content area starts, so the tab joins its content. A 2-pixel
                // accent underline is drawn at the bottom of the bar.
                if (active)
                {
                    using (SolidBrush br = new SolidBrush(_contentColor))
                        g.FillRectangle(br, rc.X, 0, rc.Width, TabBarH + 2);
                    using (SolidBrush br = new SolidBrush(_accentColor))
                        g.FillRectangle(br, rc.X, TabBarH - 2, rc.Width, 2);
                }
                else if (i == _hoverTabIndex)
                {
                    using (SolidBrush br = new SolidBrush(_hoverColor))
                        g.FillRectangle(br, rc);
                }
                TextRenderer.DrawText(g, text, Font, rc,
                    active ? _accentColor : _tabTextColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                tx += tw;
                // Once the running x passes the control width, the remaining tabs are neither
                // drawn nor recorded, so clicking cannot activate them.
                if (tx > w) { break; }
            }

            // ── 2) 内容区 ──────────────────────────────────────
            Rectangle content = new Rectangle(0, TabBarH + 2, w, h - TabBarH - 2);
            using (SolidBrush br = new SolidBrush(_contentColor))
                g.FillRectangle(br, content);

            // With no active tab, only a centred hint is drawn and _hits stays empty, so no button
            // can be hovered, pressed or dragged.
            RibbonTab tab = ActiveTab;
            if (tab == null)
            {
                TextRenderer.DrawText(g, "无选项卡:请在属性面板\"选项卡集合\"中添加", Font, content, Color.Gray,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }

            // ── 3) 分组与按钮 ──────────────────────────────────
            int top = content.Y;
            // bodyH is the button area above the group label strip. For example, a height of 150
            // with TabBarH 26 and GroupLabelH 18 gives a content height of 122 and a bodyH of 104,
            // leaving availH 96 for buttons after padding.
            int bodyH = content.Height - GroupLabelH;
            int gx = ContentPadding;
            foreach (RibbonGroup grp in tab.Groups)
            {
                int groupLeft = gx;
                int bx = gx + ContentPadding;
                int by = top + ContentPadding;
                int availH = bodyH - ContentPadding * 2;
                // Large buttons take the full available height, but never less than 40 pixels;
                // both branches together amount to Math.Max(availH, 40).
                int largeH = availH >= LargeButtonHeight ? availH : Math.Max(availH, 40);

                // Large buttons are placed first, in collection order, and small ones after them.
                // Visual order can therefore differ from the order in Buttons when sizes are
                // mixed. Each large button is at least 58 pixels wide, or its text width plus 12
                // if that is wider.
                foreach (RibbonButton btn in grp.Buttons.Where(b => b.SizeStyle == RibbonButtonSize.Large))
                {
                    int textW = TextRenderer.MeasureText(btn.Text ?? "", Font, Size.Empty, TextFormatFlags.NoPadding).Width;
                    int bw = Math.Max(LargeButtonWidth, textW + 12);
                    Rectangle rc = new Rectangle(bx, by, bw, largeH);
                    // The hit must be added before DrawLargeButton, because FillButtonState treats
                    // the last entry in _hits as the button being drawn when comparing against
                    // _hoverIndex and _pressedIndex.
                    _hits.Add(new RibbonHit(rc, tab, grp, btn));
                    DrawLargeButton(g, btn, rc);
                    bx += bw + GroupGap;
                }

                List<RibbonButton> smalls = grp.Buttons.Where(b => b.SizeStyle == RibbonButtonSize.Small).ToList();
                if (smalls.Count > 0)
                {
                    // Small buttons fill columns of three, top to bottom. Ceiling division gives
                    // the column count: 4 small buttons give (4 + 2) / 3 = 2 columns, the second
                    // holding one button.
                    int columns = (smalls.Count + SmallRowsPerColumn - 1) / SmallRowsPerColumn;
                    for (int col = 0; col < columns; col++)
                    {
                        int colW = SmallButtonWidth;
                        for (int row = 0; row < SmallRowsPerColumn; row++)
                        {
                            int k = col * SmallRowsPerColumn + row;
                            // A column's width is that of the widest of its up to three buttons,
                            // floored at 46, so every button in the column shares one width.
                            if (k < smalls.Count) colW = Math.Max(colW, MeasureSmallButtonWidth(smalls[k]));
                        }
                        for (int row = 0; row < SmallRowsPerColumn; row++)
                        {
                            int k = col * SmallRowsPerColumn + row;
                            if (k >= smalls.Count) break;
                            // Rows are stacked every 28 pixels (24 height plus a 4-pixel gap) from
                            // the top padding, whatever the available height.
                            Rectangle rc = new Rectangle(bx, top + ContentPadding + row * (SmallButtonHeight + 4), colW, SmallButtonHeight);
                            _hits.Add(new RibbonHit(rc, tab, grp, smalls[k]));
                            DrawSmallButton(g, smalls[k], rc);
                        }
                        bx += colW + GroupGap;
                    }
                }

                int labelW = TextRenderer.MeasureText(grp.Text ?? "", Font).Width + 16;
                // Group width spans from groupLeft to the last button's right edge plus padding,
                // but is never narrower than the label. One 58-pixel large button in a group
                // starting at x = 4 leaves bx = 70, giving 70 - 4 + 4 - 4 = 66.
                int groupW = Math.Max(bx - GroupGap + ContentPadding - groupLeft, labelW);
                // With no buttons, bx never moved past groupLeft + ContentPadding, so the group is
                // exactly as wide as its label.
                if (bx - GroupGap <= groupLeft + ContentPadding) groupW = labelW;
                Rectangle labelRc = new Rectangle(groupLeft, top + bodyH, groupW, GroupLabelH);
                TextRenderer.DrawText(g, grp.Text ?? "", Font, labelRc, _groupLabelColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                // The separator sits GroupGap to the right of the group, and the next group starts
                // two GroupGaps after it, so the line falls in the middle of the gap.
                gx = groupLeft + groupW;
                using (Pen pen = new Pen(_separatorColor))
                    g.DrawLine(pen, gx + GroupGap, top + 2, gx + GroupGap, content.Bottom - 2);
                gx += GroupGap * 2;
            }

            // ── 4) 拖拽反馈 ────────────────────────────────────
            if (_dragActive && _dragBtn != null)
            {
                // Drag feedback is drawn last so it overlays the buttons. The insert line appears
                // only when UpdateDropTarget found a target. The translucent ghost label follows
                // the cursor, offset by (8, 10).
                if (_dropGroup != null && _dropIndex >= 0)
                {
                    using (Pen pen = new Pen(_accentColor, 2f))
                        g.DrawLine(pen, _dropIndicator.X, _dropIndicator.Y, _dropIndicator.X, _dropIndicator.Y + _dropIndicatorHeight);
                }
                string dragText = string.IsNullOrEmpty(_dragBtn.Text) ? "(按钮)" : _dragBtn.Text;
                Size textSize = TextRenderer.MeasureText(dragText, Font);
                Rectangle ghost = new Rectangle(_dragCur.X + 8, _dragCur.Y + 10, textSize.Width + 14, textSize.Height + 6);
                using (SolidBrush br = new SolidBrush(Color.FromArgb(170, _accentColor)))
                    g.FillRectangle(br, ghost);
                TextRenderer.DrawText(g, dragText, Font, ghost, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        private void DrawLargeButton(Graphics g, RibbonButton btn, Rectangle rect)
        {
            FillButtonState(g, btn, rect);
            // The image gets what remains of the button above the bottom text strip, inside
            // 4-pixel margins. The text strip sits 2 pixels above the bottom edge.
            Rectangle imageRc = new Rectangle(rect.X + 4, rect.Y + 4, rect.Width - 8, rect.Height - LargeButtonTextH - 8);
            DrawFitImage(g, btn.Image, imageRc, btn.Enabled);
            Rectangle textRc = new Rectangle(rect.X, rect.Bottom - LargeButtonTextH - 2, rect.Width, LargeButtonTextH);
            TextRenderer.DrawText(g, btn.Text ?? "", Font, textRc,
                btn.Enabled ? Color.FromArgb(40, 40, 40) : Color.Gray,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        private void DrawSmallButton(Graphics g, RibbonButton btn, Rectangle rect)
        {
            FillButtonState(g, btn, rect);
            bool hasImage = btn.Image != null;
            if (hasImage)
            {
                Rectangle imageRc = new Rectangle(rect.X + 4, rect.Y + (rect.Height - 16) / 2, 16, 16);
                DrawFitImage(g, btn.Image, imageRc, btn.Enabled);
            }
            // With an image, the text starts after the 16-pixel icon and its margins and is
            // left-aligned. Without one, it is centred across almost the full width.
            int textX = rect.X + (hasImage ? 23 : 2);
            Rectangle textRc = new Rectangle(textX, rect.Y, rect.Right - textX - 2, rect.Height);
            TextRenderer.DrawText(g, btn.Text ?? "", Font, textRc,
                btn.Enabled ? Color.FromArgb(40, 40, 40) : Color.Gray,
                (hasImage ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter) | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        // 等比缩放(不放大)居中绘制图片；禁用时以灰化方式绘制。
        private static void DrawFitImage(Graphics g, Image image, Rectangle area, bool enabled)
        {
            // A null image draws nothing, so buttons without images show text only.
            if (image == null) return;
            // A uniform scale fits both sides and is capped at 1, so images are never enlarged. A
            // 32×32 image in a 50×24 area scales by 0.75 to 24×24 and is placed at an x offset of
            // (50 - 24) / 2 = 13. Each side is kept at least 1 pixel.
            float scale = Math.Min((float)area.Width / image.Width, (float)area.Height / image.Height);
            if (scale > 1f) scale = 1f;
            int iw = Math.Max(1, (int)(image.Width * scale));
            int ih = Math.Max(1, (int)(image.Height * scale));
            Rectangle dest = new Rectangle(area.X + (area.Width - iw) / 2, area.Y + (area.Height - ih) / 2, iw, ih);
            if (enabled)
            {
                g.DrawImage(image, dest);
            }
            else
            {
                // For disabled buttons, the image is first rendered at its final size into a
                // temporary bitmap. That bitmap is then drawn greyed, so the disabled look applies
                // to the scaled image.
                using (Bitmap bmp = new Bitmap(dest.Width, dest.Height))
                {
                    using (Graphics bg = Graphics.FromImage(bmp))
                        bg.DrawImage(image, new Rectangle(0, 0, dest.Width, dest.Height));
                    ControlPaint.DrawImageDisabled(g, bmp, dest.X, dest.Y, Color.White);
                }
            }
        }

        // 按悬停/按下状态填充按钮底色(当前按钮为最近加入 _hits 的一项)。
        private void FillButtonState(Graphics g, RibbonButton btn, Rectangle rect)
        {
            // This relies on the caller having just added this button's hit, so the last index in
            // _hits is this button's index. Disabled buttons get no hover or pressed fill, and
            // pressed takes priority over hover.
            int index = _hits.Count - 1;
            bool hover = index == _hoverIndex;
            bool pressed = index == _pressedIndex;
            if (!btn.Enabled) return;
            Color? fill = pressed ? _pressedColor : hover ? _hoverColor : (Color?)null;
            if (fill.HasValue)
            {
                using (SolidBrush br = new SolidBrush(fill.Value))
                    g.FillRectangle(br, rect);
            }
        }

        private int MeasureSmallButtonWidth(RibbonButton btn)
        {
            int textW = TextRenderer.MeasureText(btn.Text ?? "", Font, Size.Empty, TextFormatFlags.NoPadding).Width;
            // Mirrors DrawSmallButton's text offset: 23 pixels with an image or 4 without, plus
            // the text width and 8 pixels, floored at 46.
            int width = (btn.Image != null ? 23 : 4) + textW + 8;
            return Math.Max(SmallButtonWidth, width);
        }

        // ════════════════════════════════════════════════════
        //  鼠标事件(命中记录)
        // ════════════════════════════════════════════════════
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // ── 拖拽换位:按住按钮拖动一定位移后进入拖拽 ──
            if (_dragArmed && _dragBtn != null)
            {
                // A drag starts once the Manhattan distance from the press point exceeds 4 pixels;
                // moving 3 right and 2 down (5) activates it. Hover and pressed highlights are
                // cleared so only the drag feedback is shown.
                if (!_dragActive && (Math.Abs(e.X - _dragStart.X) + Math.Abs(e.Y - _dragStart.Y)) > 4)
                {
                    _dragActive = true;
                    DbgLog("拖拽激活: " + _dragBtn.Text);
                    _hoverIndex = -1;
                    _pressedIndex = -1;
                }
                // While dragging, every move recomputes the target and repaints, then returns
                // before the hover logic runs.
                if (_dragActive)
                {
                    _dragCur = e.Location;
                    UpdateDropTarget(e.Location);
                    Invalidate();
                    return;
                }
            }
            // Hover is tracked separately for buttons and tabs. A repaint is requested only when
            // one of them changes.
            int idx = HitTest(e.Location);
            if (idx != _hoverIndex)
            {
                _hoverIndex = idx;
                Invalidate();
            }
            int tIdx = HitTestTab(e.Location);
            if (tIdx != _hoverTabIndex)
            {
                _hoverTabIndex = tIdx;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Only the highlights are cleared here; any drag state is left as it is.
            if (_hoverIndex != -1 || _pressedIndex != -1 || _hoverTabIndex != -1)
            {
                _hoverIndex = -1;
                _pressedIndex = -1;
                _hoverTabIndex = -1;
                Invalidate();
            }
        }

        // 事件分发：
        //      · 先 HitTestTab 命中选项卡标签条 → 选中该 Tab(运行态与设计时都可用);
        //      · 否则进入按钮/拖拽/点击事件逻辑。
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Tabs are tested first, so a press on the tab strip switches tabs in both run and
            // design time, and never arms a drag or starts a click.
            int tabIdx = HitTestTab(e.Location);
            if (tabIdx >= 0)
            {
                _hoverIndex = -1;
                _pressedIndex = -1;
                DbgLog(string.Format("点击选项卡: index={0} text={1}", tabIdx, _tabs[tabIdx].Text));
                ActiveTabIndex = tabIdx;
                SelectSelfInDesigner();
                return;
            }
            // The pressed index is kept for OnMouseUp, which counts a click only when the release
            // lands on the same hit.
            _pressedIndex = HitTest(e.Location);
            if (_pressedIndex != -1) Invalidate();
            // 设计时武装拖拽(松手前不触发按钮点击):命中按钮后记下起点
            if (IsDesignTime && _pressedIndex >= 0)
            {
                // At design time, a press on an enabled button arms a drag. The button and its
                // group are copied out of the current hit record so the drop still works after
                // later paints rebuild _hits.
                DbgLog("拖拽武装: 按下=" + _hits[_pressedIndex].Button.Text); _dragArmed = true;
                _dragActive = false;
                _dragStart = e.Location;
                _dragCur = e.Location;
                _dragBtn = _hits[_pressedIndex].Button;
                _dragSrcGroup = _hits[_pressedIndex].Group;
                _dropGroup = null;
                _dropIndex = -1;
            }
            // With no Site or selection service this does nothing, so at run time the call has no
            // effect.
            SelectSelfInDesigner();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // A completed drag handles the release entirely and never raises ButtonClick.
            if (_dragActive && _dragBtn != null)
            {
                if (_dropGroup != null && _dropIndex >= 0)
                {
                    try
                    {
                        // The reorder is a removal followed by an insertion on the Buttons lists.
                        // Each step raises ListChanged, which repaints and re-hooks the moved
                        // button in its new list.
                        int curIdx = _dragSrcGroup.Buttons.IndexOf(_dragBtn);
                        if (curIdx >= 0) _dragSrcGroup.Buttons.RemoveAt(curIdx);
                        int ins = _dropIndex;
                        // Within the same group, the removal shifts later indices down by one.
                        // With [A, B, C, D], dragging A (index 0) onto C sets _dropIndex to 2.
                        // Removing A leaves [B, C, D], ins becomes 1, and the result [B, A, C, D]
                        // puts A before C, where the indicator was drawn.
                        if (ReferenceEquals(_dropGroup, _dragSrcGroup) && curIdx >= 0 && curIdx < _dropIndex) ins--;
                        // Clamped to 0..Count so that Insert stays in range.
                        ins = Math.Max(0, Math.Min(ins, _dropGroup.Buttons.Count));
                        _dropGroup.Buttons.Insert(ins, _dragBtn);
                        DbgLog(string.Format("拖动换位: {0} → {1}[{2}]", _dragBtn.Text, _dropGroup.Text, ins));
                        // The change service is notified only after the insertion; an exception in
                        // any step is logged and skipped.
                        NotifyDesignerChanged();
                    }
                    catch (Exception ex) { DbgLog("拖动换位失败: " + ex.Message); }
                }
                // A release with no target just cancels. The drag state is reset in both cases.
                if (_dropGroup == null || _dropIndex < 0) DbgLog("拖动取消: 未命中放置目标(松手点=" + e.Location + ")");
                ResetDragState();
                Invalidate();
                return;
            }
            // A press that armed a drag but never moved far enough ends here as an ordinary press
            // and release.
            ResetDragState();
            int idx = HitTest(e.Location);
            // A click needs the press and release to hit the same index. Because indices come from
            // the last paint, the layout must also be unchanged between the two.
            bool clicked = (_pressedIndex == idx) && idx >= 0;
            _pressedIndex = -1;
            Invalidate();
            if (!clicked) return;
            RibbonHit h = _hits[idx];
            // At design time the click stops here, so ButtonClick handlers never run inside the
            // designer.
            if (IsDesignTime)
            {
                // 设计时:仅选中/拖拽,不触发事件
                DbgLog("设计时点击按钮: " + h.Button.Text + "(不触发事件)");
                return;
            }
            DbgLog("ButtonClick: tab=" + h.Tab.Text + " group=" + h.Group.Text + " button=" + h.Button.Text);
            ButtonClick?.Invoke(this, new RibbonButtonEventArgs(h.Tab, h.Group, h.Button));
        }

        /// <summary>
        /// Clears the drag flags and targets. _dragStart, _dragCur and the indicator are left as
        /// they are; they are only read while _dragActive is true.
        /// </summary>
        private void ResetDragState()
        {
            _dragArmed = false;
            _dragActive = false;
            _dragBtn = null;
            _dragSrcGroup = null;
            _dropGroup = null;
            _dropIndex = -1;
        }

        /// <summary>
        /// 拖动时计算落点：
        ///      · 在某按钮上 → 插入在该按钮之前(竖线画在该按钮左缘)
        ///      · 在按钮之间/边缘留白 → 取水平中点最近的按钮，插入在其之前
        ///      · 离按钮太远 → 不放置(落点为空)
        /// </summary>
        private void UpdateDropTarget(Point p)
        {
            // The target is reset first, so any early return below means there is no drop.
            _dropGroup = null;
            _dropIndex = -1;
            int hit = HitTest(p);
            // 在被拖按钮自身上 → 不改变
            if (hit >= 0 && ReferenceEquals(_hits[hit].Button, _dragBtn)) return;
            // In blank space, the target is the nearest button by horizontal centre among those
            // whose rectangle, extended 6 pixels up and down, contains the pointer's Y. If none
            // qualifies, nearestDist stays int.MaxValue and the 120-pixel check returns.
            if (hit < 0)
            {
                // 边缘留白：选择水平中点最近的按钮
                int nearest = -1; int nearestDist = int.MaxValue;
                for (int i = 0; i < _hits.Count; i++)
                {
                    if (ReferenceEquals(_hits[i].Button, _dragBtn)) continue;
                    Rectangle r = _hits[i].Rect;
                    if (p.Y < r.Top - 6 || p.Y > r.Bottom + 6) continue;
                    int dx = Math.Abs((r.Left + r.Right) / 2 - p.X);
                    if (dx < nearestDist) { nearestDist = dx; nearest = i; }
                }
                if (nearestDist > 120) return;   // 离太远，不放置
                hit = nearest;
            }
            if (hit < 0) return;
            RibbonGroup grp = _hits[hit].Group;
            // The drop index is the target button's position in its group's Buttons list, not its
            // visual slot. The indicator line is drawn 2 pixels left of the target rectangle and
            // is as tall as it.
            int baseIdx = grp.Buttons.IndexOf(_hits[hit].Button);
            if (baseIdx < 0) return;
            _dropGroup = grp;
            _dropIndex = baseIdx;   // 插入在命中按钮同组之前
            Rectangle rr = _hits[hit].Rect;
            _dropIndicator = new Point(rr.X - 2, rr.Y);
            _dropIndicatorHeight = rr.Height;
        }

        // 通知设计器组件已更改(按钮顺序变化后刷新并标记需保存)
        private void NotifyDesignerChanged()
        {
            try
            {
                // The change service is looked up through Site, so without a site or service
                // nothing happens. Exceptions are logged rather than thrown.
                var cs = this.Site?.GetService(typeof(System.ComponentModel.Design.IComponentChangeService)) as System.ComponentModel.Design.IComponentChangeService;
                cs?.OnComponentChanged(this, null, null, null);
            }
            catch (Exception ex) { DbgLog("NotifyDesignerChanged 失败: " + ex.Message); }
        }

        // ── 命中测试辅助 ──────────────────────────────────────
        private int HitTest(Point p)
        {
            // The first enabled button containing the point wins. Disabled buttons are skipped for
            // hover, press and drop-on hits.
            for (int i = 0; i < _hits.Count; i++)
                if (_hits[i].Rect.Contains(p) && _hits[i].Button.Enabled) return i;
            return -1;
        }
        private int HitTestTab(Point p)
        {
            for (int i = 0; i < _tabHits.Count; i++)
                if (_tabHits[i].Rect.Contains(p)) return _tabHits[i].Index;
            return -1;
        }

        /// <summary>
        /// 客户区坐标是否命中本组件的选项卡标签或按钮(含禁用按钮)。
        /// </summary>
        internal bool DesignHitTest(Point clientPt)
        {
            // Unlike HitTest, disabled buttons count here, so any drawn tab or button area reports
            // true.
            if (HitTestTab(clientPt) >= 0) return true;
            for (int i = 0; i < _hits.Count; i++)
                if (_hits[i].Rect.Contains(clientPt)) return true;
            return false;
        }

        /// <summary>
        /// Design time is assumed whenever the control has a Site, or when _designTimeFlag has been
        /// set.
        /// </summary>
        private bool IsDesignTime { get { return _designTimeFlag || Site != null; } }

        private void SelectSelfInDesigner()
        {
            try
            {
                // With no site or selection service nothing happens, and any exception is
                // swallowed.
                var sel = this.Site?.GetService(typeof(System.ComponentModel.Design.ISelectionService))
                          as System.ComponentModel.Design.ISelectionService;
                if (sel != null) sel.SetSelectedComponents(new object[] { this });
            }
            catch { }
        }

        // ── 事件钩子 ──────────────────────────────────────────
        private void HookTabs(BindingList<RibbonTab> list)
        {
            // Attaches the list handler, then hooks each existing tab, which in turn hooks its
            // groups and buttons. UnhookTabs walks the same tree to detach.
            if (list == null) return;
            list.ListChanged += OnTabListChanged;
            foreach (var t in list) HookTab(t);
        }

        private void UnhookTabs(BindingList<RibbonTab> list)
        {
            if (list == null) return;
            list.ListChanged -= OnTabListChanged;
            foreach (var t in list) UnhookTab(t);
        }

        private void HookTab(RibbonTab tab)
        {
            if (tab == null) return;
            // Removing each handler before adding it keeps exactly one subscription per tab, even
            // if HookTab runs more than once for the same tab.
            tab.PropertyChanged -= OnItemPropertyChanged;
            tab.PropertyChanged += OnItemPropertyChanged;
            tab.GroupsChanged -= OnSubStructureChanged;
            tab.GroupsChanged += OnSubStructureChanged;
            HookGroups(tab.Groups);
        }

        private void UnhookTab(RibbonTab tab)
        {
            if (tab == null) return;
            tab.PropertyChanged -= OnItemPropertyChanged;
            tab.GroupsChanged -= OnSubStructureChanged;
            UnhookGroups(tab.Groups);
        }

        private void HookGroups(BindingList<RibbonGroup> list)
        {
            if (list == null) return;
            list.ListChanged += OnGroupListChanged;
            foreach (var grp in list) HookGroup(grp);
        }

        private void UnhookGroups(BindingList<RibbonGroup> list)
        {
            if (list == null) return;
            list.ListChanged -= OnGroupListChanged;
            foreach (var grp in list) UnhookGroup(grp);
        }

        private void HookGroup(RibbonGroup grp)
        {
            if (grp == null) return;
            grp.PropertyChanged -= OnItemPropertyChanged;
            grp.PropertyChanged += OnItemPropertyChanged;
            grp.ButtonsChanged -= OnSubStructureChanged;
            grp.ButtonsChanged += OnSubStructureChanged;
            HookButtons(grp.Buttons);
        }

        private void UnhookGroup(RibbonGroup grp)
        {
            if (grp == null) return;
            grp.PropertyChanged -= OnItemPropertyChanged;
            grp.ButtonsChanged -= OnSubStructureChanged;
            UnhookButtons(grp.Buttons);
        }

        private void HookButtons(BindingList<RibbonButton> list)
        {
            if (list == null) return;
            list.ListChanged += OnButtonListChanged;
            // The removal pass followed by the adding pass leaves each button with exactly one
            // PropertyChanged subscription.
            foreach (var b in list) b.PropertyChanged -= OnItemPropertyChanged;
            foreach (var b in list) b.PropertyChanged += OnItemPropertyChanged;
        }

        private void UnhookButtons(BindingList<RibbonButton> list)
        {
            if (list == null) return;
            list.ListChanged -= OnButtonListChanged;
            foreach (var b in list) b.PropertyChanged -= OnItemPropertyChanged;
        }

        private void OnTabListChanged(object sender, ListChangedEventArgs e)
        {
            // Only additions are hooked here. The active index is clamped after any change:
            // removing the last tab while it is active moves the index to the new last tab.
            if (e.ListChangedType == ListChangedType.ItemAdded
                && e.NewIndex >= 0 && e.NewIndex < _tabs.Count)
            {
                HookTab(_tabs[e.NewIndex]);
            }
            ClampActiveTab();
            Invalidate();
        }

        private void OnGroupListChanged(object sender, ListChangedEventArgs e)
        {
            // The sender is the list that changed, so the new group is read from that list rather
            // than looked up through a tab.
            if (e.ListChangedType == ListChangedType.ItemAdded
                && sender is BindingList<RibbonGroup> grp
                && e.NewIndex >= 0 && e.NewIndex < grp.Count)
            {
                HookGroup(grp[e.NewIndex]);
            }
            Invalidate();
        }

        private void OnButtonListChanged(object sender, ListChangedEventArgs e)
        {
            // A button moved into another group by a drag arrives here as an addition and is
            // hooked, with the removal first preventing a duplicate subscription.
            if (e.ListChangedType == ListChangedType.ItemAdded
                && sender is BindingList<RibbonButton> btns
                && e.NewIndex >= 0 && e.NewIndex < btns.Count)
            {
                var b = btns[e.NewIndex];
                b.PropertyChanged -= OnItemPropertyChanged;
                b.PropertyChanged += OnItemPropertyChanged;
            }
            Invalidate();
        }

        /// <summary>
        /// Any property change anywhere in the tree only repaints; all layout is recomputed in
        /// OnPaint.
        /// </summary>
        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Invalidate();
        }

        private void OnSubStructureChanged(object sender, EventArgs e)
        {
            // When a tab or group reports a structural change, the ListChanged handler is removed
            // from its current list and added back through HookGroups or HookButtons. That leaves
            // it attached once even if the list was already hooked.
            if (sender is RibbonTab tab)
            {
                tab.Groups.ListChanged -= OnGroupListChanged;
                HookGroups(tab.Groups);
            }
            else if (sender is RibbonGroup grp)
            {
                grp.Buttons.ListChanged -= OnButtonListChanged;
                HookButtons(grp.Buttons);
            }
            Invalidate();
        }

        // ── 辅助 ──────────────────────────────────────────────
        private void ClampActiveTab()
        {
            // Only lowers the index, and sets it to 0 when there are no tabs. With 3 tabs and
            // index 2, removing one tab gives 1.
            if (_activeTabIndex > _tabs.Count - 1) _activeTabIndex = Math.Max(0, _tabs.Count - 1);
        }

        internal static void DbgLog(string msg)
        {
            try
            {
                // Appends one line per call to RibbonStrip.debug.log in the application base
                // directory, holding the time, the managed thread id and the message. Any
                // exception is swallowed, so logging cannot interrupt the caller.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                string path = System.IO.Path.Combine(dir, "RibbonStrip.debug.log");
                System.IO.File.AppendAllText(path, string.Format("{0:HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, msg, Environment.NewLine));
            }
            catch { }
        }
    }
}
