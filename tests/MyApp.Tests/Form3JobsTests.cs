/*
 * Drives the quoting window the way a user would and checks both its grids and the SQLite files it
 * writes. Each test calls Run, which opens a one-text drawing and hands its steps to
 * CadSession.Run, one step per timer tick. The steps find controls by visible text or column
 * header, click toolbar and context-menu items, and edit cells. Dialogs opened by a click are
 * handled by a timer from Answer, which ticks inside the dialog's own modal loop, runs scripted
 * answers in order and records the captions of the rest in _captions. Results are read back from
 * the per-project quote databases under sjk\bjb and from the shared project table under sjk.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The quoting window's jobs, run as a user runs them: through the toolbar, the search box, the
/// grids and their context menus of the Form3 that CADCJ opens, answering its dialogs.
/// </summary>
public class Form3JobsTests
{
    /// <summary>
    /// Folder of the assembly that holds Form3, taken from its CodeBase URI; every database path in
    /// these tests is built under it.
    /// </summary>
    private static readonly string PluginDir = Path.GetDirectoryName(new Uri(typeof(MyApp.Form3).Assembly.CodeBase).LocalPath);
    /// <summary>
    /// Captions of dialogs answered by default, messages of failed answers, and notes for dialogs
    /// closed as unanswered, in the order they occurred. Tests that compare it exactly fail if any
    /// extra dialog showed. xUnit makes a new instance for each test, so it starts empty.
    /// </summary>
    private readonly List<string> _captions = new List<string>();

    private static IEnumerable<Control> All(Control c)
    {
        // Yields every descendant of c, not c itself, depth first: each child is followed by all
        // of its own children before the next sibling.
        return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k)));
    }

    /// <summary>The grid that has a column headed so: 项目编号, 图号, 箱号 or 元件名称.</summary>
    private static DataGridView Grid(string header)
    {
        // The first match in that control-tree order wins, and First throws when no grid has the
        // header.
        return All(CadSession.Form).OfType<DataGridView>().First(g => g.Columns.Cast<DataGridViewColumn>().Any(c => c.HeaderText == header));
    }

    private static List<string> Column(string grid, string column)
    {
        // Reads every entry of Rows in display order, so a new-row placeholder, if the grid shows
        // one, also yields an entry; Convert.ToString turns null and DBNull into an empty string.
        return Grid(grid).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells.Cast<DataGridViewCell>().First(c => c.OwningColumn.HeaderText == column).Value)).ToList();
    }

    private static void Click(string toolText)
    {
        // Searches the items of every ToolStrip in the form by exact text. PerformClick runs the
        // handler at once, so when it opens a modal dialog this call returns only after that
        // dialog closes.
        All(CadSession.Form).OfType<ToolStrip>().SelectMany(t => t.Items.Cast<ToolStripItem>()).First(i => i.Text == toolText).PerformClick();
    }

    private static void Menu(string grid, string item)
    {
        // Clicks the item without opening the menu, so the handler works on whatever selection
        // Select left; only top-level items of the menu are searched.
        Grid(grid).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
    }

    /// <summary>Selects whole rows by index; the first becomes the current row.</summary>
    private static void Select(string grid, params int[] rows)
    {
        var g = Grid(grid);
        // Setting the current cell can change the selection by itself, so it comes before
        // ClearSelection; then exactly the listed rows are marked. Select(grid, 1, 2) leaves row 1
        // current and rows 1 and 2 selected; an empty row list throws on rows[0].
        g.CurrentCell = g.Rows[rows[0]].Cells[0];
        g.ClearSelection();
        foreach (int r in rows) g.Rows[r].Selected = true;
    }

    private static void DoubleClick(string grid, int row)
    {
        // Calls the grid's protected OnCellDoubleClick, which raises CellDoubleClick for column 0
        // of the row, so the form's handler runs without any mouse input.
        typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(Grid(grid), new object[] { new DataGridViewCellEventArgs(0, row) });
    }

    private static void Edit(string grid, int row, string column, string text)
    {
        // Writes the cell's Value in code rather than through an editing control, so only handlers
        // that react to the value changing see it; the first cell whose column has this header is
        // used.
        Grid(grid).Rows[row].Cells.Cast<DataGridViewCell>().First(c => c.OwningColumn.HeaderText == column).Value = text;
    }

    /// <summary>
    /// Answers each modal window as it shows, in turn, with the given actions; windows beyond them
    /// (message boxes) get Yes or OK and their captions are kept. A window still open after 5 s, or
    /// whose answer fails (the failure is kept as a caption), is closed.
    /// </summary>
    private IDisposable Answer(params Action<Form>[] answers)
    {
        // Scripted answers are used once each, for the modal windows in the order they are first
        // seen.
        var queue = new Queue<Action<Form>>(answers);
        // Time each modal window was first seen; it gives every window one answer only and drives
        // the 5 s close.
        var seen = new Dictionary<Form, DateTime>();
        // A Windows Forms timer ticks on the UI thread, also inside a dialog's modal loop, which
        // lets it answer the dialog that the click under the using is waiting on.
        var timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            // Only modal windows that are already visible are handled, so a dialog still being set
            // up is left for a later tick.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
            {
                // A window answered before but still open after 5 s is closed; continue keeps it
                // from being answered again.
                if (seen.ContainsKey(f)) { if ((DateTime.Now - seen[f]).TotalSeconds > 5) f.Close(); continue; }
                // Recorded before the answer runs, so an answer that fails or leaves the window
                // open is not retried.
                seen[f] = DateTime.Now;
                try
                {
                    // A scripted answer replaces the default, so the caption of that window is not
                    // recorded.
                    if (queue.Count > 0) { queue.Dequeue()(f); continue; }
                    // Default: keep the caption, then press Yes, or OK when there is no Yes; with
                    // neither, the window stays until the 5 s close.
                    _captions.Add(f.Text);
                    (Button(f, "Yes") ?? Button(f, "OK"))?.PerformClick();
                }
                catch (Exception ex) { _captions.Add(ex.Message); f.Close(); }
            }
        };
        // Disposing the returned timer, as each using block does, stops the answering.
        timer.Start();
        return timer;
    }

    private static Button Button(Control root, string text)
    {
        // First button anywhere under root with exactly this text, or null when none.
        return All(root).OfType<Button>().FirstOrDefault(b => b.Text == text);
    }

    private static void Fill(Form dialog, string name, string text)
    {
        // First throws when no control has the name.
        All(dialog).First(c => c.Name == name).Text = text;
    }

    /// <summary>Makes a project through 新建项目 and returns the number the dialog filled in.</summary>
    private string NewProject(string name, string customer)
    {
        // The answer reads the pre-filled number before it fills name and customer and clicks 确定.
        // Click returns only after the dialog closes, so id is set by the time it is returned, and
        // stays null if no dialog showed.
        string id = null;
        using (Answer(d => { id = All(d).First(c => c.Name == "txt项目编号").Text; Fill(d, "txt项目名称", name); Fill(d, "txt客户名称", customer); Button(d, "确定").PerformClick(); }))
            Click("新建项目");
        return id;
    }

    /// <summary>Makes a project and enters it by a double-click on its row.</summary>
    private string Enter(string name)
    {
        // The customer is the name with C- in front; the row is found by the project number after
        // the new project appears in the grid, then double-clicked to enter it.
        string id = NewProject(name, "C-" + name);
        DoubleClick("项目编号", Column("项目编号", "项目编号").IndexOf(id));
        return id;
    }

    private static string QuoteDb(string id)
    {
        // One quote database per project: number X1 maps to sjk\bjb\项目X1.db under PluginDir.
        return Path.Combine(PluginDir, "sjk\\bjb\\项目" + id + ".db");
    }

    private static List<string> Query(string db, string sql)
    {
        // Each result row becomes its values joined by |, so a row (2, 440) reads 2|440 and NULL
        // reads as empty. Convert.ToString follows the current culture, so a REAL like 1.2 reads
        // 1.2 only where the decimal separator is a dot.
        var list = new List<string>();
        using (var conn = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
        {
            conn.Open();
            using (var rd = new SQLiteCommand(sql, conn).ExecuteReader())
                while (rd.Read()) list.Add(string.Join("|", Enumerable.Range(0, rd.FieldCount).Select(i => Convert.ToString(rd.GetValue(i)))));
        }
        return list;
    }

    private static string Unique(string prefix)
    {
        // Prefix plus the first 8 hex digits of a new GUID, so names and tags made by different
        // tests and runs are unlikely to meet in the shared project list.
        return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    /// <summary>Runs the steps on the window CADCJ opens; a modal window left unanswered for 10 s is closed and noted.</summary>
    private void Run(params Action[] steps)
    {
        // Every test starts from a drawing with one text, DQ-101.
        CadSession.OpenDrawing("TEXT\t1A\t0\t10\t10\t3.5\tDQ-101");
        var opened = new Dictionary<Form, DateTime>();
        // Backstop for dialogs that no Answer is watching. Each second it notes when each modal
        // window was first seen, and closes one still open after 10 s with an unanswered note in
        // _captions, so the test ends instead of waiting forever.
        using (var guard = new Timer { Interval = 1000 })
        {
            guard.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    if (!opened.ContainsKey(f)) opened[f] = DateTime.Now;
                    else if ((DateTime.Now - opened[f]).TotalSeconds > 10) { _captions.Add("unanswered: " + f.Text); f.Close(); }
                }
            };
            guard.Start();
            // Blocks until every step has run; the guard stays started for the whole loop and is
            // disposed after it.
            CadSession.Run(steps);
        }
    }

    /// <summary>Sets the search field and text and clicks 查找; returns the project numbers left in the grid.</summary>
    private static List<string> Search(string field, string text)
    {
        // The search field and text are the first ComboBox and the first TextBox sharing the 查找
        // button's parent; the click filters at once and the project grid is read right after.
        var find = Button(CadSession.Form, "查找");
        find.Parent.Controls.OfType<ComboBox>().First().Text = field;
        find.Parent.Controls.OfType<TextBox>().First().Text = text;
        find.PerformClick();
        return Column("项目编号", "项目编号");
    }

    private static double Number(string grid, int row, string column)
    {
        return Convert.ToDouble(Grid(grid).Rows[row].Cells.Cast<DataGridViewCell>().First(c => c.OwningColumn.HeaderText == column).Value);
    }

    /// <summary>
    /// Two projects made in a row get numbers that start with today's yyyyMMdd and differ by 1.
    /// Cancelling the dialog leaves the project list as it was. The second project's quote database
    /// holds one 项目信息 row with its number, name, customer and today's date as yyyy-MM-dd.
    /// </summary>
    [Fact]
    public void NewProjectTakesTheDatePlusADailyCounterAndWritesItsInfo()
    {
        string tag = Unique("N"), a = null, b = null;
        List<string> ids = null, afterCancel = null;
        Run(() =>
        {
            a = NewProject(tag + "-a", "ACME");
            b = NewProject(tag + "-b", "Beta");
            ids = Column("项目编号", "项目编号");
            // The cancel answer clicks 取消 in the new-project dialog.
            using (Answer(d => Button(d, "取消").PerformClick())) Click("新建项目");
            afterCancel = Column("项目编号", "项目编号");
        });
        Assert.StartsWith(DateTime.Today.ToString("yyyyMMdd"), a);
        Assert.Equal(long.Parse(a) + 1, long.Parse(b));
        Assert.Contains(a, ids);
        Assert.Contains(b, ids);
        Assert.Equal(ids, afterCancel);
        Assert.Equal(new[] { b + "|" + tag + "-b|Beta|" + DateTime.Today.ToString("yyyy-MM-dd") },
            Query(QuoteDb(b), "SELECT 项目编号, 项目名称, 客户名称, 项目日期 FROM 项目信息"));
    }

    /// <summary>
    /// One tag names both projects' customers, so a customer search for the tag finds exactly these
    /// two, in grid order a then b. A name search with no match empties the grid and shows one
    /// message box captioned 查找, answered by default. An empty search text brings back every
    /// project, more than the two made here.
    /// </summary>
    [Fact]
    public void SearchFiltersByNameNumberOrCustomerAndNoTextShowsAll()
    {
        string tag = Unique("S"), a = null, b = null;
        List<string> byName = null, byNumber = null, byCustomer = null, none = null, all = null;
        Run(() =>
        {
            a = NewProject(tag + "-north", tag + "-customer");
            b = NewProject(tag + "-south", tag + "-customer");
            byName = Search("项目名称", tag + "-nor");
            byNumber = Search("项目编号", b);
            byCustomer = Search("客户名称", tag);
            using (Answer()) none = Search("项目名称", tag + "-west");
            all = Search("项目名称", "");
        });
        Assert.Equal(new[] { a }, byName);
        Assert.Equal(new[] { b }, byNumber);
        Assert.Equal(new[] { a, b }, byCustomer);
        Assert.Empty(none);
        Assert.Equal(new[] { "查找" }, _captions);
        Assert.Contains(a, all);
        Assert.True(all.Count > 2);
    }

    /// <summary>
    /// The first confirmation is answered No and the row stays. The second is answered Yes by
    /// default, which removes the row and deletes the quote database file, while the other project
    /// and its file remain. The selection made once still holds for the second click.
    /// </summary>
    [Fact]
    public void DeleteProjectAsksThenRemovesItsRowAndQuoteDatabase()
    {
        string a = null, b = null;
        List<string> afterNo = null, afterYes = null;
        Run(() =>
        {
            a = NewProject(Unique("D"), "ACME");
            b = NewProject(Unique("D"), "ACME");
            Select("项目编号", Column("项目编号", "项目编号").IndexOf(a));
            using (Answer(d => Button(d, "No").PerformClick())) Click("删除项目");
            afterNo = Column("项目编号", "项目编号");
            using (Answer()) Click("删除项目");
            afterYes = Column("项目编号", "项目编号");
        });
        Assert.Contains(a, afterNo);
        Assert.DoesNotContain(a, afterYes);
        Assert.Contains(b, afterYes);
        Assert.False(File.Exists(QuoteDb(a)));
        Assert.True(File.Exists(QuoteDb(b)));
    }

    /// <summary>
    /// Drawing numbers belong to the entered project: project B starts with an empty drawing grid,
    /// and double-clicking project A again brings back A's two drawings and leaves the 报价 tab
    /// selected.
    /// </summary>
    [Fact]
    public void DoubleClickEntersAProjectAndTheQuoteTabShowsItsDrawingNumbers()
    {
        List<string> inB = null, inA = null;
        string tab = null;
        Run(() =>
        {
            string a = Enter(Unique("E"));
            Menu("图号", "新建图号");
            Menu("图号", "新建图号");
            Enter(Unique("E"));
            inB = Column("图号", "图号");
            // The tab control is moved to its first page first, so the tab read afterwards is the
            // one the double-click left selected.
            All(CadSession.Form).OfType<TabControl>().First().SelectedIndex = 0;
            DoubleClick("项目编号", Column("项目编号", "项目编号").IndexOf(a));
            tab = All(CadSession.Form).OfType<TabControl>().First().SelectedTab.Text;
            inA = Column("图号", "图号");
        });
        Assert.Empty(inB);
        Assert.Equal("报价", tab);
        Assert.Equal(new[] { "新图号1", "新图号2" }, inA);
    }

    /// <summary>
    /// New rows are named 新图号N, 新箱号N and 新元件N, counting from 1. Deleting the first row of each
    /// level, components first, leaves one row each. The remaining component is renumbered to 序号 1,
    /// the saved drawing table holds 1|新图号2, and 表索引 keeps no entry for 新图号1.
    /// </summary>
    [Fact]
    public void ContextMenusCreateAndDeleteDrawingNumbersCabinetsAndComponents()
    {
        string id = null;
        var seen = new List<List<string>>();
        Run(() =>
        {
            id = Enter(Unique("M"));
            Menu("图号", "新建图号"); Menu("图号", "新建图号");
            Menu("箱号", "新建箱号"); Menu("箱号", "新建箱号");
            Menu("元件名称", "新建元件"); Menu("元件名称", "新建元件");
            seen.Add(Column("图号", "图号")); seen.Add(Column("箱号", "箱号")); seen.Add(Column("元件名称", "元件名称"));
            Select("元件名称", 0); Menu("元件名称", "删除元件");
            Select("箱号", 0); Menu("箱号", "删除箱号");
            Select("图号", 0); Menu("图号", "删除图号");
            // This time the component grid's 序号 column is read, to see the renumbering.
            seen.Add(Column("图号", "图号")); seen.Add(Column("箱号", "箱号")); seen.Add(Column("元件名称", "序号"));
        });
        Assert.Equal(new[] { "新图号1", "新图号2" }, seen[0]);
        Assert.Equal(new[] { "新箱号1", "新箱号2" }, seen[1]);
        Assert.Equal(new[] { "新元件1", "新元件2" }, seen[2]);
        Assert.Equal(new[] { "新图号2" }, seen[3]);
        Assert.Equal(new[] { "新箱号2" }, seen[4]);
        Assert.Equal(new[] { "1" }, seen[5]);
        Assert.Equal(new[] { "1|新图号2" }, Query(QuoteDb(id), "SELECT 序号, 图号 FROM advancedDataGridView9Table"));
        Assert.Empty(Query(QuoteDb(id), "SELECT * FROM 表索引 WHERE 图号 = '新图号1'"));
    }

    /// <summary>
    /// With only one row selected, merging shows a message box captioned 合并元件 and changes nothing.
    /// With rows 1 and 2 selected, row 1 keeps its place and takes both names joined end to end,
    /// row 2 goes, and the saved component table has 序号 1 and 2 in that order. The second merge
    /// runs without an Answer, so any dialog from it would reach _captions as unanswered and fail
    /// the caption check.
    /// </summary>
    [Fact]
    public void MergeJoinsTheSelectedComponentsIntoTheTopOne()
    {
        string id = null;
        List<string> before = null, afterOne = null, after = null;
        Run(() =>
        {
            id = Enter(Unique("J"));
            Menu("图号", "新建图号");
            Menu("箱号", "新建箱号");
            Menu("元件名称", "新建元件"); Menu("元件名称", "新建元件"); Menu("元件名称", "新建元件");
            before = Column("元件名称", "元件名称");
            Select("元件名称", 1);
            using (Answer()) Menu("元件名称", "合并元件");
            afterOne = Column("元件名称", "元件名称");
            Select("元件名称", 1, 2);
            Menu("元件名称", "合并元件");
            after = Column("元件名称", "元件名称");
        });
        Assert.Equal(new[] { "合并元件" }, _captions);
        Assert.Equal(before, afterOne);
        Assert.Equal(new[] { before[0], before[1] + before[2] }, after);
        // The component table's real name comes from 表索引 by 类型 元件; Single holds because this
        // project has one cabinet. The name is double-quoted in the SQL as an identifier.
        string table = Query(QuoteDb(id), "SELECT 实际表名 FROM 表索引 WHERE 类型 = '元件'").Single();
        Assert.Equal(new[] { "1|" + before[0], "2|" + before[1] + before[2] }, Query(QuoteDb(id), "SELECT 序号, 元件名称 FROM \"" + table + "\" ORDER BY rowid"));
    }

    /// <summary>
    /// With components n0 n1 n2 in creation order: 置顶 on row 2 gives n2 n0 n1, 向下移动 on row 0 gives
    /// n0 n2 n1, 置底 on row 0 gives n2 n1 n0, 向上移动 on row 2 gives n2 n0 n1. 移动到... with x is refused
    /// by a message box captioned 移动到 and changes nothing; with 3 it moves row 0 to the third
    /// place, giving n0 n1 n2. 置底 on the first of two drawings swaps them.
    /// </summary>
    [Fact]
    public void MoveItemsReorderRowsRenumberAndSave()
    {
        string id = null;
        List<string> n = null;
        var seen = new List<List<string>>();
        // Each move selects one row, clicks the menu item and records the component names, so
        // seen[1] to seen[6] follow the moves in order after seen[0] from the drawings.
        Action<int, string> move = (row, item) => { Select("元件名称", row); Menu("元件名称", item); seen.Add(Column("元件名称", "元件名称")); };
        Run(() =>
        {
            id = Enter(Unique("V"));
            Menu("图号", "新建图号"); Menu("图号", "新建图号");
            Select("图号", 0); Menu("图号", "置底");
            seen.Add(Column("图号", "图号"));
            Menu("箱号", "新建箱号");
            Menu("元件名称", "新建元件"); Menu("元件名称", "新建元件"); Menu("元件名称", "新建元件");
            n = Column("元件名称", "元件名称");
            move(2, "置顶");
            move(0, "向下移动");
            move(0, "置底");
            move(2, "向上移动");
            // The scripted answer fills the dialog's first TextBox and clicks 确定; the message box
            // that follows the invalid x is answered by default and its caption kept.
            using (Answer(d => { All(d).OfType<TextBox>().First().Text = "x"; Button(d, "确定").PerformClick(); }))
                move(0, "移动到...");
            using (Answer(d => { All(d).OfType<TextBox>().First().Text = "3"; Button(d, "确定").PerformClick(); }))
                move(0, "移动到...");
        });
        Assert.Equal(new[] { "新图号2", "新图号1" }, seen[0]);
        Assert.Equal(new[] { n[2], n[0], n[1] }, seen[1]);
        Assert.Equal(new[] { n[0], n[2], n[1] }, seen[2]);
        Assert.Equal(new[] { n[2], n[1], n[0] }, seen[3]);
        Assert.Equal(new[] { n[2], n[0], n[1] }, seen[4]);
        Assert.Equal(seen[4], seen[5]);
        Assert.Equal(new[] { "移动到" }, _captions);
        Assert.Equal(new[] { n[0], n[1], n[2] }, seen[6]);
        string table = Query(QuoteDb(id), "SELECT 实际表名 FROM 表索引 WHERE 类型 = '元件'").Single();
        // Ordering by 序号 cast to an integer keeps numeric order; as text, 10 would sort before 2.
        Assert.Equal(new[] { "1|" + n[0], "2|" + n[1], "3|" + n[2] }, Query(QuoteDb(id), "SELECT 序号, 元件名称 FROM \"" + table + "\" ORDER BY CAST(序号 AS INTEGER)"));
    }

    /// <summary>
    /// Worked numbers: component 0 quotes 100 × 1.2 × 1 = 120, component 1 quotes 50 × 1 × 2 = 100,
    /// with 报出系数 and 数量 defaulting to 1. The cabinet costs 100 + 100 = 200, quotes 220, profit 20.
    /// With 台数 2 the drawing has 单价 220, 总价 440, 成本总价 400, and the project 400, 440 and profit 40.
    /// Entering another project last leaves this one before its database is read back.
    /// </summary>
    [Fact]
    public void EditingPricesAndQuantitiesRecalculatesUpToTheProjectAndIsSaved()
    {
        string id = null;
        double[] cabinet = null, drawing = null, project = null;
        Run(() =>
        {
            id = Enter(Unique("P"));
            Menu("图号", "新建图号");
            Menu("箱号", "新建箱号");
            Menu("元件名称", "新建元件"); Menu("元件名称", "新建元件");
            Edit("元件名称", 0, "表价", "100");
            Edit("元件名称", 0, "报出系数", "1.2");
            Edit("元件名称", 1, "表价", "50");
            Edit("元件名称", 1, "数量", "2");
            Edit("图号", 0, "台数", "2");
            cabinet = new[] { Number("箱号", 0, "单台成本"), Number("箱号", 0, "单台报出"), Number("箱号", 0, "利润") };
            drawing = new[] { Number("图号", 0, "单价"), Number("图号", 0, "总价"), Number("图号", 0, "成本总价") };
            int row = Column("项目编号", "项目编号").IndexOf(id);
            project = new[] { Number("项目编号", row, "成本总价"), Number("项目编号", row, "报出总价"), Number("项目编号", row, "利润") };
            Enter(Unique("P"));
        });
        Assert.Equal(new[] { 200d, 220d, 20d }, cabinet);
        Assert.Equal(new[] { 220d, 440d, 400d }, drawing);
        Assert.Equal(new[] { 400d, 440d, 40d }, project);
        string table = Query(QuoteDb(id), "SELECT 实际表名 FROM 表索引 WHERE 类型 = '元件'").Single();
        Assert.Equal(new[] { "100|1.2|1|120", "50|1|2|100" }, Query(QuoteDb(id), "SELECT 表价, 报出系数, 数量, 报出价 FROM \"" + table + "\" ORDER BY rowid"));
        Assert.Equal(new[] { "2|440" }, Query(QuoteDb(id), "SELECT 台数, 总价 FROM advancedDataGridView9Table"));
    }

    /// <summary>
    /// The two rounding choices made in the new-project dialog are stored in the project's 项目信息
    /// row.
    /// </summary>
    [Fact]
    public void NewProjectStoresEachRoundingModeFromTheComboBesideItsLabel()
    {
        string id = null;
        // Finds a combo box by layout instead of by name: among combo boxes to the right of the
        // label whose top is within 10 pixels of the label's, the leftmost. The label is the first
        // control whose text is exactly the given string.
        Func<Form, string, ComboBox> beside = (d, label) =>
        {
            Control l = All(d).First(c => c.Text == label);
            return All(d).OfType<ComboBox>().Where(c => c.Left > l.Left && Math.Abs(c.Top - l.Top) < 10).OrderBy(c => c.Left).First();
        };
        Run(() =>
        {
            using (Answer(d =>
            {
                id = All(d).First(c => c.Name == "txt项目编号").Text;
                beside(d, "单台取整：").SelectedItem = "四舍五入";
                beside(d, "项目取整：").SelectedItem = "最近10元";
                Button(d, "确定").PerformClick();
            }))
                Click("新建项目");
        });
        Assert.Equal(new[] { "四舍五入|最近10元" }, Query(QuoteDb(id), "SELECT 单台取整方式, 项目取整方式 FROM 项目信息"));
    }

    /// <summary>
    /// One component at 100 × 1.2 = 120, in a cabinet of 数量 2: cost 200, quote 240, profit 40, and
    /// the drawing shows 单价 240 and 成本总价 200. Closing the window writes the project row to the
    /// shared table with 利润率 0.2, which is profit over cost, 40 / 200, not over the quote, 40 /
    /// 240.
    /// </summary>
    [Fact]
    public void CabinetQuantityRecalculatesItsPricesAndTheProjectRateIsProfitOverCost()
    {
        string id = null;
        double[] cabinet = null, drawing = null;
        Run(() =>
        {
            id = Enter(Unique("Q"));
            Menu("图号", "新建图号");
            Menu("箱号", "新建箱号");
            Menu("元件名称", "新建元件");
            Edit("元件名称", 0, "表价", "100");
            Edit("元件名称", 0, "报出系数", "1.2");
            Edit("箱号", 0, "数量", "2");
            cabinet = new[] { Number("箱号", 0, "成本价"), Number("箱号", 0, "报出价"), Number("箱号", 0, "利润") };
            drawing = new[] { Number("图号", 0, "单价"), Number("图号", 0, "成本总价") };
            CadSession.Form.Close();
        });
        Assert.Equal(new[] { 200d, 240d, 40d }, cabinet);
        Assert.Equal(new[] { 240d, 200d }, drawing);
        Assert.Equal(new[] { "200|240|0.2" }, Query(Path.Combine(PluginDir, "sjk\\advancedDataGridView6Table.db"),
            "SELECT 成本总价, 报出总价, 利润率 FROM advancedDataGridView6Table WHERE 项目编号 = '" + id + "'"));
    }

    /// <summary>
    /// Three drawings, the middle one deleted, then one more: the new one is 新图号4, neither reusing
    /// 2 nor clashing with 3, and the cabinets behave the same. The lists are sorted ordinally so
    /// only the names are checked, not their order.
    /// </summary>
    [Fact]
    public void ANewDrawingOrCabinetAfterAMiddleOneWasDeletedGetsAFreeName()
    {
        List<string> names = null, drawings = null;
        Run(() =>
        {
            Enter(Unique("B"));
            Menu("图号", "新建图号"); Menu("图号", "新建图号"); Menu("图号", "新建图号");
            Select("图号", 1); Menu("图号", "删除图号");
            Menu("图号", "新建图号");
            drawings = Column("图号", "图号");
            Menu("箱号", "新建箱号"); Menu("箱号", "新建箱号"); Menu("箱号", "新建箱号");
            Select("箱号", 1); Menu("箱号", "删除箱号");
            Menu("箱号", "新建箱号");
            names = Column("箱号", "箱号");
        });
        Assert.Equal(new[] { "新图号1", "新图号3", "新图号4" }, drawings.OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(new[] { "新箱号1", "新箱号3", "新箱号4" }, names.OrderBy(n => n, StringComparer.Ordinal));
    }

    /// <summary>
    /// Edits a drawing, then takes an exclusive SQLite lock on the quote database from a second
    /// connection while the window closes, so the save on close fails; that must show exactly one
    /// message box, captioned 保存. Disposing the connection after Close ends the lock.
    /// </summary>
    [Fact]
    public void ASaveThatFailsWhileClosingIsShown()
    {
        Run(() =>
        {
            string id = Enter(Unique("L"));
            Menu("图号", "新建图号");
            Edit("图号", 0, "台数", "3");
            using (var conn = new SQLiteConnection("Data Source=" + QuoteDb(id) + ";Version=3;"))
            {
                conn.Open();
                new SQLiteCommand("BEGIN EXCLUSIVE", conn).ExecuteNonQuery();
                using (Answer()) CadSession.Form.Close();
            }
        });
        Assert.Equal(new[] { "保存" }, _captions);
    }

    /// <summary>
    /// One answer serves all three windows, told apart by content: the list with 导出选中项 selects this
    /// project and exports it, a window with an editable combo box takes the zip path and Save, and
    /// anything else is a message whose caption is kept, so only 导出项目 may appear. The zip must hold
    /// exactly meta.json and 项目&lt;id&gt;.db, the meta naming the project, and the database keeping
    /// the two drawings left after the third was deleted.
    /// </summary>
    [Fact]
    public void ExportSavesAZipWithTheDatabaseAndMetaWhenNoImporterIsBeside()
    {
        string id = null, name = Unique("X"), zip = Path.Combine(Path.GetTempPath(), Unique("cadcj-export-") + ".zip");
        // Makes sure the desktop folder exists; DoNotVerify returns its path even when it does
        // not.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify));
        Action<Form> answer = d =>
        {
            var file = All(d).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            if (Button(d, "导出选中项") != null)
            {
                All(d).OfType<ListView>().Single().Items.Cast<ListViewItem>().First(i => i.Text == id).Selected = true;
                Button(d, "导出选中项").PerformClick();
            }
            else if (file != null) { file.Text = zip; Button(d, "Save").PerformClick(); }
            else { _captions.Add(d.Text); Button(d, "OK").PerformClick(); }
        };
        Run(() =>
        {
            id = Enter(name);
            Menu("图号", "新建图号"); Menu("图号", "新建图号"); Menu("图号", "新建图号");
            Select("图号", 2); Menu("图号", "删除图号");
            using (Answer(answer, answer, answer)) Click("导出数据");
        });
        Assert.Equal(new[] { "导出项目" }, _captions);
        string dir = Path.Combine(Path.GetTempPath(), Unique("cadcj-unzip-"));
        ZipFile.ExtractToDirectory(zip, dir);
        Assert.Equal(new[] { "meta.json", "项目" + id + ".db" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        string meta = File.ReadAllText(Path.Combine(dir, "meta.json"));
        Assert.Contains(id, meta);
        Assert.Contains(name, meta);
        Assert.Equal(new[] { "新图号1", "新图号2" }, Query(Path.Combine(dir, "项目" + id + ".db"), "SELECT 图号 FROM advancedDataGridView9Table ORDER BY rowid"));
        // Copied through the database, not byte for byte: no page freed by the deleted drawing comes along.
        Assert.Equal(new[] { "0" }, Query(Path.Combine(dir, "项目" + id + ".db"), "PRAGMA freelist_count"));
    }

    /// <summary>
    /// Two components, 80 × 3 = 240 and 10 × 1 = 10, give a project cost of 250; with the default
    /// 报出系数 of 1 the quote is 250 too. Closing the window must dispose it and save both the
    /// component rows, including 采购价, and the project totals in the shared table.
    /// </summary>
    [Fact]
    public void ClosingTheWindowSavesEditsAndProjectTotals()
    {
        string id = null;
        Run(() =>
        {
            id = Enter(Unique("C"));
            Menu("图号", "新建图号");
            Menu("箱号", "新建箱号");
            Menu("元件名称", "新建元件"); Menu("元件名称", "新建元件");
            Edit("元件名称", 0, "表价", "80");
            Edit("元件名称", 0, "数量", "3");
            Edit("元件名称", 1, "表价", "10");
            CadSession.Form.Close();
        });
        Assert.True(CadSession.Form.IsDisposed);
        string table = Query(QuoteDb(id), "SELECT 实际表名 FROM 表索引 WHERE 类型 = '元件'").Single();
        Assert.Equal(new[] { "80|3|240", "10|1|10" }, Query(QuoteDb(id), "SELECT 表价, 数量, 采购价 FROM \"" + table + "\" ORDER BY rowid"));
        Assert.Equal(new[] { "250|250" }, Query(Path.Combine(PluginDir, "sjk\\advancedDataGridView6Table.db"),
            "SELECT 成本总价, 报出总价 FROM advancedDataGridView6Table WHERE 项目编号 = '" + id + "'"));
    }
}
