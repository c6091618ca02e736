/*
 * Mutable snapshot of the active document. It holds the document's type, title and path, the
 * resolved number, description and revision, the property names and sources those values came
 * from, a parent snapshot and every property pair. The constructor fills every string with an
 * empty value and creates Parent and All, so readers need no null checks unless a caller assigns
 * null. FileName and Headline rebuild their display text from these fields on each read.
 */
using System.Collections.Generic;

namespace SolidWorksModifyRecord.Core
{
    // 状态模型：当前活动文档。
    public sealed class DrawingInfo
    {
        public bool HasDocument { get; set; }
        public string DocTypeName { get; set; }       // 「工程图」「零件」「装配体」「未打开」
        public string Title { get; set; }             // 文档标题
        public string Path { get; set; }              // 完整路径

        // 显示值
        public string Number { get; set; }
        public string Description { get; set; }
        public string Revision { get; set; }

        // 命中的属性名
        public string RevisionProp { get; set; }
        public string NumberProp { get; set; }
        public string DescriptionProp { get; set; }

        // 用户能直观看到的「字段值来自哪里」
        public string NumberSource { get; set; }      // "图纸"　或　"父件 D:\...SLDASM"
        public string DescriptionSource { get; set; }

        // 父件快照
        public ParentInfo Parent { get; set; }

        // 全部属性
        public List<PropPair> All { get; set; }

        public DrawingInfo()
        {
            DocTypeName = "未打开";
            Title = string.Empty;
            Path = string.Empty;
            Number = string.Empty;
            Description = string.Empty;
            Revision = string.Empty;
            RevisionProp = string.Empty;
            NumberProp = string.Empty;
            DescriptionProp = string.Empty;
            NumberSource = string.Empty;
            DescriptionSource = string.Empty;

            Parent = new ParentInfo();
            All = new List<PropPair>();
        }

        // 易读的文件名（含扩展名）
        public string FileName
        {
            get
            {
                // Falls back to Title when the path is empty or when GetFileName rejects it.
                if (string.IsNullOrEmpty(Path)) return Title;
                try { return System.IO.Path.GetFileName(Path); }
                catch { return Title; }
            }
        }

        // 「当前文档：…」概述：文件名、图号及来源、版本并在一行
        // （长名按 26 / 16 / 8 字截断）。
        public string Headline
        {
            get
            {
                if (!HasDocument)
                    return "未打开文档 —— 请先打开要记录的图纸";

                List<string> parts = new List<string>();
                parts.Add(Short(FileName, 26));

                // Source tag: a NumberSource starting with 父件 shows ←父件, any other non-empty
                // source shows ←图纸, and an empty one adds nothing.
                if (string.IsNullOrEmpty(Number))
                    parts.Add("图号未填");
                else
                    parts.Add("图号 " + Short(Number, 16)
                              + (string.IsNullOrEmpty(NumberSource)
                                    ? ""
                                    : NumberSource.StartsWith("父件", System.StringComparison.Ordinal) ? "←父件" : "←图纸"));

                if (!string.IsNullOrEmpty(Revision))
                    parts.Add("版本 " + Short(Revision, 8));

                // Example: file A.SLDDRW, number 123 taken from the parent, and revision B give
                // "A.SLDDRW · 图号 123←父件 · 版本 B".
                return string.Join(" · ", parts);
            }
        }

        private static string Short(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // 换行回车都掐成空格，不出多行
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            // Over-long text keeps max-1 characters plus an ellipsis, so the result is exactly max
            // characters long; a 30-character name at max 26 keeps 25 of them plus the ellipsis.
            return s.Length <= max ? s : (s.Substring(0, max - 1) + "…");
        }
    }
}
