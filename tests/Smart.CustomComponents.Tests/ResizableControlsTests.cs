/*
 * Tests for ResizableComboBox and ResizableTextBox that check four things: the drop-down list
 * size, the selection after items are removed, focus when tabbing onto a text box that shows its
 * placeholder, and that properties hold when the box is built in design-time license mode.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Smart.CustomComponents;
using Xunit;

public class ResizableControlsTests
{
    [Fact]
    public void ComboListOpensAtTheSetDropDownWidthAndHeight()
    {
        using (var form = new Form())
        {
            var combo = new ResizableComboBox { Width = 120, DropDownWidth = 300, DropDownHeight = 100 };
            combo.Items.AddRange(new object[] { "一", "二", "三" });
            form.Controls.Add(combo);
            form.Show();

            combo.OpenDropDown();
            // The open list is its own form, found by type name among the application's open
            // forms; Single fails unless exactly one such form is open.
            Form list = Application.OpenForms.Cast<Form>().Single(f => f.GetType().Name == "DropDownForm");
            // The size is read before CloseDropDown so the list form is still open when it is
            // measured.
            Size size = list.Size;
            combo.CloseDropDown();

            Assert.Equal(new Size(300, 100), size);
        }
    }

    [Fact]
    public void ComboRemovalKeepsTheSelectedItemOrClearsTheSelection()
    {
        using (var combo = new ResizableComboBox())
        {
            combo.Items.AddRange(new object[] { "一", "二", "三" });
            combo.SelectedIndex = 1;
            int changes = 0;
            combo.SelectedIndexChanged += (s, e) => changes++;

            // Removing index 0 moves 二 from index 1 to 0; the assertion checks that it stays
            // selected.
            combo.Items.RemoveAt(0);
            Assert.Equal("二", combo.SelectedItem);

            combo.Items.Remove("二");
            Assert.Equal(-1, combo.SelectedIndex);
            Assert.Equal("", combo.Text);
            // Between them, the two removals raise SelectedIndexChanged exactly once.
            Assert.Equal(1, changes);
        }
    }

    [Fact]
    public void TabOntoTextBoxShowingItsPlaceholderFocusesTheInnerBox()
    {
        using (var form = new Form())
        {
            var before = new TextBox();
            var box = new ResizableTextBox { PlaceholderText = "请输入", Top = 40 };
            form.Controls.Add(before);
            form.Controls.Add(box);
            form.Show();
            before.Focus();

            form.SelectNextControl(before, true, true, true, true);

            // The box's first child control is taken as its inner box, which must be visible and
            // focused even though the placeholder was showing.
            Control inner = box.Controls[0];
            Assert.True(inner.Visible);
            Assert.True(inner.Focused);
        }
    }

    [Fact]
    public void TextBoxKeepsItsPropertiesWhenCreatedAtDesignTime()
    {
        LicenseContext saved = LicenseManager.CurrentContext;
        ResizableTextBox box;
        // Design-time mode covers only the constructor, and finally restores the saved context so
        // later code and tests run in the usual mode.
        LicenseManager.CurrentContext = new DesigntimeLicenseContext();
        try { box = new ResizableTextBox(); }
        finally { LicenseManager.CurrentContext = saved; }

        box.MaxLength = 10;
        box.ReadOnly = true;
        box.PasswordChar = '*';

        Assert.Equal(10, box.MaxLength);
        Assert.True(box.ReadOnly);
        Assert.Equal('*', box.PasswordChar);
    }
}
