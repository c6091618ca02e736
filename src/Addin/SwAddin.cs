/*
 * Connects the add-in to SOLIDWORKS, builds a menu and toolbar group of four commands whose
 * callbacks drive a task pane, and writes or removes the registry entries that let SOLIDWORKS find
 * and load the add-in. On connect, settings load and AppContext initializes first. The task pane
 * integration is then created, the command group is built, and the pane is installed. Any failure
 * rolls back the pane and the command group and returns false. Disconnect tears the same pieces
 * down in reverse order and releases the SOLIDWORKS COM reference. Command callbacks are located
 * by their method-name strings, so renaming a callback method breaks its menu item.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using Microsoft.Win32;
using SolidWorksModifyRecord.Core;

namespace SolidWorksModifyRecord.Addin
{
    /// <summary>
    /// SolidWorks 插件入口。
    /// 注意：本类通过 regasm 注册为 COM Server（RegisterForComInterop），
    /// 所以它必须是【托管、可见、有 GUID】的 COM 类；而 TaskPaneControl 是另一个独立的 COM 类
    /// （见 UI/TaskPaneControl.cs），由 SolidWorks 在 AddControl 时按 ProgID 实例化。
    /// </summary>
    [ComVisible(true)]
    [Guid(AddinGuid)]
    [ProgId("SolidWorksModifyRecord.SwAddin")]
    public class SwAddin : ISwAddin
    {
        /// <summary>
        /// Public constant because the Guid attribute needs a compile-time value; RegisterFunction
        /// reads the same GUID back from the type to build its registry key names.
        /// </summary>
        public const string AddinGuid = "0F4C87A2-16F1-4F80-94DF-C4F47C579863";

        // 命令组常量号：只要不与其它命令组冲突即可
        const int CommandGroupId = 32854;
        /// <summary>
        /// Passed as the user ID argument of AddCommandItem2; each item in the group gets its own
        /// ID.
        /// </summary>
        const int CmdShowPane = 1;
        const int CmdNewRecord = 2;
        const int CmdRefresh = 3;
        const int CmdOpenLog = 4;

        /// <summary>
        /// Set in ConnectToSW and released and cleared in DisconnectFromSW; TryNotify checks it for
        /// null, so it still runs after teardown.
        /// </summary>
        ISldWorks _swApp;
        /// <summary>
        /// Cookie that SOLIDWORKS passes on connect; it is reused for SetAddinCallbackInfo2 and
        /// GetCommandManager.
        /// </summary>
        int _cookie;
        /// <summary>
        /// Null until connect succeeds and again after teardown; each callback that uses it checks
        /// for null first.
        /// </summary>
        TaskPaneIntegration _taskPane;
        /// <summary>
        /// Kept so that DestroyMenuAndToolbar can remove the group by ID and release the group
        /// object.
        /// </summary>
        ICommandManager _cmdMgr;
        ICommandGroup _cmdGroup;

        // ============================================================= ISwAddin

        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            try
            {
                _swApp = (ISldWorks)ThisSW;
                _cookie = Cookie;
                DiagLog.Env("ConnectToSW");

                // 先加载设置、初始化数据连接
                Settings.Load();
                AppContext.Initialize(_swApp);

                // The integration object exists before BuildMenuAndToolbar so the callbacks have a
                // target. Install runs last, and if it throws, the catch block removes the command
                // group that was already built.
                _taskPane = new TaskPaneIntegration(_swApp);
                BuildMenuAndToolbar();
                _taskPane.Install();

                DiagLog.Info("ConnectToSW 完成");
                return true;
            }
            catch (Exception e)
            {
                DiagLog.Error("ConnectToSW 失败", e);
                // SOLIDWORKS does not call DisconnectFromSW after a failed connect, so the pane
                // view and command group created so far are removed here.
                if (_taskPane != null) _taskPane.Uninstall();
                _taskPane = null;
                DestroyMenuAndToolbar();
                // TryNotify swallows its own errors, so a failing message box cannot hide the
                // false return.
                TryNotify("图纸修改记录插件加载失败：" + e.Message);
                return false;
            }
        }

        public bool DisconnectFromSW()
        {
            try
            {
                // Teardown is the reverse of ConnectToSW: pane first, then command group, then
                // AppContext.
                if (_taskPane != null) _taskPane.Uninstall();
                _taskPane = null;

                DestroyMenuAndToolbar();
                AppContext.Shutdown();

                // The SOLIDWORKS reference is released last so the earlier steps can still use it;
                // afterwards TryNotify does nothing.
                if (_swApp != null) Marshal.ReleaseComObject(_swApp);
                _swApp = null;
                return true;
            }
            catch (Exception e)
            {
                DiagLog.Error("DisconnectFromSW 失败", e);
                return false;
            }
        }

        // ============================================================= 菜单 / 工具栏

        void BuildMenuAndToolbar()
        {
            // Registers this object as the target of the callback names given to AddCommandItem2,
            // so strings such as OnShowPane and EnableAlways resolve to the public methods below.
            _swApp.SetAddinCallbackInfo2(0, this, _cookie);
            _cmdMgr = _swApp.GetCommandManager(_cookie);
            // Throws into ConnectToSW's catch, which rolls back and returns false.
            if (_cmdMgr == null) throw new InvalidOperationException("GetCommandManager 返回 null，无法创建菜单。");

            int cmdGroupErr = 0;
            // True asks SOLIDWORKS to ignore any previously saved version of this group ID.
            bool ignorePrevious = true;
            _cmdGroup = _cmdMgr.CreateCommandGroup2(
                CommandGroupId,
                "图纸修改记录",
                "查看 / 新建图纸修改记录",
                "",
                -1,
                ignorePrevious,
                ref cmdGroupErr);
            // The error code from CreateCommandGroup2 goes into the exception text, which
            // ConnectToSW logs.
            if (_cmdGroup == null)
                throw new InvalidOperationException("CreateCommandGroup2 返回 null（Errors=" + cmdGroupErr + "）。");

            // 各命令项的启用状态统一由 EnableAlways 回调决定
            _cmdGroup.AddCommandItem2(
                "图纸修改记录…", -1, "显示左侧修改记录面板",
                "图纸修改记录", -1,
                "OnShowPane", "EnableAlways", CmdShowPane, 0);
            // Each callback name must match a public method on this class exactly; the user ID
            // ties the item to its Cmd constant.
            _cmdGroup.AddCommandItem2(
                "新建修改记录…", -1, "按当前图纸新建一条修改记录",
                "新建修改记录", -1,
                "OnNewRecord", "EnableAlways", CmdNewRecord, 0);
            _cmdGroup.AddCommandItem2(
                "刷新记录", -1, "重新从数据库读取记录",
                "刷新记录", -1,
                "OnRefresh", "EnableAlways", CmdRefresh, 0);
            _cmdGroup.AddCommandItem2(
                "打开运行日志", -1, "查看插件的详细运行日志",
                "打开运行日志", -1,
                "OnOpenLog", "EnableAlways", CmdOpenLog, 0);

            // Menu and toolbar flags are set before Activate, which builds the UI from the added
            // items.
            _cmdGroup.HasToolbar = true;
            _cmdGroup.HasMenu = true;
            _cmdGroup.Activate();
        }

        /// <summary>
        /// Tolerates a partial or absent build because each step is null-checked and its errors are
        /// swallowed, so both ConnectToSW's catch and DisconnectFromSW can call it.
        /// </summary>
        void DestroyMenuAndToolbar()
        {
            try { if (_cmdMgr != null) _cmdMgr.RemoveCommandGroup(CommandGroupId); } catch { }
            try { if (_cmdGroup != null) Marshal.ReleaseComObject(_cmdGroup); } catch { }
            _cmdGroup = null;
            _cmdMgr = null;
        }

        // ============================================================= 命令回调（名字必须与 AddCommandItem2 的 CallbackFunction 一致）

        public void OnShowPane()
        {
            try
            {
                if (_taskPane != null) _taskPane.Show();
            }
            catch (Exception e)
            {
                TryNotify("打开图纸修改记录面板失败：" + e.Message);
            }
        }

        public void OnNewRecord()
        {
            try
            {
                // Show runs before NewRecord so that the pane is installed and visible first.
                if (_taskPane == null) return;
                _taskPane.Show();
                _taskPane.NewRecord();
            }
            catch (Exception e)
            {
                DiagLog.Error("OnNewRecord 失败", e);
                TryNotify("新建修改记录失败：" + e.Message);
            }
        }

        public void OnRefresh()
        {
            try
            {
                // Reload installs the pane first if needed; its own errors are logged inside
                // TaskPaneIntegration, so this catch mostly sees Install failures.
                if (_taskPane != null) _taskPane.Reload();
            }
            catch (Exception e)
            {
                DiagLog.Error("OnRefresh 失败", e);
                TryNotify("刷新失败：" + e.Message);
            }
        }

        /// <summary>四个命令的启用方法：返回 1，告诉 SolidWorks 命令始终可用。</summary>
        public int EnableAlways()
        {
            return 1;
        }

        /// <summary>用记事本打开运行日志</summary>
        public void OnOpenLog()
        {
            try
            {
                string p = DiagLog.LogPath;
                // When the log file is missing, an entry is written through DiagLog before Notepad
                // is started on that path.
                if (!File.Exists(p)) DiagLog.Info("用户请求打开日志（文件尚不存在，已创建）");
                Process.Start("notepad.exe", p);
            }
            catch (Exception e)
            {
                // The warning includes the log path so the file can still be located when Notepad
                // fails.
                TryNotify("打开日志失败：" + e.Message + "\n\n日志位置：\n" + DiagLog.LogPath);
            }
        }

        /// <summary>
        /// Shows a warning box with an OK button through SOLIDWORKS; it does nothing once _swApp is
        /// cleared and ignores any error from the call.
        /// </summary>
        void TryNotify(string msg)
        {
            try
            {
                if (_swApp != null) _swApp.SendMsgToUser2(msg, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
            }
            catch { }
        }

        // ============================================================= regasm 注册 / 反注册
        //
        // 说明：RegisterForComInterop 已经会注册本 COM 类本身；这里额外补两件事：
        //   1) 把本插件写进 SolidWorks 的插件列表（AddIns / AddInsStartup 下的 {GUID}），
        //      这样 ConnectToSW 会在 SolidWorks 启动时被调用；
        //   2) 把任务窗格控件的 CLSID 放到 HKCR\SolidWorksModifyRecord.TaskPaneControl，
        //      否则 AddControl("SolidWorksModifyRecord.TaskPaneControl") 会因为找不到 ProgID 而失败。
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            // The type's GUID comes from the Guid attribute and is wrapped in braces to form the
            // registry key names.
            Guid g = t.GUID;
            string wrapped = "{" + g.ToString() + "}";
            DiagLog.Info("ComRegisterFunction: 注册 图纸修改记录 " + wrapped);

            // Writes the CLSID entry for this class under HKCR: default name, ProgId, threading
            // model and the Programmable marker.
            using (RegistryKey k = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + wrapped))
            {
                k.SetValue(null, "SolidWorksModifyRecord.SwAddin");
                k.SetValue("InprocServer32", RuntimeEnvironment.GetRuntimeDirectory() + "mscoree.dll");
                k.SetValue("ThreadingModel", "Both");
                k.SetValue("ProgId", "SolidWorksModifyRecord.SwAddin");
                k.SetValue("Programmable", string.Empty);
            }

            // —— 任务窗格控件的 CLSID（写死一份）
            using (RegistryKey k = Registry.ClassesRoot.CreateSubKey(@"SolidWorksModifyRecord.TaskPaneControl\CLSID"))
                k.SetValue(null, "{D4A80E63-9BDE-4ACA-A8A0-5133250A0938}");

            // The add-in key goes to the 64-bit and 32-bit machine views and to the current user.
            // Each write swallows its own errors, so a denied HKLM write still leaves the HKCU
            // entries.
            TryWriteAddInKey(Registry.LocalMachine, @"SOFTWARE\SolidWorks\AddIns\" + wrapped);
            TryWriteAddInKey(Registry.CurrentUser, @"SOFTWARE\SolidWorks\AddIns\" + wrapped);
            TryWriteAddInKey(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\SolidWorks\AddIns\" + wrapped);

            // Each startup key is written independently; a failure in one does not stop the
            // others.
            TryWriteStartupKey(Registry.LocalMachine, @"SOFTWARE\SolidWorks\AddInsStartup\" + wrapped);
            TryWriteStartupKey(Registry.CurrentUser, @"SOFTWARE\SolidWorks\AddInsStartup\" + wrapped);
            TryWriteStartupKey(Registry.CurrentUser, @"Software\SOLIDWORKS\AddInsStartup\" + wrapped);

            DiagLog.Info("ComRegisterFunction: 完成");
        }

        /// <summary>
        /// Removes the keys RegisterFunction creates. The false argument keeps a missing key from
        /// throwing, while any other error ends the whole sequence in the outer catch and leaves
        /// the remaining keys in place.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            try
            {
                string g = "{" + t.GUID.ToString() + "}";
                Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + g, false);
                Registry.ClassesRoot.DeleteSubKeyTree(@"SolidWorksModifyRecord.TaskPaneControl", false);

                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\SolidWorks\AddIns\" + g, false);
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node\SolidWorks\AddIns\" + g, false);
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\SolidWorks\AddIns\" + g, false);

                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\SolidWorks\AddInsStartup\" + g, false);
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\SolidWorks\AddInsStartup\" + g, false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\SOLIDWORKS\AddInsStartup\" + g, false);
            }
            catch { }
        }

        /// <summary>
        /// Besides the default value, writes Title, Description and AddInType 0. A null key from
        /// CreateSubKey or any exception leaves that key unwritten without failing registration.
        /// </summary>
        static void TryWriteAddInKey(RegistryKey root, string subKey)
        {
            try
            {
                using (RegistryKey k = root.CreateSubKey(subKey))
                {
                    if (k == null) return;
                    k.SetValue(null, 1);                 // 启用
                    k.SetValue("Title", "图纸修改记录");
                    k.SetValue("Description", "SolidWorks 图纸修改记录任务窗格（复用 drawing_modify.db）");
                    k.SetValue("AddInType", 0);
                }
            }
            catch { }
        }

        /// <summary>
        /// The default value is set explicitly as a DWORD; errors are swallowed as in
        /// TryWriteAddInKey.
        /// </summary>
        static void TryWriteStartupKey(RegistryKey root, string subKey)
        {
            try
            {
                using (RegistryKey k = root.CreateSubKey(subKey))
                    if (k != null) k.SetValue(null, 1, RegistryValueKind.DWord);
            }
            catch { }
        }
    }
}
