/*
 * Tests that a RibbonStrip raises ButtonClick with the tab, group and button under the pointer,
 * and that it raises nothing when the press and release fall on different spots or the button is
 * disabled. ClickableRibbon calls the protected mouse handlers directly, and ShowAndRecord shows
 * the strip on a form, paints it, then collects every ButtonClick that follows.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Smart.CustomComponents;
using Xunit;

public class RibbonStripTests
{
    /// <summary>Lets a test press and release the mouse at a point, as a user's click does.</summary>
    private class ClickableRibbon : RibbonStrip
    {
        public void Click(Point down, Point up)
        {
            // A click is a press then a release; the tests vary the release point to tell a click
            // from a drag off the button.
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, down.X, down.Y, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, up.X, up.Y, 0));
        }
    }

    // With one large button per group, the first group's button spans x 8..66 below the tab bar.
    private static readonly Point OnFirstButton = new Point(20, 70);

    private static List<RibbonButtonEventArgs> ShowAndRecord(ClickableRibbon strip, Form form)
    {
        form.Controls.Add(strip);
        form.Show();
        // Refresh paints at once, so the strip is drawn before any click is simulated.
        strip.Refresh();
        var clicks = new List<RibbonButtonEventArgs>();
        // The handler is attached after showing, so only the simulated clicks are recorded.
        strip.ButtonClick += (s, e) => clicks.Add(e);
        return clicks;
    }

    private static RibbonTab TabWith(string tabText, string groupText, RibbonButton button)
    {
        var tab = new RibbonTab { Text = tabText };
        var group = new RibbonGroup { Text = groupText };
        group.Buttons.Add(button);
        tab.Groups.Add(group);
        return tab;
    }

    [Fact]
    public void ClickOnButtonRaisesButtonClickWithItsTabGroupAndButton()
    {
        using (var form = new Form { Size = new Size(700, 250) })
        {
            var strip = new ClickableRibbon();
            var paste = new RibbonButton { Name = "btnPaste", Text = "粘贴", SizeStyle = RibbonButtonSize.Large };
            strip.Tabs.Add(TabWith("开始", "剪贴板", paste));
            var clicks = ShowAndRecord(strip, form);

            strip.Click(OnFirstButton, OnFirstButton);

            // Assert.Single fails on zero or several events, so one press and release must raise
            // exactly one click.
            var e = Assert.Single(clicks);
            Assert.Equal("开始", e.Tab.Text);
            Assert.Equal("剪贴板", e.Group.Text);
            Assert.Same(paste, e.Button);
        }
    }

    [Fact]
    public void ReleaseOffTheButtonOrClickOnDisabledButtonRaisesNothing()
    {
        using (var form = new Form { Size = new Size(700, 250) })
        {
            var strip = new ClickableRibbon();
            var button = new RibbonButton { Text = "加粗", SizeStyle = RibbonButtonSize.Large };
            strip.Tabs.Add(TabWith("开始", "字体", button));
            var clicks = ShowAndRecord(strip, form);

            // The release at x 600 lies outside the button's span of 8 to 66, so this press and
            // release is not a click.
            strip.Click(OnFirstButton, new Point(600, 70));
            button.Enabled = false;
            // The strip is repainted after disabling, so the next click meets the disabled button
            // as painted.
            strip.Refresh();
            strip.Click(OnFirstButton, OnFirstButton);

            Assert.Empty(clicks);
        }
    }
}
