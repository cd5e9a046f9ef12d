/*
 * Runs the --selftest and --duptest checks with real engines on this machine. Run starts two
 * engines in one room, sends a text and a file from 甲 to 乙 and compares what arrives; its
 * switches add an interrupted transfer that must resume from the partial file, a pause and
 * resume, and a receiver restart in the middle of a transfer. RunDupCheck starts two copies with
 * one device id in one room and checks that the server pushes each of them off in turn. Both
 * append a report to the log and return 0 for pass, 1 for fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FileLinkUI
{
    /// <summary>
    /// Static helpers behind the two command-line checks. Each check points Engine.LogFile at the
    /// log and ends in Report, so the exit code is 0 only when pass was set.
    /// </summary>
    internal static class SelfTest
    {
        // 文件内容的 SHA-256（十六进制）
        public static string Sha256File(string path)
        {
            // ComputeHash reads the stream in pieces, so neither the 6 MB sample nor the received
            // copy is loaded whole to be hashed.
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return Engine.Hex(sha.ComputeHash(fs), 32);
        }

        /// <summary>
        /// The switches are tested in the same order in the hook and in the branch below: pause,
        /// then resume, then restart. If several are set, only the first one runs. Every failure
        /// sets why and jumps to done, so both engines are stopped on every path.
        /// </summary>
        public static int Run(string server, string room, string logPath, bool runResume, bool runPause, bool runPeerRestart)
        {
            Engine.LogFile = logPath;
            var rep = new StringBuilder();
            // A fresh folder per run, named with six GUID hex digits, means received files from an
            // earlier run cannot match the checks below.
            string root = Path.Combine(Path.GetTempPath(), "p2p-selftest-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            string da = Path.Combine(root, "A"), db = Path.Combine(root, "B");
            if (string.IsNullOrEmpty(room)) room = "SELF" + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant();
            Engine a = null, b = null;
            bool pass = false;
            string why = "";
            try
            {
                Directory.CreateDirectory(da); Directory.CreateDirectory(db);
                a = NewEngine("selfA00001"); b = NewEngine("selfB00002");
                a.Start(server, room, "甲", da, true);
                b.Start(server, room, "乙", db, true);
                // b is replaced in the restart branch, so the lambdas use fixed copies (b0, bh,
                // b2) of the engine they mean.
                Engine b0 = b;
                if (!Wait(20, () => a.FindPeer(b0.MyId) != null && b0.FindPeer(a.MyId) != null)) { why = "两端未在房间里看到对方：" + a.LastError; goto done; }
                rep.AppendLine("信令 : 两端已互相看到");

                string text = "自检文字 " + Guid.NewGuid().ToString("N");
                a.SendText(b.MyId, text);
                // The text arrives as a file matching 剪贴板-*.txt in B's folder. The first match
                // must equal the whole random string, checked every 200 ms for up to 90 s.
                if (!Wait(90, () => Directory.GetFiles(db, "剪贴板-*.txt").Length > 0 && File.ReadAllText(Directory.GetFiles(db, "剪贴板-*.txt")[0], Encoding.UTF8) == text))
                { why = "文字未到达或不一致"; goto done; }
                rep.AppendLine("文字 : 一致");

                string name = "自检样本.bin";
                string src = Path.Combine(root, name);
                // The sample is 6*1048576+333 = 6291789 bytes, and seed 7 gives the same content
                // on every run.
                byte[] data = new byte[6 * 1024 * 1024 + 333];
                new Random(7).NextBytes(data);
                File.WriteAllBytes(src, data);
                // cutBytes stays -1 until the hook cuts the transfer. minAfter keeps the smallest
                // byte count the receiver reports after that, for the check at 113.
                long cutBytes = -1, minAfter = long.MaxValue;
                bool paused = false;
                // bh is the first receiver; the hook runs on its threads even after b is replaced.
                Engine bh = b;
                if (runResume || runPause || runPeerRestart)
                    b.PauseHook = t =>
                    {
                        // After the cut, each call only lowers minAfter; it never cuts again.
                        if (cutBytes >= 0) { if (t.Bytes < minAfter) minAfter = t.Bytes; return; }
                        // The first cut comes once a third has arrived: 6291789/3 = 2097263 bytes.
                        if (t.Bytes < t.Size / 3) return;
                        cutBytes = t.Bytes;
                        // 暂停直接在收包线程里切；断开和重启放到别的线程
                        if (runPause) { paused = true; bh.TogglePause(t); }
                        else if (runResume) new Thread(() => bh.Hangup(a.MyId)) { IsBackground = true }.Start();
                        else bh.TogglePause(t);    // 重启前先停住，免得回环上没等重启就已传完
                    };
                a.SendFiles(b.MyId, new string[] { src });
                Xfer send = null;
                // Dir 0 is the sending task here and 1 the receiving task; the assignment inside
                // the lambda keeps the match.
                Wait(5, () => (send = Find(a, name, 0)) != null);
                if (send == null) { why = "发送任务未建立"; goto done; }
                if (runResume || runPause || runPeerRestart)
                {
                    if (!Wait(90, () => cutBytes >= 0)) { why = "传输未开始：" + send.Err; goto done; }
                    if (runPause)
                    {
                        Xfer rt = Find(b, name, 1);
                        Thread.Sleep(1500);
                        if (rt == null || rt.State != "pause" || send.State == "done") { why = "暂停未生效"; goto done; }
                        rep.AppendLine("暂停 : 已停在 " + rt.Bytes + " 字节");
                        b.TogglePause(rt);
                    }
                    else if (runResume)
                    {
                        // b's hangup should turn the sender's task into "resume" before Retry
                        // restarts it.
                        if (!Wait(15, () => send.State == "resume")) { why = "断开后发送任务未转为续传"; goto done; }
                        Thread.Sleep(7000);                // 等断开冷却过去
                        a.Retry(send);
                    }
                    else
                    {
                        // The new receiver reuses id selfB00002 and folder db, so a sees the same
                        // peer again and the same target folder.
                        b.Stop();
                        b = NewEngine("selfB00002");
                        b.Start(server, room, "乙", db, true);
                        Engine b2 = b;
                        if (!Wait(30, () => send.State == "resume" && a.FindPeer(b2.MyId) != null)) { why = "对端重启后发送任务未转为续传"; goto done; }
                        a.Retry(send);
                        rep.AppendLine("重启 : 接收端已重启，断点 " + cutBytes + " 字节");
                    }
                }
                // Up to 180 s for the send task to end as done or fail.
                if (!Wait(180, () => send.State == "done" || send.State == "fail")) { why = "传输超时"; goto done; }
                if (send.State != "done") { why = "传输失败：" + send.Err; goto done; }
                string got = Path.Combine(db, name);
                // A missing received file hashes as "", so the comparison fails instead of
                // throwing.
                string h1 = Sha256File(src), h2 = File.Exists(got) ? Sha256File(got) : "";
                rep.AppendLine("SHA 源 : " + h1);
                rep.AppendLine("SHA 收 : " + h2);
                if (!string.Equals(h1, h2, StringComparison.OrdinalIgnoreCase)) { why = "文件内容不一致"; goto done; }
                // Only the resume case checks this. For example, a cut at 2097263 followed by a
                // report of 65536 means the receiver started over.
                if (runResume && minAfter < cutBytes) { why = "续传从头开始，没有用上断点"; goto done; }
                if (runResume) rep.AppendLine("续传 : 从断点 " + cutBytes + " 字节接着收");
                if (runPause && !paused) { why = "暂停未触发"; goto done; }
                pass = true;
                why = "自检通过";
            }
            catch (Exception ex) { why = "异常：" + ex.Message; }
            // Reached by every goto, by falling through after a pass, and after an exception. Stop
            // errors are swallowed so the report is still written.
            done:
            try { if (a != null) a.Stop(); } catch (Exception) { }
            try { if (b != null) b.Stop(); } catch (Exception) { }
            return Report(logPath, rep, why, pass, "SELFTEST");
        }

        // 同一设备 ID 的两个副本进同一房间：两边都应被服务器挤下线
        public static int RunDupCheck(string server, string room, string logPath)
        {
            Engine.LogFile = logPath;
            var rep = new StringBuilder();
            if (string.IsNullOrEmpty(room)) room = "DUP" + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant();
            string root = Path.Combine(Path.GetTempPath(), "p2p-duptest-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Engine a = null, b = null;
            int kickA = 0, kickB = 0;
            bool pass = false;
            string why;
            try
            {
                // Both copies share one device id. Each counts log lines containing 挤下线;
                // Interlocked is used because the events come from the engines' threads.
                a = NewEngine("dupSame0001"); b = NewEngine("dupSame0001");
                a.LogEvt += s => { if (s.Contains("挤下线")) Interlocked.Increment(ref kickA); };
                b.LogEvt += s => { if (s.Contains("挤下线")) Interlocked.Increment(ref kickB); };
                a.Start(server, room, "副本一", Path.Combine(root, "A"), true);
                b.Start(server, room, "副本二", Path.Combine(root, "B"), true);
                // Passes only if both copies were pushed off at least once within 20 s.
                pass = Wait(20, () => kickA > 0 && kickB > 0);
                rep.AppendLine("副本一被挤下线 " + kickA + " 次，副本二 " + kickB + " 次");
                why = pass ? "同一设备 ID 双开已被识别" : "双开未被识别：" + a.LastError;
            }
            catch (Exception ex) { why = "异常：" + ex.Message; }
            try { if (a != null) a.Stop(); } catch (Exception) { }
            try { if (b != null) b.Stop(); } catch (Exception) { }
            return Report(logPath, rep, why, pass, "DUPTEST");
        }

        /// <summary>
        /// A fixed id via IdOverride lets the restart and duplicate cases reuse an identity. Each
        /// engine gets its own empty peer and transfer lists.
        /// </summary>
        private static Engine NewEngine(string id)
        {
            var e = new Engine(new List<Peer>(), new List<Xfer>());
            e.IdOverride = id;
            e.TestLoopback = true;
            return e;
        }

        private static Xfer Find(Engine e, string name, int dir)
        {
            // Searches a snapshot and returns the first task with that direction and name, or
            // null.
            foreach (Xfer x in e.Snapshot()) if (x.Dir == dir && x.Name == name) return x;
            return null;
        }

        private static bool Wait(int seconds, Func<bool> ok)
        {
            // Checks up to seconds*5 times, 200 ms apart, then once more, so a condition that
            // turns true during the last sleep still counts.
            for (int i = 0; i < seconds * 5; i++) { if (ok()) return true; Thread.Sleep(200); }
            return ok();
        }

        /// <summary>
        /// Adds the conclusion and a PASS or FAIL line, creates the log folder if needed, and
        /// appends UTF-8 without a BOM. Write errors are dropped so the exit code still reflects
        /// the test result.
        /// </summary>
        private static int Report(string logPath, StringBuilder rep, string why, bool pass, string tag)
        {
            try
            {
                rep.AppendLine("结论 : " + why);
                rep.AppendLine(pass ? "=== " + tag + " PASS ===" : "=== " + tag + " FAIL ===");
                string pDir = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(pDir) && !Directory.Exists(pDir)) Directory.CreateDirectory(pDir);
                File.AppendAllText(logPath, rep.ToString(), new UTF8Encoding(false));
            }
            catch (Exception) { }
            return pass ? 0 : 1;
        }
    }
}
