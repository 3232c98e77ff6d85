/*
 * Starts the packed program with CreateProcess and polls its memory every few milliseconds until
 * the code section passes three unpacked-and-stable checks. It then copies the full 0x87000-byte
 * image out of the process and terminates it. BuildImportSection produces a 0x2000-byte import
 * block that is laid over the image at 0x85000. The PE headers are then rewritten so that the
 * entry point, section table and import directory describe the dumped layout, in which every byte
 * sits at a file offset equal to its RVA. The result is saved next to the input and started once
 * through the shell by SelfRun, whose outcome is stored in LastSelfTestOk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace KongmingEditor
{
    // 孔明传 exe 解壳：把 EKD2W95.exe 跑起来让 PECompact 自己解开，
    // 从游戏进程里把已经解好的镜像读出来，加上重建的导入节，写成一个能
    // 直接双击开的 exe。不碰原文件。
    internal static class ExeUnpack
    {
        /// <summary>
        /// ReadAt adds this fixed base to every RVA it is given, so the dump is only correct if the
        /// process is loaded at this address.
        /// </summary>
        private const int BaseAddr = 0x00400000;
        private const int TextStart = 0x1000;          // .text 段起点，解壳写在这一段里
        private const int TextSize = 0x81000;          // 到 .data 段前为止
        /// <summary>
        /// The output layout is three blocks laid end to end: 0x1000 + 0x81000 = 0x82000 is where
        /// the second section starts, 0x82000 + 0x3000 = 0x85000 = ImportVa, and 0x85000 + 0x2000 =
        /// 0x87000 = ImageSize. If one of these constants changes, the others must still tile this
        /// way.
        /// </summary>
        private const int ImageSize = 0x87000;
        private const int ImportVa = 0x85000;
        private const int ImportSize = 0x2000;

        // 解壳后真实入口点的 RVA
        public const int DefaultOep = 0x48476;

        /// <summary>
        /// Only assigned near the end of Unpack, after the file is written. It is static and is not
        /// reset when Unpack throws earlier, so it can still hold the result of a previous call.
        /// </summary>
        public static bool LastSelfTestOk;

        // 顺序不能动——FirstThunk 用的是原镜像里的 IAT 位置，顺序错了程序直接崩。
        private static readonly string[] DLL_GDI32 =
        {
            "SetBkMode","GetDeviceCaps","SetTextColor","RealizePalette","SelectPalette",
            "DeleteObject","GetSystemPaletteEntries","CreatePalette","SetDIBColorTable","GetObjectA",
            "CreateDIBSection","SetStretchBltMode","AnimatePalette","PatBlt","GetTextMetricsA",
            "GetPaletteEntries","TextOutA","GetDIBits","BitBlt","DeleteDC",
            "CreateFontA","CreateCompatibleDC","CreateDIBitmap","SetMapMode","SelectObject"
        };
        /// <summary>
        /// BuildImportSection binds entry i of each list to that DLL's IAT RVA plus 4*i. Inserting
        /// or reordering a name therefore rebinds every name after it. The lists hold 25, 51, 54, 3
        /// and 2 names, which gives the 135 functions logged by Unpack.
        /// </summary>
        private static readonly string[] DLL_KERNEL32 =
        {
            "OpenFile","GetDriveTypeA","_hwrite","_lclose","SetErrorMode",
            "GetModuleHandleA","LockResource","WriteFile","IsBadWritePtr","SetUnhandledExceptionFilter",
            "HeapFree","IsBadReadPtr","HeapCreate","GetStdHandle","ReadFile",
            "GetOEMCP","GetACP","GetCPInfo","SetStdHandle","FlushFileBuffers",
            "LoadLibraryA","GetProcAddress","IsBadCodePtr","GetVersionExA","GlobalFree",
            "GlobalUnlock","GlobalLock","GlobalAlloc","GetTickCount","ExitProcess",
            "GetCurrentDirectoryA","CreateFileA","CloseHandle","GetLastError","WideCharToMultiByte",
            "HeapReAlloc","GetFileType","SetFilePointer","RtlUnwind","_hread",
            "GetStartupInfoA","GetCommandLineA","GetVersion","FreeEnvironmentStringsA","HeapSize",
            "HeapAlloc","UnhandledExceptionFilter","GetModuleFileNameA","GetEnvironmentStrings","FreeEnvironmentStringsW",
            "GetEnvironmentStringsW"
        };
        private static readonly string[] DLL_USER32 =
        {
            "EnableMenuItem","GetSubMenu","UnhookWindowsHookEx","GetWindowThreadProcessId","GetActiveWindow",
            "SetWindowsHookExA","GetClientRect","InvalidateRect","UpdateWindow","CallNextHookEx",
            "ClientToScreen","SetWindowPos","CheckMenuItem","DestroyMenu","DrawMenuBar",
            "MessageBoxA","wvsprintfA","PostMessageA","WinHelpA","ShowWindow",
            "DispatchMessageA","TranslateMessage","PeekMessageA","ScreenToClient","GetCursorPos",
            "GetSystemMetrics","SystemParametersInfoA","MoveWindow","GetWindowRect","EndPaint",
            "BeginPaint","PostQuitMessage","DefWindowProcA","DestroyWindow","LoadMenuA",
            "SetMenu","DialogBoxParamA","EndDialog","GetMenuItemCount","SetCursor",
            "GetMenu","GetMenuState","DestroyCursor","FindWindowA","IsIconic",
            "SendMessageA","GetLastActivePopup","BringWindowToTop","GetDC","ReleaseDC",
            "LoadIconA","RegisterClassA","CreateWindowExA","LoadCursorA"
        };
        private static readonly string[] DLL_WINMM = { "mciSendCommandA", "sndPlaySoundA", "timeGetTime" };
        private static readonly string[] DLL_COMDLG32 = { "GetOpenFileNameA", "GetSaveFileNameA" };

        // ---------- Win32 ----------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            /// <summary>
            /// cb must hold the marshalled size of this struct; Unpack sets it with Marshal.SizeOf
            /// before calling CreateProcess.
            /// </summary>
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars;
            public int dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        /// <summary>
        /// The command line is passed as a StringBuilder because the Unicode CreateProcess may
        /// write into that buffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcess(string app, StringBuilder cmd, IntPtr pa, IntPtr ta,
            bool inherit, int flags, IntPtr env, string dir,
            ref STARTUPINFO si, out PROCESS_INFORMATION pi);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr h, IntPtr addr, byte[] buf, int size, out IntPtr read);

        [DllImport("kernel32.dll")]
        private static extern bool TerminateProcess(IntPtr h, int code);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Reads into a temporary array and copies into buf only when the whole read succeeds. A
        /// failed read therefore leaves the destination untouched, which the page-by-page fallback
        /// in Unpack relies on to keep unreadable pages as zeros.
        /// </summary>
        private static bool ReadAt(IntPtr h, int rva, byte[] buf, int offset, int len)
        {
            var tmp = new byte[len];
            IntPtr read;
            if (!ReadProcessMemory(h, (IntPtr)(BaseAddr + rva), tmp, len, out read))
                return false;
            Array.Copy(tmp, 0, buf, offset, len);
            return true;
        }

        /// <summary>输出文件名：EKD2W95.exe → EKD2W95_Unpacked.EXE</summary>
        public static string TargetPath(string exePath)
        {
            // For example, a path ending in EKD2W95.exe gives EKD2W95_Unpacked.EXE in the same
            // folder; Unpack overwrites any existing file of that name.
            string dir = Path.GetDirectoryName(exePath);
            string name = Path.GetFileNameWithoutExtension(exePath);
            return Path.Combine(dir, name + "_Unpacked.EXE");
        }

        /// <summary>真起来试一次：8 秒内出现窗口就算能跑。</summary>
        private static bool SelfRun(string exePath)
        {
            try
            {
                // 用 UseShellExecute 走 Windows 的外壳，和真双击是同一条路。
                var psi = new ProcessStartInfo(exePath)
                {
                    WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(exePath)),
                    UseShellExecute = true,
                };
                // With UseShellExecute, Process.Start can return null when no new process is
                // created; that counts as a failed test.
                var p = Process.Start(psi);
                if (p == null) return false;
                bool ok = false;
                var t0 = DateTime.Now;
                while ((DateTime.Now - t0).TotalSeconds < 8)
                {
                    // Polls every 300 ms for at most 8 seconds. Refresh discards cached process
                    // data so that HasExited and MainWindowHandle are queried again. If the
                    // process exits before a window appears, the result stays false.
                    Thread.Sleep(300);
                    p.Refresh();
                    if (p.HasExited) break;
                    if (p.MainWindowHandle != IntPtr.Zero) { ok = true; break; }
                }
                // Kill is guarded because the process can exit between the check and the call; the
                // test result is returned either way.
                try { if (!p.HasExited) { p.Kill(); p.WaitForExit(3000); } } catch { }
                return ok;
            }
            catch { return false; }
        }

        /// <summary>oepRva：解壳后的真实程序入口点的 RVA（一般用 DefaultOep）。</summary>
        public static string Unpack(string exePath, int oepRva, Action<string> log)
        {
            // Same as the four-argument overload with no extra delay after unpacking is detected.
            return Unpack(exePath, oepRva, log, 0);
        }

        /// <summary>extraWaitMs：解壳完成检测通过后，再多等这么久，让游戏把初始化跑完。默认 0。</summary>
        public static string Unpack(string exePath, int oepRva, Action<string> log, int extraWaitMs)
        {
            if (!File.Exists(exePath)) throw new Exception("找不到文件：" + exePath);
            // Matches by file name without extension, so any running process with that name blocks
            // unpacking, not only one started from this path.
            string procName = Path.GetFileNameWithoutExtension(exePath);
            if (Process.GetProcessesByName(procName).Length > 0)
                throw new Exception("游戏现在正在运行（" + procName + "）。请先把游戏窗口关掉，再点解密。");

            log("① 启动加壳程序，等它自己解壳…");
            var si = new STARTUPINFO();
            si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
            // Quoted so that a path containing spaces reaches the program as a single argument.
            var cmd = new StringBuilder("\"" + exePath + "\"");

            PROCESS_INFORMATION pi;
            // CREATE_NO_WINDOW = 0x08000000
            if (!CreateProcess(null, cmd, IntPtr.Zero, IntPtr.Zero, false, 0x08000000,
                IntPtr.Zero, Path.GetDirectoryName(exePath), ref si, out pi))
                throw new Exception("启动失败，错误码 " + Marshal.GetLastWin32Error());

            const int PROCESS_ALL_ACCESS = 0x001F0FFF;
            // A second, full-access handle is opened by process id for the memory reads. If that
            // fails, the child is terminated through pi.hProcess before throwing, so it does not
            // keep running.
            IntPtr h = OpenProcess(PROCESS_ALL_ACCESS, false, pi.dwProcessId);
            if (h == IntPtr.Zero)
            {
                TerminateProcess(pi.hProcess, 0);
                CloseHandle(pi.hProcess);
                CloseHandle(pi.hThread);
                throw new Exception("无法打开游戏进程");
            }

            // The finally block below terminates the process and closes the handles whether
            // detection succeeds, times out or throws.
            byte[] image = null;
            try
            {
                // 完成条件：
                //   (1) .text 开头是 55 8B EC（push ebp; mov ebp,esp），
                //   (2) 0x4EB70 起 64 字节都不大于 0x28，
                //   (3) 连续读两次 .text 完全一致。
                var code = new byte[0x10];
                // eip receives the 64 bytes at RVA 0x4EB70 for the second check; buf and buf2 are
                // two full 0x81000-byte reads of .text compared for the third.
                var eip = new byte[0x40];
                var buf = new byte[TextSize];
                var buf2 = new byte[TextSize];
                bool unpacked = false;
                var t0 = DateTime.Now;
                const int MaxWaitSec = 12;
                // Any failed read or check sleeps 2 ms and restarts from the first check, so all
                // three must pass in the same round before 12 seconds run out.
                while ((DateTime.Now - t0).TotalSeconds < MaxWaitSec)
                {
                    if (!ReadAt(h, TextStart, code, 0, code.Length)) { Thread.Sleep(2); continue; }
                    if (code[0] != 0x55 || code[1] != 0x8B || code[2] != 0xEC) { Thread.Sleep(2); continue; }

                    if (!ReadAt(h, 0x4EB70, eip, 0, eip.Length)) { Thread.Sleep(2); continue; }
                    bool stubGone = true;
                    for (int i = 0; i < eip.Length; i++)
                        if (eip[i] > 0x28) { stubGone = false; break; }
                    if (!stubGone) { Thread.Sleep(2); continue; }

                    if (!ReadAt(h, TextStart, buf, 0, TextSize)) { Thread.Sleep(2); continue; }

                    // 连续读两次，确认稳定（防止读到解壳尚未完成的中间态）
                    if (!ReadAt(h, TextStart, buf2, 0, TextSize)) { Thread.Sleep(2); continue; }
                    // The first byte that differs between the two reads makes the loop sleep and
                    // try again.
                    bool same = true;
                    for (int i = 0; i < TextSize; i++)
                        if (buf[i] != buf2[i]) { same = false; break; }
                    if (same) { unpacked = true; break; }
                    Thread.Sleep(2);
                }
                if (!unpacked)
                    throw new Exception("等了 " + MaxWaitSec + " 秒没等到解壳完成（可能这个 exe 不是 PECompact 加壳，或者入口点/版本不一样）。");
                log("② 解壳完成，正在抓取内存镜像…");

                // A value of zero or below skips the extra delay.
                if (extraWaitMs > 0)
                {
                    log("   （再等 " + extraWaitMs + " 毫秒，让游戏把初始化跑完）");
                    Thread.Sleep(extraWaitMs);
                }

                image = new byte[ImageSize];
                // One read of the whole image is tried first. If it fails, each 0x1000-byte page
                // is read on its own, and pages that still fail stay zero because the array was
                // just allocated.
                if (!ReadAt(h, 0, image, 0, ImageSize))
                {
                    // 有些页可能读失败（虚拟页没提交），逐页读
                    for (int rva = 0; rva < ImageSize; rva += 0x1000)
                    {
                        int len = Math.Min(0x1000, ImageSize - rva);
                        ReadAt(h, rva, image, rva, len);
                    }
                }
            }
            finally
            {
                TerminateProcess(h, 0);
                CloseHandle(h);
                CloseHandle(pi.hProcess);
                CloseHandle(pi.hThread);
            }

            log("③ 重建导入表（135 个函数 / 5 个系统 DLL）…");
            byte[] imp = BuildImportSection(log);
            // Overwrites image bytes 0x85000 to 0x86FFF with the built section, replacing whatever
            // the process held there.
            Array.Copy(imp, 0, image, ImportVa, ImportSize);

            // 改 PE 头
            int e_lfanew = BitConverter.ToInt32(image, 0x3C);
            // The 16-bit value at e_lfanew + 0x14 is the PE SizeOfOptionalHeader field. secTbl
            // therefore lands after the 4-byte signature, the 20-byte file header and the optional
            // header, which is where the section table begins.
            int optHdrSize = BitConverter.ToUInt16(image, e_lfanew + 0x14);
            int secTbl = e_lfanew + 0x18 + optHdrSize;

            // In the 32-bit optional header, which starts at e_lfanew + 0x18, AddressOfEntryPoint,
            // SizeOfImage and SizeOfHeaders sit at offsets 0x10, 0x38 and 0x3C.
            Put32(image, e_lfanew + 0x28, oepRva);       // AddressOfEntryPoint
            Put32(image, e_lfanew + 0x50, ImageSize);    // SizeOfImage
            Put32(image, e_lfanew + 0x54, 0x1000);       // SizeOfHeaders

            // 导入目录（DataDirectory[1]）
            Put32(image, e_lfanew + 0x18 + 0x60 + 0x08, ImportVa);
            // DataDirectory starts 0x60 into the optional header, so +0x08 and +0x0C are the RVA
            // and size of entry 1. The size 0x78 is 6 descriptors of 20 bytes: five DLL entries
            // plus the zero terminator.
            Put32(image, e_lfanew + 0x18 + 0x60 + 0x0C, 0x78);

            // 节数改成 3
            Put16(image, e_lfanew + 0x06, 3);
            Put32(image, 0x53C78, 0);

            // 第一节 .text（0x1000）：Characteristics 补上可写位
            int sec0 = secTbl;
            // Raw size equals virtual size and PointerToRawData equals the RVA because the file is
            // the memory dump itself.
            Put32(image, sec0 + 0x08, TextSize);
            Put32(image, sec0 + 0x10, TextSize);
            Put32(image, sec0 + 0x14, TextStart);               // PointerToRawData
            // Keeps the dumped Characteristics and only ORs in IMAGE_SCN_MEM_WRITE, 0x80000000.
            Put32(image, sec0 + 0x24, BitConverter.ToUInt32(image, sec0 + 0x24) | 0x80000000); // + MEM_WRITE

            // 第二节：紧接在 .text 之后
            int sec1 = secTbl + 40;
            // Covers 0x82000 to 0x84FFF. Only its sizes and file offset are written, so its name,
            // VirtualAddress and flags come from the dumped header.
            Put32(image, sec1 + 0x08, 0x3000);
            Put32(image, sec1 + 0x10, 0x3000);
            Put32(image, sec1 + 0x14, TextStart + TextSize);

            // 第三节 .idata2：放重建的导入节
            int sec2 = secTbl + 80;
            // The third header is filled here so that its VirtualAddress and PointerToRawData both
            // equal ImportVa, matching where the import block was copied into image.
            byte[] name = Encoding.ASCII.GetBytes(".idata2");
            Array.Copy(name, 0, image, sec2 + 0, name.Length);
            Put32(image, sec2 + 0x08, ImportSize);              // VirtualSize
            Put32(image, sec2 + 0x0C, ImportVa);                // VirtualAddress
            Put32(image, sec2 + 0x10, ImportSize);              // SizeOfRawData
            Put32(image, sec2 + 0x14, ImportVa);                // PointerToRawData
            Put32(image, sec2 + 0x24, 0xC0000040);              // Characteristics：可读可写已初始化

            string outPath = TargetPath(exePath);
            File.WriteAllBytes(outPath, image);
            // Guards against a partial write: the file must be exactly the 0x87000-byte image.
            if (new FileInfo(outPath).Length != ImageSize) throw new Exception("写出的文件大小不对");
            log("④ 已生成：" + outPath + "（" + ImageSize.ToString("N0") + " 字节）");

            log("⑤ 自检：启动一次产物，看能不能进游戏…");
            // A failed self-test only logs a warning and the path is still returned, so callers
            // must check LastSelfTestOk before using the file.
            LastSelfTestOk = SelfRun(outPath);
            if (LastSelfTestOk)
                log("   ✔ 自检通过：窗口已正常出现（已自动关掉）");
            else
                log("   ✘ 自检没通过：窗口没出来，先别拿它替换游戏主程序");

            return outPath;
        }

        /// <summary>建导入节：描述符表、函数名、INT、DLL 名。
        /// OriginalFirstThunk 指向新建的 INT，FirstThunk 仍用原镜像里的 IAT 位置。</summary>
        private static byte[] BuildImportSection(Action<string> log)
        {
            // Index d links the three arrays: the module name, the RVA of its import address table
            // in the dumped image, and its function list. Each IAT block spans count+1 four-byte
            // slots, for example 0x772A8 + 26*4 = 0x77310 after gdi32's 25 names.
            var dlls = new[] { "gdi32.dll", "kernel32.dll", "user32.dll", "winmm.dll", "comdlg32.dll" };
            var iat = new[] { 0x772A8, 0x77310, 0x773E0, 0x774BC, 0x774CC };
            var funcs = new[] { DLL_GDI32, DLL_KERNEL32, DLL_USER32, DLL_WINMM, DLL_COMDLG32 };

            // Zero-filled, so fields that are not written stay 0; any write past 0x2000 throws.
            var sec = new byte[ImportSize];

            // 描述符表之后放函数名（Hint/Name）
            int dst = (dlls.Length + 1) * 20;                            // 5 条 DLL 条目 + 1 条空尾
            // dst starts at (5+1)*20 = 120, just past the descriptor table.
            var nmOff = new Dictionary<string, int>(StringComparer.Ordinal);

            // 函数名去重写入
            foreach (var list in funcs)
            {
                // Each entry is a 2-byte hint left at 0, the ASCII name and a terminator, padded
                // to an even offset. For example, SetBkMode at 120 ends at 132, GetDeviceCaps runs
                // from 132 to 148, and SetTextColor from 148 to 163, padded to 164. A name already
                // written reuses its first offset.
                foreach (var f in list)
                {
                    if (nmOff.ContainsKey(f)) continue;
                    nmOff[f] = dst;
                    byte[] nm = Encoding.ASCII.GetBytes(f);
                    Array.Copy(nm, 0, sec, dst + 2, nm.Length);
                    dst = dst + 2 + nm.Length + 1;
                    if ((dst & 1) != 0) dst++;
                }
            }

            // Rounds up to a multiple of 4 so that the thunk arrays are 4-byte aligned.
            if ((dst & 3) != 0) dst += 4 - (dst & 3);

            // INT：每个 DLL 一串，0 结尾
            var thunkOff = new int[funcs.Length];
            // Each DLL gets one RVA per import, in list order, pointing at its Hint/Name entry,
            // followed by a zero entry. thunkOff[d] records where each array starts for its
            // descriptor.
            for (int d = 0; d < funcs.Length; d++)
            {
                thunkOff[d] = dst;
                foreach (var f in funcs[d])
                {
                    Put32(sec, dst, ImportVa + nmOff[f]);
                    dst += 4;
                }
                Put32(sec, dst, 0);
                dst += 4;
            }

            // DLL 名
            var dllNameOff = new int[dlls.Length];
            // DLL names are zero-terminated without padding; a name repeated ignoring case shares
            // the first copy.
            var posted = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int d = 0; d < dlls.Length; d++)
            {
                if (posted.ContainsKey(dlls[d]))
                    dllNameOff[d] = posted[dlls[d]];
                else
                {
                    dllNameOff[d] = posted[dlls[d]] = dst;
                    byte[] nm = Encoding.ASCII.GetBytes(dlls[d]);
                    Array.Copy(nm, 0, sec, dst, nm.Length);
                    dst += nm.Length + 1;
                }
            }

            // 导入描述符表
            int td = 0;
            // Descriptors occupy offsets 0 to 99, and the all-zero entry at 100 to 119 marks the
            // end of the table for the loader.
            for (int d = 0; d < dlls.Length; d++)
            {
                Put32(sec, td, ImportVa + thunkOff[d]);     // OriginalFirstThunk (INT)
                Put32(sec, td + 4, 0);                      // TimeDateStamp
                Put32(sec, td + 8, 0);                      // ForwarderChain
                Put32(sec, td + 12, ImportVa + dllNameOff[d]);  // Name
                Put32(sec, td + 16, iat[d]);                // FirstThunk (IAT)
                td += 20;
            }
            // 空描述符结尾
            Put32(sec, td, 0); Put32(sec, td + 4, 0); Put32(sec, td + 8, 0);
            Put32(sec, td + 12, 0); Put32(sec, td + 16, 0);

            // dst is the count of bytes used from the start of the section.
            if (log != null) log("   导入节占用 0x" + dst.ToString("X") + " 字节");
            return sec;
        }

        /// <summary>
        /// Stores the low 32 bits little-endian; the uint overload casts and keeps the bit pattern,
        /// for example 0xC0000040.
        /// </summary>
        private static void Put32(byte[] b, int off, int v)
        {
            b[off] = (byte)v; b[off + 1] = (byte)(v >> 8); b[off + 2] = (byte)(v >> 16); b[off + 3] = (byte)(v >> 24);
        }
        private static void Put32(byte[] b, int off, uint v) { Put32(b, off, (int)v); }
        private static void Put16(byte[] b, int off, int v) { b[off] = (byte)v; b[off + 1] = (byte)(v >> 8); }
    }
}
