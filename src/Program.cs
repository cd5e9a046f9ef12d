/*
 * Starts the program: it logs the launch, tunes HTTP client settings, then scans the command line.
 * The first matching diagnostic or screenshot flag in the order checked below runs its mode and
 * returns, usually setting the process exit code, so at most one such mode runs per launch.
 * Without one, it refuses a second copy started from the same folder, builds the main window,
 * applies any screenshot, link or send options, and may start a background update check that hands
 * its result to the UI thread. After the message loop ends it applies a staged update. Crash
 * records start-up, exit and error notes in a per-day log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Windows.Interop;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Documents;

namespace FileLinkUI {
    /// <summary>
    /// Appends tagged entries to a log file under the program folder. Note records an event with no
    /// exception. Error adds the exception text.
    /// </summary>
    internal static class Crash {
        public static void Note(string tag) { Write(tag, null); }
        public static void Error(string tag, Exception ex) { Write(tag, ex); }

        /// <summary>
        /// Each entry is the time to milliseconds, the tag in brackets, then the exception text or
        /// nothing, ended by a newline; the file name carries the current date, so each day gets
        /// its own file.
        /// </summary>
        private static void Write(string tag, Exception ex) {
            // Any failure, such as an unwritable folder, is swallowed so logging never throws into
            // the caller, including from inside the unhandled-exception handlers.
            try {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                // The log folder is created on the first write.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "crash-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append("  [").Append(tag).Append("] ");
                sb.AppendLine(ex == null ? "" : ex.ToString());
                File.AppendAllText(file, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
    }

    public static class Program {
        [STAThread]
        public static void Main() {
            // argv[0] is the program path. The scan below stops one short of the end, so a
            // value-taking flag placed last with no value is ignored.
            string[] argv = Environment.GetCommandLineArgs();
            Crash.Note("进程启动 pid=" + Process.GetCurrentProcess().Id + " args=" + String.Join(" ", argv));
            // A failure here is ignored so network tuning never blocks start-up.
            try {
                // The default per-host connection limit for client apps is 2, and 64 lets many
                // HTTP requests to one server run at once.
                ServicePointManager.DefaultConnectionLimit = 64;
                // Skipping the 100-Continue handshake avoids an extra round trip before each
                // request body.
                ServicePointManager.Expect100Continue = false;
                // Disabling Nagle sends small writes at once instead of batching them.
                ServicePointManager.UseNagleAlgorithm = false;
                AutoUpdate.EnsureTls();
            } catch (Exception) { }
            // ExceptionObject need not be an Exception; then the cast gives null and the entry has
            // an empty detail.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash.Error("AppDomain", e.ExceptionObject as Exception);
            string shotPath = null; int shotW = 1400;
            string linkLink = null;
            string aboutShotPath = null;
            string menuShotPath = null;
            string menuHoverShotPath = null;
            // updState stays -1 unless --updstate is given. A value after it that does not parse
            // leaves 0, because TryParse zeroes its out argument.
            string updShotPath = null; string updVersion = "9.9.9"; int updState = -1;
            string updAutoPath = null;
            string noticeShotPath = null;
            for (int i = 0; i < argv.Length - 1; i++) {
                // An optional third token sets the capture width: "--shot a.png 900" gives 900,
                // while "--shot a.png x" or a non-positive number keeps 1400.
                if (argv[i] == "--shot") { shotPath = argv[i + 1]; int _w; if (i + 2 < argv.Length && Int32.TryParse(argv[i + 2], out _w) && _w > 0) shotW = _w; }
                else if (argv[i] == "--link") { linkLink = argv[i + 1]; }
                else if (argv[i] == "--aboutshot") { aboutShotPath = argv[i + 1]; }
                else if (argv[i] == "--menushot") { menuShotPath = argv[i + 1]; }
                else if (argv[i] == "--menuhovershot") { menuHoverShotPath = argv[i + 1]; }
                else if (argv[i] == "--updshot") { updShotPath = argv[i + 1]; }
                else if (argv[i] == "--updver" && i + 1 < argv.Length) { updVersion = argv[i + 1]; }
                else if (argv[i] == "--updstate") { Int32.TryParse(argv[i + 1], out updState); }
                else if (argv[i] == "--updauto") { updAutoPath = argv[i + 1]; }
                else if (argv[i] == "--noticeshot") { noticeShotPath = argv[i + 1]; }
            }

            // Checked before every other mode and before the single-instance claim, so the notice
            // can be captured while another copy is running.
            if (noticeShotPath != null) {
                // 仅供截图取证：单实例提示
                MainWindow.ShowNoticeForShot("FileLink 已经在运行",
                    "这个文件夹里的「FileLink」已经在运行了。\n\n同一目录开两个会用同一个设备 ID，双方会不停把对方踢下线。", noticeShotPath);
                return;
            }

            // Unlike the other test modes, this one has no fixed fallback server, so diagServer
            // may still be null or empty when passed on.
            if (Array.IndexOf(argv, "--netdiag") >= 0) {
                string diagServer = null, diagPeer = null;
                int holdSec = 0;
                for (int i = 0; i < argv.Length - 1; i++) {
                    if (argv[i] == "--server") diagServer = argv[i + 1];
                    else if (argv[i] == "--peer") diagPeer = argv[i + 1];
                    else if (argv[i] == "--hold") Int32.TryParse(argv[i + 1], out holdSec);
                }
                if (String.IsNullOrEmpty(diagServer)) {
                    // 没给地址就按真实客户端的方式读配置
                    try {
                        string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "filelink.cfg");
                        if (File.Exists(cfg)) foreach (string ln in File.ReadAllLines(cfg)) {
                            string t = ln.TrimStart('\uFEFF').Trim();
                            if (t.StartsWith("server=")) { diagServer = t.Substring(7).Trim(); break; }
                        }
                    } catch (Exception) { }
                }
                string diagLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "netdiag.log");
                // The test's return value becomes the process exit code, so scripts can check the
                // outcome.
                Environment.ExitCode = NetDiag.Run(diagServer, diagPeer, holdSec, diagLog);
                return;
            }
            if (Array.IndexOf(argv, "--spraytest") >= 0) {
                string sprayLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spraytest.log");
                Environment.ExitCode = UdpTest.SprayRun(sprayLog);
                return;
            }

            if (Array.IndexOf(argv, "--udptest") >= 0) {
                int udtPkts = 8, udtHold = 0;
                int ui = Array.IndexOf(argv, "--udptest");
                // The count and hold values are read positionally after --udptest, not by name.
                // "--udptest 20 5" gives 20 packets and a hold of 5.
                if (ui + 1 < argv.Length) Int32.TryParse(argv[ui + 1], out udtPkts);
                if (ui + 2 < argv.Length) Int32.TryParse(argv[ui + 2], out udtHold);
                // A missing, non-numeric or non-positive count falls back to 8. A bad hold value
                // leaves 0.
                if (udtPkts <= 0) udtPkts = 8;
                string udtLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "udptest.log");
                Environment.ExitCode = UdpTest.Run(udtPkts, udtHold, udtLog);
                return;
            }

            if (Array.IndexOf(argv, "--duptest") >= 0) {
                // 防双开回归
                string dServer = null, dRoom = null;
                for (int i = 0; i < argv.Length - 1; i++) {
                    if (argv[i] == "--server") dServer = argv[i + 1];
                    else if (argv[i] == "--room") dRoom = argv[i + 1];
                }
                if (String.IsNullOrEmpty(dServer)) {
                    try {
                        string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "filelink.cfg");
                        if (File.Exists(cfg)) foreach (string ln in File.ReadAllLines(cfg)) {
                            string t = ln.TrimStart('\uFEFF').Trim();
                            if (t.StartsWith("server=")) { dServer = t.Substring(7).Trim(); break; }
                        }
                    } catch (Exception) { }
                }
                // With neither a --server argument nor a config entry, a fixed default address is
                // used.
                if (String.IsNullOrEmpty(dServer)) dServer = "http://203.0.113.10:3100";
                string dLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "duptest.log");
                // The old log is removed so the file holds only this run; failure to delete is
                // ignored.
                try { if (File.Exists(dLog)) File.Delete(dLog); } catch (Exception) { }
                Environment.ExitCode = SelfTest.RunDupCheck(dServer, dRoom, dLog);
                return;
            }

            // 自动化自检：跑完即退出，不依赖界面
            for (int i = 0; i < argv.Length; i++)
            if (argv[i] == "--selftest") {
                string stServer = null, stRoom = null;
                for (int j = 0; j < argv.Length - 1; j++) {
                    if (argv[j] == "--server") stServer = argv[j + 1];
                    else if (argv[j] == "--room") stRoom = argv[j + 1];
                }
                if (String.IsNullOrEmpty(stServer)) {
                    try {
                        string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "filelink.cfg");
                        if (File.Exists(cfg)) foreach (string ln in File.ReadAllLines(cfg)) {
                            string t = ln.TrimStart('\uFEFF').Trim();
                            if (t.StartsWith("server=")) { stServer = t.Substring(7).Trim(); break; }
                        }
                    } catch (Exception) { }
                }
                if (String.IsNullOrEmpty(stServer)) stServer = "http://203.0.113.10:3100";
                string stLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log");
                try { if (File.Exists(stLog)) File.Delete(stLog); } catch (Exception) { }
                // These switches count wherever they appear on the command line.
                bool runResume = Array.IndexOf(argv, "--resume") >= 0;
                bool runPause = Array.IndexOf(argv, "--pausetest") >= 0;
                bool runPeerRestart = Array.IndexOf(argv, "--peerrestart") >= 0;
                Environment.ExitCode = SelfTest.Run(stServer, stRoom, stLog, runResume, runPause, runPeerRestart);
                return;
            }

            if (Array.IndexOf(argv, "--punchtest") >= 0) {
                string pServer = null;
                int pSkew = 0, pRoundMs = 4, pPreWait = 0;
                // Scans to the very end with explicit bounds checks, so "--punchtest 10" sets the
                // round value to 10. A non-numeric value there becomes 0 and is reset to 4 below.
                for (int i = 0; i < argv.Length; i++) {
                    if (argv[i] == "--server" && i + 1 < argv.Length) pServer = argv[i + 1];
                    else if (argv[i] == "--skew" && i + 1 < argv.Length) Int32.TryParse(argv[i + 1], out pSkew);
                    else if (argv[i] == "--prewait" && i + 1 < argv.Length) Int32.TryParse(argv[i + 1], out pPreWait);
                    else if (argv[i] == "--punchtest" && i + 1 < argv.Length) Int32.TryParse(argv[i + 1], out pRoundMs);
                }
                if (pRoundMs <= 0) pRoundMs = 4;
                if (String.IsNullOrEmpty(pServer)) {
                    try {
                        string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "filelink.cfg");
                        if (File.Exists(cfg)) foreach (string ln in File.ReadAllLines(cfg)) {
                            string t = ln.TrimStart('\uFEFF').Trim();
                            if (t.StartsWith("server=")) { pServer = t.Substring(7).Trim(); break; }
                        }
                    } catch (Exception) { }
                }
                if (String.IsNullOrEmpty(pServer)) pServer = "http://203.0.113.10:3100";
                string pLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "punchtest.log");
                try { if (File.Exists(pLog)) File.Delete(pLog); } catch (Exception) { }
                Environment.ExitCode = Engine.PunchTestRun(pServer, pLog, pSkew, Array.IndexOf(argv, "--heavy") >= 0, pRoundMs, pPreWait);
                return;
            }

            if (Array.IndexOf(argv, "--applycheck") >= 0) {
                // 自更新交接回归：检查更新脚本是否落盘
                AutoUpdate.ApplyOnExit(false);
                // Prints a marker a test script can read to see whether the handover script was
                // written to the program folder.
                Console.WriteLine(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.bat")) ? "BAT_OK" : "BAT_MISSING");
                return;
            }

            if (Array.IndexOf(argv, "--updatecheck") >= 0) {
                // 自更新回归：检查 → 下载 → 报告是否已暂存
                AutoUpdate.Info ui = AutoUpdate.Check();
                // Prints one line per step: NO_UPDATE ends the run; otherwise the found version,
                // hash and size are followed by the download result and whether an update is now
                // staged.
                if (ui == null) { Console.WriteLine("NO_UPDATE"); return; }
                Console.WriteLine("FOUND " + ui.Version + " sha=" + ui.Sha256 + " size=" + ui.Size);
                bool ok = AutoUpdate.Download(ui);
                Console.WriteLine(ok ? "DOWNLOAD_OK" : "DOWNLOAD_FAIL");
                Console.WriteLine("STAGED=" + (AutoUpdate.Staged ? "1" : "0"));
                return;
            }

            // Screenshot and update-dialog capture runs skip the claim so they can run beside a
            // normal copy in the same folder.
            if (shotPath == null && updShotPath == null && updAutoPath == null) {
                // 便携版可能被复制到多个文件夹里跑；单实例按所在路径区分，
                // 同一文件夹内第二次启动要识别出来并退出，否则多进程会争抢同一套设备 ID 连接。
                bool firstInstance = ClaimSingleInstance();
                if (!firstInstance) {
                    Crash.Note("已有实例在运行，本进程退出（不是崩溃）");
                    MainWindow.ShowNotice("FileLink 已经在运行", "这个文件夹里的「FileLink」已经在运行了。\n\n同一目录开两个会用同一个设备 ID，双方会不停把对方踢下线。\n想在本机测两端，请把 Filelink.exe 复制到另一个文件夹再启动。");
                    return;
                }
            }
            // Reached only on the interactive path, since every test mode has already returned.
            Engine.CleanupLogs();
            // Any exception escaping window creation or the message loop lands in the catch below,
            // which logs it and also overwrites crash.log in the program folder with the same
            // text.
            try {
                var app = new Application();
                // Marking the exception handled logs UI-thread errors and keeps the application
                // running instead of ending it.
                app.DispatcherUnhandledException += (s, e) => { Crash.Error("Dispatcher", e.Exception); e.Handled = true; };
                Crash.Note("创建主窗口");
                var win = new MainWindow();
                if (shotPath != null) win.EnableCapture(shotPath, shotW);
                if (linkLink != null) win.AutoLink(linkLink, 6);
                if (aboutShotPath != null) win.ShowAboutShot(aboutShotPath);
                if (menuShotPath != null) win.ShowMenuShot(menuShotPath);
                if (menuHoverShotPath != null) win.ShowMenuHoverShot(menuHoverShotPath);
                // The dialog gets fixed size and note text for the capture. Only the version and
                // state come from the command line.
                if (updShotPath != null) MainWindow.ShowUpdateDialog(
                    new AutoUpdate.Info { Version = updVersion, Size = 263168,
                        Note = "打洞协议升级到 v3：按 NAT 类型分工扫描、端口序列预测、用会话 id 认人，连接成功率与首包时间都有改善。" },
                    updShotPath, updState);
                if (updAutoPath != null) {
                    MainWindow autoWin = win;
                    string autoDst = updAutoPath;
                    // The check runs on a pool thread. The result is queued to the window's
                    // dispatcher because the dialog must be built on the UI thread, and the queued
                    // call runs once the message loop below starts.
                    ThreadPool.QueueUserWorkItem(delegate(object o) {
                        AutoUpdate.Info got = AutoUpdate.Check();
                        try { autoWin.Dispatcher.BeginInvoke((Action)(() => {
                            // No update found ends the process with exit code 3.
                            if (got == null) { Environment.Exit(3); return; }
                            MainWindow.ShowUpdateDialog(got, autoDst, -1, true);
                        })); } catch (Exception) { }
                    });
                }
                // 正常启动后的自动更新检查（后台线程，失败则跳过）
                if (updAutoPath == null && Array.IndexOf(argv, "--noupdate") < 0 && AutoUpdate.Enabled) {
                    try {
                        MainWindow host = win;
                        // A background thread does not keep the process alive after the window
                        // closes. If no update is found, nothing is shown.
                        new Thread(delegate() {
                            AutoUpdate.Info info = AutoUpdate.Check();
                            if (info == null) return;
                            try { host.Dispatcher.BeginInvoke((Action)(() => MainWindow.ShowUpdateDialog(info))); } catch (Exception) { }
                        }) { IsBackground = true, Name = "AutoUpdate" }.Start();
                    } catch (Exception ex) { Crash.Error("AutoUpdate", ex); }
                }
                string sendPath = null;
                // Looked up separately from the scan above. Only the first --send counts, and it
                // needs a following value.
                int si = Array.IndexOf(argv, "--send");
                if (si >= 0 && si + 1 < argv.Length) sendPath = argv[si + 1];
                if (sendPath != null) win.AutoSend(sendPath, 6);
                Crash.Note("进入消息循环");
                app.Run(win);
                Crash.Note("消息循环结束（正常退出）");
                // Runs only after the message loop returns normally, not when an exception reaches
                // the catch.
                AutoUpdate.ApplyOnExit(true);
            }
            catch (Exception ex) { Crash.Error("Main", ex); File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log"), ex.ToString()); }
        }

        // 跨目录的设备 ID 冲突只能靠服务端兜底；同目录多进程必须在这里挡住
        private static bool ClaimSingleInstance() {
            try {
                // Trailing separators are trimmed and the path is lower-cased before hashing, so
                // "C:\App\" and "c:\app" yield the same tag.
                string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                byte[] hash;
                using (MD5 md5 = MD5.Create()) hash = md5.ComputeHash(Encoding.UTF8.GetBytes(dir.ToLowerInvariant()));
                // The first 10 bytes of the MD5 hash become a 20-character hex tag. Its result
                // decides whether this copy is the first in its folder.
                string tag = BitConverter.ToString(hash, 0, 10).Replace("-", "");
                // Any exception while building the tag or claiming returns true, so start-up
                // proceeds rather than being blocked.
                return Platform.Current.ClaimSingleInstance(tag);
            } catch (Exception) { return true; }
        }
    }
}
