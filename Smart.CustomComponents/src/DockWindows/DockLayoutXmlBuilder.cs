/*
 * Converts between a list of dock window items and DockPanel layout XML. Build writes three linked
 * sections: a top-level Contents list of persist keys, one Pane per occupied dock state whose
 * entries point into that list by RefID, and a DockWindow per dock state that points at its pane.
 * Parse follows the same links backwards, pairing each persist key with its pane's dock state.
 * NormalizeLayoutXml and ExtractRootTitle handle layout text wrapped in an ObjectCollection root.
 * Every method is static and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using WeifenLuo.WinFormsUI.Docking;

namespace Smart.CustomComponents.DockWindows
{
    /// <summary>
    /// DockPanel 的骨架 XML 生成与布局解析。
    /// </summary>
    public static class DockLayoutXmlBuilder
    {
        /// <summary>若文档根为 ObjectCollection，截取从首个 Object 到末个 &lt;/Object&gt; 的片段。</summary>
        public static string NormalizeLayoutXml(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return xml ?? "";
            var trim = xml.TrimStart();
            if (!trim.StartsWith("<ObjectCollection", System.StringComparison.Ordinal)) return xml;
            // The search text ends with a space, so only an Object start tag that has attributes
            // is found. If there is no match, or no closing tag after it, the input comes back
            // unchanged. The indexes come from the untrimmed string, so leading whitespace does
            // not shift the cut.
            int start = xml.IndexOf("<Object ", System.StringComparison.Ordinal);
            int end = xml.LastIndexOf("</Object>", System.StringComparison.Ordinal);
            if (start < 0 || end <= start) return xml;
            // Example: for <ObjectCollection><Object a="1">…</Object></ObjectCollection> the
            // result runs from "<Object a" through the last "</Object>", whose 9 characters are
            // added to that tag's index.
            return xml.Substring(start, end + "</Object>".Length - start);
        }

        /// <summary>取布局根 Object 的 Text；无则回退 fallback。</summary>
        public static string ExtractRootTitle(string layoutXml, string fallback)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(layoutXml)) return fallback;
                XDocument doc = XDocument.Parse(layoutXml);
                XElement root = doc.Root;
                // A wrapped document is read from its first Object child and any other root is
                // read directly. A parse error reaches the catch, and an absent or whitespace-only
                // Text also gives fallback.
                if (root != null && root.Name == "ObjectCollection") root = root.Element("Object");
                string t = root?.Element("Text")?.Value?.Trim();
                return string.IsNullOrWhiteSpace(t) ? fallback : t;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Returns (PersistString, DockState) pairs in pane order, then in each pane's content
        /// order. Null, blank or malformed XML, or a root without Contents or Panes directly under
        /// it, gives an empty list instead of an exception.
        /// </summary>
        public static List<KeyValuePair<string, DockState>> Parse(string layoutXml)
        {
            var result = new List<KeyValuePair<string, DockState>>();
            if (string.IsNullOrWhiteSpace(layoutXml)) return result;
            XDocument doc;
            try { doc = XDocument.Parse(layoutXml); }
            catch { return result; }
            var contents = doc.Root?.Element("Contents");
            if (contents == null) return result;
            // Content ID → PersistString
            var byRef = new Dictionary<string, string>();
            foreach (var c in contents.Elements("Content"))
            {
                string id = (string)c.Attribute("ID");
                string ps = (string)c.Attribute("PersistString");
                if (id != null && ps != null) byRef[id] = ps;
            }
            var panes = doc.Root?.Element("Panes");
            if (panes == null) return result;
            foreach (var pane in panes.Elements("Pane"))
            {
                DockState state;
                // A missing DockState attribute makes Enum.Parse throw on null, and an unknown
                // name throws too; either way the whole pane is skipped. Content with an unmatched
                // RefID is also skipped below.
                try { state = (DockState)Enum.Parse(typeof(DockState), (string)pane.Attribute("DockState")); }
                catch { continue; }
                var pc = pane.Element("Contents");
                if (pc == null) continue;
                foreach (var c in pc.Elements("Content"))
                {
                    string refId = (string)c.Attribute("RefID");
                    if (refId == null) continue;
                    string ps;
                    if (byRef.TryGetValue(refId, out ps)) result.Add(new KeyValuePair<string, DockState>(ps, state));
                }
            }
            return result;
        }

        /// <summary>由窗口清单生成 DockPanel 布局 XML。</summary>
        public static string Build(IEnumerable<DockWindowItem> items)
        {
            // Null input counts as empty, and null items or items with a blank ClassName are
            // dropped before any ID is handed out.
            var list = (items ?? Enumerable.Empty<DockWindowItem>()).Where(i => i != null && !string.IsNullOrWhiteSpace(i.ClassName)).ToList();
            // This order fixes pane IDs and content IDs alike. Float is listed but both loops skip
            // it, so floating items never reach the layout.
            var order = new[] { DockState.DockLeft, DockState.DockRight, DockState.DockTop, DockState.DockBottom,
                                DockState.Document, DockState.Float };
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");
            sb.AppendLine("<!--DockPanel configuration file. Author: Weifen Luo, all rights reserved.-->");
            sb.AppendLine("<!--!!! AUTOMATICALLY GENERATED FILE. DO NOT MODIFY !!!-->");

            // Each portion comes from the first item that normalizes to that edge. For example, a
            // DockLeftAutoHide item with DefaultWidth 300 gives DockLeftPortion 300. An edge with
            // no items gets 220 or 150.
            int leftPortion = PixelOf(list, DockState.DockLeft, i => i.DefaultWidth, 220);
            int rightPortion = PixelOf(list, DockState.DockRight, i => i.DefaultWidth, 220);
            int topPortion = PixelOf(list, DockState.DockTop, i => i.DefaultHeight, 150);
            int bottomPortion = PixelOf(list, DockState.DockBottom, i => i.DefaultHeight, 150);

            // refId counts every content across all panes, so after the loop it equals the
            // top-level Contents Count.
            int refId = 0;
            int paneId = 0;
            var paneRefOf = new Dictionary<int, DockState>();
            int docPaneId = -1;

            var panesXml = new List<string>();
            foreach (var state in order)
            {
                if (state == DockState.Float) continue;
                // Example: A (DockLeft), B (Document) and C (DockLeftAutoHide) give pane 0 for
                // DockLeft with refIds 0 and 1 (A, C), and pane 1 for Document with refId 2 (B).
                // docPaneId then becomes 1.
                var group = list.Where(i => Normalize(i.DockState) == state).ToList();
                if (group.Count == 0) continue;
                int pid = paneId++;
                paneRefOf[pid] = state;
                if (state == DockState.Document) docPaneId = pid;
                var refIds = new List<int>();
                foreach (var item in group) refIds.Add(refId++);
                var sb2 = new StringBuilder();
                sb2.AppendLine($"    <Pane ID=\"{pid}\" DockState=\"{state}\" ActiveContent=\"{refIds[0]}\">");
                sb2.AppendLine($"      <Contents Count=\"{refIds.Count}\">");
                // Content IDs within a pane run from 0; RefID names the top-level Content.
                for (int k = 0; k < refIds.Count; k++) sb2.AppendLine($"        <Content ID=\"{k}\" RefID=\"{refIds[k]}\" />");
                sb2.AppendLine("      </Contents>");
                sb2.Append("    </Pane>");
                panesXml.Add(sb2.ToString());
            }

            int activePane = docPaneId >= 0 ? docPaneId : 0;
            sb.AppendLine($"<DockPanel FormatVersion=\"1.0\" DockLeftPortion=\"{leftPortion}\" DockRightPortion=\"{rightPortion}\" " +
                          $"DockTopPortion=\"{topPortion}\" DockBottomPortion=\"{bottomPortion}\" " +
                          $"ActiveDocumentPane=\"{activePane}\" ActivePane=\"0\">");
            sb.AppendLine($"  <Contents Count=\"{refId}\">");
            int cid = 0;
            // This loop must use the same order and the same Normalize filter as the pane loop so
            // that cid matches the refId each item was given. In the example it writes A as 0, C
            // as 1 and B as 2. Changing only one of the loops would point RefIDs at the wrong
            // windows.
            foreach (var state in order)
            {
                if (state == DockState.Float) continue;
                foreach (var item in list.Where(i => Normalize(i.DockState) == state))
                {
                    sb.AppendLine($"    <Content ID=\"{cid}\" PersistString=\"{Escape(item.PersistString)}\" AutoHidePortion=\"0.25\" IsHidden=\"False\" IsFloat=\"False\" />");
                    cid++;
                }
            }
            sb.AppendLine("  </Contents>");
            sb.AppendLine($"  <Panes Count=\"{panesXml.Count}\">");
            foreach (var p in panesXml) sb.Append(p).AppendLine();
            sb.AppendLine("  </Panes>");
            sb.AppendLine("  <DockWindows>");
            int dockWinId = 0;
            int zOrder = 1;
            // A DockWindow is written for each of these five states even when it has no pane; IDs
            // run 0 to 4 and ZOrderIndex runs 1 to 5.
            var dockWindowOrder = new[] { DockState.Document, DockState.DockLeft, DockState.DockRight, DockState.DockTop, DockState.DockBottom };
            foreach (var state in dockWindowOrder)
            {
                bool has = paneRefOf.Values.Any(v => v == state);
                sb.AppendLine($"    <DockWindow ID=\"{dockWinId}\" DockState=\"{state}\" ZOrderIndex=\"{zOrder}\">");
                if (has)
                {
                    // First is enough because each state owns at most one pane. In the example,
                    // Document gets RefID 1 and DockLeft gets RefID 0.
                    int paneIdForState = paneRefOf.First(kv => kv.Value == state).Key;
                    sb.AppendLine("      <NestedPanes Count=\"1\">");
                    sb.AppendLine($"        <Pane ID=\"0\" RefID=\"{paneIdForState}\" PrevPane=\"-1\" Alignment=\"Right\" Proportion=\"0.5\" />");
                    sb.AppendLine("      </NestedPanes>");
                }
                else
                {
                    sb.AppendLine("      <NestedPanes Count=\"0\" />");
                }
                sb.AppendLine("    </DockWindow>");
                dockWinId++;
                zOrder++;
            }
            sb.AppendLine("  </DockWindows>");
            sb.AppendLine("  <FloatWindows Count=\"0\" />");
            sb.Append("</DockPanel>");
            return sb.ToString();
        }

        /// <summary>
        /// Folds each auto-hide state into its edge so auto-hidden windows share that edge's pane.
        /// Float and Hidden map to Float, which Build skips, and any other state missing from
        /// Build's order list is left out as well.
        /// </summary>
        private static DockState Normalize(DockState state)
        {
            switch (state)
            {
                case DockState.DockTopAutoHide: return DockState.DockTop;
                case DockState.DockBottomAutoHide: return DockState.DockBottom;
                case DockState.DockLeftAutoHide: return DockState.DockLeft;
                case DockState.DockRightAutoHide: return DockState.DockRight;
                case DockState.Float:
                case DockState.Hidden: return DockState.Float; // 骨架里直接丢弃失效项
                default: return state;
            }
        }

        private static int PixelOf(List<DockWindowItem> items, DockState state, Func<DockWindowItem, int> picker, int fallback)
        {
            var it = items.FirstOrDefault(i => Normalize(i.DockState) == state);
            return it != null ? picker(it) : fallback;
        }

        /// <summary>
        /// The ampersand is replaced first so the ampersands of entities added afterwards are not
        /// escaped a second time; null becomes "".
        /// </summary>
        private static string Escape(string s) => s == null
            ? ""
            : s.Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;");
    }
}
