/*
 * Builds the synthetic game files the tests need from the layouts in GameFile, EquipPatch,
 * DataFile and SaveGame: a 548,864-byte PE32 exe whose one section has file offsets equal to its
 * RVAs, a 28,400-byte BAKDATA.E2 and a 20,051-byte save. No game file is shipped.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KongmingEditor
{
    /// <summary>
    /// Each builder returns a new array of patterned values, so tests can predict every value from
    /// a formula.
    /// </summary>
    static class Synth
    {
        public const int ExeSize = 548864;
        /// <summary>
        /// Code page 936 is GBK, the encoding of every name string written here.
        /// </summary>
        public static readonly Encoding Gbk = Encoding.GetEncoding(936);

        // File offsets of the tables (VA - 0x400000, since offsets equal RVAs here)
        public const int Atk = 0x4EB70, Move = 0x4EC18, AttRange = 0x51F28, Agi = 0x51F50, Equip = 0xC3C8;
        public const int MagicRange = 0x4D2B0, MagicCost = 0x4D2E0, UnitMagic = 0x4D318;
        public const int TerrainCost = 0x51CF0, TerrainBonus = 0x51E48, NamePtr = 0x52CA0, Names = 0x60000;

        public static string Dir()
        {
            // Each call creates a new uniquely named folder under the temp path; nothing here
            // deletes it.
            string d = Path.Combine(Path.GetTempPath(), "kmtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Write(string dir, string name, byte[] data)
        {
            string p = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, data);
            return p;
        }

        public static string UnitName(int i) { return "测" + i; }

        /// <summary>equipTable: the 1000-byte table holds 0/1; otherwise code-like bytes stand there.</summary>
        public static byte[] Exe(bool equipTable, bool names = true)
        {
            byte[] b = new byte[ExeSize];
            // e_lfanew at offset 60 points to the PE header at 0x80, and the header fields below
            // sit at 0x80 plus their standard offsets.
            b[0] = (byte)'M'; b[1] = (byte)'Z'; Put32(b, 60, 0x80);
            b[0x80] = (byte)'P'; b[0x81] = (byte)'E';
            Put16(b, 0x86, 1);                       // one section
            Put16(b, 0x94, 0xE0);                    // optional header size
            Put16(b, 0x98, 0x10B);                   // PE32
            Put32(b, 0x98 + 28, 0x400000);           // image base
            // The section table follows the 0xE0-byte optional header, at 0x178.
            int sec = 0x98 + 0xE0;
            // Virtual address and raw pointer are both 0x1000, so a file offset equals its RVA and
            // VA - 0x400000 gives the offset.
            Put32(b, sec + 8, ExeSize - 0x1000); Put32(b, sec + 12, 0x1000);
            Put32(b, sec + 16, ExeSize - 0x1000); Put32(b, sec + 20, 0x1000);

            // There are five growth rows of 33 units, each row 5 higher than the one before.
            for (int t = 0; t < 5; t++)
                for (int i = 0; i < 33; i++) b[Atk + t * 33 + i] = (byte)(10 + t * 5 + i % 7);
            for (int i = 0; i < 40; i++)
            {
                b[Move + i] = (byte)(4 + i % 3);
                b[AttRange + i] = (byte)(i % 8);
                b[Agi + i] = (byte)(20 + i);
                b[0x51CC0 + i] = (byte)(i % 12);     // move type
                b[0x51E20 + i] = (byte)(i % 6);      // adapt type
            }
            for (int m = 0; m < 48; m++)
            {
                b[MagicRange + m] = (byte)(m % 3);
                b[MagicCost + m] = (byte)(m + 1);
                for (int u = 0; u < 40; u++) b[UnitMagic + m * 40 + u] = (byte)((m + u) % 5);
            }
            for (int r = 0; r < 12; r++)
            {
                for (int t = 0; t < 23; t++) b[TerrainCost + r * 23 + t] = (byte)(r + t);
                for (int t = 0; t < 17; t++) b[TerrainBonus + r * 17 + t] = (byte)(80 + t);
            }
            // With a table, every third byte is 1, which gives tests a known mix of set and clear
            // flags.
            for (int k = 0; k < 1000; k++) b[Equip + k] = equipTable ? (byte)(k % 3 == 0 ? 1 : 0) : (byte)0xCC;
            // pointer entries 22..62: names of units 0..39, then the string that bounds the last slot
            for (int k = 0; names && k < 41; k++)
            {
                // Strings are 10 bytes apart, so unit 32's name is at Names + 320 and its pointer
                // entry 54, at NamePtr + 216, holds 0x460140.
                int at = Names + k * 10;
                byte[] s = Gbk.GetBytes(k < 40 ? UnitName(k) : "尾");
                Array.Copy(s, 0, b, at, s.Length);
                Put32(b, NamePtr + (22 + k) * 4, 0x400000 + at);
            }
            return b;
        }

        public static byte[] Data()
        {
            byte[] b = new byte[28400];
            for (int i = 0; i < 225; i++)
            {
                // 225 item records of 16 bytes from 2304 end at 5904. The name comes first, and
                // bytes 12 to 14 get i % 43, i % 200 and i % 100.
                int p = 2304 + i * 16;
                byte[] s = Gbk.GetBytes("物" + i);
                Array.Copy(s, 0, b, p, s.Length);
                b[p + 12] = (byte)(i % 43); b[p + 13] = (byte)(i % 200); b[p + 14] = (byte)(i % 100);
            }
            for (int i = 0; i < 512; i++)
            {
                byte[] s = Gbk.GetBytes("将" + i);
                // 512 names 17 bytes apart run from 6384 to 15088, where the 26-byte records
                // start, and they end exactly at 28400.
                Array.Copy(s, 0, b, 6384 + i * 17, s.Length);
                int p = 15088 + i * 26;
                b[p + 1] = 70; b[p + 2] = 60; b[p + 3] = 50; Put16(b, p + 4, 300); b[p + 6] = 40;
                b[p + 8] = (byte)(i % 40);
                // The first of 15 item slots holds i % 225 and the rest hold 0xFF, which ItemsText
                // leaves out.
                for (int k = 0; k < 15; k++) b[p + 11 + k] = (byte)(k == 0 ? i % 225 : 0xFF);
            }
            return b;
        }

        public static byte[] Save()
        {
            byte[] b = new byte[20051];
            byte[] t = Gbk.GetBytes("测试存档");
            Array.Copy(t, 0, b, 2038, t.Length);
            // The title is at 2038 and money is a 16-bit 1000 at 2070.
            Put16(b, 2070, 1000); b[2072] = 60;
            for (int i = 0; i < 512; i++)
            {
                // 512 records of 26 bytes from 6739 end exactly at 20051. They match the data
                // file's records, plus 6 at byte 0, level 5 at byte 9 and 10 at byte 10.
                int p = 6739 + i * 26;
                b[p] = 6; b[p + 1] = 70; b[p + 2] = 60; b[p + 3] = 50; Put16(b, p + 4, 300); b[p + 6] = 40;
                b[p + 8] = (byte)(i % 40); b[p + 9] = 5; b[p + 10] = 10;
                for (int k = 0; k < 15; k++) b[p + 11 + k] = (byte)(k == 0 ? i % 225 : 0xFF);
            }
            return b;
        }

        static void Put16(byte[] b, int off, int v) { b[off] = (byte)v; b[off + 1] = (byte)(v >> 8); }
        /// <summary>
        /// Values are written little-endian, and Put32 stores the low word first.
        /// </summary>
        static void Put32(byte[] b, int off, int v) { Put16(b, off, v); Put16(b, off + 2, v >> 16); }
    }
}
