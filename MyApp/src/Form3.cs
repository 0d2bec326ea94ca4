/*
 * Hosts the pricing form inside AutoCAD, with four grids for projects, drawing numbers, cabinets
 * and components. At type load it finds the plugin folder and fills static lookup tables. The
 * constructor wires grid, toolbar and button events, and project data is loaded only when the
 * form's Load event fires. After loading, it keeps one ObjectErased subscription on the active
 * drawing's database and moves it whenever another document is activated. Each erased entity
 * handle is passed back to the UI thread so owner links can be checked and cleared.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.VisualBasic;
using WinFormsCheckBox = System.Windows.Forms.CheckBox;
using WinFormsComboBox = System.Windows.Forms.ComboBox;
using WinFormsDataGridViewCheckBoxColumn = System.Windows.Forms.DataGridViewCheckBoxColumn;
using WinFormsDataGridViewComboBoxColumn = System.Windows.Forms.DataGridViewComboBoxColumn;
using WinFormsGroupBox = System.Windows.Forms.GroupBox;
using WinFormsLabel = System.Windows.Forms.Label;



namespace MyApp
{
    public partial class Form3 : Form
    {
        // 按程序集定位路径（插件必须使用这个，不能用 BaseDirectory）
        private static string GetPluginBaseDir()
        {
            // 方案1：注册表 MODULE 键 — 最可靠，永远指向dll所在文件夹
            try
            {
                // First tries the MODULE value under the plugin's registry key in HKLM. CadRegPath
                // is a const, so it already has its value here even though this method runs during
                // static field initialization.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CadRegPath))
                {
                    if (key != null)
                    {
                        var moduleObj = key.GetValue("MODULE") as string;
                        if (!string.IsNullOrEmpty(moduleObj))
                        {
                            // MODULE holds the full path of the DLL, so its directory is the
                            // plugin folder. A directory that no longer exists is rejected so that
                            // the next method gets a try.
                            var dir = System.IO.Path.GetDirectoryName(moduleObj);
                            if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                            {
                                WriteDebugLog("[GetPluginBaseDir] 注册表方案成功: " + dir);
                                return dir;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { WriteDebugLog("[GetPluginBaseDir] 注册表方案异常: " + ex.Message); }

            // 方案2：CodeBase Uri（用中文路径可靠的长路径转换）
            try
            {
                var codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                WriteDebugLog("[GetPluginBaseDir] CodeBase=" + codeBase);
                if (!string.IsNullOrEmpty(codeBase))
                {
                    var uri = new Uri(codeBase);
                    var localPath = uri.LocalPath; // 处理掉 file:// 前缀 + URL 编码
                    var dir = System.IO.Path.GetDirectoryName(localPath);
                    if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                    {
                        WriteDebugLog("[GetPluginBaseDir] CodeBase方案成功: " + dir);
                        return dir;
                    }
                }
            }
            catch (Exception ex) { WriteDebugLog("[GetPluginBaseDir] CodeBase方案异常: " + ex.Message); }

            // 方案3：Location 属性（插件被加载到AppDomain时会设置）
            try
            {
                // Location is the path the assembly was loaded from. It is used only when both
                // earlier methods fail or throw.
                var loc = System.Reflection.Assembly.GetExecutingAssembly().Location;
                WriteDebugLog("[GetPluginBaseDir] Location=" + loc);
                if (!string.IsNullOrEmpty(loc))
                {
                    var dir = System.IO.Path.GetDirectoryName(loc);
                    if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                    {
                        WriteDebugLog("[GetPluginBaseDir] Location方案成功: " + dir);
                        return dir;
                    }
                }
            }
            catch (Exception ex) { WriteDebugLog("[GetPluginBaseDir] Location方案异常: " + ex.Message); }

            // 兜底：BaseDirectory（AutoCAD进程目录 — 会导致数据库读取失败）
            var bd = System.AppDomain.CurrentDomain.BaseDirectory;
            WriteDebugLog("[GetPluginBaseDir] ⚠ 兜底BaseDirectory=" + bd + " (数据库会找不到!)");
            return bd;
        }

        // 写日志到插件DLL目录下的 sjk 子目录（不存在则写到临时目录）
        private static void WriteDebugLog(string msg)
        {
            // The log folder is worked out from CodeBase on every call instead of reading
            // _baseDir. GetPluginBaseDir calls this method while _baseDir is still being
            // initialized, so _baseDir would be null at that point.
            try
            {
                var dir = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath),
                    "sjk");
                // If the sjk folder is missing, the log goes to the user's temp folder instead.
                if (!System.IO.Directory.Exists(dir)) dir = System.IO.Path.GetTempPath();
                var path = System.IO.Path.Combine(dir, "form3_path_debug.log");
                // Each entry is appended with a time-only stamp. The empty catch makes logging
                // fail silently, so it can never break path resolution or the constructor.
                System.IO.File.AppendAllText(path, "[" + System.DateTime.Now.ToString("HH:mm:ss") + "] " + msg + Environment.NewLine);
            }
            catch { }
        }
        // DLL同目录下的 sjk\ 是工程数据库的默认位置。
        private static readonly string _baseDir = GetPluginBaseDir();
        /// <summary>
        /// These paths are relative, so they are meant to be combined with the plugin folder rather
        /// than the process directory.
        /// </summary>
        private const string ProjectsDbPath = @"sjk\advancedDataGridView6Table.db";
        private const string ProjectsTableName = "advancedDataGridView6Table";
        private const string QuoteDbDir = @"sjk\bjb";
        private const string TuhaoTableName = "advancedDataGridView9Table";
        private const string ProjectInfoTableName = "项目信息";
        private const string IndexTableName = "表索引";
        private const string CadRegPath = @"SOFTWARE\Autodesk\AutoCAD\R22.0\ACAD-1001:804\Apps\CADCJ";

        /// <summary>
        /// Keys of the project, drawing number and cabinet currently selected in the grids. Empty
        /// means nothing is selected.
        /// </summary>
        private string _currentProjectId = "";
        private string _currentTuhao = "";
        private string _currentXianghao = "";
        /// <summary>
        /// While this is true, Database_ObjectErased ignores erasures, so a reload does not trigger
        /// link clearing.
        /// </summary>
        private bool _isReloading = false;
        private bool _isRecalculating = false;
        private DateTime _lastRecalcTime = DateTime.MinValue;
        /// <summary>
        /// Default display settings. The project-level decimal text is applied to the projects grid
        /// when the form loads.
        /// </summary>
        private string _单台小数位文本 = "保留2位小数";
        private string _单台取整方式 = "不取整";
        private string _项目小数位文本 = "保留2位小数";
        private string _项目取整方式 = "不取整";
        private System.Data.DataTable _tuhaoTable;
        private System.Data.DataTable _xianghaoTable;
        private System.Data.DataTable _yuanjianTable;
        /// <summary>
        /// Per-key caches of already loaded child tables. Each dictionary is created empty for
        /// every form instance.
        /// </summary>
        private Dictionary<string, System.Data.DataTable> _xianghaoCache = new Dictionary<string, System.Data.DataTable>();
        private Dictionary<string, System.Data.DataTable> _yuanjianCache = new Dictionary<string, System.Data.DataTable>();
        private ContextMenuStrip _menuTuhao;
        private ContextMenuStrip _menuXianghao;
        private ContextMenuStrip _menuYuanjian;
        private static readonly string[] ProjectInfoColumns;
        private static readonly HashSet<string> s_公式列集合;
        /// <summary>
        /// The database that currently has the ObjectErased handler attached. It is remembered so
        /// the handler can be detached when another document is activated.
        /// </summary>
        private Autodesk.AutoCAD.DatabaseServices.Database _erasedSubscribedDb;
        private static List<SpecNameEntry> _specNameLib;
        private static string _specLibCsvPath;
        private static DateTime _specLibCsvTime;
        private static readonly Dictionary<string, string> _specMatchCache;
        private static readonly object _specMatchCacheLock;
        private DeepSeekConfig _dsConfig;
        private System.Collections.Hashtable _dsCache;
        private static List<string[]> _prefixRules;
        private static readonly string[,] s_BuiltinPrefixRules;
        private static readonly System.Collections.Hashtable s_GbClassCodes;
        private static readonly object _aiLock;
        private static bool _aiRunning;
        private static List<string> _aiPendingSpecs;
        private static string _aiPendingTbl;
        private static DateTime _lastDwgSaveTime;

        /// <summary>
        /// Fills the static lookup sets, rule tables, caches and locks. _prefixRules starts empty,
        /// while s_BuiltinPrefixRules holds the built-in pairs.
        /// </summary>
        static Form3()
        {
            // 项目信息表的 16 列(与 EnsureQuoteDbExists 建表语句一致)
            ProjectInfoColumns = new string[] {
                "项目编号", "项目名称", "客户名称", "客户地址", "联系人", "联系电话", "项目日期", "备注",
                "成套厂名称", "成套厂地址", "成套厂联系人", "成套厂联系电话", "单台小数位", "单台取整方式", "项目小数位", "项目取整方式" };
            // 重算公式写出的数值列(元件/箱号/图号/项目),表格里按 double 处理
            s_公式列集合 = new HashSet<string> {
                "采购单价", "采购价", "报出单价", "报出价",
                "单台成本", "成本价", "单台报出", "利润", "利润率", "毛利率",
                "箱柜数量", "单价", "总价", "成本总价", "毛利",
                "箱柜台数", "报出总价" };
            _specMatchCache = new Dictionary<string, string>();
            _specMatchCacheLock = new object();
            _aiLock = new object();
            _aiPendingSpecs = new List<string>();
            _prefixRules = new List<string[]>();
            // 国标类组代码(前 2 位字母) → 标准品类名
            s_GbClassCodes = new System.Collections.Hashtable {
                { "DW", "万能式断路器" }, { "DZ", "塑壳断路器" }, { "CJ", "交流接触器" }, { "JR", "热过载继电器" },
                { "LA", "按钮" }, { "HD", "隔离开关" }, { "HS", "隔离开关" }, { "HR", "隔离开关" }, { "RT", "熔断器" } };
            // 内嵌前缀规则 {型号前缀, 元件名称}:CSV 里没有「前缀」行时使用
            s_BuiltinPrefixRules = new string[,] {
                { "HUWI", "万能式断路器" }, { "YLEM", "智能断路器" }, { "CW", "万能式断路器" }, { "BM3", "塑壳断路器" },
                { "NSXM", "塑壳断路器" }, { "NSX", "塑壳断路器" }, { "IC65", "小型断路器" }, { "VIGI", "漏电断路器" },
                { "LC1", "交流接触器" }, { "LR", "热过载继电器" }, { "SH", "小型断路器" },
                { "3RT", "交流接触器" }, { "5SL", "小型断路器" } };
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TabControl tabControl2;
        private System.Windows.Forms.TabPage tabPage3;
        private Smart.CustomComponents.EnhancedDataGridView advancedDataGridView6;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button button28;
        private System.Windows.Forms.TextBox textBox1;
        private WinFormsComboBox comboBox2;
        private System.Windows.Forms.TabPage tabPage4;
        private System.Windows.Forms.SplitContainer splitContainer2;
        private Smart.CustomComponents.EnhancedDataGridView advancedDataGridView9;
        private System.Windows.Forms.SplitContainer splitContainer3;
        private Smart.CustomComponents.EnhancedDataGridView advancedDataGridView4;
        private Smart.CustomComponents.EnhancedDataGridView advancedDataGridView5;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton toolStripButton1;
        private System.Windows.Forms.ToolStripButton toolStripButton5;
        private System.Windows.Forms.ToolStripButton toolStripButton6;
        private System.Windows.Forms.ToolStripButton toolStripButton2;
        private System.Windows.Forms.ToolStripButton toolStripButton3;
        private System.Windows.Forms.ToolStripButton toolStripButton4;
        private System.Windows.Forms.ToolStripButton toolStripButton7;


        /// <summary>
        /// InitializeComponent must run first because every later step uses the designer-created
        /// controls.
        /// </summary>
        public Form3()
        {
            InitializeComponent();
            // Creating the projects database has its own try block, so a failure here is only
            // logged and the UI wiring below still runs.
            try
            {
                Log($"[Form3] _baseDir = {_baseDir}");
                Log($"[Form3] ProjectsDbPath = {GetDbFullPath(ProjectsDbPath)}");
                EnsureProjectDbExists(GetDbFullPath(ProjectsDbPath));
                Log("[Form3] 数据库创建/验证成功");
            }
            catch (Exception ex) { Log($"[Form3] 数据库创建失败: {ex.Message}"); }

            // The outer try keeps the constructor from throwing. If any step fails, though, none
            // of the event hookups after it are made.
            try
            {

            Log("[Form3.init] 开始双缓冲设置");
            EnableDoubleBuffered(advancedDataGridView6);
            EnableDoubleBuffered(advancedDataGridView9);
            EnableDoubleBuffered(advancedDataGridView4);
            EnableDoubleBuffered(advancedDataGridView5);
            Log("[Form3.init] 双缓冲完成");

            // Each grid gets its own read-only columns. These are mostly computed totals and
            // prices, plus the identifying fields on the projects grid.
            ApplyReadOnlyColumns(advancedDataGridView6,
                "项目编号", "项目名称", "客户名称", "客户地址", "联系人", "联系电话",
                "项目日期", "箱柜台数", "成本总价", "报出总价", "利润", "利润率", "备注");
            ApplyReadOnlyColumns(advancedDataGridView9,
                "序号", "箱柜数量", "单价", "总价", "成本总价", "毛利", "毛利率");
            ApplyReadOnlyColumns(advancedDataGridView4,
                "序号", "单台成本", "成本价", "单台报出", "报出价", "利润", "利润率", "毛利率");
            ApplyReadOnlyColumns(advancedDataGridView5,
                "序号", "采购单价", "采购价", "报出单价", "报出价");
            Log("[Form3.init] 只读列完成");

            toolStripButton1.Click += toolStripButton1_Click;
            toolStripButton5.Click += toolStripButton5_Click;
            toolStripButton6.Click += toolStripButton6_Click;
            // These three buttons only send a command name to AutoCAD, one each for drawing
            // numbers, cabinets and components.
            toolStripButton2.Click += (s, e) => SendCadPaCommand("CADPATU");
            toolStripButton3.Click += (s, e) => SendCadPaCommand("CADPAXH");
            toolStripButton4.Click += (s, e) => SendCadPaCommand("CADPAYJ");
                // toolStripButton7 = DS设置 按钮
                toolStripButton7.Click += (s, e) => ShowDeepSeekSettings();
            Log("[Form3.init] 工具栏事件完成");

            button28.Click += button28_Click;
            advancedDataGridView6.CellDoubleClick += advancedDataGridView6_CellDoubleClick;
            advancedDataGridView9.SelectionChanged += advancedDataGridView9_SelectionChanged;
            advancedDataGridView4.SelectionChanged += advancedDataGridView4_SelectionChanged;
            advancedDataGridView5.SelectionChanged += advancedDataGridView5_SelectionChanged;
            // Clicking a cell in any of the three detail grids goes through one shared zoom
            // handler.
            advancedDataGridView9.CellClick += Grid_CellClick_Zoom;
            advancedDataGridView4.CellClick += Grid_CellClick_Zoom;
            advancedDataGridView5.CellClick += Grid_CellClick_Zoom;
                advancedDataGridView5.CellValueChanged += Yuanjian_CellValueChanged;
            // The cabinet and drawing-number grids listen to both CurrentCellDirtyStateChanged and
            // CellValueChanged. The component grid only hooks CellValueChanged.
            advancedDataGridView4.CurrentCellDirtyStateChanged += Grid_DirtyStateChanged;
            advancedDataGridView4.CellValueChanged += Xianghao_CellValueChanged;
            advancedDataGridView9.CurrentCellDirtyStateChanged += Grid_DirtyStateChanged;
            advancedDataGridView9.CellValueChanged += Tuhao_CellValueChanged;
            advancedDataGridView5.CellEndEdit += Grid_CellEndEdit;
            advancedDataGridView4.CellEndEdit += Grid_CellEndEdit;
            advancedDataGridView9.CellEndEdit += Grid_CellEndEdit;
            // Any DataError handler stops the DataGridView from showing its default error dialog,
            // and setting Cancel keeps the rejected value from being committed.
            advancedDataGridView5.DataError += (s, e) => { e.Cancel = true; };
            advancedDataGridView4.DataError += (s, e) => { e.Cancel = true; };
            advancedDataGridView9.DataError += (s, e) => { e.Cancel = true; };
            advancedDataGridView6.DataError += (s, e) => { e.Cancel = true; };
            // The same MouseDown and Delete-key handlers are shared by the three detail grids, but
            // not by the projects grid.
            advancedDataGridView9.MouseDown += Grid_MouseDown_KeepMultiSelect;
            advancedDataGridView4.MouseDown += Grid_MouseDown_KeepMultiSelect;
            advancedDataGridView5.MouseDown += Grid_MouseDown_KeepMultiSelect;
            advancedDataGridView9.KeyDown += Grid_KeyDown_Delete;
            advancedDataGridView4.KeyDown += Grid_KeyDown_Delete;
            advancedDataGridView5.KeyDown += Grid_KeyDown_Delete;
            Log("[Form3.init] 表格事件完成");

            BuildContextMenus();
            Log("[Form3.init] 右键菜单完成");

            // Form3_Disposed is the cleanup point when the form is closed.
            this.Disposed += Form3_Disposed;

            // 数据加载推迟 — 确保所有事件在窗口显示后才ReloadProjectsFromDatabase()
            this.Load += (s, e) =>
            {
                try
                {
                    // The database check runs again here because a failure in the constructor was
                    // only logged.
                    EnsureProjectDbExists(GetDbFullPath(ProjectsDbPath));
                    ReloadProjectsFromDatabase();
                    ApplyPriceFormat(advancedDataGridView6, _项目小数位文本);
                    // The detail grids stay empty until a project is opened, which happens through
                    // a double-click on the projects grid.
                    advancedDataGridView9.DataSource = null;
                    advancedDataGridView4.DataSource = null;
                    advancedDataGridView5.DataSource = null;
                    Log("[Form3.Load] 初始化完成");
                }
                catch (Exception ex) { Log($"[Form3.Load] 初始化异常: {ex.Message}"); }

                // ObjectErased 订阅推迟到Load之后 — 确保 AutoCAD 文档已就绪
                try
                {
            // Subscribing here rather than in the constructor means the active AutoCAD document is
            // ready. If there is no active document, nothing is subscribed until a document is
            // activated.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                    {
                        // Removing the handler before adding it prevents a double subscription if
                        // Load runs more than once. The same applies to the DocumentActivated
                        // handler below.
                        doc.Database.ObjectErased -= Database_ObjectErased;
                    doc.Database.ObjectErased += Database_ObjectErased;
                    _erasedSubscribedDb = doc.Database;
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= DocumentManager_DocumentActivated;
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += DocumentManager_DocumentActivated;
                }
                }
                catch (Exception ex) { Log($"[Form3.Load] 订阅ObjectErased失败: {ex.Message}"); }
            };

            Log("[Form3.init] 构造函数全部完成 ✓");
        }
        catch (Exception ex) { Log($"[Form3.init] ⚠ 初始化异常: {ex}"); }
        }

        /// <summary>
        /// Moves the single ObjectErased subscription from the previous database to the newly
        /// activated document's database. Without this, erasures in other drawings would go
        /// unnoticed, or a handler would remain on a stale database.
        /// </summary>
        private void DocumentManager_DocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                if (_erasedSubscribedDb != null) { _erasedSubscribedDb.ObjectErased -= Database_ObjectErased; _erasedSubscribedDb = null; }
                if (e.Document != null && e.Document.Database != null)
                {
                    e.Document.Database.ObjectErased += Database_ObjectErased;
                    _erasedSubscribedDb = e.Document.Database;
                }
            }
            catch (Exception rx) { Log("[DocumentActivated] 重订阅失败: " + rx.Message); }
        }

        /// <summary>
        /// AutoCAD ObjectErased — 检测图块删除引用关系
        /// </summary>
        private void Database_ObjectErased(object sender, ObjectErasedEventArgs e)
        {
            try
            {
                // DBObjects that are not entities, and any erasure during a reload, are ignored.
                if (e == null || e.DBObject == null) return;
                if (_isReloading) return;
                var ent = e.DBObject as Entity;
                if (ent == null) return;
                // The handle is converted to a string inside the event. Only this string is
                // captured by the queued delegate, not the DBObject.
                string handle = ent.Handle.ToString();
                if (string.IsNullOrWhiteSpace(handle)) return;
                Log($"[ObjectErased] 触发! Handle={handle}");
                // BeginInvoke queues the link check on the form's UI thread and returns at once,
                // so the AutoCAD erase notification is not held up by grid and database work.
                this.BeginInvoke((Action)(() =>
                {
                    // The form may be closed between queuing and running the delegate, so a
                    // disposed form skips the check.
                    if (!this.IsDisposed)
                        CheckAndClearOwnerLinks(handle);
                }));
            }
            catch (Exception ex)
            {
                Log($"[ObjectErased] 异常: {ex.Message}");
            }
        }
    }
}
