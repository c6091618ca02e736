/*
 * Keeps the host SolidWorks application object in one static field so any code in the process can
 * reach it. Initialize stores the host, and Shutdown clears it. ActiveDocument and SetStatusText
 * check for a missing host first and swallow any exception from the host calls, so callers get
 * null or no effect instead of an error.
 */
using System;
using SolidWorks.Interop.sldworks;

namespace SolidWorksModifyRecord
{
    /// <summary>
    /// 进程内全局的宿主对象。
    /// 用进程内静态字段保存宿主应用对象。
    /// </summary>
    public static class AppContext
    {
        private static ISldWorks _swApp;

        /// <summary>宿主应用对象；未运行 SolidWorks 时为 null。</summary>
        public static ISldWorks SwApp
        {
            get { return _swApp; }
        }

        /// <summary>保存宿主应用对象；传入 null 时保留原有的宿主。</summary>
        public static void Initialize(ISldWorks swApp)
        {
            // A null argument is ignored, so calling Initialize(null) later cannot drop a host
            // already stored; only Shutdown clears it.
            if (swApp != null)
            {
                _swApp = swApp;
            }
        }

        public static void Shutdown()
        {
            _swApp = null;
        }

        /// <summary>当前激活文档；没有打开的文档（或宿主为 null）时返回 null。</summary>
        public static IModelDoc2 ActiveDocument
        {
            get
            {
                try
                {
                    return (_swApp == null) ? null : _swApp.IActiveDoc2;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// 设置 SolidWorks 窗口左下角的状态栏文本。
        /// 用于告知用户“对象已写回”“已撤销”等后台操作的结果，免得点完按钮没反馈。
        /// </summary>
        public static void SetStatusText(string text)
        {
            try
            {
                if (_swApp == null) return;
                IFrame f = _swApp.Frame() as IFrame;
                if (f != null)
                {
                    f.SetStatusBarText(text);
                }
            }
            catch { }
        }
    }
}
