/*
 * Opens a save file, parses its 512 unit records into SaveUnit objects, and exposes the title,
 * money and morale as properties that read and write Raw directly. Load also tries to read
 * BAKDATA.E2 from the same folder, and Data is used only to show officer and item names. Unlike
 * the DataFile setters, the edit methods here clamp values into range and ignore bad ids or keys
 * instead of throwing. IsModified compares Raw with the Snapshot taken at load or save, and Save
 * backs up the file and writes Raw back whole.
 */
using System;
using System.IO;
using System.Text;

namespace KongmingEditor
{
    // -------------------------- 存档里的武将部队 --------------------------

    class SaveUnit
    {
        public int Id;
        public int Camp;        // 阵营
        public int Att;         // 武力
        public int Def;         // 统御
        public int Spi;         // 智力
        public int Hp;          // 生命
        public int Mp;          // 策略
        /// <summary>
        /// Flag7 is read but has no setter, so byte 7 keeps its stored value.
        /// </summary>
        public int Flag7;
        public int Type;        // 兵种编号
        public int Lvl;         // 等级
        public int Exp;         // 经验
        public int[] Items = new int[SaveGame.SLOTS];
    }

    // -------------------------- 存档文件（.E2S） --------------------------

    class SaveGame
    {
        /// <summary>
        /// Unit records use the same byte positions as the DataFile officer records, but bytes 0, 9
        /// and 10 hold camp, level and experience here.
        /// </summary>
        public const int HEADER = 6739;        // 武将部队段起始
        public const int STRIDE = 26;          // 每条 26 字节
        public const int COUNT = 512;
        public const int SLOTS = 15;
        /// <summary>
        /// 6739 + 512 × 26 = 20051, so a file of this length holds exactly the full unit section.
        /// </summary>
        public const int SIZE = 20051;         // 完整存档的最小长度
        public const int OFF_MONEY = 2070;
        public const int OFF_HEART = 2072;
        /// <summary>
        /// The title spans bytes 2038 to 2069 and ends where the money field begins at 2070.
        /// </summary>
        public const int OFF_TITLE = 2038;
        public const int LEN_TITLE = 32;

        public byte[] Raw;
        public byte[] Snapshot;   // 读档时的快照，用于"是否改过"判定
        public DataFile Data;     // 同目录下的 BAKDATA.E2，用来显示名字
        public string Path = "";
        public SaveUnit[] Units = new SaveUnit[COUNT];

        private static Encoding gbk;
        static SaveGame()
        {
            try { gbk = Encoding.GetEncoding(936); } catch { gbk = Encoding.Default; }
        }

        public string Title
        {
            get
            {
                // Scans from 2038 until a zero byte, a 0x98 byte or the money offset, then decodes
                // that span. A decoding exception gives "".
                int end = OFF_TITLE;
                while (end < OFF_MONEY && Raw[end] != 0 && Raw[end] != 0x98) end++;
                try { return gbk.GetString(Raw, OFF_TITLE, end - OFF_TITLE).Trim(); }
                catch { return ""; }
            }
        }

        public int Money
        {
            // Little-endian two-byte value. Setting 1000 stores 0xE8 and 0x03, and 70000 is
            // clamped to 65535 (0xFF, 0xFF).
            get { return Raw[OFF_MONEY] | (Raw[OFF_MONEY + 1] << 8); }
            set
            {
                int v = Math.Max(0, Math.Min(65535, value));
                Raw[OFF_MONEY] = (byte)(v & 0xFF);
                Raw[OFF_MONEY + 1] = (byte)((v >> 8) & 0xFF);
            }
        }

        public int Heart
        {
            get { return Raw[OFF_HEART]; }
            // Values outside 0 to 255 are clamped rather than rejected. The change counts for
            // IsModified because it lands in Raw.
            set { Raw[OFF_HEART] = (byte)Math.Max(0, Math.Min(255, value)); }
        }

        public static SaveGame Load(string path)
        {
            var g = new SaveGame();
            g.Path = path;
            g.Raw = File.ReadAllBytes(path);
            if (g.Raw.Length < SIZE)
                throw new Exception("这个文件只有 " + g.Raw.Length + " 字节，少于 20051，不是完整的孔明传存档（.E2S）。");

            g.ReadAll();
            g.Snapshot = (byte[])g.Raw.Clone();

            // 同目录下有 BAKDATA.E2 时一并读入，用来显示武将与物品名字
            try
            {
                string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
                string dataPath = System.IO.Path.Combine(dir, "BAKDATA.E2");
                // The upper-case name is tried first, then the lower-case one.
                if (!File.Exists(dataPath)) dataPath = System.IO.Path.Combine(dir, "bakdata.e2");
                if (File.Exists(dataPath)) g.Data = DataFile.Load(dataPath);
            }
            catch
            {
                // Any failure, including a data file that is too short, leaves Data null. Names
                // then fall back to "" or "#" plus the id.
                g.Data = null;
            }
            return g;
        }

