// A plain stand-in for the AutoCAD .NET API (not AutoCAD): only the members MyApp calls.
// There is no drawing display: the editor keeps the current view's numbers and nothing is drawn.
// Nobody picks in a drawing either: the host sets the selection that GetSelection returns.
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        private Point2d _center;
        private double _width = 420, _height = 297;
        private ObjectId[] _implied = new ObjectId[0];

        internal Editor(Database db)
        {
            // The first view shows the whole drawing.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var o in db.Objects)
            {
                var ent = o as Entity;
                if (ent == null || ent.IsErased) continue;
                var e = ent.GeometricExtents;
                if (e.MinPoint.X < x0) x0 = e.MinPoint.X;
                if (e.MinPoint.Y < y0) y0 = e.MinPoint.Y;
                if (e.MaxPoint.X > x1) x1 = e.MaxPoint.X;
                if (e.MaxPoint.Y > y1) y1 = e.MaxPoint.Y;
            }
            if (x0 > x1) { _center = new Point2d(_width / 2, _height / 2); return; }
            _center = new Point2d((x0 + x1) / 2, (y0 + y1) / 2);
            _width = x1 - x0 + 20;
            _height = y1 - y0 + 20;
        }

        public ViewTableRecord GetCurrentView()
        {
            return new ViewTableRecord { CenterPoint = _center, Width = _width, Height = _height };
        }

        public void SetCurrentView(ViewTableRecord view)
        {
            _center = view.CenterPoint;
            _width = view.Width;
            _height = view.Height;
        }

        /// <summary>The host's selection (the user's pick in the drawing) for the next GetSelection.</summary>
        public void SetImpliedSelection(ObjectId[] selectedObjects) { _implied = selectedObjects ?? new ObjectId[0]; }

        /// <summary>
        /// Prompts on the command line and returns the implied selection's live objects, once. With none
        /// the user picked nothing: the status is Error and there is no value.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            WriteMessage(options.MessageForAdding);
            ObjectId[] ids = _implied.Where(id => !id.IsNull && !id.Object.IsErased).ToArray();
            _implied = new ObjectId[0];
            return new PromptSelectionResult(ids.Length > 0 ? PromptStatus.OK : PromptStatus.Error, ids.Length > 0 ? new SelectionSet(ids) : null);
        }

        /// <summary>Writes to the command line (the console).</summary>
        public void WriteMessage(string message) { Console.Write(message); }

        public void UpdateScreen() { }

        public void Regen() { }
    }

    public enum PromptStatus { Error, OK }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "";
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public ObjectId[] GetObjectIds() { return (ObjectId[])_ids.Clone(); }
    }
}
