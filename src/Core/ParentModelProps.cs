/*
 * Reads custom properties from the part or assembly that a drawing's views reference, without
 * writing to it or activating it. Read first checks that the document is a drawing.
 * FindReferencedModel then walks the view chain to the first view with a referenced model and
 * resolves that document, falling back to a lookup among open documents by name. Read gathers
 * properties over an ordered list of configurations and picks the number, name and code hits with
 * PropPick key chains. Failures come back as Found=false with a Note rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksModifyRecord.Core
{
    // 「修改记录」面板读「父件」属性：工程图视图所引用的模型（零件或装配体）的自定义属性。
    public sealed class ParentInfo
    {
        /// <summary>父件模型能不能取到：不是工程图/没有引用模型/模型没加载，都是 false。</summary>
        public bool    Found          { get; set; }
        /// <summary>父件的路径（不是图纸路径）；取不到时为空串。</summary>
        public string  ModelPath      { get; set; }
        /// <summary>
        /// The file-name part of ModelPath, or the whole path if the name can't be extracted.
        /// </summary>
        public string  ModelTitle      { get; set; }
        /// <summary>
        /// Chinese label for the model's document type, as produced by TypeName.
        /// </summary>
        public string  ModelTypeName  { get; set; }
        /// <summary>视图引用的配置；空串=未指定。</summary>
        public string  Configuration  { get; set; }
        /// <summary>
        /// On failure, the reason Found is false; on success, an optional warning such as several
        /// referenced models.
        /// </summary>
        public string  Note            { get; set; }

        /// <summary>从父件读到的全部属性。</summary>
        public List<PropPair> All { get; set; }

        /// <summary>图号命中，无则 null。</summary>
        public PropPair NumberHit { get; set; }
        /// <summary>名称命中。</summary>
        public PropPair NameHit   { get; set; }
        /// <summary>编码命中（MaterialNo）。</summary>
        public PropPair CodeHit   { get; set; }

        /// <summary>图号的值；没读到/父件没这字段则为空串。</summary>
        public string Number => NumberHit != null ? NumberHit.Value : string.Empty;

        /// <summary>名称的值。</summary>
        public string Name   => NameHit != null ? NameHit.Value : string.Empty;

        /// <summary>编码的值（MaterialNo）。</summary>
        public string Code   => CodeHit != null ? CodeHit.Value : string.Empty;

        /// <summary>
        /// Every string starts empty and All starts as an empty list. Number, Name, Code and
        /// Headline therefore work on a failed read without null checks.
        /// </summary>
        public ParentInfo()
        {
            ModelPath = string.Empty;
            ModelTitle   = string.Empty;
            ModelTypeName = string.Empty;
            Configuration = string.Empty;
            Note          = string.Empty;
            All           = new List<PropPair>();
        }

        /// <summary>一行给状态栏看。</summary>
        public string Headline
        {
            // Example: a found model titled "a.SLDPRT" with configuration "Default" gives
            // "父件：a.SLDPRT [Default]". When nothing is found, a non-empty Note is shown in
            // parentheses.
            get
            {
                if (!Found)
                    return string.IsNullOrEmpty(Note) ? "父件：未取到" : "父件：未取到（" + Note + "）";
                return "父件：" + (string.IsNullOrEmpty(ModelTitle) ? ModelPath : ModelTitle)
                    + (string.IsNullOrEmpty(Configuration) ? string.Empty : " [" + Configuration + "]");
            }
        }
    }

    public static class ParentModelProps
    {
        /// <summary>
        /// Log form of a hit: the value, "@", then the scope text, e.g. "X@自定义" for a custom-scope
        /// property. A null hit gives "(无)".
        /// </summary>
        private static string Show(PropPair p) => p == null ? "(无)" : p.Value + "@" + PropPick.ScopeText(p.Scope);

        /// <summary>
        /// 读父件属性。只读不写，也不切换激活模型。
        /// </summary>
        public static ParentInfo Read(ISldWorks sw, IModelDoc2 drawing)
        {
            ParentInfo pi = new ParentInfo();
            if (drawing == null) { pi.Note = "当前没有文档"; return pi; }

            // 不能直接 cast：当前文档不一定是工程图
            IDrawingDoc draw;
            // `as` yields null for a non-drawing, and the try turns any exception from the cast
            // into the same not-a-drawing result.
            try { draw = drawing as IDrawingDoc; } catch { draw = null; }
            if (draw == null) { pi.Note = "当前文档不是工程图"; return pi; }

            IModelDoc2 model; string path, config; string note;
            // On failure, FindReferencedModel supplies the note. Found stays false and All stays
            // empty.
            if (!FindReferencedModel(sw, draw, out model, out path, out config, out note))
            { pi.Note = note; return pi; }

            pi.Found       = true;
            // The note is kept even on success, because FindReferencedModel uses it to warn when
            // the drawing references several models.
            pi.Note        = note;
            pi.ModelPath      = path ?? string.Empty;
            pi.Configuration = config ?? string.Empty;
            try { pi.ModelTitle = Path.GetFileName(pi.ModelPath); }
            catch { pi.ModelTitle = pi.ModelPath; }
            // If GetType throws, type stays 0, which TypeName reports as "其他".
            int type = 0;
            try { type = model.GetType(); } catch { }
            pi.ModelTypeName = TypeName(type);

            // 读父件属性：先视图引用的那个配置，再空配置（自定义），再其余各配置；命中前者优先。
            List<string> cfgs = new List<string>();
            // Example: view configuration "Default" and model configurations "Default" and "Alt"
            // give ["Default", "", "Alt"]. The Contains check skips the duplicate.
            if (!string.IsNullOrWhiteSpace(config)) cfgs.Add(config);
            cfgs.Add(string.Empty);
            try
            {
                // If listing configurations fails, the exception is swallowed and only the
                // referenced configuration and the custom scope are read.
                object[] names = model.GetConfigurationNames() as object[];
                if (names != null)
                    foreach (object o in names)
                    {
                        string c = o as string;
                        if (!string.IsNullOrWhiteSpace(c) && !cfgs.Contains(c)) cfgs.Add(c);
                    }
            }
            catch { }

            // FirstMatch takes, for each key, the first non-blank entry in All. Which scope wins
            // therefore depends on the order in which ReadAllProperties returns entries for this
            // configuration list.
            pi.All = DrawingProps.ReadAllProperties(model, cfgs);
            // Each key chain is tried in order, and blank or placeholder values are skipped. For
            // example, DrawingNO = "-" falls through to DrawingNo, then to 图号.
            pi.NumberHit = PropPick.FirstMatch(pi.All, PropPick.ParentNumberKeys);
            pi.NameHit   = PropPick.FirstMatch(pi.All, PropPick.ParentNameKeys);
            pi.CodeHit   = PropPick.FirstMatch(pi.All, PropPick.ParentCodeKeys);

            DiagLog.Info("父件 " + pi.ModelTitle + " 配置='" + pi.Configuration + "'" +
                         " DrawingNO=" + Show(pi.NumberHit) +
                         " Group=" + Show(pi.NameHit) +
                         " MaterialNo=" + Show(pi.CodeHit));
            return pi;
        }

        // 图纸引用哪个模型、用哪个配置：
        //   沿视图链逐个探，取第一个有引用的视图，再取它的 ReferencedConfiguration / ReferencedDocument。
        //   遍历上设了上限（防坏链死循环）。
        private const int MaxViews = 2000;

        /// <summary>
        /// The first view with a non-blank referenced name fixes path, config and model; later
        /// views only add distinct names to seen, which is used to count models. Returns false when
        /// no view references a model or the model can't be resolved.
        /// </summary>
        private static bool FindReferencedModel(ISldWorks sw, IDrawingDoc draw,
            out IModelDoc2 model, out string path, out string config, out string note)
        {
            model = null; path = null; config = null; note = string.Empty;

            List<string> seen = new List<string>();
            IView view=null;
            try { view = draw.IGetFirstView(); }
            catch (Exception e) { note = "取首个视图失败：" + e.Message; return false; }

            int guard = 0;
            // guard++ < MaxViews caps the walk at 2000 views, so a chain that loops back on itself
            // still ends.
            while (view != null && guard++ < MaxViews)
            {
                string name = null;
                try { name = view.GetReferencedModelName(); } catch { }
                if (!string.IsNullOrWhiteSpace(name))
                {
                    if (!seen.Contains(name)) seen.Add(name);
                    // path being null is the "no hit yet" flag. Configuration and document are
                    // read only from that first referencing view.
                    if (path == null)   // 第一个有引用的视图＝父件
                    {
                        path = name;
                        try { config = view.ReferencedConfiguration; } catch { config = null; }
                        try { model  = view.ReferencedDocument;      } catch { model  = null; }
                    }
                }
                // Any exception while advancing ends the walk instead of propagating.
                try { view = view.GetNextView() as IView; } catch { view = null; }
            }

            if (path == null)
            {
                note = "这张图纸里没有引用任何模型的视图";
                return false;
            }

            // ReferencedDocument 有时为 null（父件没加载到内存）——这时按名字补一次，仍取不到就放弃
            if (model == null && sw != null)
            {
                // Looks for the referenced path among documents already open in the application,
                // passing the view's referenced name unchanged.
                try { model = sw.IGetOpenDocumentByName2(path); }
                catch (Exception e) { DiagLog.Warn("按名取父件失败：" + e.Message); }
            }
            if (model == null)
            {
                note = "父件「" + SafeName(path) + "」没有加载到内存，读不到它的属性";
                return false;
            }

            // The note is set only for several distinct models. Many views of the same model leave
            // it empty.
            if (seen.Count > 1)
                note = "图纸引用了 " + seen.Count + " 个模型，取的是第一个：" + SafeName(path);

            return true;
        }

        /// <summary>路径的文件名部分；取不到就原样返回。</summary>
        private static string SafeName(string p)
        {
            // An invalid path makes GetFileName throw, and the raw string is returned instead.
            try { return Path.GetFileName(p); } catch { return p; }
        }

        private static string TypeName(int type)
        {
            // Casts the raw int from GetType. Any value other than drawing, part or assembly gives
            // "其他".
            switch ((swDocumentTypes_e)type)
            {
                case swDocumentTypes_e.swDocDRAWING:  return "工程图";
                case swDocumentTypes_e.swDocPART:     return "零件";
                case swDocumentTypes_e.swDocASSEMBLY: return "装配体";
                default:                              return "其他";
            }
        }
    }
}
