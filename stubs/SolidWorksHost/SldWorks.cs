// Stand-in for SOLIDWORKS: the application object an add-in receives in ConnectToSW, with the open
// documents, the command manager and the task pane views, shown in HostWindow.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SolidWorksHost
{
    public class SldWorks : ISldWorks
    {
        public readonly List<ModelDoc> Documents = new List<ModelDoc>();
        public readonly CommandManager Commands;
        public readonly HostWindow Window;
        /// <summary>The object given to SetAddinCallbackInfo2; command callbacks are called on it by name.</summary>
        public object Callback { get; private set; }
        public ModelDoc Active { get; private set; }

        public SldWorks()
        {
            Commands = new CommandManager(this);
            Window = new HostWindow(this);
        }

        /// <summary>Opens a document file; a drawing also opens the models its views name, when those files exist.</summary>
        public ModelDoc Open(string file)
        {
            ModelDoc doc = (ModelDoc)IGetOpenDocumentByName2(Path.GetFullPath(file)) ?? ModelDoc.Load(this, file);
            if (!Documents.Contains(doc)) Documents.Add(doc);
            foreach (string[] view in doc.ViewRefs)
                if (File.Exists(view[0])) Open(view[0]);
            Activate(doc);
            return doc;
        }

        public void Activate(ModelDoc doc)
        {
            Active = doc;
            Window.ShowDocuments();
        }

        public IModelDoc2 IActiveDoc2 { get { return Active; } }

        public IModelDoc2 IGetOpenDocumentByName2(string DocumentName)
        {
            return Documents.FirstOrDefault(d => string.Equals(d.Path, DocumentName, StringComparison.OrdinalIgnoreCase));
        }

        public bool SetAddinCallbackInfo2(int ModuleHandle, object AddinCallbacks, int Cookie)
        {
            Callback = AddinCallbacks;
            return true;
        }

        public ICommandManager GetCommandManager(int Cookie) { return Commands; }

        public ITaskpaneView CreateTaskpaneView2(string Bitmap, string ToolTip) { return new TaskpaneView(Window, ToolTip); }

        public object Frame() { return Window; }

        /// <summary>Icon: swMessageBoxIcon_e 1 warning, 2 information, 3 question, 4 stop.</summary>
        public int SendMsgToUser2(string Message, int Icon, int Buttons)
        {
            MessageBoxIcon[] icons = { MessageBoxIcon.None, MessageBoxIcon.Warning, MessageBoxIcon.Information, MessageBoxIcon.Question, MessageBoxIcon.Stop };
            MessageBox.Show(Window, Message, "SOLIDWORKS", MessageBoxButtons.OK, icons[Icon >= 0 && Icon < icons.Length ? Icon : 0]);
            return 1;
        }

        /// <summary>As SOLIDWORKS does: the enable method (0 disables) and the callback, both by name on the callback object.</summary>
        public bool IsEnabled(CommandItem item)
        {
            return string.IsNullOrEmpty(item.EnableMethod) || Convert.ToInt32(Call(item.EnableMethod)) != 0;
        }

        public void Run(CommandItem item)
        {
            if (IsEnabled(item)) Call(item.Callback);
        }

        private object Call(string method)
        {
            return Callback.GetType().GetMethod(method, Type.EmptyTypes).Invoke(Callback, null);
        }
    }

    public class CommandItem
    {
        public string Name, Tooltip, Callback, EnableMethod;
        public int UserId;
    }

    public class CommandManager : ICommandManager
    {
        public readonly List<CommandGroup> Groups = new List<CommandGroup>();
        private readonly SldWorks _sw;

        public CommandManager(SldWorks sw) { _sw = sw; }

        public ICommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint,
                                                 int Position, bool IgnorePreviousVersion, ref int Errors)
        {
            Groups.RemoveAll(g => g.UserId == UserID);
            CommandGroup group = new CommandGroup(_sw, UserID, Title);
            Groups.Add(group);
            Errors = 0;
            return group;
        }

        public bool RemoveCommandGroup(int UserID)
        {
            bool removed = Groups.RemoveAll(g => g.UserId == UserID) > 0;
            _sw.Window.ShowCommands();
            return removed;
        }
    }

    public class CommandGroup : ICommandGroup
    {
        public readonly int UserId;
        public readonly string Title;
        public readonly List<CommandItem> Items = new List<CommandItem>();
        public bool Active { get; private set; }
        public bool HasToolbar { get; set; }
        public bool HasMenu { get; set; }
        private readonly SldWorks _sw;

        public CommandGroup(SldWorks sw, int userId, string title)
        {
            _sw = sw;
            UserId = userId;
            Title = title;
        }

        public int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex,
                                   string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption)
        {
            Items.Add(new CommandItem { Name = Name, Tooltip = ToolTip, Callback = CallbackFunction, EnableMethod = EnableMethod, UserId = UserID });
            return Items.Count - 1;
        }

        public bool Activate()
        {
            Active = true;
            _sw.Window.ShowCommands();
            return true;
        }
    }

    /// <summary>A task pane tab. There is no COM here: AddControl creates the public class whose [ProgId] matches.</summary>
    public class TaskpaneView : ITaskpaneView
    {
        private readonly HostWindow _window;
        public readonly TabPage Page;

        public TaskpaneView(HostWindow window, string title)
        {
            _window = window;
            Page = new TabPage(title);
            window.TaskPanes.TabPages.Add(Page);
        }

        public object AddControl(string ProgId, string LicenseKey)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(ExportedTypes).FirstOrDefault(t =>
                t.IsClass && !t.IsAbstract && t.GetCustomAttributes(typeof(ProgIdAttribute), false)
                    .Cast<ProgIdAttribute>().Any(p => p.Value == ProgId));
            if (type == null) return null;
            object o = Activator.CreateInstance(type);
            Control c = o as Control;
            if (c != null)
            {
                c.Dock = DockStyle.Fill;
                Page.Controls.Add(c);
            }
            return o;
        }

        private static IEnumerable<Type> ExportedTypes(System.Reflection.Assembly a)
        {
            try { return a.GetExportedTypes(); }
            catch { return Type.EmptyTypes; }
        }

        public bool ShowView()
        {
            _window.TaskPanes.SelectedTab = Page;
            return true;
        }

        public bool DeleteView()
        {
            _window.TaskPanes.TabPages.Remove(Page);
            Page.Dispose();
            return true;
        }
    }
}
