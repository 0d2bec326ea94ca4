// The host example: does AutoCAD's part for the MyApp plug-in, on the AutoCAD stand-in (stubs/AutoCAD).
// It opens a drawing (the stand-in's text format), shows it in its drawing window (select, erase),
// loads MyApp.dll from its own folder, runs CADCJ and runs the message loop until the last window is
// closed.
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        var doc = AcadApp.DocumentManager.Open(args.Length > 0 ? args[0] : Path.Combine(dir, "sample-drawing.txt"));
        new DrawingWindow(doc) { StartPosition = FormStartPosition.Manual, Left = 520, Top = 0, Width = 520, Height = 780 }.Show();
        Assembly.LoadFrom(Path.Combine(dir, "MyApp.dll"));
        doc.SendStringToExecute("CADCJ ", true, false, false);

        bool shown = false;
        Application.Idle += (s, e) =>
        {
            if (Application.OpenForms.Count > 0) shown = true;
            else if (shown) Application.ExitThread();
        };
        Application.Run();
    }
}
