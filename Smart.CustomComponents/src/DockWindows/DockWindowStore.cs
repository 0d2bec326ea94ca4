/*
 * Saves dock window items to an XML sidecar file beside the form file and reads them back. Save
 * writes one Item element per non-null item with all its settings. Load rebuilds the items from
 * those elements and fills in defaults for anything missing. The persist key round-trips as its
 * explicit value only, so the ClassName fallback in DockWindowItem still applies after a reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Smart.CustomComponents.DockWindows
{
    public static class DockWindowStore
    {
        public static string SidecarPathFor(string formXmlPath)
        {
            // Example: "Main.xml" gives "Main.xml.dock.xml".
            return formXmlPath + ".dock.xml";
        }

        public static void Save(string sidecarPath, IEnumerable<DockWindowItem> items)
        {
            var list = (items ?? Enumerable.Empty<DockWindowItem>()).Where(i => i != null).ToList();
            // ContentXml and ColumnsXml are wrapped in CDATA so their markup is stored as text and
            // is not parsed as child elements.
            var doc = new XDocument(new XElement("DockWindows",
                list.Select(i => new XElement("Item",
                    new XElement("ClassName", i.ClassName ?? ""),
                    new XElement("Title", i.Title ?? ""),
                    new XElement("PersistString", i.ExplicitPersistString),
                    new XElement("DockState", i.DockState.ToString()),
                    new XElement("DefaultWidth", i.DefaultWidth),
                    new XElement("DefaultHeight", i.DefaultHeight),
                    new XElement("FixedPosition", i.FixedPosition),
                    new XElement("ShowCloseButton", i.ShowCloseButton),
                    new XElement("ContentXml", new XCData(i.ContentXml ?? "")),
                    new XElement("ColumnsXml", new XCData(i.ColumnsXml ?? "")),
                    new XElement("SourceFile", i.SourceFile ?? "")))));
            // Overwrites any existing file at the path.
            File.WriteAllText(sidecarPath, doc.ToString(), Encoding.UTF8);
        }

        public static List<DockWindowItem> Load(string sidecarPath)
        {
            var result = new List<DockWindowItem>();
            if (!File.Exists(sidecarPath)) return result;
            // A missing file has already returned an empty list. A malformed file, or a bad number
            // or boolean in one Item, ends loading at that point, and only items read before the
            // error are returned.
            try
            {
                var doc = XDocument.Load(sidecarPath);
                // Missing elements fall back to the fields' initial values, and a blank ClassName
                // or Title is replaced by that setter's default.
                foreach (var el in doc.Root?.Elements("Item") ?? Enumerable.Empty<XElement>())
                {
                    // ClassName is assigned before PersistString so the stored key marks the value
                    // as explicit and is not overwritten by the class name; an empty key follows it.
                    var item = new DockWindowItem
                    {
                        ClassName = (string)el.Element("ClassName") ?? "",
                        Title = (string)el.Element("Title") ?? "",
                        PersistString = (string)el.Element("PersistString") ?? "",
                        DefaultWidth = (int?)el.Element("DefaultWidth") ?? 220,
                        DefaultHeight = (int?)el.Element("DefaultHeight") ?? 180,
                        FixedPosition = (bool?)el.Element("FixedPosition") ?? false,
                        ShowCloseButton = (bool?)el.Element("ShowCloseButton") ?? true,
                        ContentXml = (string)el.Element("ContentXml") ?? "",
                        ColumnsXml = (string)el.Element("ColumnsXml") ?? "",
                        SourceFile = (string)el.Element("SourceFile") ?? ""
                    };
                    WeifenLuo.WinFormsUI.Docking.DockState st;
                    // A missing or unrecognized DockState falls back to DockLeft, the field's
                    // initial value.
                    item.DockState = Enum.TryParse((string)el.Element("DockState"), out st) ? st : WeifenLuo.WinFormsUI.Docking.DockState.DockLeft;
                    if (!string.IsNullOrWhiteSpace(item.ClassName)) result.Add(item);
                }
            }
            catch { /* 读坏则忽略 */ }
            return result;
        }
    }
}
