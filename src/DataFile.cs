/*
 * Loads a fixed-layout binary data file into one byte array, parses its officer and item records
 * into objects, and routes every edit to both the bytes and the matching object. Load checks the
 * length, ReadAll parses the records and Snapshot keeps a copy of the bytes. Setters check ranges
 * and then patch Raw at the record offset. IsModified compares Raw with Snapshot, Save backs up
 * the file and writes all of Raw back, and ResetAll copies Snapshot back and parses again. Two
 * modal forms collect a text value or fifteen item ids, and 0xFF marks an empty slot.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace KongmingEditor
{
    // ---------------------------------------------------------
    // 孔明传 武将&物品编辑器
    // 读写游戏目录下的 BAKDATA.E2 中的武将数据（512 个武将）与
    // 物品数据（225 件物品）。
    // ---------------------------------------------------------

    class Charactor
    {
        public int Id;
        public string Name = "";
        public int Flag0;
        public int Att, Def, Spi;
        public int Hp, Mp;
        public int Flag7;
        public int UnitType;
        public int Flag9;
        public int Flag10;
        /// <summary>
        /// Each element holds one raw slot byte, an item id. Any value of ITEM_COUNT or more, such
        /// as 0xFF, is treated as an empty slot.
        /// </summary>
        public int[] Items = new int[DataFile.ITEM_SLOTS];

        public int ItemCount
        {
            get
            {
                // Counts only slots whose id is below 225. For slots [3, 255, 255, …] the result
                // is 1.
                int c = 0;
                for (int i = 0; i < Items.Length; i++)
                    if (Items[i] < DataFile.ITEM_COUNT) c++;
                return c;
            }
        }
    }

    class Item
    {
        public int Id;
        public string Name = "";
        public int Type;
        public int Price;
        public int Value;
        public int Msg;
    }

    class DataFile
    {
        // 文件布局常量
        public const int ITEM_POS = 2304;
        /// <summary>
        /// Item records run from 2304 for 225 × 16 = 3600 bytes, ending before 5904. Each record
        /// has a name of up to 10 bytes at offset 0, and type, price, value and msg at offsets 12
        /// to 15.
        /// </summary>
        public const int ITEM_COUNT = 225;
        public const int ITEM_STRIDE = 16;
        public const int ITEM_NAME_LEN = 10;
        /// <summary>
        /// Name entries are 17 bytes apart, and only the first 12 bytes are read as a name. 6384 +
        /// 512 × 17 = 15088 = CHAR_POS, so the officer records follow the name table directly.
        /// </summary>
        public const int NAME_POS = 6384;
        public const int CHAR_COUNT = 512;
        public const int NAME_STRIDE = 17;
        public const int NAME_LEN = 12;
        /// <summary>
        /// Each 26-byte officer record holds a flag at byte 0, the three stats at bytes 1 to 3, HP
        /// at bytes 4 and 5, MP at byte 6, flags at 7, 9 and 10, the unit type at 8, and fifteen
        /// slots at bytes 11 to 25.
        /// </summary>
        public const int CHAR_POS = 15088;
        public const int CHAR_STRIDE = 26;
        public const int ITEM_SLOTS = 15;

        public byte[] Raw;              // 整个文件原始字节，保存时原样写回
        public byte[] Snapshot;         // 读档时的快照，用于还原和"是否改过"判定
        /// <summary>
        /// ReadAll replaces these arrays with new objects. After ResetAll, any Charactor or Item
        /// reference taken earlier no longer follows Raw.
        /// </summary>
        public Charactor[] Chars = new Charactor[CHAR_COUNT];
        public Item[] Items = new Item[ITEM_COUNT];

        public string Path = "";

        // 物品类型名字（编辑器固有显示）
        public static readonly string[] ItemTypeNames = new string[]
        {
            "剑类1","剑类2","剑类3","枪类1","枪类2","枪类3","弓类1","弓类2",
            "弓类3","炮类1","炮类2","炮类3","扇类1","扇类2","扇类3","虎类1",
            "虎类2","爪类1","爪类2","乐器","货车","铠甲","盾牌","战马","车轮",
            "火类计策书","石类计策书","谍报计策书","威压计策书","挑拨计策书","伪兵计策书","流言计策书","牵制止步书","回血类道具",
            "回策略道具","恢复状态类","鼓舞计策书","强阵计策书","特殊计策书","兵种升级类","属性提升类","经验提升类","每回合回血"
        };

        /// <summary>
        /// Returns the id together with its name for 0 to 42, for example "0 剑类1", and only the
        /// number otherwise, for example "50". The 43 names match the 0 to 42 range checked in
        /// SetItemField.
        /// </summary>
        public static string TypeText(int t)
        {
            if (t >= 0 && t < ItemTypeNames.Length) return t + " " + ItemTypeNames[t];
            return t.ToString();
        }

        private static readonly Encoding gbk;
        static DataFile()
        {
            // Code page 936 is GBK. If it cannot be obtained, the system default encoding is used
            // instead.
            try { gbk = Encoding.GetEncoding(936); } catch { gbk = Encoding.Default; }
        }

        public static DataFile Load(string path)
        {
            var d = new DataFile();
            d.Path = path;
            d.Raw = File.ReadAllBytes(path);
            // The officer section ends last, at 15088 + 512 × 26 = 28400 bytes, so this one check
            // covers all three sections. Any bytes after 28400 stay in Raw and are written back
            // unchanged.
            if (d.Raw.Length < CHAR_POS + CHAR_COUNT * CHAR_STRIDE)
                throw new Exception("BAKDATA.E2 长度不符（" + d.Raw.Length + " 字节），可能不是孔明传的数据文件。");

            d.ReadAll();
            // The Snapshot is taken after parsing and before any edit, so it holds the file
            // exactly as it was read.
            d.Snapshot = (byte[])d.Raw.Clone();
            return d;
        }

        private void ReadAll()
        {
            for (int i = 0; i < CHAR_COUNT; i++)
            {
                var c = new Charactor();
                c.Id = i;
                // The name comes from the separate name table, while the stats come from the
                // record computed on the next line.
                c.Name = ReadStr(NAME_POS + i * NAME_STRIDE, NAME_LEN);
                int p = CHAR_POS + i * CHAR_STRIDE;
                c.Flag0 = Raw[p + 0];
                c.Att = Raw[p + 1]; c.Def = Raw[p + 2]; c.Spi = Raw[p + 3];
                // HP is stored low byte first. Bytes 0x2C and 0x01 give 0x012C, which is 300.
                c.Hp = Raw[p + 4] | (Raw[p + 5] << 8);
                c.Mp = Raw[p + 6];
                c.Flag7 = Raw[p + 7];
                c.UnitType = Raw[p + 8];
                c.Flag9 = Raw[p + 9];
                c.Flag10 = Raw[p + 10];
                for (int k = 0; k < ITEM_SLOTS; k++) c.Items[k] = Raw[p + 11 + k];
                Chars[i] = c;
            }

            for (int i = 0; i < ITEM_COUNT; i++)
            {
                var it = new Item();
                it.Id = i;
                int p = ITEM_POS + i * ITEM_STRIDE;
                it.Name = ReadStr(p, ITEM_NAME_LEN);
                // Bytes 10 and 11 of an item record are neither read nor written here, so their
                // values survive a save.
                it.Type = Raw[p + 12];
                it.Price = Raw[p + 13];
                it.Value = Raw[p + 14];
                it.Msg = Raw[p + 15];
                Items[i] = it;
            }
        }

        /// <summary>
        /// Reads up to len bytes, stopping at the first zero. If no zero appears within len, all
        /// len bytes are decoded. A zero first byte gives "", and surrounding spaces are trimmed.
        /// </summary>
        private string ReadStr(int off, int len)
        {
            // 以 0 结尾的定长字符串
            int n = 0;
            while (n < len && Raw[off + n] != 0) n++;
            if (n == 0) return "";
            return gbk.GetString(Raw, off, n).Trim();
        }

        private void WriteStr(int off, int len, string s)
        {
            // 把字符串写成定长、0 结尾的形式（不足的后面补 0）。写入前先把旧数据清零，再把新字符串写进去
            for (int i = 0; i < len; i++) Raw[off + i] = 0;
            // The field is already zero-filled, so a null or empty name leaves it blank.
            if (String.IsNullOrEmpty(s)) return;
            // 注意：不要简单地 SubString(0, len-1)，否则会把一个双字节汉字从中间切断，
            // 导致读出来是乱码。这里逐个按字符取，超长则停。
            var bytes = new List<byte>();
            string t = s.Trim();
            // Adds whole characters while the total stays at len − 1 or less, which always leaves
            // at least one zero terminator. With len 12, six two-byte GBK characters would need 12
            // bytes, so only five (10 bytes) are kept.
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                byte[] b = gbk.GetBytes(ch.ToString());
                if (bytes.Count + b.Length > len - 1) break;
                for (int j = 0; j < b.Length; j++) bytes.Add(b[j]);
            }
            for (int i = 0; i < bytes.Count; i++) Raw[off + i] = bytes[i];
        }

        // ------------------------------ 编辑 ------------------------------

        public void SetCharName(int id, string name)
        {
            // Chars[id].Name keeps the whole trimmed string even when WriteStr stored fewer
            // characters. Only reading the file again shows the truncated name.
            WriteStr(NAME_POS + id * NAME_STRIDE, NAME_LEN, name);
            Chars[id].Name = name.Trim();
        }

        public void SetCharField(int id, string key, int v)
        {
            // An id outside 0 to 511 throws when Chars is indexed. A bad value or unknown key
            // throws before any byte is written, so Raw stays unchanged.
            var c = Chars[id];
            int p = CHAR_POS + id * CHAR_STRIDE;
            switch (key)
            {
                case "att":
                    if (v < 0 || v > 255) throw new Exception("武力应在 0~255 之间");
                    Raw[p + 1] = (byte)v; c.Att = v; break;
                case "def":
                    if (v < 0 || v > 255) throw new Exception("统御应在 0~255 之间");
                    Raw[p + 2] = (byte)v; c.Def = v; break;
                case "spi":
                    if (v < 0 || v > 255) throw new Exception("智力应在 0~255 之间");
                    Raw[p + 3] = (byte)v; c.Spi = v; break;
                case "hp":
                    if (v < 0 || v > 65535) throw new Exception("生命应在 0~65535 之间");
                    // Split low byte first, the reverse of ReadAll. 300 becomes 0x2C at p+4 and
                    // 0x01 at p+5.
                    Raw[p + 4] = (byte)(v & 0xFF); Raw[p + 5] = (byte)((v >> 8) & 0xFF); c.Hp = v; break;
                case "mp":
                    if (v < 0 || v > 255) throw new Exception("策略值应在 0~255 之间");
                    Raw[p + 6] = (byte)v; c.Mp = v; break;
                default:
                    throw new Exception("未知字段 " + key);
            }
        }

        public void SetCharUnit(int id, int unitType)
        {
            // Byte 8 of the record holds the unit type, and only 0 to 39 is accepted.
            if (unitType < 0 || unitType > 39) throw new Exception("兵种编号应在 0~39 之间");
            Raw[CHAR_POS + id * CHAR_STRIDE + 8] = (byte)unitType;
            Chars[id].UnitType = unitType;
        }

        public void SetCharItem(int id, int slot, int itemId)
        {
            if (slot < 0 || slot >= ITEM_SLOTS) throw new Exception("物品槽编号不对");
            // Any id outside 0 to 224 is stored as 0xFF, the empty marker. For example, -1 or 225
            // becomes 255, which ItemCount and ItemsText then skip.
            if (itemId < 0 || itemId >= ITEM_COUNT) itemId = 0xFF;   // 空位
            int p = CHAR_POS + id * CHAR_STRIDE;
            Raw[p + 11 + slot] = (byte)itemId;
            Chars[id].Items[slot] = itemId;
        }

        public void SetItemName(int id, string name)
        {
            // The name field is 10 bytes, so WriteStr keeps at most 9 bytes of text.
            WriteStr(ITEM_POS + id * ITEM_STRIDE, ITEM_NAME_LEN, name);
            Items[id].Name = name.Trim();
        }

        public void SetItemField(int id, string key, int v)
        {
            // Only type, price and value can be edited. Msg at byte 15 stays as read.
            var it = Items[id];
            int p = ITEM_POS + id * ITEM_STRIDE;
            switch (key)
            {
                case "type":
                    if (v < 0 || v > 42) throw new Exception("物品类型应在 0~42 之间");
                    Raw[p + 12] = (byte)v; it.Type = v; break;
                case "price":
                    if (v < 0 || v > 255) throw new Exception("价格应在 0~255 之间");
                    Raw[p + 13] = (byte)v; it.Price = v; break;
                case "value":
                    if (v < 0 || v > 255) throw new Exception("效果值应在 0~255 之间");
                    Raw[p + 14] = (byte)v; it.Value = v; break;
                default:
                    throw new Exception("未知字段 " + key);
            }
        }

        // ------------------------------ 保存 ------------------------------

        public bool IsModified()
        {
            // Compares bytes rather than tracking edits. A value changed and then set back counts
            // as unmodified.
            if (Snapshot == null || Snapshot.Length != Raw.Length) return true;
            for (int i = 0; i < Raw.Length; i++)
                if (Raw[i] != Snapshot[i]) return true;
            return false;
        }

        public string Save()
        {
            // 先自动备份
            string bak = Path + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak";
            File.Copy(Path, bak, true);
            // 清除只读属性后覆盖写入
            FileAttributes attr = File.GetAttributes(Path);
            // Attributes are cleared so a read-only file can be overwritten, and the original
            // attributes are put back after the write.
            File.SetAttributes(Path, FileAttributes.Normal);
            File.WriteAllBytes(Path, Raw);
            File.SetAttributes(Path, attr);
            // Refreshing the Snapshot makes IsModified false and makes ResetAll return to the
            // saved state instead of the loaded one.
            Snapshot = (byte[])Raw.Clone();
            return bak;
        }

        public void ResetAll()
        {
            // Raw never changes length, so copying Raw.Length bytes restores everything since the
            // last Load or Save. ReadAll then rebuilds all objects from those bytes.
            Array.Copy(Snapshot, Raw, Raw.Length);
            ReadAll();
        }

        public string ItemText(int itemId)
        {
            // The 0xFF empty marker falls in this range check and gives "". A blank name falls
            // back to "物品#" plus the id.
            if (itemId < 0 || itemId >= ITEM_COUNT) return "";
            if (Items[itemId].Name.Length > 0) return Items[itemId].Name;
            return "物品#" + itemId;
        }

        public string ItemsText(Charactor c)
        {
            var list = new List<string>();
            for (int i = 0; i < ITEM_SLOTS; i++)
            {
                int id = c.Items[i];
                // Empty slots are skipped. A character with no items shows "—", and the rest are
                // joined with "、".
                if (id >= ITEM_COUNT) continue;
                list.Add(ItemText(id));
            }
            return list.Count == 0 ? "—" : String.Join("、", list.ToArray());
        }
    }

    // -----------------------------------------------------------
    // 简易弹窗
    // -----------------------------------------------------------
    class PromptDialog : Form
    {
        private TextBox box;
        /// <summary>
        /// Reads the text box directly, so it holds whatever the user typed when the form closed.
        /// </summary>
        public string Value { get { return box.Text; } }

        public PromptDialog(string title, string label, string value, int maxLen)
        {
            Text = title;
            Width = 380;
            Height = 180;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Microsoft YaHei UI", 9);

            var l = new Label { Text = label, AutoSize = true, Left = 16, Top = 16 };
            Controls.Add(l);

            box = new TextBox();
            box.Left = 16; box.Top = 42; box.Width = 330;
            box.Text = value;
            // MaxLength counts characters, not GBK bytes, so the byte limit is still enforced
            // later in WriteStr.
            box.MaxLength = maxLen;
            Controls.Add(box);

            var panel = new Panel { Dock = DockStyle.Bottom, Height = 54 };
            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 88, Height = 30, Left = 96, Top = 10 };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 88, Height = 30, Left = 200, Top = 10 };
            panel.Controls.Add(ok);
            panel.Controls.Add(cancel);
            Controls.Add(panel);
            panel.BringToFront();

            // Enter acts as the OK button and Esc as Cancel. Each button's DialogResult closes the
            // modal form with that result.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }

    // -----------------------------------------------------------
    // 选 15 件物品的弹窗
    // -----------------------------------------------------------
    class ItemSlotsDialog : Form
    {
        /// <summary>
        /// Starts as a copy of current, so the caller's array is never changed. It is overwritten
        /// only by the OK click handler, so after Cancel it still equals the input.
        /// </summary>
        public int[] Values;
        private ComboBox[] boxes = new ComboBox[DataFile.ITEM_SLOTS];

        public ItemSlotsDialog(string title, Item[] items, int[] current)
        {
            Text = title;
            Width = 360;
            Height = 620;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Microsoft YaHei UI", 9);

            Values = (int[])current.Clone();

            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            for (int i = 0; i < DataFile.ITEM_SLOTS; i++)
            {
                var l = new Label { Text = "槽 " + (i + 1), AutoSize = true, Left = 12, Top = 14 + i * 32 };
                panel.Controls.Add(l);

                // Index 0 is the empty entry and item j sits at index j + 1.
                var box = new ComboBox { Left = 60, Top = 9 + i * 32, Width = 270, DropDownStyle = ComboBoxStyle.DropDownList, Tag = i };
                box.Items.Add("（空）");
                for (int j = 0; j < items.Length; j++)
                {
                    string nm = items[j].Name.Length > 0 ? items[j].Name : "物品#" + j;
                    box.Items.Add(j + " " + nm);
                }
                int cur = current[i];
                // A slot value of 255 selects index 0. An id of 7 selects index 8.
                box.SelectedIndex = (cur >= 0 && cur < items.Length) ? cur + 1 : 0;
                boxes[i] = box;
                panel.Controls.Add(box);
            }

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 54 };
            var ok = new Button();
            ok.Text = "确定"; ok.DialogResult = DialogResult.OK; ok.Width = 96; ok.Height = 30; ok.Left = 80; ok.Top = 10;
            // Also runs when Enter triggers AcceptButton, and the form closes only after it
            // returns. Index 0 maps back to 0xFF and index k to item k − 1.
            ok.Click += (s, e) =>
            {
                for (int i = 0; i < DataFile.ITEM_SLOTS; i++)
                    Values[i] = boxes[i].SelectedIndex <= 0 ? 0xFF : boxes[i].SelectedIndex - 1;
            };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 96, Height = 30, Left = 184, Top = 10 };
            bottom.Controls.Add(ok);
            bottom.Controls.Add(cancel);
            Controls.Add(panel);
            Controls.Add(bottom);
            bottom.BringToFront();

            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
