/*
 * Holds user settings in a case-insensitive key/value dictionary that is loaded from and saved to
 * a UTF-8 ini file, and resolves the list of modification reasons. Load replaces the whole
 * dictionary from AppPaths.SettingsFile. The properties change only memory until Save rewrites the
 * file with its fixed six keys. All dictionary access goes through one lock. ResolveReasons
 * prefers this tool's own Reasons value, then the [修改原因] section of a config.ini beside the
 * database, then the built-in defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolidWorksModifyRecord.Core
{
    /// <summary>
    /// 用户设置：[记录] 段的数据库路径、修改人、版本属性名、修改原因、导出目录等
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Used only for the section header that Save writes; Load skips section lines.
        /// </summary>
        private const string SectionRecords = "记录";

        // ------------------------------------------------------------- 记录设置
        public static string DbPath
        {
            get { return Get("DbPath"); }
            set { Set("DbPath", value); }
        }

        public static string Modifier
        {
            get
            {
                string v = Get("Modifier");
                // A blank or whitespace value falls back to "XYZ"; the other getters return an
                // empty string when unset.
                return string.IsNullOrWhiteSpace(v) ? "XYZ" : v;
            }
            set { Set("Modifier", value); }
        }

        /// <summary>图纸上「版本/修订」字段的属性名；留空按候选名自动识别。</summary>
        public static string RevisionProperty
        {
            get { return Get("RevisionProperty"); }
            set { Set("RevisionProperty", value); }
        }
        /// <summary>Excel/Word 导出目录。</summary>
        public static string ExportDir
        {
            get { return Get("ExportDir"); }
            set { Set("ExportDir", value); }
        }

        public static string LastDb
        {
            get { return Get("LastDb"); }
            set { Set("LastDb", value); }
        }

        /// <summary>
        /// 修改原因候选项（逗号/分号分隔）。留空 = 沿用 Python 版的 config.ini [修改原因]，
        /// 这样同一台电脑上两个程序的下拉框保持一致。
        /// </summary>
        public static string ReasonsRaw
        {
            get { return Get("Reasons"); }
            set { Set("Reasons", value); }
        }

        // 本工具与 config.ini 都没有配置时的默认选项
        public static readonly string[] DefaultReasons = { "产品优化", "项目变更", "客户要求", "功能调整" };

        /// <summary>解析最终生效的下拉选项：本工具自己的配置优先，否则读取同一份数据库旁边的 config.ini[修改原因]。</summary>
        public static List<string> ResolveReasons(string dbPath)
        {
            // Split returns an empty list for a blank value, so an unset Reasons falls through to
            // the ini file.
            List<string> own = Split(ReasonsRaw);
            if (own.Count > 0) return own;

            // When ConfigIniBeside returns null or empty, the ini step is skipped.
            string ini = AppPaths.ConfigIniBeside(dbPath);
            if (!string.IsNullOrEmpty(ini))
            {
                List<string> fromIni = ReadReasonsFromIni(ini);
                if (fromIni.Count > 0) return fromIni;
            }
            // A new list copies the defaults, so callers can change it without touching
            // DefaultReasons.
            return new List<string>(DefaultReasons);
        }

        /// <summary>读取 Python 版 config.ini 的 [修改原因] 段下 选项=… 这一行</summary>
        private static List<string> ReadReasonsFromIni(string iniPath)
        {
            var list = new List<string>();
            try
            {
                bool inSection = false;
                // Lines are scanned in order. The first 选项 key inside a [修改原因] section returns at
                // once, and any later section header turns matching off again.
                foreach (string raw in File.ReadAllLines(iniPath, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                    if (line.StartsWith("["))
                    {
                        // Brackets are trimmed from both ends before the exact comparison, so "[
                        // 修改原因 ]" also matches.
                        inSection = line.Trim('[', ']').Trim().Equals("修改原因", StringComparison.Ordinal);
                        continue;
                    }
                    if (!inSection) continue;

                    int eq = line.IndexOf('=');
                    // eq <= 0 skips lines with no '=' and lines that start with '=' and so have an
                    // empty key.
                    if (eq <= 0) continue;
                    if (line.Substring(0, eq).Trim().Equals("选项", StringComparison.Ordinal))
                        return Split(line.Substring(eq + 1));
                }
            }
            catch (Exception e)
            {
                DiagLog.Warn("读取 config.ini 失败：" + DiagLog.Describe(e));
            }
            // Reached when no matching key is found or reading fails; the empty list sends
            // ResolveReasons on to the defaults.
            return list;
        }

        /// <summary>
        /// Splits on ASCII and full-width commas and semicolons, trims each part, drops empty parts
        /// and keeps the first of any duplicate. For example, "A，B; A" gives [A, B].
        /// </summary>
        private static List<string> Split(string s)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(s)) return list;
            foreach (string part in s.Split(new[] { ',', '，', ';', '；' }))
            {
                string t = part.Trim();
                if (t.Length > 0 && !list.Contains(t)) list.Add(t);
            }
            return list;
        }

        // ------------------------------------------------------------- 载入 / 保存
        static readonly Dictionary<string, string> _kv =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _kv. Get and Set take it again inside Load and Save, which works because C# locks
        /// are reentrant on the same thread.
        /// </summary>
        static readonly object _gate = new object();

        public static void Load()
        {
            lock (_gate)
            {
                // The dictionary is cleared first, so a missing or unreadable file leaves every
                // setting empty instead of keeping the old values.
                _kv.Clear();
                try
                {
                    if (!File.Exists(AppPaths.SettingsFile)) return;
                    foreach (string raw in File.ReadAllLines(AppPaths.SettingsFile, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        // Section headers are skipped, so keys from every section land in one flat
                        // dictionary, and a repeated key keeps its last value.
                        if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("[")) continue;
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        _kv[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
                catch (Exception e)
                {
                    DiagLog.Warn("读取 settings.ini 失败：" + DiagLog.Describe(e));
                }
            }
        }

        public static void Save()
        {
            lock (_gate)
            {
                try
                {
                    AppPaths.EnsureDataDir();
                    var sb = new StringBuilder();
                    sb.AppendLine("; 图纸修改记录插件设置 —— 可用记事本直接编辑");
                    sb.AppendLine("; DbPath = 留空则自动查找 Python 版的 drawing_modify.db");
                    sb.AppendLine("; RevisionProperty = 图纸上「版本/修订」的属性名，留空按候选名自动识别");
                    sb.AppendLine();
                    sb.AppendLine("[" + SectionRecords + "]");
                    sb.AppendLine("DbPath = " + Get("DbPath"));
                    sb.AppendLine("Modifier = " + Get("Modifier"));
                    sb.AppendLine("RevisionProperty = " + Get("RevisionProperty"));
                    sb.AppendLine("Reasons = " + Get("Reasons"));
                    sb.AppendLine("ExportDir = " + Get("ExportDir"));
                    sb.AppendLine("LastDb = " + Get("LastDb"));
                    // Written with a UTF-8 BOM; Load reads the file as UTF-8 and handles the BOM.
                    File.WriteAllText(AppPaths.SettingsFile, sb.ToString(), new UTF8Encoding(true));
                }
                catch (Exception e)
                {
                    DiagLog.Warn("写入 settings.ini 失败：" + DiagLog.Describe(e));
                }
            }
        }

        private static string Get(string key)
        {
            lock (_gate)
            {
                string v;
                // Returns an empty string for a missing key or a null stored value, so the getters
                // never return null.
                return _kv.TryGetValue(key, out v) ? (v ?? string.Empty) : string.Empty;
            }
        }

        private static void Set(string key, string value)
        {
            // Null is stored as an empty string, and the change stays in memory until Save is
            // called.
            lock (_gate) { _kv[key] = value ?? string.Empty; }
        }
    }
}
