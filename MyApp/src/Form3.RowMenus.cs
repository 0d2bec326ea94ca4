/*
 * Runs the row context-menu actions for three linked grids and the new-project toolbar button:
 * advancedDataGridView9 holds the 图号 rows of the current project, advancedDataGridView4 the 箱号
 * rows under _currentTuhao, and advancedDataGridView5 the 元件 rows under _currentXianghao. Most
 * handlers follow one order: raise _isReloading, call SaveAllQuoteTablesIfDirty, change database
 * rows, drop the matching _xianghaoCache or _yuanjianCache entries, reload the affected grid, call
 * RecalcAllAfterReload, and in finally restore _currentTuhao/_currentXianghao, reselect rows by
 * value and clear _isReloading. Deletes and merges gather 框Handle values first and erase those
 * frames and save the current drawing only after the database work succeeds. Moves reorder the
 * in-memory DataTable, rewrite 序号 as 1..n and hand the whole table to SaveTableToDatabase.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MyApp
{
    public partial class Form3 : System.Windows.Forms.Form
    {
        /// <summary>移动指定表格中的选中行(上移/下移/置顶/置底/移动到)。移动后会重算序号、保存到数据库并重新选中。</summary>
        private void MoveSelectedRowInGrid(System.Windows.Forms.DataGridView dgv, RowMoveAction action)
        {
            // Nothing happens without a grid or a current project id.
            if (dgv == null || string.IsNullOrWhiteSpace(_currentProjectId)) return;

            System.Data.DataTable table = null;
            System.Action reloadAction = null;
            // The backing DataTable is chosen by reference identity of the grid; any other grid
            // leaves table null and ends at the "no data" message below.
            if (object.ReferenceEquals(dgv, advancedDataGridView5)) { table = _yuanjianTable; reloadAction = () => ReloadYuanjianByXianghao(_currentProjectId, _currentTuhao, _currentXianghao); }
            else if (object.ReferenceEquals(dgv, advancedDataGridView4)) { table = _xianghaoTable; reloadAction = () => ReloadXianghaoByTuhao(_currentProjectId, _currentTuhao); }
            else if (object.ReferenceEquals(dgv, advancedDataGridView9)) { table = _tuhaoTable; reloadAction = () => ReloadTuhaoByProject(_currentProjectId); }
            if (table == null || table.Rows.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(this, "没有数据可移动。", "移动行", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // Only this one row is moved, even when several rows are selected.
            var row = GetFirstSelectedRow(dgv);
            if (row == null)
            {
                System.Windows.Forms.MessageBox.Show(this, "请先选择要移动的行。", "移动行", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // With 5 data rows and the new-row placeholder shown, Rows.Count is 6 and rowCount
            // becomes 5, so Down and Bottom stop at index 4.
            int rowCount = dgv.Rows.Count;
            if (dgv.AllowUserToAddRows) rowCount--; // 排除 NewRow
            if (rowCount <= 0) return;

            // The grid row index is used as the row's position in table below; a selected
            // placeholder row (index equal to rowCount) is rejected.
            int curIndex = row.Index;
            if (curIndex >= rowCount) return;

            // The current 图号 and 箱号 are kept so the finally block can find the same rows again by
            // value after the save.
            string preserveTuhao = _currentTuhao;
            string preserveXianghao = _currentXianghao;
            int targetIndex = -1;

            // _isReloading is raised before the try, so the finally block clears it on every path,
            // including the early returns inside the try.
            _isReloading = true;
            try
            {
                // EndEdit commits a pending cell edit so the ItemArray copied below holds the
                // typed value.
                dgv.EndEdit();
                // targetIndex starts at the current index; every path that ends without a move
                // sets it to -1 so the finally block skips reselection.
                targetIndex = curIndex;
                switch (action)
                {
                    case RowMoveAction.Top: targetIndex = 0; break;
                    // Up on index 0 gives Max(0, -1) = 0, equal to curIndex, so the check below
                    // turns it into a no-op; Down on the last row ends the same way.
                    case RowMoveAction.Up: targetIndex = System.Math.Max(0, curIndex - 1); break;
                    case RowMoveAction.Down: targetIndex = System.Math.Min(rowCount - 1, curIndex + 1); break;
                    case RowMoveAction.Bottom: targetIndex = rowCount - 1; break;
                    case RowMoveAction.To:
                        // The prompt uses 1-based row numbers and is prefilled with the current
                        // one; empty or null input returns through finally with nothing changed.
                        string input = ShowInputDialog("移动到", "请输入目标行号(1-" + rowCount + "):", (curIndex + 1).ToString());
                        if (string.IsNullOrEmpty(input)) { targetIndex = -1; return; }
                        int val;
                        if (!int.TryParse(input.Trim(), out val)) { System.Windows.Forms.MessageBox.Show(this, "请输入有效数字。", "移动到", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); targetIndex = -1; return; }
                        // Out-of-range numbers are clamped, not rejected: with 5 rows, input 9
                        // gives Min(4, 8) = 4 (the last row) and input 0 or a negative number
                        // gives index 0.
                        targetIndex = System.Math.Max(0, System.Math.Min(rowCount - 1, val - 1));
                        break;
                }
                if (targetIndex == curIndex) { targetIndex = -1; return; }

                // The row moves by copying its values, removing it and inserting a new row;
                // because insertion follows removal, the row ends exactly at targetIndex, so
                // moving index 1 to 3 in a 5-row table removes it (4 rows left) and inserts it at
                // 3.
                var movedRow = table.Rows[curIndex];
                var values = movedRow.ItemArray;
                table.Rows.Remove(movedRow);
                var newRow = table.NewRow();
                newRow.ItemArray = values;
                table.Rows.InsertAt(newRow, targetIndex);

                // 序号 is rewritten as the strings 1..n in table order, so the numbers follow the
                // new positions.
                if (table.Columns.Contains("序号"))
                    for (int i = 0; i < table.Rows.Count; i++)
                        table.Rows[i]["序号"] = (i + 1).ToString();

                // The 图号 table is saved under TuhaoTableName; the 箱号 and 元件 tables are saved under
                // their DataTable's TableName wrapped in double quotes.
                if (object.ReferenceEquals(dgv, advancedDataGridView9))
                    SaveTableToDatabase(table, _currentProjectId, TuhaoTableName, null, null, true);
                else
                    SaveTableToDatabase(table, _currentProjectId, "\"" + table.TableName + "\"", null, null, true);
            }
            catch (System.Exception ex)
            {
                // Any failure in the move or the save is reported, and targetIndex is reset so no
                // row is reselected.
                System.Windows.Forms.MessageBox.Show(this, "移动行失败:\n" + ex.Message, "移动行", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                targetIndex = -1;
            }
            finally
            {
                _isReloading = false;
                // Reselection goes by value, not index: 图号 and 箱号 rows are found by the names kept
                // before the move, while a 元件 row is found by its new 序号, which after renumbering
                // equals targetIndex + 1.
                if (targetIndex >= 0)
                {
                    if (object.ReferenceEquals(dgv, advancedDataGridView9))
                        SelectRowByValue(advancedDataGridView9, "图号", preserveTuhao);
                    else if (object.ReferenceEquals(dgv, advancedDataGridView4))
                        SelectRowByValue(advancedDataGridView4, "箱号", preserveXianghao);
                    else if (object.ReferenceEquals(dgv, advancedDataGridView5))
                        SelectRowByValue(advancedDataGridView5, "序号", (targetIndex + 1).ToString());
                }
            }
        }

        /// <summary>将表中最后一行移到 afterIndex 行之后(供"新建xxx"按钮在插入位置后查看新记录)。</summary>
        private void MoveLastRowBelowSelected(
            System.Windows.Forms.DataGridView dgv, System.Data.DataTable table,
            int afterIndex, string dbTableName, string projectId)
        {
            // A negative afterIndex, fewer than two rows or a missing grid or table leaves the
            // newest row last.
            if (dgv == null || table == null || afterIndex < 0 || table.Rows.Count < 2) return;
            int lastIndex = table.Rows.Count - 1;
            int targetIndex = afterIndex + 1;
            // With 5 rows (lastIndex 4), afterIndex 1 moves the last row to index 2, while
            // afterIndex 3 gives targetIndex 4, where the row already is, so nothing moves.
            if (targetIndex >= lastIndex) return;

            // Same copy, remove and insert move as in MoveSelectedRowInGrid, taking the last row
            // as the one to move.
            var values = table.Rows[lastIndex].ItemArray;
            table.Rows.RemoveAt(lastIndex);
            var newRow = table.NewRow();
            newRow.ItemArray = values;
            table.Rows.InsertAt(newRow, targetIndex);

            if (table.Columns.Contains("序号"))
                for (int i = 0; i < table.Rows.Count; i++)
                    table.Rows[i]["序号"] = (i + 1).ToString();

            // The reordered table, with 序号 1..n, is saved under the caller's table name; the 箱号
            // and 元件 callers pass their TableName wrapped in quotes.
            SaveTableToDatabase(table, projectId, dbTableName, null, null, true);

            // Scrolling is best effort: any exception from setting the first displayed row is
            // swallowed, so the insert and save still stand.
            try { if (targetIndex < dgv.Rows.Count) dgv.FirstDisplayedScrollingRowIndex = targetIndex; } catch { }
        }

        private void MenuTuhao_New_Click(object sender, EventArgs e)
        {
            // The new 图号 is stored under _currentProjectId, so a project must be chosen first.
            if (string.IsNullOrWhiteSpace(_currentProjectId))
            {
                MessageBox.Show(this, "请先在项目表中双击选择一个项目,再新建图号。", "新建图号",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The new name starts from the next sequence number in the database (the row count
            // plus one); after deletions that name may already exist, so the number goes up until
            // the name is free in the drawing table.
            int thNo = int.Parse(GetNextSeqNumber(TuhaoTableName, "图号", _currentProjectId));
            while (_tuhaoTable != null && _tuhaoTable.Columns.Contains("图号") && _tuhaoTable.Select("图号 = '新图号" + thNo + "'").Length > 0) thNo++;
            string newTuhao = "新图号" + thNo;
            // The selected index is read before the reload so the new row can be placed just below
            // it afterwards.
            int selectedIndex = GetSelectedRowIndex(advancedDataGridView9);
            bool inserted = false;
            try
            {
                _isReloading = true;
                // Dirty quote tables are saved before InsertTuhao and the reload, the same order
                // used by every handler that follows.
                SaveAllQuoteTablesIfDirty(preserveSelection: false);
                InsertTuhao(_currentProjectId, newTuhao, "", "");
                inserted = true;
                // After a 图号 is added, both child caches are cleared entirely rather than by key.
                _xianghaoCache.Clear(); _yuanjianCache.Clear();
                ReloadTuhaoByProject(_currentProjectId);
                // The last row of the reloaded _tuhaoTable is taken to be the new 图号 and moved
                // below the row selected before the insert, and the new order is saved.
                MoveLastRowBelowSelected(advancedDataGridView9, _tuhaoTable, selectedIndex, TuhaoTableName, _currentProjectId);
                RecalcAllAfterReload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "新建图号失败:\n" + ex.Message, "新建图号",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The selection moves to the new drawing only once its row is inserted; a failed
                // insert leaves the current drawing and its boxes as they were.
                if (inserted)
                {
                    _currentTuhao = newTuhao;
                    SelectRowByValue(advancedDataGridView9, "图号", newTuhao);
                }
                _isReloading = false;
                // The 箱号 grid is reloaded for whichever 图号 is current at this point, on success
                // and on failure alike, after _isReloading is cleared.
                ReloadXianghaoByTuhao(_currentProjectId, _currentTuhao);
            }
        }

        private void MenuTuhao_Delete_Click(object sender, EventArgs e)
        {
            // Every selected row is handled; names are deduplicated and blank ones skipped, so two
            // selected rows with the same 图号 delete it once.
            var rows = GetAllSelectedRows(advancedDataGridView9);
            if (rows == null || rows.Count == 0)
            {
                MessageBox.Show(this, "请先选择要删除的图号。", "删除图号",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var tuhaosToDelete = new List<string>();
            foreach (var row in rows)
            {
                string tuhao = GetCellValueAsString(row, "图号");
                if (!string.IsNullOrWhiteSpace(tuhao) && !tuhaosToDelete.Contains(tuhao))
                    tuhaosToDelete.Add(tuhao);
            }
            if (tuhaosToDelete.Count == 0)
            {
                MessageBox.Show(this, "选中行没有图号,无法删除。", "删除图号",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 框Handle values are read from the selected grid rows before any row is deleted or
            // reloaded, while those rows are still bound.
            var handles = new List<string>();
            foreach (var row in rows)
            {
                var drv = row.DataBoundItem as System.Data.DataRowView;
                if (drv != null && drv.Row != null && drv.Row.Table.Columns.Contains("框Handle"))
                {
                    object val = drv.Row["框Handle"];
                    if (val != null && val != DBNull.Value)
                    {
                        string h = val.ToString().Trim();
                        if (!string.IsNullOrWhiteSpace(h)) handles.Add(h);
                    }
                }
            }
            // CollectFrameHandlesForTuhao appends to the same list, so a handle can appear twice;
            // the HashSet below removes the repeats.
            foreach (var tuhao in tuhaosToDelete)
                CollectFrameHandlesForTuhao(_currentProjectId, tuhao, handles);

            Log("[MenuTuhao_Delete] 删除图号: " + string.Join(",", tuhaosToDelete) + " 收集到框Handle数: " + handles.Count);

            try
            {
                _isReloading = true;
                SaveAllQuoteTablesIfDirty(preserveSelection: false);
                foreach (var tuhao in tuhaosToDelete)
                {
                    DeleteTuhao(_currentProjectId, tuhao);
                    // 清理子表缓存
                    if (!string.IsNullOrEmpty(tuhao))
                    {
                        _xianghaoCache.Remove(tuhao);
                        // _yuanjianCache keys are 图号 + "\n" + 箱号, so the prefix test with the
                        // newline removes "A\n1" for 图号 A but leaves "AB\n1" alone.
                        var yjKeys = new List<string>();
                        foreach (var key in _yuanjianCache.Keys)
                            if (key.StartsWith(tuhao + "\n")) yjKeys.Add(key);
                        foreach (var key in yjKeys) _yuanjianCache.Remove(key);
                    }
                }
                // RenumberTable runs once, after all deletions, and the grid is then reloaded.
                RenumberTable(_currentProjectId, TuhaoTableName);
                ReloadTuhaoByProject(_currentProjectId);
                RecalcAllAfterReload();

                // Frames are erased only after the database deletes, renumbering and reload finish
                // without an exception; an earlier exception skips both the erasing and
                // SaveCurrentDwg.
                var uniqueHandles = new HashSet<string>(handles);
                foreach (var h in uniqueHandles)
                {
                    Log("[MenuTuhao_Delete] 准备删除框Handle: " + h);
                    DeleteFrameByHandle(h);
                }
                Log("[MenuTuhao_Delete] 框实体删除完成,共 " + uniqueHandles.Count + " 个");
                SaveCurrentDwg();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "删除图号失败:\n" + ex.Message, "删除图号",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _isReloading = false;
            }
        }

        private void MenuXianghao_New_Click(object sender, EventArgs e)
        {
            // A 箱号 belongs to a 图号, so both a project and a current 图号 are required.
            if (string.IsNullOrWhiteSpace(_currentProjectId) || string.IsNullOrWhiteSpace(_currentTuhao))
            {
                MessageBox.Show(this, "请先选择图号,再新建箱号。", "新建箱号",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string preserveTuhao = _currentTuhao;
            // The selected index is read before the reload so the new 箱号 can be moved just below
            // it afterwards.
            int selectedIndex = GetSelectedRowIndex(advancedDataGridView4);
            // The new box name starts from the current box count; after deletions that name may
            // already exist, so the number goes up until the name is free in the box table.
            int xhNo = int.Parse(GetXianghaoCount(_currentProjectId, _currentTuhao));
            while (_xianghaoTable != null && _xianghaoTable.Columns.Contains("箱号") && _xianghaoTable.Select("箱号 = '新箱号" + xhNo + "'").Length > 0) xhNo++;
            string newXianghao = "新箱号" + xhNo;
            try
            {
                _isReloading = true;
                SaveAllQuoteTablesIfDirty(preserveSelection: false);
                InsertXianghao(_currentProjectId, _currentTuhao, newXianghao, "", "");
                // Only the current 图号's entry in _xianghaoCache is removed; entries for other 图号
                // stay.
                if (!string.IsNullOrEmpty(preserveTuhao)) _xianghaoCache.Remove(preserveTuhao);
                ReloadXianghaoByTuhao(_currentProjectId, _currentTuhao);
                // The last row of the reloaded 箱号 table is moved below the selected one and the
                // table is saved under its quoted TableName.
                if (_xianghaoTable != null) MoveLastRowBelowSelected(advancedDataGridView4, _xianghaoTable, selectedIndex, "\"" + _xianghaoTable.TableName + "\"", _currentProjectId);
                RecalcAllAfterReload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "新建箱号失败:\n" + ex.Message, "新建箱号",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The finally block restores the 图号, makes the new 箱号 current and selects both,
                // then loads the 元件 rows of the new 箱号 after _isReloading is cleared.
                _currentTuhao = preserveTuhao;
                _currentXianghao = newXianghao;
                SelectRowByValue(advancedDataGridView9, "图号", preserveTuhao);
                SelectRowByValue(advancedDataGridView4, "箱号", newXianghao);
                _isReloading = false;
                ReloadYuanjianByXianghao(_currentProjectId, _currentTuhao, newXianghao);
            }
        }

        /// <summary>菜单 - 箱号区 - 删除箱号 事件(支持多选)</summary>
        private void MenuXianghao_Delete_Click(object sender, EventArgs e)
        {
            // Every selected row is handled; blank and repeated 箱号 names are skipped below.
            var rows = GetAllSelectedRows(advancedDataGridView4);
            if (rows == null || rows.Count == 0)
            {
                MessageBox.Show(this, "请先选择要删除的箱号。", "删除箱号",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 收集选中的所有箱号(从当前图号下,这个菜单的上下文)
            var xianghaosToDelete = new List<string>();
            foreach (var row in rows)
            {
                string xianghao = GetCellValueAsString(row, "箱号");
                if (!string.IsNullOrWhiteSpace(xianghao) && !xianghaosToDelete.Contains(xianghao))
                    xianghaosToDelete.Add(xianghao);
            }
            if (xianghaosToDelete.Count == 0)
            {
                MessageBox.Show(this, "选中行没有箱号,无法删除。", "删除箱号",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var handles = new List<string>();
            foreach (var row in rows)
            {
                var drv = row.DataBoundItem as System.Data.DataRowView;
                if (drv != null && drv.Row != null && drv.Row.Table.Columns.Contains("框Handle"))
                {
                    object val = drv.Row["框Handle"];
                    if (val != null && val != DBNull.Value)
                    {
                        string h = val.ToString().Trim();
                        if (!string.IsNullOrWhiteSpace(h)) handles.Add(h);
                    }
                }
            }
            // 每个箱号也查一次(防止 xianghaoTable 里没列出但数据库里有)
            foreach (var x in xianghaosToDelete)
                CollectFrameHandlesForXianghao(_currentProjectId, _currentTuhao, x, handles);

            Log("[MenuXianghao_Delete] 删除箱号: " + string.Join(",", xianghaosToDelete) + " 图号=" + _currentTuhao + " 收集到框Handle数: " + handles.Count);

            // oldTuhao lets the finally block put the 图号 back and reselect it after the reload.
            string oldTuhao = _currentTuhao;
            try
            {
                _isReloading = true;
                SaveAllQuoteTablesIfDirty(preserveSelection: false);
                foreach (var x in xianghaosToDelete)
                {
                    DeleteXianghao(_currentProjectId, _currentTuhao, x);
                    // Only the 元件 cache entry for this 图号 and each deleted 箱号 is removed.
                    string yuanjianCacheKey = _currentTuhao + "\n" + x;
                    _yuanjianCache.Remove(yuanjianCacheKey);
                }
                // The 箱号 table name is looked up for the current 图号; if none is found, renumbering
                // is skipped but the reload still runs.
                string xianghaoTbl = GetXianghaoTableByIndex(_currentProjectId, _currentTuhao);
                if (!string.IsNullOrEmpty(xianghaoTbl)) RenumberTable(_currentProjectId, "\"" + xianghaoTbl + "\"");
                if (!string.IsNullOrEmpty(_currentTuhao)) _xianghaoCache.Remove(_currentTuhao);
                Log("[MenuXianghao_Delete] 开始 ReloadXianghaoByTuhao...");
                ReloadXianghaoByTuhao(_currentProjectId, _currentTuhao);
                Log("[MenuXianghao_Delete] ReloadXianghaoByTuhao 完成,开始删除框实体...");
                RecalcAllAfterReload();

                // As with 图号 deletion, frames are erased and the drawing saved only after the
                // database work and reload succeed, with repeated handles removed first.
                var uniqueHandles = new HashSet<string>(handles);
                foreach (var h in uniqueHandles)
                {
                    Log("[MenuXianghao_Delete] 准备删除框Handle: " + h);
                    DeleteFrameByHandle(h);
                }
                Log("[MenuXianghao_Delete] 框实体删除完成,共 " + uniqueHandles.Count + " 个");
                SaveCurrentDwg();
            }
            catch (Exception ex)
            {
                Log("[MenuXianghao_Delete] 异常: " + ex.Message + "\n" + ex.StackTrace);
                MessageBox.Show(this, "删除箱号失败:\n" + ex.Message, "删除箱号",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _currentTuhao = oldTuhao;
                SelectRowByValue(advancedDataGridView9, "图号", oldTuhao);
                _isReloading = false;
            }
        }

        private void MenuYuanjian_New_Click(object sender, EventArgs e)
        {
            // A 元件 belongs to a 箱号, so project, 图号 and 箱号 must all be current.
            if (string.IsNullOrWhiteSpace(_currentProjectId) || string.IsNullOrWhiteSpace(_currentTuhao) || string.IsNullOrWhiteSpace(_currentXianghao))
            {
                MessageBox.Show(this, "请先选择箱号,再新建元件。", "新建元件",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string preserveTuhao = _currentTuhao;
            string preserveXianghao = _currentXianghao;
            // The selected index is read before the reload so the new 元件 row can be moved just
            // below it.
            int selectedIndex = GetSelectedRowIndex(advancedDataGridView5);
            // The new name is 新元件 followed by the value GetYuanjianCount returns for the current
            // 箱号.
            string newYuanjian = "新元件" + GetYuanjianCount(_currentProjectId, _currentTuhao, _currentXianghao);
            try
            {
                _isReloading = true;
                SaveAllQuoteTablesIfDirty(preserveSelection: false);
                InsertYuanjian(_currentProjectId, _currentTuhao, _currentXianghao, newYuanjian);
                // Only the cache entry for this 图号 and 箱号 is removed before the reload.
                string yuanjianCacheKey = _currentTuhao + "\n" + _currentXianghao;
                _yuanjianCache.Remove(yuanjianCacheKey);
                ReloadYuanjianByXianghao(_currentProjectId, _currentTuhao, _currentXianghao);
                if (_yuanjianTable != null) MoveLastRowBelowSelected(advancedDataGridView5, _yuanjianTable, selectedIndex, "\"" + _yuanjianTable.TableName + "\"", _currentProjectId);
                RecalcAllAfterReload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "新建元件失败:\n" + ex.Message, "新建元件",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The finally block restores both current values and reselects 图号 and 箱号; the 元件
                // grid selection is not set here.
                _currentTuhao = preserveTuhao;
                _currentXianghao = preserveXianghao;
                SelectRowByValue(advancedDataGridView9, "图号", preserveTuhao);
                SelectRowByValue(advancedDataGridView4, "箱号", preserveXianghao);
                _isReloading = false;
            }
        }

        private void MenuYuanjian_Delete_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_currentProjectId) || string.IsNullOrWhiteSpace(_currentTuhao) || string.IsNullOrWhiteSpace(_currentXianghao))
            {
                MessageBox.Show(this, "请先选择箱号,再删除元件。", "删除元件",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var rows = GetAllSelectedRows(advancedDataGridView5);
            if (rows == null || rows.Count == 0)
            {
                MessageBox.Show(this, "请先选择要删除的元件。", "删除元件",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var yuanjiansToDelete = new List<string>();
            var handles = new List<string>();
            foreach (var row in rows)
            {
                // 元件 rows are identified by their 序号 value, and each selected row's 框Handle is
                // read in the same pass.
                string yuanjian = GetCellValueAsString(row, "序号");
                if (!string.IsNullOrWhiteSpace(yuanjian) && !yuanjiansToDelete.Contains(yuanjian))
                    yuanjiansToDelete.Add(yuanjian);

                var drv = row.DataBoundItem as System.Data.DataRowView;
                if (drv != null && drv.Row != null && drv.Row.Table.Columns.Contains("框Handle"))
                {
                    object val = drv.Row["框Handle"];
                    if (val != null && val != DBNull.Value)
                    {
                        string h = val.ToString().Trim();
                        if (!string.IsNullOrWhiteSpace(h)) handles.Add(h);
                    }
                }
            }
            if (yuanjiansToDelete.Count == 0)
            {
                MessageBox.Show(this, "选中行没有序号,无法删除。", "删除元件",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string preserveTuhao = _currentTuhao;
            string preserveXianghao = _currentXianghao;
            try
            {
                _isReloading = true;
                SaveAllQuoteTablesIfDirty(preserveSelection: false);
                // All deletes use the 序号 values read before any change, so they run in one loop
                // before RenumberTable is called.
                foreach (var y in yuanjiansToDelete)
                    DeleteYuanjian(_currentProjectId, _currentTuhao, _currentXianghao, y);
                string yuanjianTbl = GetYuanjianTableByIndex(_currentProjectId, _currentTuhao, _currentXianghao);
                if (!string.IsNullOrEmpty(yuanjianTbl)) RenumberTable(_currentProjectId, "\"" + yuanjianTbl + "\"");
                string yuanjianCacheKey = _currentTuhao + "\n" + _currentXianghao;
                _yuanjianCache.Remove(yuanjianCacheKey);
                ReloadYuanjianByXianghao(_currentProjectId, _currentTuhao, _currentXianghao);
                RecalcAllAfterReload();

                // Frames are erased and the drawing saved only after the delete, renumber and
                // reload finish without an exception.
                var uniqueHandles = new HashSet<string>(handles);
                foreach (var h in uniqueHandles) DeleteFrameByHandle(h);
                SaveCurrentDwg();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "删除元件失败:\n" + ex.Message, "删除元件",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _currentTuhao = preserveTuhao;
                _currentXianghao = preserveXianghao;
                SelectRowByValue(advancedDataGridView9, "图号", preserveTuhao);
                SelectRowByValue(advancedDataGridView4, "箱号", preserveXianghao);
                _isReloading = false;
            }
        }

        private void MenuYuanjian_Merge_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_currentProjectId) || string.IsNullOrWhiteSpace(_currentTuhao) || string.IsNullOrWhiteSpace(_currentXianghao))
            {
                MessageBox.Show(this, "请先选择箱号,再合并元件。", "合并元件",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var rows = GetAllSelectedRows(advancedDataGridView5);
            // A merge needs at least two selected rows.
            if (rows == null || rows.Count < 2)
            {
                MessageBox.Show(this, "请先选择至少两行要合并的元件(按住 Ctrl/Shift 多选)。", "合并元件",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Rows are sorted by numeric 序号 so the lowest-numbered row is kept; a 序号 that does not
            // parse counts as 0. Example: 序号 3, 1, 2 sort to 1, 2, 3, and the row with 序号 1 is
            // kept.
            rows.Sort((a, b) =>
            {
                int ai = 0, bi = 0;
                int.TryParse(GetCellValueAsString(a, "序号"), out ai);
                int.TryParse(GetCellValueAsString(b, "序号"), out bi);
                return ai.CompareTo(bi);
            });

            // Distinct non-blank names and specs are collected in sorted order and later joined
            // with no separator, so names A, B, A become AB.
            var yuanjians = new List<string>();
            var guigeList = new List<string>();
            foreach (var row in rows)
            {
                string y = GetCellValueAsString(row, "元件名称");
                if (!string.IsNullOrWhiteSpace(y) && !yuanjians.Contains(y)) yuanjians.Add(y);
                string g = GetCellValueAsString(row, "规格");
                if (!string.IsNullOrWhiteSpace(g) && !guigeList.Contains(g)) guigeList.Add(g);
            }

            // The bound rows are read before the save below: under Mono the save's AcceptChanges
            // rebinds the grid, and the grid rows picked above then lose their data rows.
            var dataRows = new List<System.Data.DataRow>();
            foreach (var dgvRow in rows)
            {
                var drv = dgvRow.DataBoundItem as System.Data.DataRowView;
                if (drv != null && drv.Row != null) dataRows.Add(drv.Row);
            }

            string preserveTuhao = _currentTuhao;
            string preserveXianghao = _currentXianghao;
            try
            {
                _isReloading = true;
                SaveAllQuoteTablesIfDirty(preserveSelection: false);
                // These checks are inside the try, so returning here still runs the finally block;
                // SaveAllQuoteTablesIfDirty has already run by then.
                if (_yuanjianTable == null || _yuanjianTable.Rows.Count == 0)
                {
                    MessageBox.Show(this, "元件表为空,无法合并。", "合并元件",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (dataRows.Count < 2)
                {
                    MessageBox.Show(this, "无法获取选中行的数据,请重试。", "合并元件",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The first bound row in sorted order keeps the merged name and spec; its 数量 is
                // reset to the string 1.
                var keepRow = dataRows[0];
                if (_yuanjianTable.Columns.Contains("元件名称"))
                    keepRow["元件名称"] = string.Join("", yuanjians);
                if (_yuanjianTable.Columns.Contains("规格"))
                    keepRow["规格"] = string.Join("", guigeList);
                if (_yuanjianTable.Columns.Contains("数量"))
                    keepRow["数量"] = "1";

                // Handles come from every row except the kept one, so the kept row's frame stays
                // in the drawing.
                var handlesToDelete = new List<string>();
                if (_yuanjianTable.Columns.Contains("框Handle"))
                {
                    for (int i = 1; i < dataRows.Count; i++)
                    {
                        object val = dataRows[i]["框Handle"];
                        if (val != null && val != DBNull.Value)
                        {
                            string h = val.ToString().Trim();
                            if (!string.IsNullOrWhiteSpace(h)) handlesToDelete.Add(h);
                        }
                    }
                }

                // Delete() marks these rows as deleted in the DataTable; the save receives them in
                // that state, and AcceptChanges afterwards removes them from the table.
                for (int i = 1; i < dataRows.Count; i++)
                {
                    dataRows[i].Delete();
                }

                // If no component table is found, nothing is saved, and the error below stops the
                // frames from being erased and the drawing from being saved.
                string yuanjianTbl = GetYuanjianTableByIndex(_currentProjectId, _currentTuhao, _currentXianghao);
                if (!string.IsNullOrEmpty(yuanjianTbl))
                {
                    SaveTableToDatabase(_yuanjianTable, _currentProjectId, "\"" + yuanjianTbl + "\"", null, null, true);
                    _yuanjianTable.AcceptChanges();
                    RenumberTable(_currentProjectId, "\"" + yuanjianTbl + "\"");
                }
                else throw new InvalidOperationException("未找到当前箱号的元件表,合并结果未保存。");

                // The drawing is changed and saved only after the table save and renumbering
                // succeed.
                foreach (var h in handlesToDelete)
                    DeleteFrameByHandle(h);
                SaveCurrentDwg();

                // The cache entry is dropped and the 元件 grid reloaded only after the drawing is
                // saved.
                string yuanjianCacheKey = _currentTuhao + "\n" + _currentXianghao;
                _yuanjianCache.Remove(yuanjianCacheKey);
                ReloadYuanjianByXianghao(_currentProjectId, _currentTuhao, _currentXianghao);
                RecalcAllAfterReload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "合并元件失败:\n" + ex.Message, "合并元件",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _currentTuhao = preserveTuhao;
                _currentXianghao = preserveXianghao;
                SelectRowByValue(advancedDataGridView9, "图号", preserveTuhao);
                SelectRowByValue(advancedDataGridView4, "箱号", preserveXianghao);
                _isReloading = false;
            }
        }
        // ════════════════════════════════════════════════════════════════
        // 新建项目 (新建项目.cs 对话框)
        // 流程: ShowNewProjectDialog() 弹出对话框 -> InsertProjectToDatabase() 写库
        //       -> ReloadProjectsFromDatabase() 刷新主表
        // ════════════════════════════════════════════════════════════════
        private void toolStripButton5_Click(object sender, EventArgs e)
        {
            // A null result means the dialog was not confirmed with OK.
            var inputValues = ShowNewProjectDialog();
            if (inputValues == null) return; // 用户取消

            try
            {
                // A non-positive affected count is reported as nothing written and skips the
                // reload.
                int affected = InsertProjectToDatabase(inputValues);
                if (affected <= 0)
                {
                    MessageBox.Show(this, "未写入任何字段,请检查输入。", "新建项目",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                ReloadProjectsFromDatabase();
                // 刷新后重新套价格格式
                ApplyPriceFormat(advancedDataGridView6, _项目小数位文本);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "保存项目失败:\n" + ex.Message, "新建项目",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private System.Collections.Generic.Dictionary<string, string> ShowNewProjectDialog()
        {
            // The dialog receives the full path of the projects database and the projects table
            // name.
            string dbPath = GetDbFullPath(ProjectsDbPath);
            using (var form = new 新建项目(dbPath, ProjectsTableName))
            {
                // Any result other than OK returns null; the input values are read inside the
                // using block, before the form is disposed.
                if (form.ShowDialog(this) != DialogResult.OK) return null;
                return form.GetInputValues();
            }
        }
    }
}
