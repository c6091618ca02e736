using System.Windows.Forms;
using SolidWorksModifyRecord.Core;

namespace SolidWorksModifyRecord.UI
{
    /// <summary>
    /// 统一样式的按钮：主题字体与配色，高度随字体（Mono 下按钮矮于字体行高时文字不显示）。
    /// 宽度由 Theme.MakeButton 再设。
    /// </summary>
    public static class HelpAbout
    {
        public static Button MakeButton(string text)
        {
            Button b = new Button
            {
                Text = text,
                Font = Theme.UiFont,
                ForeColor = Theme.Foreground,
                BackColor = Theme.Panel,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderColor = Theme.Border;
            b.Height = Theme.UiFont.Height + DpiAwareness.Px(12);
            return b;
        }
    }
}
