/*
 * Shows an editor form for a DockWindowItemCollection that it changes in place, with no copy and
 * no cancel. The ListView has one row per item, and each row's Tag holds the item itself.
 * Selecting a row hands that item to the PropertyGrid, which edits it directly. Add, remove and
 * import change the collection first and then rebuild the rows. Import reads DockPanelSuite layout
 * XML through DockLayoutXmlBuilder.Parse and adds one item per new layout entry. BuildUi must run
 * before anything that touches the list, the grid or the Remove button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace Smart.CustomComponents.DockWindows
{
    /// <summary>
    /// 停靠窗口集合的可视化编辑器对话框。
    /// 左侧列表（类名/标题/默认停靠位置等）+ 右侧属性网格 + 添加/移除/导入布局按钮。
    /// </summary>
    public class DockWindowsEditorDialog : Form
    {
        private readonly Control _owner;
        /// <summary>
        /// Shared with the caller, so every add, remove, import and property edit lands in it at
        /// once.
        /// </summary>
        private readonly DockWindowItemCollection _collection;
        private ListView _list;
        private PropertyGrid _grid;
        private Button _btnAdd;
        private Button _btnRemove;
        private Button _btnImport;
        private Button _btnOk;

        public DockWindowsEditorDialog(Control owner, DockWindowItemCollection collection)
        {
            _owner = owner;
            _collection = collection;
            // Must come before RefreshList, because RefreshList and SyncSelection use _list, _grid
            // and _btnRemove, which are created here.
            BuildUi();
            RefreshList();
        }

        private void BuildUi()
        {
            Text = "停靠窗口集合";
            // Sizes are given at 96 DPI. With AutoScaleMode.Dpi and 96 as the design DPI, the
            // scale factor is the current DPI divided by 96, so at 144 DPI the factor is 1.5.
            Size = new System.Drawing.Size(880, 560);        // 基准 DPI (96) 下的设计尺寸
            MinimumSize = new System.Drawing.Size(820, 480);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // 显式按 DPI 缩放
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            // 根：2 列 × 2 行；第一行左侧表格 + 右侧属性区，第二行按钮行横跨两列。
            var tlpRoot = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(10)
            };
            // The left list area gets 58% of the width and the property area gets 42%.
            tlpRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
            tlpRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
            tlpRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The second row sizes to the footer panel; the first row takes the rest of the
            // height.
            tlpRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // 左侧：用 TableLayoutPanel 把 列表（Fill）放第一行、按钮行放第二行
            var tlpLeft = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Margin = new Padding(0, 0, 8, 0)
            };
            tlpLeft.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The auto-sized second column holds the stacked Add and Remove buttons beside the
            // list.
            tlpLeft.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpLeft.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpLeft.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                Margin = new Padding(0, 0, 6, 6)
            };
            // These seven columns must match the SubItems order in MakeRow and the indexes 1 to 6
            // in RefreshRows.
            _list.Columns.Add("类名", 110);
            _list.Columns.Add("标题", 100);
            _list.Columns.Add("停靠位置", 78);
            _list.Columns.Add("宽", 42);
            _list.Columns.Add("高", 42);
            _list.Columns.Add("内容", 38);
            _list.Columns.Add("来源文件", 78);
            // Every selection change updates both the grid's target object and whether Remove is
            // enabled.
            _list.SelectedIndexChanged += (s, e) => SyncSelection();
            tlpLeft.Controls.Add(_list, 0, 0);

            var flpListButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6)
            };
            _btnAdd = new Button { Text = "添加", AutoSize = true };
            _btnAdd.Click += (s, e) => AddItem();
            _btnRemove = new Button { Text = "移除", AutoSize = true };
            _btnRemove.Click += (s, e) => RemoveSelected();
            flpListButtons.Controls.Add(_btnAdd);
            flpListButtons.Controls.Add(_btnRemove);
            tlpLeft.Controls.Add(flpListButtons, 1, 0);

            var flpListFooter = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Margin = new Padding(0, 0, 6, 0)
            };
            _btnImport = new Button { Text = "导入布局…", AutoSize = true };
            _btnImport.Click += (s, e) => ImportFromLayoutFile();
            flpListFooter.Controls.Add(_btnImport);
            tlpLeft.Controls.Add(flpListFooter, 0, 1);
            // The import button row spans both the list column and the button column.
            tlpLeft.SetColumnSpan(flpListFooter, 2);

            tlpRoot.Controls.Add(tlpLeft, 0, 0);

            // 右侧：提示标签 + 属性区
            var tlpRight = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0)
            };
            tlpRight.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpRight.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpRight.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var lblHint = new Label { Text = "条目属性（修改即时保存到集合）", AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
            tlpRight.Controls.Add(lblHint, 0, 0);

            _grid = new PropertyGrid
            {
                Dock = DockStyle.Fill,
                PropertySort = PropertySort.Categorized,
                Margin = new Padding(0)
            };
            // Only the row texts are rewritten here, not the rows themselves, so the current
            // selection and the grid target stay in place.
            _grid.PropertyValueChanged += (s, e) => RefreshRows();
            tlpRight.Controls.Add(_grid, 0, 1);

            tlpRoot.Controls.Add(tlpRight, 1, 0);

            // 底部：靠右的“确定”按钮，跨两列
            var pnlFoot = new Panel { Dock = DockStyle.Top, Height = 44, Margin = new Padding(0, 8, 0, 0) };
            var flpFoot = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0) };
            _btnOk = new Button { Text = "确定", AutoSize = true, Margin = new Padding(0) };
            // Close sets no DialogResult; edits are already in the collection by this point.
            _btnOk.Click += (s, e) => Close();
            flpFoot.Controls.Add(_btnOk);
            pnlFoot.Controls.Add(flpFoot);
            tlpRoot.Controls.Add(pnlFoot, 0, 1);
            tlpRoot.SetColumnSpan(pnlFoot, 2);

            Controls.Add(tlpRoot);

            AcceptButton = _btnOk;
            // Enter and Esc both go through the same button, so both simply close the form.
            CancelButton = _btnOk;
        }

        /// <summary>
        /// Rebuilds every row from the collection. Selecting row 0 raises SelectedIndexChanged,
        /// which calls SyncSelection. When the list is empty, SyncSelection is called directly so
        /// the grid clears and Remove is disabled.
        /// </summary>
        private void RefreshList()
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var it in _collection)
                _list.Items.Add(MakeRow(it));
            _list.EndUpdate();
            if (_list.Items.Count > 0)
                _list.Items[0].Selected = true;
            else
                SyncSelection();
        }

        /// <summary>
        /// Rewrites the text of every row, not just the selected one, because a grid edit only
        /// reports that some value changed. Rows whose Tag is not a DockWindowItem are left alone.
        /// </summary>
        private void RefreshRows()
        {
            // PropertyGrid 属性变化后同步刷新列表行的文本
            foreach (ListViewItem row in _list.Items)
            {
                var item = row.Tag as DockWindowItem;
                if (item == null) continue;
                row.Text = item.ClassName;
                row.SubItems[1].Text = item.Title;
                row.SubItems[2].Text = StateName(item.DockState);
                row.SubItems[3].Text = item.DefaultWidth.ToString();
                row.SubItems[4].Text = item.DefaultHeight.ToString();
                row.SubItems[5].Text = item.HasContent ? "有" : "空";
                row.SubItems[6].Text = item.SourceFile;
            }
        }

        /// <summary>
        /// The subitem order here fixes the indexes that RefreshRows writes to: 1 is title, 2 is
        /// state, 3 is width, 4 is height, 5 is content, 6 is source file.
        /// </summary>
        private static ListViewItem MakeRow(DockWindowItem item)
        {
            var row = new ListViewItem(item.ClassName);
            row.SubItems.Add(item.Title);
            row.SubItems.Add(StateName(item.DockState));
            row.SubItems.Add(item.DefaultWidth.ToString());
            row.SubItems.Add(item.DefaultHeight.ToString());
            row.SubItems.Add(item.HasContent ? "有" : "空");
            row.SubItems.Add(item.SourceFile);
            // The Tag keeps the item reference, which is how SelectedItem, RefreshRows and AddItem
            // find a row's item.
            row.Tag = item;
            return row;
        }

        private void SyncSelection()
        {
            var item = SelectedItem;
            _grid.SelectedObject = item;
            _btnRemove.Enabled = item != null;
        }

        /// <summary>
        /// Returns null when nothing is selected. MultiSelect is off, so at most one row can be
        /// selected.
        /// </summary>
        private DockWindowItem SelectedItem
        {
            get
            {
                if (_list.SelectedItems.Count > 0)
                    return _list.SelectedItems[0].Tag as DockWindowItem;
                return null;
            }
        }

        /// <summary>
        /// Picks the first free name, ignoring case. The candidates are DockWindow, then
        /// DockWindow2, DockWindow3 and so on, because i is incremented before use and the suffix 1
        /// is never tried. If DockWindow and DockWindow2 exist, the result is DockWindow3.
        /// </summary>
        private void AddItem()
        {
            // 生成不冲突的类名
            string baseName = "DockWindow";
            string name = baseName;
            int i = 1;
            while (_collection.Any(x => string.Equals(x.ClassName, name, StringComparison.OrdinalIgnoreCase)))
                name = baseName + (++i);
            var item = new DockWindowItem { ClassName = name, Title = name };
            _collection.Add(item);
            // RefreshList selects row 0 first; the loop below then selects the new row, and with
            // MultiSelect off that replaces the earlier selection.
            RefreshList();
            // 选中新添加的行
            foreach (ListViewItem row in _list.Items)
                if (row.Tag == item) row.Selected = true;
        }

        /// <summary>
        /// Does nothing when no row is selected. Afterward RefreshList selects the first remaining
        /// row, or clears the grid if none remain.
        /// </summary>
        private void RemoveSelected()
        {
            var item = SelectedItem;
            if (item == null) return;
            _collection.Remove(item);
            RefreshList();
        }

        private void ImportFromLayoutFile()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "导入停靠窗口（可多选 DockPanelSuite 布局 .xml）";
                dlg.Filter = "布局文件 (*.xml)|*.xml";
                dlg.Multiselect = true;
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;

                // added counts new items and skipped counts whole files, so the summary mixes the
                // two units.
                int added = 0, skipped = 0;
                var messages = new List<string>();
                foreach (string path in dlg.FileNames)
                {
                    string xml;
                    // A file that cannot be read is counted as skipped, its exception text is
                    // reported, and the remaining files are still processed.
                    try { xml = File.ReadAllText(path); }
                    catch (Exception ex)
                    {
                        skipped++;
                        messages.Add(Path.GetFileName(path) + "：读取失败（" + ex.Message + "）");
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(xml))
                    {
                        skipped++;
                        messages.Add(Path.GetFileName(path) + "：文件为空");
                        continue;
                    }

                    // 从 DockPanelSuite 布局清单读取停靠窗体
                    var fromLayout = DockLayoutXmlBuilder.Parse(xml);
                    if (fromLayout.Count > 0)
                    {
                        foreach (var kv in fromLayout)
                        {
                            if (_collection.Any(x => string.Equals(x.PersistString, kv.Key, StringComparison.OrdinalIgnoreCase)))
                                continue;  // 同名已存在：不覆盖、不重复
                            _collection.Add(new DockWindowItem
                            {
                                ClassName = UniqueClassName(Sanitize(kv.Key)),
                                // The layout key is kept as PersistString, which the duplicate check
                                // above compares, so importing the same layout again adds nothing.
                                PersistString = kv.Key,
                                Title = kv.Key,
                                DockState = kv.Value
                            });
                            added++;
                        }
                        // The reported count is every parsed entry, including ones skipped as
                        // duplicates, so it can be larger than the number added.
                        messages.Add(Path.GetFileName(path) + "：布局清单已导入 " + fromLayout.Count + " 个条目");
                        continue;
                    }

                    skipped++;
                    messages.Add(Path.GetFileName(path) + "：不是 DockPanelSuite 布局文件");
                }
                RefreshList();
                MessageBox.Show("导入完成：新增 " + added + " 个条目，跳过 " + skipped + " 个文件。" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, messages.ToArray()), "导入", MessageBoxButtons.OK,
                    (skipped > 0 && added == 0) ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Uses the same suffix scheme as AddItem, ignoring case: Foo, then Foo2, Foo3 and so on.
        /// </summary>
        private string UniqueClassName(string baseName)
        {
            string name = baseName;
            int i = 1;
            while (_collection.Any(x => string.Equals(x.ClassName, name, StringComparison.OrdinalIgnoreCase)))
                name = baseName + (++i);
            return name;
        }

        /// <summary>
        /// 把任意名字清洗成可做 C# 类标识符的字符串（去非法字符；空/数字开头补前缀 W）。
        /// </summary>
        private static string Sanitize(string name)
        {
            var sb = new StringBuilder();
            string n = (name ?? "").Trim();
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                if (char.IsLetterOrDigit(c) || c == '_') sb.Append(c);
            }
            // Examples: "My Panel-1" becomes "MyPanel1", "3D View" becomes "W3DView", and null or
            // "-" becomes "W". char.IsLetterOrDigit also keeps non-ASCII letters.
            if (sb.Length == 0 || char.IsDigit(sb[0])) sb.Insert(0, "W");
            return sb.ToString();
        }

        /// <summary>
        /// Gives the display text for the state column. Any state not listed falls back to its enum
        /// name.
        /// </summary>
        internal static string StateName(DockState state)
        {
            switch (state)
            {
                case DockState.DockLeft: return "左";
                case DockState.DockRight: return "右";
                case DockState.DockTop: return "上";
                case DockState.DockBottom: return "下";
                case DockState.Document: return "文档";
                case DockState.Float: return "浮动";
                case DockState.Hidden: return "隐藏";
                case DockState.DockLeftAutoHide: return "左(自动隐藏)";
                case DockState.DockRightAutoHide: return "右(自动隐藏)";
                case DockState.DockTopAutoHide: return "上(自动隐藏)";
                case DockState.DockBottomAutoHide: return "下(自动隐藏)";
                default: return state.ToString();
            }
        }
    }
}
