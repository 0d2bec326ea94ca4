// 控件库示例：一个窗体放置库中每个运行时控件，只做调用方的部分。
using System;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Smart.CustomComponents;
using Smart.CustomComponents.DockWindows;

namespace SmartControls.Example
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for the modal dialog
        /// and other COM-based parts.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Visual styles are turned on before the form and its controls are created, so they
            // apply to all of them.
            Application.EnableVisualStyles();
            Application.Run(new ExampleForm());
        }
    }

    internal class ExampleForm : Form
    {
        /// <summary>
        /// The status bar is a field rather than a local so that each event handler below can write
        /// its message to it.
        /// </summary>
        private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 24, Text = "就绪" };

        public ExampleForm()
        {
            Text = "Smart.CustomComponents 示例";
            ClientSize = new Size(1100, 720);
            // The dock layout file and the sample database are kept beside the executable,
            // whatever the current directory is.
            string dir = AppDomain.CurrentDomain.BaseDirectory;

            var ribbon = new RibbonStrip { Dock = DockStyle.Top };
            var home = new RibbonTab { Text = "开始" };
            var file = new RibbonGroup { Text = "文件" };
            file.Buttons.Add(new RibbonButton { Text = "打开", SizeStyle = RibbonButtonSize.Large });
            file.Buttons.Add(new RibbonButton { Text = "保存" });
            file.Buttons.Add(new RibbonButton { Text = "另存为" });
            home.Groups.Add(file);
            ribbon.Tabs.Add(home);
            ribbon.Tabs.Add(new RibbonTab { Text = "视图" });
            ribbon.ButtonClick += (s, e) => _status.Text = "点击按钮: " + e.Tab.Text + " / " + e.Group.Text + " / " + e.Button.Text;

            var side = new SideMenuPanel { Location = new Point(10, 160), Size = new Size(520, 260) };
            var settings = new SideMenuItem { Text = "设置" };
            settings.Children.Add(new SideMenuItem { Text = "常规" });
            side.MenuItems.Add(new SideMenuItem { Text = "首页" });
            side.MenuItems.Add(settings);
            // The label loop runs after this sync, so it only reaches the pages that exist once
            // the sync is done.
            side.SyncPagesWithMenuItems();
            foreach (SideMenuPage page in side.Pages)
                page.Controls.Add(new Label { Text = "这是「" + page.MenuKey + "」页", AutoSize = true, Location = new Point(20, 20) });
            side.SelectedNodeChanged += (s, e) => _status.Text = "菜单: " + e.Node.Text;

            var text = new ResizableTextBox { Location = new Point(550, 160), Size = new Size(220, 30), PlaceholderText = "ResizableTextBox" };
            var combo = new ResizableComboBox { Location = new Point(550, 200), Size = new Size(220, 30) };
            combo.Items.AddRange(new object[] { "选项一", "选项二", "选项三" });
            // The index is set after the three items are added, so 0 selects 选项一.
            combo.SelectedIndex = 0;
            var okng = new OKNGStatusControl { Location = new Point(800, 160), IsOK = false };
            var display = new VariableDisplayLabel { Location = new Point(550, 245), Size = new Size(220, 30), BindVariable = "温度", DisplayValue = "温度 = 36.5" };
            var edit = new VariableEditTextBox { Location = new Point(550, 290), BindVariable = "速度", Value = "120" };

            // The hidden surface owns the dock window list: it is loaded here, edited by the
            // dialog and written back by the button.
            var surface = new DockSurface { Visible = false };
            string dockFile = Path.Combine(dir, "example.dock.xml");
            foreach (var item in DockWindowStore.Load(dockFile)) surface.DockWindows.Add(item);
            var dockButton = new Button { Text = "停靠窗口…", Location = new Point(800, 290), Size = new Size(150, 30) };
            dockButton.Click += (s, e) =>
            {
                // The ShowDialog result is not checked, so the list is saved however the dialog is
                // closed.
                using (var dlg = new DockWindowsEditorDialog(surface, surface.DockWindows)) dlg.ShowDialog(this);
                DockWindowStore.Save(dockFile, surface.DockWindows);
                _status.Text = "已保存 " + surface.DockWindows.Count + " 个停靠窗口到 " + dockFile;
            };

            var grid = new EnhancedDataGridView { Location = new Point(10, 430), Size = new Size(1080, 250) };
            grid.SqliteDatabasePath = CreateSampleDatabase(Path.Combine(dir, "example.db"));
            // The name is the table that CreateSampleDatabase creates.
            grid.SqliteQuery = "零件";
            // Binding comes after both the path and the query are set.
            grid.BindSqliteData();

            Controls.AddRange(new Control[] { side, text, combo, okng, display, edit, surface, dockButton, grid, _status, ribbon });
        }

        private static string CreateSampleDatabase(string path)
        {
            // An existing file is returned as it is, with no check of its tables, so deleting
            // example.db brings back the three sample rows.
            if (File.Exists(path)) return path;
            using (var conn = new SQLiteConnection("Data Source=" + path + ";Version=3;"))
            {
                conn.Open();
                // 编号 is an INTEGER PRIMARY KEY, which SQLite fills itself, so in a new file the
                // three rows get 1, 2 and 3.
                using (var cmd = new SQLiteCommand("CREATE TABLE 零件 (编号 INTEGER PRIMARY KEY, 名称 TEXT, 数量 INTEGER);" +
                    "INSERT INTO 零件 (名称, 数量) VALUES ('螺栓', 120), ('垫片', 300), ('轴承', 8);", conn))
                    cmd.ExecuteNonQuery();
            }
            return path;
        }
    }
}
