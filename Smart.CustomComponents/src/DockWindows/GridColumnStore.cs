/*
 * Saves the DataGridView column definitions under one or more control trees as XML and rebuilds
 * them later. FindGrids and Walk collect every grid under a root. CaptureGrid writes each column's
 * type, name and simple non-default property values into Grid, Col and P elements. Inject parses
 * that XML, matches grids by name ignoring case, and fills only grids that have no columns yet,
 * creating columns by type and setting properties through type converters. Failures at any level
 * are swallowed: capture returns an empty string, and inject skips whatever it cannot apply.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Smart.CustomComponents.DockWindows
{
    /// <summary>
    /// 把窗体（含其中所有 <see cref="DataGridView"/>）的列定义捕获为 XML，并在运行时重新注入
    /// （重建为与捕获时相同类型的列）。
    /// 只处理 TypeConverter 可往返的浅层属性。
    /// </summary>
    public static class GridColumnStore
    {
        /// <summary>
        /// 多个树根的所有 DataGridView 列一并捕获；同名表格只捕获第一次出现的。
        /// 无结果返回空串。
        /// </summary>
        public static string CaptureMulti(IEnumerable<Control> roots)
        {
            // Any exception yields the same empty string as finding no grids.
            try
            {
                // Names are compared ignoring case, as Inject does, so grids differing only in
                // case count as one. All unnamed grids share the key "".
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var all = new XElement("GridColumns");
                foreach (var root in roots)
                {
                    if (root == null) continue;
                    var grids = FindGrids(root);
                    foreach (var dgv in grids)
                    {
                        // The check comes before seen.Add, so an empty grid does not stop a later
                        // grid with the same name from being captured.
                        if (dgv.Columns.Count == 0) continue;
                        string gridName = dgv.Name ?? "";
                        if (!seen.Add(gridName)) continue;  // 跳过已捕获过的

                        var gridElem = CaptureGrid(dgv);
                        if (gridElem != null)
                            all.Add(gridElem);
                    }
                }
                // Example output: <GridColumns><Grid name="dgv1"><Col type="..." name="colA"><P
                // n="Width" v="120"/></Col></Grid></GridColumns>.
                return all.Elements("Grid").Any() ? all.ToString() : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// 捕获单个树根，无结果返回空串。
        /// </summary>
        public static string Capture(Control root) => CaptureMulti(new[] { root });

        private static XElement CaptureGrid(DataGridView dgv)
        {
            var gridElem = new XElement("Grid", new XAttribute("name", dgv.Name ?? ""));
            foreach (DataGridViewColumn col in dgv.Columns)
            {
                // The assembly-qualified type name lets Type.GetType in Inject find column types
                // defined outside the core library.
                var colX = new XElement("Col",
                    new XAttribute("type", col.GetType().AssemblyQualifiedName),
                    new XAttribute("name", col.Name ?? ""));
                foreach (PropertyDescriptor p in TypeDescriptor.GetProperties(col))
                {
                    if (!p.IsBrowsable || p.IsReadOnly) continue;
                    // Properties named here are never written, even when their type passes the
                    // filter below.
                    var skip = new HashSet<string> { "Site", "DataGridView", "Index", "DisplayIndex",
                        "Owner", "InheritedAutoSizeMode", "InheritedStyle", "HeaderCell", "CellTemplate",
                        "Tag", "ContextMenuStrip", "ToolTipText", "DividerWidth" };
                    if (skip.Contains(p.Name)) continue;
                    Type t = p.PropertyType;
                    // Only strings, the listed numeric types, bool, enums and Color are kept,
                    // because these round-trip through a single string.
                    bool ok = t == typeof(string) || t == typeof(int) || t == typeof(bool) || t == typeof(float) ||
                              t == typeof(double) || t.IsEnum || t == typeof(Color) || t == typeof(byte) || t == typeof(short) || t == typeof(long);
                    if (!ok) continue;
                    try
                    {
                        // ShouldSerializeValue is false for default values, so only changed values
                        // are stored.
                        if (!p.ShouldSerializeValue(col)) continue;
                        object val = p.GetValue(col);
                        if (val == null) continue;
                        // Color is stored as "A,R,G,B", so opaque red is "255,255,0,0". Everything
                        // else uses the invariant culture, so 1.5 is written "1.5" in every
                        // locale.
                        string s = t == typeof(Color) ? string.Join(",", new[] { ((Color)val).A, ((Color)val).R, ((Color)val).G, ((Color)val).B })
                                                      : Convert.ToString(val, CultureInfo.InvariantCulture);
                        colX.Add(new XElement("P", new XAttribute("n", p.Name), new XAttribute("v", s)));
                    }
                    catch { }
                }
                gridElem.Add(colX);
            }
            // Every column adds a Col element even without P children, so this is null only for a
            // grid with no columns.
            return gridElem.Elements("Col").Any() ? gridElem : null;
        }

        /// <summary>
        /// Blank or unparsable XML leaves the controls untouched.
        /// </summary>
        public static void Inject(Control root, string columnsXml)
        {
            if (string.IsNullOrWhiteSpace(columnsXml)) return;
            try
            {
                XDocument doc;
                try { doc = XDocument.Parse(columnsXml); } catch { return; }
                var grids = FindGrids(root);
                foreach (var gridElem in doc.Root?.Elements("Grid") ?? Enumerable.Empty<XElement>())
                {
                    string gridName = (string)gridElem.Attribute("name") ?? "";
                    // If several grids share the name, the first one in Walk's depth-first order
                    // wins.
                    var target = grids.FirstOrDefault(g => string.Equals(g.Name, gridName, StringComparison.OrdinalIgnoreCase));
                    // Grids that already have columns are skipped, so calling Inject again does
                    // not add duplicate columns.
                    if (target == null || target.Columns.Count > 0) continue;   // 已有列则不动

                    foreach (var colX in gridElem.Elements("Col"))
                    {
                        try
                        {
                            string typeName = (string)colX.Attribute("type");
                            string name = (string)colX.Attribute("name") ?? "";
                            // A type that cannot be resolved skips only that column.
                            var colType = Type.GetType(typeName);
                            if (colType == null) continue;
                            var col = (DataGridViewColumn)Activator.CreateInstance(colType);
                            col.Name = name;
                            // HeaderText defaults to the column name; a stored HeaderText value
                            // later in the loop overwrites it.
                            col.HeaderText = name;

                            foreach (var px in colX.Elements("P"))
                            {
                                string pname = (string)px.Attribute("n");
                                string pval = (string)px.Attribute("v");
                                var prop = TypeDescriptor.GetProperties(col)[pname];
                                if (prop == null || prop.IsReadOnly) continue;
                                try
                                {
                                    object conv;
                                    if (prop.PropertyType == typeof(Color))
                                    {
                                        var q = pval.Split(',');
                                        // Four comma-separated parts are read as ARGB; any other
                                        // text is tried as a color name.
                                        conv = q.Length == 4 ? Color.FromArgb(int.Parse(q[0]), int.Parse(q[1]), int.Parse(q[2]), int.Parse(q[3])) : Color.FromName(pval);
                                    }
                                    else
                                        conv = TypeDescriptor.GetConverter(prop.PropertyType).ConvertFromString(null, CultureInfo.InvariantCulture, pval);
                                    // A value that fails to convert or set is dropped, and the
                                    // column is still added with its other properties.
                                    prop.SetValue(col, conv);
                                }
                                catch { }
                            }
                            target.Columns.Add(col);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        private static List<DataGridView> FindGrids(Control root)
        {
            var result = new List<DataGridView>();
            if (root != null) Walk(root, result);
            return result;
        }

        /// <summary>
        /// Checks the control itself first and then its children recursively, so the root can be a
        /// grid and nested grids are found too.
        /// </summary>
        private static void Walk(Control c, List<DataGridView> acc)
        {
            if (c is DataGridView) acc.Add(c as DataGridView);
            foreach (Control ch in c.Controls) Walk(ch, acc);
        }
    }
}
