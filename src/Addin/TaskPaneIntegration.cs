/*
 * Hosts the TaskPaneControl inside a SOLIDWORKS task pane view and forwards show, reload and
 * new-record requests to it. Install first initializes Theme with the DPI of the host's main
 * window. It then creates the view and the control under a per-monitor DPI scope. Show, Reload and
 * NewRecord each call Install first, so whichever runs first creates the pane. Uninstall disposes
 * the control and deletes the view, after which Install can build them again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorksModifyRecord.Core;
using SolidWorksModifyRecord.UI;

namespace SolidWorksModifyRecord.Addin
{
    /// <summary>
    /// 把任务窗格控件塞进 SolidWorks 左侧的「任务窗格」。
    /// 使用 ISldWorks.CreateTaskpaneView2 创建窗格，再按 ProgID 用 AddControl 装入控件。
    /// </summary>
    public sealed class TaskPaneIntegration
    {
        /// <summary>
        /// Must match the ProgID registered for the control class, because AddControl locates the
        /// class by this string.
        /// </summary>
        private const string ControlProgId = "SolidWorksModifyRecord.TaskPaneControl";
        private readonly ISldWorks _sw;
        /// <summary>
        /// Install checks this field to decide whether it has already run.
        /// </summary>
        private ITaskpaneView _view;
        /// <summary>
        /// Stays null until AddControl has returned an object that is a TaskPaneControl.
        /// </summary>
        private TaskPaneControl _control;
        /// <summary>安装时的显示器 DPI</summary>
        private int _dpi = DpiAwareness.BaseDpi;

        public TaskPaneIntegration(ISldWorks sw)
        {
            _sw = sw;
        }

        /// <summary>控件是否已创建</summary>
        public bool IsInstalled { get { return _control != null; } }

        /// <summary>创建并装载任务窗格；可安全重复调用</summary>
        public void Install()
        {
            // Returns early once a view exists, which keeps the Install call at the start of Show,
            // Reload and NewRecord cheap.
            if (_view != null) return;

            string icon = ResolveIconPath();
            // Theme receives the DPI before the control exists; within this class, _dpi is read
            // only by the install log line.
            int dpi = ResolveDpi();
            Theme.Initialize(dpi);
            _dpi = dpi;

            // 创建窗格与控件期间临时切换为 PerMonitorV2 DPI 感知
            ITaskpaneView view;
            object objControl;
            using (DpiAwareness.PerMonitorV2Scope())
            {
                view = _sw.CreateTaskpaneView2(icon, "图纸修改记录");
                if (view == null)
                    throw new InvalidOperationException("SolidWorks 返回了空的 TaskPaneView（CreateTaskpaneView2 失败）。");
                objControl = view.AddControl(ControlProgId, string.Empty);
            }
            // The view is stored before the control checks, so an Uninstall after one of the
            // throws below still deletes it.
            _view = view;
            if (objControl == null)
                throw new InvalidOperationException(
                    "SolidWorks 未能创建 TaskPaneControl 实例（AddControl('" + ControlProgId + "') 返回 null）。\n" +
                    "请确认已用 64 位 regasm /codebase 注册本 DLL。");
            // The as cast yields null for any other type, which is then reported with that type's
            // full name.
            _control = objControl as TaskPaneControl;
            if (_control == null)
                throw new InvalidCastException(
                    "AddControl 返回的对象不是 TaskPaneControl，而是 " + objControl.GetType().FullName + "。\n" +
                    "请确认 regasm 注册的是最新编译的 DLL。");

            // Initialize runs only after the cast has succeeded.
            _control.Initialize(_sw);
            DiagLog.Info("任务窗格已安装：" + DpiAwareness.Describe() + "  窗口DPI=" + _dpi);
        }

        /// <summary>取 SolidWorks 主窗口的 DPI；取不到时退回系统 DPI</summary>
        private static int ResolveDpi()
        {
            try
            {
                // Uses the main window handle of the current process; a result of zero or less, or
                // an exception, falls back to the system DPI.
                int dpi = DpiAwareness.DpiOfWindow(Process.GetCurrentProcess().MainWindowHandle);
                if (dpi > 0) return dpi;
            }
            catch { }
            return DpiAwareness.SystemDpi();
        }

        /// <summary>显示窗格；若尚未创建则先创建。</summary>
        public void Show()
        {
            Install();
            // Errors from ShowView are ignored.
            try { if (_view != null) _view.ShowView(); } catch { }
        }

        public void Reload()
        {
            Install();
            // Errors from the control are logged and not rethrown, so the caller's catch sees only
            // Install failures.
            try { if (_control != null) _control.Reload(); } catch (Exception e) { DiagLog.Error("TaskPaneIntegration.Reload 失败", e); }
        }

        public void NewRecord()
        {
            Install();
            try { if (_control != null) _control.NewRecord(); } catch (Exception e) { DiagLog.Error("TaskPaneIntegration.NewRecord 失败", e); }
        }

        public void Uninstall()
        {
            // Each step ignores errors and clears its field, so Uninstall works after a partial
            // Install and can be called more than once.
            try { if (_control != null) _control.Dispose(); } catch { }
            _control = null;
            try { if (_view != null) _view.DeleteView(); } catch { }
            _view = null;
        }

        /// <summary>
        /// 任务窗格「标签」上的小图标。
        /// 用程序集所在目录拼成绝对路径，避免按 SolidWorks 的工作目录解析相对路径。
        /// </summary>
        private static string ResolveIconPath()
        {
            try
            {
                string asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(asmDir)) return string.Empty;
                // 优先 Assets 子目录，其次程序集目录
                string[] candidates =
                {
                    Path.Combine(asmDir, "Assets", "TaskPaneIcon.bmp"),
                    Path.Combine(asmDir, "TaskPaneIcon.bmp")
                };
                // Candidates are tried in order and the first existing file wins. An empty string
                // is returned when none exists or on error, and CreateTaskpaneView2 then receives
                // it as the icon path.
                foreach (string p in candidates)
                {
                    string full = Path.GetFullPath(p);
                    if (File.Exists(full))
                    {
                        DiagLog.Info("任务窗格标签图标 = " + full);
                        return full;
                    }
                }
                DiagLog.Warn("未找到 TaskPaneIcon.bmp（标签将无图标）。已找过：" + string.Join(" | ", candidates));
            }
            catch (Exception e) { DiagLog.Error("ResolveIconPath 失败", e); }
            return string.Empty;
        }
    }
}