        private void ReadAll()
        {
            for (int i = 0; i < COUNT; i++)
            {
                int p = HEADER + i * STRIDE;
                var u = new SaveUnit();
                u.Id = i;
                u.Camp = Raw[p + 0];
                u.Att = Raw[p + 1]; u.Def = Raw[p + 2]; u.Spi = Raw[p + 3];
                u.Hp = Raw[p + 4] | (Raw[p + 5] << 8);
                u.Mp = Raw[p + 6];
                u.Flag7 = Raw[p + 7];
                u.Type = Raw[p + 8];
                u.Lvl = Raw[p + 9];
                u.Exp = Raw[p + 10];
                for (int k = 0; k < SLOTS; k++) u.Items[k] = Raw[p + 11 + k];
                Units[i] = u;
            }
        }

        public string CharName(int id)
        {
            if (Data == null) return "";
            if (id < 0 || id >= Data.Chars.Length) return "";
            return Data.Chars[id].Name;
        }

        // ------------------------------ 编辑 ------------------------------

        public void SetUnitField(int id, string key, int v)
        {
            // An unknown key falls through the switch and changes nothing. Each value is clamped
            // before storing, so att 300 becomes 255 and type 50 becomes 39.
            if (id < 0 || id >= COUNT) return;
            int p = HEADER + id * STRIDE;
            var u = Units[id];
            switch (key)
            {
                case "att":
                    u.Att = Math.Max(0, Math.Min(255, v)); Raw[p + 1] = (byte)u.Att; break;
                case "def":
                    u.Def = Math.Max(0, Math.Min(255, v)); Raw[p + 2] = (byte)u.Def; break;
                case "spi":
                    u.Spi = Math.Max(0, Math.Min(255, v)); Raw[p + 3] = (byte)u.Spi; break;
                case "hp":
                    u.Hp = Math.Max(0, Math.Min(65535, v));
                    Raw[p + 4] = (byte)(u.Hp & 0xFF); Raw[p + 5] = (byte)((u.Hp >> 8) & 0xFF); break;
                case "mp":
                    u.Mp = Math.Max(0, Math.Min(255, v)); Raw[p + 6] = (byte)u.Mp; break;
                case "lvl":
                    u.Lvl = Math.Max(0, Math.Min(255, v)); Raw[p + 9] = (byte)u.Lvl; break;
                case "exp":
                    u.Exp = Math.Max(0, Math.Min(255, v)); Raw[p + 10] = (byte)u.Exp; break;
                case "type":
                    u.Type = Math.Max(0, Math.Min(39, v)); Raw[p + 8] = (byte)u.Type; break;
                case "camp":
                    u.Camp = Math.Max(0, Math.Min(255, v)); Raw[p + 0] = (byte)u.Camp; break;
            }
        }

        public void SetUnitItems(int id, int[] vals)
        {
            // Reads the first 15 entries, so vals must hold at least that many.
            if (id < 0 || id >= COUNT || vals == null) return;
            int p = HEADER + id * STRIDE;
            for (int i = 0; i < SLOTS; i++)
            {
                int v = vals[i];
                // Apart from 0xFF, ids are clamped into 0 to 224, so 300 becomes 224 and -5
                // becomes 0. This differs from DataFile.SetCharItem, which maps out-of-range ids
                // to 0xFF.
                if (v != 0xFF) v = Math.Max(0, Math.Min(224, v));   // 0xFF 为空位
                Units[id].Items[i] = v;
                Raw[p + 11 + i] = (byte)v;
            }
        }

        public string ItemText(int itemId)
        {
            // 0xFF shows as "空" even when no data file is loaded. Without one, other ids show as
            // "#" plus the id.
            if (itemId == 0xFF) return "空";
            if (Data == null) return "#" + itemId;
            if (itemId >= 0 && itemId < Data.Items.Length)
            {
                string nm = Data.Items[itemId].Name;
                return nm.Length > 0 ? nm : "物品#" + itemId;
            }
            return "物品#" + itemId;
        }

        public string ItemsText(SaveUnit u)
        {
            var sb = new StringBuilder();
            int n = 0;
            for (int i = 0; i < SLOTS; i++)
            {
                // Only 0xFF counts as empty here. A unit with no items gives "（无）".
                if (u.Items[i] == 0xFF) continue;
                if (n > 0) sb.Append("、");
                sb.Append(ItemText(u.Items[i]));
                n++;
            }
            return n == 0 ? "（无）" : sb.ToString();
        }

        // ------------------------------ 保存 ------------------------------

        public bool IsModified()
        {
            if (Snapshot == null || Snapshot.Length != Raw.Length) return true;
            for (int i = 0; i < Raw.Length; i++)
                if (Raw[i] != Snapshot[i]) return true;
            return false;
        }

        public string Save()
        {
            // 先自动备份
            string bak = Path + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak";
            // A backup is taken only if the file still exists. The Snapshot is refreshed after the
            // write, so IsModified becomes false.
            if (File.Exists(Path)) File.Copy(Path, bak, true);
            File.WriteAllBytes(Path, Raw);
            Snapshot = (byte[])Raw.Clone();
            return bak;
        }
    }
}
