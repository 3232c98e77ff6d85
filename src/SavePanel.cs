/*
 * A Windows Forms panel that loads one save file into a SaveGame object, shows its money, heart
 * value and 512 unit rows, and edits that in-memory object. Nothing reaches the disk until SaveNow
 * or SaveDirect calls sg.Save. Loading runs Browse, ReloadSave or OpenPath into LoadSave, then
 * FillGrid, which calls SetRow for each unit and finally FilterGrid. Text boxes, grid cell edits
 * and double-click dialogs all write into the shared sg field, and each handler does nothing while
 * sg is null. Each row's Tag holds its SaveUnit, so a row maps to the right unit while the search
 * hides other rows.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace KongmingEditor {
    /// <summary>
    /// The panel holds at most one loaded save at a time, and each successful load replaces it with
    /// a new SaveGame object.
    /// </summary>
    internal class SavePanel : Panel {
        TextBox txtPath, txtMoney, txtHeart;
        Label lblInfo, lblTitle, lblCount;
        DataGridView grid;
        TextBox txtSearch;
        Button btnSave;
        /// <summary>
        /// Null until the first successful load. SaveGame.Load is assigned here only when it
        /// returns, so a failed load leaves the previous save in place.
        /// </summary>
        SaveGame sg;
        /// <summary>
        /// True while FillGrid rebuilds the rows. Grid_CellEndEdit checks it so that repopulating
        /// cells is not treated as a user edit.
        /// </summary>
        bool loading;

        public SavePanel() {
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F);
            Padding = new Padding(0);

            // The first three rows have fixed heights of 46, 48 and 26 pixels for the toolbar, the
            // money/heart/search row and the title line. The last row takes the remaining space
            // for the grid.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 4;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Controls.Add(root);

            // 第 1 行：读取
            TableLayoutPanel r1 = new TableLayoutPanel();
            r1.Dock = DockStyle.Fill;
            r1.Margin = Padding.Empty;
            r1.Height = 46;
            r1.Padding = new Padding(10, 10, 10, 4);
            r1.ColumnCount = 5;
            r1.RowCount = 1;
            // The label column is 72 px wide and the path box stretches. The three buttons get
            // 104, 92 and 140 px.
            r1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
            r1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            r1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104F));
            r1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
            r1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
            r1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Label lPath = new Label();
            lPath.Text = "存档文件";
            lPath.TextAlign = ContentAlignment.MiddleLeft;
            lPath.Dock = DockStyle.Fill;
            r1.Controls.Add(lPath, 0, 0);

            txtPath = new TextBox();
            txtPath.Dock = DockStyle.Fill;
            txtPath.Margin = new Padding(0, 5, 8, 5);
            // The path box is read-only. Clicking it opens the same file dialog as the browse
            // button, so the path can only change through a load.
            txtPath.ReadOnly = true;
            txtPath.Cursor = Cursors.Hand;
            txtPath.BackColor = Color.White;
            txtPath.Click += delegate { Browse(); };
            r1.Controls.Add(txtPath, 1, 0);

            Button btnBrowse = new Button();
            btnBrowse.Text = "选择存档…";
            btnBrowse.Dock = DockStyle.Fill;
            btnBrowse.Margin = new Padding(0, 2, 8, 2);
            btnBrowse.Click += delegate { Browse(); };
            r1.Controls.Add(btnBrowse, 2, 0);

            Button btnReload = new Button();
            btnReload.Text = "重新读取";
            btnReload.Dock = DockStyle.Fill;
            btnReload.Margin = new Padding(0, 2, 8, 2);
            btnReload.Click += delegate { ReloadSave(); };
            r1.Controls.Add(btnReload, 3, 0);

            btnSave = new Button();
            btnSave.Text = "保存存档（自动备份）";
            btnSave.Dock = DockStyle.Fill;
            btnSave.Margin = new Padding(0, 2, 0, 2);
            btnSave.BackColor = Color.FromArgb(0, 122, 204);
            btnSave.ForeColor = Color.White;
            btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += delegate { SaveNow(); };
            r1.Controls.Add(btnSave, 4, 0);
            root.Controls.Add(r1, 0, 0);

            // 第 2 行：金钱 / 红心 / 搜索
            TableLayoutPanel r2 = new TableLayoutPanel();
            r2.Dock = DockStyle.Fill;
            r2.Height = 48;
            r2.Padding = new Padding(10, 6, 10, 6);
            r2.ColumnCount = 8;
            r2.RowCount = 1;
            r2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44F));
            r2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
            r2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44F));
            r2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
            r2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116F));
            r2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44F));
            r2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            r2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            r2.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Label lMoney = new Label();
            lMoney.Text = "金钱";
            lMoney.TextAlign = ContentAlignment.MiddleLeft;
            lMoney.Dock = DockStyle.Fill;
            r2.Controls.Add(lMoney, 0, 0);

            txtMoney = new TextBox();
            txtMoney.Dock = DockStyle.Fill;
            txtMoney.Margin = new Padding(0, 4, 10, 4);
            txtMoney.TextAlign = HorizontalAlignment.Right;
            // Money is applied when focus leaves the box and also on Enter. Pressing Enter and
            // then tabbing away just parses the same text again, which does no harm.
            txtMoney.Leave += delegate { ApplyMoney(); };
            txtMoney.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return) { ApplyMoney(); e.Handled = true; }
            };
            r2.Controls.Add(txtMoney, 1, 0);

            Label lHeart = new Label();
            lHeart.Text = "红心";
            lHeart.TextAlign = ContentAlignment.MiddleLeft;
            lHeart.Dock = DockStyle.Fill;
            r2.Controls.Add(lHeart, 2, 0);

            txtHeart = new TextBox();
            txtHeart.Dock = DockStyle.Fill;
            txtHeart.Margin = new Padding(0, 4, 10, 4);
            txtHeart.TextAlign = HorizontalAlignment.Right;
            txtHeart.Leave += delegate { ApplyHeart(); };
            txtHeart.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return) { ApplyHeart(); e.Handled = true; }
            };
            r2.Controls.Add(txtHeart, 3, 0);

            Button btnHeart = new Button();
            btnHeart.Text = "红心设满 100";
            btnHeart.Dock = DockStyle.Fill;
            btnHeart.Margin = new Padding(0, 2, 10, 2);
            // Sets the heart value straight to 100 without going through ApplyHeart. It does
            // nothing until a save is loaded.
            btnHeart.Click += delegate {
                if (sg != null) {
                    sg.Heart = 100; txtHeart.Text = "100"; UpdateHeartInfo();
                    SetStatus("红心已设为 100（5 颗满心），点「保存存档」写入。", Color.FromArgb(0, 100, 0));
                }
            };
            r2.Controls.Add(btnHeart, 4, 0);

            Label lSearch = new Label();
            lSearch.Text = "搜索";
            lSearch.TextAlign = ContentAlignment.MiddleLeft;
            lSearch.Dock = DockStyle.Fill;
            r2.Controls.Add(lSearch, 5, 0);

            txtSearch = new TextBox();
            txtSearch.Dock = DockStyle.Fill;
            txtSearch.Margin = new Padding(0, 4, 10, 4);
            // Filtering runs on every keystroke, so the visible rows always match the current box
            // text.
            txtSearch.TextChanged += delegate { FilterGrid(); };
            r2.Controls.Add(txtSearch, 6, 0);

            lblInfo = new Label();
            lblInfo.Text = "点「选择存档…」挑一个 SAVE0x.E2S";
            lblInfo.TextAlign = ContentAlignment.MiddleLeft;
            lblInfo.Dock = DockStyle.Fill;
            lblInfo.ForeColor = Color.FromArgb(110, 110, 110);
            r2.Controls.Add(lblInfo, 7, 0);
            root.Controls.Add(r2, 0, 1);

            // 第 3 行：标题行
            lblTitle = new Label();
            lblTitle.Dock = DockStyle.Fill;
            lblTitle.Height = 26;
            lblTitle.TextAlign = ContentAlignment.MiddleLeft;
            lblTitle.Padding = new Padding(12, 0, 0, 0);
            lblTitle.ForeColor = Color.FromArgb(90, 90, 90);
            lblTitle.Text = "";
            root.Controls.Add(lblTitle, 0, 2);

            // 第 4 行：表格
            Panel gridHost = new Panel();
            gridHost.Dock = DockStyle.Fill;
            gridHost.Padding = new Padding(10, 0, 10, 8);

            grid = new DataGridView();
            StyleGrid(grid);
            grid.CellBeginEdit += new DataGridViewCellCancelEventHandler(Grid_CellBeginEdit);
            grid.CellEndEdit += new DataGridViewCellEventHandler(Grid_CellEndEdit);
            grid.CellDoubleClick += new DataGridViewCellEventHandler(Grid_CellDoubleClick);

            // SetRow fills cells by position, so it relies on the order these columns are added
            // in. The edit handlers use the column names as field keys for SetUnitField, so
            // renaming a column changes what gets written.
            AddCol(grid, "no", "#", 44);
            AddCol(grid, "name", "姓名", 92);
            AddCol(grid, "type", "兵种（双击改）", 150);
            AddCol(grid, "lvl", "等级", 52);
            AddCol(grid, "exp", "经验", 52);
            AddCol(grid, "att", "武力", 52);
            AddCol(grid, "def", "统御", 52);
            AddCol(grid, "spi", "智力", 52);
            AddCol(grid, "hp", "生命", 58);
            AddCol(grid, "mp", "策略值", 58);
            AddCol(grid, "items", "随身物品（双击改）", 300);
            AddCol(grid, "camp", "阵营(6我军)", 60);

            // Type and items cannot be typed into. They change only through the double-click
            // dialogs, and Grid_CellBeginEdit also cancels edits on these columns.
            grid.Columns["no"].ReadOnly = true;
            grid.Columns["name"].ReadOnly = true;
            grid.Columns["type"].ReadOnly = true;
            grid.Columns["items"].ReadOnly = true;
            grid.Columns["name"].DefaultCellStyle.BackColor = Color.FromArgb(248, 249, 252);
            grid.Columns["type"].DefaultCellStyle.BackColor = Color.FromArgb(248, 249, 252);
            grid.Columns["items"].DefaultCellStyle.BackColor = Color.FromArgb(248, 249, 252);
            gridHost.Controls.Add(grid);

            lblCount = new Label();
            lblCount.Dock = DockStyle.Bottom;
            lblCount.Height = 22;
            lblCount.TextAlign = ContentAlignment.MiddleLeft;
            lblCount.ForeColor = Color.FromArgb(110, 110, 110);
            lblCount.Text = "未打开存档";
            gridHost.Controls.Add(lblCount);
            root.Controls.Add(gridHost, 0, 3);
        }

        /// <summary>
        /// A null, empty or missing path is ignored without any message. Otherwise the file is
        /// loaded just as from the dialog.
        /// </summary>
        public void OpenPath(string path) {
            if (path != null && path.Length > 0 && File.Exists(path)) LoadSave(path);
        }
        /// <summary>
        /// Reports false when no save is loaded, so callers can ask this before a save exists.
        /// </summary>
        public bool HasUnsavedSave() { return sg != null && sg.IsModified(); }
        /// <summary>
        /// Writes with no confirmation and no exception handling, unlike SaveNow. Any failure from
        /// sg.Save reaches the caller, and the returned backup path is discarded.
        /// </summary>
        public void SaveDirect() { if (sg != null && sg.IsModified()) sg.Save(); }

        void SetStatus(string text, Color c) {
            lblInfo.Text = text;
            lblInfo.ForeColor = c;
        }

        internal static void StyleGrid(DataGridView g) {
            g.Dock = DockStyle.Fill;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false;
            g.RowHeadersVisible = false;
            g.BackgroundColor = Color.White;
            g.BorderStyle = BorderStyle.None;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            g.ColumnHeadersHeight = 30;
            g.RowTemplate.Height = 24;
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(238, 241, 246);
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            g.GridColor = Color.FromArgb(228, 231, 236);
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(251, 252, 254);
        }

        /// <summary>
        /// Sorting is turned off, so row order always stays in unit order. Text columns are
        /// left-aligned and numeric ones right-aligned.
        /// </summary>
        internal static void AddCol(DataGridView g, string name, string header, int width) {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn();
            c.Name = name;
            c.HeaderText = header;
            c.Width = width;
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            c.DefaultCellStyle.Alignment = (name == "no" || name == "name" || name == "type" || name == "items")
                ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
            g.Columns.Add(c);
        }

        /// <summary>
        /// The dialog starts in the current save's folder if that folder still exists, otherwise in
        /// the application's startup folder. Cancelling changes nothing.
        /// </summary>
        void Browse() {
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = "选择孔明传存档（SAVE00.E2S ~ SAVE09.E2S）";
                dlg.Filter = "孔明传存档 (*.E2S)|*.E2S|所有文件 (*.*)|*.*";
                string first = null;
                if (sg != null && sg.Path.Length > 0) first = Path.GetDirectoryName(sg.Path);
                if (first == null || !Directory.Exists(first)) first = Application.StartupPath;
                dlg.InitialDirectory = first;
                if (dlg.ShowDialog(this) == DialogResult.OK) LoadSave(dlg.FileName);
            }
        }

        /// <summary>
        /// Reading from disk again replaces sg with a new object, so any unsaved in-memory edits
        /// are dropped. With nothing loaded it falls back to the file dialog.
        /// </summary>
        void ReloadSave() {
            if (sg == null || sg.Path.Length == 0) { Browse(); return; }
            LoadSave(sg.Path);
        }

        /// <summary>
        /// Any exception from loading or filling the grid is shown in a warning box and a red
        /// status line instead of being rethrown.
        /// </summary>
        void LoadSave(string path) {
            try {
                sg = SaveGame.Load(path);
                txtPath.Text = path;
                txtMoney.Text = sg.Money.ToString();
                txtHeart.Text = sg.Heart.ToString();
                FillGrid();
                UpdateHeartInfo();
                string title = sg.Title;
                // This replaces the text UpdateHeartInfo set just above. Right after a load the
                // title therefore shows the raw heart value, plus the missing-data note when
                // sg.Data is null, and the heart-count note appears only after the next heart
                // change.
                lblTitle.Text = "存档标题：" + (title.Length > 0 ? title : "（无）")
                    + "\u3000｜\u3000金钱 " + sg.Money + "\u3000｜\u3000红心 " + sg.Heart
                    + (sg.Data == null ? "\u3000｜\u3000同目录没找到 BAKDATA.E2，姓名和物品名显示为编号" : "");
                SetStatus("已读取，可编辑。改完点「保存存档」写入，会自动留 .bak 备份。", Color.FromArgb(0, 110, 0));
            } catch (Exception e) {
                MessageBox.Show(this, e.Message, "读取失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetStatus("读取失败：" + e.Message, Color.FromArgb(170, 40, 40));
            }
        }

        /// <summary>
        /// Clears the grid and adds one row for each of unit indices 0 to 511, so sg.Units must
        /// hold at least 512 entries. The current search text is reapplied afterwards, so a filter
        /// survives a reload.
        /// </summary>
        void FillGrid() {
            if (grid == null) return;
            loading = true;
            grid.Rows.Clear();
            if (sg != null) {
                for (int i = 0; i < SaveGame.COUNT; i++) {
                    int r = grid.Rows.Add();
                    SetRow(grid.Rows[r], sg.Units[i]);
                }
            }
            loading = false;
            FilterGrid();
        }

        /// <summary>
        /// Rewrites every cell from the unit and stores the unit in Tag for RowUnit and FilterGrid.
        /// The edit handlers also call it to undo rejected input and to show a unit's values after
        /// a change. An empty character name is displayed as a placeholder.
        /// </summary>
        void SetRow(DataGridViewRow row, SaveUnit u) {
            row.Tag = u;
            row.Cells[0].Value = u.Id;
            string name = sg != null ? sg.CharName(u.Id) : "";
            row.Cells[1].Value = name.Length > 0 ? name : "（空）";
            row.Cells[2].Value = u.Type + " " + GameFile.UnitNameOf(u.Type);
            row.Cells[3].Value = u.Lvl;
            row.Cells[4].Value = u.Exp;
            row.Cells[5].Value = u.Att;
            row.Cells[6].Value = u.Def;
            row.Cells[7].Value = u.Spi;
            row.Cells[8].Value = u.Hp;
            row.Cells[9].Value = u.Mp;
            row.Cells[10].Value = sg != null ? sg.ItemsText(u) : "";
            row.Cells[11].Value = u.Camp;
        }

        /// <summary>
        /// Matches the trimmed keyword against the character name only, using culture-sensitive
        /// IndexOf. The id and other columns are not searched. A keyword of only spaces trims to
        /// empty and shows all rows. The counter always divides by 512.
        /// </summary>
        void FilterGrid() {
            if (grid == null || sg == null) return;
            string kw = txtSearch.Text.Trim();
            int shown = 0;
            grid.SuspendLayout();
            foreach (DataGridViewRow row in grid.Rows) {
                SaveUnit u = row.Tag as SaveUnit;
                if (u == null) continue;
                string name = sg.CharName(u.Id);
                bool vis = true;
                if (kw.Length > 0 && name.IndexOf(kw) < 0) vis = false;
                row.Visible = vis;
                if (vis) shown++;
            }
            grid.ResumeLayout();
            if (lblCount != null) lblCount.Text = "显示 " + shown + " / 512 人";
        }

        /// <summary>
        /// Returns null for indexes outside the grid, such as -1 for the header row, so callers
        /// need no range checks of their own.
        /// </summary>
        SaveUnit RowUnit(int i) {
            if (grid == null || i < 0 || i >= grid.Rows.Count) return null;
            return grid.Rows[i].Tag as SaveUnit;
        }

        /// <summary>
        /// Only the eight numeric stat columns may enter edit mode, and nothing is editable before
        /// a save is loaded.
        /// </summary>
        void Grid_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e) {
            if (sg == null) { e.Cancel = true; return; }
            string col = grid.Columns[e.ColumnIndex].Name;
            if (col != "att" && col != "def" && col != "spi" && col != "hp" && col != "mp"
                && col != "lvl" && col != "exp" && col != "camp") e.Cancel = true;
        }

        /// <summary>
        /// Cell text is trimmed and parsed as an int. For example, " 85 " becomes 85, while "8.5"
        /// or an empty cell shows a warning and SetRow puts back the unit's current value. A valid
        /// number goes to SetUnitField with the column name as the field key, and the row is then
        /// refreshed from the unit.
        /// </summary>
        void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e) {
            if (loading || sg == null) return;
            SaveUnit u = RowUnit(e.RowIndex);
            if (u == null) return;
            string col = grid.Columns[e.ColumnIndex].Name;
            if (col != "att" && col != "def" && col != "spi" && col != "hp" && col != "mp"
                && col != "lvl" && col != "exp" && col != "camp") return;
            object v = grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
            int n;
            if (v == null || !int.TryParse(v.ToString().Trim(), out n)) {
                MessageBox.Show(this, "请输入整数。", "输入有误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetRow(grid.Rows[e.RowIndex], u);
                return;
            }
            sg.SetUnitField(u.Id, col, n);
            SetRow(grid.Rows[e.RowIndex], u);
            string name = sg.CharName(u.Id);
            SetStatus((name.Length > 0 ? name : "#" + u.Id) + " 已修改，点「保存存档」写入。", Color.FromArgb(0, 110, 0));
        }

        // 双击兵种 / 物品单元格弹出选择
        void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e) {
            if (sg == null || e.RowIndex < 0) return;
            SaveUnit u = RowUnit(e.RowIndex);
            if (u == null) return;
            string col = grid.Columns[e.ColumnIndex].Name;

            if (col == "type") {
                // Lists the 40 unit types 0 to 39 as "number name". A current type outside that
                // range, such as 45, opens the dialog with entry 0 selected.
                string[] units = new string[40];
                for (int i = 0; i < 40; i++) units[i] = i + " " + GameFile.UnitNameOf(i);
                int sel = (u.Type >= 0 && u.Type < 40) ? u.Type : 0;
                using (ChoiceDialog dlg = new ChoiceDialog("设置 " + sg.CharName(u.Id) + " 的兵种", units, sel)) {
                    if (dlg.ShowDialog(this) == DialogResult.OK) {
                        // The status line reads u.Type after the row refresh, so it names the type
                        // that is now held on the unit.
                        sg.SetUnitField(u.Id, "type", dlg.SelectedValue);
                        SetRow(grid.Rows[e.RowIndex], u);
                        SetStatus("兵种已改为 " + GameFile.UnitNameOf(u.Type) + "，点「保存存档」写入。", Color.FromArgb(0, 110, 0));
                    }
                }
            } else if (col == "items") {
                // The item picker needs the item table from sg.Data. Without it the dialog is not
                // opened at all.
                if (sg.Data == null) {
                    MessageBox.Show(this, "同目录没有 BAKDATA.E2，无法列出物品名。",
                        "缺少数据文件", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The dialog receives the full item table and the unit's current slots. On OK its
                // Values are written back through SetUnitItems.
                using (ItemSlotsDialog dlg = new ItemSlotsDialog("设置 " + sg.CharName(u.Id) + " 的随身物品（存档内）",
                    sg.Data.Items, u.Items)) {
                    if (dlg.ShowDialog(this) == DialogResult.OK) {
                        sg.SetUnitItems(u.Id, dlg.Values);
                        SetRow(grid.Rows[e.RowIndex], u);
                        SetStatus("随身物品已修改，点「保存存档」写入。", Color.FromArgb(0, 110, 0));
                    }
                }
            }
        }

        /// <summary>
        /// Text that is not an int puts back the current money and shows a warning. This includes
        /// values too large for an int, such as "99999999999", which are rejected rather than
        /// clamped. A valid number is clamped to 0–65535, so "70000" becomes 65535 and "-5" becomes
        /// 0.
        /// </summary>
        void ApplyMoney() {
            if (sg == null) return;
            int n;
            if (!int.TryParse(txtMoney.Text.Trim(), out n)) {
                txtMoney.Text = sg.Money.ToString();
                MessageBox.Show(this, "金钱要填 0 ~ 65535 的整数。", "输入有误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (n < 0) n = 0;
            if (n > 65535) n = 65535;
            sg.Money = n;
            txtMoney.Text = sg.Money.ToString();
            SetStatus("金钱已设为 " + sg.Money + "，点「保存存档」写入。", Color.FromArgb(0, 110, 0));
        }

        /// <summary>
        /// Works like ApplyMoney but clamps to 0–255, then refreshes the title so the heart count
        /// matches the new value.
        /// </summary>
        void ApplyHeart() {
            if (sg == null) return;
            int n;
            if (!int.TryParse(txtHeart.Text.Trim(), out n)) {
                txtHeart.Text = sg.Heart.ToString();
                MessageBox.Show(this, "红心要填 0 ~ 255 的整数（正常范围 0 ~ 100）。", "输入有误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (n < 0) n = 0;
            if (n > 255) n = 255;
            sg.Heart = n;
            txtHeart.Text = sg.Heart.ToString();
            UpdateHeartInfo();
            SetStatus("红心已设为 " + sg.Heart + "，点「保存存档」写入。", Color.FromArgb(0, 110, 0));
        }

        /// <summary>
        /// Twenty points count as one heart: 100 shows 5.0 and 50 shows 2.5. Zero and values of 100
        /// or more each add a note. The heart box is left alone while it has focus, so the text
        /// being typed is not overwritten.
        /// </summary>
        void UpdateHeartInfo() {
            if (sg == null || lblTitle == null) return;
            int h = sg.Heart;
            double hearts = h / 20.0;
            string note = "红心 " + h + " ≈ " + hearts.ToString("0.0") + " 颗";
            if (h == 0) note += "（0 颗：五丈原会进史实结局）";
            else if (h >= 100) note += "（满心）";
            if (txtHeart != null && !txtHeart.Focused) txtHeart.Text = h.ToString();
            // The title is rebuilt without the missing-data note that LoadSave adds.
            string title = sg.Title;
            lblTitle.Text = "存档标题：" + (title.Length > 0 ? title : "（无）")
                + "\u3000｜\u3000金钱 " + sg.Money + "\u3000｜\u3000" + note;
        }

        /// <summary>
        /// With nothing loaded it asks the user to open a file, and with no changes it only updates
        /// the status line. Otherwise it asks for confirmation, then calls sg.Save, which returns
        /// the backup path shown to the user. A write failure shows an error box and leaves the
        /// status line unchanged.
        /// </summary>
        void SaveNow() {
            if (sg == null) {
                MessageBox.Show(this, "先点「选择存档…」打开一个 SAVE0x.E2S。", "还没打开存档",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!sg.IsModified()) {
                SetStatus("没有改动，不需要保存。", Color.FromArgb(110, 110, 110));
                return;
            }
            string msg = "将写入：\n" + sg.Path + "\n\n金钱 " + sg.Money + "\u3000红心 " + sg.Heart
                + "\n\n会先自动备份一份 .bak。写之前请确认游戏已经关闭（否则退出游戏时可能被覆盖）。\n\n继续吗？";
            if (MessageBox.Show(this, msg, "确认写入存档", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) {
                try {
                    string bak = sg.Save();
                    SetStatus("已保存。备份：" + Path.GetFileName(bak), Color.FromArgb(0, 110, 0));
                    MessageBox.Show(this, "写入成功。\n\n备份文件：\n" + bak + "\n\n进游戏读取这个存档即可看到效果。",
                        "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception e) {
                    MessageBox.Show(this, e.Message, "写入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
