/*
 * Tests the grid helpers. GridColumnStore captures a form's grid columns as XML text and injects
 * them into a grid with the same name on another form. EnhancedDataGridView can create a SQLite
 * table from its columns, preview that table's SQL, and bind a query result back to its columns.
 * Each database goes into its own temporary folder.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Smart.CustomComponents;
using Smart.CustomComponents.DockWindows;
using Xunit;

public class GridTests
{
    private static Form FormWithGrid(string name, out DataGridView grid)
    {
        // The grid sits inside a panel, so the store must find grids below the form's top level.
        var form = new Form();
        var panel = new Panel();
        grid = new DataGridView { Name = name };
        panel.Controls.Add(grid);
        form.Controls.Add(panel);
        return form;
    }

    [Fact]
    public void CaptureThenInjectRebuildsTheColumnsInAnEmptyGrid()
    {
        DataGridView source, target;
        using (var from = FormWithGrid("dgvParts", out source))
        using (var to = FormWithGrid("DGVPARTS", out target))
        {
            source.Columns.Add(new DataGridViewTextBoxColumn { Name = "colName", HeaderText = "名称", Width = 150, ReadOnly = true });
            source.Columns.Add(new DataGridViewCheckBoxColumn { Name = "colOk", HeaderText = "合格" });

            // Both the column type and the column settings are rebuilt: name, header, width and
            // read-only.
            GridColumnStore.Inject(to, GridColumnStore.Capture(from));

            Assert.Equal(2, target.Columns.Count);
            Assert.IsType<DataGridViewTextBoxColumn>(target.Columns[0]);
            Assert.Equal("colName", target.Columns[0].Name);
            Assert.Equal("名称", target.Columns[0].HeaderText);
            Assert.Equal(150, target.Columns[0].Width);
            Assert.True(target.Columns[0].ReadOnly);
            Assert.IsType<DataGridViewCheckBoxColumn>(target.Columns[1]);
            Assert.Equal("合格", target.Columns[1].HeaderText);
        }
    }

    [Fact]
    public void InjectLeavesGridsWithColumnsAloneAndIgnoresBadXml()
    {
        DataGridView source, target;
        using (var from = FormWithGrid("g", out source))
        using (var to = FormWithGrid("g", out target))
        {
            // A form whose grid has no columns captures as an empty string.
            Assert.Equal("", GridColumnStore.Capture(from));
            source.Columns.Add("a", "A");
            source.Columns.Add("b", "B");
            target.Columns.Add("own", "自有列");

            // The first inject is skipped because the target already has its own column; the
            // broken XML after it is ignored without an exception.
            GridColumnStore.Inject(to, GridColumnStore.Capture(from));
            GridColumnStore.Inject(to, "<GridColumns><Grid name=\"g\">");

            Assert.Equal("own", Assert.Single(target.Columns.Cast<DataGridViewColumn>()).Name);
        }
    }

    private static string TempDb()
    {
        // The folder is not created here, so the first successful table creation must create the
        // folder as well as the file.
        string dir = Path.Combine(Path.GetTempPath(), "scc-tests-" + Guid.NewGuid().ToString("N"));
        return Path.Combine(dir, "数据.db");
    }

    private static EnhancedDataGridView PartsGrid()
    {
        var grid = new EnhancedDataGridView();
        grid.Columns.Add("colName", "名称");
        grid.Columns.Add("colQty", "数量");
        grid.Rows.Add("螺栓", "12");
        grid.Rows.Add("垫片", "300");
        return grid;
    }

    [Fact]
    public void CreateTableFromColumnsThenBindShowsTheTableRows()
    {
        string db = TempDb();
        using (var grid = PartsGrid())
        {
            // A null result means success; every rejected call below returns something non-null.
            Assert.Null(grid.CreateSqliteTableFromColumns(db, "物料", false));
            using (var conn = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
            {
                conn.Open();
                // The values follow the header-text columns 名称 and 数量; the 7 is stored as an
                // integer and is read back as a long.
                using (var cmd = new SQLiteCommand("INSERT INTO 物料 VALUES (@n, @q)", conn))
                {
                    cmd.Parameters.AddWithValue("@n", "螺母");
                    cmd.Parameters.AddWithValue("@q", 7);
                    cmd.ExecuteNonQuery();
                }
            }

            // The query is a bare table name.
            grid.SqliteDatabasePath = db;
            grid.SqliteQuery = "物料";
            // A failed bind shows a message box; answering it lets the asserts report the failure.
            using (MonoDialogs.Answer(null)) grid.BindSqliteData();

            var table = Assert.IsType<DataTable>(grid.DataSource);
            var row = Assert.Single(table.Rows.Cast<DataRow>());
            Assert.Equal("螺母", row["名称"]);
            Assert.Equal(7L, row["数量"]);
            // After binding, each column's DataPropertyName is its header text, which is how the
            // grid's columns meet the table's columns.
            Assert.Equal("数量", grid.Columns["colQty"].DataPropertyName);
        }
    }

    [Fact]
    public void CreateTableRejectsEmptyNamesNoColumnsAndAnExistingTableUnlessDropped()
    {
        string db = TempDb();
        using (var grid = PartsGrid())
        using (var empty = new EnhancedDataGridView())
        {
            // A blank path, an empty table name and a grid without columns are all rejected before
            // any file is written.
            Assert.NotNull(grid.CreateSqliteTableFromColumns(" ", "物料", false));
            Assert.NotNull(grid.CreateSqliteTableFromColumns(db, "", false));
            Assert.NotNull(empty.CreateSqliteTableFromColumns(db, "物料", false));
            Assert.False(File.Exists(db));

            Assert.Null(grid.CreateSqliteTableFromColumns(db, "物料", false));
            // A second creation of the same table is refused unless the drop flag is true.
            Assert.NotNull(grid.CreateSqliteTableFromColumns(db, "物料", false));
            Assert.Null(grid.CreateSqliteTableFromColumns(db, "物料", true));
        }
    }

    [Fact]
    public void TableSqlTypesDateFormatsAsTextAndDecimalsAsRealInACommaCulture()
    {
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        using (var grid = new EnhancedDataGridView())
        {
            grid.Columns.Add("colDay", "日期");
            grid.Columns.Add("colShort", "短日期");
            grid.Columns.Add("colLen", "长度");
            // One column has an explicit date pattern and the other the short date pattern "d";
            // both must come out as TEXT.
            grid.Columns[0].DefaultCellStyle.Format = "dd/MM/yyyy";
            grid.Columns[1].DefaultCellStyle.Format = "d";
            grid.Rows.Add(new DateTime(2024, 3, 1), new DateTime(2024, 3, 1), 1.5);
            try
            {
                // de-DE writes 1.5 as "1,5", yet the column must still be REAL; the culture is put
                // back in finally so that later tests are not affected.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal("CREATE TABLE \"t\" (\n  \"日期\" TEXT,\n  \"短日期\" TEXT,\n  \"长度\" REAL\n);", grid.PreviewCreateTableSql("t", false));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }
    }
}
