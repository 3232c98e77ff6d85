/*
 * Copies an equipment-permission table and the code that reads it from a reference program file
 * into a target file. Apply rejects wrong sizes or a target that already passes HasEquipTable. It
 * then compares bytes 0x1000 to 0x4CFFF, taking the reference byte wherever a difference falls in
 * an allowed spot and returning an error at any other difference. Only after the copied table
 * passes HasEquipTable is a one-time backup made and the target overwritten, so every failure
 * leaves the file unchanged.
 */
using System;
using System.IO;

namespace KongmingEditor
{
    /// <summary>给没有装备许可表的主 EXE 打补丁：从带表的参照版把装备许可表和读表代码搬过来，
    /// 之后武器/防具两列就能编辑。</summary>
    internal static class EquipPatch
    {
        // 两处补丁区
        public const int PatchAOff = 0x0000C38E;    // 装备许可表桩 + 装备许可表
        /// <summary>
        /// Region A spans 0xC38E to 0xC7B3 and contains the table: 0xC3C8 + 1000 = 0xC7B0, four
        /// bytes before its end. Region B ends before 0x2A5E9 + 0xAA = 0x2A693.
        /// </summary>
        public const int PatchALen = 0x00000426;
        public const int PatchBOff = 0x0002A5E9;    // 读装备许可表的那几行检查代码
        public const int PatchBLen = 0x000000AA;

        // 装备许可表本身（1000 个 byte）
        public const int EquipTableOff = 0x0000C3C8;
        public const int EquipTableLen = 1000;

        // 表里只能是 0/1，至少有一个 1 才算有表。
        public static bool HasEquipTable(byte[] image)
        {
            // A short image returns false, any byte above 1 returns false immediately, and an
            // all-zero table also returns false.
            if (image.Length < EquipTableOff + EquipTableLen) return false;
            bool any = false;
            for (int i = 0; i < EquipTableLen; i++)
            {
                byte v = image[EquipTableOff + i];
                if (v > 1) return false;
                if (v == 1) any = true;
            }
            return any;
        }

        // 补丁区的边界
        static readonly int[] SameRanges = { 0x1000, PatchAOff, PatchAOff + PatchALen,
                                             PatchBOff, PatchBOff + PatchBLen, 0x4D2BC };

        static bool SameRange(byte[] a, byte[] b, int from, int to)
        {
            for (int i = from; i < to; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>校验 + 打补丁。targetPath 必须是 548,864 字节或 552,960 字节的未加壳版本，
        /// refPath 是带装备许可表的参照版。成功返回空串，否则返回原因。</summary>
        public static string Apply(string targetPath, string refPath, Action<string> log)
        {
            byte[] t = File.ReadAllBytes(targetPath), r = File.ReadAllBytes(refPath);
            // The target must be one of two exact sizes. The reference only needs a minimum size,
            // because only offsets below 0x4D000 are read.
            if (t.Length != 548864 && t.Length != 552960)
                return "目标文件大小不对（" + t.Length + " 字节），要未加壳的 548,864 / 552,960 版本。";
            if (r.Length < 548864)
                return "参照文件太小（" + r.Length + " 字节），要改良版那个 548,864 字节的 EKD2W95.exe。";
            if (HasEquipTable(t))
                return "这个文件本来就有装备许可表，不需要打补丁。";

            log("① 逐字节比对参照版与目标的代码区（0x1000–0x4D000）…");
            int diff = 0;
            int end = 0x4D000;
            for (int i = 0x1000; i < end; i++)
            {
                if (t[i] != r[i])
                {
                    // Besides the two regions, the single byte at 0xC278 may differ; all accepted
                    // changes go only into the in-memory copy t.
                    if (i == 0xC278)
                        t[i] = r[i];
                    else if (
                        (i >= PatchAOff && i < PatchAOff + PatchALen) ||
                        (i >= PatchBOff && i < PatchBOff + PatchBLen))
                        t[i] = r[i];
                    else
                        return "校验失败：参照版和目标在 0x" + i.ToString("X") + " 处不一致，说明不是同一份程序，"
                             + "不敢乱写，已中止（文件没动）。";
                    diff++;
                }
            }
            log("   ✔ 差异只落在三处补丁区，共改写 " + diff + " 字节");
            log("② 装备许可表桩与表：0x" + PatchAOff.ToString("X") + " 起 " + PatchALen + " 字节，"
                + "表 " + EquipTableLen + " 字节 @0x" + EquipTableOff.ToString("X"));
            log("③ 读取这张表的检查代码：0x" + PatchBOff.ToString("X") + " 起 " + PatchBLen + " 字节");

            // Confirms that the bytes taken from the reference form a valid table before anything
            // is written to disk.
            if (!HasEquipTable(t)) return "补丁写完后仍没检测到装备许可表，已中止（原文件没动）。";

            string bak = targetPath + ".noequip.bak";
            // The backup is made only when none exists, so a later run keeps the first backup
            // instead of replacing it.
            if (!File.Exists(bak)) { File.Copy(targetPath, bak, true); log("④ 原文件已备份：" + Path.GetFileName(bak)); }
            File.WriteAllBytes(targetPath, t);
            log("⑤ 完成：现在这个文件带装备许可表了，武器/防具两列可以正常编辑。");
            // An empty string means success; any other return value is the reason for failure.
            return "";
        }
    }
}
