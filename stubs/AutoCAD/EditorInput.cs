// A plain stand-in for the AutoCAD .NET API (not AutoCAD): only the members MyApp calls.
// There is no drawing display: the editor keeps the current view's numbers and nothing is drawn.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        private Point2d _center;
        private double _width = 420, _height = 297;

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

        public void UpdateScreen() { }

        public void Regen() { }
    }
}
