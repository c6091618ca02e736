/*
 * Appends timestamped diagnostic lines to runtime.log in the roaming application data folder. A
 * single lock serialises the writes so lines from different threads do not interleave. Before each
 * write the file is rotated to a single .1 backup once it grows past 512 KB. Setting SWMR_NOLOG to
 * 1 turns logging off, and every failure inside Write is swallowed so logging never throws into
 * the caller. Describe flattens an exception chain into one line, and Env dumps runtime facts
 * under a tag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SolidWorksModifyRecord.Core
{
    public static class DiagLog
    {
        private static readonly object _gate = new object();
        private const long MaxBytes = 512L * 1024;   // 512 KB 轮转

        public static string Dir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SolidWorks",
                    "ModifyRecord");
            }
        }

        public static string LogPath { get { return Path.Combine(Dir, "runtime.log"); } }

        public static bool Enabled
        {
            // Checked on every call rather than cached, so a change to the variable in the process
            // applies to the next write.
            get { return Environment.GetEnvironmentVariable("SWMR_NOLOG") != "1"; }
        }

        public static void Info(string msg)  { Write("INFO ", msg); }
        public static void Warn(string msg)  { Write("WARN ", msg); }
        public static void Error(string msg) { Write("ERROR", msg); }
        // ERROR + 把异常的"类型 + 逐层 InnerException 消息 + 首行栈"完整摊平展开。
        // 光 ex.Message 会丢失内层真正的报错。
        public static void Error(string msg, Exception ex)
        {
            Write("ERROR", msg + " :: " + Describe(ex));
        }

        public static string Describe(Exception ex)
        {
            if (ex == null) return "(null)";
            StringBuilder sb = new StringBuilder();
            sb.Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
            Exception inner = ex.InnerException;
            // At most four inner levels are appended after the outer exception, which keeps deep
            // chains to a bounded line.
            for (int depth = 0; inner != null && depth < 4; inner = inner.InnerException, depth++)
            {
                sb.Append("  << ").Append(inner.GetType().FullName)
                  .Append(": ").Append(inner.Message);
            }
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                // Only the top stack frame is kept, cut to 200 characters.
                string first = ex.StackTrace.Split('\n')[0].Trim();
                if (first.Length > 200) first = first.Substring(0, 200);
                sb.Append("  @ ").Append(first);
            }
            // Line breaks inside messages are flattened so each entry stays on one log line.
            return sb.ToString().Replace("\r", " ").Replace("\n", " ");
        }

        public static void Write(string level, string msg)
        {
            if (!Enabled) return;
            try
            {
                lock (_gate)
                {
                    if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
                    string p = LogPath;
                    try
                    {
                        // A failed rotation, for example because the file is locked, is ignored
                        // and the append still goes to the oversized file.
                        if (File.Exists(p) && new FileInfo(p).Length > MaxBytes)
                        {
                            string bak = p + ".1";
                            if (File.Exists(bak)) File.Delete(bak);
                            File.Move(p, bak);   // 旧日志轮转为 .1，留下一份备份可读
                        }
                    }
                    catch { }

                    // The thread id lets interleaved work from different threads be told apart in
                    // the log.
                    string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [T{2}] {3}",
                        DateTime.Now, level, Thread.CurrentThread.ManagedThreadId, msg);
                    // UTF8Encoding(true) asks for a byte-order mark, which the writer emits only
                    // when it starts at the beginning of a new or empty file.
                    File.AppendAllText(p, line + Environment.NewLine, new UTF8Encoding(true));
                }
            }
            catch { }
        }

        // 记录运行环境：操作系统、CLR、进程位数与程序集信息，便于排查。
        public static void Env(string tag)
        {
            // Each probe has its own try, so one failing lookup such as the process info or the
            // assembly location does not stop the rest.
            try
            {
                Info("===== " + tag + " =====");
                Info("OS         = " + Environment.OSVersion);
                Info("CLR        = " + Environment.Version);
                try
                {
                    Process p = Process.GetCurrentProcess();
                    Info("process    = " + p.ProcessName + ".exe (PID " + p.Id + ")");
                }
                catch { }
                Info("64bit proc = " + Environment.Is64BitProcess);
                try
                {
                    string loc = typeof(DiagLog).Assembly.Location;
                    Info("assembly   = " + loc);
                    if (File.Exists(loc))
                        Info("asm 写入时间 = " + File.GetLastWriteTime(loc).ToString("yyyy-MM-dd HH:mm:ss"));
                }
                catch { }
            }
            catch { }
        }
    }
}
