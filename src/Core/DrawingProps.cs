/*
 * Reads the active SolidWorks document's custom properties into a DrawingInfo, and writes a
 * revision value back into it. Read lists the document's own properties through ReadAllProperties,
 * which walks the scopes from EnumerateScopes and fetches values with ReadValue. Number and
 * description are taken from the parent model first, with the document's own closest-matching
 * property as fallback; revision comes only from the document's own list. WriteRevision uses
 * FindScopeOf, which walks the same scope order, so the value lands in the scope the list was read
 * from. Any write made through Add3 is checked by reading it back with ReadValue.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksModifyRecord.Core
{
    /// <summary>
    /// 读/写当前 SolidWorks 文档的文件属性（自定义属性）。两条独立的读取链：
    ///   · 列表：ReadAllProperties —— 列出该文档【自己的】自定义属性
    ///   · 取值：ParentModelProps.Read —— 取【实体零件模型】的属性
    /// 工程图不存零件号，编号/描述要优先从它视图所引用的零件模型上读；
    /// 列表始终只列文档自己的，避免把别的模型的属性算进当前页。
    /// </summary>
    public static class DrawingProps
    {
        /// <summary>
        /// Static and never reset, so the Get6 fallback warning in ReadValue is logged at most once
        /// for the life of the class, however many properties fail.
        /// </summary>
        private static bool _get6Warned;

        /// <summary>把当前活动文档的相关文件属性读出来（无连接/无文档时返回空壳）。</summary>
        public static DrawingInfo Read(ISldWorks sw)
        {
            var info = new DrawingInfo();
            // Returns the blank info before HasDocument is set to true, so callers can tell "no
            // connection" apart from a real document.
            if (sw == null) return info;

            IModelDoc2 doc = null;
            try { doc = sw.IActiveDoc2; }
            catch (Exception ex) { DiagLog.Warn("读取活动文档失败：" + ex.Message); }
            // An exception from IActiveDoc2 is logged and then treated the same as having no
            // active document.
            if (doc == null) return info;

            try
            {
                info.HasDocument = true;
                info.Title = SafeStr(() => doc.GetTitle());
                info.Path  = SafeStr(() => doc.GetPathName());

                // If GetType throws, t stays 0, which matches none of the three named cases and
                // falls to TypeName's default branch.
                int t = 0;
                try { t = doc.GetType(); } catch { }
                info.DocTypeName = TypeName(t);

                // The document's own list must be built first, because the number and description
                // fallbacks below are picked from it.
                info.All = ReadAllProperties(doc);

                // 文档自己的属性里最像编号/描述的那一条，作为退路
                PropPair numFb  = PropPick.FirstMatch(info.All, PropPick.NumberKeys);
                PropPair descFb = PropPick.FirstMatch(info.All, PropPick.DescriptionKeys);
                info.NumberProp      = numFb  == null ? string.Empty : numFb.Name;
                info.DescriptionProp = descFb == null ? string.Empty : descFb.Name;

                // The parent model is read after the fallbacks are chosen; its hits are passed to
                // ResolveParentFirst ahead of the fallback values.
                info.Parent = ParentModelProps.Read(sw, doc);

                string srcN, srcD, srcV;
                // The fallback value and its property name are passed as empty strings when no own
                // property matched; the chosen source is returned through srcN.
                info.Number      = PropPick.ResolveParentFirst(info.Parent.NumberHit,
                                                               numFb  == null ? string.Empty : numFb.Value,  info.NumberProp,
                                                               out srcN);
                info.NumberSource = srcN;
                info.Description = PropPick.ResolveParentFirst(info.Parent.NameHit,
                                                               descFb == null ? string.Empty : descFb.Value, info.DescriptionProp,
                                                               out srcD);
                info.DescriptionSource = srcD;

                // Revision is resolved only from the document's own properties, and the property
                // it came from is kept so WriteRevision can reuse it.
                info.Revision = PropPick.ResolveRevision(info.All, Settings.RevisionProperty, out srcV);
                info.RevisionProp = srcV;
            }
            catch (Exception ex) { DiagLog.Error("采集文档信息失败", ex); }

            return info;
        }

        /// <summary>
        /// 读取【当前文档自己的】全部自定义属性，遍历所有作用域：
        /// 激活态配置 → 文档级（空名）→ 其余每一个具名配置。
        /// 不走其它文档，也不做合并，调用方拿到的就是这一个文件里写着的属性。
        /// 同名属性只保留第一份（激活态配置优先）。
        /// </summary>
        public static List<PropPair> ReadAllProperties(IModelDoc2 doc)
        {
            // Scope order matters, because ReadAllProperties keeps only the first occurrence of
            // each name.
            return ReadAllProperties(doc, EnumerateScopes(doc));
        }

        /// <summary>按给定的作用域名单列属性（作用域名传 null 表示文档级）。</summary>
        public static List<PropPair> ReadAllProperties(IModelDoc2 doc, IList<string> scopes)
        {
            var list = new List<PropPair>();
            if (doc == null || scopes == null) return list;

            // Names are compared case-insensitively. If the active configuration "Default" has
            // PartNo=A and document level has PARTNO=B, the list holds only PartNo=A with scope
            // "Default".
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string scope in scopes)
            {
                ICustomPropertyManager ext;
                try { ext = doc.Extension.get_CustomPropertyManager(scope); }
                catch { ext = null; }
                if (ext == null) continue;

                object[] names;
                try { names = ext.GetNames() as object[]; }
                catch { names = null; }
                if (names == null) continue;

                foreach (object o in names)
                {
                    string name = o as string;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // A name is marked as seen before its value is checked. A blank value in an
                    // earlier scope therefore still hides a non-blank value with the same name in
                    // a later scope.
                    if (!seen.Add(name)) continue;           // 已被更高优先级的作用域记录
                    string val = ReadValue(ext, name);
                    if (PropPick.IsBlank(val)) continue;
                    // A null scope is stored as an empty string, so PropPair.Scope is never null.
                    list.Add(new PropPair(name, val, scope ?? string.Empty));
                }
            }
            // The final list is sorted alphabetically by name, so scope priority no longer shows
            // in its order.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>
        /// Builds the scope list in this order: the active configuration's name, then the empty
        /// string for document level, then every other configuration name. Because the empty string
        /// is added unconditionally, the list always has at least one entry.
        /// </summary>
        private static List<string> EnumerateScopes(IModelDoc2 doc)
        {
            var scopes = new List<string>();
            try
            {
                IConfiguration cfg = doc.IGetActiveConfiguration();
                string n = cfg == null ? null : cfg.Name;
                if (!string.IsNullOrEmpty(n)) scopes.Add(n);
            }
            catch { }

            scopes.Add(string.Empty);            // 文档级

            try
            {
                object[] cfgs = doc.GetConfigurationNames() as object[];
                if (cfgs != null)
                    foreach (object o in cfgs)
                    {
                        string n = o as string;
                        // Contains skips the active configuration, which was already added first,
                        // so no scope is visited twice.
                        if (!string.IsNullOrEmpty(n) && !scopes.Contains(n)) scopes.Add(n);
                    }
            }
            catch { }
            return scopes;
        }

        /// <summary>
        /// 读出自定义属性的值，优先取解析值，没有时取原始值。
        /// Get6 报告属性不存在时返回空串；Get6 出错时退回 Get。
        /// </summary>
        private static string ReadValue(ICustomPropertyManager cpm, string name)
        {
            try
            {
                string val, resolved;
                bool wasResolved, linkToProp;
                // A NotPresent status means the name is missing in this scope, and it maps to an
                // empty string, not an error.
                int status = cpm.Get6(name, false, out val, out resolved, out wasResolved, out linkToProp);
                if (status == (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent) return string.Empty;
                // The resolved (evaluated) value is preferred. If it is empty, the raw text is
                // used instead, and either result is trimmed.
                string r = !string.IsNullOrEmpty(resolved) ? resolved : val;
                return (r ?? string.Empty).Trim();
            }
            catch (Exception ex)
            {
                // 退路至少记一次，否则读取静默失败时根本查不出来为什么列表是空的
                if (!_get6Warned)
                {
                    _get6Warned = true;
                    DiagLog.Warn("Get6 读取属性失败，已退回 Get：" + DiagLog.Describe(ex));
                }
                // This fallback returns only the raw value from Get, trimmed, and any further
                // failure becomes an empty string.
                try { return (Convert.ToString(cpm.Get(name)) ?? string.Empty).Trim(); }
                catch { return string.Empty; }
            }
        }

        /// <summary>写图纸版本属性回当前文档（勾选「同步回图纸」时用）。属性名留空则按当前读到的版本属性名或默认名写。</summary>
        public static bool WriteRevision(ISldWorks sw, string propName, string value, out string message)
        {
            message = string.Empty;
            if (sw == null) { message = "SolidWorks 未连接。"; return false; }

            IModelDoc2 doc = null;
            try { doc = sw.IActiveDoc2; }
            catch (Exception ex) { message = "读取活动文档失败：" + ex.Message; return false; }
            if (doc == null) { message = "当前没有打开的文档。"; return false; }

            if (string.IsNullOrWhiteSpace(propName))
                propName = PropPick.WriteBackPropertyOrDefault(Read(sw).RevisionProp);

            // 写到该属性实际所在的作用域
            var found = FindScopeOf(doc, propName);
            // FindScopeOf returns null only when even the document-level property manager cannot
            // be obtained.
            if (found == null) { message = "无法取得文档的自定义属性管理器。"; return false; }

            string scopeName = found.Item1;
            ICustomPropertyManager cpm = found.Item2;
            try
            {
                // Set2 succeeds only for a property that already exists. A result other than OK or
                // LinkedProp falls through to Add3 below.
                int result = cpm.Set2(propName, value);
                if (result == (int)swCustomInfoSetResult_e.swCustomInfoSetResult_OK)
                {
                    message = "已写入：" + propName + " = " + value +
                              "（" + (string.IsNullOrEmpty(scopeName) ? "文档级自定义属性" : "配置 " + scopeName) + "）";
                    DiagLog.Info("写回图纸版本属性 " + propName + "=" + value + " scope='" + scopeName + "'");
                    return true;
                }
                if (result == (int)swCustomInfoSetResult_e.swCustomInfoSetResult_LinkedProp)
                {
                    // 链接属性写回会打断链接，必须拦住
                    message = "属性【" + propName + "】是链接属性（值来自其它属性或文件），写回会打断链接，已跳过。请改它的来源属性。";
                    DiagLog.Warn("写回跳过：属性 " + propName + " 是链接属性（LinkedProp）。");
                    return false;
                }

                // Set2 未成功：用 Add3 在同一个作用域里新建或替换该属性
                cpm.Add3(propName,
                         (int)swCustomInfoType_e.swCustomInfoText,
                         value,
                         (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                // 写回后主动读回校验
                string back = ReadValue(cpm, propName);
                // The check is an ordinal comparison against the trimmed, resolved value read
                // back, so the written text must match that exactly to count as success.
                if (string.Equals(back, value, StringComparison.Ordinal))
                {
                    message = "已写入：" + propName + " = " + value;
                    DiagLog.Info("写回图纸版本属性（Add3 路径） " + propName + "=" + value + " scope='" + scopeName + "'");
                    return true;
                }
                // The Set2 code and the read-back value are both put in the message, so a silent
                // failure can be diagnosed.
                message = "写入未生效（Set2 返回 " + result + "，读回值 \"" + back + "\"）。";
                return false;
            }
            catch (Exception ex)
            {
                message = "写入属性失败：" + ex.Message;
                DiagLog.Error("WriteRevision 失败", ex);
                return false;
            }
        }

        /// <summary>找出含有该属性的作用域：按激活态 → 文档级 → 具名配置的顺序取第一个含有它的；都没有则退到文档级。</summary>
        private static Tuple<string, ICustomPropertyManager> FindScopeOf(IModelDoc2 doc, string propName)
        {
            // Walking the same scope order as ReadAllProperties means the write goes to the scope
            // whose value the list showed.
            foreach (string scope in EnumerateScopes(doc))
            {
                ICustomPropertyManager cpm;
                try { cpm = doc.Extension.get_CustomPropertyManager(scope); }
                catch { cpm = null; }
                if (cpm == null) continue;

                object[] names;
                try { names = cpm.GetNames() as object[]; }
                catch { names = null; }
                if (names == null) continue;

                foreach (object o in names)
                {
                    string name = o as string;
                    // The match is case-insensitive, in line with the de-duplication in
                    // ReadAllProperties.
                    if (!string.IsNullOrEmpty(name) && string.Equals(name, propName, StringComparison.OrdinalIgnoreCase))
                        return Tuple.Create(scope, cpm);
                }
            }

            // 所有作用域都没有该属性：退到文档级
            try
            {
                // When no scope holds the property yet, it is created at document level.
                ICustomPropertyManager cpm = doc.Extension.get_CustomPropertyManager(string.Empty);
                if (cpm != null) return Tuple.Create(string.Empty, cpm);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Maps the document type code to the display name stored in DocTypeName.
        /// </summary>
        private static string TypeName(int type)
        {
            switch ((swDocumentTypes_e)type)
            {
                case swDocumentTypes_e.swDocDRAWING:  return "工程图";
                case swDocumentTypes_e.swDocPART:     return "零件";
                case swDocumentTypes_e.swDocASSEMBLY: return "装配体";
                default:                              return "其他文档";
            }
        }

        /// <summary>
        /// Turns both a null result and an exception into an empty string, so the Title and Path
        /// fields are never null.
        /// </summary>
        private static string SafeStr(Func<string> f)
        {
            try { return f() ?? string.Empty; }
            catch { return string.Empty; }
        }
    }
}
