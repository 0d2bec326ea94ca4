/*
 * Tests the three pick commands end to end: each step sets the implied selection to text entities
 * by handle and sends a command, and later steps read Form3's grids through private fields and the
 * drawing's entities. Run opens a six-text drawing, enters a fresh project unless told not to, and
 * closes every modal window that shows, keeping its caption in _messages. A picked text gets a
 * closed polyline frame grouped with a marker text on PaTextSelector.MarkerLayer, and its row
 * keeps the frame's handle in 框Handle.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using MyApp;
using Xunit;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>The pick commands CADPATU / CADPAXH / CADPAYJ, sent to the command line, and what Form3 makes of them.</summary>
public class PickCommandTests
{
    // Two drawing numbers, a cabinet number, a component and a label written over two lines.
    private static readonly string[] Drawing =
    {
        "TEXT\t1A\t0\t10\t10\t3.5\tDQ-101",
        "TEXT\t1B\t0\t200\t10\t3.5\tDQ-102",
        "TEXT\t1C\t0\t10\t100\t5\t1AA1",
        "TEXT\t1D\t0\t30\t80\t3\tNXB-63 C16",
        "TEXT\t1E\t0\t30\t60\t3\tNXBLE-63",
        "TEXT\t1F\t0\t30\t55\t3\tC25 30mA",
    };

    /// <summary>
    /// Captions of the modal windows closed during the test, in order; a new list for each test.
    /// </summary>
    private readonly List<string> _messages = new List<string>();

    /// <summary>Opens the drawing, enters a new project (unless told not to) and runs the steps, answering message boxes.</summary>
    private void Run(bool enterProject, params Action[] steps)
    {
        CadSession.OpenDrawing(Drawing);
        // A unique project number each time, so tests do not share rows; when enterProject is
        // false the step still runs but does nothing.
        Action enter = () => { if (enterProject) CadSession.EnterProject("T5-" + Guid.NewGuid().ToString("N")); };
        // Sent commands run between ticks, so the empty step appended last gives the final command
        // time to finish before the loop ends.
        using (CadSession.AnswerDialogs(_messages))
            CadSession.Run(new[] { enter }.Concat(steps).Concat(new Action[] { () => { } }).ToArray());
    }

    private static Action Pick(string command, params string[] handles)
    {
        // The trailing space ends the command name as Enter would; the command then takes the
        // implied selection set just before.
        return () => { CadSession.Select(handles); CadSession.Send(command + " "); };
    }

    private static object Field(string name)
    {
        return typeof(Form3).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(CadSession.Form);
    }

    /// <summary>A column of a grid's rows: 图号 advancedDataGridView9, 箱号 4, 元件 5.</summary>
    private static List<string> Column(string grid, string column)
    {
        // Skips the new-row placeholder and reads the bound DataRowView by column name, so columns
        // the grid need not show, such as 框Handle, can be read.
        return ((DataGridView)Field(grid)).Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
            .Select(r => Convert.ToString(((DataRowView)r.DataBoundItem)[column])).ToList();
    }

    /// <summary>
    /// Read again on every use from the active document, which is the drawing Run just opened.
    /// </summary>
    private static Database Db { get { return AcadApp.DocumentManager.MdiActiveDocument.Database; } }

    private static DBObject Get(ObjectId id)
    {
        using (var tr = Db.TransactionManager.StartTransaction()) return tr.GetObject(id, OpenMode.ForRead);
    }

    /// <summary>The live entity with this handle, or null.</summary>
    private static Entity Entity(string handle)
    {
        ObjectId id;
        // Handles are hexadecimal: 1A is 26.
        return Db.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out id) ? (Entity)Get(id) : null;
    }

    /// <summary>The live entities on the PATEXT layer (frames and markers).</summary>
    private static List<Entity> Marks()
    {
        // Walks every entity of the current space, so the frames and marker texts of all picks are
        // counted.
        return ((BlockTableRecord)Get(Db.CurrentSpaceId)).Select(id => (Entity)Get(id)).Where(e => e.Layer == PaTextSelector.MarkerLayer).ToList();
    }

    /// <summary>
    /// One CADPATU with two texts gives two rows with different frames; each frame is a closed
    /// polyline whose only persistent reactor is a group that also holds the 图号 marker text. DQ-101
    /// sits at 10, 10 with height 3.5, so its frame reaches left of x 10 and above y 13.5.
    /// </summary>
    [Fact]
    public void PickingTwoDrawingNumbersGivesTwoRowsEachWithItsOwnGroupedFrame()
    {
        List<string> tuhao = null, frames = null;
        Run(true, Pick("CADPATU", "1A", "1B"), () => { tuhao = Column("advancedDataGridView9", "图号"); frames = Column("advancedDataGridView9", "框Handle"); });

        Assert.Equal(new[] { "DQ-101", "DQ-102" }, tuhao);
        Assert.Equal(2, frames.Distinct().Count());
        foreach (var h in frames)
        {
            var frame = Assert.IsType<Polyline>(Entity(h));
            Assert.True(frame.Closed);
            var group = (Group)Get(Assert.Single(frame.GetPersistentReactorIds()));
            Assert.Contains(group.GetAllEntityIds(), id => Get(id) is DBText t && t.Layer == PaTextSelector.MarkerLayer && t.TextString == "图号");
        }
        Assert.True(Entity(frames[0]).GeometricExtents.MinPoint.X < 10 && Entity(frames[0]).GeometricExtents.MaxPoint.Y > 13.5);
    }

    /// <summary>
    /// A cabinet pick made after a drawing pick lands in the cabinet grid, framed by a polyline.
    /// </summary>
    [Fact]
    public void CabinetNumbersArePickedUnderTheSelectedDrawingNumber()
    {
        List<string> xianghao = null, frames = null;
        Run(true, Pick("CADPATU", "1A"), Pick("CADPAXH", "1C"),
            () => { xianghao = Column("advancedDataGridView4", "箱号"); frames = Column("advancedDataGridView4", "框Handle"); });

        Assert.Equal(new[] { "1AA1" }, xianghao);
        Assert.IsType<Polyline>(Entity(frames[0]));
    }

    /// <summary>
    /// Picking one text gives one component row; picking two texts in one command gives a single
    /// row whose spec is both texts joined without a separator, and one frame spanning both lines,
    /// y 55 to past 63. Names come from the spec: 小型断路器 and 漏电断路器 here. Four rows, each with a
    /// frame and a marker, make 8 marked entities.
    /// </summary>
    [Fact]
    public void ComponentsArePickedOneTextARowAndATwoLineLabelAsOneNamedRowInOneFrame()
    {
        List<string> specs = null, names = null, frames = null;
        Run(true, Pick("CADPATU", "1A"), Pick("CADPAXH", "1C"), Pick("CADPAYJ", "1D"), Pick("CADPAYJ", "1E", "1F"),
            () => { specs = Column("advancedDataGridView5", "规格"); names = Column("advancedDataGridView5", "元件名称"); frames = Column("advancedDataGridView5", "框Handle"); });

        Assert.Equal(new[] { "NXB-63 C16", "NXBLE-63C25 30mA" }, specs);
        Assert.Equal(new[] { "小型断路器", "漏电断路器" }, names);
        var label = Entity(frames[1]).GeometricExtents;
        Assert.True(label.MinPoint.Y < 55 && label.MaxPoint.Y > 63);
        Assert.Equal(4 * 2, Marks().Count);
    }

    /// <summary>
    /// Picking the cabinet text a second time removes its row, its frame and its marker, so only
    /// the drawing's polyline and 图号 marker stay; the ordinal sort puts Polyline first.
    /// </summary>
    [Fact]
    public void PickingAPickedTextAgainRemovesItsRowAndBothFrames()
    {
        List<string> xianghao = null;
        Run(true, Pick("CADPATU", "1A"), Pick("CADPAXH", "1C"), Pick("CADPAXH", "1C"), () => xianghao = Column("advancedDataGridView4", "箱号"));

        Assert.Empty(xianghao);
        Assert.Equal(new[] { "Polyline", "图号" }, Marks().Select(e => e is DBText t ? t.TextString : e.GetType().Name).OrderBy(s => s, StringComparer.Ordinal));
    }

    /// <summary>
    /// The click goes through OnCellClick on row 0. From a view centred at 500, 500 the frame
    /// around DQ-101 is off screen, so the view moves to it, centre x 10 to 20, y 10 to 15. A 100 ×
    /// 50 view centred at 20, 20 spans x -30 to 70 and y -5 to 45, already showing the frame, so
    /// the centre stays at x 20.
    /// </summary>
    [Fact]
    public void ClickingARowZoomsToItsFrameWhenTheFrameIsOffScreen()
    {
        Point2d zoomed = default(Point2d), after = default(Point2d);
        var grid = new Func<DataGridView>(() => (DataGridView)Field("advancedDataGridView9"));
        Action click = () => typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid(), new object[] { new DataGridViewCellEventArgs(1, 0) });
        var ed = new Func<Autodesk.AutoCAD.EditorInput.Editor>(() => AcadApp.DocumentManager.MdiActiveDocument.Editor);
        Run(true, Pick("CADPATU", "1A"),
            () => { ed().SetCurrentView(new ViewTableRecord { CenterPoint = new Point2d(500, 500), Width = 100, Height = 50 }); click(); zoomed = ed().GetCurrentView().CenterPoint; },
            () => { ed().SetCurrentView(new ViewTableRecord { CenterPoint = new Point2d(20, 20), Width = 100, Height = 50 }); click(); after = ed().GetCurrentView().CenterPoint; });

        Assert.InRange(zoomed.X, 10, 20);
        Assert.InRange(zoomed.Y, 10, 15);
        Assert.Equal(20, after.X);
    }

    /// <summary>
    /// Deleting the only drawing row erases its marks and those of the cabinet under it, leaving
    /// the marker layer empty.
    /// </summary>
    [Fact]
    public void DeletingADrawingNumberByTheContextMenuErasesItsFramesAndThoseUnderIt()
    {
        List<string> tuhao = null;
        Run(true, Pick("CADPATU", "1A"), Pick("CADPAXH", "1C"),
            () => ((DataGridView)Field("advancedDataGridView9")).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "删除图号").PerformClick(),
            () => tuhao = Column("advancedDataGridView9", "图号"));

        Assert.Empty(tuhao);
        Assert.Empty(Marks());
    }

    [Fact]
    public void ErasingAFrameInTheDrawingRemovesItsRow()
    {
        List<string> tuhao = null, xianghao = null;
        // DQ-102 comes first, so its cabinet table (still without rows) is the first that the erase scans.
        Run(true, Pick("CADPATU", "1B"), Pick("CADPATU", "1A"), Pick("CADPAXH", "1C"),
            () =>
            {
                // The cabinet frame is erased in a committed transaction, as a user's erase would
                // be; the next step checks that only the cabinet row went.
                var frame = Entity(Column("advancedDataGridView4", "框Handle").Single());
                using (var tr = Db.TransactionManager.StartTransaction()) { tr.GetObject(frame.ObjectId, OpenMode.ForWrite).Erase(); tr.Commit(); }
            },
            () => { tuhao = Column("advancedDataGridView9", "图号"); xianghao = Column("advancedDataGridView4", "箱号"); });

        Assert.Equal(2, tuhao.Count);
        Assert.Empty(xianghao);
    }

    [Fact]
    public void APickSavesTheDrawingWithItsFrameAndGroup()
    {
        // SaveCurrentDwg saves at most every 30 seconds; the tests before this one have just saved.
        typeof(Form3).GetField("_lastDwgSaveTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
        // The saved drawing is read back as text: a PLINE record for the frame's handle on PATEXT
        // and a GROUP record listing that handle must both be there.
        string frame = null;
        Run(true, Pick("CADPATU", "1A"), () => frame = Column("advancedDataGridView9", "框Handle").Single());

        var lines = File.ReadAllLines(Db.Filename);
        Assert.Contains(lines, l => l.StartsWith("PLINE\t" + frame + "\tPATEXT\t1\t"));
        Assert.Contains(lines, l => l.StartsWith("GROUP\t") && l.Split('\t').Skip(3).Contains(frame));
    }

    /// <summary>
    /// Right after entering a project there is no drawing row to pick under, so CADPAXH shows one
    /// message captioned 扒箱号 and adds no row.
    /// </summary>
    [Fact]
    public void PickingCabinetNumbersWithNoDrawingNumberSelectedIsRefused()
    {
        List<string> xianghao = null;
        Run(true, Pick("CADPAXH", "1C"), () => xianghao = Column("advancedDataGridView4", "箱号"));

        Assert.Equal(new[] { "扒箱号" }, _messages);
        Assert.Empty(xianghao);
    }

    /// <summary>
    /// The window is closed and CADCJ sent again, so no project is entered; the pick is refused
    /// with a message captioned 扒数据.
    /// </summary>
    [Fact]
    public void PickingWithNoProjectOpenIsRefused()
    {
        List<string> tuhao = null;
        Run(false, () => { CadSession.Form.Close(); CadSession.Send("CADCJ "); }, Pick("CADPATU", "1A"), () => tuhao = Column("advancedDataGridView9", "图号"));

        Assert.Equal(new[] { "扒数据" }, _messages);
        Assert.Empty(tuhao);
    }

    /// <summary>
    /// With the window closed and not reopened, the command writes text naming CADCJ to the
    /// console, captured by swapping Console.Out, which the finally restores even if Run throws;
    /// nothing lands on the marker layer.
    /// </summary>
    [Fact]
    public void WithNoQuoteWindowThePickCommandSaysSoAndDrawsNothing()
    {
        var console = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(console);
        try { Run(false, () => CadSession.Form.Close(), Pick("CADPATU", "1A")); }
        finally { Console.SetOut(stdout); }

        Assert.Contains("CADCJ", console.ToString());
        Assert.Empty(Marks());
    }
}
