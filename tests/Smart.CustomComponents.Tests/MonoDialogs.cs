using System;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Answers the modal dialogs that Mono's WinForms shows while a test runs: an open-file dialog
/// gets the given path and Open, a message box gets OK.
/// </summary>
internal static class MonoDialogs
{
    public static IDisposable Answer(string fileToOpen)
    {
        // Mono's file dialog opens on the desktop folder and keeps asking about it when it is missing.
        System.IO.Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify));
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                Button open = FindButton(f, "Open");
                if (open != null)
                {
                    // The editable combo box is the file name; the file type one is a drop-down list.
                    f.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileToOpen;
                    open.PerformClick();
                }
                else FindButton(f, "OK")?.PerformClick();
            }
        };
        timer.Start();
        return timer;
    }

    public static Button FindButton(Control root, string text)
    {
        foreach (Control c in root.Controls)
        {
            if (c is Button b && b.Text == text) return b;
            Button inner = FindButton(c, text);
            if (inner != null) return inner;
        }
        return null;
    }
}
