/*
 * Tests MainForm as a user would, reaching its private grids, labels and GameFile through
 * reflection and calling the protected handlers that edits, double-clicks and closing raise.
 * Answer runs each action while a Windows Forms timer fills in and closes whatever dialogs appear,
 * recording their titles. The timer keeps ticking inside a modal dialog's message loop. Open pairs
 * a synthetic exe with an optional BAKDATA.E2 in a fresh folder. Assertions check both the shown
 * cells and the bytes in the GameFile, data file or save behind them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace KongmingEditor
{
    // Drives the window as a user does: typed cells end their edit, double-clicks and buttons open
    // the real dialogs, which a timer answers.
    public class MainFormTests
    {
        /// <summary>
        /// These flags let reflection find private and protected instance members as well as public
        /// ones.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Looks the field up on the runtime type; a wrong name makes GetField return null and the
        /// call throw NullReferenceException.
        /// </summary>
        static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, Any).GetValue(o); }

        /// <summary>
        /// GetMethod by name alone throws AmbiguousMatchException for an overloaded name, and
        /// exceptions from the target arrive wrapped in TargetInvocationException.
        /// </summary>
        static object Call(object o, string method, params object[] args) { return o.GetType().GetMethod(method, Any).Invoke(o, args); }

        /// <summary>Runs act; each dialog it opens gets text in its text box or pick in its list,
        /// then the button with result r is pressed. Returns the dialogs' titles.</summary>
        static List<string> Answer(Action act, DialogResult r = DialogResult.OK, string text = null, int pick = -1)
        {
            // Titles are kept in the order the dialogs appear, so a confirmation followed by a
            // result message gives two entries.
            var seen = new List<string>();
            // This timer ticks on the UI thread even while ShowDialog blocks act, so each tick can
            // answer the open dialog; if act opens none, the list stays empty.
            var t = new Timer { Interval = 30 };
            t.Tick += delegate {
                // Every form but the main window counts as a dialog, and the list is copied so
                // forms closing during the loop do not alter what is walked.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm)).ToArray())
                {
                    seen.Add(f.Text);
                    List<Control> all = All(f).ToList();
                    // The text and pick filters are all-or-nothing, so with the defaults boxes and
                    // lists are left untouched.
                    foreach (TextBox b in all.OfType<TextBox>().Where(b => text != null)) b.Text = text;
                    foreach (ListBox l in all.OfType<ListBox>().Where(l => pick >= 0)) l.SelectedIndex = pick;
                    // Mono's message box buttons are known by their English text, not by DialogResult
                    Button[] bs = all.OfType<Button>().ToArray();
                    (bs.FirstOrDefault(b => b.Text == r.ToString()) ?? bs.First(b => b.DialogResult == r)).PerformClick();
                }
            };
            t.Start();
            // The timer is disposed even when act throws, so it cannot answer dialogs raised by
            // later code.
            try { act(); } finally { t.Dispose(); }
            return seen;
        }

        static IEnumerable<Control> All(Control c)
        {
            // Walks depth-first, yielding each child before its descendants, so nested boxes,
            // lists and buttons are all reached.
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        static MainForm Open(bool data = true, bool equip = true)
        {
            string d = Synth.Dir();
            if (data) Synth.Write(d, "BAKDATA.E2", Synth.Data());
            var f = new MainForm();
            f.LoadPath(Synth.Write(d, "EKD2W95.exe", Synth.Exe(equip)));
            return f;
        }

        static void Type(Control f, string grid, int row, string col, object value)
        {
            DataGridView g = Get<DataGridView>(f, grid);
            // Setting the value and then invoking OnCellEndEdit acts like a finished edit without
            // an editing control. The value may be typed text or an already boxed number.
            g.Rows[row].Cells[col].Value = value;
            Call(g, "OnCellEndEdit", new DataGridViewCellEventArgs(g.Columns[col].Index, row));
        }

        static void DoubleClick(Control f, string grid, int row, string col)
        {
            DataGridView g = Get<DataGridView>(f, grid);
            Call(g, "OnCellDoubleClick", new DataGridViewCellEventArgs(g.Columns[col].Index, row));
        }

        static object Cell(MainForm f, string grid, int row, string col)
        {
            return Get<DataGridView>(f, grid).Rows[row].Cells[col].Value;
        }

        [Fact]
        public void LoadPath_fills_every_tab_and_keeps_the_file_after_a_failure()
        {
            MainForm f = Open();
            // The counts follow Synth: 40 units, 48 strategies, 12 terrain rows, 512 characters
            // and 225 items. The bonus grid has one column for each of 17 terrains plus two more.
            Assert.Equal(40, Get<DataGridView>(f, "gridUnits").Rows.Count);
            Assert.Equal("测5", Cell(f, "gridUnits", 5, "name"));
            Assert.Equal("测33（成长随测32）", Cell(f, "gridUnits", 33, "name"));
            Assert.Equal(48, Get<DataGridView>(f, "gridMagic").Rows.Count);
            Assert.Equal(12, Get<DataGridView>(f, "gridCost").Rows.Count);
            Assert.Equal(17 + 2, Get<DataGridView>(f, "gridBonus").Columns.Count);
            Assert.Equal(512, Get<DataGridView>(f, "gridChars").Rows.Count);
            Assert.Equal(225, Get<DataGridView>(f, "gridItems").Rows.Count);
            Assert.Contains("兵种名取自 exe", Get<Label>(f, "lblStatus").Text);

            // A failed load shows one error dialog and the message in the status line, and the
            // grids keep the previous file.
            Assert.Equal(new[] { "读取失败" }, Answer(() => f.LoadPath(Synth.Write(Synth.Dir(), "x.exe", new byte[10]))));
            Assert.Contains("缺少 MZ 头", Get<Label>(f, "lblStatus").Text);
            Assert.Equal("测5", Cell(f, "gridUnits", 5, "name"));

            f = Open(data: false);
            Assert.Equal(0, Get<DataGridView>(f, "gridChars").Rows.Count);
            Assert.Contains("没找到 BAKDATA.E2", Get<Label>(f, "lblChars").Text);
        }

        [Fact]
        public void Typed_cells_go_through_the_setters_and_a_refusal_puts_the_cell_back()
        {
            MainForm f = Open();
            GameFile gf = Get<GameFile>(f, "gf");
            Type(f, "gridUnits", 3, "atk", "42");
            // Spaces around a number are accepted, and the 200 lands in the agility byte.
            Type(f, "gridUnits", 4, "agi", " 200 ");
            Type(f, "gridMagic", 2, "cost", "9");
            Type(f, "gridMagic", 2, "range", "2");
            // Column u5 is unit 5 and the row is the strategy, giving UnitMagic + 2 * 40 + 5.
            Type(f, "gridMagic", 2, "u5", "4");
            Type(f, "gridCost", 1, "t3", "255");
            Type(f, "gridBonus", 1, "t16", "120");
            Type(f, "gridChars", 7, "att", "99");
            Type(f, "gridItems", 3, "price", "250");
            Assert.Equal(42, gf.Raw[Synth.Atk + 3]);
            Assert.Equal(200, gf.Raw[Synth.Agi + 4]);
            Assert.Equal(new byte[] { 9, 2, 4 }, new[] { gf.Raw[Synth.MagicCost + 2], gf.Raw[Synth.MagicRange + 2], gf.Raw[Synth.UnitMagic + 2 * 40 + 5] });
            // After the edit the range cell shows RangeText's wording, not the typed digit.
            Assert.Equal(GameFile.RangeText(2), Cell(f, "gridMagic", 2, "range"));
            Assert.Equal(255, gf.GetTerrainCost(1, 3));
            Assert.Equal(120, gf.GetTerrainBonus(1, 16));
            Assert.Equal(99, gf.Data.Chars[7].Att);
            Assert.Equal(250, gf.Data.Items[3].Price);
            Assert.Contains("改为 250", Get<Label>(f, "lblStatus").Text);

            byte[] before = (byte[])gf.Raw.Clone();
            // Each bad input opens one error dialog and puts the cell back. The cases are
            // non-numeric text, unit 35 with no growth column, 256 over a byte, and 70000 over the
            // 16-bit hp, whose cell returns to its starting 300.
            Assert.Equal(new[] { "输入有误" }, Answer(() => Type(f, "gridUnits", 3, "atk", "abc")));
            Assert.Equal(new[] { "输入有误" }, Answer(() => Type(f, "gridUnits", 35, "atk", "50")));
            Assert.Equal(new[] { "输入有误" }, Answer(() => Type(f, "gridCost", 1, "t3", "256")));
            Assert.Equal(new[] { "输入有误" }, Answer(() => Type(f, "gridChars", 7, "hp", "70000")));
            Assert.Equal(before, gf.Raw);
            Assert.Equal(42, Cell(f, "gridUnits", 3, "atk"));
            Assert.Equal(gf.Units[35].Atk, Cell(f, "gridUnits", 35, "atk"));
            Assert.Equal(300, Cell(f, "gridChars", 7, "hp"));
        }

        [Fact]
        public void Double_clicks_and_buttons_edit_through_their_dialogs()
        {
            MainForm f = Open();
            GameFile gf = Get<GameFile>(f, "gf");
            // Renaming unit 32 updates what depends on it: unit 33's inherited-name label and the
            // u32 header in the strategy grid.
            Assert.Equal(new[] { "兵种改名" }, Answer(() => DoubleClick(f, "gridUnits", 32, "name"), text: "新兵"));
            Assert.Equal("测33（成长随新兵）", Cell(f, "gridUnits", 33, "name"));
            Assert.Equal("新兵", Get<DataGridView>(f, "gridMagic").Columns["u32"].HeaderText);
            Answer(() => DoubleClick(f, "gridUnits", 5, "range"), pick: 2);
            Assert.Equal(2, gf.Raw[Synth.AttRange + 5]);
            Assert.Equal(GameFile.AttRangeShort[2], Cell(f, "gridUnits", 5, "range"));
            Answer(() => DoubleClick(f, "gridUnits", 1, "weapon"));
            Answer(() => Call(f, "UnlockAll"));
            Assert.Equal(gf.WeaponText(gf.Units[1]), Cell(f, "gridUnits", 1, "weapon"));
            Assert.True(gf.Units[1].Weapons.All(w => w));

            // The all-units form reaches the last row's u39 cell. The per-unit form picks unit 6
            // from the list and sets only that unit, so unit 7 keeps 3.
            Answer(() => Call(f, "LearnAll", true), text: "3");
            Assert.Equal(3, Cell(f, "gridMagic", 47, "u39"));
            Answer(() => Call(f, "LearnAll", false), pick: 6, text: "0");
            Assert.Equal(0, gf.UnitMagic[6, 10]);
            Assert.Equal(3, gf.UnitMagic[7, 10]);

            Answer(() => DoubleClick(f, "gridChars", 7, "type"), pick: 3);
            Assert.Equal("3 " + GameFile.UnitNameOf(3), Cell(f, "gridChars", 7, "type"));
            Answer(() => DoubleClick(f, "gridChars", 7, "name"), text: "新将");
            Answer(() => DoubleClick(f, "gridItems", 7, "type"), pick: 42);
            Answer(() => DoubleClick(f, "gridItems", 7, "name"), text: "新物");
            Answer(() => DoubleClick(f, "gridChars", 7, "items"));
            // Character 7's first item is 7 % 225 = 7, the item just renamed, so its items cell
            // shows the new name.
            Assert.Equal("新物", Cell(f, "gridChars", 7, "items"));
            Assert.Equal(new object[] { "新将", 42, "新物" }, new object[] { gf.Data.Chars[7].Name, gf.Data.Items[7].Type, Cell(f, "gridItems", 7, "name") });

            f = Open(equip: false);
            // Without the equipment table, both the armor dialog and UnlockAll show only a notice.
            Assert.Equal(new[] { "没有装备表" }, Answer(() => DoubleClick(f, "gridUnits", 1, "armor")));
            Assert.Equal(new[] { "没有装备表" }, Answer(() => Call(f, "UnlockAll")));
        }

        [Fact]
        public void Save_reset_and_closing_with_unsaved_edits()
        {
            MainForm f = Open();
            GameFile gf = Get<GameFile>(f, "gf");
            Type(f, "gridUnits", 3, "atk", "42");
            Type(f, "gridChars", 7, "att", "99");
            // Saving asks first and then reports completion, leaving one backup for the exe and
            // one for the data file.
            Assert.Equal(new[] { "确认保存", "完成" }, Answer(() => Call(f, "SaveNow")));
            Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(gf.FilePath), "*.bak").Length);
            f.LoadPath(gf.FilePath);
            Assert.Equal(42, Cell(f, "gridUnits", 3, "atk"));
            Assert.Equal(99, Cell(f, "gridChars", 7, "att"));
            // A second save with nothing changed only reports that in the status line.
            Answer(() => Call(f, "SaveNow"));
            Assert.Contains("没有改动", Get<Label>(f, "lblStatus").Text);

            // The GameFile is read again after the reload so the assertions check the one the form
            // now edits.
            gf = Get<GameFile>(f, "gf");
            Type(f, "gridUnits", 3, "atk", "43");
            Type(f, "gridItems", 1, "value", "7");
            // ResetAll reverts both files to their saved bytes: atk to the saved 42 and item 1's
            // value to its starting 1.
            Call(f, "ResetAll");
            Assert.Equal(42, Cell(f, "gridUnits", 3, "atk"));
            Assert.Equal(1, Cell(f, "gridItems", 1, "value"));
            Assert.False(gf.IsModified() || gf.Data.IsModified());

            Type(f, "gridUnits", 3, "atk", "44");
            var e = new FormClosingEventArgs(CloseReason.UserClosing, false);
            // Cancel on the unsaved-changes prompt keeps the window open, and Yes saves before
            // closing, so the file then holds 44.
            Assert.Equal(new[] { "还没保存" }, Answer(() => Call(f, "OnFormClosing", e), DialogResult.Cancel));
            Assert.True(e.Cancel);
            e = new FormClosingEventArgs(CloseReason.UserClosing, false);
            Answer(() => Call(f, "OnFormClosing", e), DialogResult.Yes);
            Assert.False(e.Cancel);
            Assert.Equal(44, File.ReadAllBytes(gf.FilePath)[Synth.Atk + 3]);
        }

        [Fact]
        public void An_E2S_path_opens_in_the_save_tab()
        {
            string d = Synth.Dir();
            Synth.Write(d, "BAKDATA.E2", Synth.Data());
            var f = new MainForm();
            f.LoadPath(Synth.Write(d, "SAVE01.e2s", Synth.Save()));
            Assert.Equal("存档", Get<TabControl>(f, "tabs").SelectedTab.Text);
            SavePanel p = Get<SavePanel>(f, "savePanel");
            Assert.Equal(512, Get<DataGridView>(p, "grid").Rows.Count);
            Assert.False(p.HasUnsavedSave());

            // Money is set directly on the panel's private SaveGame, and the typed att is a boxed
            // int rather than text.
            Get<SaveGame>(p, "sg").Money = 2000;
            Type(p, "grid", 9, "att", 77);
            Answer(() => DoubleClick(p, "grid", 9, "type"), pick: 5);
            var e = new FormClosingEventArgs(CloseReason.UserClosing, false);
            Assert.Equal(new[] { "还没保存" }, Answer(() => Call(f, "OnFormClosing", e), DialogResult.Yes));
            // 2000 is stored little-endian, so its low byte sits at OFF_MONEY. Only the save was
            // edited, so exactly one backup exists.
            Assert.Equal(2000 & 0xFF, File.ReadAllBytes(Path.Combine(d, "SAVE01.e2s"))[SaveGame.OFF_MONEY]);
            Assert.Single(Directory.GetFiles(d, "*.bak"));
            SaveUnit u = SaveGame.Load(Path.Combine(d, "SAVE01.e2s")).Units[9];
            Assert.Equal(new[] { 77, 5 }, new[] { u.Att, u.Type });
        }
    }
}
