/*
 * Holds one drawing-modification record as ten string fields. The constructor sets defaults: "-"
 * for most fields, "A" for the version, a fixed modifier string and today's date. Normalized
 * returns a trimmed copy in which blank fields fall back to those same defaults, and that copy is
 * what RecordStore writes. SplitDimPairs breaks the semicolon-separated original and new dimension
 * strings into two lists padded to equal length, so entry i of one pairs with entry i of the
 * other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SolidWorksModifyRecord.Core
{
    // 一条「图纸修改记录」。
    public sealed class ModifyRecord
    {
        public string RevisionId     { get; set; }
        public string DrawingNumber  { get; set; }
        public string Version        { get; set; }
        public string Name           { get; set; }
        public string ModifyReason   { get; set; }
        public string ModifyContent  { get; set; }
        public string OriginalDim    { get; set; }
        public string NewDim         { get; set; }
        public string Modifier       { get; set; }
        public string Date           { get; set; }

        /// <summary>
        /// RevisionId is the only field that starts empty. Every other field starts at the value
        /// Normalized would give it if it were blank.
        /// </summary>
        public ModifyRecord()
        {
            RevisionId    = string.Empty;
            DrawingNumber = "-";
            Version       = "A";
            Name          = "-";
            ModifyReason  = "-";
            ModifyContent = "-";
            OriginalDim   = "-";
            NewDim        = "-";
            Modifier      = "XYZ";
            // Uses local time in yyyy-MM-dd form. IsValidDate accepts exactly this form.
            Date          = DateTime.Now.ToString("yyyy-MM-dd");
        }

        /// <summary>空值统一补成「-」。</summary>
        public static string OrDash(string v) => string.IsNullOrWhiteSpace(v) ? "-" : v.Trim();

        /// <summary>
        /// Works on a Clone so the caller's object is left untouched, but each value is read from
        /// this instance, not from the copy. A whitespace-only Name becomes "-" and a blank Date
        /// becomes today's date. RevisionId is only trimmed, so it can stay empty.
        /// </summary>
        public ModifyRecord Normalized()
        {
            ModifyRecord r = Clone();
            r.RevisionId    = (RevisionId ?? string.Empty).Trim();
            r.DrawingNumber = OrDash(DrawingNumber);
            r.Version       = string.IsNullOrWhiteSpace(Version) ? "A" : Version.Trim();
            r.Name          = OrDash(Name);
            r.ModifyReason  = OrDash(ModifyReason);
            r.ModifyContent = OrDash(ModifyContent);
            r.OriginalDim   = OrDash(OriginalDim);
            r.NewDim        = OrDash(NewDim);
            r.Modifier      = string.IsNullOrWhiteSpace(Modifier) ? "XYZ" : Modifier.Trim();
            r.Date          = string.IsNullOrWhiteSpace(Date) ? DateTime.Now.ToString("yyyy-MM-dd") : Date.Trim();
            return r;
        }

        /// <summary>
        /// The object initializer runs the constructor first and then overwrites every default. A
        /// null field is therefore copied as null and is not replaced by its default.
        /// </summary>
        public ModifyRecord Clone() => new ModifyRecord
        {
            RevisionId    = RevisionId,
            DrawingNumber = DrawingNumber,
            Version       = Version,
            Name          = Name,
            ModifyReason  = ModifyReason,
            ModifyContent = ModifyContent,
            OriginalDim   = OriginalDim,
            NewDim        = NewDim,
            Modifier      = Modifier,
            Date          = Date
        };

        /// <summary>
        /// 严格匹配 yyyy-MM-dd（InvariantCulture + 精确格式）。
        /// </summary>
        public static bool IsValidDate(string s) =>
            !string.IsNullOrWhiteSpace(s) &&
            DateTime.TryParseExact(s.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out _);

        /// <summary>
        /// A one-line summary that leaves out reason, content, dimensions and modifier.
        /// </summary>
        public override string ToString() =>
            $"{RevisionId} | {DrawingNumber} | {Version} | {Name} | {Date}";

        // —— 尺寸的拆分 —— 按 ; 拆，去两端空白，空项补成「-」，至少一项。
        public static void SplitDimPairs(string originalDim, string newDim,
                                         out List<string> origs, out List<string> news)
        {
            // Example: "10;;12" and "9" split to ["10","-","12"] and ["9"]. The padding loop below
            // then extends news to ["9","-","-"].
            origs = SplitDim(originalDim);
            news  = SplitDim(newDim);
            // 对齐条数：哪边少补「-」
            while (news.Count < origs.Count)  news.Add("-");
            while (origs.Count < news.Count)  origs.Add("-");
        }

        /// <summary>
        /// A blank input gives ["-"]. Otherwise each segment is trimmed and empty ones become "-".
        /// For example, "a; b;" gives ["a","b","-"], because the trailing separator yields an empty
        /// last segment.
        /// </summary>
        public static List<string> SplitDim(string s)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrWhiteSpace(s)) { list.Add("-"); return list; }
            string[] parts = s.Split(new char[] { ';' });
            foreach (string p in parts)
            {
                string t = p.Trim();
                list.Add(t.Length == 0 ? "-" : t);
            }
            if (list.Count == 0) list.Add("-");
            return list;
        }
    }
}
