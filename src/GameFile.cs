/*
 * Loads a 32-bit Windows executable into memory, maps fixed virtual addresses to file offsets
 * through its PE section table, and exposes unit, strategy, equipment, name and terrain tables as
 * edits on that byte array. Load must run its steps in order: parse headers, resolve offsets,
 * validate, take a snapshot, then read names and units, because name parsing needs the section map
 * and each Unit takes its name from the name table. Every setter writes the raw byte and the
 * matching cached field together, so the UI and the bytes stay in step. Changes are detected by
 * comparing against the snapshot, and Save backs up the file on disk before overwriting it. TSV
 * export and import carry the same fields through a tab-separated text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace KongmingEditor
{
    /// <summary>
    /// 读写孔明传 EKD2W95.exe 里的兵种、策略、地形数据。
    /// 各数据表按固定的虚拟地址定位到文件里的字节偏移。
    /// </summary>
    class GameFile
    {
        /// <summary>
        /// Also sizes the per-strategy arrays and the unit×strategy table, which holds 48 rows of
        /// 40 unit bytes each.
        /// </summary>
        public const int MagicCount = 48;               // 策略数量

        public string FilePath = "";
        /// <summary>
        /// The whole file; every edit lands here first and only Save writes it back to disk.
        /// </summary>
        public byte[] Raw;
        /// <summary>
        /// Retaken after each successful Save, so ResetAll returns to the last saved state rather
        /// than to the first load.
        /// </summary>
        public byte[] Snapshot;                        // 读入时的原始副本（还原用）

        /// <summary>
        /// File offsets of one-byte-per-unit tables indexed by unit number; the five growth tables
        /// use only bytes 0..32, while move has 40.
        /// </summary>
        public int OffAtk, OffInt, OffLead, OffHp, OffStrat, OffMove;
        public int OffEquip, OffAttRange, OffAgi;
        public int OffMagicRange, OffMagicCost, OffUnitMagic;
        public int OffUnitNamePtr;                    // 兵种名指针表（u32 VA）
        public int OffTerrainCost;                    // 地形移动消耗表
        public int OffMoveTypeMap, OffTerrainBonus;   // 兵种 -> 移动类型；地形加成表
        public int OffAdaptTypeMap;                   // 兵种 -> 适性类型
        public const int MoveTypeRows = 12;           // 地形表的行数
        /// <summary>
        /// Matches TerrainNames.Length (23), so each cost row has one byte per named terrain.
        /// </summary>
        public const int TerrainCostStride = 23;      // 地形移动消耗表一行的字节数
        public const int TerrainBonusStride = 17;      // 地形加成表一行的字节数
        /// <summary>
        /// Bonus rows cover only the first 17 entries of TerrainNames.
        /// </summary>
        public const int TerrainBonusCols = 17;        // 地形加成表的列数

        public DataFile Data;                          // 同目录的 BAKDATA.E2

        // 兵种名可以直接改（长度受原来的空间限制）
        public string[] UnitNameCur = new string[40];
        public int[] UnitNameOff = new int[40];
        /// <summary>
        /// Measured from the start of this string to the start of the next one in the pointer
        /// table, so it includes the terminator and any padding.
        /// </summary>
        public int[] UnitNameSlot = new int[40];       // 这个名字在文件里占的总字节数（到下一个字符串为止）
        /// <summary>
        /// Derived in ReadUnitNames as slot minus 2, capped at 8 and rounded down to even, so at
        /// least two zero bytes always follow a maximum-length name.
        /// </summary>
        public int[] UnitNameCap = new int[40];        // 最多能写多少字节（再长会挤掉或盖坏下一段字符串）
        public bool NamesFromExe = false;              // 名字表有没有成功从这个 exe 解析出来

        /// <summary>
        /// Returns a character limit, assuming two GBK bytes per character; 0 means the name table
        /// was not parsed and renaming is locked.
        /// </summary>
        public int UnitNameLimit(int unitIndex)
        {
            return NamesFromExe ? UnitNameCap[unitIndex] / 2 : 0;   // 每个汉字 2 字节
        }

        // 改兵种名
        public bool SetUnitName(int unitIndex, string name)
        {
            // Null becomes empty and surrounding spaces are dropped before any checks, so a blank
            // name is rejected by the length test below.
            name = (name ?? "").Trim();
            if (unitIndex < 0 || unitIndex >= 40) throw new Exception("兵种编号超出范围。");
            if (!NamesFromExe)
                throw new Exception("这个 exe 的兵种名表没认出来（可能是别的版本），为避免写坏文件，改名功能已锁。");
            if (name.Length == 0) throw new Exception("兵种名不能为空。");

            byte[] newb = Gbk().GetBytes(name);
            // Round-tripping through GBK catches characters the encoding cannot represent, since
            // those come back altered after decoding.
            if (Gbk().GetString(newb) != name)
                throw new Exception("名字里有 GBK 存不下的字符（生僻字、emoji 等），请换个写法。");

            // The cap is in bytes, so ASCII letters (one byte each) allow a longer string than
            // Chinese characters (two each).
            int cap = UnitNameCap[unitIndex];
            if (newb.Length > cap)
                throw new Exception("「" + name + "」太长：这个兵种最多 " + (cap / 2) + " 个汉字（" + cap + " 字节）。\n"
                                    + "再改长就会挤到后面的数据，游戏会显示乱码。");

            // Checked only after validation, so an identical name is not written again; false
            // tells the caller that nothing changed.
            if (name == UnitNameCur[unitIndex]) return false;    // 没改

            // 清掉原来的 slot，再写新名字
            Array.Clear(Raw, UnitNameOff[unitIndex], UnitNameSlot[unitIndex]);
            Array.Copy(newb, 0, Raw, UnitNameOff[unitIndex], newb.Length);

            UnitNameCur[unitIndex] = name;
            // ActiveNames is static, so this rename also changes what UnitNameOf returns
            // everywhere.
            ActiveNames[unitIndex] = name;
            Units[unitIndex].Name = name;
            // 继承兵种的 InheritName 也要跟着刷新
            for (int g = 33; g < 40; g++)
                Units[g].InheritName = UnitNameCur[InheritSrc[g - 33]];
            return true;
        }
        static Encoding Gbk()
        {
            // Code page 936 is Simplified Chinese GBK, used both to decode names from the file and
            // to encode new ones.
            return Encoding.GetEncoding(936);           // GBK / 简体中文
        }

        // 从指针表里把名字读出来
        void ReadUnitNames()
        {
            // Name i comes from pointer entry 22+i, and entry 23+i, the next string, marks where
            // its slot ends. Any check that fails returns early, leaving the built-in names and
            // NamesFromExe false.
            NamesFromExe = false;
            // 先放内置的默认值：不论解析成功与否都有名字可显示
            for (int i = 0; i < 40; i++) { UnitNameCur[i] = UnitNames[i]; ActiveNames[i] = UnitNames[i]; }
            try
            {
                int[] off = new int[40], slot = new int[40];
                string[] txt = new string[40];
                for (int i = 0; i < 40; i++)
                {
                    // Bounds check for the farther entry read in this pass, so both ToUInt32 calls
                    // stay inside Raw.
                    if (OffUnitNamePtr + (23 + i) * 4 + 4 > Raw.Length) return;
                    uint va  = BitConverter.ToUInt32(Raw, OffUnitNamePtr + (22 + i) * 4);     // 名字字符串
                    uint nva = BitConverter.ToUInt32(Raw, OffUnitNamePtr + (23 + i) * 4);     // 它后面那个字符串 = 这个名字的边界
                    // VaToOff throws for an address outside every section; the catch below then
                    // restores the defaults.
                    int p = VaToOff(va), np = VaToOff(nva);
                    // Requires the next string to lie after this one with more than two bytes
                    // between them, so the cap computed later can reach 2.
                    if (p <= 0 || np <= p + 2 || np > Raw.Length) return;
                    int e = p;
                    while (e < np && Raw[e] != 0) e++;             // 找 \0
                    // A terminator must appear inside the slot; otherwise the bytes run into the
                    // next string and the entry is treated as invalid.
                    if (e >= np) return;
                    string s = Gbk().GetString(Raw, p, e - p);
                    if (s.Length == 0) return;
                    off[i] = p; slot[i] = np - p; txt[i] = s;
                }
                // Offsets, slots and texts are copied only after all 40 entries have parsed, so a
                // failure partway through never mixes parsed and default names.
                Array.Copy(off, UnitNameOff, 40);
                Array.Copy(slot, UnitNameSlot, 40);
                Array.Copy(txt, UnitNameCur, 40);
                Array.Copy(txt, ActiveNames, 40);
                for (int i = 0; i < 40; i++)
                {
                    // Examples: slot 6 gives 4 bytes (2 characters); slot 12 gives 10, capped to 8
                    // (4 characters); slot 5 gives 3, rounded to 2 (1 character).
                    int c = UnitNameSlot[i] - 2; if (c > 8) c = 8; c -= c % 2;
                    if (c < 2) return;
                    UnitNameCap[i] = c;
                }
                NamesFromExe = true;
            }
            catch
            {
                NamesFromExe = false;
                for (int i = 0; i < 40; i++) { UnitNameCur[i] = UnitNames[i]; ActiveNames[i] = UnitNames[i]; }
            }
        }

        // 当前显示用的兵种名；内置默认兵种名
        public static string[] ActiveNames = new string[40];
        /// <summary>
        /// Built-in fallback names for units 0..39; the eight trailing nulls pad the array to 48
        /// entries.
        /// </summary>
        public static readonly string[] UnitNames = {
            "短兵","长兵","近卫兵","弓兵","弩兵","连弩兵","轻骑兵","重骑兵","亲卫队",
            "轻战车","重战车","大战车","小炮车","大炮车","霹雳车","弓骑兵","弩骑兵",
            "连弩骑兵","军师","名军师","大军师","山贼","义贼","武道家","大武道家","虎使",
            "猛虎使","食粮队","物资队","军乐队","南蛮兵","南蛮骑兵","皇帝","都督","藤甲兵",
            "羌族兵","象使","毒蛇使","幻术师","北狄兵",
            null,null,null,null,null,null,null,null };
        /// <summary>
        /// Prefers the current name, falls back to the built-in one, and returns "?" when both are
        /// missing; for example, index 45 gives a null default and so "?".
        /// </summary>
        public static string UnitNameOf(int i)
        {
            if (i >= 0 && i < 40 && ActiveNames[i] != null && ActiveNames[i].Length > 0) return ActiveNames[i];
            return (i >= 0 && i < MagicCount && UnitNames[i] != null) ? UnitNames[i] : "?";
        }
        /// <summary>
        /// Only 0..2 have labels; any other range value, such as 5, is shown as its digits.
        /// </summary>
        public static string RangeText(int r)
        {
            switch (r)
            {
                case 0: return "单体";
                case 1: return "范围";
                case 2: return "大范围";
                default: return r.ToString();
            }
        }
        /// <summary>
        /// The index is the equipment row: weapons use rows 0..20 and the four armors use rows
        /// 21..24.
        /// </summary>
        public static readonly string[] WeaponNames = {
            "剑·低","剑·中","剑·高","枪·低","枪·中","枪·高","弓·低","弓·中","弓·高",
            "炮·低","炮·中","炮·高","扇·低","扇·中","扇·高","虎·低","虎·高","爪·低","爪·高","乐器","货车"
        };
        public static readonly string[] ArmorNames = { "铠甲","盾牌","战马","车轮" };
        /// <summary>
        /// Eight entries, one for each value 0..7 that Validate and SetAttRange accept.
        /// </summary>
        public static readonly string[] AttRangeNames = {
            "0 临近4格（步兵/骑兵）", "1 周围8格（战车系）", "2 周围空1格·4方向（弓兵）",
            "3 周围空1格·全周（弩兵）", "4 周围空2格·全周（炮车）", "5 无法攻击", "6 不能攻击", "7 其他"
        };
        public static readonly string[] AttRangeShort = {
            "0 临近4格", "1 周围8格", "2 空1格·4向", "3 空1格·全周", "4 空2格·全周", "5 无法攻击", "6 不能攻击", "7 其他"
        };

        public static readonly string[] TerrainNames = { "平原","草原","树林","荒地","山脉","城内","桥梁","村庄","鹿砦","兵营","粮仓","宝物库",
            "城池","关隘","民宅","城门","栅栏","河流","悬崖","城墙","石山","火焰","泥石流" };

        public static readonly string[] MagicNames = {
            "焦热","火龙","猛火","大焦热","大火龙","大猛火",
            "落石","山崩","山洪","大落石","大山崩","大山洪",
            "查看","侦察","谍报","压迫","威压","骂声","挑拨","假情报",
            "伪兵","反间","流言","牵制","止步",
            "小补给","中补给","大补给","全补给","援队","援部","援军","援国",
            "进言","献策","施策","觉醒","康复","解放","轻功","奋起","鼓舞",
            "坚固","强阵","对策","回归","升格","封策"
        };

        public int[] MagicRange = new int[MagicCount];
        public int[] MagicCost = new int[MagicCount];
        /// <summary>
        /// Indexed [unit, strategy] here, while the file stores the table strategy-major at
        /// OffUnitMagic + strategy*40 + unit.
        /// </summary>
        public int[,] UnitMagic = new int[40, MagicCount];   // 兵种×策略的学习等级（0 = 不会）
        public Unit[] Units = new Unit[40];

        /// <summary>
        /// True only when all 1000 equipment bytes are 0 or 1; when false, equipment reads as
        /// all-off and every equipment write is skipped.
        /// </summary>
        public bool EquipTableOk = false;

        /// <summary>
        /// Validate throws on data that does not match; the later check rejects the file only when
        /// both the equipment table and the name table failed. A companion data file that cannot be
        /// loaded leaves Data null and does not stop the load.
        /// </summary>
        public static GameFile Load(string path)
        {
            GameFile g = new GameFile();
            g.FilePath = path;
            g.Raw = File.ReadAllBytes(path);
            g.ParsePE();
            g.ResolveOffsets();
            g.Validate();
            g.Snapshot = (byte[])g.Raw.Clone();
            g.ReadUnitNames();            // 兵种名表要用 VaToOff 找，所以得放在 ResolveOffsets 之后
            if (!g.EquipTableOk && !g.NamesFromExe)
                throw new Exception("数据结构校验失败：这里不像孔明传的 EKD2W95.exe（可能选错了文件）。");
            g.ReadUnits();
            // 游戏数据文件（BAKDATA.E2），解析失败不影响主功能
            try
            {
                string e2 = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), "BAKDATA.E2");
                if (File.Exists(e2)) g.Data = DataFile.Load(e2);
            }
            catch { g.Data = null; }
            return g;
        }

        // 解析 PE 头和节表
        void ParsePE()
        {
            // Checks the MZ signature and that the 64-byte DOS header is present, since the PE
            // header offset is read from byte 60.
            if (Raw.Length < 64 || Raw[0] != 'M' || Raw[1] != 'Z')
                throw new Exception("不是有效的 Windows 程序（缺少 MZ 头）");
            int pe = BitConverter.ToInt32(Raw, 60);
            if (pe < 0 || pe + 64 > Raw.Length || Raw[pe] != 'P' || Raw[pe + 1] != 'E')
                throw new Exception("不是有效的 PE 文件");
            // In the PE format, the section count is at PE+6, the optional-header size at PE+20,
            // and the optional header begins at PE+24 after the signature and file header.
            int nSec = BitConverter.ToUInt16(Raw, pe + 6);
            int optSize = BitConverter.ToUInt16(Raw, pe + 20);
            int opt = pe + 24;
            // 0x10B is the PE32 optional-header magic; 64-bit images use a different value and are
            // rejected.
            if (BitConverter.ToUInt16(Raw, opt) != 0x10B)
                throw new Exception("不是 32 位程序");
            imageBase = BitConverter.ToUInt32(Raw, opt + 28);
            // The table addresses in ResolveOffsets are absolute, so any other image base would
            // map them to the wrong bytes.
            if (imageBase != 0x400000) throw new Exception("映像基址异常：" + imageBase.ToString("X"));

            int sec = opt + optSize;
            for (int i = 0; i < nSec; i++)
            {
                // Each section header is 40 bytes with VirtualSize at +8, VirtualAddress at +12,
                // SizeOfRawData at +16 and PointerToRawData at +20; a truncated table simply ends
                // the list.
                int p = sec + i * 40;
                if (p + 40 > Raw.Length) break;
                Sec s;
                s.VSize = BitConverter.ToUInt32(Raw, p + 8);
                s.VA = BitConverter.ToUInt32(Raw, p + 12);
                s.RawSize = BitConverter.ToUInt32(Raw, p + 16);
                s.RawPtr = BitConverter.ToUInt32(Raw, p + 20);
                sections.Add(s);
            }
        }

        /// <summary>
        /// Subtracts the image base to get an RVA, takes the first section whose span (the larger
        /// of virtual and raw size) contains it, and adds that offset to the section's raw pointer.
        /// Example: VA 0x1000, raw pointer 0x400 and address 0x401234 give RVA 0x1234 and file
        /// offset 0x634.
        /// </summary>
        int VaToOff(uint va)
        {
            uint rva = va - imageBase;
            foreach (Sec s in sections)
            {
                uint size = Math.Max(s.VSize, s.RawSize);
                if (rva >= s.VA && rva < s.VA + size)
                {
                    ulong off = (ulong)s.RawPtr + (rva - s.VA);
                    // An offset past the end of the file throws, as does an address that falls in
                    // no section.
                    if ((long)(off + 1) > Raw.Length) throw new Exception("地址 " + va.ToString("X") + " 超出文件长度");
                    return (int)off;
                }
            }
            throw new Exception("地址 " + va.ToString("X") + " 不在任何节内");
        }

        // 按固定的虚拟地址定位各数据表
        void ResolveOffsets()
        {
            OffAtk   = VaToOff(0x44EB70);
            OffInt   = VaToOff(0x44EB91);
            OffLead  = VaToOff(0x44EBB2);
            OffHp    = VaToOff(0x44EBD3);
            OffStrat = VaToOff(0x44EBF4);
            OffMove  = VaToOff(0x44EC18);

            OffEquip = VaToOff(0x40C3C8);

            OffAttRange = VaToOff(0x451F28);   // 攻击范围
            OffAgi      = VaToOff(0x451F50);   // 敏捷（攻速）

            OffMagicRange = VaToOff(0x44D2B0);   // 策略范围
            OffMagicCost  = VaToOff(0x44D2E0);   // 策略消耗
            OffUnitMagic  = VaToOff(0x44D318);   // 兵种×策略学习等级

            OffUnitNamePtr = VaToOff(0x452CA0);   // 兵种名字符串指针表

            OffTerrainCost  = VaToOff(0x451CF0);   // 地形移动消耗表
            OffMoveTypeMap   = VaToOff(0x451CC0);   // 兵种 -> 移动类型（每兵种 1 字节）
            OffTerrainBonus  = VaToOff(0x451E48);   // 地形加成表
            OffAdaptTypeMap  = VaToOff(0x451E20);   // 兵种 -> 适性类型（每兵种 1 字节）
        }

        // 校验地址是否真的对得上
        void Validate()
        {
            EquipTableOk = false;
            // 25 equipment rows × 40 units = 1000 bytes; a failure here only turns off equipment
            // editing.
            if (OffEquip + EquipPatch.EquipTableLen <= Raw.Length)
            {
                EquipTableOk = true;
                for (int i = 0; i < EquipPatch.EquipTableLen; i++)
                    if (Raw[OffEquip + i] > 1) { EquipTableOk = false; break; }
            }

            // Growth bytes for units 0..32 must not exceed 60, the same limit that SetField
            // enforces.
            foreach (int off in new int[] { OffAtk, OffInt, OffLead, OffHp, OffStrat })
                for (int i = 0; i < 33; i++)
                    if (Raw[off + i] > 60) throw new Exception("成长数据校验失败：可能选错了文件。");

            bool anyMove = false;
            // A move table of all zeros is taken to mean the wrong file.
            for (int i = 0; i < 40; i++) if (Raw[OffMove + i] != 0) anyMove = true;
            if (!anyMove) throw new Exception("移动力数据校验失败：可能选错了文件。");

            if (OffAttRange + 40 > Raw.Length || OffUnitMagic + MagicCount * 40 > Raw.Length)
                throw new Exception("策略/攻击范围数据超出文件范围，版本可能不符。");
            for (int i = 0; i < 40; i++) if (Raw[OffAttRange + i] > 7)
                    throw new Exception("攻击范围数据校验失败：可能选错了文件或版本不同。");
        }

        /// <summary>
        /// Units 33..39 display the growth values of their InheritSrc source, and their own growth
        /// bytes are not read. Equipment flags read as false whenever the table failed validation.
        /// </summary>
        void ReadUnits()
        {
            for (int m = 0; m < MagicCount; m++)
            {
                MagicCost[m]  = Raw[OffMagicCost  + m];
                MagicRange[m] = Raw[OffMagicRange + m];
            }
            for (int i = 0; i < 40; i++)
            {
                Unit u = new Unit();
                u.Index = i;
                u.Name = UnitNameCur[i];
                if (i < 33)
                {
                    u.Atk = Raw[OffAtk + i];
                    u.Int = Raw[OffInt + i];
                    u.Lead = Raw[OffLead + i];
                    u.Hp = Raw[OffHp + i];
                    u.Strat = Raw[OffStrat + i];
                }
                else
                {
                    int src = InheritSrc[i - 33];
                    u.Inherit = true;
                    u.InheritName = UnitNameCur[src];
                    u.Atk = Raw[OffAtk + src];
                    u.Int = Raw[OffInt + src];
                    u.Lead = Raw[OffLead + src];
                    u.Hp = Raw[OffHp + src];
                    u.Strat = Raw[OffStrat + src];
                }
                u.Move = Raw[OffMove + i];
                u.Agi = Raw[OffAgi + i];
                u.AttRange = Raw[OffAttRange + i];
                for (int m = 0; m < MagicCount; m++)
                    UnitMagic[i, m] = Raw[OffUnitMagic + m * 40 + i];
                for (int k = 0; k < 21; k++) u.Weapons[k] = EquipTableOk && Raw[OffEquip + k * 40 + i] != 0;
                for (int k = 0; k < 4; k++) u.Armors[k] = EquipTableOk && Raw[OffEquip + (21 + k) * 40 + i] != 0;
                Units[i] = u;
            }
        }

        /// <summary>
        /// Names are read first because ReadUnits copies them into each Unit.
        /// </summary>
        public void Reload()
        {
            ReadUnitNames();
            ReadUnits();
        }

        int FieldOffset(string key)
        {
            switch (key)
            {
                case "atk": return OffAtk;
                case "int": return OffInt;
                case "lead": return OffLead;
                case "hp": return OffHp;
                case "strat": return OffStrat;
                case "move": return OffMove;
                default: throw new Exception("未知字段 " + key);
            }
        }

        /// <summary>
        /// Move is editable for all 40 units within 0..99; growth keys apply only to units 0..32
        /// within 0..60, and units 33..39 throw with the name of their source. Every check throws
        /// before any byte is written.
        /// </summary>
        public void SetField(int unitIndex, string key, int value)
        {
            Unit u = Units[unitIndex];
            if (key == "move")
            {
                if (value < 0 || value > 99) throw new Exception("移动力应在 0~99 之间");
                Raw[OffMove + unitIndex] = (byte)value;
                u.Move = value;
                return;
            }
            if (unitIndex >= 33)
                throw new Exception(u.Name + " 的成长数据继承自 " + u.InheritName + "，请修改 " + u.InheritName + "。");
            if (value < 0 || value > 60) throw new Exception("成长值应在 0~60 之间");
            // FieldOffset throws on an unknown key, which happens before the write, so nothing
            // changes.
            Raw[FieldOffset(key) + unitIndex] = (byte)value;
            switch (key)
            {
                case "atk": u.Atk = value; break;
                case "int": u.Int = value; break;
                case "lead": u.Lead = value; break;
                case "hp": u.Hp = value; break;
                case "strat": u.Strat = value; break;
            }
        }

        public void SetEquip(int unitIndex, bool isWeapon, int slot, bool on)
        {
            if (!EquipTableOk) return;
            // Example: armor slot 2 for unit 5 gives row 23 and byte OffEquip + 23*40 + 5 =
            // OffEquip + 925.
            int row = isWeapon ? slot : 21 + slot;
            Raw[OffEquip + row * 40 + unitIndex] = (byte)(on ? 1 : 0);
            if (isWeapon) Units[unitIndex].Weapons[slot] = on;
            else Units[unitIndex].Armors[slot] = on;
        }

        public void SetAttRange(int unitIndex, int value)
        {
            if (value < 0 || value > 7) throw new Exception("攻击范围只能是 0~7");
            Raw[OffAttRange + unitIndex] = (byte)value;
            Units[unitIndex].AttRange = value;
        }

        public void SetAgi(int unitIndex, int value)
        {
            if (unitIndex < 0 || unitIndex > 39) throw new Exception("兵种编号超出范围");
            if (value < 0 || value > 255) throw new Exception("攻击速度应在 0~255 之间");
            Raw[OffAgi + unitIndex] = (byte)value;
            Units[unitIndex].Agi = value;
        }

        /// <summary>
        /// The byte is used as the row index into both terrain tables.
        /// </summary>
        public int MoveTypeOf(int unitIndex)
        {
            return Raw[OffMoveTypeMap + unitIndex];
        }

        public int AdaptTypeOf(int unitIndex)
        {
            return Raw[OffAdaptTypeMap + unitIndex];
        }

        /// <summary>
        /// Row-major with 23 bytes per row; for example, type 2 and terrain 5 read byte
        /// OffTerrainCost + 51.
        /// </summary>
        public int GetTerrainCost(int type, int terrain)
        {
            return Raw[OffTerrainCost + type * TerrainCostStride + terrain];
        }

        public void SetTerrainCost(int type, int terrain, int value)
        {
            if (type < 0 || type >= MoveTypeRows || terrain < 0 || terrain >= TerrainNames.Length)
                throw new Exception("地形表行列超出范围");
            if (value < 0 || value > 255) throw new Exception("移动消耗应在 0~255 之间（255 = 不可通行）");
            Raw[OffTerrainCost + type * TerrainCostStride + terrain] = (byte)value;
        }

        /// <summary>
        /// Same layout with a 17-byte stride; type 2 and terrain 5 read OffTerrainBonus + 39.
        /// </summary>
        public int GetTerrainBonus(int type, int terrain)
        {
            return Raw[OffTerrainBonus + type * TerrainBonusStride + terrain];
        }

        public void SetTerrainBonus(int type, int terrain, int value)
        {
            if (type < 0 || type >= MoveTypeRows || terrain < 0 || terrain >= TerrainBonusCols)
                throw new Exception("地形加成表行列超出范围");
            if (value < 0 || value > 255) throw new Exception("地形加成应在 0~255 之间");
            Raw[OffTerrainBonus + type * TerrainBonusStride + terrain] = (byte)value;
        }

        /// <summary>
        /// Joins the names of units whose move-type byte equals type, or returns a placeholder when
        /// no unit has it.
        /// </summary>
        public string UnitsOfMoveType(int type)
        {
            List<string> list = new List<string>();
            for (int i = 0; i < 40; i++) if (MoveTypeOf(i) == type) list.Add(UnitNameOf(i));
            if (list.Count == 0) return "（本作没有兵种使用）";
            return string.Join("、", list.ToArray());
        }

        public string UnitsOfAdaptType(int type)
        {
            List<string> list = new List<string>();
            for (int i = 0; i < 40; i++) if (AdaptTypeOf(i) == type) list.Add(UnitNameOf(i));
            if (list.Count == 0) return "（本作没有兵种使用）";
            return string.Join("、", list.ToArray());
        }

        public void SetUnitMagic(int unitIndex, int magicIndex, int level)
        {
            if (level < 0 || level > 99) throw new Exception("学习等级应在 0~99 之间（0 表示不会）");
            // Strategy-major layout: each strategy owns 40 consecutive bytes, one per unit.
            Raw[OffUnitMagic + magicIndex * 40 + unitIndex] = (byte)level;
            UnitMagic[unitIndex, magicIndex] = level;
        }

        public void SetMagicCost(int magicIndex, int cost)
        {
            if (cost < 0 || cost > 255) throw new Exception("消耗 MP 应在 0~255 之间");
            Raw[OffMagicCost + magicIndex] = (byte)cost;
            MagicCost[magicIndex] = cost;
        }

        public void SetMagicRange(int magicIndex, int range)
        {
            if (range < 0 || range > 9) throw new Exception("策略范围应在 0~9 之间");
            Raw[OffMagicRange + magicIndex] = (byte)range;
            MagicRange[magicIndex] = range;
        }

        public void LearnAllForUnit(int unitIndex, int level)
        {
            for (int m = 0; m < MagicCount; m++) SetUnitMagic(unitIndex, m, level);
        }

        public void LearnAllUnits(int level)
        {
            for (int u = 0; u < 40; u++)
                for (int m = 0; m < MagicCount; m++) SetUnitMagic(u, m, level);
        }

        /// <summary>
        /// Setting all 1000 bytes to 1 keeps the table within the 0/1 rule that Validate checks.
        /// </summary>
        public void UnlockAll()
        {
            if (!EquipTableOk) return;
            for (int row = 0; row < 25; row++)
                for (int u = 0; u < 40; u++) Raw[OffEquip + row * 40 + u] = 1;
            for (int u = 0; u < 40; u++)
            {
                for (int k = 0; k < 21; k++) Units[u].Weapons[k] = true;
                for (int k = 0; k < 4; k++) Units[u].Armors[k] = true;
            }
        }

        /// <summary>
        /// Snapshot is always a clone of Raw, so the lengths match. Only the executable is
        /// restored; Data is untouched.
        /// </summary>
        public void ResetAll()
        {
            Array.Copy(Snapshot, Raw, Raw.Length);
            Reload();
        }

        public bool IsModified()
        {
            if (ExeModified()) return true;
            if (Data != null && Data.IsModified()) return true;
            return false;
        }

        /// <summary>
        /// A missing snapshot or one of a different length counts as modified.
        /// </summary>
        public bool ExeModified()
        {
            if (Snapshot == null || Snapshot.Length != Raw.Length) return true;
            for (int i = 0; i < Raw.Length; i++) if (Raw[i] != Snapshot[i]) return true;
            return false;
        }

        // 保存前先备份，返回备份文件路径
        public string Save()
        {
            List<string> backups = new List<string>();
            if (ExeModified())
            {
                string bak = FilePath + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak";
                File.Copy(FilePath, bak, true);
                FileAttributes attr = File.GetAttributes(FilePath);
                File.SetAttributes(FilePath, FileAttributes.Normal);
                File.WriteAllBytes(FilePath, Raw);
                File.SetAttributes(FilePath, attr);
                Snapshot = (byte[])Raw.Clone();
                backups.Add(bak);
            }
            // Whatever Data.Save returns is appended to the list.
            if (Data != null && Data.IsModified()) backups.Add(Data.Save());
            return string.Join("\n", backups.ToArray());
        }

        public string WeaponText(Unit u)
        {
            List<string> list = new List<string>();
            for (int k = 0; k < 21; k++) if (u.Weapons[k]) list.Add(WeaponNames[k]);
            // Shows a dash instead of an empty string when the unit has no weapons.
            return list.Count != 0 ? string.Join("、", list.ToArray()) : "—";
        }

        public string ArmorText(Unit u)
        {
            List<string> list = new List<string>();
            for (int k = 0; k < 4; k++) if (u.Armors[k]) list.Add(ArmorNames[k]);
            return list.Count != 0 ? string.Join("、", list.ToArray()) : "—";
        }

        /// <summary>
        /// Writes a header, then 40 unit rows of 12 columns with weapon and armor indices joined by
        /// semicolons, then a blank line, a "#" heading and the 12×23 cost table, then the 12×17
        /// bonus table. ImportTsv depends on this column order and on those headings. The file is
        /// UTF-8 with a byte-order mark.
        /// </summary>
        public void ExportTsv(string path)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("编号\t兵种\t武力\t智力\t统御\t生命\t策略\t移动力\t攻击范围\t武器编号\t防具编号\t攻击速度");
            foreach (Unit u in Units)
            {
                List<string> w = new List<string>(), a = new List<string>();
                for (int k = 0; k < 21; k++) if (u.Weapons[k]) w.Add(k.ToString());
                for (int k = 0; k < 4; k++) if (u.Armors[k]) a.Add(k.ToString());
                sb.AppendLine(string.Join("\t", new string[] {
                    u.Index.ToString(), u.Name, u.Atk.ToString(), u.Int.ToString(), u.Lead.ToString(),
                    u.Hp.ToString(), u.Strat.ToString(), u.Move.ToString(), u.AttRange.ToString(),
                    string.Join(";", w.ToArray()), string.Join(";", a.ToArray()), u.Agi.ToString() }));
            }
            sb.AppendLine();
            sb.AppendLine("#地形移动消耗（255=不可通行）");
            sb.AppendLine("类型\t" + string.Join("\t", TerrainNames));
            for (int r = 0; r < MoveTypeRows; r++)
            {
                sb.Append(r.ToString());
                for (int t = 0; t < TerrainNames.Length; t++) sb.Append("\t").Append(GetTerrainCost(r, t).ToString());
                sb.AppendLine();
            }
            sb.AppendLine();
            sb.AppendLine("#地形加成（适性值）");
            sb.Append("类型");
            for (int t = 0; t < TerrainBonusCols; t++) sb.Append("\t").Append(TerrainNames[t]);
            sb.AppendLine();
            for (int r = 0; r < MoveTypeRows; r++)
            {
                sb.Append(r.ToString());
                for (int t = 0; t < TerrainBonusCols; t++) sb.Append("\t").Append(GetTerrainBonus(r, t).ToString());
                sb.AppendLine();
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        public void ImportTsv(string path)
        {
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            int count = 0;
            for (int li = 1; li < lines.Length; li++)
            {
                string line = lines[li].Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#")) break;       // 后面是地形表
                string[] cols = line.Split('\t');
                int i;
                // Rows need at least 10 columns and a unit index from 0 to 39; other rows are
                // skipped.
                if (cols.Length < 10 || !int.TryParse(cols[0], out i) || i < 0 || i > 39) continue;

                if (cols.Length >= 2)
                {
                    string name = cols[1].Trim();
                    if (name.Length > 0 && name != Units[i].Name)
                    {
                        // Rename errors, such as a name that is too long or renaming being locked,
                        // are ignored so the rest of the row still imports.
                        try { SetUnitName(i, name); } catch { }
                    }
                }
                // A non-numeric value here or in the growth columns throws and ends the import,
                // with earlier rows already written to Raw.
                SetField(i, "move", int.Parse(cols[7]));
                int weaponCol = 8, armorCol = 9;
                // A 10-column row has no attack-range column, so weapons and armor move one column
                // left, to 8 and 9.
                if (cols.Length >= 11)
                {
                    SetAttRange(i, int.Parse(cols[8]));
                    weaponCol = 9;
                    armorCol = 10;
                }
                // Growth columns are ignored for units 33..39, because SetField rejects them.
                if (i < 33)
                {
                    SetField(i, "atk", int.Parse(cols[2]));
                    SetField(i, "int", int.Parse(cols[3]));
                    SetField(i, "lead", int.Parse(cols[4]));
                    SetField(i, "hp", int.Parse(cols[5]));
                    SetField(i, "strat", int.Parse(cols[6]));
                }
                int agi;
                if (cols.Length >= 12 && int.TryParse(cols[11].Trim(), out agi))
                {
                    try { SetAgi(i, agi); } catch { }
                }
                bool[] weapons = new bool[21];
                bool[] armors = new bool[4];
                if (cols[weaponCol].Length > 0)
                    foreach (string s in cols[weaponCol].Split(';'))
                    {
                        int k;
                        if (int.TryParse(s, out k) && k >= 0 && k < 21) weapons[k] = true;
                    }
                if (cols[armorCol].Length > 0)
                    foreach (string s in cols[armorCol].Split(';'))
                    {
                        int k;
                        if (int.TryParse(s, out k) && k >= 0 && k < 4) armors[k] = true;
                    }
                // Equipment is replaced, not merged: any index missing from the cell is cleared,
                // and an empty cell clears the whole group.
                for (int k = 0; k < 21; k++) SetEquip(i, true, k, weapons[k]);
                for (int k = 0; k < 4; k++) SetEquip(i, false, k, armors[k]);
                count++;
            }

            // 地形表：1 = 移动消耗，2 = 地形加成
            int section = 0;
            for (int li = 0; li < lines.Length; li++)
            {
                string line = lines[li].Trim();
                if (line.StartsWith("#地形移动消耗")) { section = 1; li++; }
                else if (line.StartsWith("#地形加成")) { section = 2; li++; }
                else if (section != 0 && line.Length != 0)
                {
                    string[] cols = line.Split('\t');
                    int type;
                    // Invalid cells are skipped one at a time, and short rows update only the
                    // columns present; for example, "3\t2\t255" sets terrains 0 and 1 of type 3.
                    if (cols.Length < 3 || !int.TryParse(cols[0], out type) || type < 0 || type >= MoveTypeRows) continue;
                    if (section == 1)
                    {
                        for (int t = 0; t < TerrainNames.Length && t + 1 < cols.Length; t++)
                        {
                            int v;
                            if (int.TryParse(cols[t + 1].Trim(), out v) && v >= 0 && v <= 255) SetTerrainCost(type, t, v);
                        }
                    }
                    else
                    {
                        for (int t = 0; t < TerrainBonusCols && t + 1 < cols.Length; t++)
                        {
                            int v;
                            if (int.TryParse(cols[t + 1].Trim(), out v) && v >= 0 && v <= 255) SetTerrainBonus(type, t, v);
                        }
                    }
                }
            }
            // Checked after the terrain pass, so terrain edits are already applied even when this
            // throws.
            if (count == 0) throw new Exception("文件里没有读到有效的兵种数据。");
        }

        // 编号 33~39 的兵种，成长数据继承自这些兵种
        static readonly int[] InheritSrc = { 32, 30, 30, 31, 30, 19, 30 };

        /// <summary>
        /// Set by ParsePE and required to equal 0x400000.
        /// </summary>
        uint imageBase;
        struct Sec { public uint VA, VSize, RawPtr, RawSize; }
        /// <summary>
        /// Filled in header order; VaToOff returns the first section that matches.
        /// </summary>
        List<Sec> sections = new List<Sec>();
    }
}
