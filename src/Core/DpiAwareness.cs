/*
 * Holds the process-wide DPI used to turn design pixels, authored at 96 DPI, into device pixels
 * and to size pixel-based fonts. It also wraps the user32 thread DPI awareness calls. Callers set
 * the DPI through Initialize or InitializeFromWindow; Px, MakeFont and therefore the Theme fonts
 * read that shared static, so it must be set before fonts and sizes are built. PerMonitorV2Scope
 * switches the calling thread to per-monitor v2 awareness and restores the previous context on
 * Dispose. Entry points missing from user32 are caught and turned into neutral values.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SD = System.Drawing;

namespace SolidWorksModifyRecord.Core
{
    // DPI 感知辅助：记录当前 DPI、按 DPI 缩放设计像素与字体，
    // 并提供线程级 DPI 感知上下文的切换与诊断。
    public static class DpiAwareness
    {
        public const int BaseDpi = 96;

        /// <summary>
        /// Defaults to 96 so scaling is the identity until Initialize runs.
        /// </summary>
        private static int _dpi = BaseDpi;

        /// <summary>
        /// DPI_AWARENESS_CONTEXT pseudo-handles accepted by user32. They are matched with
        /// AreDpiAwarenessContextsEqual rather than by value, because a context read back from the
        /// thread need not equal these handles.
        /// </summary>
        public static readonly IntPtr ContextUnaware          = new IntPtr(-1);
        public static readonly IntPtr ContextSystemAware      = new IntPtr(-2);
        public static readonly IntPtr ContextPerMonitor       = new IntPtr(-3);
        public static readonly IntPtr ContextPerMonitorV2     = new IntPtr(-4);
        public static readonly IntPtr ContextUnawareGdiScaled = new IntPtr(-5);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr ctx);

        [DllImport("user32.dll")]
        private static extern IntPtr GetThreadDpiAwarenessContext();

        [DllImport("user32.dll")]
        private static extern bool AreDpiAwarenessContextsEqual(IntPtr a, IntPtr b);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForSystem();

        // 当前 DPI。
        public static int Dpi { get { return _dpi; } }

        // 显式指定 DPI（96/120/144/168 → 100/125/150/175%）。传 <=0 视为 BaseDpi。
        public static void Initialize(int dpi)
        {
            _dpi = dpi > 0 ? dpi : BaseDpi;
        }

        // 用窗口句柄取它自己的真实 DPI；取不到则退回系统级 DPI。
        public static bool InitializeFromWindow(IntPtr hwnd)
        {
            // Falls back to the system-wide DPI when the window lookup gives 0, for a null handle
            // or a failed call.
            int d = DpiOfWindow(hwnd);
            if (d <= 0) d = SystemDpi();
            if (d <= 0) return false;
            Initialize(d);
            return true;
        }

        // 设计坐标 → 当前窗口设备像素的比例。96 DPI 时为 1。
        public static float ScaleFor(int dpi)
        {
            return dpi <= 0 ? 1f : dpi / (float)BaseDpi;
        }

        // 整数版：四舍五入，0 映射为 0。
        public static int ScalePx(int designPx, int dpi)
        {
            if (designPx == 0) return 0;
            // Example at 144 DPI (150%): 13 design px becomes 19.5, rounded away from zero to 20.
            return (int)Math.Round(designPx * ScaleFor(dpi), MidpointRounding.AwayFromZero);
        }

        public static int Px(int designPx)
        {
            return ScalePx(designPx, _dpi);
        }

        // 字体像素尺寸：四舍五入，下限 1px（缩放到 0px 会导致建字体失败）。
        public static float ScaleFontPx(int designPx, int dpi)
        {
            // Same rounding as ScalePx, then clamped to at least 1 px.
            float v = (float)Math.Round(designPx * ScaleFor(dpi), MidpointRounding.AwayFromZero);
            return v < 1f ? 1f : v;
        }

        // CJK 可读性下限：设计像素小于此值时按此值建字体。
        public const int MinCjkPx = 13;

        // 统一建字体出口：按当前 DPI 缩放；字体不可用时退回通用无衬线字体。
        public static SD.Font MakeFont(string family, int designPx, SD.FontStyle style)
        {
            // Sizes below 13 are raised to MinCjkPx before scaling. At 120 DPI a 10 px request
            // becomes 13*1.25=16.25, rounded to 16 px.
            float s = ScaleFontPx(designPx < MinCjkPx ? MinCjkPx : designPx, _dpi);
            // Any failure building the named family falls back to the generic sans-serif family
            // with the same size and style.
            try { return new SD.Font(family, s, style, SD.GraphicsUnit.Pixel); }
            catch { return new SD.Font(SD.FontFamily.GenericSansSerif, s, style, SD.GraphicsUnit.Pixel); }
        }

        // 递归把 Label、Button、CheckBox、RadioButton 钉在 GDI 文本渲染。
        public static void PinGdiText(Control root)
        {
            // Walks the whole control tree depth first. Only these four types are switched; other
            // controls are left as they are, but their children are still visited.
            if (root == null) return;
            Label lbl = root as Label;
            if (lbl != null)
            {
                lbl.UseCompatibleTextRendering = false;
            }
            else
            {
                Button btn = root as Button;
                if (btn != null) btn.UseCompatibleTextRendering = false;
                else
                {
                    CheckBox cb = root as CheckBox;
                    if (cb != null) cb.UseCompatibleTextRendering = false;
                    else
                    {
                        RadioButton rb = root as RadioButton;
                        if (rb != null) rb.UseCompatibleTextRendering = false;
                    }
                }
            }
            foreach (Control child in root.Controls) PinGdiText(child);
        }

        // ---------------------------------------------------------------
        // 线程级 DPI 感知上下文。系统不支持这些 API 时静默退化，不抛异常。

        public static bool IsSupported
        {
            get
            {
                // An entry point missing from user32 makes this false instead of throwing.
                try { return GetThreadDpiAwarenessContext() != IntPtr.Zero; }
                catch (EntryPointNotFoundException) { return false; }
                catch (DllNotFoundException) { return false; }
            }
        }

        /// <summary>
        /// Captures the thread's previous context in the constructor and restores it on Dispose. A
        /// zero previous value, meaning the call failed or is unsupported, makes Dispose do
        /// nothing. _restored makes repeated Dispose calls no-ops.
        /// </summary>
        private sealed class ThreadContextScope : IDisposable
        {
            private readonly IntPtr _previous;
            private bool _restored;

            public ThreadContextScope(IntPtr target)
            {
                try { _previous = SetThreadDpiAwarenessContext(target); }
                catch (EntryPointNotFoundException) { _previous = IntPtr.Zero; }
                catch (DllNotFoundException) { _previous = IntPtr.Zero; }
                catch (Exception) { _previous = IntPtr.Zero; }
            }

            public void Dispose()
            {
                if (_restored || _previous == IntPtr.Zero) return;
                _restored = true;
                try { SetThreadDpiAwarenessContext(_previous); } catch { }
            }
        }

        /// <summary>
        /// Affects only the calling thread and lasts until the returned object is disposed, so wrap
        /// the work in a using block.
        /// </summary>
        public static IDisposable PerMonitorV2Scope()
        {
            return new ThreadContextScope(ContextPerMonitorV2);
        }

        // 窗口的真实 DPI。Per-Monitor-V2 下它随窗口所在显示器而异。
        public static int DpiOfWindow(IntPtr hwnd)
        {
            // Zero means unknown; InitializeFromWindow treats it as a cue to fall back.
            if (hwnd == IntPtr.Zero) return 0;
            try { return (int)GetDpiForWindow(hwnd); }
            catch { return 0; }
        }

        // 系统级 DPI；取不到时退回 BaseDpi。
        public static int SystemDpi()
        {
            try
            {
                int d = (int)GetDpiForSystem();
                return d > 0 ? d : BaseDpi;
            }
            catch { return BaseDpi; }
        }

        // --- 诊断：当前线程的 DPI 感知上下文 ---
        public static string DescribeCurrentContext()
        {
            try { return Describe(GetThreadDpiAwarenessContext()); }
            catch { return "?"; }
        }

        // 当前 DPI、缩放比例与线程上下文的可读描述。
        public static string Describe()
        {
            // Example: at 120 DPI the percentage is 120*100/96 = 125.
            return string.Format("DPI={0}({1}%)  线程上下文={2}  支持线程级API={3}",
                _dpi, (int)Math.Round(_dpi * 100.0 / BaseDpi), DescribeCurrentContext(), IsSupported);
        }

        /// <summary>
        /// Checked from v2 downward. A context matching none of the five, or one whose comparison
        /// throws, is printed as its raw hex value.
        /// </summary>
        public static string Describe(IntPtr ctx)
        {
            if (ctx == IntPtr.Zero) return "<null>";
            try
            {
                if (AreDpiAwarenessContextsEqual(ctx, ContextPerMonitorV2)) return "PER_MONITOR_AWARE_V2";
                if (AreDpiAwarenessContextsEqual(ctx, ContextPerMonitor)) return "PER_MONITOR_AWARE";
                if (AreDpiAwarenessContextsEqual(ctx, ContextSystemAware)) return "SYSTEM_AWARE";
                if (AreDpiAwarenessContextsEqual(ctx, ContextUnawareGdiScaled)) return "UNAWARE_GDISCALED";
                if (AreDpiAwarenessContextsEqual(ctx, ContextUnaware)) return "UNAWARE";
            }
            catch { }
            return "0x" + ((long)ctx).ToString("X");
        }
    }
}
