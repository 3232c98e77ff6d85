/*
 * Unit tests for GameFile run against a synthetic exe built by Synth, with a BAKDATA.E2 beside it
 * when asked. Each test checks both the parsed Units view and the exact bytes of Raw. Every load
 * uses a new temporary folder, so edits never carry from one test to the next. Offsets come from
 * Synth's constants, so a layout change must be made there and here together. Refused edits are
 * checked by comparing Raw before and after the call.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace KongmingEditor
{
    public class GameFileTests
    {
        static GameFile Load(bool equip = true, bool names = true, bool data = false)
        {
            // A new folder on every call keeps each exe paired with its own data file, which must
            // be written before the load that looks for it.
            string d = Synth.Dir();
            if (data) Synth.Write(d, "BAKDATA.E2", Synth.Data());
            return GameFile.Load(Synth.Write(d, "EKD2W95.exe", Synth.Exe(equip, names)));
        }

        [Fact]
        public void Load_reads_names_growth_move_and_equipment()
        {
            GameFile g = Load(data: true);
            Assert.True(g.NamesFromExe);
            Assert.True(g.EquipTableOk);
            Assert.Equal("测5", g.Units[5].Name);
            // Synth fills the growth table with 10 + row * 5 + i % 7. Unit 5 in the first row
            // gives 10 + 5 = 15, move 4 + 5 % 3 = 6 and range 5 % 8 = 5.
            Assert.Equal(10 + 5 % 7, g.Units[5].Atk);
            Assert.Equal(4 + 5 % 3, g.Units[5].Move);
            Assert.Equal(5 % 8, g.Units[5].AttRange);
            // Equipment bytes are 1 at every offset that is a multiple of 3, and unit i's first
            // weapon is at offset i, so unit 0 gets 1 and unit 1 gets 0.
            Assert.True(g.Units[0].Weapons[0]);                     // byte 0 is 1
            Assert.False(g.Units[1].Weapons[0]);
            // Growth rows have only 33 columns, units 0 to 32, so unit 33 reports unit 32's name
            // and Atk.
            Assert.True(g.Units[33].Inherit);                       // 33 inherits from 32
            Assert.Equal("测32", g.Units[33].InheritName);
            Assert.Equal(g.Units[32].Atk, g.Units[33].Atk);
            Assert.NotNull(g.Data);
            // A limit of 4 agrees with the rename test, where four two-byte GBK characters (8
            // bytes) fit a slot and five (10 bytes) are refused.
            Assert.Equal(4, g.UnitNameLimit(0));
        }

        [Fact]
        public void Load_refuses_non_PE_and_a_file_without_tables()
        {
            string d = Synth.Dir();
            Exception e = Assert.Throws<Exception>(() => GameFile.Load(Synth.Write(d, "a.exe", new byte[100])));
            Assert.Equal("不是有效的 Windows 程序（缺少 MZ 头）", e.Message);
            // Other tests load files that lack only one of the equipment table or the name
            // pointers, so only with both missing is the structure check expected to fail.
            e = Assert.Throws<Exception>(() => Load(equip: false, names: false));
            Assert.Contains("数据结构校验失败", e.Message);
        }

        [Fact]
        public void Unit_setters_write_their_bytes()
        {
            GameFile g = Load();
            g.SetField(3, "atk", 42);
            g.SetField(3, "strat", 7);
            g.SetField(35, "move", 9);
            g.SetAgi(4, 200);
            g.SetAttRange(6, 3);
            g.SetEquip(5, false, 2, true);                      // armor 2 = row 23
            g.SetEquip(0, true, 0, false);
            Assert.Equal(42, g.Raw[Synth.Atk + 3]);
            // Strategy is the fifth 33-byte row of the growth table, hence 4 * 33 + 3 for unit 3.
            Assert.Equal(7, g.Raw[Synth.Atk + 4 * 33 + 3]);
            // Move is a 40-entry table, so unit 35 can be set here even though its growth fields
            // are refused.
            Assert.Equal(9, g.Raw[Synth.Move + 35]);
            Assert.Equal(200, g.Raw[Synth.Agi + 4]);
            Assert.Equal(3, g.Raw[Synth.AttRange + 6]);
            Assert.Equal(1, g.Raw[Synth.Equip + 23 * 40 + 5]);
            // Offset 0 started as 1, since 0 is a multiple of 3, so a 0 here proves the clear was
            // written.
            Assert.Equal(0, g.Raw[Synth.Equip]);
            Assert.Equal(42, g.Units[3].Atk);
            Assert.True(g.Units[5].Armors[2]);
        }

        [Fact]
        public void Refused_unit_values_leave_raw_unchanged()
        {
            GameFile g = Load();
            byte[] before = (byte[])g.Raw.Clone();
            // Each refusal must throw before Raw changes. 61 for atk and 100 for move are refused
            // while 42, 50, 9 and 12 are accepted elsewhere, and "speed" is not a field.
            Assert.Throws<Exception>(() => g.SetField(3, "atk", 61));
            Assert.Throws<Exception>(() => g.SetField(3, "move", 100));
            Assert.Throws<Exception>(() => g.SetField(3, "speed", 1));
            Exception e = Assert.Throws<Exception>(() => g.SetField(33, "atk", 10));
            Assert.Contains("测32", e.Message);
            // Range 7 is accepted in the save test, so 8 is the first refused value; 256 does not
            // fit the agility byte.
            Assert.Throws<Exception>(() => g.SetAttRange(1, 8));
            Assert.Throws<Exception>(() => g.SetAgi(1, 256));
            Assert.Equal(before, g.Raw);
            Assert.False(g.IsModified());
        }

        [Fact]
        public void SetUnitName_keeps_to_the_slot_and_GBK()
        {
            GameFile g = Load();
            Assert.Throws<Exception>(() => g.SetUnitName(0, "一二三四五"));   // 10 bytes > 8
            Assert.Throws<Exception>(() => g.SetUnitName(0, "\U0001F600"));
            Assert.Throws<Exception>(() => g.SetUnitName(0, "  "));
            // The method returns false when the name is unchanged and true when it writes.
            Assert.False(g.SetUnitName(0, "测0"));
            Assert.True(g.SetUnitName(32, "一二三四"));
            // Unit 32's slot starts at Names + 32 * 10 = 320. The eight GBK bytes fill it, and
            // byte 328 must be zero to end the string.
            Assert.Equal(Synth.Gbk.GetBytes("一二三四"), g.Raw.Skip(Synth.Names + 320).Take(8).ToArray());
            Assert.Equal(0, g.Raw[Synth.Names + 328]);
            Assert.Equal("一二三四", g.Units[33].InheritName);
            // UnitNameOf is static yet returns the new name, so a rename reaches state shared
            // beyond this instance.
            Assert.Equal("一二三四", GameFile.UnitNameOf(32));

            GameFile locked = Load(names: false);
            Assert.Equal(0, locked.UnitNameLimit(0));
            Assert.Contains("改名功能已锁", Assert.Throws<Exception>(() => locked.SetUnitName(0, "甲")).Message);
        }

        [Fact]
        public void UnlockAll_sets_every_equipment_byte_only_when_the_table_is_known()
        {
            GameFile g = Load();
            g.UnlockAll();
            // The 1000 bytes are 25 rows of 40 units, and all become 1.
            Assert.All(g.Raw.Skip(Synth.Equip).Take(1000), b => Assert.Equal(1, b));
            Assert.True(g.Units[1].Weapons[0]);

            // With the table area holding 0xCC, UnlockAll and SetEquip neither throw nor mark the
            // file modified.
            GameFile none = Load(equip: false);
            none.UnlockAll();
            none.SetEquip(0, true, 0, true);
            Assert.False(none.IsModified());
        }

        [Fact]
        public void Strategy_setters_use_the_strategy_major_table()
        {
            GameFile g = Load();
            // The table is strategy-major, so strategy 7, unit 3 is at 7 * 40 + 3 = 283, while the
            // UnitMagic view is indexed [unit, strategy].
            g.SetUnitMagic(3, 7, 9);
            g.SetMagicCost(2, 30);
            g.SetMagicRange(2, 1);
            Assert.Equal(9, g.Raw[Synth.UnitMagic + 7 * 40 + 3]);
            Assert.Equal(30, g.Raw[Synth.MagicCost + 2]);
            Assert.Equal(1, g.Raw[Synth.MagicRange + 2]);
            // The call fills unit 2's column across all 48 rows and leaves unit 3's earlier 9
            // alone.
            g.LearnAllForUnit(2, 5);
            for (int m = 0; m < 48; m++) Assert.Equal(5, g.Raw[Synth.UnitMagic + m * 40 + 2]);
            Assert.Equal(9, g.UnitMagic[3, 7]);
            g.LearnAllUnits(8);
            Assert.All(g.Raw.Skip(Synth.UnitMagic).Take(48 * 40), b => Assert.Equal(8, b));
            byte[] before = (byte[])g.Raw.Clone();
            Assert.Throws<Exception>(() => g.LearnAllUnits(100));
            Assert.Throws<Exception>(() => g.SetMagicRange(0, 10));
            Assert.Equal(before, g.Raw);
        }

        [Fact]
        public void Terrain_setters_write_their_cells_and_refuse_out_of_range()
        {
            GameFile g = Load();
            // Cost rows are 23 wide and bonus rows 17 wide, so (2, 5) is 2 * 23 + 5 = 51 and 2 *
            // 17 + 5 = 39.
            g.SetTerrainCost(2, 5, 255);
            g.SetTerrainBonus(2, 5, 7);
            Assert.Equal(255, g.Raw[Synth.TerrainCost + 51]);
            Assert.Equal(7, g.Raw[Synth.TerrainBonus + 39]);
            Assert.Equal(255, g.GetTerrainCost(2, 5));
            byte[] before = (byte[])g.Raw.Clone();
            // Row 12, cost column 23 and bonus column 17 are each one past the last index, and 256
            // overflows a byte.
            Assert.Throws<Exception>(() => g.SetTerrainCost(12, 0, 1));
            Assert.Throws<Exception>(() => g.SetTerrainCost(0, 23, 1));
            Assert.Throws<Exception>(() => g.SetTerrainBonus(0, 17, 1));
            Assert.Throws<Exception>(() => g.SetTerrainBonus(0, 0, 256));
            Assert.Equal(before, g.Raw);
            // Synth gives unit i move type i % 12 and adapt type i % 6. Unit 0 therefore has move
            // type 0, and no unit has adapt type 11, which yields the fixed placeholder text.
            Assert.Contains("测0", g.UnitsOfMoveType(0));
            Assert.Equal("（本作没有兵种使用）", g.UnitsOfAdaptType(11));
        }

        [Fact]
        public void Save_writes_exe_and_data_with_backups_and_ResetAll_brings_back_the_bytes()
        {
            GameFile g = Load(data: true);
            g.SetField(1, "atk", 50);
            g.Data.SetCharField(0, "att", 99);
            // Save returns the backup paths joined by newlines, exe first and then the data file.
            string[] baks = g.Save().Split('\n');
            Assert.Equal(2, baks.Length);
            Assert.All(baks, b => Assert.True(File.Exists(b)));
            Assert.False(g.IsModified());
            Assert.Equal(50, File.ReadAllBytes(g.FilePath)[Synth.Atk + 1]);
            // The exe backup keeps the value from before the save: 10 + 1 % 7 = 11.
            Assert.Equal(10 + 1, File.ReadAllBytes(baks[0])[Synth.Atk + 1]);
            Assert.Equal(99, GameFile.Load(g.FilePath).Data.Chars[0].Att);

            g.SetField(1, "atk", 20);
            g.SetAttRange(1, 7);
            // ResetAll returns to the last saved bytes rather than the first load: atk goes back
            // to 50, not 11, and range to the saved 1.
            g.ResetAll();
            Assert.False(g.ExeModified());
            Assert.Equal(50, g.Units[1].Atk);
            Assert.Equal(1, g.Units[1].AttRange);
        }

        [Fact]
        public void Tsv_export_then_import_reproduces_the_edits()
        {
            GameFile g = Load();
            g.SetField(2, "hp", 33);
            g.SetField(39, "move", 12);
            g.SetAgi(7, 99);
            g.SetAttRange(8, 5);
            g.SetEquip(9, true, 20, true);
            g.SetEquip(9, false, 3, true);
            g.SetEquip(0, true, 0, false);
            g.SetTerrainCost(11, 22, 255);
            g.SetTerrainBonus(11, 16, 3);
            string tsv = Path.Combine(Synth.Dir(), "u.tsv");
            // The edits reach the last terrain row and columns as well as units and equipment. A
            // fresh load that imports the file must therefore equal Raw byte for byte.
            g.ExportTsv(tsv);

            GameFile fresh = Load();
            fresh.ImportTsv(tsv);
            Assert.Equal(g.Raw, fresh.Raw);

            // A file whose only data row is in the terrain section has no unit rows, and it is
            // refused with this exact message.
            File.WriteAllText(tsv, "编号\t兵种\n#地形移动消耗\n类型\t平原\n0\t9\t9\n");
            Assert.Equal("文件里没有读到有效的兵种数据。", Assert.Throws<Exception>(() => fresh.ImportTsv(tsv)).Message);
        }
    }
}
