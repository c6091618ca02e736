// Stand-in for SOLIDWORKS: its main window, with a menu per active command group, their toolbars,
// the task pane area, the list of open documents and the status bar. Also the program's start.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;

namespace SolidWorksHost
{
    public class HostWindow : Form, IFrame
    {
        public readonly MenuStrip MenuBar = new MenuStrip();
        public readonly ToolStrip Toolbar = new ToolStrip();
        public readonly TabControl TaskPanes = new TabControl { Dock = DockStyle.Left, Width = 440 };
        public readonly ListBox DocumentList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        public readonly ToolStripStatusLabel Status = new ToolStripStatusLabel();
        private readonly SldWorks _sw;

        public HostWindow(SldWorks sw)
        {
            _sw = sw;
            Text = "SOLIDWORKS（替身）";
            Size = new Size(1100, 700);
            StatusStrip statusBar = new StatusStrip();
            statusBar.Items.Add(Status);
            DocumentList.SelectedIndexChanged += delegate
            {
                ModelDoc doc = DocumentList.SelectedItem as ModelDoc;
                if (doc != null && doc != _sw.Active) _sw.Activate(doc);
            };
            Controls.Add(DocumentList);
            Controls.Add(new Splitter { Dock = DockStyle.Left });
            Controls.Add(TaskPanes);
            Controls.Add(Toolbar);
            Controls.Add(MenuBar);
            Controls.Add(statusBar);
            MainMenuStrip = MenuBar;
        }

        public void SetStatusBarText(string Text)
        {
            Status.Text = Text;
        }

        public void ShowDocuments()
        {
            DocumentList.Items.Clear();
            DocumentList.Items.AddRange(_sw.Documents.Cast<object>().ToArray());
            DocumentList.SelectedItem = _sw.Active;
        }

        /// <summary>One menu per active command group with a menu, and its buttons when it has a toolbar.</summary>
        public void ShowCommands()
        {
            MenuBar.Items.Clear();
            Toolbar.Items.Clear();
            foreach (CommandGroup g in _sw.Commands.Groups.Where(x => x.Active))
            {
                ToolStripMenuItem menu = new ToolStripMenuItem(g.Title);
                foreach (CommandItem item in g.Items)
                {
                    menu.DropDownItems.Add(Command(new ToolStripMenuItem(), item));
                    if (g.HasToolbar) Toolbar.Items.Add(Command(new ToolStripButton(), item));
                }
                menu.DropDownOpening += delegate
                {
                    foreach (ToolStripItem i in menu.DropDownItems) i.Enabled = _sw.IsEnabled((CommandItem)i.Tag);
                };
                if (g.HasMenu) MenuBar.Items.Add(menu);
            }
        }

        private ToolStripItem Command(ToolStripItem ui, CommandItem item)
        {
            ui.Text = item.Name;
            ui.ToolTipText = item.Tooltip;
            ui.Tag = item;
            ui.Click += delegate { _sw.Run(item); };
            return ui;
        }

        /// <summary>SolidWorksHost.exe &lt;add-in dll&gt; [document files…]</summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("用法：SolidWorksHost.exe <插件 DLL> [文档文件…]");
                return 2;
            }
            SldWorks sw = new SldWorks();
            foreach (string file in args.Skip(1)) sw.Open(file);

            List<ISwAddin> addins = new List<ISwAddin>();
            foreach (Type t in Assembly.LoadFrom(args[0]).GetExportedTypes())
                if (t.IsClass && !t.IsAbstract && typeof(ISwAddin).IsAssignableFrom(t))
                    addins.Add((ISwAddin)Activator.CreateInstance(t));
            int cookie = 0;
            foreach (ISwAddin addin in addins) addin.ConnectToSW(sw, ++cookie);
            sw.Window.FormClosing += delegate { foreach (ISwAddin addin in addins) addin.DisconnectFromSW(); };
            Application.Run(sw.Window);
            return 0;
        }
    }
}
