/*
 * Tests the task pane against a real `RecordStore` seeded with three records in a per-test
 * directory. The constructor builds a window, points `Settings.DbPath` at that database, seeds it,
 * docks the pane, shows the window and initializes the pane with no host; `Dispose` closes the
 * window. Modal dialogs are scripted with `Dialogs`, whose handlers are used one per dialog in the
 * order given, and `Answered` counts how many dialogs appeared.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SolidWorksModifyRecord.Core;
using SolidWorksModifyRecord.UI;
using Xunit;

namespace SolidWorksModifyRecord.Tests
{
    public class TaskPaneControlTests : IDisposable
    {
        private readonly string _dir = TestEnv.Reset();
        private readonly RecordStore _store;
        private readonly Form _window = new Form { Width = 700, Height = 500 };
        private readonly TaskPaneControl _pane = new TaskPaneControl { Dock = DockStyle.Fill };

        public TaskPaneControlTests()
        {
            // Set before `Initialize`, so the pane opens this database and saves it as `LastDb` in
            // the settings file.
            Settings.DbPath = Path.Combine(_dir, "drawing_modify.db");
            _store = new RecordStore(Settings.DbPath);
            // The dates are chosen so that newest-first order (ML0002, ML0001, ML0003) differs
            // from id order.
            _store.Insert(new ModifyRecord { RevisionId = "ML0001", DrawingNumber = "D-100", Name = "轴", Date = "2024-01-05" });
            _store.Insert(new ModifyRecord { RevisionId = "ML0002", DrawingNumber = "D-200", Name = "端盖", Date = "2024-03-01" });
            _store.Insert(new ModifyRecord { RevisionId = "ML0003", DrawingNumber = "D-300", Name = "轴套", Date = "2023-12-31" });
            _window.Controls.Add(_pane);
            _window.Show();
            // Passing null means the pane runs without a host document.
            _pane.Initialize(null);
        }

        public void Dispose()
        {
            _window.Dispose();
        }

        /// <summary>
        /// Returns each row's first-column text, the revision id, in display order.
        /// </summary>
        private string[] Rows()
        {
            return Dialogs.Field<ListView>(_pane, "_list").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
        }

        private void Select(string id)
        {
            // `First` throws if no row has that id, so a missing row fails the test here.
            Dialogs.Field<ListView>(_pane, "_list").Items.Cast<ListViewItem>().First(i => i.Text == id).Selected = true;
        }

        /// <summary>
        /// Closes whatever dialog appears with the given result.
        /// </summary>
        private static Action<Form> Answer(DialogResult r)
        {
            return f => f.DialogResult = r;
        }

        /// <summary>
        /// Unchecks write-back before filling the form and saving, so the save does not try to
        /// write a revision to a drawing.
        /// </summary>
        private static Action<Form> Edit(Action<RecordEditForm> fill)
        {
            return f =>
            {
                RecordEditForm form = (RecordEditForm)f;
                Dialogs.Field<CheckBox>(form, "_chkWriteBack").Checked = false;
                fill(form);
                Dialogs.Press(form, "保存");
            };
        }

        [Fact]
        public void ListsNewestDateFirstAndSavesSettings()
        {
            Assert.Equal(new[] { "ML0002", "ML0001", "ML0003" }, Rows());
            Assert.Contains("现有记录 3 条", Dialogs.Field<Label>(_pane, "_lblStatus").Text);
            Assert.Contains("LastDb = " + Settings.DbPath, File.ReadAllText(AppPaths.SettingsFile));
            // Every column must have been given a visible width.
            Assert.All(Dialogs.Field<ListView>(_pane, "_list").Columns.Cast<ColumnHeader>(), c => Assert.True(c.Width > 0));
        }

        [Fact]
        public void SearchesOnEnter()
        {
            TextBox box = Dialogs.Field<TextBox>(_pane, "_txtSearch");
            box.Text = "轴";
            // `OnKeyDown` is protected, so Enter is sent through reflection. The search 轴 matches
            // ML0001 (轴) and ML0003 (轴套) but not 端盖, and date order is kept.
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });
            Assert.Equal(new[] { "ML0001", "ML0003" }, Rows());
        }

        [Fact]
        public void NewRecordInsertsWhatTheEditorSaves()
        {
            using (var d = new Dialogs(Edit(f => Dialogs.Field<TextBox>(f, "_txtContent").Text = "孔径加大")))
            {
                // With three records, the next id is ML0004, and the new row ends up selected.
                _pane.NewRecord();
                Assert.Equal(1, d.Answered);
            }
            ModifyRecord rec = _store.GetById("ML0004");
            Assert.Equal("孔径加大", rec.ModifyContent);
            Assert.Equal("ML0004", Dialogs.Field<ListView>(_pane, "_list").SelectedItems[0].Text);
        }

        [Fact]
        public void EditUpdatesTheRowUnderItsNewId()
        {
            // Changing the id in the editor replaces the old row instead of adding a copy, and the
            // selection follows the new id.
            Select("ML0001");
            using (var d = new Dialogs(Edit(f =>
            {
                Dialogs.Field<TextBox>(f, "_txtRevisionId").Text = "ML0009";
                Dialogs.Field<TextBox>(f, "_txtName").Text = "长轴";
            })))
            {
                Dialogs.Press(_pane, "编辑");
                Assert.Equal(1, d.Answered);
            }
            Assert.Null(_store.GetById("ML0001"));
            Assert.Equal("长轴", _store.GetById("ML0009").Name);
            Assert.Equal("ML0009", Dialogs.Field<ListView>(_pane, "_list").SelectedItems[0].Text);
        }

        [Fact]
        public void DeleteAsksFirstAndNeedsASelection()
        {
            // With no row selected, `删除` shows one message and deletes nothing.
            using (var d = new Dialogs(Answer(DialogResult.OK)))
            {
                Dialogs.Press(_pane, "删除");
                Assert.Equal(1, d.Answered);
            }
            Assert.Equal(3, _store.ListAll().Count);

            Select("ML0002");
            // The handlers are used in order: No on the first press keeps the record, Yes on the
            // second deletes it.
            using (var d = new Dialogs(Answer(DialogResult.No), Answer(DialogResult.Yes)))
            {
                Dialogs.Press(_pane, "删除");
                Assert.NotNull(_store.GetById("ML0002"));
                Dialogs.Press(_pane, "删除");
                Assert.Equal(2, d.Answered);
            }
            Assert.Null(_store.GetById("ML0002"));
            Assert.Equal(new[] { "ML0001", "ML0003" }, Rows());
        }

        [Fact]
        public void ExportWritesTheSelectedRecordToTheExportDir()
        {
            Settings.ExportDir = Path.Combine(_dir, "out");
            Select("ML0003");
            using (var d = new Dialogs(Answer(DialogResult.OK)))
            {
                Dialogs.Press(_pane, "导出");
                Assert.Equal(1, d.Answered);
            }
            // The record was inserted without a version, yet the expected file name (id, drawing
            // number, A, name) carries A.
            Assert.Contains("修订文件号：ML0003", File.ReadAllText(Path.Combine(_dir, "out", "ML0003 D-300 A 轴套.txt")));
        }

        [Fact]
        public void EditorRefusesABadDateAndStaysOpen()
        {
            bool stillOpen = false;
            // Three dialogs in sequence: the editor saves a date with month 13, a message is
            // acknowledged, then the editor is found still visible and cancelled, so nothing is
            // inserted.
            using (var d = new Dialogs(
                f =>
                {
                    Dialogs.Field<TextBox>(f, "_txtDate").Text = "2024-13-01";
                    Dialogs.Press(f, "保存");
                },
                Answer(DialogResult.OK),
                f => { stillOpen = f is RecordEditForm && f.Visible; Dialogs.Press(f, "取消"); }))
            {
                _pane.NewRecord();
                Assert.Equal(3, d.Answered);
            }
            Assert.True(stillOpen);
            Assert.Equal(3, _store.ListAll().Count);
        }
    }
}
