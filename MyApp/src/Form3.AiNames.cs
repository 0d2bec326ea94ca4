/*
 * Resolves component names for part spec strings: first from local rules (a two-letter GB class
 * code or a vendor prefix table), then, for specs those miss, from a DeepSeek chat-completions
 * call in the background. The AI path runs AiFillMissingNames or StartNextAiBatch, then
 * RunAiBatch, whose worker calls CallDeepSeekMatch. When the worker ends, the results are appended
 * to the newest user-library CSV, written into empty name cells of the quote table, shown on the
 * panel, and any queued specs start the next batch. _aiLock guards _aiRunning, _aiPendingSpecs and
 * _aiPendingTbl, so only one batch runs at a time. _dsConfig and _dsCache hold the JSON config and
 * answer cache, loaded once and reused until cleared. Two helpers also read and insert rows in the
 * per-project quote SQLite database.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace MyApp
{
    public partial class Form3 : Form
    {
        // ==================== DeepSeek AI 型号匹配 ====================
        private DeepSeekConfig LoadDsConfig()
        {
            // The config is read from disk only on the first call; later calls return the same
            // object, so changes made to it elsewhere are seen here without a reload.
            if (_dsConfig != null) return _dsConfig;
            // Whatever the defaults of DeepSeekConfig are, they stay in place for any key the file
            // lacks, and for every key when the file is missing or any read or parse step throws.
            DeepSeekConfig cfg = new DeepSeekConfig();
            try
            {
                if (File.Exists(DeepSeekConfigPath))
                {
                    string json = File.ReadAllText(DeepSeekConfigPath, Encoding.UTF8);
                    // SimpleJsonParse returns every value as a string, so an unquoted true in the
                    // file arrives here as the text "true".
                    Hashtable ht = SimpleJsonParse(json);
                    if (ht.ContainsKey("ApiKey")) cfg.ApiKey = (string)ht["ApiKey"] ?? "";
                    if (ht.ContainsKey("BaseUrl")) cfg.BaseUrl = (string)ht["BaseUrl"] ?? "https://api.deepseek.com";
                    if (ht.ContainsKey("Model")) cfg.Model = (string)ht["Model"] ?? "deepseek-v4-flash";
                    // Enabled is on only for the exact text "true", while WebSearch stays on for
                    // anything except "false". A missing or odd value therefore gives
                    // Enabled=false and WebSearch=true.
                    if (ht.ContainsKey("Enabled")) cfg.Enabled = ((string)ht["Enabled"] ?? "").Trim() == "true";
                    if (ht.ContainsKey("WebSearch")) cfg.WebSearch = ((string)ht["WebSearch"] ?? "").Trim() != "false";
                    // 旧模型名 deepseek-chat/deepseek-reasoner 自动迁移到 flash
                    if (cfg.Model == "deepseek-chat" || cfg.Model == "deepseek-reasoner") cfg.Model = "deepseek-v4-flash";
                }
            }
            catch { }
            // The result is cached even when the file could not be read, so a broken file gives
            // defaults for the rest of the session unless SaveDsConfig replaces it.
            _dsConfig = cfg;
            return cfg;
        }

        /// <summary>
        /// Writes the config as a small hand-built JSON object whose field names match what
        /// LoadDsConfig reads back. Enabled and WebSearch are written unquoted; SimpleJsonParse
        /// still returns them as the text true or false.
        /// </summary>
        private void SaveDsConfig(DeepSeekConfig cfg)
        {
            try
            {
                // In the three string fields only double quotes are escaped with a backslash;
                // SimpleJsonParse undoes that by taking the character after any backslash
                // literally.
                string json = "{\n  \"ApiKey\": \"" + (cfg.ApiKey ?? "").Replace("\"", "\\\"") + "\",\n  \"BaseUrl\": \"" + (cfg.BaseUrl ?? "").Replace("\"", "\\\"") + "\",\n  \"Model\": \"" + (cfg.Model ?? "").Replace("\"", "\\\"") + "\",\n  \"Enabled\": " + (cfg.Enabled ? "true" : "false") + ",\n  \"WebSearch\": " + (cfg.WebSearch ? "true" : "false") + "\n}";
                File.WriteAllText(DeepSeekConfigPath, json, Encoding.UTF8);
                // The in-memory copy is replaced only after the write succeeds; on failure the
                // previous _dsConfig object stays cached.
                _dsConfig = cfg;
            }
            catch (Exception e) { Log("[DeepSeek配置] 保存失败: " + e.Message); }
        }

        /// <summary>
        /// Loads the spec→name answer cache once and keeps it in _dsCache; a missing or unreadable
        /// file gives an empty table instead of an error.
        /// </summary>
        private Hashtable LoadDsCache()
        {
            if (_dsCache != null) return _dsCache;
            Hashtable cache = new Hashtable();
            try
            {
                if (File.Exists(DeepSeekCachePath))
                {
                    string json = File.ReadAllText(DeepSeekCachePath, Encoding.UTF8);
                    Hashtable ht = SimpleJsonParse(json);
                    // Keys and values are forced to strings so the rest of the code can cast cache
                    // entries to string without checks.
                    foreach (System.Collections.DictionaryEntry de in ht)
                        cache[de.Key.ToString()] = (de.Value ?? "").ToString();
                }
            }
            catch { }
            _dsCache = cache;
            return cache;
        }

        /// <summary>
        /// Rewrites the whole cache file from _dsCache on each call. Nothing happens if the cache
        /// was never loaded, or after the settings dialog cleared it.
        /// </summary>
        private void SaveDsCache()
        {
            if (_dsCache == null) return;
            try
            {
                StringBuilder sb = new StringBuilder("{\n");
                bool first = true;
                foreach (System.Collections.DictionaryEntry de in _dsCache)
                {
                    if (!first) sb.Append(",\n");
                    // Backslashes are escaped before quotes so the backslashes added for quotes
                    // are not doubled again. SimpleJsonParse then restores both by keeping the
                    // character after each backslash, so a spec like A"B round-trips as A"B.
                    sb.Append("  \"" + de.Key.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\": \"" + de.Value.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                    first = false;
                }
                sb.Append("\n}");
                File.WriteAllText(DeepSeekCachePath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception e) { Log("[DeepSeek缓存] 保存失败: " + e.Message); }
        }

        // 粗糙 JSON 解析(无第三方依赖)
        private static Hashtable SimpleJsonParse(string json)
        {
            // A flat key/value scanner, not a general JSON parser. Only pairs at nesting depth 1
            // are stored, and every value is kept as trimmed text, such as true or 3000. For
            // example, {"a":"x","b":true} yields a→x and b→true. Text inside deeper objects or
            // arrays is not split out but runs into the current key or value. A repeated key keeps
            // its last value.
            Hashtable ht = new Hashtable();
            if (string.IsNullOrEmpty(json)) return ht;
            int depth = 0;
            bool inStr = false;
            StringBuilder key = new StringBuilder(), val = new StringBuilder();
            bool inKey = true;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inStr)
                {
                    // An escape keeps only the following character, so \" gives " and \\ gives \,
                    // but \n gives the letter n, not a newline.
                    if (c == '\\' && i + 1 < json.Length) { (inKey ? key : val).Append(json[++i]); continue; }
                    if (c == '"') { inStr = false; continue; }
                    (inKey ? key : val).Append(c);
                    continue;
                }
                if (c == '"') { inStr = true; continue; }
                if (c == '{' || c == '[') { depth++; continue; }
                // A closing bracket at depth 1 stores the last pair, which has no trailing comma;
                // key and value buffers are reset so a second top-level object starts clean.
                if (c == '}' || c == ']') { if (depth == 1 && key.Length > 0) { ht[key.ToString()] = val.ToString().Trim(); key.Length = 0; val.Length = 0; inKey = true; } depth--; continue; }
                // The colon switches input from key to value only at the top level; colons inside
                // nested objects are dropped.
                if (c == ':' && depth == 1) { inKey = false; val.Length = 0; continue; }
                if (c == ',' && depth == 1) { if (key.Length > 0) ht[key.ToString()] = val.ToString().Trim(); key.Length = 0; val.Length = 0; inKey = true; continue; }
                // Characters outside quotes are kept only while reading a value, so unquoted
                // tokens like numbers and true survive, while whitespace and any stray text in key
                // position are dropped.
                if (!inKey && !char.IsWhiteSpace(c)) val.Append(c);
            }
            // Stores a final pair when the input ends without a closing brace, as happens with
            // truncated model output.
            if (key.Length > 0) ht[key.ToString()] = val.ToString().Trim();
            return ht;
        }

        // ============================================================
        // 国标前2位字母代码匹配:
        // 规格文本前 2 位为字母、第 3 位为数字或分隔符时,
        // 取前 2 位构成代码,查 s_GbClassCodes 映射到标准类别名。
        //
        // 函数返回 null 表示前 2 位不构成已知代码(匹配失败),调用方应继续走下一步。
        // ============================================================
        private static string MatchByGbCode(string spec)
        {
            // Letters are tested with explicit ASCII ranges, so full-width or other non-ASCII
            // letters never form a code.
            if (string.IsNullOrWhiteSpace(spec)) return null;
            string s = spec.Trim();
            if (s.Length < 3) return null;
            // 前 2 位必须都是字母
            if (!((s[0] >= 'A' && s[0] <= 'Z') || (s[0] >= 'a' && s[0] <= 'z'))) return null;
            if (!((s[1] >= 'A' && s[1] <= 'Z') || (s[1] >= 'a' && s[1] <= 'z'))) return null;
            // 第 3 位要么是数字,要么是分隔符(-, 空格, /),表示 2 字母完整代码
            // (如 NSXM-100F 的 3-4 位 'SX' 可能是 NSX 的一部分,不能只看前 2 位)
            if (s.Length > 2)
            {
                char c3 = s[2];
                // Example: "DZ47-63" has '4' third and gives the code DZ, while "NSX100" has 'X'
                // third and returns null before any lookup.
                bool isNumOrSep = (c3 >= '0' && c3 <= '9') || c3 == '-' || c3 == ' ' || c3 == '/';
                if (!isNumOrSep) return null;
            }
            string code = s.Substring(0, 2).ToUpperInvariant();
            // The code is upper-cased first, so "dz47" and "DZ47" look up the same entry. A code
            // the table lacks, or an entry that is not a string, gives null.
            return s_GbClassCodes[code] as string;
        }

        // 厂商自定义前缀(约定/简写)匹配:按前缀长度从长到短查规则表。
        private static string MatchByPrefixRule(string spec)
        {
            // Matching is case-insensitive only because the spec is upper-cased here; rule
            // prefixes must be stored in upper case to ever match.
            if (string.IsNullOrWhiteSpace(spec)) return null;
            string upper = spec.Trim().ToUpperInvariant();
            if (upper.Length < 2) return null;
            // 规则表为空时使用内嵌默认规则
            List<string[]> rules = _prefixRules;
            // The built-in rules are copied into _prefixRules itself, so this fill happens only
            // while that list is empty; after it, any rules added elsewhere are the only ones
            // consulted.
            if (rules.Count == 0)
            {
                // 从内嵌默认规则初始化
                for (int i = 0; i < s_BuiltinPrefixRules.GetLength(0); i++)
                    rules.Add(new string[] { s_BuiltinPrefixRules[i, 0], s_BuiltinPrefixRules[i, 1] });
                _prefixRules = rules;
            }

            // Longest prefix wins: "NM1-100" is tried as "NM1-100", then "NM1-10", and so on down
            // to "NM", returning on the first exact match. A rule longer than 7 or shorter than 2
            // characters is never reached.
            for (int len = 7; len >= 2; len--)
            {
                if (upper.Length < len) continue;
                string cand = upper.Substring(0, len);
                foreach (string[] r in rules)
                {
                    if (r[0].Length != len) continue;
                    if (r[0] != cand) continue;
                    return r[1];
                }
            }
            return null;
        }

        // ==================== AI 异步补全(静默 + 串行批处理 + 待办队列) ====================
        // 本机规则匹配不到 → 异步发给 DeepSeek 补;批次进行中时入队。

        /// <summary>
        /// 异步给本机规则匹配失败的规格批量追加元器件名(进行中入队)。
        /// </summary>
        private void AiFillMissingNames(List<string> failedSpecs, string tblName)
        {
            // Nothing is queued or sent when the AI option is off or no API key is set, so failed
            // specs are simply dropped in that case.
            if (failedSpecs == null || failedSpecs.Count == 0) return;
            DeepSeekConfig cfg = LoadDsConfig();
            if (!cfg.Enabled || string.IsNullOrWhiteSpace(cfg.ApiKey)) return;

            // 队列锁:只锁连接状态与队列,不阻塞 UI
            lock (_aiLock)
            {
                // The pending list skips specs already queued, but not specs in the running batch,
                // so such a spec can be sent twice.
                if (_aiRunning)
                {
                    // 当前批处理进行中 → 入队,等此批完成后接力
                    foreach (string s in failedSpecs) if (!_aiPendingSpecs.Contains(s)) _aiPendingSpecs.Add(s);
                    // The pending queue takes the table of the first specs queued, not the
                    // running batch's table, which that batch writes on its own.
                    if (_aiPendingTbl == null) _aiPendingTbl = tblName;
                    Log("[AI队列] 批次进行中," + failedSpecs.Count + " 条已加入待办(累计 " + _aiPendingSpecs.Count + ")");
                    return;
                }
                // The flag is set inside the lock but the batch is started outside it, so a second
                // caller arriving now sees _aiRunning and queues instead.
                _aiRunning = true;
                _aiPendingTbl = null;
            }

            // Only a non-empty list with AI enabled reaches here, and _aiRunning is now true until
            // a completion handler finds the queue empty.
            RunAiBatch(failedSpecs, tblName);
        }

        /// <summary>
        /// 发起一批异步 DeepSeek 匹配。完成后:优先入队接力下一批,否则结束并收口。
        /// </summary>
        private void RunAiBatch(List<string> specs, string tblName)
        {
            // DoWork runs CallDeepSeekMatch on a pool thread. RunWorkerCompleted runs on the
            // synchronization context captured when RunWorkerAsync was called, which is the UI
            // thread if started from there, so the table update and panel refresh below need that.
            BackgroundWorker bgw = new BackgroundWorker();
            bgw.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                // CallDeepSeekMatch catches its own errors and returns whatever it has, so e.Error
                // is set only by failures outside its try block.
                e.Result = CallDeepSeekMatch(specs);
            };
            bgw.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                try
                {
                    // e.Result is read before e.Error is checked; after an error it is not used,
                    // as the branch below shows.
                    Hashtable aiResults = e.Result as Hashtable;
                    if (e.Error != null) Log("[DeepSeek异步] 失败: " + e.Error.Message);
                    else if (aiResults != null && aiResults.Count > 0)
                    {
                        // 1) 入库:AI 结果追加到用户库CSV(覆盖 GB 码字典可能给的错误名)
                        try { AppendAiResultsToUserLibCsv(aiResults); } catch (Exception ie) { Log("[AI入库] 失败: " + ie.Message); }
                        // 2) 把 AI 名写到未匹配到名称的排队行上(本次就清零)
                        try
                        {
                            // Writes the names only into rows of the batch's table whose name is
                            // still empty; names already filled by hand are kept.
                            int updated = UpdateEmptyNameRows(tblName, aiResults);
                            Log("[AI补全完成] 本批 " + specs.Count + " 条,回填 " + updated + " 行");
                        }
                        catch (Exception ue) { Log("[AI补全] 写表失败: " + ue.Message); }
                    }
                    // 刷新 UI(若用户停在素材库面板同表)
                    try { SpecNameLibRefreshPanelOnly(false); } catch { }
                }
                catch { }
                // Whatever happened above, this block runs, so a failed batch still releases
                // _aiRunning or hands off to the queued specs.
                lock (_aiLock)
                {
                    // 优先从待办队列接力(不阻塞 UI,极大降低排队延迟)
                    if (_aiPendingSpecs.Count > 0)
                    {
                        // The queue is copied and cleared under the lock, so specs that arrive
                        // while the next batch runs start a fresh queue.
                        List<string> next = new List<string>(_aiPendingSpecs);
                        _aiPendingSpecs.Clear();
                        string nextTbl = _aiPendingTbl;
                        _aiPendingTbl = null;
                        Log("[AI队列] 接力下一批 " + next.Count + " 条");
                        // The next batch is started while the lock is held and _aiRunning stays
                        // true, so no new caller can start a parallel batch during the hand-off.
                        RunAiBatch(next, nextTbl);
                        return;
                    }
                    // Both the running flag and the pending table are cleared together, so the
                    // next caller starts a batch with its own table.
                    _aiRunning = false;
                    _aiPendingTbl = null;
                }
            };
            bgw.RunWorkerAsync();
        }

        /// <summary>
        /// 接力:有批次进行中时只把 specs 塞进待办队列,否则直接发起一批。
        /// </summary>
        private void StartNextAiBatch(List<string> specs, string tblName)
        {
            // Works like AiFillMissingNames but without the config check or the queue log: it
            // queues when a batch runs, or else starts one itself.
            lock (_aiLock)
            {
                if (_aiRunning)
                {
                    // 其它批次进行中 → 入队,等它完成后接力
                    foreach (string s in specs) if (!_aiPendingSpecs.Contains(s)) _aiPendingSpecs.Add(s);
                    // One table name serves the whole pending queue: the first caller's table is
                    // kept, and specs queued later for another table are written into that one.
                    if (_aiPendingTbl == null) _aiPendingTbl = tblName;
                    return;
                }
                // 当前没有批次运行 → 直接发起一批,标志保持 _aiRunning=true
                _aiRunning = true;
                _aiPendingTbl = null;
            }
            Log("[AI队列] 接力下一批 " + specs.Count + " 条");
            RunAiBatch(specs, tblName);
        }

        /// <summary>
        /// 把 AI 名称写到当前项目元件表 tblName 中「规格」命中、「元件名称」为空的行上,返回改动行数。
        /// </summary>
        private int UpdateEmptyNameRows(string tblName, Hashtable aiResults)
        {
            // Returns 0 without touching the database when there is no table name, no results, or
            // no quote database file for the current project.
            string dbPath = GetQuoteDbPath(_currentProjectId);
            if (string.IsNullOrWhiteSpace(tblName) || aiResults == null || !File.Exists(dbPath)) return 0;
            // 表格里未保存的编辑先入库,随后的刷新重读数据库时不会丢
            SaveYuanjianTableIfDirty();
            int updated = 0;
            using (SQLiteConnection conn = new SQLiteConnection(GetConnString(dbPath)))
            {
                conn.Open();
                foreach (DictionaryEntry de in aiResults)
                {
                    string name = (de.Value ?? "").ToString().Trim();
                    if (name.Length == 0) continue;
                    // The table name cannot be a parameter, so it is quoted as an identifier with
                    // inner quotes doubled. The spec and name are bound as parameters.
                    using (SQLiteCommand cmd = new SQLiteCommand("UPDATE \"" + tblName.Replace("\"", "\"\"") + "\" SET 元件名称=@name WHERE 规格=@spec AND (元件名称 IS NULL OR 元件名称='');", conn))
                    {
                        cmd.Parameters.AddWithValue("@name", name);
                        cmd.Parameters.AddWithValue("@spec", de.Key.ToString());
                        // ExecuteNonQuery gives the rows changed for this spec, so the total
                        // counts every matching row. A spec appearing in 3 rows adds 3.
                        updated += cmd.ExecuteNonQuery();
                    }
                }
            }
            return updated;
        }

        /// <summary>AI 批次完成后只刷新显示元件名称的面板:当前箱号的元件表格(参数按调用处保留,不使用)。</summary>
        private void SpecNameLibRefreshPanelOnly(bool unused)
        {
            // Nothing is reloaded when no box number is selected; otherwise the grid for the
            // current project, drawing number and box number is read again from the database.
            if (string.IsNullOrWhiteSpace(_currentXianghao)) return;
            ReloadYuanjianByXianghao(_currentProjectId, _currentTuhao, _currentXianghao);
        }

        /// <summary>
        /// 把 AI 匹配成功的「规格 → 名称」新行以 "名称,规格,只,1,0,1,1,AI识别,0,元件" 格式追加到用户库CSV。
        /// 跳过已存在的相同规格,避免重复入库。
        /// </summary>
        private void AppendAiResultsToUserLibCsv(Hashtable aiResults)
        {
            // Every failure, at any step, is logged and swallowed, so an AI batch never fails
            // because of the library file.
            try
            {
                if (aiResults == null || aiResults.Count == 0) return;
                // 1) 定位用户库CSV:候选目录 _baseDir 与其上级目录
                string targetFile = null;
                DateTime targetTime = DateTime.MinValue;
                List<string> dirs = new List<string>();
                try
                {
                    // The parent of _baseDir is searched first, then _baseDir itself, and the
                    // newest matching file by last-write time wins. When two files have the same
                    // time, the one found first is kept.
                    string parent = Path.GetDirectoryName(_baseDir);
                    if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent)) dirs.Add(parent);
                }
                catch { }
                dirs.Add(_baseDir);
                foreach (string d in dirs)
                {
                    try
                    {
                        foreach (string f in Directory.GetFiles(d, "用户库*.csv"))
                        {
                            DateTime t = File.GetLastWriteTime(f);
                            if (targetFile == null || t > targetTime) { targetFile = f; targetTime = t; }
                        }
                    }
                    catch { }
                }
                if (targetFile == null) { Log("[AI入库] 未找到用户库CSV,跳过"); return; }

                // The file's own encoding, as the library reader detects it, is used for both
                // reading and appending, so the AI lines read back as they were written.
                Encoding enc;
                // 2) 读已有规格集合(第 2 列)
                HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // FileShare.ReadWrite lets the file be read while another program holds it open
                // for writing.
                using (FileStream rfs = File.Open(targetFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader rr = new StreamReader(rfs, enc = DetectCsvEncoding(rfs)))
                {
                    string rl;
                    while ((rl = rr.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(rl)) continue;
                        // The key is the second field, the spec, as the library reader splits it.
                        string[] cells = SplitCsvLine(rl);
                        // Existing specs are compared without regard to case, so "nm1-100" is
                        // treated as already present when "NM1-100" is in the file.
                        if (cells.Length > 1) existing.Add(cells[1].Trim());
                    }
                }
                // 3) 构建待追加行(跳过已存在规格)
                List<string> appendLines = new List<string>();
                foreach (System.Collections.DictionaryEntry de in aiResults)
                {
                    string spec = de.Key.ToString().Trim();
                    string name = de.Value.ToString().Trim();
                    // Blank specs or names are never written, which matches UpdateEmptyNameRows
                    // skipping empty names.
                    if (spec.Length == 0 || name.Length == 0) continue;
                    if (existing.Contains(spec)) continue;
                    appendLines.Add(name + "," + spec + ",只,1,0,1,1,AI识别,0,元件");
                    // Adding the spec right away also drops repeats within this batch that differ
                    // only in case.
                    existing.Add(spec);
                }
                if (appendLines.Count == 0) { Log("[AI入库] 全部已存在,无新增"); return; }

                // 4) 追加写入(失败重试 3 次);目标可能被 CAD 占用
                bool ok = false;
                // Only IOException is retried, up to three tries with a 300 ms pause between them;
                // any other exception leaves the loop through the outer catch.
                for (int retry = 0; retry < 3 && !ok; retry++)
                {
                    try
                    {
                        // FileMode.Append keeps writing after the current end of the file, and the
                        // detected encoding is reused so the new lines match the existing ones.
                        using (FileStream afs = new FileStream(targetFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        using (StreamWriter aw = new StreamWriter(afs, enc))
                        {
                            foreach (string line in appendLines)
                            {
                                aw.WriteLine(line);
                            }
                        }
                        ok = true;
                    }
                    catch (IOException) { Thread.Sleep(300); }
                }
                // The in-memory sync below runs whether or not the append succeeded, so these
                // names can still be matched in this session after a failed write.
                if (!ok) { Log("[AI入库] 写入失败(文件被占用),跳过本次(下次扒图会再尝试)"); }
                // 5) 同步到内存 _specNameLib(让本次后续素材库查询也能命中)
                try
                {
                    EnsureUserLibCsvLoaded();
                    if (_specNameLib != null)
                    {
                        foreach (string line in appendLines)
                        {
                            string[] parts = line.Split(',');
                            if (parts.Length < 2) continue;
                            // A name or spec that contains a comma is split at that comma here,
                            // because the line was built by plain concatenation.
                            _specNameLib.Add(new SpecNameEntry { Name = parts[0], NormSpec = NormalizeSpec(parts[1]), Numbers = ExtractNumbers(parts[1]), Skeleton = ExtractSkeleton(parts[1]) });
                        }
                    }
                }
                catch { }
                Log("[AI入库] 新增 " + appendLines.Count + " 条到 " + Path.GetFileName(targetFile));
            }
            catch (Exception e) { Log("[AI入库] 失败: " + e.Message); }
        }

        /// <summary>
        /// Maps a drawing number to the table that stores its parts through the 表索引 lookup table.
        /// Any failure, including a missing database or no matching row, returns an empty string.
        /// </summary>
        private string GetQuoteTableName(string projectId, string tuhao)
        {
            try
            {
                string dbPath = GetQuoteDbPath(projectId);
                if (!System.IO.File.Exists(dbPath)) return "";
                using (var conn = new System.Data.SQLite.SQLiteConnection(GetConnString(dbPath)))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT 实际表名 FROM 表索引 WHERE 图号=@t LIMIT 1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@t", tuhao);
                        var v = cmd.ExecuteScalar();
                        return v == null ? "" : v.ToString();
                    }
                }
            }
            catch { return ""; }
        }

        // ⚠️ 插入图号行到报价表数据库(SQL 版)
        private void InsertTuhao(string projectId, string tuhao, string frameHandle, string textHandle)
        {
            // Nothing is inserted without a project id; the database is created first if needed so
            // the insert has a table to write to.
            if (string.IsNullOrWhiteSpace(projectId)) return;
            EnsureQuoteDbExists(projectId);
            string dbPath = GetQuoteDbPath(projectId);
            // The new row starts with a quantity of 1 and zero counts, prices, costs and margins,
            // and stores the frame and text handles passed in.
            string ins = "INSERT INTO " + TuhaoTableName + " (序号, 图号, 台数, 箱柜数量, 单价, 总价, 成本总价, 毛利, 毛利率, 框Handle, 文本Handle) "
                + "VALUES (@seq, @th, @taishu, 0, 0, 0, 0, 0, 0, @frameHandle, @textHandle);";
            // The sequence number is computed before this connection is opened; it is stored as
            // the text GetNextSeqNumber returns.
            string nextSeq = GetNextSeqNumber(TuhaoTableName, "图号", projectId, null);
            using (var conn = new System.Data.SQLite.SQLiteConnection(GetConnString(dbPath)))
            {
                conn.Open();
                using (var cmd = new System.Data.SQLite.SQLiteCommand(ins, conn))
                {
                    cmd.Parameters.AddWithValue("@seq", nextSeq);
                    cmd.Parameters.AddWithValue("@th", tuhao);
                    cmd.Parameters.AddWithValue("@taishu", "1");
                    cmd.Parameters.AddWithValue("@frameHandle", frameHandle ?? "");
                    cmd.Parameters.AddWithValue("@textHandle", textHandle ?? "");
                    cmd.ExecuteNonQuery();
                }
            }
        }
        #region DeepSeek UI & API
        /// <summary>
        /// Edits the shared config object from LoadDsConfig directly, so a saved change is live at
        /// once. WebSearch and BaseUrl are not shown here and keep their values when saved.
        /// </summary>
        private void ShowDeepSeekSettings()
        {
            DeepSeekConfig cfg = LoadDsConfig();
            Form form = new Form();
            form.Text = "DeepSeek AI 匹配设置";
            form.Size = new Size(420, 260);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterParent;
            form.MaximizeBox = false;
            form.MinimizeBox = false;

            Label lblKey = new Label { Text = "API Key:", Location = new Point(15, 18), AutoSize = true };
            TextBox txtKey = new TextBox { Location = new Point(80, 15), Size = new Size(310, 23), Text = cfg.ApiKey, UseSystemPasswordChar = true };
            CheckBox chkShow = new CheckBox { Text = "显示密钥", Location = new Point(80, 44), AutoSize = true };
            chkShow.CheckedChanged += delegate { txtKey.UseSystemPasswordChar = !chkShow.Checked; };

            Label lblModel = new Label { Text = "模型:", Location = new Point(15, 78), AutoSize = true };
            ComboBox cboModel = new ComboBox { Location = new Point(80, 74), Size = new Size(180, 23), DropDownStyle = ComboBoxStyle.DropDownList };
            cboModel.Items.Add("deepseek-v4-flash");
            cboModel.Items.Add("deepseek-v4-pro");
            cboModel.Items.Add("deepseek-chat");
            // With a DropDownList, a model that is not one of the three items leaves the box with
            // no selection, and Save then falls back to deepseek-v4-flash.
            cboModel.SelectedItem = string.IsNullOrEmpty(cfg.Model) ? "deepseek-v4-flash" : cfg.Model;

            CheckBox chkEnable = new CheckBox { Text = "启用 AI 匹配(本地匹配失败后自动提交 DeepSeek 识别)", Location = new Point(15, 108), AutoSize = true, Checked = cfg.Enabled };

            Label lblTip = new Label { Text = "提示:AI 结果会缓存到本地,相同规格只请求一次。\nAPI Key 从 platform.deepseek.com 获取。", Location = new Point(15, 138), AutoSize = true, ForeColor = Color.Gray };

            Button btnClearCache = new Button { Text = "清空AI缓存", Location = new Point(80, 178), Size = new Size(100, 28) };
            // Deleting the file and clearing _dsCache together makes the next LoadDsCache start
            // empty instead of reusing answers held in memory.
            btnClearCache.Click += delegate { try { File.Delete(DeepSeekCachePath); _dsCache = null; MessageBox.Show("已清空"); } catch { } };

            Button btnOk = new Button { Text = "保存", Location = new Point(240, 178), Size = new Size(75, 28) };
            Button btnCancel = new Button { Text = "取消", Location = new Point(325, 178), Size = new Size(75, 28) };
            btnOk.Click += delegate
            {
                cfg.ApiKey = txtKey.Text.Trim();
                cfg.Model = cboModel.SelectedItem == null ? "deepseek-v4-flash" : cboModel.SelectedItem.ToString();
                cfg.Enabled = chkEnable.Checked;
                SaveDsConfig(cfg);
                Log("[DeepSeek配置] 已保存");
                form.Close();
            };
            btnCancel.Click += delegate { form.Close(); };

            form.Controls.AddRange(new Control[] { lblKey, txtKey, chkShow, lblModel, cboModel, chkEnable, lblTip, btnClearCache, btnOk, btnCancel });
            // ShowDialog blocks until one of the buttons closes the form; the using block then
            // disposes it and its controls.
            using (form) form.ShowDialog(this);
        }

        /// <summary>
        /// 调用 DeepSeek API 对规格列表进行元器件名称匹配。
        /// 返回 Hashtable: 规格文本 -> 元器件名称
        /// </summary>
        private Hashtable CallDeepSeekMatch(List<string> specs)
        {
            // Runs on the background worker thread. Specs already in the answer cache are returned
            // without a request, and only the rest are sent in one prompt. Answers are checked
            // against the prefix rules, then added to both the result and the cache. Any failure
            // is logged and the partial results found so far are returned.
            Hashtable results = new Hashtable();
            DeepSeekConfig cfg = LoadDsConfig();
            if (!cfg.Enabled || string.IsNullOrWhiteSpace(cfg.ApiKey)) return results;
            // 已答过的规格取本地缓存,只把其余的发给 AI
            Hashtable cache = LoadDsCache();
            List<string> ask = new List<string>();
            // Cache hits are matched on the exact spec text, so a spec that differs only in
            // spacing or case is asked again.
            foreach (string sp in specs) { if (cache.ContainsKey(sp)) results[sp] = cache[sp]; else ask.Add(sp); }
            if (ask.Count == 0) return results;
            specs = ask;

            // 构建 prompt
            StringBuilder prompt = new StringBuilder();
            prompt.Append("你是低压电器型号识别专家,精通 JB/T 2930《低压电器产品型号编制方法》。为每个规格型号返回【元器件名称】(中文标准品类词)。\n\n");
            prompt.Append("【推理方法】(对每个型号按证据链三步走,不要直接猜):\n");
            prompt.Append("第1步·识别厂商:从型号前缀判断是哪家厂(如 HUWI→沪工/环宇系、NM→正泰、CDM→德力西、CM→常熟、CW→常熟框架、SZRM→上海人民、XBK→湘湖/新宝凯、QAM→七仪);\n");
            prompt.Append("第2步·确认系列:该厂商的此系列号是否存在、属于什么产品线(用你的产品知识回忆厂商型录:如 HUWI=沪工智能型万能式、YLEM=某厂智能框架、BM3=塑壳);\n");
            prompt.Append("第3步·按厂商定义归类:厂商型录里该系列挂哪个品类就答什么,不要凭字母表面猜。\n\n");
            prompt.Append("【辅助规律】(第2步无记忆时用):\n");
            prompt.Append("· 国标类组:前2位字母=品类(DW万能断路器/DZ塑壳/CJ交流接触器/JR热继/LA按钮/HD-HS-HR隔离开关/RT熔断器);\n");
            prompt.Append("· 结构特征:电流≥1600A+3P/4P+含W → 框架级(万能式/智能断路器);壳架≤630A+3P → 塑壳;63A以下+1P/2P → 微型;\n");
            prompt.Append("· 派生代号:L/E=漏电或电子式,I=智能型,Z=直流/智能,N=可逆;\n");
            prompt.Append("· 进口系列:施耐德(NSX/iC65/Vigi/LC1/LR)、ABB(S/SH)、西门子(3RT/5SL)、伊顿(IS)。\n\n");
            prompt.Append("【输出格式】(严格遵守):\n");
            prompt.Append("只返回纯 JSON 对象 {\"规格原文\":\"元器件名称\",...},不要任何解释、思考过程或其他文字;\n");
            prompt.Append("每个规格都必须给出判断:按证据链推理,无法确认厂商和系列时按结构特征推断,实在无据可依才给空字符串;\n");
            prompt.Append("名称用标准品类词:万能式断路器/智能断路器/塑壳断路器/小型断路器/漏电断路器/交流接触器/直流接触器/热过载继电器/时间继电器/中间继电器/电流互感器/电压互感器/熔断器/快速熔断器/隔离开关/负荷开关/转换开关/按钮/指示灯/行程开关/双电源/电磁起动器/自耦减压起动器/控制变压器/干式变压器/电涌保护器/电容器/电能表/软启动器/变频器等。\n");
            prompt.Append("规格列表:\n");
            for (int i = 0; i < specs.Count; i++) prompt.Append((i + 1) + ". " + specs[i] + "\n");

            // 发请求
            try
            {
                // The prompt is escaped into a single user message. A temperature of 0.1 keeps
                // answers steady between runs, and max_tokens caps the reply at 3000 tokens, which
                // also limits how many specs one reply can name.
                string reqBody = "{\"model\":\"" + cfg.Model + "\",\"messages\":[{\"role\":\"user\",\"content\":\"" + JsonEscape(prompt.ToString()) + "\"}],\"temperature\":0.1,\"max_tokens\":3000}";
                // A trailing slash is trimmed from the base URL so the path joins with exactly one
                // slash.
                string url = (cfg.BaseUrl ?? "https://api.deepseek.com").TrimEnd('/') + "/chat/completions";

                HttpWebRequest wreq = (HttpWebRequest)WebRequest.Create(url);
                wreq.Method = "POST";
                wreq.ContentType = "application/json";
                wreq.Headers.Add("Authorization", "Bearer " + cfg.ApiKey);
                // Both connecting and reading are limited to 60 seconds each, so a stalled request
                // ends the batch through the catch below.
                wreq.Timeout = 60000;
                wreq.ReadWriteTimeout = 60000;
                wreq.Proxy = null;  // 本地直连,不走系统代理

                byte[] reqBytes = Encoding.UTF8.GetBytes(reqBody);
                wreq.ContentLength = reqBytes.Length;

                Log("[DeepSeek] 发起请求: " + specs.Count + " 条规格(AI知识模式), url=" + url);

                using (Stream s = wreq.GetRequestStream()) { s.Write(reqBytes, 0, reqBytes.Length); }
                string respText;
                using (HttpWebResponse wresp = (HttpWebResponse)wreq.GetResponse())
                using (StreamReader sr = new StreamReader(wresp.GetResponseStream(), Encoding.UTF8))
                {
                    respText = sr.ReadToEnd();
                }

                Log("[DeepSeek] 响应长度: " + respText.Length + " 字符");

                // 解析 content:优先 output_text,其次最长的 text 字段,最后 content
                string content = ExtractJsonContent(respText);
                if (string.IsNullOrEmpty(content))
                {
                    Log("[DeepSeek] 响应解析失败: " + (respText.Length > 400 ? respText.Substring(0, 400) : respText));
                    return results;
                }
                Log("[DeepSeek] AI输出内容: " + (content.Length > 400 ? content.Substring(0, 400) + "..." : content));

                // 解析 JSON
                Hashtable parsed = SimpleJsonParse(content);
                if (parsed.Count == 0)
                {
                    // 尝试从 reasoning_content(思维链)中提取最后的 JSON 对象
                    int rcIdx = respText.IndexOf("\"reasoning_content\":\"", StringComparison.Ordinal);
                    if (rcIdx >= 0)
                    {
                        string reasoning = ExtractEscapedString(respText, rcIdx + 21);
                        // 在推理文本中找最后一个 {...} 块
                        int braceStart = reasoning.LastIndexOf('{');
                        if (braceStart >= 0)
                        {
                            // 向后匹配闭合大括号(考虑嵌套)
                            int depth = 0, braceEnd = -1;
                            // Brace counting ignores braces inside quoted strings, so a name that
                            // contains } can end the block early.
                            for (int i = braceStart; i < reasoning.Length; i++)
                            {
                                if (reasoning[i] == '{') depth++;
                                else if (reasoning[i] == '}') { depth--; if (depth == 0) { braceEnd = i; break; } }
                            }
                            if (braceEnd > braceStart)
                            {
                                string jsonRaw = reasoning.Substring(braceStart, braceEnd - braceStart + 1);
                                parsed = SimpleJsonParse(jsonRaw);
                                Log("[DeepSeek] 从思维链提取到 " + parsed.Count + " 条结果");
                            }
                        }
                    }
                }

                foreach (System.Collections.DictionaryEntry de in parsed)
                {
                    string key = de.Key.ToString();
                    string val = (de.Value ?? "").ToString().Trim();
                    // Empty answers are not cached, so the same spec is sent again next time.
                    if (val.Length == 0) continue;       // AI 无据可依才会给空,跳过
                    // 二次校验:若本地前缀规则对该规格有确定名称,AI 结果不一致时以规则为准
                    // (规则=厂商确定知识,准;AI=补充,可能漂)
                    string ruleName = MatchByPrefixRule(key);
                    // Example: if the AI answers 小型断路器 for a spec whose prefix rule gives 塑壳断路器,
                    // the rule's name is kept and cached.
                    if (ruleName != null && ruleName != val)
                    {
                        Log("[DeepSeek校验] 「" + key + "」 AI答[" + val + "] 与规则冲突,已改用[" + ruleName + "]");
                        val = ruleName;
                    }
                    results[key] = val;
                    cache[key] = val;
                }
                // The cache is written once per batch, after all answers are added.
                SaveDsCache();
                Log("[DeepSeek] 识别 " + specs.Count + " 条,返回 " + results.Count + " 条结果");
            }
            catch (Exception ex)
            {
                Log("[DeepSeek] 请求失败: " + ex.Message);
            }
            return results;
        }

        /// <summary>
        /// 从 DeepSeek chat/completions 响应中提取最终内容。
        /// 优先 "output_text",
        /// 其次取"最长的 text 字段值",最后取 "content" 字段。
        /// </summary>
        private static string ExtractJsonContent(string respText)
        {
            try
            {
                // 1) 结构化字段 output_text,优先用它
                int idx = respText.IndexOf("\"output_text\":\"", StringComparison.Ordinal);
                string s;
                if (idx >= 0)
                {
                    s = ExtractEscapedString(respText, idx + 15);
                    if (!string.IsNullOrEmpty(s)) return s;
                }
                // 2) 遍历所有 "text" 字段,取最长的那个
                int bestIdx = -1, bestLen = 0, searchPos = 0;
                while (true)
                {
                    // Each search restarts just past the previous marker, so every "text" value is
                    // checked once and the loop ends when none are left.
                    int ti = respText.IndexOf("\"text\":\"", searchPos, StringComparison.Ordinal);
                    if (ti < 0) break;
                    // Values are compared by their raw escaped length, which is enough to pick the
                    // longest without decoding each one.
                    int predictedLen = EstimateEscapedLen(respText, ti + 8);
                    if (predictedLen > bestLen) { bestLen = predictedLen; bestIdx = ti; }
                    searchPos = ti + 8;
                }
                if (bestIdx >= 0)
                {
                    s = ExtractEscapedString(respText, bestIdx + 8);
                    if (!string.IsNullOrEmpty(s)) return s;
                }
                // 3) 兜底:最后尝试 "content" 字段
                idx = respText.IndexOf("\"content\":\"", StringComparison.Ordinal);
                if (idx >= 0)
                {
                    s = ExtractEscapedString(respText, idx + 11);
                    // Unlike the two steps above, this returns even an empty string, which the
                    // caller treats as no content.
                    return s;
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>从 JSON 转义字符串中提取原始值(处理 \" \\ \n \/ 等转义)</summary>
        private static string ExtractEscapedString(string text, int start)
        {
            // Reads from just after an opening quote to the first unescaped quote, or to the end
            // of the text. Common escapes are decoded and any other escaped character is kept as
            // itself.
            StringBuilder sb = new StringBuilder();
            int i = start;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[i + 1];
                    if (next == 'n') sb.Append('\n');
                    else if (next == 't') sb.Append('\t');
                    else if (next == 'r') sb.Append('\r');
                    else if (next == '"') sb.Append('"');
                    else if (next == '\\') sb.Append('\\');
                    else if (next == '/') sb.Append('/');
                    else if (next == 'u' && i + 5 < text.Length)
                    {
                        int code = Convert.ToInt32(text.Substring(i + 2, 4), 16);
                        sb.Append((char)code);
                        i += 4;
                    }
                    else sb.Append(next);
                    i += 2;
                    continue;
                }
                if (c == '"') break; // 未转义的双引号=字符串结束
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>估算转义字符串的长度(仅计长,不构建)</summary>
        private static int EstimateEscapedLen(string text, int start)
        {
            // Counts raw characters up to the closing quote, with each escape pair counting 2, so
            // it agrees with where ExtractEscapedString stops but not with its decoded length.
            int i = start, len = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length) { i += 2; len += 2; continue; }
                if (c == '"') break;
                i++; len++;
            }
            return len;
        }

        /// <summary>
        /// Escapes only what the prompt needs inside a JSON string: quotes, backslashes, newlines
        /// and tabs. Carriage returns are dropped, so CRLF text becomes plain \n lines. An empty
        /// input gives an empty string.
        /// </summary>
        private static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\t') sb.Append("\\t");
                else if (c == '\r') sb.Append("");
                else sb.Append(c);
            }
            return sb.ToString();
        }
        #endregion
    }
}
