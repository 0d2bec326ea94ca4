/*
 * Tests for SideMenuPanel: clicks on menu rows, syncing pages with menu items, and pages whose
 * keys are duplicated. ClickAt uses reflection to call Control's protected OnMouseDown with a
 * left-button press; no mouse-up follows, and the panel is never shown on a form. Each test builds
 * items or pages, calls SyncPagesWithMenuItems or ShowPage, then checks SelectedNode, ActivePage,
 * Pages and ContentPanel.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Smart.CustomComponents;
using Xunit;

namespace Smart.CustomComponents.Tests
{
    public class SideMenuPanelTests
    {
        private static void ClickAt(SideMenuPanel panel, int x, int y)
        {
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(panel, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        [Fact]
        public void ClickOnItemSelectsItExpandsItAndShowsItsPage()
        {
            using (var panel = new SideMenuPanel { Size = new Size(400, 300) })
            {
                var settings = new SideMenuItem { Text = "设置" };
                settings.Children.Add(new SideMenuItem { Text = "常规" });
                panel.MenuItems.Add(new SideMenuItem { Text = "首页" });
                panel.MenuItems.Add(settings);
                // Syncing before the clicks gives every item a page, so selecting an item can make
                // its page active.
                panel.SyncPagesWithMenuItems();
                var raised = new List<SideMenuItem>();
                panel.SelectedNodeChanged += (s, e) => raised.Add(e.Node);

                ClickAt(panel, 20, 48);   // second row: 设置
                Assert.Equal(new[] { settings }, raised);
                Assert.Same(settings, panel.SelectedNode);
                Assert.True(settings.IsExpanded);
                Assert.Equal("设置", panel.ActivePage.MenuKey);
                // Only the active page is visible; the pages of all other items stay hidden.
                Assert.Equal(new[] { "设置" }, panel.Pages.Where(p => p.Visible).Select(p => p.MenuKey));

                // Expanding 设置 put its child in the third row, so y 80 now hits 常规.
                ClickAt(panel, 20, 80);   // third row, now the child 常规
                Assert.Equal("常规", raised.Last().Text);
                Assert.Equal("常规", panel.ActivePage.MenuKey);

                ClickAt(panel, 20, 48);   // collapses 设置: its child row goes
                ClickAt(panel, 20, 80);
                Assert.False(settings.IsExpanded);
                // The two clicks above add exactly one event, taking the count from 2 to 3.
                Assert.Equal(3, raised.Count);
                // At x 200 the click is beside the menu rows, so it selects nothing and raises no
                // event.
                ClickAt(panel, 200, 16);  // content area, not the menu strip
                Assert.Equal(3, raised.Count);
            }
        }

        [Fact]
        public void SyncKeepsOnePagePerItemInTheContentPanel()
        {
            using (var panel = new SideMenuPanel())
            {
                var tools = new SideMenuItem { Text = "工具" };
                tools.Children.Add(new SideMenuItem { Text = "Export" });
                panel.MenuItems.Add(new SideMenuItem { Text = "首页" });
                panel.MenuItems.Add(tools);
                panel.Pages.Add(new SideMenuPage { MenuKey = "export" });
                panel.Pages.Add(new SideMenuPage { MenuKey = "旧页" });

                // The existing page "export" stays and serves the child Export despite the case
                // difference, "旧页" has no item and is dropped, and new pages for 首页 and 工具 follow
                // it in that order.
                panel.SyncPagesWithMenuItems();
                Assert.Equal(new[] { "export", "首页", "工具" }, panel.Pages.Select(p => p.MenuKey));
                // Each page must sit in ContentPanel, and the control count shows that the dropped
                // page left it.
                Assert.All(panel.Pages, p => Assert.Same(panel.ContentPanel, p.Parent));
                Assert.Equal(3, panel.ContentPanel.Controls.Count);

                panel.MenuItems.Remove(tools);
                // Removing 工具 drops the page for its child as well, leaving one page.
                panel.SyncPagesWithMenuItems();
                Assert.Equal(new[] { "首页" }, panel.Pages.Select(p => p.MenuKey));
                Assert.Single(panel.ContentPanel.Controls.Cast<Control>());
            }
        }

        [Fact]
        public void PageWithDuplicateMenuKeyReplacesTheActiveOldPage()
        {
            using (var panel = new SideMenuPanel())
            {
                var oldPage = new SideMenuPage { MenuKey = "首页" };
                panel.Pages.Add(oldPage);
                panel.ShowPage("首页");
                Assert.Same(oldPage, panel.ActivePage);

                var newPage = new SideMenuPage { MenuKey = "首页" };
                // Adding a second page with the key 首页 replaces the first, which is removed from
                // Pages and from its parent.
                panel.Pages.Add(newPage);
                Assert.Equal(new[] { newPage }, panel.Pages);
                Assert.Null(oldPage.Parent);
                // The replaced page was the active one, so the new page becomes active and visible
                // in its place.
                Assert.Same(newPage, panel.ActivePage);
                Assert.True(newPage.Visible);

                // A null key clears the active page and hides the one shown before.
                panel.ShowPage(null);
                Assert.Null(panel.ActivePage);
                Assert.False(newPage.Visible);
            }
        }
    }
}
