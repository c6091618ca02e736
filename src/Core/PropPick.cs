/*
 * Picks property values from PropPair lists by ordered candidate keys. Blank strings and a fixed
 * set of placeholder strings count as not filled in. FirstMatch is the core: key order beats list
 * order and names compare case-insensitively. FirstNonEmpty, ResolveRevision and the parent key
 * chains all use the same blank test. ResolveParentFirst prefers a parent hit over the drawing's
 * own value and reports in source where the chosen value came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorksModifyRecord.Core
{
    // 属性取值：取空判定与候选键链。取空判定把「-」「无」这些占位也算空。
    public static class PropPick
    {
        // 写回修订时默认的属性名。
        public const string DefaultRevisionProperty = "修订-图纸1";

        /// <summary>空白或占位串（忽略大小写，见 Placeholders）都算「这一项没填」。</summary>
        public static bool IsBlank(string v)
        {
            // The value is trimmed before lookup, so " 无 " and "N/A" count as blank. "0" is a
            // placeholder too, so a property whose value is 0 is never picked.
            if (string.IsNullOrWhiteSpace(v)) return true;
            return Placeholders.Contains(v.Trim());
        }

        /// <summary>按 keys 顺序取第一个非空属性的值，并给出命中的属性名。</summary>
        public static string FirstNonEmpty(IEnumerable<PropPair> props, string[] keys, out string propName)
        {
            // Both outputs are empty when no key hits.
            PropPair hit = FirstMatch(props, keys);
            propName = hit == null ? string.Empty : hit.Name;
            return hit == null ? string.Empty : hit.Value;
        }

        /// <summary>在属性簇里找第一个「键名匹配 keys」且「值非空」的属性，没有返回 null。</summary>
        public static PropPair FirstMatch(IEnumerable<PropPair> props, string[] keys)
        {
            if (props == null || keys == null) return null;
            IList<PropPair> list = AsList(props);
            // The outer loop runs over keys and the inner loop over properties. With keys
            // ["Number","图号"], a non-blank "Number" later in the list beats a non-blank "图号"
            // earlier in it.
            foreach (string key in keys)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                for (int i = 0; i < list.Count; i++)
                {
                    PropPair p = list[i];
                    if (p == null) continue;
                    if (string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase) && !IsBlank(p.Value))
                        return p;
                }
            }
            return null;
        }

        /// <summary>
        /// 父件优先 → 取不到用图纸自身 → 再没有才空。
        /// </summary>
        public static string ResolveParentFirst(PropPair parentHit, string ownValue, string ownPropName,
                                                out string source)
        {
            source = string.Empty;
            // Example source text: "父件自定义 DrawingNO" for a custom-scope parent hit.
            if (parentHit != null && !IsBlank(parentHit.Value))
            {
                source = "父件" + ScopeText(parentHit.Scope) + " " + parentHit.Name;
                return parentHit.Value;
            }
            if (!IsBlank(ownValue))
            {
                source = string.IsNullOrWhiteSpace(ownPropName) ? "图纸自身" : "图纸自身 " + ownPropName;
                return ownValue;
            }
            // source stays empty when neither side has a value.
            return string.Empty;
        }

        /// <summary>属性作用域文字：空=自定义，否则为配置特定。</summary>
        public static string ScopeText(string scope)
            => string.IsNullOrWhiteSpace(scope) ? "自定义" : "配置特定(" + scope + ")";

        /// <summary>修订版本：先取指定的属性名，取不到再按 RevisionKeys 顺序找。</summary>
        public static string ResolveRevision(IEnumerable<PropPair> props, string forced, out string propName)
        {
            propName = string.Empty;
            if (props == null) return string.Empty;
            IList<PropPair> list = AsList(props);
            if (!string.IsNullOrWhiteSpace(forced))
            {
                // The forced name is trimmed and matched case-insensitively. If it is missing or
                // its value is blank, the search falls back to RevisionKeys, whose first entry is
                // DefaultRevisionProperty.
                string name = forced.Trim();
                for (int i = 0; i < list.Count; i++)
                {
                    PropPair p = list[i];
                    if (p != null && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && !IsBlank(p.Value))
                    {
                        propName = p.Name; return p.Value;
                    }
                }
            }
            return FirstNonEmpty(list, RevisionKeys, out propName);
        }

        /// <summary>
        /// 写回目标属性名：设了就用设的，否则落在「修订-图纸1」上。
        /// </summary>
        public static string WriteBackPropertyOrDefault(string configured)
        {
            return string.IsNullOrWhiteSpace(configured) ? DefaultRevisionProperty : configured.Trim();
        }

        private static IList<PropPair> AsList(IEnumerable<PropPair> props)
        {
            // Reuses props when it already is an IList. Otherwise it copies once, so the index
            // loops run over a materialized list.
            return props as IList<PropPair> ?? new List<PropPair>(props);
        }

        /// <summary>按优先级排列的候选键。</summary>
        public static readonly string[] NumberKeys      = { "Number", "DrawingNO", "图号", "图纸编号", "零件号" };
        public static readonly string[] DescriptionKeys = { "Description", "名称", "零件名称", "Title" };
        public static readonly string[] RevisionKeys    = { DefaultRevisionProperty, "Revision", "修订", "版本", "Rev" };

        /// <summary>父件的图号/名称/编码候选键。</summary>
        public static readonly string[] ParentNumberKeys = { "DrawingNO", "DrawingNo", "图号" };
        public static readonly string[] ParentNameKeys   = { "Group", "品名", "名称" };
        public static readonly string[] ParentCodeKeys  = { "MaterialNo", "编码", "物料编码" };

        /// <summary>
        /// OrdinalIgnoreCase makes "NULL", "NA" and "TBD" match as well.
        /// </summary>
        private static readonly HashSet<string> Placeholders = new HashSet<string>(
            new[] { "-", "--", "—", "－", "无", "n/a", "na", "null", "0", "?", "??", ".", "/", "待定", "tbd" },
            StringComparer.OrdinalIgnoreCase);
    }
}
