/*
 * Drives the add-in through an `SldWorks` host object. Connecting installs one command group, a
 * top-level menu and a task pane, and disconnecting removes all three. The new-record command
 * fills the editor from the drawing and its referenced part, then writes the chosen version back.
 * `RegAsm` registration is checked both ways. `DrawingProps.Read` and `WriteRevision` are tested
 * on their own, with property scopes given as text files in which unsectioned lines are the
 * document scope and `[name]` starts a configuration scope.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using SolidWorksHost;
using SolidWorksModifyRecord.Addin;
using SolidWorksModifyRecord.Core;
using SolidWorksModifyRecord.UI;
using Xunit;

namespace SolidWorksModifyRecord.Tests
{
    /// <summary>The add-in as the stand-in SOLIDWORKS loads it.</summary>
    public class HostTests
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so each test starts from a freshly reset
        /// directory, and every file made by `Write` lands there.
        /// </summary>
        private readonly string _dir = TestEnv.Reset();

        /// <summary>
        /// Returns the full path so the result can be passed straight to `sw.Open`.
        /// </summary>
        private string Write(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ConnectAddsTheCommandsAndPaneAndDisconnectRemovesThem()
        {
            var sw = new SldWorks();
            var addin = new SwAddin();
            Assert.True(addin.ConnectToSW(sw, 1));

            CommandGroup group = sw.Commands.Groups.Single();
            Assert.True(group.Active && group.HasMenu && group.HasToolbar);
            Assert.Equal("图纸修改记录", sw.Window.MenuBar.Items.Cast<ToolStripItem>().Single().Text);
            // `Assert.Equal` compares sequences element by element, so the order of the command
            // items is part of the contract, not just their names.
            Assert.Equal(new[] { "图纸修改记录…", "新建修改记录…", "刷新记录", "打开运行日志" }, group.Items.Select(i => i.Name));
            // Each item must name the `EnableAlways` callback, and the host must also report it
            // enabled when that callback is evaluated.
            Assert.All(group.Items, i => Assert.True(i.EnableMethod == "EnableAlways" && sw.IsEnabled(i)));
            Assert.IsType<TaskPaneControl>(sw.Window.TaskPanes.TabPages.Cast<TabPage>().Single().Controls[0]);
            // Installing the pane rebuilds the theme fonts.
            Assert.True(Theme.UiFontBold.Bold && !Theme.UiFont.Bold);

            // Disconnecting has to undo every piece that connecting added: the group, the menu bar
            // entry and the pane tab.
            addin.DisconnectFromSW();
            Assert.Empty(sw.Commands.Groups);
            Assert.Empty(sw.Window.MenuBar.Items);
            Assert.Equal(0, sw.Window.TaskPanes.TabCount);
            sw.Window.Dispose();
        }

        [Fact]
        public void NewRecordCommandFillsFromTheDrawingAndWritesTheVersionBack()
        {
            // The part's document scope sets Group to 不取, while configuration 默认 sets both
            // DrawingNO and Group. The expected fill of GX-1001 and 传动轴 shows that the referenced
            // configuration's values win over the document scope.
            Write("Shaft.SLDPRT", "Group = 不取\n[默认]\nDrawingNO = GX-1001\nGroup = 传动轴\n");
            var sw = new SldWorks();
            // The drawing's own scope holds 修订-图纸1 = A, and the `>` line names the parent part and
            // the configuration 默认 that the fill reads from.
            ModelDoc drawing = sw.Open(Write("Shaft.SLDDRW", "修订-图纸1 = A\n> Shaft.SLDPRT | 默认\n"));
            sw.Window.Show();
            var addin = new SwAddin();
            addin.ConnectToSW(sw, 1);

            string[] filled = null;
            // `Dialogs` hands each modal form to its handler. This one records the three prefilled
            // values, changes the version to B, and saves.
            using (var d = new Dialogs(f =>
            {
                filled = new[] { "_txtDrawing", "_txtName" }.Select(n => Dialogs.Field<TextBox>(f, n).Text)
                    .Concat(new[] { Dialogs.Field<ComboBox>(f, "_cboVersion").Text }).ToArray();
                Dialogs.Field<ComboBox>(f, "_cboVersion").Text = "B";
                Dialogs.Press(f, "保存");
            }))
            {
                var menu = (ToolStripMenuItem)sw.Window.MenuBar.Items[0];
                menu.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "新建修改记录…").PerformClick();
                // Exactly one modal form appeared: the editor.
                Assert.Equal(1, d.Answered);
            }
            Assert.Equal(new[] { "GX-1001", "传动轴", "A" }, filled);
            // The store starts empty, so the first record gets ML0001. No database path is set
            // here, so the command saved to `AppPaths.FallbackDb`.
            ModifyRecord rec = new RecordStore(AppPaths.FallbackDb).GetById("ML0001");
            Assert.Equal(new[] { "GX-1001", "传动轴", "B" }, new[] { rec.DrawingNumber, rec.Name, rec.Version });
            // The version was written to the drawing's own scope, the one that already held
            // 修订-图纸1, not to the part.
            Assert.Equal("B", drawing.Scope("").Get("修订-图纸1"));
            Assert.StartsWith("已写入：修订-图纸1 = B", sw.Window.Status.Text);

            addin.DisconnectFromSW();
            sw.Window.Dispose();
        }

        [Fact]
        public void RegasmWritesTheRegistryKeysAndUnregisterRemovesThem()
        {
            string dll = typeof(SwAddin).Assembly.Location;
            string g = "{" + typeof(SwAddin).GUID + "}";
            string[] userKeys = { @"SOFTWARE\SolidWorks\AddIns\" + g, @"SOFTWARE\SolidWorks\AddInsStartup\" + g };
            // `/codebase` registration of the add-in assembly must exit with 0. The keys under the
            // current user are named by the braced class GUID.
            Assert.Equal(0, RegAsm.Program.Main(new[] { "/codebase", dll }));
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(userKeys[0]))
                    Assert.Equal("图纸修改记录", k.GetValue("Title"));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(userKeys[1]))
                    Assert.Equal(1, k.GetValue(null));
                using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(@"SolidWorksModifyRecord.TaskPaneControl\CLSID"))
                    Assert.Equal("{" + typeof(TaskPaneControl).GUID.ToString().ToUpperInvariant() + "}", k.GetValue(null));
            }
            finally
            {
                // Unregistering sits in `finally` so a failed assertion cannot leave the keys
                // behind.
                RegAsm.Program.Main(new[] { "/u", dll });
            }
            Assert.All(userKeys, k => Assert.Null(Registry.CurrentUser.OpenSubKey(k)));
            Assert.Null(Registry.ClassesRoot.OpenSubKey("SolidWorksModifyRecord.TaskPaneControl"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(@"CLSID\" + g));
        }

        [Fact]
        public void ReadTakesScopesInOrderAndExplainsAMissingParent()
        {
            var sw = new SldWorks();
            // With nothing open, `Read` still returns an object, with `HasDocument` false.
            Assert.False(DrawingProps.Read(sw).HasDocument);

            // The document scope has X, Y, W and the link L; A overrides X and sets W to "-"; B
            // sets X, Y and Z.
            sw.Open(Write("P.SLDPRT", "X = doc\nY = docY\nW = w\nL = $PRP:\"Y\"\n[A]\nX = a\nW = -\n[B]\nX = b\nY = bY\nZ = bZ\n"));
            DrawingInfo info = DrawingProps.Read(sw);
            Assert.Equal("零件", info.DocTypeName);
            // The expected list shows A's values beating the document's, and the document's
            // beating B's. W is dropped entirely by A's "-". L resolves its link to Y's value
            // while keeping the document scope. The results come out in name order.
            Assert.Equal(new[] { "L=docY@", "X=a@A", "Y=docY@", "Z=bZ@B" }, info.All.Select(p => p.Name + "=" + p.Value + "@" + p.Scope));
            Assert.False(info.Parent.Found);
            Assert.Equal("当前文档不是工程图", info.Parent.Note);

            // Missing.SLDPRT is never opened, so the parent cannot be found and the note says it
            // is not in memory.
            sw.Open(Write("D.SLDDRW", "图号 = D-7\n> Missing.SLDPRT | A\n"));
            info = DrawingProps.Read(sw);
            Assert.Equal("工程图", info.DocTypeName);
            Assert.False(info.Parent.Found);
            Assert.Contains("没有加载到内存", info.Parent.Note);
            Assert.Equal("D-7", info.Number);
            // The drawing number comes from the drawing's own 图号 property, and its source names
            // that scope.
            Assert.Equal("图纸自身 图号", info.NumberSource);
            sw.Window.Dispose();
        }

        [Fact]
        public void WriteRevisionUsesTheHoldingScopeRefusesLinksAndAddsMissing()
        {
            string message;
            // A null host and a host with no open document both return false, the latter with a
            // message.
            Assert.False(DrawingProps.WriteRevision(null, "版本", "B", out message));
            var sw = new SldWorks();
            Assert.False(DrawingProps.WriteRevision(sw, "版本", "B", out message));
            Assert.Equal("当前没有打开的文档。", message);

            ModelDoc doc = sw.Open(Write("R.SLDPRT", "链接 = $PRP:\"Rev\"\nRev = A\n[默认]\n版本 = A\n"));
            // 版本 exists only in configuration 默认, so it is written there; the document scope still
            // has no value and `Get` returns "".
            Assert.True(DrawingProps.WriteRevision(sw, "版本", "B", out message));
            Assert.Contains("配置 默认", message);
            Assert.Equal("B", doc.Scope("默认").Get("版本"));
            Assert.Equal("", doc.Scope("").Get("版本"));

            // Writing to a property whose value is a `$PRP:` link is refused, and the link text is
            // left unchanged.
            Assert.False(DrawingProps.WriteRevision(sw, "链接", "C", out message));
            Assert.Contains("链接属性", message);
            Assert.Equal("$PRP:\"Rev\"", doc.Scope("").Get("链接"));

            // A name found in no scope is added to the document scope.
            Assert.True(DrawingProps.WriteRevision(sw, "新版本", "D", out message));
            Assert.Equal("已写入：新版本 = D", message);
            Assert.Equal("D", doc.Scope("").Get("新版本"));
            sw.Window.Dispose();
        }
    }
}
