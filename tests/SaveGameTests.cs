/*
 * Tests SaveGame on Synth's 20,051-byte save. It checks that names appear when BAKDATA.E2 sits
 * beside the save and that out-of-range edits are clamped to what their byte or word can hold. It
 * also checks that saving leaves a backup and that a file one byte short is refused.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace KongmingEditor
{
    public class SaveGameTests
    {
        static SaveGame Load(bool data = true)
        {
            string d = Synth.Dir();
            if (data) Synth.Write(d, "BAKDATA.E2", Synth.Data());
            return SaveGame.Load(Synth.Write(d, "SAVE01.E2S", Synth.Save()));
        }

        [Fact]
        public void Load_shows_names_from_the_data_file_beside_it()
        {
            SaveGame g = Load();
            Assert.Equal("测试存档", g.Title);
            Assert.Equal(1000, g.Money);
            Assert.Equal("将9", g.CharName(9));
            Assert.Equal("物9", g.ItemsText(g.Units[9]));
            Assert.Equal(5, g.Units[9].Lvl);

            // Without the data file, character names are empty and items fall back to their index
            // after #.
            g = Load(data: false);
            Assert.Equal("", g.CharName(9));
            Assert.Equal("#9", g.ItemsText(g.Units[9]));
        }

        [Fact]
        public void Edits_are_clamped_and_saved_with_a_backup()
        {
            SaveGame g = Load();
            // Unit records are 26 bytes each after the header, so unit 3 starts at HEADER + 78.
            int p = SaveGame.HEADER + 3 * 26;
            g.SetUnitField(3, "att", 300);
            g.SetUnitField(3, "hp", 70000);
            g.SetUnitField(3, "type", 50);
            g.SetUnitField(3, "lvl", -4);
            g.SetUnitField(3, "flag", 9);
            g.SetUnitField(512, "att", 1);
            int[] items = new int[15];
            for (int k = 0; k < 15; k++) items[k] = 0xFF;
            items[0] = 300; items[1] = -5; items[2] = 7;
            g.SetUnitItems(3, items);
            g.Money = 70000;
            g.Heart = -1;
            // Clamped values: att 300 to 255, hp 70000 to 65535, type 50 to 39, lvl -4 to 0, item
            // 300 to 224 and -5 to 0. The flag edit and unit 512 leave these bytes as built, and
            // 0xFF slots stay empty.
            Assert.Equal(new byte[] { 6, 255, 60, 50, 255, 255, 40, 0, 39, 0, 10, 224, 0, 7, 255 },
                         g.Raw.Skip(p).Take(15).ToArray());
            Assert.Equal(65535, g.Money);
            Assert.Equal(0, g.Raw[SaveGame.OFF_HEART]);
            Assert.Equal("物224、物0、物7", g.ItemsText(g.Units[3]));

            Assert.True(g.IsModified());
            string bak = g.Save();
            // The backup holds the file as Synth built it, before any edit.
            Assert.Equal(Synth.Save(), File.ReadAllBytes(bak));
            Assert.False(g.IsModified());
            Assert.Equal(g.Raw, File.ReadAllBytes(g.Path));
        }

        [Fact]
        public void A_short_file_is_refused()
        {
            string p = Synth.Write(Synth.Dir(), "SAVE01.E2S", new byte[20050]);
            Exception e = Assert.Throws<Exception>(() => SaveGame.Load(p));
            Assert.StartsWith("这个文件只有 20050 字节，少于 20051", e.Message);
        }
    }
}
