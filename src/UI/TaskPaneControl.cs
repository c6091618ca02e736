using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorksModifyRecord.Core;

namespace SolidWorksModifyRecord.UI
{
    /// <summary>
    /// 任务窗格里的记录列表：搜索、新建、编辑、删除、导出、刷新。
    /// SolidWorks 在 AddControl 时按 ProgID 创建本类，TaskPaneIntegration 随后调用 Initialize。
    /// </summary>
    [ComVisible(true)]
    [Guid("D4A80E63-9BDE-4ACA-A8A0-5133250A0938")]
    [ProgId("SolidWorksModifyRecord.TaskPaneControl")]
    public class TaskPaneControl : UserControl
    {
        private static readonly string[] Headers = { "修订文件号", "图号", "版本", "名称", "修改日期" };

        private ISldWorks _sw;
        private RecordStore _store;
        private readonly ListView _list;
        private readonly TextBox _txtSearch;
        private readonly Label _lblStatus;

        public TaskPaneControl()
        {
            BackColor = Theme.Background;

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false
            };
            foreach (string h in Headers) _list.Columns.Add(h);
            _list.DoubleClick += delegate { EditSelected(); };
            _list.Resize += delegate { LayoutColumns(); };

            _txtSearch = new TextBox { Width = 150, Margin = new Padding(0, 2, 0, 0) };
            _txtSearch.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                Reload();
            };

            FlowLayoutPanel bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                Padding = new Padding(4)
            };
            bar.Controls.Add(MakeButton("新建", NewRecord));
            bar.Controls.Add(MakeButton("编辑", EditSelected));
            bar.Controls.Add(MakeButton("删除", DeleteSelected));
            bar.Controls.Add(MakeButton("导出", ExportSelected));
            bar.Controls.Add(MakeButton("刷新", Reload));
            bar.Controls.Add(Theme.MakeLabel("搜索："));
            bar.Controls.Add(_txtSearch);

            _lblStatus = new Label
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                Font = Theme.SmallFont,
                ForeColor = Theme.ForegroundDim,
                Padding = new Padding(4)
            };

            // 先加填充的列表，停靠时它才占据上下两条之外的空间
            Controls.Add(_list);
            Controls.Add(bar);
            Controls.Add(_lblStatus);
            Theme.Apply(this);
        }

        private static Button MakeButton(string text, Action action)
        {
            Button b = Theme.MakeButton(text, 56);
            b.Click += delegate { action(); };
            return b;
        }

        /// <summary>保存宿主、打开数据库并列出记录。sw 可为 null（读取图纸时按无文档处理）。</summary>
        public void Initialize(ISldWorks sw)
        {
            _sw = sw;
            string db = AppPaths.ResolveDb(Settings.DbPath, out _);
            _store = new RecordStore(db);
            _store.EnsureSchema();
            // 写一次 settings.ini，用户才有文件可改
            Settings.LastDb = db;
            Settings.Save();
            Reload();
        }

        /// <summary>重读列表：搜索框有字时按它搜索，否则列出全部。</summary>
        public void Reload()
        {
            try
            {
                string term = _txtSearch.Text.Trim();
                List<ModifyRecord> rows = term.Length == 0 ? _store.ListAll() : _store.Search(term);
                _list.BeginUpdate();
                _list.Items.Clear();
                foreach (ModifyRecord r in rows)
                    _list.Items.Add(new ListViewItem(new[] { r.RevisionId, r.DrawingNumber, r.Version, r.Name, r.Date }));
                _list.EndUpdate();
                LayoutColumns();
                _lblStatus.Text = _store.TestConnection();
            }
            catch (Exception e)
            {
                DiagLog.Error("刷新记录失败", e);
                _lblStatus.Text = "刷新记录失败：" + e.Message;
            }
        }

        private void LayoutColumns()
        {
            int[] header = new int[Headers.Length];
            for (int i = 0; i < header.Length; i++)
                header[i] = TextRenderer.MeasureText(Headers[i], _list.Font).Width;
            int[] w = ColumnLayout.Compute(_list.ClientSize.Width, header);
            for (int i = 0; i < w.Length; i++) _list.Columns[i].Width = w[i];
        }

        /// <summary>按当前图纸新建一条记录。</summary>
        public void NewRecord()
        {
            try
            {
                DrawingInfo drawing = DrawingProps.Read(_sw);
                string nextId = _store.NextRevisionId();
                using (RecordEditForm form = new RecordEditForm(Settings.ResolveReasons(_store.DbPath), null, drawing, nextId))
                {
                    if (form.ShowDialog(this) != DialogResult.OK) return;
                    ModifyRecord rec = form.Result;
                    // 对话框打开期间这个号可能已被别人占用
                    if (_store.Exists(rec.RevisionId)) rec.RevisionId = _store.NextRevisionId();
                    string id = _store.Insert(rec);
                    WriteBack(form, rec.Version);
                    Reload();
                    SelectRow(id);
                }
            }
            catch (Exception e) { Fail("新建修改记录失败", e); }
        }

        private void EditSelected()
        {
            try
            {
                string id = SelectedId("编辑");
                if (id == null) return;
                ModifyRecord rec = _store.GetById(id);
                if (rec == null) throw new InvalidOperationException("记录不存在：" + id);
                using (RecordEditForm form = new RecordEditForm(Settings.ResolveReasons(_store.DbPath), rec, DrawingProps.Read(_sw), null))
                {
                    if (form.ShowDialog(this) != DialogResult.OK) return;
                    _store.Update(id, form.Result);
                    WriteBack(form, form.Result.Version);
                    Reload();
                    SelectRow(form.Result.RevisionId);
                }
            }
            catch (Exception e) { Fail("编辑修改记录失败", e); }
        }

        private void DeleteSelected()
        {
            try
            {
                string id = SelectedId("删除");
                if (id == null) return;
                if (MessageBox.Show(this, "确定删除修改记录 " + id + "？", "删除",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                _store.Delete(id);
                Reload();
            }
            catch (Exception e) { Fail("删除修改记录失败", e); }
        }

        private void ExportSelected()
        {
            try
            {
                string id = SelectedId("导出");
                if (id == null) return;
                string path = RecordExporter.Export(_store.GetById(id), Settings.ExportDir);
                MessageBox.Show(this, "已导出到：\n" + path, "导出", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception e) { Fail("导出修改记录失败", e); }
        }

        /// <summary>勾选了写回时把版本号写回图纸属性，结果放到状态栏，失败再弹框。</summary>
        private void WriteBack(RecordEditForm form, string version)
        {
            if (!form.WriteBackRequested) return;
            string message;
            bool ok = DrawingProps.WriteRevision(_sw, form.WriteBackProperty, version, out message);
            AppContext.SetStatusText(message);
            if (!ok) MessageBox.Show(this, message, "写回图纸", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private string SelectedId(string action)
        {
            if (_list.SelectedItems.Count > 0) return _list.SelectedItems[0].Text;
            MessageBox.Show(this, "请先在列表里选中要" + action + "的记录。", action,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }

        private void SelectRow(string id)
        {
            foreach (ListViewItem it in _list.Items)
            {
                if (it.Text != id) continue;
                it.Selected = true;
                it.EnsureVisible();
                return;
            }
        }

        private void Fail(string what, Exception e)
        {
            DiagLog.Error(what, e);
            MessageBox.Show(this, what + "：" + e.Message, "图纸修改记录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
