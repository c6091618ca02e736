/*
 * A modal dialog for creating or editing one modification record, plus the SizeRowsPanel it uses
 * for paired dimension rows. The constructor starts from a new record seeded with the suggested
 * revision id, the Settings modifier and today's date, or from a clone of the given record. It
 * then builds the layout, binds the fields, auto-fills a new record from the current drawing and
 * sizes the window to its content. On save it validates the date, collects the size rows as two "
 * ; "-joined strings, and builds a normalized record into Result. It closes with OK only when the
 * revision id is not empty. The caller reads Result, WriteBackRequested and WriteBackProperty
 * after the dialog closes.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using SolidWorksModifyRecord.Core;

namespace SolidWorksModifyRecord.UI
{
    /// <summary>
    /// 修改记录编辑器：新建 / 编辑共用，专业深色主题。
    ///
    ///   Result            —— OK 后拿到的那一行（已 Normalized）
    ///   WriteBackRequested —— 有没有勾上「写回图纸版本号」
    ///   WriteBackProperty  —— 写回时用的图纸属性名
    /// </summary>
    public sealed class RecordEditForm : Form
    {
        private readonly List<string> _reasons;
        private readonly bool _isNew;
        /// <summary>
        /// Used only for the title bar in edit mode; null for a new record.
        /// </summary>
        private readonly string _originalRevisionId;

        private TextBox _txtRevisionId, _txtDrawing, _txtName;
        private ComboBox _cboVersion, _cboReason;
        private TextBox _txtContent;
        private SizeRowsPanel _sizePanel;
        private TextBox _txtModifier, _txtDate;

        private CheckBox _chkWriteBack;
        private TextBox _txtWriteBackProp;

        private Label _lblDrawingInfo;
        /// <summary>
        /// Replaced later through UpdateDrawing. A null value and a drawing without a document both
        /// produce the no-document hint.
        /// </summary>
        private DrawingInfo _currentDrawing;
        private TableLayoutPanel _root;

        /// <summary>点击保存后拿到的那一行（已 Normalized）。</summary>
        public ModifyRecord Result { get; private set; }

        /// <summary>有没有勾上「写回图纸版本号」。</summary>
        public bool WriteBackRequested { get { return _chkWriteBack.Checked; } }

        /// <summary>
        /// 写回时用的图纸属性名（属性名输入框的内容）。
        /// </summary>
        public string WriteBackProperty
        {
            // Trimmed text of the property box. It can be empty if the user clears the box.
            get { return _txtWriteBackProp.Text.Trim(); }
        }

        /// <summary>
        /// record 为 null 表示「新建」；否则是「编辑这一行」。
        /// defaultRevisionId 仅在新建时生效：编辑器据此直接显示建议的修订文件号。
        /// </summary>
        public RecordEditForm(List<string> reasons, ModifyRecord record, DrawingInfo currentDrawing, string defaultRevisionId)
        {
            _reasons = reasons ?? new List<string>();
            _isNew = (record == null);
            // record is non-null on this branch because _isNew was derived from it.
            _originalRevisionId = _isNew ? null : record.RevisionId;
            _currentDrawing = currentDrawing;

            ModifyRecord r;
            if (record == null)
            {
                r = new ModifyRecord();
                r.RevisionId = defaultRevisionId ?? string.Empty;
                r.Modifier = Settings.Modifier;
                r.Date = DateTime.Now.ToString("yyyy-MM-dd");
            }
            else
            {
                // The controls are bound from a clone, and Bind only reads from it. Saved values
                // reach the caller only through Result, which OnSaveClick builds fresh.
                r = record.Clone();
            }

            // BuildUi must run before Bind because Bind writes into the controls it creates. The
            // auto-fill runs after Bind so drawing values replace the seeded blanks. FitToContent
            // runs last because the hint label's text changes the needed height.
            BuildUi();
            Bind(r);
            if (_isNew)
            {
                // Silent mode, so opening a new record fills the fields without popping a message
                // box.
                ApplyCurrentDrawing(true);
            }
            FitToContent();
        }

        #region 构建 ------------------------------------------------------

        private void BuildUi()
        {
            Text = _isNew ? "新建修改记录" : "修改记录 - " + _originalRevisionId;
            Font = Theme.UiFont;
            BackColor = Theme.Background;
            // 作为 SolidWorks 的模态对话框运行：跟随宿主主窗口居中，不能最小化，不参与任务栏轮换。
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            // 高 DPI 下按 DPI 自动缩放，避免文字被位图拉伸后发糊。
            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            // Starting size only; FitToContent replaces the height once the real content height is
            // known.
            ClientSize = new Size(700, 560);

            _root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                Padding = new Padding(12, 12, 12, 10),
                BackColor = Theme.Background
            };
            _root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            _root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            // Rows are: 0 revision id, 1 drawing number and name, 2 version and modifier, 3 date
            // and read button, 4 reason, 5 content, 6 size rows, 7 write-back, 8 hint and buttons.
            _root.RowCount = 9;
            for (int i = 0; i < 9; i++)
            {
                _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            // 修改内容这一行给一个固定行高，多行文本框才有足够的编辑空间。
            _root.RowStyles[5] = new RowStyle(SizeType.Absolute, 86f);

            int row = 0;

            // —— 修订文件号 ——
            _root.Controls.Add(Theme.MakeLabel("修订文件号："), 0, row);
            // Read-only; its text comes only from the constructor, either defaultRevisionId or the
            // edited record's id.
            _txtRevisionId = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Theme.Panel };
            _root.Controls.Add(_txtRevisionId, 1, row);
            _root.SetColumnSpan(_txtRevisionId, 3);
            row++;

            // —— 图号 ——
            _root.Controls.Add(Theme.MakeLabel("图号："), 0, row);
            _txtDrawing = new TextBox { Dock = DockStyle.Fill };
            _root.Controls.Add(_txtDrawing, 1, row);

            _root.Controls.Add(Theme.MakeLabel("名称："), 2, row);
            _txtName = new TextBox { Dock = DockStyle.Fill };
            _root.Controls.Add(_txtName, 3, row);
            row++;

            // —— 版本号 ——
            _root.Controls.Add(Theme.MakeLabel("版本号："), 0, row);
            // DropDown style lets the user type any version, not just the listed A–E.
            _cboVersion = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
            _cboVersion.Items.AddRange(new object[] { "A", "B", "C", "D", "E" });
            _root.Controls.Add(_cboVersion, 1, row);

            _root.Controls.Add(Theme.MakeLabel("修改人："), 2, row);
            _txtModifier = new TextBox { Dock = DockStyle.Fill };
            _root.Controls.Add(_txtModifier, 3, row);
            row++;

            _root.Controls.Add(Theme.MakeLabel("修改日期："), 0, row);
            _txtDate = new TextBox { Dock = DockStyle.Fill };
            _root.Controls.Add(_txtDate, 1, row);

            Button btnFromDrawing = Theme.MakeButton("从当前图纸读取", 120);
            // Manual reads are not silent, so the user sees what was filled in or learns that no
            // document is open.
            btnFromDrawing.Click += delegate { ApplyCurrentDrawing(false); };
            FlowLayoutPanel fromDrawingRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0),
                WrapContents = false
            };
            fromDrawingRow.Controls.Add(btnFromDrawing);
            _root.Controls.Add(fromDrawingRow, 3, row);
            row++;

            // —— 修改原因 ——
            _root.Controls.Add(Theme.MakeLabel("修改原因："), 0, row);
            // Free text is allowed; the reasons list only offers suggestions.
            _cboReason = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
            _cboReason.Items.AddRange(_reasons.ToArray());
            _root.Controls.Add(_cboReason, 1, row);
            _root.SetColumnSpan(_cboReason, 3);
            row++;

            // —— 修改内容 ——
            _root.Controls.Add(Theme.MakeLabel("修改内容："), 0, row);
            _txtContent = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, WordWrap = true
            };
            _root.Controls.Add(_txtContent, 1, row);
            _root.SetColumnSpan(_txtContent, 3);
            row++;

            // —— 尺寸明细（可自己加 / 删）——
            _root.Controls.Add(Theme.MakeLabel("尺寸明细："), 0, row);
            _sizePanel = new SizeRowsPanel { Dock = DockStyle.Fill };
            _root.Controls.Add(_sizePanel, 1, row);
            _root.SetColumnSpan(_sizePanel, 3);
            row++;

            // —— 写回图纸：勾选 + 属性名 ——
            _chkWriteBack = new CheckBox
            {
                Text = "保存后把【版本号】写回图纸自定义属性",
                AutoSize = true,
                Checked = true,
                Margin = new Padding(0, 6, 0, 0)
            };
            // Checked by default, so write-back is requested unless the user unticks it.
            _root.Controls.Add(_chkWriteBack, 0, row);
            _root.SetColumnSpan(_chkWriteBack, 2);

            FlowLayoutPanel wbRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0),
                WrapContents = false
            };
            wbRow.Controls.Add(new Label { Text = "属性名：", AutoSize = true, Font = Theme.SmallFont, ForeColor = Theme.ForegroundDim, Margin = new Padding(0, 9, 2, 0) });
            // Starts with the default property name; ApplyCurrentDrawing overwrites it with the
            // drawing's own revision property when one is found.
            _txtWriteBackProp = new TextBox { Width = 140, Margin = new Padding(0, 5, 0, 0), Text = PropPick.DefaultRevisionProperty };
            wbRow.Controls.Add(_txtWriteBackProp);
            _root.Controls.Add(wbRow, 2, row);
            _root.SetColumnSpan(wbRow, 2);
            row++;

            // —— 图纸信息提示（当前图纸、属性名）——
            _lblDrawingInfo = new Label
            {
                Text = "—",
                AutoSize = true,
                MaximumSize = new Size(430, 0),
                Font = Theme.SmallFont, ForeColor = Theme.ForegroundDim,
                Margin = new Padding(0, 8, 0, 0)
            };
            _root.Controls.Add(_lblDrawingInfo, 0, row);
            _root.SetColumnSpan(_lblDrawingInfo, 2);

            FlowLayoutPanel btnPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Margin = new Padding(0, 6, 0, 0),
                WrapContents = false
            };
            Button btnCancel = Theme.MakeButton("取消", 76);
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Button btnSave = Theme.MakeButton("保存", 76);
            btnSave.Click += OnSaveClick;
            btnPanel.Controls.Add(btnCancel);
            btnPanel.Controls.Add(btnSave);
            _root.Controls.Add(btnPanel, 2, row);
            _root.SetColumnSpan(btnPanel, 2);

            Controls.Add(_root);
            // Enter triggers OnSaveClick, except inside the content box, where AcceptsReturn makes
            // Enter insert a new line. Esc maps to Cancel.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
            Theme.Apply(this);
            // Set again after Theme.Apply so the form background ends as Theme.Background,
            // whatever Apply assigned.
            BackColor = Theme.Background;
            // Runs here and again at the end of the constructor, after Bind and the auto-fill have
            // changed the label text.
            FitToContent();
        }

        /// <summary>按实际内容高度调整窗口，保证底部按钮与「图纸信息」完整显示。</summary>
        private void FitToContent()
        {
            // FitToContent can be reached before BuildUi has created the root panel; it does
            // nothing in that case.
            if (_root == null) return;
            PerformLayout();
            // Measures the preferred height at the current width with no height limit. A height of
            // 120 or less is treated as not yet laid out, and the 560 height is kept.
            int h = _root.GetPreferredSize(new Size(ClientSize.Width, 0)).Height;
            if (h > 120)
            {
                // Example: a measured height of 480 gives a client height of 490 (480 plus the 10
                // bottom padding). The minimum size then fixes the outer height and a width of
                // 600, so the window cannot shrink below its content.
                ClientSize = new Size(ClientSize.Width, h + _root.Padding.Bottom);
                MinimumSize = new Size(600, Height);
            }
        }
        #endregion

        #region 绑定 ------------------------------------------------------

        private void Bind(ModifyRecord r)
        {
            _txtRevisionId.Text = r.RevisionId;
            _txtDrawing.Text = r.DrawingNumber;
            _txtName.Text = r.Name;
            _cboVersion.Text = r.Version;
            _cboReason.Text = r.ModifyReason;
            _txtContent.Text = r.ModifyContent;
            _txtModifier.Text = r.Modifier;
            _txtDate.Text = r.Date;

            // 尺寸明细：把原尺寸与修改后尺寸拆成一行行给编辑器。
            List<string> origs, news;
            // Splits the stored " ; "-style strings into per-row lists. SetValues pads the shorter
            // list with "-" and always shows at least one row.
            ModifyRecord.SplitDimPairs(r.OriginalDim, r.NewDim, out origs, out news);
            _sizePanel.SetValues(origs, news);
            UpdateDrawingHint();
        }

        /// <summary>
        /// 把当前打开图纸的解析结果灌进输入框。
        ///
        /// silent == true 用于打开瞬间的自动带出：只改输入框，绝不弹出结果窗，
        /// 否则每次打开修改记录都会冒出一个多余的确认框。
        /// silent == false 用于手动点击「从当前图纸读取」：解析成功后弹出带出了什么（属于用户主动发起的操作）。
        /// </summary>
        private void ApplyCurrentDrawing(bool silent)
        {
            DrawingInfo d = _currentDrawing;
            // Covers both a missing drawing and a drawing object with no document behind it.
            bool ok = (d != null) && d.HasDocument;
            if (!ok)
            {
                if (!silent)
                {
                    MessageBox.Show(this, "当前没有打开的文档。",
                        "从当前图纸读取", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                UpdateDrawingHint();
                return;
            }

            // Only non-empty drawing values overwrite a field, so anything the drawing lacks keeps
            // what Bind set or what the user typed.
            if (!string.IsNullOrEmpty(d.Number))
            {
                _txtDrawing.Text = d.Number;
            }
            if (!string.IsNullOrEmpty(d.Description))
            {
                _txtName.Text = d.Description;
            }
            if (!string.IsNullOrEmpty(d.Revision))
            {
                _cboVersion.Text = d.Revision;
            }
            // The property box is always overwritten. WriteBackPropertyOrDefault decides what to
            // use when the drawing has no revision property.
            _txtWriteBackProp.Text = PropPick.WriteBackPropertyOrDefault(d.RevisionProp);

            UpdateDrawingHint();

            if (!silent)
            {
                MessageBox.Show(this,
                    "已从当前图纸读取：\n\n" +
                    "图号：" + Dash(d.Number) + "\n" +
                    "名称：" + Dash(d.Description) + "\n" +
                    "版本：" + Dash(d.Revision) +
                    (string.IsNullOrEmpty(d.RevisionProp) ? "" : "（属性名 " + d.RevisionProp + "）"),
                    "从当前图纸读取", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private static string Dash(string s)
        {
            // Whitespace-only values also show as not filled in the summary box.
            return string.IsNullOrWhiteSpace(s) ? "（未填）" : s;
        }

        private void UpdateDrawingHint()
        {
            DrawingInfo d = _currentDrawing;
            if (d == null || !d.HasDocument)
            {
                _lblDrawingInfo.Text = "当前无打开文档";
                _lblDrawingInfo.ForeColor = Theme.Warn;
                return;
            }

            List<string> parts = new List<string>();
            // First hint line: the drawing headline, plus the revision property name when known.
            parts.Add("当前图纸：" + d.Headline + (string.IsNullOrEmpty(d.RevisionProp)
                ? "" : "（版本属性 " + d.RevisionProp + "）"));
            string numberLine = string.IsNullOrEmpty(d.NumberSource)
                ? "图号来源：未取到（父件与图纸上都没有）"
                : "图号来源：" + d.NumberSource;
            // Name source is appended to the same line as the number source, separated by a
            // full-width space.
            if (!string.IsNullOrEmpty(d.DescriptionSource))
            {
                numberLine += "　名称来源：" + d.DescriptionSource;
            }
            parts.Add(numberLine);
            // A third line describing the parent document appears only when the drawing has one.
            if (d.Parent != null)
            {
                parts.Add(d.Parent.Headline);
            }

            // Lines are joined with newlines; the label's 430-pixel maximum width wraps long
            // lines.
            _lblDrawingInfo.Text = string.Join("\n", parts.ToArray());
            _lblDrawingInfo.ForeColor = Theme.ForegroundDim;
        }

        #endregion

        #region 动作 ------------------------------------------------------

        /// <summary>由外部在对话框已经打开时同步更新「图纸信息」提示。</summary>
        public void UpdateDrawing(DrawingInfo d)
        {
            // Only the hint text changes. Fields already filled stay as they are until the read
            // button is clicked, which then uses this new drawing.
            _currentDrawing = d;
            UpdateDrawingHint();
        }

        private void OnSaveClick(object sender, EventArgs e)
        {
            // The date is trimmed before validation, and the trimmed value is what gets stored.
            string date = _txtDate.Text.Trim();
            if (!ModifyRecord.IsValidDate(date))
            {
                MessageBox.Show(this, "日期格式不正确，请使用 YYYY-MM-DD 格式！",
                    "校验失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtDate.Focus();
                return;
            }

            string origs, news;
            // Each output string has one entry per row, so both always hold the same number of
            // items.
            _sizePanel.GetStrings(out origs, out news);

            // Only the revision id is trimmed here; the other fields are passed as typed and left
            // to Normalized.
            Result = new ModifyRecord
            {
                RevisionId = _txtRevisionId.Text.Trim(),
                DrawingNumber = _txtDrawing.Text,
                Version = _cboVersion.Text,
                Name = _txtName.Text,
                ModifyReason = _cboReason.Text,
                ModifyContent = _txtContent.Text,
                OriginalDim = origs,
                NewDim = news,
                Modifier = _txtModifier.Text,
                Date = date
            }.Normalized();

            // Checked on the normalized result. Result is already assigned when this rejects, but
            // DialogResult is not set, so the dialog stays open.
            if (string.IsNullOrEmpty(Result.RevisionId))
            {
                MessageBox.Show(this, "修订文件号不能为空。",
                    "校验失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Setting OK before Close is what tells the caller to read Result.
            DialogResult = DialogResult.OK;
            Close();
        }

        #endregion
    }

    /// <summary>
    /// 「原尺寸 | 修改后尺寸」可视化编辑区。
    ///
    /// 为什么不用多行文本框：
    ///   直接看和改「A16 | A16 ; D4 | D5.5 ; ...」这种分号表格式太难读，极易打错位置。这里每条尺寸一行，
    ///   左格原尺寸 / 右格修改后、顺序对齐（第 n 行左 ↔ 第 n 行右）；末尾一个「＋ 添加一条尺寸」按钮，
    ///   点一下加一行左右成对；每行右端「×」可删（至少保留 1 行）。
    /// </summary>
    public sealed class SizeRowsPanel : Panel
    {
        /// <summary>
        /// One data row. Its three controls share a grid row index and are added, moved and
        /// disposed together.
        /// </summary>
        private sealed class Row
        {
            public TextBox Original;
            public TextBox New;
            public Button Delete;
        }

        // 左右两列等宽表头 + 删除槽；行内三格按 50% / 50% / 自适应 均分。
        private readonly TableLayoutPanel _grid;
        private readonly Button _addButton;
        private readonly List<Row> _rows = new List<Row>();
        private bool _editable = true;

        /// <summary>
        /// The panel grows with its content: the grid holds the header and the rows, and the add
        /// button sits below it.
        /// </summary>
        public SizeRowsPanel()
        {
            // 整块高度由「表头 + 所有行 + 底部加号按钮」自适应（按内容长高，不出行内滚动条）。
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Margin = new Padding(0);

            _grid = new TableLayoutPanel
            {
                ColumnCount = 3,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // 表头随列宽对齐，用来点明「左边是原尺寸 / 右边是修改后」。
            Label hdrOrig = Theme.MakeLabel("原尺寸");
            hdrOrig.Font = Theme.SmallFont;
            hdrOrig.ForeColor = Theme.ForegroundDim;
            hdrOrig.Margin = new Padding(0, 0, 6, 2);
            Label hdrNew = Theme.MakeLabel("修改后尺寸");
            hdrNew.Font = Theme.SmallFont;
            hdrNew.ForeColor = Theme.ForegroundDim;
            hdrNew.Margin = new Padding(0, 0, 6, 2);
            _grid.Controls.Add(hdrOrig, 0, 0);
            _grid.Controls.Add(hdrNew, 1, 0);

            _addButton = Theme.MakeButton("＋ 添加一条尺寸", 130);
            _addButton.Margin = new Padding(0, 4, 0, 0);
            // New rows start with "-" in both cells, the same placeholder GetStrings writes for
            // empty cells.
            _addButton.Click += delegate { AddRow("-", "-"); };

            // 按钮位置在 OnLayout 里按 _grid 的底部重新计算。
            Controls.Add(_grid);
            Controls.Add(_addButton);
            _addButton.Location = new Point(0, 0);

            // Starts with one row so there is always an input, even before SetValues is called.
            AddRow("-", "-");
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // The grid follows the panel width but never goes below 80 pixels.
            _grid.Width = Math.Max(80, ClientSize.Width);
            _addButton.Top = _grid.Bottom + 2;
            _addButton.Left = 0;
            // 始终保持与内容同高：_grid 的实际高度反映行数，按钮紧随其后。
            Height = _addButton.Bottom + 2;
        }

        /// <summary>为 false 时不让新增 / 删除 / 编辑任何格子（仅打算查看）。</summary>
        public bool Editable
        {
            get { return _editable; }
            set
            {
                _editable = value;
                // Setting this reapplies read-only, colours and button states to every existing
                // row immediately.
                ApplyEnabled();
            }
        }

        /// <summary>在末尾追加一行。original / modified 已经是完整的一格（例如 A16.41H7）。</summary>
        public void AddRow(string original, string modified)
        {
            Row row = new Row
            {
                Original = new TextBox { Text = original ?? "-", Dock = DockStyle.Fill, Margin = new Padding(0, 1, 6, 1) },
                New      = new TextBox { Text = modified ?? "-", Dock = DockStyle.Fill, Margin = new Padding(0, 1, 6, 1) },
                Delete   = new Button
                {
                    Text = "×", Width = 24, Height = 22,
                    FlatStyle = FlatStyle.System, Margin = new Padding(0, 1, 0, 1),
                    TabStop = false
                }
            };
            // The handler captures this row object, so × removes its own row even after other rows
            // have moved position.
            row.Delete.Click += delegate { RemoveRow(row); };

            int rowIdx = _rows.Count + 1;            // 第 0 行是表头，从第 1 行起才是数据行
            // Example: adding the third data row gives rowIdx 3 and RowCount 4 (the header row
            // plus three rows).
            _grid.RowCount = rowIdx + 1;
            _grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _grid.Controls.Add(row.Original, 0, rowIdx);
            _grid.Controls.Add(row.New, 1, rowIdx);
            _grid.Controls.Add(row.Delete, 2, rowIdx);

            _rows.Add(row);
            // Re-run on each add because the × state depends on the row count; adding a second row
            // enables the first row's ×.
            ApplyEnabled();
            PerformLayout();
        }

        private void RemoveRow(Row row)
        {
            // With one row its × is already disabled by ApplyEnabled; this check also holds when
            // the method is reached another way.
            if (_rows.Count <= 1)
            {
                return; // 避免把区域删成 0 行，否则就没有输入框了
            }
            _rows.Remove(row);
            _grid.Controls.Remove(row.Original);
            _grid.Controls.Remove(row.New);
            _grid.Controls.Remove(row.Delete);
            // The controls are disposed once they leave the grid, as they are not reused.
            row.Original.Dispose();
            row.New.Dispose();
            row.Delete.Dispose();
            // Closes the gap left in the grid by moving the remaining rows up.
            RelayoutRows();
        }

        /// <summary>删除行后，把剩下的行顺次往上排一排。</summary>
        private void RelayoutRows()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                int rowIdx = i + 1;
                // Example: removing the middle of three rows moves the rows at list positions 0
                // and 1 to grid rows 1 and 2.
                _grid.SetCellPosition(_rows[i].Original, new TableLayoutPanelCellPosition(0, rowIdx));
                _grid.SetCellPosition(_rows[i].New, new TableLayoutPanelCellPosition(1, rowIdx));
                _grid.SetCellPosition(_rows[i].Delete, new TableLayoutPanelCellPosition(2, rowIdx));
            }
            ApplyEnabled();
            PerformLayout();
        }

        private void ApplyEnabled()
        {
            foreach (Row r in _rows)
            {
                r.Original.ReadOnly = !_editable;
                r.New.ReadOnly = !_editable;
                r.Original.BackColor = _editable ? Theme.UiBg : Theme.Panel;
                r.New.BackColor = _editable ? Theme.UiBg : Theme.Panel;
                // × is enabled only while editable and more than one row exists, matching the
                // guard in RemoveRow.
                r.Delete.Enabled = _editable && _rows.Count > 1;
            }
            _addButton.Enabled = _editable;
        }

        /// <summary>用「原尺寸」和「修改后尺寸」两个列表填满区域（打开已有记录时用这个）。</summary>
        public void SetValues(IList<string> originals, IList<string> news)
        {
            // Removes every existing row, including the default row from the constructor, before
            // rebuilding.
            foreach (Row r in _rows)
            {
                _grid.Controls.Remove(r.Original);
                _grid.Controls.Remove(r.New);
                _grid.Controls.Remove(r.Delete);
                r.Original.Dispose(); r.New.Dispose(); r.Delete.Dispose();
            }
            _rows.Clear();

            // Example: 3 originals and 2 news give 3 rows, the third with "-" on the right. Both
            // null or empty gives one "-" / "-" row.
            int n = Math.Max(originals == null ? 0 : originals.Count, news == null ? 0 : news.Count);
            if (n == 0)
            {
                n = 1;
            }
            for (int i = 0; i < n; i++)
            {
                string o = (originals != null && i < originals.Count) ? originals[i] : "-";
                string nw = (news != null && i < news.Count) ? news[i] : "-";
                // Blank or whitespace values also show as "-".
                AddRow(string.IsNullOrWhiteSpace(o) ? "-" : o, string.IsNullOrWhiteSpace(nw) ? "-" : nw);
            }
            PerformLayout();
        }

        /// <summary>把每行的「原尺寸 / 修改后尺寸」分别用「 ; 」拼成两个字符串。</summary>
        public void GetStrings(out string originals, out string news)
        {
            List<string> oParts = new List<string>();
            List<string> nParts = new List<string>();
            foreach (Row r in _rows)
            {
                string o = r.Original.Text.Trim();
                string n = r.New.Text.Trim();
                // Empty cells become "-", so every row keeps its slot in the joined strings.
                oParts.Add(o.Length == 0 ? "-" : o);
                nParts.Add(n.Length == 0 ? "-" : n);
            }
            // Example: rows (A16, A16) and (D4, D5.5) give "A16 ; D4" and "A16 ; D5.5".
            originals = string.Join(" ; ", oParts.ToArray());
            news = string.Join(" ; ", nParts.ToArray());
        }
    }
}
