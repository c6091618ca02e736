/*
 * Central colours and fonts for the UI. The static constructor builds the four fonts at 96 DPI so
 * they exist before any explicit setup. Initialize later sets the shared DpiAwareness DPI and
 * rebuilds the fonts at that scale. Apply sets a root control's font and recolours panels and
 * labels still on system default colours, and the factory methods build buttons and labels that
 * already use these settings.
 */
using System.Drawing;
using System.Windows.Forms;
using SolidWorksModifyRecord.Core;

namespace SolidWorksModifyRecord.UI
{
    public static class Theme
    {
        public static readonly Color UiBg = Color.White;
        public const int BaseDpi = DpiAwareness.BaseDpi;

        public static readonly Color Background = Color.White;
        public static readonly Color Panel = Color.FromArgb(246, 247, 249);
        public static readonly Color Foreground = Color.FromArgb(32, 32, 32);
        public static readonly Color ForegroundDim = Color.FromArgb(120, 120, 120);
        public static readonly Color Accent = Color.FromArgb(0, 102, 204);
        public static readonly Color AccentSoft = Color.FromArgb(232, 241, 250);
        public static readonly Color Border = Color.FromArgb(215, 218, 222);
        public static readonly Color Warn = Color.FromArgb(178, 34, 34);

        /// <summary>
        /// The colour field initialisers run before this body. The font fields have no
        /// initialisers, so they stay null until this call.
        /// </summary>
        static Theme()
        {
            // 先按基准 96 DPI 建好字体，确保未显式 Initialize 时字体也可用。
            Initialize(BaseDpi);
        }

        private static Font _ui;
        private static Font _uiBold;
        private static Font _small;
        private static Font _mono;

        public static Font UiFont { get { return _ui; } }
        public static Font UiFontBold { get { return _uiBold; } }
        public static Font SmallFont { get { return _small; } }
        public static Font MonoFont { get { return _mono; } }

        // dpi = 窗口实际 DPI（96/120/144/168 = 100/125/150/175%）。
        public static void Initialize(int dpi)
        {
            DpiAwareness.Initialize(dpi);

            // All four fonts are requested at 13 design px, which is also MakeFont's CJK floor, so
            // they differ only by family and style. The old Font objects are replaced, so controls
            // that already hold them keep the previous size.
            _ui = Make("Microsoft YaHei UI", 13, FontStyle.Regular);
            _uiBold = Make("Microsoft YaHei UI", 13, FontStyle.Bold);
            _small = Make("Microsoft YaHei UI", 13, FontStyle.Regular);
            _mono = Make("Consolas", 13, FontStyle.Regular);
        }

        private static Font Make(string family, int designPx, FontStyle style)
        {
            return DpiAwareness.MakeFont(family, designPx, style);
        }

        public static void Apply(Control root)
        {
            if (root == null) return;
            // Only the root's font is set; children inherit it through WinForms ambient font
            // unless they set their own.
            root.Font = UiFont;
            ApplyColors(root);
        }

        private static void ApplyColors(Control c)
        {
            Panel p = c as Panel;
            // Only controls still on the system default colour are changed, so colours set
            // explicitly elsewhere survive.
            if (p != null && p.BackColor == SystemColors.Control)
                p.BackColor = Background;

            Label lb = c as Label;
            if (lb != null && lb.ForeColor == SystemColors.ControlText)
                lb.ForeColor = Foreground;

            foreach (Control child in c.Controls)
                ApplyColors(child);
        }

        public static Button MakeButton(string text, int width)
        {
            Button b = HelpAbout.MakeButton(text);
            // Auto-sizing is switched off so the given width holds. The width is used as passed,
            // without DPI scaling.
            b.AutoSize = false;
            b.Width = width;
            b.Margin = new Padding(0, 0, 4, 0);
            return b;
        }

        public static Label MakeLabel(string text)
        {
            // Uses the current UiFont, so labels made before a later Initialize keep the older
            // font.
            return new Label
            {
                Text = text,
                Font = UiFont,
                ForeColor = Foreground,
                AutoSize = true,
                Margin = new Padding(0, 4, 6, 0),
            };
        }
    }
}
