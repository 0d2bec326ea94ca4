using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using MyApp;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// Does the host's part for a test: opens a drawing in the stand-in, sends commands, and runs the
/// message loop so that each step runs after the commands sent by the step before it.
/// </summary>
internal static class CadSession
{
    /// <summary>Opens a new drawing file holding the given lines and makes it the active document.</summary>
    public static Document OpenDrawing(params string[] lines)
    {
        string path = Path.Combine(Path.GetTempPath(), "cadcj-test-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllLines(path, lines);
        return AcadApp.DocumentManager.Open(path);
    }

    /// <summary>Sends a command line to the active document, as the user would type it.</summary>
    public static void Send(string command)
    {
        AcadApp.DocumentManager.MdiActiveDocument.SendStringToExecute(command, true, false, false);
    }

    /// <summary>The user's selection in the drawing, by handle: the selection the next pick command receives.</summary>
    public static void Select(params string[] handles)
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        doc.Editor.SetImpliedSelection(handles.Select(h =>
        {
            ObjectId id;
            doc.Database.TryGetObjectId(new Handle(Convert.ToInt64(h, 16)), out id);
            return id;
        }).ToArray());
    }

    /// <summary>Enters a project as a double-click on its row in the project grid does (the row is added to the grid only).</summary>
    public static void EnterProject(string projectId)
    {
        var grid = (DataGridView)typeof(Form3).GetField("advancedDataGridView6", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        ((DataTable)grid.DataSource).Rows.Add(projectId);
        int row = grid.Rows.Cast<DataGridViewRow>().First(r => !r.IsNewRow && projectId.Equals(((DataRowView)r.DataBoundItem)["项目编号"])).Index;
        typeof(Form3).GetMethod("advancedDataGridView6_CellDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(Form, new object[] { grid, new DataGridViewCellEventArgs(0, row) });
    }

    /// <summary>Closes each modal window (message box) as it shows, keeping its caption, until disposed.</summary>
    public static IDisposable AnswerDialogs(List<string> captions)
    {
        var timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                captions.Add(f.Text);
                f.Close();
            }
        };
        timer.Start();
        return timer;
    }

    /// <summary>The window CADCJ opened (sent first when it is not open yet).</summary>
    public static Form3 Form { get { return CadCommands.MainForm; } }

    /// <summary>
    /// Runs the steps one per timer tick inside a message loop, then leaves the loop. A step's
    /// exception ends the loop and is thrown here.
    /// </summary>
    public static void Run(params Action[] steps)
    {
        var queue = new Queue<Action>(steps);
        Exception error = null;
        var timer = new Timer { Interval = 300 };
        timer.Tick += (s, e) =>
        {
            try
            {
                if (queue.Count > 0) { queue.Dequeue()(); return; }
            }
            catch (Exception ex) { error = ex; }
            timer.Stop();
            timer.Dispose();
            Application.ExitThread();
        };
        if (CadCommands.MainForm == null || CadCommands.MainForm.IsDisposed) Send("CADCJ ");
        timer.Start();
        Application.Run();
        if (error != null) throw new Exception(error.Message, error);
    }
}
