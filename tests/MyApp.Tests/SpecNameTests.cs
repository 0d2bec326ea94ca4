/*
 * Tests how Form3 names the part specs it reads from a drawing, and also tests its matching
 * helpers called through reflection. The job tests open a drawing through CadSession, pick texts
 * and then read the 元件 grid. They compare the request counter of a local chat server, started by
 * the AiStandIn fixture, before and after the run, which shows whether the AI service was asked at
 * all. UseAi writes the deepseek.json the form reads and clears the form's cached _dsConfig, so
 * the next lookup reads the new file. The fixture keeps a copy of the spec library and writes it
 * back when the class is done, because naming can add learned rows to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MyApp;
using Xunit;

/// <summary>
/// Starts the AI service stand-in (stubs/DeepSeek) on a free loopback port for the spec-name tests,
/// and afterwards puts the plug-in folder's spec library and AI files back as they were.
/// </summary>
public sealed class AiStandIn : IDisposable
{
    /// <summary>
    /// CodeBase is a URI, and LocalPath turns it into the folder Form3's assembly was loaded from,
    /// where the library and the AI files live.
    /// </summary>
    public static readonly string Dir = Path.GetDirectoryName(new Uri(typeof(Form3).Assembly.CodeBase).LocalPath);
    /// <summary>
    /// Single() throws unless exactly one file matches the pattern, so the fixture fails at once if
    /// that folder holds no library or more than one.
    /// </summary>
    public static readonly string Library = Directory.GetFiles(Dir, "用户库*.csv").Single();
    public readonly int Port;
    private readonly Process _server;
    /// <summary>
    /// The field initializer runs before the constructor body, so these bytes are the library as it
    /// was before any test could append to it.
    /// </summary>
    private readonly byte[] _library = File.ReadAllBytes(Library);

    public AiStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(AiStandIn).Assembly.CodeBase).LocalPath), "DeepSeek.StandIn.exe");
        _server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Port) { UseShellExecute = false, RedirectStandardOutput = true });
        _server.BeginOutputReadLine();
        // Polls /count every 100 ms for at most about 10 s until the server answers; if it never
        // does, construction still goes on and Count keeps returning -1.
        for (int i = 0; i < 100 && Count() < 0; i++) Thread.Sleep(100);
        // Removes any saved settings and cached answers, so every test starts with no AI
        // configuration until UseAi writes one.
        DeleteAiFiles();
    }

    /// <summary>Chat requests the stand-in has answered, or -1 when it does not answer.</summary>
    public int Count()
    {
        // Proxy = null sends the loopback request directly; a refused connection surfaces as
        // WebException and becomes -1.
        try { using (var web = new WebClient { Proxy = null }) return int.Parse(web.DownloadString("http://127.0.0.1:" + Port + "/count")); }
        catch (WebException) { return -1; }
    }

    private static void DeleteAiFiles()
    {
        File.Delete(Path.Combine(Dir, "deepseek.json"));
        File.Delete(Path.Combine(Dir, "deepseek_cache.json"));
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited, and that case
        // is ignored here.
        try { _server.Kill(); } catch (InvalidOperationException) { }
        File.WriteAllBytes(Library, _library);
        DeleteAiFiles();
        // Clearing _dsConfig stops a form that is still open from keeping the settings of the
        // deleted file.
        if (CadSession.Form != null) SpecNameTests.Set(CadSession.Form, "_dsConfig", null);
    }
}

/// <summary>
/// xUnit builds one AiStandIn for the whole class and disposes it after the last test, so all tests
/// share one server, port and counter.
/// </summary>
public class SpecNameTests : IClassFixture<AiStandIn>
{
    /// <summary>
    /// Covers private and public, static and instance members, so the helpers below can reach
    /// Form3's internals whatever their access.
    /// </summary>
    private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
    private readonly AiStandIn _ai;

    public SpecNameTests(AiStandIn ai) { _ai = ai; }

    private static object Call(object target, string method, params object[] args)
    {
        // Looks the method up by name alone; a null target calls a static method.
        return typeof(Form3).GetMethod(method, Any).Invoke(target, args);
    }

    private static object Get(object target, string field) { return typeof(Form3).GetField(field, Any).GetValue(target); }

    internal static void Set(object target, string field, object value) { typeof(Form3).GetField(field, Any).SetValue(target, value); }

    private static string Cell(DataGridViewRow row, string column) { return (string)Call(null, "GetCellValueAsString", row, column); }

    private static string Match(string spec) { return (string)Call(null, "MatchSpecName", spec); }

    /// <summary>Writes deepseek.json pointing at the stand-in; an open window reads it again, as on its next start.</summary>
    private void UseAi(bool enabled, string key)
    {
        // The JSON is built by concatenation with the key inserted as given; BaseUrl always points
        // at the fixture's loopback port.
        File.WriteAllText(Path.Combine(AiStandIn.Dir, "deepseek.json"),
            "{\"ApiKey\": \"" + key + "\", \"BaseUrl\": \"http://127.0.0.1:" + _ai.Port + "\", \"Enabled\": " + (enabled ? "true" : "false") + "}");
        if (CadSession.Form != null) Set(CadSession.Form, "_dsConfig", null);
    }

    /// <summary>
    /// Opens a drawing holding 图号 DQ-101 (handle 30), 箱号 1AA1 (31) and the spec texts (32, 33, ...),
    /// enters a new project, picks that 图号 and 箱号, then runs the steps; a message box is closed.
    /// </summary>
    private static void RunInBox(string[] specs, params Action[] steps)
    {
        // Each text becomes one TAB-separated TEXT record whose handle is 0x30 plus its index, in
        // hex. The y value drops by 10 per text: DQ-101 is "30" at 300, 1AA1 is "31" at 290, and
        // the first spec is "32" at 280.
        CadSession.OpenDrawing(new[] { "DQ-101", "1AA1" }.Concat(specs)
            .Select((t, i) => "TEXT\t" + (0x30 + i).ToString("X") + "\t0\t60\t" + (300 - 10 * i) + "\t3\t" + t).ToArray());
        // The project name carries DateTime.Now.Ticks, so each run enters a fresh project. The
        // first two steps pick the 图号 with CADPATU and the 箱号 with CADPAXH, and the caller's steps
        // are appended after them in order.
        using (CadSession.AnswerDialogs(new List<string>()))
            CadSession.Run(new Action[]
            {
                () => { CadSession.EnterProject("T6" + DateTime.Now.Ticks); CadSession.Select("30"); CadSession.Send("CADPATU "); },
                () => { CadSession.Select("31"); CadSession.Send("CADPAXH "); }
            }.Concat(steps).ToArray());
    }

    /// <summary>Picks the n-th spec text of the drawing on its own with CADPAYJ.</summary>
    private static void Pick(int n)
    {
        // Spec n has handle 0x32 + n; for example n = 1 gives "33", the second spec text.
        CadSession.Select((0x32 + n).ToString("X"));
        CadSession.Send("CADPAYJ ");
    }

    /// <summary>元件名称 of every row of the 元件 grid holding this spec.</summary>
    private static string[] Names(string spec)
    {
        var grid = (DataGridView)Get(CadSession.Form, "advancedDataGridView5");
        // Rows match only when 规格 equals the spec exactly. Names come back in grid order, one per
        // matching row, so a spec picked twice yields two names, and one never picked yields an
        // empty array.
        return grid.Rows.Cast<DataGridViewRow>().Where(r => Cell(r, "规格") == spec).Select(r => Cell(r, "元件名称")).ToArray();
    }

    private static void WaitFor(Func<bool> done)
    {
        // Waits at most about 10 s and returns quietly on timeout, leaving the asserts that follow
        // to report the failure.
        for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
    }

    private static void WhenShown(Func<Form, bool> match, Action<Form> act)
    {
        // A WinForms timer ticks on the UI thread, so it still fires while a modal dialog runs its
        // own message loop.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            Form form = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(match);
            if (form == null) return;
            // The timer stops before act runs, so a dialog opened inside act cannot cause a second
            // match on the same timer.
            timer.Stop();
            timer.Dispose();
            // The form is closed even if act throws, so a modal dialog cannot leave the test
            // waiting.
            try { act(form); } finally { form.Close(); }
        };
        timer.Start();
    }

    // ==================== the jobs ====================

    [Fact]
    public void LibrarySpecsAreNamedAtOnceWithoutTheService()
    {
        // The AI is on and has a key, so any request would show up in the counter; an unchanged
        // count proves that library specs need no request.
        UseAi(true, "k");
        int before = _ai.Count();
        string[] names = null;
        RunInBox(new[] { "NXB-63 C16", "CJX2-1810" },
            () => Pick(0), () => Pick(1), () => names = Names("NXB-63 C16").Concat(Names("CJX2-1810")).ToArray());

        Assert.Equal(new[] { "小型断路器", "交流接触器" }, names);
        Assert.Equal(before, _ai.Count());
    }

    [Fact]
    public void PrefixRowsAndGbClassCodesNameSpecsOutsideTheLibrary()
    {
        // None of these specs is in the library; they must be named from prefix rows and GB class
        // codes without raising the counter.
        UseAi(true, "k");
        int before = _ai.Count();
        string[] names = null;
        RunInBox(new[] { "NXC-25", "JR36-20", "LA38-11" },
            () => Pick(0), () => Pick(1), () => Pick(2),
            () => names = Names("NXC-25").Concat(Names("JR36-20")).Concat(Names("LA38-11")).ToArray());

        Assert.Equal(new[] { "交流接触器", "热过载继电器", "按钮" }, names);
        Assert.Equal(before, _ai.Count());
    }

    [Fact]
    public void UnknownSpecsAreNamedByTheServiceOnceThenFromTheCache()
    {
        UseAi(true, "k");
        string cacheFile = Path.Combine(AiStandIn.Dir, "deepseek_cache.json");
        int before = _ai.Count(), afterFirst = -1, afterSecond = -1;
        string[] names = null, again = null;
        // CJT1-20 appears twice; the second pick must be answered from the cache written after the
        // first round.
        RunInBox(new[] { "CJT1-20", "JRS1-25", "CJT1-20" },
            () => Pick(0), () => Pick(1),
            () => WaitFor(() => File.Exists(cacheFile) && File.ReadAllText(cacheFile).Contains("JRS1-25")),
            () => { },
            () => { names = Names("CJT1-20").Concat(Names("JRS1-25")).ToArray(); afterFirst = _ai.Count(); Pick(2); },
            () => { },
            () => { again = Names("CJT1-20"); afterSecond = _ai.Count(); });

        Assert.Equal(new[] { "交流接触器", "热过载继电器" }, names);
        Assert.True(afterFirst > before);
        Assert.Equal(new[] { "交流接触器", "交流接触器" }, again);
        Assert.Equal(afterFirst, afterSecond);
        // The cache stores each answer as a "spec": "name" pair.
        Assert.Contains("\"CJT1-20\": \"交流接触器\"", File.ReadAllText(cacheFile));
        string[] library = File.ReadAllLines(AiStandIn.Library);
        // Single also shows that naming CJT1-20 a second time did not add another library row.
        Assert.Single(library, l => l.StartsWith("交流接触器,CJT1-20,"));
        Assert.Single(library, l => l.StartsWith("热过载继电器,JRS1-25,"));
    }

    [Fact]
    public void WithTheAiOffOrWithoutAKeyNothingIsSent()
    {
        // The first pick runs with the AI switched off; the second runs with the AI switched on
        // but an empty key.
        UseAi(false, "k");
        int before = _ai.Count();
        string[] names = null;
        RunInBox(new[] { "CJT1-40", "JRS1-36" },
            () => Pick(0),
            () => { UseAi(true, ""); Pick(1); },
            () => { },
            () => names = Names("CJT1-40").Concat(Names("JRS1-36")).ToArray());

        // Both specs stay unnamed, shown as empty strings, and the counter does not move.
        Assert.Equal(new[] { "", "" }, names);
        Assert.Equal(before, _ai.Count());
    }

    [Fact]
    public void SettingsDialogSavesItsValuesClearsTheCacheAndShowsThemAgain()
    {
        string cacheFile = Path.Combine(AiStandIn.Dir, "deepseek_cache.json");
        string key = null, model = null;
        bool enabled = false;
        CadSession.Run(() =>
        {
            // Writes a disabled configuration that still has the loopback BaseUrl; the save must
            // keep that URL.
            UseAi(false, "");
            // Seeds the cache so that clearing it can be seen as the file disappearing.
            File.WriteAllText(cacheFile, "{\n  \"DZX-1\": \"塑壳断路器\"\n}", Encoding.UTF8);
            var settings = (ToolStripButton)Get(CadSession.Form, "toolStripButton7");
            // The watcher is armed before the click, so it is already ticking when the settings
            // dialog opens.
            WhenShown(d => d.Text == "DeepSeek AI 匹配设置", d =>
            {
                d.Controls.OfType<TextBox>().Single().Text = "sk-six";
                d.Controls.OfType<ComboBox>().Single().SelectedItem = "deepseek-v4-pro";
                d.Controls.OfType<CheckBox>().Single(c => c.Text.StartsWith("启用")).Checked = true;
                // Armed inside the first dialog, before 清空AI缓存 is clicked, so it closes the
                // message box that click brings up.
                WhenShown(m => m.GetType().Name == "MessageBoxForm", m => { });
                d.Controls.OfType<Button>().Single(b => b.Text == "清空AI缓存").PerformClick();
                d.Controls.OfType<Button>().Single(b => b.Text == "保存").PerformClick();
            });
            settings.PerformClick();
            // Drops the form's loaded settings, so the second opening of the dialog shows what was
            // saved to the file.
            Set(CadSession.Form, "_dsConfig", null);
            WhenShown(d => d.Text == "DeepSeek AI 匹配设置", d =>
            {
                key = d.Controls.OfType<TextBox>().Single().Text;
                model = (string)d.Controls.OfType<ComboBox>().Single().SelectedItem;
                enabled = d.Controls.OfType<CheckBox>().Single(c => c.Text.StartsWith("启用")).Checked;
            });
            settings.PerformClick();
        }, () => { }, () => { }, () => { });

        string json = File.ReadAllText(Path.Combine(AiStandIn.Dir, "deepseek.json"));
        Assert.Contains("\"BaseUrl\": \"http://127.0.0.1:" + _ai.Port + "\"", json);
        Assert.Equal(new object[] { "sk-six", "deepseek-v4-pro", true }, new object[] { key, model, enabled });
        Assert.False(File.Exists(cacheFile));
    }

    // ==================== the matching rules ====================

    [Theory]
    [InlineData("nxb-63 c16", "NXB63C16")]
    [InlineData("ＮＸＢ－６３　Ｃ１６", "NXB63C16")]
    [InlineData("NXM-125S/3300 (100A)", "NXM125S3300100A")]
    [InlineData("CJX2·1810\t220V", "CJX21810220V")]
    public void NormalizeSpecDropsSpacesSeparatorsWidthAndCase(string spec, string normal)
    {
        Assert.Equal(normal, Call(null, "NormalizeSpec", spec));
    }

    [Fact]
    public void NumbersAreDigitRunsAndCompatibleAsAnOrderedSubsequence()
    {
        // Numbers are the maximal digit runs in order: "VIGI63H/4300A/4P" gives 63, 4300 and 4,
        // and full-width digits come back as ASCII.
        Assert.Equal(new[] { "63", "4300", "4" }, Call(null, "ExtractNumbers", "VIGI63H/4300A/4P"));
        Assert.Equal(new[] { "2", "1810" }, Call(null, "ExtractNumbers", "ＣＪＸ２－１８１０"));
        Func<string[], string[], bool> compatible = (a, b) => (bool)Call(null, "NumbersCompatible", a, b);
        // {63, 4} is found in order inside {63, 4300, 4}. {4, 63} fails on order, {63, 25} fails
        // because 25 is absent, and two empty lists agree.
        Assert.True(compatible(new[] { "63", "4" }, new[] { "63", "4300", "4" }));
        Assert.False(compatible(new[] { "4", "63" }, new[] { "63", "4300", "4" }));
        Assert.False(compatible(new[] { "63", "25" }, new[] { "63", "16" }));
        Assert.True(compatible(new string[0], new string[0]));
        Func<string[], string[], bool> equalEx = (a, b) => (bool)Call(null, "NumbersEqualEx", a, b);
        // "1604" matches "160" followed by "4", and the repeated 160 in the first list still
        // matches {3, 160}.
        Assert.True(equalEx(new[] { "1604" }, new[] { "160", "4" }));
        Assert.True(equalEx(new[] { "3", "160", "160" }, new[] { "3", "160" }));
        Assert.False(equalEx(new[] { "11" }, new[] { "0" }));
    }

    [Theory]
    [InlineData("C65N 16A", "CN")]
    [InlineData("NXB-63 C16", "NXBC")]
    [InlineData("NXM-125S/3300 100A", "NXMS")]
    [InlineData("DZ47-63 16AB", "DZAB")]
    public void SkeletonKeepsCapitalLettersAndStopsAtATrailingUnit(string spec, string skeleton)
    {
        // "C65N 16A" gives "CN": the A after 16 is a trailing unit and is left out. In "DZ47-63
        // 16AB", "AB" is kept.
        Assert.Equal(skeleton, Call(null, "ExtractSkeleton", spec));
    }

    [Theory]
    [InlineData("2xNSX100", "NSX100")]
    [InlineData("3×CJX2-1810", "CJX2-1810")]
    [InlineData("2x100", "2x100")]
    [InlineData("NXB-63 C16", "NXB-63 C16")]
    public void CleanLeadingNoiseDropsACountBeforeAModel(string spec, string cleaned)
    {
        // A count such as "2x" or "3×" is removed only when a model follows it; "2x100" has only
        // digits after the x and stays whole.
        Assert.Equal(cleaned, Call(null, "CleanLeadingNoise", spec));
    }

    [Theory]
    [InlineData("NXB-63  c16", "小型断路器")]
    [InlineData("2xCJX2-1810", "交流接触器")]
    [InlineData("CJX2-1810 220V", "交流接触器")]
    [InlineData("NXM 125S 100A", "塑壳断路器")]
    [InlineData("NM1-125S/3300", "塑壳断路器")]
    [InlineData("JR36-20", "热过载继电器")]
    [InlineData("CW1-2000/3P", "万能式断路器")]
    [InlineData("NXB-63 C25", null)]
    [InlineData("NXBLE-32 C25 30mA", null)]
    [InlineData("ABC-100", null)]
    public void MatchSpecNameNamesNearMissesOnlyWhenTheirNumbersAgree(string spec, string name)
    {
        // "NXB-63 C25" stays unnamed although "NXB-63 C16" is named, because 25 is not among the
        // numbers 63 and 16.
        Assert.Equal(name, Match(spec));
    }

    [Fact]
    public void PrefixRulesComeFromTheLibraryElseFromTheBuiltInTable()
    {
        Func<string, string> byPrefix = s => (string)Call(null, "MatchByPrefixRule", s);
        Func<string, string> byGb = s => (string)Call(null, "MatchByGbCode", s);
        // Loads the library so that its prefix rows apply first.
        Call(null, "EnsureUserLibCsvLoaded");
        Assert.Equal("塑壳断路器", byPrefix("NM1-125"));
        Assert.Null(byPrefix("NSXM-160"));
        // An empty rule list puts the built-in table in effect, and that table names NSXM and LC1D
        // specs.
        Set(null, "_prefixRules", new List<string[]>());
        try
        {
            Assert.Equal("塑壳断路器", byPrefix("NSXM-160"));
            Assert.Equal("交流接触器", byPrefix("LC1D09"));
        }
        finally { Set(null, "_specLibCsvPath", null); Call(null, "EnsureUserLibCsvLoaded"); }
        // The lowercase "dz47-63" still finds its class code.
        Assert.Equal("塑壳断路器", byGb("dz47-63"));
        Assert.Equal("隔离开关", byGb("HR6-160"));
        Assert.Null(byGb("NSXM-100F"));
    }
}
