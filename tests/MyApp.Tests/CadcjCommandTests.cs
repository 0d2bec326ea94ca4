using System.IO;
using System.Windows.Forms;
using MyApp;
using Xunit;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

public class CadcjCommandTests
{
    [Fact]
    public void CadcjSentToTheCommandLineOpensOneModelessForm3()
    {
        string drawing = Path.GetTempFileName();
        File.WriteAllText(drawing, "TEXT\t1A\t0\t10\t10\t3\tDQ-101\n");
        var doc = AcadApp.DocumentManager.Open(drawing);
        typeof(CadCommands).Assembly.GetTypes();
        Form3 first = null, second = null;
        bool shownModeless = false;

        // The command line is read once the message loop is idle; each tick looks at what it did.
        var timer = new Timer { Interval = 500 };
        timer.Tick += (s, e) =>
        {
            if (first == null)
            {
                first = CadCommands.MainForm;
                shownModeless = first != null && first.Visible && !first.Modal;
                doc.SendStringToExecute("\u0003CADCJ ", true, false, false);
                return;
            }
            second = CadCommands.MainForm;
            timer.Stop();
            Application.ExitThread();
        };
        doc.SendStringToExecute("CADCJ ", true, false, false);
        timer.Start();
        Application.Run();

        Assert.True(shownModeless);
        Assert.Same(first, second);
    }
}
