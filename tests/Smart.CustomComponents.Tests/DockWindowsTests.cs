/*
 * Tests the docking-window support. DockLayoutXmlBuilder builds layout XML from DockWindowItems
 * and parses it back into PersistString and DockState pairs. DockWindowStore saves and loads items
 * in a sidecar file, and DockState has a type converter that shows Chinese names. The tests also
 * drive the editor dialog: importing a layout, and the designer editor's change notifications.
 * File-based tests write into their own temporary folders.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Smart.CustomComponents.DockWindows;
using WeifenLuo.WinFormsUI.Docking;
using Xunit;

public class DockWindowsTests
{
    private static DockWindowItem Item(string className, DockState state, string persist = null)
    {
        // The title is derived from the class name. When persist is not given, PersistString keeps
        // its default, which the round trip shows equals the class name.
        var item = new DockWindowItem { ClassName = className, Title = className + "标题", DockState = state };
        if (persist != null) item.PersistString = persist;
        return item;
    }

    private static string TempFile(string name)
    {
        // A new GUID folder per call keeps tests from seeing each other's files; the folders are
        // left in place.
        string dir = Path.Combine(Path.GetTempPath(), "scc-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }

    [Fact]
    public void LayoutBuildThenParseGivesBackEachPersistStringAndDockState()
    {
        string xml = DockLayoutXmlBuilder.Build(new[]
        {
            Item("Tree", DockState.DockLeft),
            Item("Props", DockState.DockRight, "属性窗口"),
            Item("Output", DockState.DockBottom),
            Item("Editor", DockState.Document)
        });

        var parsed = DockLayoutXmlBuilder.Parse(xml);

        // Keys come back in item order, and items with no PersistString given show up under their
        // class name.
        Assert.Equal(new[] { "Tree", "属性窗口", "Output", "Editor" }, parsed.Select(p => p.Key));
        Assert.Equal(new[] { DockState.DockLeft, DockState.DockRight, DockState.DockBottom, DockState.Document }, parsed.Select(p => p.Value).ToArray());
    }

    [Fact]
    public void LayoutRulesFoldAutoHideDropFloatingEscapeKeysAndIgnoreBadXml()
    {
        // An auto-hide state, a floating window, a hidden window and a null entry, plus a key
        // holding &, quotes and angle brackets to test escaping.
        string xml = DockLayoutXmlBuilder.Build(new[]
        {
            Item("A", DockState.DockLeftAutoHide, "a&b \"<c>\""),
            Item("F", DockState.Float),
            Item("H", DockState.Hidden),
            null
        });

        // Only the auto-hide window survives, folded into its docked side; Float, Hidden and null
        // add no pane.
        var parsed = Assert.Single(DockLayoutXmlBuilder.Parse(xml));
        Assert.Equal("a&b \"<c>\"", parsed.Key);
        Assert.Equal(DockState.DockLeft, parsed.Value);

        // Truncated XML and an empty string give an empty result instead of an exception.
        Assert.Empty(DockLayoutXmlBuilder.Parse("<DockPanel><Contents>"));
        Assert.Empty(DockLayoutXmlBuilder.Parse(""));
        // A pane with an unknown state or a RefID that names no Content adds nothing.
        Assert.Empty(DockLayoutXmlBuilder.Parse(
            "<DockPanel><Contents><Content ID=\"0\" PersistString=\"X\" /></Contents><Panes>" +
            "<Pane DockState=\"Nowhere\"><Contents><Content RefID=\"0\" /></Contents></Pane>" +
            "<Pane DockState=\"DockTop\"><Contents><Content RefID=\"7\" /></Contents></Pane></Panes></DockPanel>"));
    }

    [Fact]
    public void LayoutNumbersTheContentsOfAPaneFromZero()
    {
        string xml = DockLayoutXmlBuilder.Build(new[] { Item("A", DockState.DockLeft), Item("B", DockState.DockLeft) });

        // Content IDs restart at 0 in each pane, so two windows in one pane get "0" and "1".
        var pane = XDocument.Parse(xml).Root.Element("Panes").Element("Pane");
        Assert.Equal(new[] { "0", "1" }, pane.Element("Contents").Elements("Content").Select(c => (string)c.Attribute("ID")));
    }

    [Fact]
    public void StoreSaveThenLoadKeepsEveryItem()
    {
        // The store file is the sidecar path derived from a main XML file's path.
        string path = DockWindowStore.SidecarPathFor(TempFile("Main.xml"));
        var saved = Item("ToolWindow", DockState.DockTop, "OldKey");
        saved.DefaultHeight = 240;
        saved.FixedPosition = true;
        saved.ShowCloseButton = false;
        // The "]]>" would end a CDATA section, so equality after loading shows this text survives
        // the round trip intact.
        saved.ContentXml = "<Form><Text>内容]]></Text></Form>";
        saved.SourceFile = "a.xml";

        // The null entry is skipped, so exactly one item comes back.
        DockWindowStore.Save(path, new[] { saved, null });
        var loaded = Assert.Single(DockWindowStore.Load(path));

        Assert.Equal("ToolWindow", loaded.ClassName);
        Assert.Equal("ToolWindow标题", loaded.Title);
        Assert.Equal("OldKey", loaded.PersistString);
        Assert.Equal(DockState.DockTop, loaded.DockState);
        Assert.Equal(240, loaded.DefaultHeight);
        Assert.True(loaded.FixedPosition);
        Assert.False(loaded.ShowCloseButton);
        Assert.Equal(saved.ContentXml, loaded.ContentXml);
        Assert.Equal("a.xml", loaded.SourceFile);
    }

    [Fact]
    public void StoreLoadOfMissingOrBrokenFileIsEmptyAndUnknownStateFallsBackToLeft()
    {
        string path = TempFile("x.dock.xml");
        // A file that does not exist loads as an empty list.
        Assert.Empty(DockWindowStore.Load(path));

        File.WriteAllText(path, "<DockWindows><Item>");
        Assert.Empty(DockWindowStore.Load(path));

        // An item with only a ClassName and an unknown DockState still loads, placed on the left.
        File.WriteAllText(path, "<DockWindows><Item><ClassName>W</ClassName><DockState>Sideways</DockState></Item></DockWindows>");
        Assert.Equal(DockState.DockLeft, Assert.Single(DockWindowStore.Load(path)).DockState);
    }

    [Fact]
    public void DockStateConverterShowsAndAcceptsTheChineseNames()
    {
        // Takes the converter from the property descriptor, the same way a property grid gets it.
        TypeConverter converter = TypeDescriptor.GetProperties(typeof(DockWindowItem))["DockState"].Converter;

        Assert.Equal("左(自动隐藏)", converter.ConvertToString(DockState.DockLeftAutoHide));
        Assert.Equal("文档", converter.ConvertToString(DockState.Document));
        Assert.Equal(DockState.DockBottom, converter.ConvertFromString("下"));
        Assert.Equal(DockState.DockRightAutoHide, converter.ConvertFromString("右(自动隐藏)"));
    }

    [Fact]
    public void DockStateConverterStillTakesEnumNamesAndRejectsUnknownText()
    {
        TypeConverter converter = TypeDescriptor.GetProperties(typeof(DockWindowItem))["DockState"].Converter;

        Assert.Equal(DockState.Float, converter.ConvertFromString("Float"));
        // ThrowsAny also accepts exceptions derived from FormatException.
        Assert.ThrowsAny<FormatException>(() => converter.ConvertFromString("中间"));
    }

    [Fact]
    public void EditorImportOfTheSameLayoutTwiceAddsItsWindowsOnce()
    {
        string layout = TempFile("layout.xml");
        // The first window's key has a digit, a hyphen and a space, which the class name built
        // from it does not keep.
        File.WriteAllText(layout, DockLayoutXmlBuilder.Build(new[] { Item("x", DockState.DockLeft, "1-工具 窗口"), Item("y", DockState.DockBottom, "Output") }));
        var surface = new DockSurface();

        using (var dlg = new DockWindowsEditorDialog(surface, surface.DockWindows))
        using (MonoDialogs.Answer(layout))
        {
            dlg.Show();
            // Importing the same file twice must leave one window for each layout entry.
            Button import = MonoDialogs.FindButton(dlg, "导入布局…");
            import.PerformClick();
            import.PerformClick();
        }

        Assert.Equal(new[] { "1-工具 窗口", "Output" }, surface.DockWindows.Select(i => i.PersistString));
        // "1-工具 窗口" has become "W1工具窗口", with the hyphen and space gone and a W in front, while
        // "Output" stays as it is.
        Assert.Equal(new[] { "W1工具窗口", "Output" }, surface.DockWindows.Select(i => i.ClassName));
        Assert.Equal(new[] { DockState.DockLeft, DockState.DockBottom }, surface.DockWindows.Select(i => i.DockState).ToArray());
    }

    /// <summary>A designer's change service that notes how many windows the surface held when Changing came.</summary>
    private class ChangeRecorder : ITypeDescriptorContext, IComponentChangeService
    {
        public int CountAtChanging = -1, CountAtChanged = -1;
        public object Instance { get; set; }
        public IContainer Container => null;
        public PropertyDescriptor PropertyDescriptor => null;
        public bool OnComponentChanging() => true;
        public void OnComponentChanged() { }
        public object GetService(Type t) => t == typeof(IComponentChangeService) ? this : null;
        public void OnComponentChanging(object component, MemberDescriptor member) => CountAtChanging = ((DockSurface)component).DockWindows.Count;
        public void OnComponentChanged(object component, MemberDescriptor member, object oldValue, object newValue) => CountAtChanged = ((DockSurface)component).DockWindows.Count;
#pragma warning disable 67
        public event ComponentEventHandler ComponentAdded, ComponentAdding, ComponentRemoved, ComponentRemoving;
        public event ComponentChangedEventHandler ComponentChanged;
        public event ComponentChangingEventHandler ComponentChanging;
        public event ComponentRenameEventHandler ComponentRename;
#pragma warning restore 67
    }

    [Fact]
    public void DesignerEditorRaisesChangingBeforeTheDialogAddsAWindow()
    {
        var surface = new DockSurface();
        var context = new ChangeRecorder { Instance = surface };
        // Adds one window in the modal dialog, then closes it with 确定.
        using (var timer = new Timer { Interval = 100 })
        {
            // The timer ticks while EditValue's modal dialog pumps messages. Taking ToList first
            // matters because clicking 确定 closes the form and so changes OpenForms.
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.OfType<DockWindowsEditorDialog>().ToList())
                {
                    MonoDialogs.FindButton(f, "添加").PerformClick();
                    MonoDialogs.FindButton(f, "确定").PerformClick();
                }
            };
            timer.Start();
            new DockWindowsEditor().EditValue(context, context, surface.DockWindows);
        }

        // Changing saw 0 windows and Changed saw 1, so Changing was raised before the dialog's
        // added window reached the surface.
        Assert.Equal(0, context.CountAtChanging);
        Assert.Equal(1, context.CountAtChanged);
    }
}
