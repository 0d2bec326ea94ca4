/*
 * Looks up frame handle strings (column 框Handle) in a project's SQLite quote database, and maps
 * component spec strings to component names using a library CSV. The handle lookups come in pairs:
 * each ByTextHandle variant prefers the row recorded for a given text handle and falls back to the
 * plain drawing-number, box-number or spec lookup when that handle is blank, and each lookup
 * swallows exceptions, yielding null or the handles gathered so far. For names, MatchSpecName
 * first calls EnsureUserLibCsvLoaded, which picks the newest 用户库*.csv and rebuilds the static
 * entry and prefix-rule lists when its path or write time changes; it then checks a locked result
 * cache and otherwise runs MatchSpecNameCore. That core tries its layers in a fixed order, stops
 * at the first one that yields a name, and uses the normalization, number-sequence and skeleton
 * helpers on the query and on each precomputed library entry. The last two properties resolve JSON
 * file paths through GetDbFullPath.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using AcadColor = Autodesk.AutoCAD.Colors.Color;
using AcadCommandLine = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Windows;

namespace MyApp
{
    public partial class Form3
    {
        /// <summary>根据当前文本句柄精确匹配草图字典，找到对应图框句柄（优先于按图号匹配）</summary>
        private string GetTuhaoFrameHandleByTextHandle(string projectId, string tuhao, string textHandle)
        {
            // A blank text handle falls back to the plain drawing-number lookup, so both methods
            // give the same answer when no handle is known.
            if (string.IsNullOrWhiteSpace(textHandle)) return GetTuhaoFrameHandle(projectId, tuhao);
            try
            {
                string quoteDbPath = GetQuoteDbPath(projectId);
                // A missing database file yields null before any connection is opened.
                if (!File.Exists(quoteDbPath)) return null;
                using (var conn = new SQLiteConnection(GetConnString(quoteDbPath)))
                {
                    conn.Open();
                    // Called with the 文本Handle column before the query that filters and sorts on
                    // that column.
                    EnsureColumns(conn, TuhaoTableName, new[] { "文本Handle" });
                    // A row matches either by its own text handle, or by drawing number when that
                    // row has no text handle recorded. If both kinds of row exist, the ORDER BY
                    // puts the exact text handle match first.
                    using (var cmd = new SQLiteCommand("SELECT 框Handle FROM " + TuhaoTableName +
                        " WHERE 文本Handle=@th OR (图号=@t AND (文本Handle IS NULL OR 文本Handle='')) ORDER BY 文本Handle=@th DESC LIMIT 1;", conn))
                    {
                        // The query uses parameters for both values; only the table name is
                        // concatenated into the SQL.
                        cmd.Parameters.AddWithValue("@th", textHandle);
                        cmd.Parameters.AddWithValue("@t", tuhao);
                        // Only the first row is read because of LIMIT 1; if its 框Handle is null,
                        // DBNull or whitespace the method returns null and does not try another
                        // row.
                        using (var reader = cmd.ExecuteReader())
                            if (reader.Read()) { object f = reader["框Handle"]; if (f != null && f != DBNull.Value) { string fh = f.ToString(); if (!string.IsNullOrWhiteSpace(fh)) return fh; } }
                    }
                }
            }
            catch { }
            // Every exception is swallowed, so callers see the same null for a missing file, a
            // missing row, an empty handle or a database error.
            return null;
        }

        /// <summary>查询图号对应的草图图框句柄</summary>
        private string GetTuhaoFrameHandle(string projectId, string tuhao)
        {
            try
            {
                string quoteDbPath = GetQuoteDbPath(projectId);
                if (!File.Exists(quoteDbPath)) return null;
                using (var conn = new SQLiteConnection(GetConnString(quoteDbPath)))
                {
                    conn.Open();
                    // There is no ORDER BY, so when several rows share the same 图号 SQLite decides
                    // which one is returned.
                    using (var cmd = new SQLiteCommand("SELECT 框Handle FROM " + TuhaoTableName + " WHERE 图号=@t LIMIT 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", tuhao);
                        using (var reader = cmd.ExecuteReader())
                            if (reader.Read()) { object f = reader["框Handle"]; if (f != null && f != DBNull.Value) { string fh = f.ToString(); if (!string.IsNullOrWhiteSpace(fh)) return fh; } }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>检查箱号是否在报价明细表中存在</summary>
        private bool XianghaoExists(string projectId, string tuhao, string xianghao)
        {
            // A box counts as present only if it has a non-blank frame handle; a row whose 框Handle
            // is empty reads as missing.
            return !string.IsNullOrEmpty(GetXianghaoFrameHandle(projectId, tuhao, xianghao));
        }

        /// <summary>根据当前文本句柄精确匹配报价表行，找到对应分段表图框句柄（优先于按箱号匹配）</summary>
        private string GetXianghaoFrameHandleByTextHandle(string projectId, string tuhao, string xianghao, string textHandle)
        {
            if (string.IsNullOrWhiteSpace(textHandle)) return GetXianghaoFrameHandle(projectId, tuhao, xianghao);
            try
            {
                string quoteDbPath = GetQuoteDbPath(projectId);
                if (!File.Exists(quoteDbPath)) return null;
                // Box rows live in a per-drawing quote table; with no table name for the drawing
                // there is nothing to search and null comes back.
                string quoteTableName = GetQuoteTableName(projectId, tuhao);
                if (string.IsNullOrEmpty(quoteTableName)) return null;
                using (var conn = new SQLiteConnection(GetConnString(quoteDbPath)))
                {
                    conn.Open();
                    // The table name is wrapped in double quotes with any inner quote doubled, so
                    // names with spaces or quotes still form one SQL identifier; the query below
                    // quotes it the same way.
                    EnsureColumns(conn, "\"" + quoteTableName.Replace("\"", "\"\"") + "\"", new[] { "文本Handle" });
                    // Same precedence as the drawing-number version: an exact 文本Handle match sorts
                    // first, and a 箱号 match is taken only from rows with no text handle recorded.
                    using (var cmd = new SQLiteCommand("SELECT 框Handle FROM \"" + quoteTableName.Replace("\"", "\"\"") + "\" WHERE 文本Handle=@th OR (箱号=@x AND (文本Handle IS NULL OR 文本Handle='')) ORDER BY 文本Handle=@th DESC LIMIT 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@th", textHandle);
                        cmd.Parameters.AddWithValue("@x", xianghao);
                        using (var reader = cmd.ExecuteReader())
                            if (reader.Read()) { object f = reader["框Handle"]; if (f != null && f != DBNull.Value) { string fh = f.ToString(); if (!string.IsNullOrWhiteSpace(fh)) return fh; } }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>查询箱号对应的分段表图框句柄</summary>
        private string GetXianghaoFrameHandle(string projectId, string tuhao, string xianghao)
        {
            try
            {
                string quoteDbPath = GetQuoteDbPath(projectId);
                if (!File.Exists(quoteDbPath)) return null;
                string quoteTableName = GetQuoteTableName(projectId, tuhao);
                if (string.IsNullOrEmpty(quoteTableName)) return null;
                using (var conn = new SQLiteConnection(GetConnString(quoteDbPath)))
                {
                    conn.Open();
                    // As with the drawing lookup, there is no ORDER BY, so duplicate 箱号 rows give
                    // whichever one SQLite returns first.
                    using (var cmd = new SQLiteCommand("SELECT 框Handle FROM \"" + quoteTableName.Replace("\"", "\"\"") + "\" WHERE 箱号=@x LIMIT 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@x", xianghao);
                        using (var reader = cmd.ExecuteReader())
                            if (reader.Read()) { object f = reader["框Handle"]; if (f != null && f != DBNull.Value) { string fh = f.ToString(); if (!string.IsNullOrWhiteSpace(fh)) return fh; } }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>查询同一箱中指定规格的元件表图框句柄（可能多行）</summary>
        private System.Collections.Generic.List<string> GetYuanjianFrameHandles(string projectId, string tuhao, string xianghao, string spec)
        {
            System.Collections.Generic.List<string> handles = new System.Collections.Generic.List<string>();
            try
            {
                string quoteDbPath = GetQuoteDbPath(projectId);
                // Unlike the single-handle lookups, failure here yields an empty list, never null.
                if (!File.Exists(quoteDbPath)) return handles;
                string yuanjianTableName = GetYuanjianTableByIndex(projectId, tuhao, xianghao); // xianghao 已是 tableIndex
                if (string.IsNullOrEmpty(yuanjianTableName)) return handles;
                using (var conn = new SQLiteConnection(GetConnString(quoteDbPath)))
                {
                    conn.Open();
                    // Every row with the given 规格 is returned, so the list may hold several
                    // handles, including repeated ones.
                    using (var cmd = new SQLiteCommand("SELECT 框Handle FROM \"" + yuanjianTableName.Replace("\"", "\"\"") + "\" WHERE 规格=@s;", conn))
                    {
                        cmd.Parameters.AddWithValue("@s", spec);
                        using (var reader = cmd.ExecuteReader())
                            while (reader.Read()) { object f = reader["框Handle"]; if (f != null && f != DBNull.Value) { string fh = f.ToString(); if (!string.IsNullOrWhiteSpace(fh)) handles.Add(fh); } }
                    }
                }
            }
            catch { }
            // If an exception occurs partway through reading, the handles added before it are
            // still returned.
            return handles;
        }

        /// <summary>根据当前文本句柄精确匹配元件表行，回退到全部匹配</summary>
        private System.Collections.Generic.List<string> GetYuanjianFrameHandlesByTextHandle(string projectId, string tuhao, string xianghao, string spec, string textHandle)
        {
            System.Collections.Generic.List<string> handles = new System.Collections.Generic.List<string>();
            // With no text handle this delegates to the spec-only lookup, which returns every row
            // of that spec.
            if (string.IsNullOrWhiteSpace(textHandle)) return GetYuanjianFrameHandles(projectId, tuhao, xianghao, spec);
            try
            {
                string quoteDbPath = GetQuoteDbPath(projectId);
                if (!File.Exists(quoteDbPath)) return handles;
                string yuanjianTableName = GetYuanjianTableByIndex(projectId, tuhao, xianghao);
                if (string.IsNullOrEmpty(yuanjianTableName)) return handles;
                using (var conn = new SQLiteConnection(GetConnString(quoteDbPath)))
                {
                    conn.Open();
                    EnsureColumns(conn, "\"" + yuanjianTableName.Replace("\"", "\"\"") + "\"", new[] { "文本Handle" });
                    // There is no ORDER BY or LIMIT here, so the result unites both kinds of row.
                    // Example: one row with 文本Handle=h1 plus two rows of the same 规格 with empty
                    // 文本Handle gives three handles; a row of the same spec whose recorded handle
                    // differs from h1 is left out.
                    using (var cmd = new SQLiteCommand("SELECT 框Handle FROM \"" + yuanjianTableName.Replace("\"", "\"\"") + "\" WHERE 文本Handle=@th OR (规格=@s AND (文本Handle IS NULL OR 文本Handle=''));", conn))
                    {
                        cmd.Parameters.AddWithValue("@th", textHandle);
                        cmd.Parameters.AddWithValue("@s", spec);
                        using (var reader = cmd.ExecuteReader())
                            while (reader.Read()) { object f = reader["框Handle"]; if (f != null && f != DBNull.Value) { string fh = f.ToString(); if (!string.IsNullOrWhiteSpace(fh)) handles.Add(fh); } }
                    }
                }
            }
            catch { }
            return handles;
        }

        /// <summary>严格加载用户电气元件库匹配 CSV（完整 10 列格式）
        ///   - 文件以"元件名称"开头，第 2 列"规格型号"，第 10 列"元件类型"
        ///   - 数据从第 2 行开始（第 1 行是表头）
        ///   - CSV 编码自动探测（优先 UTF-8 BOM，否则 GBK）
        ///   - 把第 10 列"元件类型"=="前缀"的行识别为同义词映射
        ///            (例如 QF⇒断路器, KM⇒接触器)</summary>
        private static void EnsureUserLibCsvLoaded()
        {
            // The whole load is wrapped so that any failure leaves the previously loaded library,
            // prefix rules and cache in place.
            try
            {
                // 搜索域：exe 目录 + 上级目录
                List<string> searchDirs = new List<string>();
                try
                {
                    // The parent of _baseDir is added to the search list first and _baseDir
                    // second; a failure resolving the parent just drops it from the list.
                    string parent = Path.GetDirectoryName(_baseDir);
                    if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
                        searchDirs.Add(parent);
                }
                catch { }
                searchDirs.Add(_baseDir);

                // The newest matching file across both directories wins; on equal write times the
                // first one found is kept, since only a strictly later time replaces it.
                string foundPath = null;
                DateTime foundTime = DateTime.MinValue;
                foreach (string dir in searchDirs)
                {
                    try
                    {
                        // The file name must start with 用户库 and end in .csv; an unreadable
                        // directory is skipped by the inner catch.
                        string[] cand = Directory.GetFiles(dir, "用户库*.csv");
                        foreach (string f in cand)
                        {
                            DateTime t = File.GetLastWriteTime(f);
                            if (foundPath == null || t > foundTime)
                            {
                                foundPath = f;
                                foundTime = t;
                            }
                        }
                    }
                    catch { }
                }
                // With no CSV found the method returns without touching an already loaded library.
                if (foundPath == null) return;

                // 路径或 mtime 与已缓存不同则重载
                if (_specNameLib != null
                    && string.Equals(foundPath, _specLibCsvPath, StringComparison.OrdinalIgnoreCase)
                    && foundTime == _specLibCsvTime)
                    return;

                // The new lists are filled locally and assigned to the static fields only after
                // the whole file has been read, so a read error never leaves a half-built library.
                List<SpecNameEntry> list = new List<SpecNameEntry>();
                List<string[]> rules = new List<string[]>();
                // 用 FileShare.ReadWrite 允许用户在 Excel 打开 CSV 同时读取
                using (FileStream fs = new FileStream(foundPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs, DetectCsvEncoding(fs)))
                {
                    string line;
                    // The header test applies to the first line that survives the blank and
                    // column-count checks; that line is skipped only when its first column is
                    // exactly 元件名称, and otherwise it is read as data.
                    bool firstRow = true;  // 表头行检测
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;  // 空行跳过
                        string[] parts = SplitCsvLine(line);
                        if (parts.Length < 2) continue;                 // 列数不足 2 跳过

                        string colName = parts[0].Trim();    // 第 1 列：元件名称
                        string colSpec = parts[1].Trim();    // 第 2 列：规格型号

                        // 第一行且第 1 列正好是"元件名称" → 跳过
                        if (firstRow)
                        {
                            firstRow = false;
                            // Any other first line falls through and is parsed as a normal entry.
                            if (colName == "元件名称") continue;
                        }

                        // 名称或规格为空 → 跳过
                        if (colName.Length == 0 || colSpec.Length == 0) continue;

                        // 第 10 列"元件类型" — 用于识别"前缀"行（L0 同义词）
                        string colType = parts.Length >= 10 ? parts[9].Trim() : "";

                        // Rows whose tenth column is 前缀 become rules of the form [uppercased spec,
                        // name] and are not added to the entry list. Example: 规格 "qf" with name
                        // 断路器 gives the rule ["QF","断路器"]; a spec of only one character is
                        // dropped.
                        if (colType == "前缀")
                        {
                            string px = colSpec.ToUpperInvariant();
                            if (px.Length >= 2) rules.Add(new string[] { px, colName });
                            continue;
                        }

                        // Normalized form, digit runs and letter skeleton are computed once per
                        // entry here, so each match only has to derive them for the query.
                        // Example: "NSX100A" gives norm "NSX100A", numbers ["100"] and skeleton
                        // "NSX".
                        string norm     = NormalizeSpec(colSpec);
                        string[] numbers = ExtractNumbers(colSpec);
                        string skeleton = ExtractSkeleton(colSpec);
                        list.Add(new SpecNameEntry {
                            Name       = colName,
                            NormSpec   = norm,
                            Numbers    = numbers,
                            Skeleton   = skeleton,
                        });
                    }
                }
                _specNameLib   = list;
                _prefixRules   = rules;       // L0 同义词表
                _specLibCsvPath = foundPath;  // 记路径
                _specLibCsvTime = foundTime;  // 记 mtime
                // Cached results came from the old library, so the cache is emptied under its lock
                // once the new lists are in place.
                lock (_specMatchCacheLock) _specMatchCache.Clear();
                WriteDebugLog($"[用户库匹配] 加载CSV: {foundPath} 条数={list.Count} 前缀规则={rules.Count}");
            }
            catch (Exception ex)
            {
                // _specNameLib 保持原值（不置 null）
                WriteDebugLog($"[用户库匹配] 加载CSV异常: {ex.Message}");
            }
        }

        /// <summary>探测 CSV 编码（优先 UTF-8 BOM，否则 GBK/936 — Excel 中文默认保存编码）</summary>
        private static Encoding DetectCsvEncoding(FileStream fs)
        {
            try
            {
                // The stream position is restored, so the StreamReader still starts at the first
                // byte and handles any BOM itself.
                long startPos = fs.Position;
                int b0 = fs.ReadByte();
                int b1 = fs.ReadByte();
                int b2 = fs.ReadByte();
                fs.Position = startPos;  // 复位
                // Only the three-byte UTF-8 BOM selects UTF-8; a file shorter than three bytes
                // gets -1 values here and falls through.
                if (b0 == 0xEF && b1 == 0xBB && b2 == 0xBF) return Encoding.UTF8;
            }
            catch { }
            // Every file without a UTF-8 BOM, BOM-less UTF-8 included, is decoded as GBK.
            return Encoding.GetEncoding("GBK");  // 936 简体中文 (Excel 默认保存编码)
        }

        /// <summary>按逗号分割 CSV 一行 (简易实现，支持 "" 字符串内引号，不支持换行字段)</summary>
        private static string[] SplitCsvLine(string line)
        {
            List<string> parts = new List<string>();
            StringBuilder current = new StringBuilder();
            // A quote toggles quoted mode and is not kept, while a doubled quote inside a quoted
            // field adds one literal quote. Example: a,"b,""c""",d splits into a, then b,"c" with
            // the comma kept, then d.
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == ',' && !inQuotes)
                {
                    parts.Add(current.ToString());
                    current.Length = 0;
                }
                else
                {
                    current.Append(c);
                }
            }
            // The last field is always added, so an empty line gives one empty field and a
            // trailing comma gives a trailing empty field.
            parts.Add(current.ToString());
            return parts.ToArray();
        }

        /// <summary>规格型号规整化 —— 移除空格/制表符/全角空格 + 全角转半角
        ///   移除 - / * × · 等分隔符（视为等价）
        ///   转大写（V 和 v 应视为同一标识）</summary>
        private static string NormalizeSpec(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c0 in s)
            {
                // Full-width ASCII forms U+FF01 to U+FF5E are shifted down to their half-width
                // characters and the ideographic space becomes a normal space. Example: "ＮＳＸ－１００
                // a" becomes "NSX100A", because the converted dash and the spaces are dropped and
                // "a" is uppercased.
                char c = c0;
                // 全角字符 → 半角
                if (c >= '\uFF01' && c <= '\uFF5E')
                    c = (char)(c - 0xFF01 + '!');
                else if (c == '\u3000')
                    c = ' ';
                // 跳过空白
                if (c == ' ' || c == '\t') continue;
                // 分隔符跳过（connector/dash/星/点）—— "-" "/" "*" 等视为等价
                if (IsSpecSeparator(c)) continue;
                // Separator removal also drops the decimal point, so "2.5A" and "25A" normalize to
                // the same "25A".
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>规格分隔符集合。这些字符在编码中间出现时等价于空格。</summary>
        private static bool IsSpecSeparator(char c)
        {
            // Both ASCII and full-width punctuation appear in the set; NormalizeSpec converts
            // full-width characters before this test, so it sees their half-width forms.
            switch (c)
            {
                case '-': case '/': case '*': case '×':
                case '·': case '.': case '、': case ',':
                case '，': case '(': case ')': case '（':
                case '）': case '#': case '+': case '_':
                case ':': case '：': case '~': case '～':
                    return true;
                default: return false;
            }
        }

        /// <summary>归一但保留分隔符（用于 token 分离）</summary>
        private static string NormalizeKeepSeparators(string s)
        {
            // Applies the same width conversion and uppercasing as NormalizeSpec but removes
            // nothing, so separators still split digit runs and letters for the number and
            // skeleton extractors.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c0 in s)
            {
                char c = c0;
                if (c >= '\uFF01' && c <= '\uFF5E') c = (char)(c - 0xFF01 + '!');
                else if (c == '\u3000') c = ' ';
                if (c == '\t') c = ' ';
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>规格编码中抽取数字串（返回各连续数字序列）。
        /// 例如 "VIGI63H/4300A/4P" → ["63","4300","4"]；"TERMISEC T60HB" → ["60"]</summary>
        private static string[] ExtractNumbers(string spec)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(spec)) return result.ToArray();
            // Working on the width-converted string means full-width digits count as digits too.
            string ns = NormalizeKeepSeparators(spec);
            StringBuilder cur = new StringBuilder();
            // Any non-digit ends a run, so "2.5" gives ["2","5"]; runs stay strings, so "063" and
            // "63" are different numbers in every later comparison.
            foreach (char c in ns)
            {
                if (c >= '0' && c <= '9')
                {
                    cur.Append(c);
                }
                else if (cur.Length > 0)
                {
                    result.Add(cur.ToString());
                    cur.Length = 0;
                }
            }
            if (cur.Length > 0) result.Add(cur.ToString());
            return result.ToArray();
        }

        /// <summary>严格数字序列相等</summary>
        private static bool NumbersEqual(string[] a, string[] b)
        {
            // Comparison is positional and by string, so ["4","63"] does not equal ["63","4"].
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>数字序列兼容性 —— 较短序列按顺序全部出现在较长序列中（有序子序列）即兼容</summary>
        private static bool NumbersCompatible(string[] a, string[] b)
        {
            if (a == null || b == null) return false;
            // When both sequences have the same length the first argument is treated as the
            // shorter one.
            string[] shortSeq = (a.Length <= b.Length) ? a : b;
            string[] longSeq  = (a.Length <= b.Length) ? b : a;
            // An empty short sequence is compatible with any sequence, so a spec without digits
            // passes this test against every entry.
            if (longSeq.Length == 0) return shortSeq.Length == 0;
            int si = 0;
            // A greedy left-to-right scan is enough to test for an ordered subsequence. Example:
            // short ["63","4"] and long ["63","4300","4"] match 63, skip 4300 and match 4, so the
            // result is true.
            foreach (string tok in longSeq)
            {
                if (si < shortSeq.Length && tok == shortSeq[si]) si++;
            }
            return si == shortSeq.Length;
        }

        /// <summary>严格相等 OR 兼容性匹配：处理编码拆分/合并变化（含 L3 孤立数字剥离）</summary>
        private static bool NumbersEqualEx(string[] a, string[] b)
        {
            if (a == null || b == null) return false;
            // The cheap exact comparison runs first, then digit-splitting in each direction, then
            // the repeated-number drop in each direction; the first success ends the check.
            if (NumbersEqual(a, b)) return true;
            if (TrySplitAndCompatible(a, b)) return true;
            if (TrySplitAndCompatible(b, a)) return true;
            // L3：ARG3-160AD2 ↔ ARG3-160 等尾随梯级数字不同场景
            // 规则：drop 一个长 ≥2 位的数字要求 seq 有重复数字，确保是单位/型号梯级噪音（非编码数字）
            // 以下 guard 杜绝单数字无后缀场景（如 11YU / NXM-63H 等同型号变体）误命
            if (TryDropFrameCurrent(a, b)) return true;
            if (TryDropFrameCurrent(b, a)) return true;
            return false;
        }

        /// <summary>L3：尝试 drop seq 中的重复长数字使 seq ≡ other。
        /// guard: 必须至少有一个长度 ≥2 的重复数字（过滤 11YU 之类根本无后缀型号）</summary>
        private static bool TryDropFrameCurrent(string[] seq, string[] other)
        {
            // Only one token is removed, and only a token of two or more digits that occurs at
            // least twice in seq. Example: ["100","4","100"] against ["100","4","63"] fails as is,
            // but dropping the last 100 gives ["100","4"], which is compatible.
            for (int i = 0; i < seq.Length; i++)
            {
                string t = seq[i];
                if (t == null || t.Length < 2) continue;  // 单数字不 drop（避免 11 vs 0 误命）
                int dupCount = 0;
                foreach (string x in seq) if (x == t) dupCount++;
                if (dupCount < 2) continue;                // 必须至少 2 个相同数字
                var newSeq = new List<string>(seq.Length - 1);
                for (int j = 0; j < seq.Length; j++)
                    if (j != i) newSeq.Add(seq[j]);
                if (NumbersCompatible(newSeq.ToArray(), other)) return true;
            }
            return false;
        }

        /// <summary>对 seq 中每个数字位置尝试"字符切割"，看能否让 seq ≡ other</summary>
        private static bool TrySplitAndCompatible(string[] seq, string[] other)
        {
            // Each token of length L is tried at every one of its L-1 split points. Example:
            // ["3200","4"] against ["32","4"] fails as is, but splitting 3200 after two digits
            // gives ["32","00","4"], which contains ["32","4"] in order.
            for (int i = 0; i < seq.Length; i++)
            {
                string t = seq[i];
                if (t == null || t.Length < 2) continue;
                for (int s = 1; s < t.Length; s++)
                {
                    var newSeq = new List<string>(seq.Length + 1);
                    for (int j = 0; j < seq.Length; j++)
                    {
                        if (j == i)
                        {
                            newSeq.Add(t.Substring(0, s));
                            newSeq.Add(t.Substring(s));
                        }
                        else
                        {
                            newSeq.Add(seq[j]);
                        }
                    }
                    if (NumbersCompatible(newSeq.ToArray(), other)) return true;
                }
            }
            return false;
        }

        /// <summary>提取骨架 —— 仅保留大写字母（如 VIGI）
        /// 末尾遇到 "数字+A/V/W/VA/KW/HZ/KA" 单位时停止</summary>
        private static string ExtractSkeleton(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return "";
            string ns = NormalizeKeepSeparators(spec);
            StringBuilder sb = new StringBuilder();
            // 遇末尾单位尾缀停止.
            for (int i = 0; i < ns.Length; i++)
            {
                char c = ns[i];
                if (c >= 'A' && c <= 'Z')
                {
                    // The stop applies only when a letter follows a digit and the rest of the
                    // string, trimmed, is a unit of at most two characters. Example: "NSX100A"
                    // gives "NSX", while in "NSX100A/3P" the remainder "A/3P" is too long, so A
                    // and P are kept, giving "NSXAP".
                    if (i > 0 && ns[i - 1] >= '0' && ns[i - 1] <= '9' && IsTailUnit(ns.Substring(i)))
                        break; // 数字+单位尾缀，停骨架
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The remainder is trimmed and must be exactly one of A, V, W, VA, HZ, KA or KW; the
        /// comparison is case-sensitive, and callers pass already uppercased text.
        /// </summary>
        private static bool IsTailUnit(string rest)
        {
            if (string.IsNullOrEmpty(rest)) return false;
            string r = rest.Trim();
            if (r.Length > 2) return false;
            return r == "A" || r == "V" || r == "W" || r == "VA" || r == "HZ" || r == "KA" || r == "KW";
        }

        /// <summary>Levenshtein 编辑距离 (滚动数组, 内存 O(m))</summary>
        private static int LevenshteinDistance(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return string.IsNullOrEmpty(b) ? 0 : b.Length;
            if (string.IsNullOrEmpty(b)) return a.Length;
            int n = a.Length, m = b.Length;
            // Only two rows are kept, sized by the length of b; after each row the arrays are
            // swapped, so prev always holds the last finished row.
            int[] prev = new int[m + 1], cur = new int[m + 1];
            for (int j = 0; j <= m; j++) prev[j] = j;
            for (int i = 1; i <= n; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= m; j++)
                {
                    int cost = (a[i - 1] == b[j - 1]) ? 0 : 1;
                    int del = prev[j] + 1;
                    int ins = cur[j - 1] + 1;
                    int sub = prev[j - 1] + cost;
                    // Example: "NSX100" against "NSX160" needs one substitution, so the distance
                    // is 1.
                    cur[j] = Math.Min(del, Math.Min(ins, sub));
                }
                int[] tmp = prev; prev = cur; cur = tmp;
            }
            return prev[m];
        }

        /// <summary>前置清理 —— 去掉规格前的数量前缀（如 "2xNSX100" → "NSX100"）
        ///   以及 "数值+单位" 前缀（单位限 MA/A/V/W/KW/HZ，其后须紧跟大写字母）</summary>
        private static string CleanLeadingNoise(string spec)
        {
            // A null or empty spec comes back unchanged.
            if (string.IsNullOrEmpty(spec)) return spec;
            string s = spec.Trim();
            // Strings of three or more characters are checked for a count prefix: a digit run,
            // then x, X, × or *, then an uppercase A to Z letter. Example: "2xNSX100" becomes
            // "NSX100", while "2xnsx100" is kept because the letter after x is lowercase.
            if (s.Length > 2)
            {
                char first = s[0];
                if (first >= '0' && first <= '9')
                {
                    int i = 0;
                    while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                    if (i < s.Length && (s[i] == 'x' || s[i] == 'X' || s[i] == '×' || s[i] == '*'))
                    {
                        int next = i + 1;
                        if (next < s.Length && s[next] >= 'A' && s[next] <= 'Z') return s.Substring(next);
                    }
                }
            }
            int numEnd = 0;
            while (numEnd < s.Length && ((s[numEnd] >= '0' && s[numEnd] <= '9') || s[numEnd] == '.')) numEnd++;
            if (numEnd == 0 || numEnd >= s.Length) return spec;
            int unitEnd = numEnd;
            while (unitEnd < s.Length && unitEnd - numEnd <= 3 && s[unitEnd] >= 'A' && s[unitEnd] <= 'z') unitEnd++;
            if (unitEnd == numEnd || unitEnd >= s.Length) return spec;
            string unit = s.Substring(numEnd, unitEnd - numEnd).ToUpperInvariant();
            if (unit != "MA" && unit != "A" && unit != "V" && unit != "W" && unit != "KW" && unit != "HZ") return spec;
            char after = s[unitEnd];
            if (after < 'A' || after > 'Z') return spec;
            return s.Substring(unitEnd);
        }

        /// <summary>规格型号 → 元件名称（带结果缓存）</summary>
        private static string MatchSpecName(string spec)
        {
            // Blank specs return null without loading the library or touching the cache.
            if (string.IsNullOrWhiteSpace(spec)) return null;
            string cached;
            // The library is checked first: a changed CSV reloads and clears the cache, so cached
            // names and nulls do not outlive the file they came from.
            EnsureUserLibCsvLoaded();
            lock (_specMatchCacheLock)
            {
                // The cache is keyed by the raw spec string, so "NSX100" and "nsx100" or a version
                // with extra spaces are separate entries even though they normalize alike.
                if (_specMatchCache.TryGetValue(spec, out cached)) return cached;
            }
            // Matching runs outside the lock, so two threads can match the same spec at once; the
            // later store simply overwrites the earlier one.
            string result = MatchSpecNameCore(spec);
            lock (_specMatchCacheLock)
            {
                // Null results are cached as well, so an unmatched spec is not re-matched until
                // the cache is cleared. Clearing is wholesale once the cache passes 20000 entries
                // or the library CSV is reloaded.
                if (_specMatchCache.Count > 20000) _specMatchCache.Clear();
                _specMatchCache[spec] = result;
            }
            return result;
        }

        /// <summary>分层匹配：L0 前缀规则 → L0.5 国标 → L1 相等 → L2 包含 → L3 模糊 → L4 骨架 → L5 大电流启发</summary>
        private static string MatchSpecNameCore(string spec)
        {
            if (string.IsNullOrWhiteSpace(spec)) return null;
            // Everything below, including the log text and the L5 checks, works on the spec after
            // the count prefix is removed.
            spec = CleanLeadingNoise(spec);
            // MatchSpecName, its only caller, has already loaded the library.
            if (_specNameLib == null || _specNameLib.Count == 0) return null;
            // A spec made only of spaces and separators normalizes to an empty string and is not
            // matched.
            string norm = NormalizeSpec(spec);
            if (norm.Length == 0) return null;
            string[] numbers = ExtractNumbers(spec);
            string matched = null;
            string via = "none";

            // L0 前缀规则
            string byPrefix = MatchByPrefixRule(spec);
            // The prefix rules and the national-standard code check run before any library entry
            // is compared, so when either returns a name the library layers are not reached; these
            // two results are logged here and returned at once.
            if (byPrefix != null)
            {
                WriteDebugLog("[用户库匹配] 「" + spec + "」 → " + byPrefix + " via L0规则");
                return byPrefix;
            }

            // L0.5 国标
            string byGbCode = MatchByGbCode(spec);
            if (byGbCode != null)
            {
                WriteDebugLog("[用户库匹配] 「" + spec + "」 → " + byGbCode + " via L0.5国标");
                return byGbCode;
            }

            // L1 相等
            foreach (SpecNameEntry entry in _specNameLib)
            {
                // The first entry in file order with an identical normalized spec wins; later
                // duplicates with other names are never considered.
                if (entry.NormSpec == norm)
                {
                    matched = entry.Name;
                    via = "L1相等";
                    break;
                }
            }

            // L2 包含（长度比 ≥ 0.6 且数字兼容）
            if (matched == null)
            {
                foreach (SpecNameEntry entry in _specNameLib)
                {
                    if (entry.NormSpec.Length == 0) continue;
                    // Containment is tested both ways, and the first qualifying entry in file
                    // order is taken, not the closest one. Example: query "NSX100F" (7 chars)
                    // against entry "NSX100" (6 chars) passes, since 6/7 is about 0.86 and the
                    // numbers [100] and [100] are compatible; "NSX" against "NSX100F" fails at
                    // 3/7, about 0.43.
                    bool contains = entry.NormSpec.Contains(norm) || norm.Contains(entry.NormSpec);
                    if (!contains) continue;
                    int minLen = Math.Min(entry.NormSpec.Length, norm.Length);
                    int maxLen = Math.Max(entry.NormSpec.Length, norm.Length);
                    if (maxLen == 0 || (double)minLen / maxLen < 0.6) continue;
                    if (!NumbersCompatible(numbers, entry.Numbers)) continue;
                    matched = entry.Name;
                    via = "L2包含";
                    break;
                }
            }

            // L3 模糊（编辑距离相似度 ≥ 0.7，且最优唯一）
            if (matched == null)
            {
                string bestName = null;
                double bestScore = 0;
                int bestCount = 0;
                foreach (SpecNameEntry entry in _specNameLib)
                {
                    if (entry.NormSpec.Length == 0) continue;
                    // The digit sequences must pass the extended comparison before any string
                    // distance is computed.
                    if (!NumbersEqualEx(numbers, entry.Numbers)) continue;
                    int maxLen = Math.Max(norm.Length, entry.NormSpec.Length);
                    // Entries whose length differs from the query by more than 30% of the longer
                    // length are skipped. Example: lengths 10 and 7 differ by 3, and 30 is not
                    // greater than 30, so the entry is kept; lengths 10 and 6 give 40 > 30 and are
                    // skipped.
                    if (Math.Abs(norm.Length - entry.NormSpec.Length) * 10 > maxLen * 3) continue;
                    int dist = LevenshteinDistance(norm, entry.NormSpec);
                    // The score is one minus the distance scaled by the longer length. Example:
                    // "NSX160F" against "NSX100F" has distance 1 over length 7, about 0.857, which
                    // passes the 0.7 threshold.
                    double score = 1.0 - (double)dist / maxLen;
                    if (score < 0.7) continue;
                    // A clearly higher score resets the count to one; a score within 0.0001 of the
                    // best counts as a tie only when its name differs from the current best, so
                    // repeated entries with the same name do not create ambiguity.
                    if (score > bestScore + 0.0001)
                    {
                        bestScore = score;
                        bestName = entry.Name;
                        bestCount = 1;
                    }
                    else if (Math.Abs(score - bestScore) <= 0.0001 && bestName != entry.Name)
                    {
                        bestCount++;
                    }
                }
                // Two or more distinct names sharing the top score leave L3 without a match and
                // hand the spec to the next layer.
                if (bestCount == 1 && bestName != null)
                {
                    matched = bestName;
                    via = "L3模糊";
                }
            }

            // L4 骨架（字母骨架相同 + 数字兼容，数字个数差最小者）
            if (matched == null)
            {
                string skeleton = ExtractSkeleton(spec);
                // The skeleton of the cleaned query must have at least three letters, and entries
                // are compared only when their own skeleton does too.
                if (skeleton.Length >= 3)
                {
                    string bestName = null;
                    int bestDiff = int.MaxValue;
                    foreach (SpecNameEntry entry in _specNameLib)
                    {
                        if (entry.Skeleton == null || entry.Skeleton.Length < 3) continue;
                        if (entry.Skeleton != skeleton) continue;
                        if (!NumbersCompatible(numbers, entry.Numbers)) continue;
                        // The entry closest in digit count wins; on equal difference the earlier
                        // entry stays, since only a strictly smaller difference replaces it, and
                        // ties between different names are not treated as ambiguous here.
                        int diff = Math.Abs(numbers.Length - entry.Numbers.Length);
                        if (diff < bestDiff)
                        {
                            bestDiff = diff;
                            bestName = entry.Name;
                        }
                    }
                    if (bestName != null)
                    {
                        matched = bestName;
                        via = "L4骨架";
                    }
                }
            }

            // L5 大电流启发（1600~6300A + 3P/4P + 含 W）
            if (matched == null)
            {
                string upper = spec.Trim().ToUpperInvariant();
                bool bigCurrent = false;
                // Any digit run whose value lies between 1600 and 6300 inclusive sets the
                // large-current flag; runs that do not fit in a long are ignored.
                foreach (string n in numbers)
                {
                    long value;
                    if (long.TryParse(n, out value) && value >= 1600L && value <= 6300L)
                    {
                        bigCurrent = true;
                        break;
                    }
                }
                // Poles are recognized as /3P, /4P, a space before 3P or 4P, or a 3P or 4P ending.
                bool hasPoles = upper.Contains("/3P") || upper.Contains("/4P") || upper.Contains(" 3P") || upper.Contains(" 4P") || upper.EndsWith("3P") || upper.EndsWith("4P");
                bool hasW = upper.IndexOf('W') >= 0;
                if (bigCurrent && hasPoles && hasW)
                {
                    matched = (upper.IndexOf('I') >= 0 || upper.IndexOf('E') >= 0) ? "智能断路器" : "万能式断路器";
                    via = "L5大电流启发";
                }
            }

            // One log line is written for every spec that reaches the library layers, whether it
            // matched or not, naming the layer that produced the name.
            WriteDebugLog("[用户库匹配] 「" + spec + "」 norm=" + norm + " nums=[" + string.Join(",", numbers) + "] → " + (matched == null ? "(未匹配)" : matched + " via " + via));
            return matched;
        }

        // ==================== DeepSeek 自动命名 ====================

        private string DeepSeekConfigPath
        {
            // The path is resolved through GetDbFullPath on every read; nothing is stored in this
            // class.
            get { return GetDbFullPath("deepseek.json"); }
        }

        /// <summary>
        /// The cache file path is resolved the same way, on each access.
        /// </summary>
        private string DeepSeekCachePath
        {
            get { return GetDbFullPath("deepseek_cache.json"); }
        }
    }
}
