/*
 * Chooses one of three modes from the arguments: a headless unpack, a headless equipment patch, or
 * the editor window. An --unpack argument wins over --equippatch, which wins over opening the
 * window. Each headless mode collects messages through a say callback into a StringBuilder, then
 * reloads its output with GameFile.Load as a check. It writes a UTF-8 log next to the input file
 * and exits with 0 on success or 1 otherwise.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace KongmingEditor
{
    static class Program
    {
        // 位图按 96 DPI 画好，但窗口默认标为 DPI 不感知。
        // 150%~200% 缩放下 Windows 会位图拉伸（文件列表文字糊、读取按钮模糊）。
        // 声明为 DPI 感知后由应用自己按真实 DPI 画，保持清晰。须在创建任何窗口前调用。
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args)
        {
            // The try/catch keeps a failing P/Invoke from stopping startup.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 无头解包入口（不进界面，解密后校验并写日志）
            foreach (string a in args)
                if (a.StartsWith("--unpack=")) { CliUnpack(a.Substring(9).Trim('"')); return; }

            // 把补丁接到指定的 exe 上（不进界面、不需要读取）
            string equipLocal = null, refLocal = null;
            // Later arguments overwrite earlier ones, so only the last --equippatch= and --ref=
            // count; each Substring length matches its prefix length.
            foreach (string a in args)
            {
                if (a.StartsWith("--equippatch=")) equipLocal = a.Substring(13).Trim('"');
                else if (a.StartsWith("--ref=")) refLocal = a.Substring(6).Trim('"');
            }
            // A --ref without --equippatch is ignored and the window opens.
            if (equipLocal != null) { CliEquipPatch(equipLocal, refLocal); return; }

            var f = new MainForm();
            // A first argument not starting with -- is opened as a game file.
            if (args.Length > 0 && !args[0].StartsWith("--")) f.LoadPath(args[0]);
            Application.Run(f);
        }

        static void CliUnpack(string path)
        {
            var log = new System.Text.StringBuilder();
            Action<string> say = s => { log.AppendLine(s); };
            // rc stays 1 unless unpacking and the verification reload both succeed.
            int rc = 1;
            string outPath = null;
            try
            {
                outPath = ExeUnpack.Unpack(path, ExeUnpack.DefaultOep, say);
                say("⑥ 校验解密产物（用修改器自己的识别逻辑读一遍）…");
                var g = GameFile.Load(outPath);
                say("   已识别：" + System.IO.Path.GetFileName(outPath) + "（" + g.Raw.Length + " 字节）"
                    + "成长@0x" + g.OffAtk.ToString("X") + "  装备@0x" + g.OffEquip.ToString("X")
                    + "  攻速@0x" + g.OffAgi.ToString("X") + "  地形@0x" + g.OffTerrainCost.ToString("X")
                    + (g.NamesFromExe ? "  兵种名 OK" : "  兵种名表未识别"));
                say("OK " + outPath);
                rc = 0;
            }
            catch (Exception ex) { say("FAIL " + ex.Message); }
            // Log write failures are swallowed so the exit code still reflects the result.
            try { System.IO.File.WriteAllText(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)), "unpack_log.txt"),
                log.ToString(), System.Text.Encoding.UTF8); } catch { }
            System.Environment.Exit(rc);
        }

        static void CliEquipPatch(string target, string refPath)
        {
            var log = new System.Text.StringBuilder();
            Action<string> say = s => { log.AppendLine(s); };
            int rc = 1;
            // An empty or missing --ref falls back to a fixed default reference path.
            if (refPath == null || refPath.Length == 0) refPath = "G:\\三国志孔明传\\EKD2W95.exe";
            say("目标：" + target);
            say("参照：" + refPath);
            try
            {
                // Apply signals failure by returning a non-empty message; thrown exceptions are
                // caught below as well.
                string err = EquipPatch.Apply(target, refPath, say);
                if (string.IsNullOrEmpty(err))
                {
                    // Success requires EquipTableOk after the reload; the counts logged come from
                    // the first unit only.
                    var g = GameFile.Load(target);
                    say("校验：equipOk=" + g.EquipTableOk + "  兵种名=" + g.NamesFromExe
                        + "  武器项=" + g.Units[0].WeaponCount + "  防具项=" + g.Units[0].ArmorCount);
                    if (!g.EquipTableOk) say("FAIL 补丁后仍然识别不到装备表");
                    else { say("OK " + target); rc = 0; }
                }
                else say("FAIL " + err);
            }
            catch (Exception ex) { say("FAIL " + ex.Message); }
            try { System.IO.File.WriteAllText(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(target)), "equippatch_log.txt"),
                log.ToString(), System.Text.Encoding.UTF8); } catch { }
            System.Environment.Exit(rc);
        }
    }
}
