/*
 * Stores ModifyRecord rows in the modify_records table of a SQLite file, keyed by revision_id.
 * Each data operation (query, lookup, insert, update, delete) takes the same lock, opens a fresh
 * unpooled connection, runs CREATE TABLE IF NOT EXISTS, executes its command and closes the
 * connection again. Records are passed through Normalized before writing; rows read back map NULL
 * to empty strings and are not normalized. Data operations log and rethrow on failure, while
 * EnsureSchema and TestConnection report failure through their return values.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SolidWorksModifyRecord.Core
{
    // SQLite 库里 modify_records 表的 CRUD。表不存在时就地建。
    public sealed class RecordStore : IDisposable
    {
        /// <summary>建表语句。列顺序就是表结构。</summary>
        public const string CreateTableSql =
            "\nCREATE TABLE IF NOT EXISTS modify_records (\n    revision_id TEXT PRIMARY KEY,\n    drawing_number TEXT,\n    version TEXT,\n    name TEXT,\n    modify_reason TEXT,\n    modify_content TEXT,\n    original_dim TEXT,\n    new_dim TEXT,\n    modifier TEXT,\n    date TEXT\n)";

        private const int BusyTimeoutMs = 5000;

        /// <summary>
        /// Serializes operations within this instance only. Other processes or other RecordStore
        /// objects on the same file rely on SQLite locking and the busy timeout.
        /// </summary>
        private readonly object _gate = new object();
        private string _connString;

        public string DbPath { get; private set; }
        /// <summary>
        /// Whether the file existed when this instance was constructed, not when the table was
        /// created.
        /// </summary>
        public bool ExistedOnOpen { get; private set; }

        public RecordStore(string dbPath)
        {
            if (string.IsNullOrWhiteSpace(dbPath))
                throw new ArgumentException("数据库路径不能为空", "dbPath");
            // GetFullPath resolves a relative path against the current directory at construction
            // time, so later directory changes don't move the database.
            DbPath = System.IO.Path.GetFullPath(dbPath);
            ExistedOnOpen = System.IO.File.Exists(DbPath);

            // 用 SQLiteConnectionStringBuilder 而不是手拼串 —— 路径里带引号/分号也照样安全
            _connString = BuildConnString(DbPath);
        }

        private static string BuildConnString(string path)
        {
            // With pooling off, each Open gets its own connection, which is really closed at
            // dispose. FailIfMissing = false lets Open create the file.
            SQLiteConnectionStringBuilder b = new SQLiteConnectionStringBuilder
            {
                DataSource      = path,
                Version         = 3,
                BusyTimeout     = BusyTimeoutMs,
                Pooling         = false,
                FailIfMissing   = false
            };
            return b.ToString();
        }

        // —— 连接管理：一次一开一关 ——

        /// <summary>开一条连接并确保父目录存在。</summary>
        private SQLiteConnection Open()
        {
            // GetDirectoryName gives empty or null for a root path, in which case nothing is
            // created.
            string dir = System.IO.Path.GetDirectoryName(DbPath);
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);

            SQLiteConnection conn = new SQLiteConnection(_connString);
            conn.Open();
            // 连接串里设了 BusyTimeout，这里再用 PRAGMA 设一次。
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA busy_timeout=" + BusyTimeoutMs + ";";
                cmd.ExecuteNonQuery();
            }
            return conn;
        }

        /// <summary>
        /// 建表（IF NOT EXISTS）。
        /// 失败时不抛、不弹窗，记日志后返回 false，由调用方处理。
        /// </summary>
        public bool EnsureSchema()
        {
            lock (_gate)
            {
                try
                {
                    using (SQLiteConnection conn = Open())
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = CreateTableSql;
                        cmd.ExecuteNonQuery();
                    }
                    DiagLog.Info($"数据库就绪：{DbPath}" + (ExistedOnOpen ? "（已有）" : "（本次新建）"));
                    return true;
                }
                catch (Exception ex)
                {
                    DiagLog.Error($"建表失败 {DbPath}", ex);
                    return false;   // 不弹窗，由调用方处理
                }
            }
        }

        /// <summary>自检：返回一段说明连接状态和记录条数的文字。</summary>
        public string TestConnection()
        {
            lock (_gate)
            {
                try
                {
                    // The table is created only when the file is missing. C# locks are reentrant,
                    // so calling EnsureSchema while holding _gate doesn't block.
                    if (!System.IO.File.Exists(DbPath) && !EnsureSchema())
                        return "无法创建数据库：" + DbPath;

                    using (SQLiteConnection conn = Open())
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM modify_records";
                        // SQLite returns COUNT(*) as a 64-bit integer.
                        long n = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                        return $"已连接：{DbPath}\n现有记录 {n} 条。";
                    }
                }
                catch (Exception ex)
                {
                    DiagLog.Error($"数据库自检失败 {DbPath}", ex);
                    return "数据库访问失败：\n" + ex.Message + "\n\n路径：" + DbPath;
                }
            }
        }

        /// <summary>全表按日期倒序。</summary>
        public List<ModifyRecord> ListAll()
        {
            return Query(null);
        }

        /// <summary>搜索 —— 修订文件号/图号/名称 三列子串匹配，不区分大小写。</summary>
        public List<ModifyRecord> Search(string term)
        {
            return Query(term);
        }

        /// <summary>
        /// Shared body of ListAll and Search; a blank term returns every row.
        /// </summary>
        private List<ModifyRecord> Query(string term)
        {
            List<ModifyRecord> list = new List<ModifyRecord>();
            lock (_gate)
            {
                try
                {
                    EnsureSchemaUnlocked();
                    using (SQLiteConnection conn = Open())
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        if (string.IsNullOrWhiteSpace(term))
                        {
                            // date is TEXT, and yyyy-MM-dd strings sort chronologically. Newest
                            // rows come first, with revision_id breaking ties.
                            cmd.CommandText = SelectCols + " ORDER BY date DESC, revision_id DESC";
                        }
                        else
                        {
                            cmd.CommandText = SelectCols +
                                              " WHERE LOWER(revision_id) LIKE @q" +
                                              " OR LOWER(drawing_number) LIKE @q" +
                                              "    OR LOWER(name) LIKE @q" +
                                              " ORDER BY date DESC, revision_id DESC";
                            // Example: the term " ML00 " becomes "%ml00%", which matches ML0001 in
                            // any case. The term is bound as a parameter, but any % or _ in it
                            // still act as LIKE wildcards.
                            cmd.Parameters.AddWithValue("@q", "%" + term.Trim().ToLowerInvariant() + "%");
                        }
                        using (SQLiteDataReader r = cmd.ExecuteReader())
                            while (r.Read()) list.Add(ReadRow(r));
                    }
                }
                catch (Exception ex)
                {
                    DiagLog.Error("查询记录失败", ex);
                    throw;
                }
            }
            return list;
        }

        /// <summary>
        /// Has no try/catch, so exceptions reach the caller unlogged. Returns null when no row
        /// matches; a null id is looked up as "".
        /// </summary>
        public ModifyRecord GetById(string revisionId)
        {
            lock (_gate)
            {
                EnsureSchemaUnlocked();
                using (SQLiteConnection conn = Open())
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = SelectCols + " WHERE revision_id = @id";
                    cmd.Parameters.AddWithValue("@id", revisionId ?? string.Empty);
                    using (SQLiteDataReader r = cmd.ExecuteReader())
                        return r.Read() ? ReadRow(r) : null;
                }
            }
        }

        public bool Exists(string revisionId)
        {
            return GetById(revisionId) != null;
        }

        // —— 读成 ModifyRecord —— 库里的 NULL 读成空串

        private const string SelectCols =
            "SELECT revision_id,drawing_number,version,name,modify_reason,modify_content,original_dim,new_dim,modifier,date FROM modify_records";

        /// <summary>
        /// Column indexes follow the order of SelectCols.
        /// </summary>
        private static ModifyRecord ReadRow(SQLiteDataReader r)
        {
            return new ModifyRecord
            {
                RevisionId    = Str(r, 0),
                DrawingNumber = Str(r, 1),
                Version       = Str(r, 2),
                Name          = Str(r, 3),
                ModifyReason  = Str(r, 4),
                ModifyContent = Str(r, 5),
                OriginalDim   = Str(r, 6),
                NewDim        = Str(r, 7),
                Modifier      = Str(r, 8),
                Date          = Str(r, 9)
            };
        }

        private static string Str(SQLiteDataReader r, int i)
        {
            return r.IsDBNull(i) ? string.Empty : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        // 库当前最大修订文件号 +1：ML0001 → ML0002。
        public string NextRevisionId()
        {
            // max starts at 0, so an empty table, or one with no ML ids, yields ML0001.
            int max = 0;
            lock (_gate)
            {
                try
                {
                    EnsureSchemaUnlocked();
                    using (SQLiteConnection conn = Open())
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT revision_id FROM modify_records";
                        using (SQLiteDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                string rid = r.IsDBNull(0) ? string.Empty : Convert.ToString(r.GetValue(0));
                                if (rid == null) rid = string.Empty;
                                // Only ML followed by digits counts, in any case. An id such as
                                // "ML12a" is ignored.
                                Match m = Regex.Match(rid, @"^ML(\d+)$", RegexOptions.IgnoreCase);
                                int n;
                                // A digit run too long for int fails TryParse and is skipped.
                                if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                                    if (n > max) max = n;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DiagLog.Error("生成修订文件号失败", ex);
                    throw;
                }
            }
            // D4 pads to at least four digits, so ML9999 is followed by ML10000. Example: ML0003,
            // ml0007 and X1 give max 7, hence ML0008.
            return $"ML{(max + 1).ToString("D4", CultureInfo.InvariantCulture)}";
        }

        /// <summary>插入。返回实际写入的修订文件号。调用方保证主键不重复。</summary>
        public string Insert(ModifyRecord rec)
        {
            // Normalized runs before locking. A null rec throws before any database work.
            ModifyRecord c = rec.Normalized();
            lock (_gate)
            {
                try
                {
                    EnsureSchemaUnlocked();
                    using (SQLiteConnection conn = Open())
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // Positional VALUES relies on CreateTableSql's column order matching
                        // Bind's @a to @j. A duplicate revision_id breaks the PRIMARY KEY, and
                        // that exception is logged and rethrown.
                        cmd.CommandText = "INSERT INTO modify_records VALUES (@a,@b,@c,@d,@e,@f,@g,@h,@i,@j)";
                        Bind(cmd, c);
                        cmd.ExecuteNonQuery();
                    }
                    DiagLog.Info($"新增记录 {c.RevisionId} | {c.DrawingNumber} | {c.Version}");
                    return c.RevisionId;
                }
                catch (Exception ex)
                {
                    DiagLog.Error($"插入记录失败 {c.RevisionId}", ex);
                    throw;
                }
            }
        }

        /// <summary>按原修订文件号整行覆盖（含修订文件号本身）。</summary>
        public void Update(string originalRevisionId, ModifyRecord rec)
        {
            ModifyRecord c = rec.Normalized();
            lock (_gate)
            {
                try
                {
                    EnsureSchemaUnlocked();
                    using (SQLiteConnection conn = Open())
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText =
                            "UPDATE modify_records SET revision_id=@a, drawing_number=@b, version=@c, name=@d," +
                            " modify_reason=@e, modify_content=@f, original_dim=@g, new_dim=@h, modifier=@i, date=@j" +
                            " WHERE revision_id=@old";
                        Bind(cmd, c);
                        // @old may differ from @a, so an update can rename the key. If the new id
                        // is already used by another row, the primary key constraint fails.
                        cmd.Parameters.AddWithValue("@old", originalRevisionId ?? string.Empty);
                        // Zero affected rows means no row had the original id; this becomes an
                        // exception, which the catch logs and rethrows.
                        if (cmd.ExecuteNonQuery() == 0)
                            throw new InvalidOperationException("记录不存在：" + originalRevisionId);
                    }
                    DiagLog.Info($"更新记录 {originalRevisionId} → {c.RevisionId}");
                }
                catch (Exception ex)
                {
                    DiagLog.Error($"更新记录失败 {originalRevisionId}", ex);
                    throw;
                }
            }
        }

        public void Delete(string revisionId)
        {
            lock (_gate)
            {
                try
                {
                    EnsureSchemaUnlocked();
                    using (SQLiteConnection conn = Open())
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // Deleting an id that doesn't exist affects zero rows and raises nothing.
                        cmd.CommandText = "DELETE FROM modify_records WHERE revision_id=@id";
                        cmd.Parameters.AddWithValue("@id", revisionId ?? string.Empty);
                        cmd.ExecuteNonQuery();
                    }
                    DiagLog.Info($"删除记录 {revisionId}");
                }
                catch (Exception ex)
                {
                    DiagLog.Error($"删除记录失败 {revisionId}", ex);
                    throw;
                }
            }
        }

        private static void Bind(SQLiteCommand cmd, ModifyRecord c)
        {
            cmd.Parameters.AddWithValue("@a", c.RevisionId);
            cmd.Parameters.AddWithValue("@b", c.DrawingNumber);
            cmd.Parameters.AddWithValue("@c", c.Version);
            cmd.Parameters.AddWithValue("@d", c.Name);
            cmd.Parameters.AddWithValue("@e", c.ModifyReason);
            cmd.Parameters.AddWithValue("@f", c.ModifyContent);
            cmd.Parameters.AddWithValue("@g", c.OriginalDim);
            cmd.Parameters.AddWithValue("@h", c.NewDim);
            cmd.Parameters.AddWithValue("@i", c.Modifier);
            cmd.Parameters.AddWithValue("@j", c.Date);
        }

        /// <summary>
        /// Same statement as EnsureSchema but with no lock and no try, so errors go to the calling
        /// method's catch.
        /// </summary>
        private void EnsureSchemaUnlocked()
        {
            // 不再锁，调用方已持锁
            using (SQLiteConnection conn = Open())
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = CreateTableSql;
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // 每次操作都是一次性开关连接，这里没有常驻连接可关
        }
    }
}
