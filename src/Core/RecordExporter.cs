/*
 * Writes one record as a UTF-8 text file with a BOM, named from revision id, drawing number,
 * version and name. BuildFileName replaces characters Windows forbids in file names with "-".
 * BuildContent puts each field on its own labeled line between two rules of 50 '=' characters.
 */
using System;
using System.IO;
using System.Text;

namespace SolidWorksModifyRecord.Core
{
    // 把记录导出成「修改记录」.txt。
    public static class RecordExporter
    {
        // 文件名里不能出现这些字符，一律换成「-」。
        private static readonly char[] InvalidChars = { '<', '>', ':', '"', '/', '|', '?', '*', '\\' };

        public static string BuildFileName(ModifyRecord r)
        {
            // Example: "ML0001", "A/B-1", "A", "轴" give "ML0001 A-B-1 A 轴.txt". An empty
            // RevisionId leaves a leading space, which Trim removes.
            string name = $"{r.RevisionId} {r.DrawingNumber} {r.Version} {r.Name}.txt";
            foreach (char c in InvalidChars) name = name.Replace(c, '-');
            return name.Trim();
        }

        public static string BuildContent(ModifyRecord r)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("图纸修改记录");
            sb.AppendLine(new string('=', 50));
            sb.AppendLine($"修订文件号：{r.RevisionId}");
            sb.AppendLine($"图号：{r.DrawingNumber}");
            sb.AppendLine($"版本号：{r.Version}");
            sb.AppendLine($"名称：{r.Name}");
            sb.AppendLine($"修改原因：{r.ModifyReason}");
            sb.AppendLine($"修改内容：{r.ModifyContent}");
            sb.AppendLine($"原尺寸：{r.OriginalDim}");
            sb.AppendLine($"修改后尺寸：{r.NewDim}");
            sb.AppendLine($"修改人：{r.Modifier}");
            sb.AppendLine($"修改日期：{r.Date}");
            sb.AppendLine(new string('=', 50));
            return sb.ToString();
        }

        /// <summary>
        /// 写到 dir（为空就当前目录，不存在就建）。返回写出的完整路径。
        /// UTF-8 带 BOM。
        /// </summary>
        public static string Export(ModifyRecord r, string dir)
        {
            if (r == null) throw new ArgumentNullException("r");
            if (string.IsNullOrWhiteSpace(dir)) dir = Directory.GetCurrentDirectory();
            // CreateDirectory also creates any missing parent directories.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            string path = Path.Combine(dir, BuildFileName(r));
            // WriteAllText replaces an existing file of the same name, so records with identical
            // id, number, version and name map to one file.
            File.WriteAllText(path, BuildContent(r), new UTF8Encoding(true));
            DiagLog.Info($"导出记录 {r.RevisionId} → {path}");
            return path;
        }
    }
}
