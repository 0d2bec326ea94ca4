/*
 * Extends the WinForms DataGridView with three features switched by properties. The Excel-style
 * selection hooks SelectionChanged, CellPainting and the header-click events. A selection change
 * only marks a cached set of selected columns, rows and cells as stale, and the next paint
 * rebuilds that set and draws fills, header highlights and outer borders from it. Ctrl+C and
 * Ctrl+V are caught in ProcessCmdKey and routed through the cell's text editor. The SQLite part
 * fills a DataTable for DataSource from a query or table name, and can create a table from the
 * current columns by inferring types from format strings or sampled values. Property-grid "..."
 * buttons run these actions at design time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Smart.CustomComponents
{
    /// <summary>
    /// 增强数据表格 —— 在标准 <see cref="DataGridView"/> 之上增加三项能力,均以属性控制:
    /// <code>
    /// 1) <see cref="EnableExcelStyleSelection"/> —— Excel 风格选中效果(半透明蓝填充 + 粗蓝外边框,
    ///    行头/列头跟随高亮);
    /// 2) <see cref="EnableCellPaste"/> —— 单元格快捷复制粘贴(Ctrl+C / Ctrl+V);
    /// 3) SQLite 数据绑定 —— <see cref="SqliteDatabasePath"/> + <see cref="SqliteQuery"/>,
    ///    能在设计器里创建并绑定实时 DataSource(不只是静态加载)。
    /// </code>
    /// </summary>
    [ToolboxItem(true)]
    [ToolboxBitmap(typeof(DataGridView))]
    [DisplayName("增强数据表格")]
    [Description("带 Excel 风格选中效果、快捷复制粘贴和 SQLite 数据绑定的 DataGridView")]
    [DefaultEvent("CellClick")]
    public class EnhancedDataGridView : DataGridView
    {
        /// <summary>
        /// Written verbatim into each line that the ColumnHeadersHeightSizeMode setter appends to
        /// its log file.
        /// </summary>
        internal const string BuildTag = "EDG-net48-20260826d";

        // ------------------------------------------------------------------
        // 1. Excel 风格选中效果(半透明蓝填充 + 蓝色外边框,行头/列头跟随高亮)
        // ------------------------------------------------------------------
        private bool _enableExcelStyleSelection = true;
        /// <summary>
        /// Guards HookExcelStyle and UnhookExcelStyle so the handlers are attached at most once and
        /// only detached when attached. Both the property setter and OnHandleCreated can ask for a
        /// hook.
        /// </summary>
        private bool _excelStyleHooked = false;

        // GDI 资源缓存 —— CellPainting 每单元格都触发,绝不能每次 new Pen/SolidBrush
        private SolidBrush? _esNormalBrush;
        /// <summary>
        /// The fill brush is semi-transparent, so it is drawn after the opaque background brush,
        /// which shows through it. The background brush's colour is reassigned for each cell in
        /// CellPainting.
        /// </summary>
        private SolidBrush? _esFillBrush;
        /// <summary>
        /// A 3-pixel pen shared by outer cell edges and by the header edges that face the data
        /// area.
        /// </summary>
        private Pen? _esBorderPen;
        private SolidBrush? _esRowHeadBrush;
        /// <summary>
        /// Holds the shared system Pens.Gray. FreeExcelStyleGdi only drops this reference and does
        /// not dispose it, because disposing a system pen raises an exception.
        /// </summary>
        private Pen? _esGrayPen;
        // Hook 前的选中色(单元格/列头/行头 各 Back、Fore),Unhook 时恢复
        private Color[]? _esSavedSelColors;

        // 选区缓存(dirty-flag;SelectionChanged 时置脏,
        // 下一次 CellPainting 触发时重建)—— 避免每单元格扫描 SelectedCells 的 O(n·m) 复杂度
        private HashSet<int> _esSelCols = new HashSet<int>();
        /// <summary>
        /// Rows with at least one selected data cell. It drives row-header highlighting the way
        /// _esSelCols drives column headers.
        /// </summary>
        private HashSet<int> _esSelRows = new HashSet<int>();
        // key = (ColumnIndex << 32) | (uint)RowIndex,便于 HashSet<long> 做 O(1) 邻居检测
        private HashSet<long> _esSelMatrix = new HashSet<long>();
        // 初始为 true,确保第一次 CellPainting 就建缓存
        private bool _esDirty = true;

        /// <summary>
        /// 启用 Excel 风格选中效果(设计器可见,默认 true)。开启后:
        /// <para>- 选中单元格用半透明蓝填充(ARGB(30,0,120,215));</para>
        /// <para>- 选中区域的外边缘(与未选中单元格相邻的一侧)画 3 像素粗的蓝色外边框;</para>
        /// <para>- 选中区域所在的行头/列头跟随变色(列头黄色渐变、行头浅黄 + 蓝色外边)。</para>
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue(true)]
        [Category("外观")]
        [DisplayName("Excel风格选中效果")]
        [Description("启用 Excel 风格选中效果:半透明蓝填充 + 蓝色外边框,行头/列头跟随高亮")]
        public bool EnableExcelStyleSelection
        {
            get => _enableExcelStyleSelection;
            set
            {
                // A new control already holds true but is not hooked, so setting true here does
                // nothing and the hook is made later in OnHandleCreated. Turning the property off
                // and on again hooks at once, with no design-time check.
                if (_enableExcelStyleSelection == value) return;
                _enableExcelStyleSelection = value;
                if (value)
                {
                    HookExcelStyle();
                }
                else
                {
                    UnhookExcelStyle();
                }
            }
        }

        /// <summary>
        /// Saves the six selection colours and sets each one equal to its normal colour, so
        /// anything the grid paints in its selected state looks unselected. It then creates the GDI
        /// objects and subscribes four handlers. From then on, selected data cells and headers are
        /// drawn by ExcelStyle_CellPainting.
        /// </summary>
        private void HookExcelStyle()
        {
            if (_excelStyleHooked) return;
            _excelStyleHooked = true;

            // 选中色不要选黑/蓝整行,继承 BackColor/ForeColor
            try
            {
                // Saved in a fixed order: cell back, cell fore, column-header back, column-header
                // fore, row-header back, row-header fore. UnhookExcelStyle restores them by these
                // indexes.
                _esSavedSelColors = new[] { DefaultCellStyle.SelectionBackColor, DefaultCellStyle.SelectionForeColor,
                    ColumnHeadersDefaultCellStyle.SelectionBackColor, ColumnHeadersDefaultCellStyle.SelectionForeColor,
                    RowHeadersDefaultCellStyle.SelectionBackColor, RowHeadersDefaultCellStyle.SelectionForeColor };
                DefaultCellStyle.SelectionBackColor = DefaultCellStyle.BackColor;
                DefaultCellStyle.SelectionForeColor = DefaultCellStyle.ForeColor;
                ColumnHeadersDefaultCellStyle.SelectionBackColor = ColumnHeadersDefaultCellStyle.BackColor;
                ColumnHeadersDefaultCellStyle.SelectionForeColor = ColumnHeadersDefaultCellStyle.ForeColor;
                RowHeadersDefaultCellStyle.SelectionBackColor = RowHeadersDefaultCellStyle.BackColor;
                RowHeadersDefaultCellStyle.SelectionForeColor = RowHeadersDefaultCellStyle.ForeColor;
            }
            catch { }

            // Creating the brushes here means they exist before the first paint. CellPainting
            // still calls this again as a cheap null check.
            EnsureExcelStyleGdi();

            // Each subscription here has a matching removal in UnhookExcelStyle. Adding a handler
            // here also means adding its removal there.
            SelectionChanged += ExcelStyle_SelectionChanged;
            CellPainting += ExcelStyle_CellPainting;
            // 列头/行头像 Excel 一样点击后选中整列/整行
            ColumnHeaderMouseClick += ExcelStyle_ColumnHeaderMouseClick;
            RowHeaderMouseClick += ExcelStyle_RowHeaderMouseClick;
        }

        /// <summary>
        /// Reverses HookExcelStyle: it detaches the handlers, disposes the brushes and pen, and
        /// restores the saved colours. It also marks the cache stale, so a later hook rebuilds it
        /// from the selection as it is then.
        /// </summary>
        private void UnhookExcelStyle()
        {
            if (!_excelStyleHooked) return;
            _excelStyleHooked = false;

            SelectionChanged -= ExcelStyle_SelectionChanged;
            CellPainting -= ExcelStyle_CellPainting;
            ColumnHeaderMouseClick -= ExcelStyle_ColumnHeaderMouseClick;
            RowHeaderMouseClick -= ExcelStyle_RowHeaderMouseClick;

            FreeExcelStyleGdi();
            // 恢复 Hook 前记下的选中色
            var c = _esSavedSelColors;
            if (c != null)
            {
                DefaultCellStyle.SelectionBackColor = c[0]; DefaultCellStyle.SelectionForeColor = c[1];
                ColumnHeadersDefaultCellStyle.SelectionBackColor = c[2]; ColumnHeadersDefaultCellStyle.SelectionForeColor = c[3];
                RowHeadersDefaultCellStyle.SelectionBackColor = c[4]; RowHeadersDefaultCellStyle.SelectionForeColor = c[5];
            }
            _esDirty = true;
            // 强制重绘一次
            try { Invalidate(); } catch { }
        }

        /// <summary>
        /// A non-null _esNormalBrush is taken to mean that all five objects exist. The five fields
        /// must therefore be set together here and cleared together in FreeExcelStyleGdi.
        /// </summary>
        private void EnsureExcelStyleGdi()
        {
            if (_esNormalBrush != null) return;
            _esNormalBrush = new SolidBrush(Color.White);
            _esFillBrush = new SolidBrush(Color.FromArgb(30, 0, 120, 215)); // ARGB(30, 蓝)—— 微透浅蓝
            _esBorderPen = new Pen(Color.FromArgb(180, 0, 120, 215), 3f); // 粗蓝边,和浅蓝填充同色系 Excel 风格
            _esRowHeadBrush = new SolidBrush(Color.FromArgb(238, 232, 170)); // 浅黄
            _esGrayPen = Pens.Gray;
        }

        /// <summary>
        /// Disposal errors are swallowed and every field is nulled anyway, so a later
        /// EnsureExcelStyleGdi always creates a fresh set.
        /// </summary>
        private void FreeExcelStyleGdi()
        {
            try
            {
                _esNormalBrush?.Dispose();
                _esFillBrush?.Dispose();
                _esBorderPen?.Dispose();
                _esRowHeadBrush?.Dispose();
            }
            catch { }
            _esNormalBrush = null;
            _esFillBrush = null;
            _esBorderPen = null;
            _esRowHeadBrush = null;
            _esGrayPen = null;
        }

        /// <summary>
        /// 扫 SelectedCells 重建缓存(dirty 时调一次)。
        /// 键对齐 CellPainting 的 e.ColumnIndex 和 e.RowIndex(列头 RowIndex = -1,行头 ColumnIndex = -1)。
        /// </summary>
        private void RebuildExcelStyleCache()
        {
            // All three sets are cleared first. An empty SelectedCells leaves them empty, so no
            // header highlight or cell fill is drawn.
            _esSelCols.Clear();
            _esSelRows.Clear();
            _esSelMatrix.Clear();
            var selected = SelectedCells;
            if (selected != null)
            {
                foreach (DataGridViewCell item in selected)
                {
                    // Header cells (index -1) are skipped. This keeps the header sets and the
                    // matrix limited to data cells, which the neighbour tests in CellPainting rely on.
                    if (item == null) continue;
                    int col = item.ColumnIndex;
                    int row = item.RowIndex;
                    // 行头/列头不算数据格选中
                    if (col < 0 || row < 0)
                    {
                        continue;
                    }
                    _esSelCols.Add(col);
                    _esSelRows.Add(row);
                    // The key puts the column in the high 32 bits and the row in the low 32 bits.
                    // For example, column 2, row 5 gives 0x0000000200000005. The uint cast stops
                    // the row from sign-extending into the column bits.
                    _esSelMatrix.Add(((long)col << 32) | (uint)row);
                }
            }
            // The flag is cleared only after the scan finishes. If the scan throws, the flag stays
            // set and the next paint tries again.
            _esDirty = false;
        }

        /// <summary>
        /// Only marks the cache stale. Header clicks set Selected cell by cell, and each change
        /// raises this event. Waiting until the next paint means SelectedCells is scanned once, not
        /// once per change.
        /// </summary>
        private void ExcelStyle_SelectionChanged(object? sender, EventArgs e)
        {
            _esDirty = true;
            try { Invalidate(); } catch { }
        }

        /// <summary>
        /// Selects every cell in the clicked column. Without Ctrl the old selection is cleared
        /// first; with Ctrl the column is added to it. Out-of-range indexes return early, and any
        /// exception from setting Selected is swallowed.
        /// </summary>
        private void ExcelStyle_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex < 0 || e.ColumnIndex >= ColumnCount) return;
            try
            {
                bool ctrl = (Control.ModifierKeys & Keys.Control) != 0;
                if (!ctrl) ClearSelection();
                // RowCount counts the new-row slot when users may add rows, so that row's cell is
                // selected too.
                for (int r = 0; r < RowCount; r++) this[e.ColumnIndex, r].Selected = true;
            }
            catch { }
        }

        /// <summary>
        /// The row version of the column-header handler: it selects every cell in the clicked row
        /// and keeps the old selection only when Ctrl is held.
        /// </summary>
        private void ExcelStyle_RowHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= RowCount) return;
            try
            {
                bool ctrl = (Control.ModifierKeys & Keys.Control) != 0;
                if (!ctrl) ClearSelection();
                for (int c = 0; c < ColumnCount; c++) this[c, e.RowIndex].Selected = true;
            }
            catch { }
        }

        /// <summary>
        /// Paints three kinds of cell: column headers of columns that hold a selected cell, row
        /// headers of such rows, and selected data cells. Each one sets e.Handled so the grid skips
        /// its own painting. Every other cell, including the top-left corner where both indexes are
        /// -1, is left to the default painter.
        /// </summary>
        private void ExcelStyle_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            // 惰性重建缓存:只在有变化后首次看到 CellPainting 才扫 SelectedCells
            if (_esDirty) RebuildExcelStyleCache();
            // Makes sure the brushes and pen are non-null for the null-forgiving uses below.
            EnsureExcelStyleGdi();
            if (e.RowIndex == -1 && e.ColumnIndex >= 0)
            {
                // 列头
                if (_esSelCols.Contains(e.ColumnIndex))
                {
                    // A new gradient brush is built for each header paint because the gradient is
                    // tied to this cell's bounds. It runs from pale yellow at the top to goldenrod
                    // at the bottom.
                    using (var brush = new LinearGradientBrush(e.CellBounds, Color.FromArgb(250, 250, 210), Color.FromArgb(218, 165, 32), LinearGradientMode.Vertical))
                    {
                        e.Graphics.FillRectangle(brush, e.CellBounds);
                    }
                    // The text is drawn after the fill so the fill does not cover it.
                    e.PaintContent(e.ClipBounds);
                    // The gray line on the right edge replaces the column separator that the
                    // skipped default painting would have drawn.
                    e.Graphics.DrawLine(_esGrayPen!, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom);
                    // The thick blue line runs along the bottom edge, where the header meets the
                    // data area.
                    e.Graphics.DrawLine(_esBorderPen!, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
                    e.Handled = true;
                }
            }
            else if (e.ColumnIndex == -1 && e.RowIndex >= 0)
            {
                // 行头
                if (_esSelRows.Contains(e.RowIndex))
                {
                    // Row headers use a flat pale-yellow brush cached in the fields, unlike the
                    // gradient brush built per call for column headers.
                    e.Graphics.FillRectangle(_esRowHeadBrush!, e.CellBounds);
                    e.PaintContent(e.ClipBounds);
                    e.Graphics.DrawLine(_esGrayPen!, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
                    // The thick blue line runs along the right edge, which faces the data cells.
                    e.Graphics.DrawLine(_esBorderPen!, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom);
                    e.Handled = true;
                }
            }
            else if (e.ColumnIndex >= 0)
            {
                // 单元格
                bool sel = _esSelMatrix.Contains(((long)e.ColumnIndex << 32) | (uint)e.RowIndex);
                if (sel)
                {
                    // The base fill uses the grid-wide DefaultCellStyle.BackColor, not the cell's
                    // own style or an alternating-row style. Color.Empty falls back to white so
                    // the translucent blue has an opaque base.
                    Color cellBackColor = DefaultCellStyle.BackColor;
                    if (cellBackColor == Color.Empty) cellBackColor = Color.White;
                    // Reassigning Color on the cached brush avoids creating a brush for every
                    // cell.
                    _esNormalBrush!.Color = cellBackColor;
                    e.Graphics.FillRectangle(_esNormalBrush, e.CellBounds);
                    e.Graphics.FillRectangle(_esFillBrush!, e.CellBounds);
                    e.PaintContent(e.ClipBounds);
                    // The gray right and bottom lines redraw the grid lines that the skipped
                    // default painting would have drawn.
                    e.Graphics.DrawLine(_esGrayPen!, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom);
                    e.Graphics.DrawLine(_esGrayPen!, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);

                    // Neighbour checks use the same key encoding. At the grid edge, the neighbour
                    // key is for row -1 or column -1, or one past the last row or column, and the
                    // rebuilt matrix never holds such keys. So an edge side always counts as
                    // unselected.
                    bool hasAbove = _esSelMatrix.Contains(((long)e.ColumnIndex << 32) | (uint)(e.RowIndex - 1));
                    bool hasBelow = _esSelMatrix.Contains(((long)e.ColumnIndex << 32) | (uint)(e.RowIndex + 1));
                    bool hasLeft = _esSelMatrix.Contains(((long)(e.ColumnIndex - 1) << 32) | (uint)e.RowIndex);
                    bool hasRight = _esSelMatrix.Contains(((long)(e.ColumnIndex + 1) << 32) | (uint)e.RowIndex);

                    // A side gets the 3-pixel border only when the cell across it is unselected,
                    // so a rectangular block gets a single outline. For example, with columns 1 to
                    // 2 and rows 3 to 4 selected, cell (1,3) has selected cells to its right and
                    // below, so it draws only its top and left borders.
                    if (!hasAbove) e.Graphics.DrawLine(_esBorderPen!, e.CellBounds.Left, e.CellBounds.Top, e.CellBounds.Right, e.CellBounds.Top);
                    if (!hasBelow) e.Graphics.DrawLine(_esBorderPen!, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
                    if (!hasLeft) e.Graphics.DrawLine(_esBorderPen!, e.CellBounds.Left, e.CellBounds.Top, e.CellBounds.Left, e.CellBounds.Bottom);
                    if (!hasRight) e.Graphics.DrawLine(_esBorderPen!, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom);

                    e.Handled = true;
                }
            }
        }

        // ------------------------------------------------------------------
        // 2. 单元格快捷复制粘贴(Ctrl+C / Ctrl+V)
        // ------------------------------------------------------------------
        private bool _enableCellPaste = false;

        /// <summary>
        /// 启用单元格快捷复制粘贴(设计器可见,默认 false)。开启后:
        /// <para>- Ctrl+C:编辑状态下转发 WM_COPY 给编辑器;非编辑状态下 BeginEdit →
        /// 全选编辑器文本 → 发 WM_COPY;</para>
        /// <para>- Ctrl+V:非编辑状态下 BeginEdit 并把剪贴板文本写入编辑器;
        /// 编辑状态下交给编辑器按默认方式处理。</para>
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue(false)]
        [Category("杂项")]
        [DisplayName("单元格复制粘贴")]
        [Description("启用单元格快捷复制粘贴:Ctrl+C 复制当前单元格值,Ctrl+V 在未编辑时直接写入剪贴板文本")]
        public bool EnableCellPaste
        {
            get => _enableCellPaste;
            set => _enableCellPaste = value;
        }

        /// <summary>
        /// Win32 SendMessage sends WM_COPY straight to the editor's window, which copies its
        /// selected text to the clipboard. HandleRef keeps the editor object alive for the whole
        /// call.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(HandleRef hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private const int WM_COPY = 0x0301;

        /// <summary>
        /// Runs before the focused control handles the key, so returning true here swallows Ctrl+V
        /// or Ctrl+C. Every fall-back path hands the key to the base implementation instead. With
        /// EnableCellPaste off, every key goes straight to base.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (_enableCellPaste)
            {
                // Ctrl+V outside edit mode needs a current cell and text on the clipboard. It
                // enters edit mode without selecting all, then replaces the editor's text with the
                // clipboard text.
                if (keyData == (Keys.V | Keys.Control))
                {
                    // 编辑状态下保持默认:由编辑器正常处理粘贴
                    if (IsCurrentCellInEditMode) return base.ProcessCmdKey(ref msg, keyData);

                    if (CurrentCell == null) return base.ProcessCmdKey(ref msg, keyData);
                    if (!Clipboard.ContainsText()) return base.ProcessCmdKey(ref msg, keyData);

                    // Line breaks inside the text are kept. For example, a, CRLF, b, CRLF loses
                    // only the final CRLF, and the rest goes into the single cell as it is.
                    string text = Clipboard.GetText();
                    // 去掉末尾换行(Excel/WPS 的剪贴板文本常带一个 \r\n/\n)
                    text = text.TrimEnd('\r', '\n');

                    // 先发 BeginEdit 让编辑器存在,再把文本写入编辑器
                    if (!BeginEdit(false)) return base.ProcessCmdKey(ref msg, keyData);
                    // Only a text-box editor gets the text. With any other editor, edit mode has
                    // still begun and the key is still consumed.
                    var editor = EditingControl as DataGridViewTextBoxEditingControl;
                    if (editor != null)
                    {
                        editor.Text = text;
                        // The caret goes after the pasted text, with nothing selected.
                        editor.SelectionStart = text.Length;
                        editor.SelectionLength = 0;
                        // Marks the cell dirty so the grid treats the pasted text as a change to
                        // commit when editing ends.
                        NotifyCurrentCellDirty(true);
                    }
                    return true;
                }

                // Ctrl+C has two paths. In edit mode it copies the editor's current selection;
                // otherwise it begins editing, selects all the text and copies that.
                if (keyData == (Keys.C | Keys.Control))
                {
                    // 编辑状态下,直接转发 WM_COPY 给编辑器(复制其当前选中内容)
                    if (IsCurrentCellInEditMode)
                    {
                        var editor = EditingControl as DataGridViewTextBoxEditingControl;
                        if (editor != null)
                        {
                            SendMessage(new HandleRef(editor, editor.Handle), WM_COPY, IntPtr.Zero, IntPtr.Zero);
                            return true;
                        }
                        // In edit mode with a non-text editor, the key falls back to the base
                        // handling.
                        return base.ProcessCmdKey(ref msg, keyData);
                    }

                    if (CurrentCell == null) return base.ProcessCmdKey(ref msg, keyData);

                    // 非编辑状态下 BeginEdit → 全选 → WM_COPY,不调 EndEdit,编辑器随用户下一次动作自然结束。
                    if (!BeginEdit(false)) return base.ProcessCmdKey(ref msg, keyData);
                    var editor2 = EditingControl as DataGridViewTextBoxEditingControl;
                    if (editor2 != null)
                    {
                        // The whole text is selected so WM_COPY copies the complete cell text, not
                        // just an empty caret position.
                        editor2.SelectionStart = 0;
                        editor2.SelectionLength = editor2.TextLength;
                        editor2.Focus();
                        SendMessage(new HandleRef(editor2, editor2.Handle), WM_COPY, IntPtr.Zero, IntPtr.Zero);
                        return true;
                    }
                    return base.ProcessCmdKey(ref msg, keyData);
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ------------------------------------------------------------------
        // 3. SQLite 数据绑定(设计器里可用,能创建并绑定实时 DataSource,而非只是"运行时加载到 grid")
        // ------------------------------------------------------------------
        private string _sqliteDatabasePath = "";
        /// <summary>
        /// Holds either a bare table name or a statement that starts with SELECT, and IsSelectQuery
        /// decides which. BindSqliteData and the create-table editor both read it.
        /// </summary>
        private string _sqliteQuery = "";
        /// <summary>
        /// Read only in OnHandleCreated, and only outside design time.
        /// </summary>
        private bool _autoBindSqliteOnLoad = false;

        /// <summary>SQLite 数据库文件路径(.db/.sqlite)。相对路径基于运行目录。</summary>
        [Category("数据")]
        [DisplayName("SQLite数据库路径")]
        [Description("SQLite 数据库文件路径(.db/.sqlite)。相对路径基于运行目录。")]
        [DefaultValue("")]
        public string SqliteDatabasePath
        {
            get => _sqliteDatabasePath;
            // Null is stored as an empty string, so callers that go through this setter never
            // leave null in the field.
            set => _sqliteDatabasePath = value ?? "";
        }

        /// <summary>表名或 SELECT 语句。若不以 SELECT 开头则作为表名自动展开为 SELECT * FROM 表名。</summary>
        [Category("数据")]
        [DisplayName("SQLite查询")]
        [Description("表名或 SELECT 语句。例:Users 或 SELECT * FROM Users WHERE age>18")]
        [DefaultValue("")]
        public string SqliteQuery
        {
            get => _sqliteQuery;
            set => _sqliteQuery = value ?? "";
        }

        /// <summary>控件加载后是否自动从 SQLite 读数据并绑定到 DataSource。</summary>
        [Category("数据")]
        [DisplayName("加载时自动绑定")]
        [Description("为 true 时控件加载后自动查询 SQLite 绑定数据。为 false 需手动调 BindSqliteData()。")]
        [DefaultValue(false)]
        public bool AutoBindSqliteOnLoad
        {
            get => _autoBindSqliteOnLoad;
            set => _autoBindSqliteOnLoad = value;
        }

        /// <summary>用于在属性面板点一下就建表的按钮(只读展示)。</summary>
        [Category("数据")]
        [DisplayName("建表")]
        [Description("点击\"...\"按钮,根据当前表格列在 SQLite 中创建表(列类型自动推断)")]
        [Editor(typeof(CreateTableButtonEditor), typeof(UITypeEditor))]
        [ReadOnly(true)]
        [Browsable(true)]
        public string CreateTableButton
        {
            // The getter returns a fixed label and the setter throws input away. The property grid
            // shows the text with a "..." button from CreateTableButtonEditor, and nothing is
            // stored.
            get => "(点击建表)";
            set { /* 只读显示 */ }
        }

        /// <summary>用于在属性面板点一下就绑定的按钮(只读展示)。</summary>
        [Category("数据")]
        [DisplayName("绑定数据")]
        [Description("点击\"...\"按钮,立即查询 SQLite 并绑定数据到表格")]
        [Editor(typeof(BindDataButtonEditor), typeof(UITypeEditor))]
        [ReadOnly(true)]
        [Browsable(true)]
        public string BindDataButton
        {
            // A label-only property, like CreateTableButton; its "..." button runs
            // BindDataButtonEditor.
            get => "(点击绑定)";
            set { /* 只读显示 */ }
        }

        /// <summary>清除绑定按钮(只读展示)。</summary>
        [Category("数据")]
        [DisplayName("清除绑定")]
        [Description("点击\"...\"按钮,清除数据绑定(DataSource=null)")]
        [Editor(typeof(ClearBindButtonEditor), typeof(UITypeEditor))]
        [ReadOnly(true)]
        [Browsable(true)]
        public string ClearBindButton
        {
            // A label-only property; its "..." button runs ClearBindButtonEditor.
            get => "(点击清除)";
            set { /* 只读展示 */ }
        }

        // ----- 属性面板按钮的编辑器(必须放在类里)-----

        private class CreateTableButtonEditor : UITypeEditor
        {
            /// <summary>
            /// The Modal style makes the property grid show the "..." button that calls EditValue.
            /// </summary>
            public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext? context)
            {
                return UITypeEditorEditStyle.Modal;
            }

            /// <summary>
            /// Runs the create-table flow: it fills a dialog from the grid's settings, checks the
            /// input, creates the table, stores the path and table name, then binds. It returns the
            /// incoming value unchanged in every case, so the label property never changes.
            /// </summary>
            public override object? EditValue(System.ComponentModel.ITypeDescriptorContext? context,
                System.IServiceProvider provider, object? value)
            {
                // context.Instance is the component being edited. Anything that is not this grid
                // type ends the edit with no effect.
                var grid = context?.Instance as EnhancedDataGridView;
                if (grid == null) return value;

                // 弹出建表对话框：让用户选/输入数据库路径与表名，再决定是否覆盖
                string initialPath = grid._sqliteDatabasePath;
                // Offers data.db when no path is set. Relative paths are resolved later against
                // the application base directory.
                if (string.IsNullOrWhiteSpace(initialPath)) initialPath = "data.db";
                // A bare table name is offered as it stands; a SELECT statement offers Table1.
                string initialTable = string.IsNullOrWhiteSpace(grid._sqliteQuery) || IsSelectQuery(grid._sqliteQuery) ? "Table1" : grid._sqliteQuery;

                // The preview SQL is built once, for the offered table name and without a DROP
                // statement, and passed to the dialog.
                using (var dlg = new CreateTableInputDialog(initialPath, initialTable, grid.PreviewCreateTableSql(initialTable, false)))
                {
                    if (dlg.ShowDialog() != DialogResult.OK) return value;

                    string path = dlg.DatabasePath;
                    string table = dlg.TableName;
                    bool dropIfExists = dlg.DropIfExists;
                    // Checked here so the user sees a warning dialog. CreateSqliteTableFromColumns
                    // repeats these checks and would return an error text instead.
                    if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(table))
                    {
                        MessageBox.Show("数据库路径和表名不能为空。", "建表", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return value;
                    }

                    // Returns null on success, otherwise an exception message. Errors do not
                    // propagate out of it.
                    string? error = grid.CreateSqliteTableFromColumns(path, table, dropIfExists);
                    if (error != null)
                    {
                        MessageBox.Show("建表失败:\n" + error, "建表", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        // 把路径/表名回写到控件属性
                        grid._sqliteDatabasePath = path;
                        // A bare table name here makes BindSqliteData expand it to SELECT * FROM
                        // the quoted name. The relative path stored here is resolved by
                        // BindSqliteData the same way CreateSqliteTableFromColumns resolved it, so
                        // both reach the same file. The fields are written directly, not through
                        // the property setters.
                        grid._sqliteQuery = table;
                        try
                        {
                            grid.BindSqliteData();
                            MessageBox.Show("已成功创建表 \"" + table + "\" 并自动绑定数据。\n数据库: " + path + "\n表里目前没有数据,可在运行时往表里插入数据后重新绑定。", "建表成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        catch
                        {
                            MessageBox.Show("表 \"" + table + "\" 已创建,但自动绑定失败。\n可手动点\"绑定数据\"按钮加载。", "建表成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
                return value;
            }
        }

        /// <summary>
        /// Binds at once from the grid's current path and query. This works at design time because
        /// BindSqliteData has no design-time check.
        /// </summary>
        private class BindDataButtonEditor : UITypeEditor
        {
            public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext? context)
            {
                return UITypeEditorEditStyle.Modal;
            }

            public override object? EditValue(System.ComponentModel.ITypeDescriptorContext? context,
                System.IServiceProvider provider, object? value)
            {
                var grid = context?.Instance as EnhancedDataGridView;
                if (grid != null)
                {
                    grid.BindSqliteData();
                }
                return value;
            }
        }

        /// <summary>
        /// Asks for confirmation, then sets DataSource to null. Answering No leaves the binding as
        /// it was.
        /// </summary>
        private class ClearBindButtonEditor : UITypeEditor
        {
            public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext? context)
            {
                return UITypeEditorEditStyle.Modal;
            }

            public override object? EditValue(System.ComponentModel.ITypeDescriptorContext? context,
                System.IServiceProvider provider, object? value)
            {
                var grid = context?.Instance as EnhancedDataGridView;
                if (grid != null)
                {
                    if (MessageBox.Show("确定清除数据绑定(DataSource=null)?", "清除绑定",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        grid.DataSource = null;
                    }
                }
                return value;
            }
        }

        /// <summary>从 SQLite 读取数据并绑定到 DataSource(设计时/运行时均可调用)。</summary>
        public void BindSqliteData()
        {
            // Both settings are required. If either is missing, a warning is shown, nothing is
            // bound, and any current DataSource stays in place.
            if (string.IsNullOrWhiteSpace(_sqliteDatabasePath) || string.IsNullOrWhiteSpace(_sqliteQuery))
            {
                MessageBox.Show("请先设置 SqliteDatabasePath 和 SqliteQuery 属性。", "SQLite 数据绑定", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // System.Data.SQLite 是 x64 托管 DLL,32 位进程无法创建连接(会抛 BadImageFormatException)。
            // 提前给出明确提示,而不是让设计器里"点绑定数据没反应"的困惑持续。
            if (!Environment.Is64BitProcess)
            {
                MessageBox.Show("SQLite 数据绑定需要 64 位(x64)运行环境。\n请将项目目标平台改为 x64,或用 64 位进程运行。", "SQLite 数据绑定", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Relative paths resolve against the application base directory, so data.db
                // becomes that directory plus data.db. A missing file stops here with a warning,
                // before any connection is opened.
                string dbFile = _sqliteDatabasePath;
                if (!Path.IsPathRooted(dbFile))
                {
                    dbFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbFile);
                }
                if (!File.Exists(dbFile))
                {
                    MessageBox.Show("找不到数据库文件: " + dbFile, "SQLite 数据绑定", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string sql = _sqliteQuery.Trim();
                // 如果只给了表名(不以 SELECT 开头),自动展开为 SELECT * FROM "表名"
                if (!IsSelectQuery(sql))
                {
                    // Quoting lets names with spaces or keywords work. An embedded double quote is
                    // doubled, so a"b becomes "a""b".
                    sql = "SELECT * FROM " + QuoteSqlIdentifier(sql);
                }

                // The resolved path goes into the connection string as it is, and Version=3
                // selects the SQLite 3 format.
                string connStr = "Data Source=" + dbFile + ";Version=3;";
                // The adapter fills a disconnected DataTable. The using block closes the
                // connection before the table is assigned, so the grid holds no open connection.
                var table = new DataTable();

                using (var conn = new System.Data.SQLite.SQLiteConnection(connStr))
                {
                    conn.Open();
                    using (var adapter = new System.Data.SQLite.SQLiteDataAdapter(sql, conn))
                    {
                        adapter.Fill(table);
                    }
                }

                // Assigned only after a successful fill, so a failed query leaves the previous
                // DataSource in place.
                DataSource = table;
            }
            catch (Exception ex)
            {
                // Every exception inside the try, including connection and SQL errors, ends in
                // this message box; nothing is rethrown.
                MessageBox.Show("SQLite 查询失败: " + ex.Message, "SQLite 数据绑定", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 以表格当前列为蓝本创建(或替换)SQLite 表,并把列名写回列的 DataPropertyName,
        /// 让后续绑定/编辑都联动同一张数据库表。
        /// 列类型推断规则:见 <see cref="InferSqliteColumnType"/> 的注释。
        /// 成功返回 null,失败返回错误信息。
        /// </summary>
        /// <param name="dbPath">数据库文件路径(相对路径基于运行目录)。</param>
        /// <param name="tableName">表名(作为 <see cref="SqliteQuery"/>)。</param>
        /// <param name="dropIfExists">true = 先 DROP TABLE IF EXISTS 再建;false = 直接 CREATE TABLE。</param>
        public string? CreateSqliteTableFromColumns(string dbPath, string tableName, bool dropIfExists)
        {
            // All these checks run before any file I/O, so a call that fails them leaves the disk
            // untouched.
            if (string.IsNullOrWhiteSpace(dbPath)) return "数据库路径不能为空。";
            if (string.IsNullOrWhiteSpace(tableName)) return "表名不能为空。";
            if (Columns.Count == 0) return "表格没有任何列,请先添加列并设置列标题(HeaderText)后再建表。";
            if (!Environment.Is64BitProcess) return "建表需要 64 位(x64)运行环境(System.Data.SQLite 是 x64)。";

            try
            {
                if (!Path.IsPathRooted(dbPath))
                {
                    // The parameter is replaced by the absolute path, matching how BindSqliteData
                    // resolves the stored relative path.
                    dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbPath);
                }

                // 数据库文件不存在时先保证父目录存在,并建一个空数据库文件
                if (!File.Exists(dbPath))
                {
                    // GetDirectoryName may return null or empty, and then no directory is created.
                    // SQLite accepts a zero-length file as an empty database, so the CREATE below
                    // can run on the file written next.
                    string? dir = Path.GetDirectoryName(dbPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // 建一个空数据库文件
                    File.WriteAllBytes(dbPath, new byte[0]);
                }

                // 列名(表格列 → 数据库列名):优先 HeaderText,回退 Name,再回退 columnN
                var columnSpecs = new List<KeyValuePair<string, string>>();
                // Only the first 1000 row indexes are sampled in each column, and the new-row
                // placeholder is skipped. At most 1000 values therefore feed type inference.
                int sampleMax = 1000;
                for (int i = 0; i < Columns.Count; i++)
                {
                    var col = Columns[i];
                    // The name is HeaderText, else Name, else "column" plus the one-based index,
                    // so an unnamed third column becomes column3. If two columns resolve to the
                    // same name, SQLite rejects the CREATE TABLE and its error text is returned.
                    string colName = !string.IsNullOrEmpty(col.HeaderText) ? col.HeaderText
                        : (!string.IsNullOrEmpty(col.Name) ? col.Name : "column" + (i + 1));

                    var cellValues = new List<object?>();
                    for (int r = 0; r < Rows.Count && r < sampleMax; r++)
                    {
                        if (Rows[r].IsNewRow) continue;
                        // Cells[i].Value 可能为 null
                        cellValues.Add(Rows[r].Cells[i].Value);
                    }

                    string? format = null;
                    // Reading the format is wrapped, so a failure there only drops the hint and
                    // leaves the type to the cell values.
                    try { format = col.DefaultCellStyle?.Format; } catch { }
                    string colType = InferSqliteColumnType(cellValues, format);
                    columnSpecs.Add(new KeyValuePair<string, string>(colName, colType));
                }

                // When dropIfExists is true, the SQL holds two statements, DROP then CREATE, sent
                // together in the single command below.
                string sql = BuildCreateTableSql(tableName, columnSpecs, dropIfExists);

                string connStr = "Data Source=" + dbPath + ";Version=3;";
                using (var conn = new System.Data.SQLite.SQLiteConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
                    {
                        // Without dropIfExists, an existing table of the same name makes SQLite
                        // reject the CREATE, and that exception's message is returned.
                        cmd.ExecuteNonQuery();
                    }
                }

                // 把列的 DataPropertyName 写回,使后续绑定/编辑指向这张表
                foreach (DataGridViewColumn col in Columns)
                {
                    // The same naming rule as above, worked out again per column. col.Index plus
                    // one matches i plus one in the first loop, so each DataPropertyName equals
                    // its database column name, and a later bind to this table maps onto these
                    // columns.
                    string mappedName = !string.IsNullOrEmpty(col.HeaderText) ? col.HeaderText
                        : (!string.IsNullOrEmpty(col.Name) ? col.Name : "column" + (col.Index + 1));
                    // A failure on one column is ignored and the loop goes on with the rest.
                    try { col.DataPropertyName = mappedName; } catch { }
                }
                return null; // 成功
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// 根据"当前表格列"生成 CREATE TABLE 语句(用于 InputDialog 中的 SQL 预览,不执行)。
        /// </summary>
        /// <param name="tableName">表名。</param>
        /// <param name="dropIfExists">是否包含 DROP TABLE IF EXISTS 语句。</param>
        public string? PreviewCreateTableSql(string tableName, bool dropIfExists)
        {
            // Repeats the column-spec loop of CreateSqliteTableFromColumns without its checks or
            // I/O. A change to naming or sampling there must be made here too, or the preview will
            // differ from what runs. With no columns it still returns a statement, with an empty
            // column list.
            var columnSpecs = new List<KeyValuePair<string, string>>();
            int sampleMax = 1000;
            for (int i = 0; i < Columns.Count; i++)
            {
                var col = Columns[i];
                string colName = !string.IsNullOrEmpty(col.HeaderText) ? col.HeaderText
                    : (!string.IsNullOrEmpty(col.Name) ? col.Name : "column" + (i + 1));

                var cellValues = new List<object?>();
                for (int r = 0; r < Rows.Count && r < sampleMax; r++)
                {
                    if (Rows[r].IsNewRow) continue;
                    cellValues.Add(Rows[r].Cells[i].Value);
                }

                string? format = null;
                try { format = col.DefaultCellStyle?.Format; } catch { }
                string colType = InferSqliteColumnType(cellValues, format);
                columnSpecs.Add(new KeyValuePair<string, string>(colName, colType));
            }
            return BuildCreateTableSql(tableName, columnSpecs, dropIfExists);
        }

        /// <summary>
        /// 根据格内值 + 列格式 推断 SQLite 列类型。优先级:
        /// 1) 列格式字符串(format 比如 "N0" / "P2" / "C" 时定为 INTEGER/REAL);
        /// 2) 格内实际值扫描:可全部解析为整数 → INTEGER;可全部解析为浮点 → REAL;否则 TEXT;
        /// 3) 列没有任何可用值 → TEXT。
        /// </summary>
        private static string InferSqliteColumnType(List<object?> cellValues, string? columnFormatHint)
        {
            // 1) 列格式优先
            if (!string.IsNullOrWhiteSpace(columnFormatHint))
            {
                string f = columnFormatHint.Trim();
                // 数字格式(N/D/F/C/P/E 开头或含数字占位符) → 数值类型
                // 日期格式不算:短日期 "d",或含 d/M/y 而不是"字母+精度"的格式(如 "dd/MM/yyyy"、"dd.MM.yyyy")
                char ch0 = char.ToUpperInvariant(f[0]);
                // A date hint is the short-date format d, or any format that contains d, M or y
                // and whose part after the first character is not only digits. So dd/MM/yyyy is a
                // date hint, while D5 is not, since uppercase D is not in the set. A lone M
                // contains M but leaves an empty remainder, so it is not a date hint either.
                bool dateHint = f == "d" || (f.IndexOfAny(new char[] { 'd', 'M', 'y' }) >= 0 && f.Substring(1).Trim("0123456789".ToCharArray()).Length > 0);
                // A numeric hint is a leading N, D, F, C, P or E, or any digit, '.', '#' or ','
                // anywhere in the format, as in custom patterns like 0.00.
                bool numericHint = !dateHint && (ch0 == 'N' || ch0 == 'D' || ch0 == 'F' || ch0 == 'C' || ch0 == 'P' || ch0 == 'E'
                    || f.IndexOfAny(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '.', '#', ',' }) >= 0);
                if (numericHint)
                {
                    // Examples: "N0" and "D5" give INTEGER, "N2" and "0.00" give REAL, and "C"
                    // alone gives REAL. "#,##0" has no letter prefix and no '.', so
                    // it goes on to the cell scan.
                    bool isInteger = f.Equals("N0", StringComparison.OrdinalIgnoreCase)
                        || f.Equals("F0", StringComparison.OrdinalIgnoreCase)
                        || f.Equals("C0", StringComparison.OrdinalIgnoreCase)
                        || f.Equals("P0", StringComparison.OrdinalIgnoreCase)
                        || f.Equals("E0", StringComparison.OrdinalIgnoreCase)
                        || ch0 == 'D'; // D 格式(十进制整数)
                    if (isInteger) return "INTEGER";
                    if (f.IndexOf('.') >= 0) return "REAL";
                    if ((ch0 == 'N' || ch0 == 'F' || ch0 == 'C' || ch0 == 'P' || ch0 == 'E') && (f.Length == 1 || f[1] >= '1' && f[1] <= '9'))
                        return "REAL";
                    // The letters left here have a precision starting with 0 other than the plain
                    // 0 handled above, such as N00, and are treated as INTEGER.
                    if (ch0 == 'N' || ch0 == 'F' || ch0 == 'C' || ch0 == 'P' || ch0 == 'E') return "INTEGER";
                    // 其他:交给格内扫描
                }
            }

            // 2) 格内值扫描
            if (cellValues == null || cellValues.Count == 0) return "TEXT";

            // hasAny records that a non-blank value was seen; allInt and allDouble record that
            // every such value so far has parsed. Null and blank values are skipped and do not
            // affect the result.
            bool hasAny = false;
            bool allInt = true;
            bool allDouble = true;
            foreach (object? v in cellValues)
            {
                // Values are formatted invariantly to match the parse below; in a comma culture 1.5
                // would otherwise read "1,5" and pass as the integer 15.
                string s = v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture)!.Trim();
                if (s.Length == 0) continue;
                hasAny = true;
                // AllowThousands lets 1,000 count as an integer, and any string that parses as a
                // long also parses as a double. Example: 1, "2", null and "3.5" give REAL, since
                // "3.5" fails only the integer parse. Adding "abc" returns TEXT at once.
                if (allInt && !long.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _))
                    allInt = false;
                if (allDouble && !double.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out _))
                    allDouble = false;
                if (!allInt && !allDouble) return "TEXT"; // 已经混了文本,早退
            }

            // A column whose sampled values are all null or blank becomes TEXT.
            if (!hasAny) return "TEXT";
            if (allInt) return "INTEGER";
            if (allDouble) return "REAL";
            return "TEXT";
        }

        /// <summary>生成完整 CREATE TABLE SQL 文本(可选地前置 DROP IF EXISTS)。</summary>
        private static string BuildCreateTableSql(string tableName, List<KeyValuePair<string, string>> columnSpecs, bool dropIfExists)
        {
            // Example: table Users with (Name, TEXT) and (Age, INTEGER) and dropIfExists true
            // gives DROP TABLE IF EXISTS "Users"; then CREATE TABLE "Users" with "Name" TEXT and
            // "Age" INTEGER, one column per line. Every identifier is quoted, and an empty type
            // falls back to TEXT.
            var sb = new System.Text.StringBuilder();
            if (dropIfExists) sb.Append("DROP TABLE IF EXISTS ").Append(QuoteSqlIdentifier(tableName)).Append(";\n");
            sb.Append("CREATE TABLE ").Append(QuoteSqlIdentifier(tableName)).Append(" (\n");
            for (int i = 0; i < columnSpecs.Count; i++)
            {
                if (i > 0) sb.Append(",\n");
                string type = string.IsNullOrEmpty(columnSpecs[i].Value) ? "TEXT" : columnSpecs[i].Value;
                sb.Append("  ").Append(QuoteSqlIdentifier(columnSpecs[i].Key)).Append(' ').Append(type);
            }
            sb.Append("\n);");
            return sb.ToString();
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any embedded quote, which is SQLite's
        /// identifier quoting. For example, My "T" becomes "My ""T""".
        /// </summary>
        private static string QuoteSqlIdentifier(string name)
        {
            if (name == null) return "\"\"";
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>SqliteQuery 以 SELECT 一词开头即为查询语句,否则为表名。</summary>
        private static bool IsSelectQuery(string query)
        {
            // Matches select as a whole word at the start, ignoring case and leading spaces.
            // "select*from t" and " Select x" count as queries. SelectedItems does not, because \b
            // needs a non-word character after select, so it is treated as a table name.
            return System.Text.RegularExpressions.Regex.IsMatch(query.Trim(), @"^select\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // ------------------------------------------------------------------
        // 构造 + 生命周期
        // ------------------------------------------------------------------
        public EnhancedDataGridView()
        {
            // 避免阿拉伯语本地化导致文本右对齐
            RightToLeft = RightToLeft.No;
            // Double buffering cuts the flicker caused by the many owner-drawn cells.
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

            // 基础默认值:列头高度允许用户拉动
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            // 列头/行头灰色背景(禁用系统 visual style 才能生效)
            EnableHeadersVisualStyles = false;
            // HeaderGrayColor is a static readonly field, set before any instance constructor
            // runs, so it is ready here even though it is declared further down.
            ColumnHeadersDefaultCellStyle.BackColor = HeaderGrayColor;
            RowHeadersDefaultCellStyle.BackColor = HeaderGrayColor;
        }

        // ---- ColumnHeadersHeightSizeMode:默认允许用户拉动列头高度,设计器里选的模式照常生效 -----
        [DefaultValue(DataGridViewColumnHeadersHeightSizeMode.EnableResizing)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("外观")]
        [Description("列标题高度模式:EnableResizing(默认)=可拖动/可手动改高度;AutoSize=恒等于内容高(手动值会被顶回);DisableResizing=锁定")]
        public new DataGridViewColumnHeadersHeightSizeMode ColumnHeadersHeightSizeMode
        {
            // This hides the base property with new, so the logging below runs only when the
            // property is set through this type. Code that holds a plain DataGridView reference
            // sets the base property directly.
            get => base.ColumnHeadersHeightSizeMode;
            set
            {
                // Logs only real changes: one line with a timestamp, BuildTag, the old and new
                // modes and the flattened stack trace, appended to EDG.Ctor.Log.txt in the
                // application base directory. Any I/O failure is swallowed.
                if (base.ColumnHeadersHeightSizeMode != value)
                {
                    // 模式变化时把新旧值与调用栈追加写入运行目录下的诊断日志
                    try
                    {
                        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "EDG.Ctor.Log.txt"),
                            DateTime.Now.ToString("MM-dd HH:mm:ss") + " [" + BuildTag + "] MODE CHANGE " + base.ColumnHeadersHeightSizeMode.ToString() + " -> " + value.ToString() + Environment.NewLine
                            + Environment.StackTrace.Replace(Environment.NewLine, " | ") + Environment.NewLine); // 用 " | " 替换换行,一行记录一次
                    }
                    catch { }
                }
                base.ColumnHeadersHeightSizeMode = value; // 行为忠实执行,绝不屏蔽用户意图
            }
        }

        /// <summary>
        /// Runs once the window handle exists. At design time it stops after the base call, so the
        /// hook and auto-binding happen only at run time, unless the selection property is toggled
        /// in the designer.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return; // 设计时不弹框/不做 IO

            // 默认开启 Excel 风格选中
            if (_enableExcelStyleSelection && !_excelStyleHooked)
            {
                // The hooked check keeps a recreated handle, which calls this method again, from
                // subscribing twice. The auto-bind below has no such guard and is queued again for
                // each new handle.
                HookExcelStyle();
            }

            // 自动绑定 SQLite(属性 AutoBindSqliteOnLoad 为 true 时,用 BeginInvoke 延后到 handle 创建完成后)
            if (_autoBindSqliteOnLoad)
            {
                try
                {
                    // BeginInvoke needs a window handle, which exists at this point.
                    // BindSqliteData reports its own failures in message boxes when it runs.
                    this.BeginInvoke(new Action(BindSqliteData));
                }
                catch { }
            }
        }

        /// <summary>
        /// 列头/行头默认灰色背景(禁用 visual style 时才生效)。内部色,不对外暴露。
        /// </summary>
        internal static readonly Color HeaderGrayColor = Color.FromArgb(240, 240, 240);

        /// <summary>
        /// Unhooking on disposal detaches the handlers, disposes the cached brushes and pen, and
        /// restores the saved selection colours before the base class tears down.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                UnhookExcelStyle();
            }
            base.Dispose(disposing);
        }
    }
}
