using System;
using System.Collections.Generic;
using System.Data;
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
    private static readonly string PluginDir = Path.GetDirectoryName(typeof(MyApp.Form3).Assembly.Location);
    private readonly List<string> _captions = new List<string>();

    private static IEnumerable<Control> All(Control c)
    {
        return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k)));
    }

    /// <summary>The grid that has a column headed so: 项目编号, 图号, 箱号 or 元件名称.</summary>
    private static DataGridView Grid(string header)
    {
        return All(CadSession.Form).OfType<DataGridView>().First(g => g.Columns.Cast<DataGridViewColumn>().Any(c => c.HeaderText == header));
    }

    private static List<string> Column(string grid, string column)
    {
        return Grid(grid).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells.Cast<DataGridViewCell>().First(c => c.OwningColumn.HeaderText == column).Value)).ToList();
    }

    private static void Click(string toolText)
    {
        All(CadSession.Form).OfType<ToolStrip>().SelectMany(t => t.Items.Cast<ToolStripItem>()).First(i => i.Text == toolText).PerformClick();
    }

    private static void Menu(string grid, string item)
    {
        Grid(grid).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
    }

    /// <summary>Selects whole rows by index; the first becomes the current row.</summary>
    private static void Select(string grid, params int[] rows)
    {
        var g = Grid(grid);
        g.CurrentCell = g.Rows[rows[0]].Cells[0];
        g.ClearSelection();
        foreach (int r in rows) g.Rows[r].Selected = true;
    }

    private static void DoubleClick(string grid, int row)
    {
        typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(Grid(grid), new object[] { new DataGridViewCellEventArgs(0, row) });
    }

    private static void Edit(string grid, int row, string column, string text)
    {
        Grid(grid).Rows[row].Cells.Cast<DataGridViewCell>().First(c => c.OwningColumn.HeaderText == column).Value = text;
    }

    /// <summary>
    /// Answers each modal window as it shows, in turn, with the given actions; windows beyond them
    /// (message boxes) get Yes or OK. Captions are kept. A window still open after 5 s is closed.
    /// </summary>
    private IDisposable Answer(params Action<Form>[] answers)
    {
        var queue = new Queue<Action<Form>>(answers);
        var seen = new Dictionary<Form, DateTime>();
        var timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
            {
                if (seen.ContainsKey(f)) { if ((DateTime.Now - seen[f]).TotalSeconds > 5) f.Close(); continue; }
                seen[f] = DateTime.Now;
                _captions.Add(f.Text);
                if (queue.Count > 0) queue.Dequeue()(f);
                else (Button(f, "Yes") ?? Button(f, "OK"))?.PerformClick();
            }
        };
        timer.Start();
        return timer;
    }

    private static Button Button(Control root, string text)
    {
        return All(root).OfType<Button>().FirstOrDefault(b => b.Text == text);
    }

    private static void Fill(Form dialog, string name, string text)
    {
        All(dialog).First(c => c.Name == name).Text = text;
    }

    /// <summary>Makes a project through 新建项目 and returns the number the dialog filled in.</summary>
    private string NewProject(string name, string customer)
    {
        string id = null;
        using (Answer(d => { id = All(d).First(c => c.Name == "txt项目编号").Text; Fill(d, "txt项目名称", name); Fill(d, "txt客户名称", customer); Button(d, "确定").PerformClick(); }))
            Click("新建项目");
        return id;
    }

    /// <summary>Makes a project and enters it by a double-click on its row.</summary>
    private string Enter(string name)
    {
        string id = NewProject(name, "C-" + name);
        DoubleClick("项目编号", Column("项目编号", "项目编号").IndexOf(id));
        return id;
    }

    private static string QuoteDb(string id)
    {
        return Path.Combine(PluginDir, "sjk\\bjb\\项目" + id + ".db");
    }

    private static List<string> Query(string db, string sql)
    {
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
        return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    private void Run(params Action[] steps)
    {
        CadSession.OpenDrawing("TEXT\t1A\t0\t10\t10\t3.5\tDQ-101");
        CadSession.Run(steps);
    }

    [Fact]
    public void MergeJoinsTheSelectedComponentsIntoTheTopOne()
    {
        List<string> names = null, stored = null;
        Run(() =>
        {
            Enter(Unique("Merge"));
            Menu("图号", "新建图号");
            Menu("箱号", "新建箱号");
            Menu("元件名称", "新建元件"); Menu("元件名称", "新建元件"); Menu("元件名称", "新建元件");
            Select("元件名称", 1, 2);
            var rws = Grid("元件名称").SelectedRows.Cast<DataGridViewRow>().ToList();
            Console.WriteLine("before " + string.Join(",", rws.Select(r => r.Index + ":" + (r.DataBoundItem != null) + ":" + (r.DataGridView != null))));
            Grid("元件名称").EndEdit();
            Console.WriteLine("endedit " + string.Join(",", rws.Select(r => r.Index + ":" + (r.DataBoundItem != null) + ":" + (r.DataGridView != null))));
            var dt = (DataTable)Grid("元件名称").DataSource; Console.WriteLine("changes " + (dt.GetChanges() != null));
            dt.AcceptChanges();
            Console.WriteLine("after " + string.Join(",", rws.Select(r => r.Index + ":" + (r.DataBoundItem != null) + ":" + (r.DataGridView != null))));
            using (Answer()) Menu("元件名称", "合并元件");
            names = Column("元件名称", "元件名称");
        });
        Assert.Equal(new string[0], _captions);
        Assert.Equal(new[] { "新元件1", "新元件2新元件3" }, names);
    }
}
