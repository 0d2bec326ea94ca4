// The host example's drawing window: AutoCAD's part of showing the drawing and letting the user select
// and erase, on the AutoCAD stand-in. It lists the drawing's entities (handle, kind, text); the selected
// rows are the selection the next pick command receives, and Delete (key or button) erases them, which
// raises Database.ObjectErased. The bottom line shows the editor's current view.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Autodesk.AutoCAD.DatabaseServices;

sealed class DrawingWindow : Form
{
    private readonly Document _doc;
    private readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
    private readonly Label _view = new Label { Dock = DockStyle.Bottom, Height = 22 };
    private string _shown;

    public DrawingWindow(Document doc)
    {
        _doc = doc;
        Text = "图纸 " + System.IO.Path.GetFileName(doc.Database.Filename);
        var erase = new Button { Text = "删除 (Delete)", Dock = DockStyle.Top, Height = 28 };
        _list.Columns.Add("句柄", 60);
        _list.Columns.Add("类型", 80);
        _list.Columns.Add("文字", 300);
        Controls.Add(_list);
        Controls.Add(erase);
        Controls.Add(_view);
        _list.SelectedIndexChanged += (s, e) => _doc.Editor.SetImpliedSelection(Selected());
        _list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) Erase(); };
        erase.Click += (s, e) => Erase();
        Application.Idle += OnIdle;
        FormClosed += (s, e) => Application.Idle -= OnIdle;
    }

    private ObjectId[] Selected()
    {
        return _list.SelectedItems.Cast<ListViewItem>().Select(i => (ObjectId)i.Tag).ToArray();
    }

    private void Erase()
    {
        using (_doc.LockDocument())
        using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in Selected()) tr.GetObject(id, OpenMode.ForWrite).Erase();
            tr.Commit();
        }
    }

    // The list is rebuilt when the drawing's entities change (the selection is then cleared, as AutoCAD
    // clears it after a command); the view line follows the editor.
    private void OnIdle(object sender, EventArgs e)
    {
        var v = _doc.Editor.GetCurrentView();
        _view.Text = string.Format("视图: 中心 ({0:0.#}, {1:0.#})  宽 {2:0.#}  高 {3:0.#}", v.CenterPoint.X, v.CenterPoint.Y, v.Width, v.Height);
        Database db = _doc.Database;
        var rows = new List<ListViewItem>();
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // Only the handles are compared on each idle; the rows are built when they changed.
            var ids = ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).ToList();
            string shown = string.Join(" ", ids.Select(id => id.Handle.ToString()));
            if (shown == _shown) return;
            _shown = shown;
            foreach (ObjectId id in ids)
            {
                var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                var ext = ent.GeometricExtents;
                string text = ent is DBText ? ((DBText)ent).TextString : ent is MText ? ((MText)ent).Contents
                    : string.Format("({0:0.#}, {1:0.#}) - ({2:0.#}, {3:0.#})", ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y);
                rows.Add(new ListViewItem(new[] { id.Handle.ToString(), ent.GetType().Name, text }) { Tag = id });
            }
        }
        _list.BeginUpdate();
        _list.Items.Clear();
        _list.Items.AddRange(rows.ToArray());
        _list.EndUpdate();
    }
}
