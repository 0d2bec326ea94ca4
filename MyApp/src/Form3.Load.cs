/*
 * Loads the project table from a SQLite file into the main grid and prepares the form when it
 * opens. On load it prepares the project database, reloads projects, formats price columns and
 * clears the secondary grids, then subscribes to erase and document-activation events from
 * AutoCAD. The capture handlers forward fixed command names to SendCadPaCommand, and the DataError
 * handlers silence grid errors. Small nested classes hold settings, spec entries and calculation
 * rows.
 */
using Autodesk.AutoCAD.ApplicationServices;                // Document
using Autodesk.AutoCAD.ApplicationServices.Core;            // Application
using Autodesk.AutoCAD.DatabaseServices;                   // ObjectErasedEventArgs
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using System.IO.Compression;

using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;

namespace MyApp
{
    public partial class Form3 : Form
    {
        #region SQLite 主表加载

        /// <summary>
        /// 从 SQLite 数据库加载主表（advancedDataGridView6）。
        /// 请在 InitializeComponent() 之后调用一次。
        /// </summary>
        private void LoadAllSqliteData()
        {
            // 64 位 System.Data.SQLite 必须运行在 64 位进程里。
            if (!Environment.Is64BitProcess)
            {
                // A 32-bit process cannot load the x64 SQLite library, so the method warns and
                // returns before any SQLite call.
                System.Windows.Forms.MessageBox.Show(
                    "当前程序以 32 位进程运行,但 System.Data.SQLite.dll 是 64 位(x64)。\n" +
                    "请用 /platform:x64 编译本程序(运行同目录下 build.bat 即可)。",
                    "SQLite 加载失败",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // Any failure while opening or reading is shown in a message box instead of being
            // thrown, so the form still opens.
            try
            {
                LoadSqliteData_advancedDataGridView6();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("加载数据失败 (advancedDataGridView6): " + ex.Message);
            }
        }

        private void LoadSqliteData_advancedDataGridView6()
        {
            // The path is the plugin base directory joined with ProjectsDbPath. A missing file
            // returns silently and leaves the grid's current data source as it was.
            string dbPath = System.IO.Path.Combine(GetPluginBaseDirForUi(), ProjectsDbPath);
            if (!System.IO.File.Exists(dbPath))
            {
                return;
            }

            // BusyTimeout makes SQLite wait up to 3000 ms for a lock held by another connection
            // before the query fails.
            string cs = $"Data Source={dbPath};Version=3;BusyTimeout=3000;";
            // The table is filled and the connection disposed before binding, so the grid holds a
            // detached DataTable and no connection stays open.
            var dt = new System.Data.DataTable();
            {
                using (var cn = new SQLiteConnection(cs))
                {
                    cn.Open();
                    // Every column is read, but because AutoGenerateColumns is false, only grid
                    // columns whose DataPropertyName matches a table column show data.
                    string sql = "SELECT * FROM advancedDataGridView6Table";
                    using (var da = new SQLiteDataAdapter(sql, cn))
                        da.Fill(dt);
                }
            }

            this.advancedDataGridView6.AutoGenerateColumns = false;
            this.advancedDataGridView6.DataSource = dt;
        }
        /// <summary>
        /// Returns the _baseDir field unchanged.
        /// </summary>
        private string GetPluginBaseDirForUi() { return _baseDir; }
        #endregion

        // CADPA 参数框
        private void 图号捕捉(object s, EventArgs e) => SendCadPaCommand("CADPATU");
        /// <summary>
        /// Each handler ignores its sender and arguments and passes one fixed command name.
        /// </summary>
        private void 箱号捕捉(object s, EventArgs e) => SendCadPaCommand("CADPAXH");
        private void 元件捕捉(object s, EventArgs e) => SendCadPaCommand("CADPAYJ");
        private void DeepSeek配置(object s, EventArgs e) => ShowDeepSeekSettings();

        // ---------------- DataError: 屏蔽无效初始值弹窗 ----------------
        private static void dataGridView93_DataError(object s, DataGridViewDataErrorEventArgs e)
        { e.Cancel = true; }
        /// <summary>
        /// All four handlers have the same body: the invalid value is dropped with no log or
        /// message.
        /// </summary>
        private static void dataGridView9_DataError(object s, DataGridViewDataErrorEventArgs e)
        { e.Cancel = true; }
        private static void advancedDataGridView6_DataError(object s, DataGridViewDataErrorEventArgs e)
        { e.Cancel = true; }
        private static void advancedDataGridView5_DataError(object s, DataGridViewDataErrorEventArgs e)
        { e.Cancel = true; }

        #region 元件名称自动匹配（DeepSeek AI）

        /// <summary>DeepSeek 配置</summary>
        private class DeepSeekConfig
        {
            public string ApiKey = "";
            public string BaseUrl = "https://api.deepseek.com";
            public string Model = "deepseek-v4-flash";
            public bool Enabled = false;
            public bool WebSearch = true;
        }

        /// <summary>规格 → 元件名称 库条目</summary>
        private class SpecNameEntry
        {
            public string Name;
            public string NormSpec;
            public string[] Numbers;
            public string Skeleton;
        }

        #endregion

        /// <summary>图号计算行</summary>
        private class TuhaoCalcRow
        {
            public long RowId;
            /// <summary>
            /// Using decimal keeps base-10 quantities exact in arithmetic, where double would round
            /// them.
            /// </summary>
            public decimal TaiShu;
            public string Tuhao;
        }

        /// <summary>箱号计算行</summary>
        private class XianghaoCalcRow
        {
            public long RowId;
            public decimal ShuLiang;
            public string Xianghao;
        }

        /// <summary>行移动方式</summary>
        private enum RowMoveAction
        {
            /// <summary>
            /// Explicit values keep each member's integer the same if the members are reordered.
            /// </summary>
            Top = 0,
            Up = 1,
            Down = 2,
            Bottom = 3,
            To = 4,
        }

        #region 窗口加载
        /// <summary>窗口加载初始化。</summary>
        private void Form3_Load_Impl(object s, EventArgs e)
        {
            // The database path is prepared before ReloadProjectsFromDatabase reads it, and the
            // format is applied after the reload. An exception skips the rest of this block, but
            // the subscription block below still runs.
            try
            {
                EnsureProjectDbExists(GetDbFullPath(ProjectsDbPath));
                ReloadProjectsFromDatabase();
                ApplyPriceFormat(advancedDataGridView6, _项目小数位文本);   // 按项目小数位设定 数量/单价/成本列 格式

                // 首次加载不自动填充第二栏 —— 必须由用户双击主表或手动刷新触发
                advancedDataGridView9.DataSource = null;
                advancedDataGridView4.DataSource = null;
                advancedDataGridView5.DataSource = null;
                Log("[Form3.Load] 初始化完成");
            }
            catch (Exception ex) { Log("[Form3.Load] 初始化异常: " + ex.Message); }

            // 订阅当前文档数据库的 ObjectErased 事件(先 -= 再 +=,防重复订阅)。
            try
            {
                // With no active document, neither event is subscribed, so later document
                // activations are not tracked from here.
                var mdi = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (mdi != null)
                {
                    // Removing first keeps a single subscription if Load runs again on the same
                    // database. Removing a handler that was never attached does nothing.
                    mdi.Database.ObjectErased -= Database_ObjectErased; // 防重复订阅
                    mdi.Database.ObjectErased += Database_ObjectErased;
                    // 订阅文档激活事件:窗体首次弹出后再切换到别的 DWG,会激活"从未订阅"的新 Database。
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= DocumentManager_DocumentActivated; // 防重复订阅
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += DocumentManager_DocumentActivated;
                }
            }
            catch (Exception ex) { Log("[Form3.Load] 订阅ObjectErased失败: " + ex.Message); }
        }
        #endregion
    }

    /// <summary>
    /// TextHandle starts non-null, while Text and FrameHandle start as null.
    /// </summary>
    public class PaTextResult
    {
        public string Text;
        public string FrameHandle;
        public string TextHandle = "";
    }
}
