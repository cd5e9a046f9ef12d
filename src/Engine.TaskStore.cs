/*
 * Runs a two-engine UDP transfer self-test on this machine and keeps the engine's transfer list in
 * a JSON store. PunchTestRun starts two engines with fixed test identities in one fresh group,
 * waits until each sees the other, sends a random file between them, compares SHA-256 hashes and
 * appends a report to the log. EnsureTasksLoaded reads the store once, rebuilds records, merges
 * duplicates and puts them ahead of Tasks under taskLock. SaveTasks writes Tasks back through a
 * temporary file, and only after loading has run. The test engines set IdOverride, so both store
 * paths stay off for them unless StoreOverride is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace FileLinkUI {
    /// <summary>
    /// 定向测试 : 在本机起两个引擎，经 UDP 打洞把文件从甲发到乙，然后逐字节比对。
    /// </summary>
    internal partial class Engine {
        /// <summary>
        /// Returns 0 when the file arrives with a matching hash and 1 otherwise. Every outcome,
        /// including an exception, ends at the done label, which stops both engines and appends the
        /// report to logPath.
        /// </summary>
        public static int PunchTestRun(string server, string logPath, int skew, bool forceHeavy, int mb, int prewaitSec = 0) {
            LogFile = logPath;
            System.Text.StringBuilder rep = new System.Text.StringBuilder();
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "p2p-punchtest");
            Engine a = null, b = null;
            bool pass = false;
            string why = "";
            try {
                try {
                    // A stale test directory is removed first; if deletion fails, for example on a
                    // locked file, the error is ignored and the directories below are still
                    // created.
                    if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
                } catch (System.Exception) { }
                string da = System.IO.Path.Combine(dir, "A"), db = System.IO.Path.Combine(dir, "B");
                System.IO.Directory.CreateDirectory(da);
                System.IO.Directory.CreateDirectory(db);

                // The group is PUNCH plus three upper-case hex characters of a new GUID, e.g.
                // PUNCH3FA, so separate runs are unlikely to share a group.
                string group = "PUNCH" + System.Guid.NewGuid().ToString("N").Substring(0, 3).ToUpperInvariant();
                a = new Engine(new List<Peer>(), new List<Xfer>());
                b = new Engine(new List<Peer>(), new List<Xfer>());
                a.IdOverride = "punchA00001";
                b.IdOverride = "punchB00002";
                foreach (Engine e in new Engine[] { a, b }) {
                    e.TestLoopback = true;
                    e.TestNoTcp = true;
                    e.TestForceHeavy = forceHeavy;
                    e.TestPeerSkew = skew;
                    e.TestHeavyGapMs = 1200;
                }
                a.Start(server, group, "甲", da, true);
                b.Start(server, group, "乙", db, true);

                bool ok = false;
                // Polls up to 75 times at 200 ms, about 15 seconds, for both engines to report
                // Online.
                for (int i = 0; i < 75; i++) { if (a.Online && b.Online) { ok = true; break; } System.Threading.Thread.Sleep(200); }
                if (!ok) { why = "信令未连上"; goto done; }

                Peer pb = null;
                // A gets up to another 15 seconds to find B's id in its peer list.
                for (int i = 0; i < 75; i++) { pb = a.FindPeer(b.MyId); if (pb != null) break; System.Threading.Thread.Sleep(200); }
                if (pb == null) { why = "在线列表里看不到对端"; goto done; }
                System.Threading.Thread.Sleep(1200);       // 让两边的细节上报都落到服务器

                string name = "打洞样本.bin";
                string src = System.IO.Path.Combine(da, name);
                // The size is mb MiB plus 777 bytes, e.g. mb = 4 gives 4194304 + 777 = 4195081
                // bytes, filled from a cryptographic random source in chunks of at most 64 KiB.
                long n = (long)mb * 1024 * 1024 + 777;
                using (System.IO.FileStream f = new System.IO.FileStream(src, System.IO.FileMode.Create, System.IO.FileAccess.Write)) {
                    byte[] buf = new byte[65536];
                    using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) {
                        long left = n;
                        while (left > 0) {
                            int take = left > buf.Length ? buf.Length : (int)left;
                            byte[] chunk = new byte[take];
                            rng.GetBytes(chunk);
                            f.Write(chunk, 0, take);
                            left -= take;
                        }
                    }
                }

                // With prewaitSec set, both sides engage each other before sending, and the link
                // is polled prewaitSec × 5 times at 200 ms, i.e. prewaitSec seconds. The elapsed
                // time goes into the report.
                if (prewaitSec > 0) {
                    DateTime tw = DateTime.Now;
                    a.Engage(b.MyId);                          // 维护这条链路
                    b.Engage(a.MyId);
                    bool linked = false;
                    for (int i = 0; i < prewaitSec * 5; i++) { if (a.GetLink(b.MyId) != null) { linked = true; break; } System.Threading.Thread.Sleep(200); }
                    rep.AppendLine("确认连接后建链 : " + (linked ? "已建链，耗时 " + (DateTime.Now - tw).TotalSeconds.ToString("F1") + " 秒" : "等待 " + prewaitSec + " 秒仍未建链"));
                }
                DateTime t0 = DateTime.Now;
                a.SendFiles(b.MyId, new string[] { src });
                string got = "", err = "";
                bool linkSeen = false;
                // The transfer is polled up to 600 × 200 ms, about 120 seconds, and the loop ends
                // early once done or fail is seen.
                for (int i = 0; i < 600; i++) {
                    System.Threading.Thread.Sleep(200);
                    List<Xfer> snap = a.Snapshot();
                    for (int j = 0; j < snap.Count; j++) {
                        Xfer x = snap[j];
                        // Only Dir 0 records with the sample file's name are checked. ResolvePath
                        // treats Dir 0 as the sending side, so this reads A's own send record.
                        if (x.Dir != 0 || x.Name != name) continue;
                        if (x.State == "done") got = "done";
                        else if (x.State == "fail") { got = "fail"; err = x.Err; }
                    }
                    // The first time A holds a link to B whose Tcp is null, the time since the
                    // send started is logged once. The same condition drives the link line of the
                    // report.
                    if (!linkSeen && a.GetLink(b.MyId) != null && a.GetLink(b.MyId).Tcp == null) { linkSeen = true; rep.AppendLine("UDP 链路建立耗时 : " + (DateTime.Now - t0).TotalSeconds.ToString("F1") + " 秒"); }
                    if (got.Length > 0) break;
                }
                string received = System.IO.Path.Combine(db, name);
                if (!System.IO.File.Exists(received)) { string alt = System.IO.Path.Combine(dir, name); if (System.IO.File.Exists(alt)) received = alt; }
                bool has = System.IO.File.Exists(received);
                string h1 = SelfTest.Sha256File(src), h2 = has ? SelfTest.Sha256File(received) : "";
                // Passing needs three things together: a done state, the received file present,
                // and equal hashes compared without regard to case.
                pass = got == "done" && has && string.Equals(h1, h2, System.StringComparison.OrdinalIgnoreCase);
                double secs = (DateTime.Now - t0).TotalSeconds;
                rep.AppendLine("模式       : skew=" + skew + " forceHeavy=" + forceHeavy + " 文件 " + mb + "MB");
                rep.AppendLine("链路       : " + (linkSeen ? "UDP 直连" : "未建立 UDP 链路"));
                rep.AppendLine("传输状态   : " + (got.Length == 0 ? "超时未完成" : got) + (err.Length > 0 ? " / " + err : ""));
                // The average speed is n / 1048576 / max(secs, 0.1). For example, 8 MiB + 777
                // bytes in 4.0 s gives about 2.00 MB/s; the 0.1 floor avoids dividing by zero.
                rep.AppendLine("耗时       : " + secs.ToString("F1") + " 秒   均速 " + (has ? (n / 1048576.0 / Math.Max(secs, 0.1)) : 0).ToString("F2") + " MB/s");
                rep.AppendLine("SHA 源     : " + h1);
                rep.AppendLine("SHA 收     : " + h2);
                why = pass ? "UDP 打洞链路正常" : "UDP 打洞链路未通过";
            } catch (System.Exception ex) { why = "异常：" + ex.Message; }
            // Each Stop has its own try, so a failure in A's shutdown still lets B stop before the
            // report is written.
            done:
            try { if (a != null) a.Stop(); } catch (System.Exception) { }
            try { if (b != null) b.Stop(); } catch (System.Exception) { }
            try {
                rep.AppendLine("结论 : " + why);
                rep.AppendLine(pass ? "=== PUNCHTEST PASS ===" : "=== PUNCHTEST FAIL ===");
                string pDir = System.IO.Path.GetDirectoryName(logPath);
                // The log's parent directory is created when missing. A bare file name gives an
                // empty pDir and is written relative to the current directory.
                if (!string.IsNullOrEmpty(pDir) && !System.IO.Directory.Exists(pDir)) System.IO.Directory.CreateDirectory(pDir);
                System.IO.File.AppendAllText(logPath, rep.ToString(), new System.Text.UTF8Encoding(false));
            } catch (System.Exception) { }
            return pass ? 0 : 1;
        }

        private string StorePath {
            get {
                // StoreOverride, when set, replaces the default filelink.tasks.json beside the
                // application base directory.
                if (!string.IsNullOrEmpty(StoreOverride)) return StoreOverride;
                return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "filelink.tasks.json");
            }
        }
        /// <summary>定向测试会用固定身份起两个引擎，不能把测试的假记录带进真实队列、也不能读写真实记录</summary>
        private bool StoreEnabled {
            // True for a normal engine with no IdOverride, or for any engine given an explicit
            // StoreOverride.
            get { return string.IsNullOrEmpty(IdOverride) || !string.IsNullOrEmpty(StoreOverride); }
        }

        private void EnsureTasksLoaded() {
            if (tasksLoaded) return;
            // The flag is set before any early return, so loading runs at most once per engine
            // even when the store is off, missing or unreadable.
            tasksLoaded = true;
            if (!StoreEnabled) return;
            List<Xfer> loaded = new List<Xfer>();
            try {
                if (!System.IO.File.Exists(StorePath)) return;
                // The whole load is in one try. Any parse or field error clears loaded, so a
                // partly read file restores nothing.
                Dictionary<string, object> root = Json.Dict(Json.Parse(System.IO.File.ReadAllText(StorePath, System.Text.Encoding.UTF8)));
                if (root == null) return;
                object arr;
                if (!root.TryGetValue("tasks", out arr)) return;
                List<object> list = arr as List<object>;
                if (list == null) return;
                // Reading stops once MaxSaved records are kept. Rows without fid or name are
                // skipped and do not count toward that limit.
                for (int i = 0; i < list.Count && loaded.Count < MaxSaved; i++) {
                    Dictionary<string, object> d = Json.Dict(list[i]);
                    if (d == null) continue;
                    string fid = Json.Str(d, "fid"), name = Json.Str(d, "name");
                    if (fid.Length == 0 || name.Length == 0) continue;
                    Xfer t = new Xfer();
                    t.Fid = fid; t.Name = name; t.Ext = Json.Str(d, "ext");
                    t.Size = Json.Long(d, "size"); t.Peer = Json.Str(d, "peer"); t.PeerId = Json.Str(d, "peerId");
                    t.Dir = (int)Json.Long(d, "dir");
                    t.Bytes = Json.Long(d, "bytes");
                    t.Time = Json.Str(d, "time");
                    long ts = Json.Long(d, "ts");
                    // A positive ts, read as DateTime ticks, replaces the stored time text with
                    // the MM-dd HH:mm form. Ticks out of range leave the text as it was.
                    if (ts > 0) { try { t.Time = new DateTime(ts).ToString("MM-dd HH:mm"); } catch (System.Exception) { } }
                    t.Restored = true;
                    t.Accepted = Json.Long(d, "accepted") > 0;
                    string state = Json.Str(d, "state");
                    if (state == "done") { t.State = "done"; t.Progress = 100; if (t.Bytes <= 0) t.Bytes = t.Size; }
                    else if (state == "fail") { t.State = "fail"; t.Err = Json.Str(d, "err"); if (t.Err.Length == 0) t.Err = "上次传输失败"; }
                    else {
                        // Anything not done or fail comes back as resume. Progress is Bytes /
                        // Size, e.g. 512 of 1024 gives 50, capped at 100; a size of 0 leaves
                        // Progress unchanged.
                        t.State = "resume";
                        t.Err = t.Dir == 0 ? "上次未传完，点续传继续" : "上次未收完，等对方续传";
                        if (t.Size > 0) { double p = t.Bytes * 100.0 / t.Size; t.Progress = p > 100 ? 100 : p; }
                    }
                    t.LocalPath = ResolvePath(d, t, t.State == "done");
                    loaded.Add(t);
                }
            } catch (System.Exception ex) { Log("读取传输记录失败：" + Short(ex.Message)); loaded.Clear(); }
            if (loaded.Count == 0) return;
            int dup = CollapseDuplicates(loaded);
            if (dup > 0) Log("合并了 " + dup + " 条重复的传输记录");
            lock (taskLock) {
                // Inserting from the end at index 0 keeps the file order ahead of existing tasks.
                // For example, loaded [x, y] and Tasks [z] become [x, y, z].
                for (int i = loaded.Count - 1; i >= 0; i--) Tasks.Insert(0, loaded[i]);
            }
            TasksDirty();
            Log("已恢复 " + loaded.Count + " 条传输记录");
        }

        /// <summary>同一文件只保留一行 : 优先已完成，其次进行中</summary>
        private static int DedupeRank(Xfer t) {
            // Ranks done at 3, fail at 1 and every other state, e.g. resume or run, at 2.
            if (t.State == "done") return 3;
            if (t.State == "fail") return 1;
            return 2;
        }

        /// <summary>合并同一文件的重复记录，返回被删掉的条数</summary>
        private static int CollapseDuplicates(List<Xfer> list) {
            // Maps each dir|fid key to the index of its best-ranked record. The comparison is
            // strict, so on equal rank the earliest record stays.
            Dictionary<string, int> best = new Dictionary<string, int>();
            for (int i = 0; i < list.Count; i++) {
                Xfer t = list[i];
                if (string.IsNullOrEmpty(t.Fid)) continue;
                string k = t.Dir + "|" + t.Fid;
                int cur;
                if (!best.TryGetValue(k, out cur) || DedupeRank(t) > DedupeRank(list[cur])) best[k] = i;
            }
            int removed = 0;
            // Removal walks backwards so the kept indices in best still point at the right items.
            // For example, records 0 fail, 1 done and 2 resume with one key keep index 1, remove 2
            // and then 0, and return 2.
            for (int i = list.Count - 1; i >= 0; i--) {
                Xfer t = list[i];
                int keep;
                if (string.IsNullOrEmpty(t.Fid) || !best.TryGetValue(t.Dir + "|" + t.Fid, out keep) || keep == i) continue;
                list.RemoveAt(i);
                removed++;
            }
            return removed;
        }

        private string ResolvePath(Dictionary<string, object> d, Xfer t, bool done) {
            string saved = Json.Str(d, "path");
            // For received records, a done file prefers the saved path, then the name inside dir,
            // then whichever of the two was recorded. An unfinished one prefers an existing
            // .p2p-part file, then the saved path, and otherwise returns the .p2p-part name.
            if (t.Dir == 0) return saved;   // 发送记录指向本机原文件，只认存下来的那一份
            try {
                string final = System.IO.Path.Combine(dir, t.Name);
                if (done) {
                    if (saved.Length > 0 && System.IO.File.Exists(saved)) return saved;
                    if (System.IO.File.Exists(final)) return final;
                    return saved.Length > 0 ? saved : final;
                }
                string part = final + ".p2p-part";
                if (System.IO.File.Exists(part)) return part;
                if (saved.Length > 0 && System.IO.File.Exists(saved)) return saved;
                return part;
            } catch (System.Exception) { return saved; }
        }

        public void SaveTasks() {
            // The dirty flag is cleared first, even when saving is off or fails, since every
            // exception below is swallowed.
            saveDirty = false;
            if (!StoreEnabled || !tasksLoaded) return;
            try {
                List<object> rows = new List<object>();
                lock (taskLock) {
                    for (int i = 0; i < Tasks.Count && rows.Count < MaxSaved; i++) {
                        Xfer t = Tasks[i];
                        if (string.IsNullOrEmpty(t.Fid)) continue;
                        Dictionary<string, object> d = new Dictionary<string, object>();
                        d["fid"] = t.Fid;
                        d["name"] = t.Name == null ? "" : t.Name;
                        d["ext"] = t.Ext == null ? "" : t.Ext;
                        d["size"] = t.Size;
                        d["peer"] = t.Peer == null ? "" : t.Peer;
                        d["peerId"] = t.PeerId == null ? "" : t.PeerId;
                        d["dir"] = (long)t.Dir;
                        d["state"] = t.State == null ? "" : t.State;
                        d["bytes"] = t.Bytes;
                        d["time"] = t.Time == null ? "" : t.Time;
                        // A record without Ts gets the current ticks on its first save and keeps
                        // them from then on, which fixes the time EnsureTasksLoaded shows later.
                        if (t.Ts == 0) t.Ts = DateTime.Now.Ticks;
                        d["ts"] = t.Ts;
                        d["path"] = t.LocalPath == null ? "" : t.LocalPath;
                        d["err"] = t.Err == null ? "" : t.Err;
                        d["accepted"] = t.Accepted ? 1L : 0L;
                        rows.Add(d);
                    }
                }
                // With nothing to save and no existing file, no empty store is created. An
                // existing file is still rewritten with an empty task list.
                if (rows.Count == 0 && !System.IO.File.Exists(StorePath)) return;
                Dictionary<string, object> root = new Dictionary<string, object>();
                root["v"] = 1L;
                root["tasks"] = rows;
                string path = StorePath;
                string tmp = path + ".tmp";
                // The JSON goes to a .tmp file first and then replaces the store, so a failed
                // write leaves the old store whole. If Replace throws, the file is copied over
                // instead and the temp file is removed.
                System.IO.File.WriteAllText(tmp, Json.Serialize(root), new System.Text.UTF8Encoding(false));
                if (System.IO.File.Exists(path)) {
                    try { System.IO.File.Replace(tmp, path, null); }
                    catch (System.Exception) { System.IO.File.Copy(tmp, path, true); try { System.IO.File.Delete(tmp); } catch (System.Exception) { } }
                } else System.IO.File.Move(tmp, path);
            } catch (System.Exception) { }
        }

        /// <summary>
        /// Reports whether any task is in run, pause or wait, read under taskLock.
        /// </summary>
        private bool HasLiveTask() {
            lock (taskLock) {
                for (int i = 0; i < Tasks.Count; i++) {
                    string s = Tasks[i].State;
                    if (s == "run" || s == "pause" || s == "wait") return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Static, so both test engines and every other Engine share it; PunchTestRun points it at
        /// the test log path.
        /// </summary>
        public static string LogFile = "";
        private static readonly object logLock = new object();
    }
}
