/*
 * Runs a one-second background loop and the per-peer connection bookkeeping behind it, plus
 * helpers for transfer statistics, file naming and hashing. Each pass of TickLoop saves tasks,
 * closes or prods silent links, retries UDP hole punching for peers that may be linked, schedules
 * UDP keep-alive and address broadcasts, recomputes per-task speed and fails one verify that has
 * waited too long. Whether a peer may be linked is decided by LinkAllowed from state guarded by
 * punchLock: the engaged set, the hang-up cooldown, the urgent window and the punch state's
 * WantUntil. Engage, Disengage and the remote-intent methods set that state. TryUdpPunch starts a
 * punch loop only when all of its gates pass. Totals and snapshots are read under taskLock or
 * peerLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using MessageBox = System.Windows.MessageBox;

namespace FileLinkUI
{
    // 传输核心
    internal partial class Engine
    {
        // 每秒一拍：存盘、链路心跳、UDP 打洞与保活、速度统计、校验超时
        private void TickLoop(int gen)
        {
            // tick counts passes since the loop began, and the modulo tests below spread work
            // across passes: task saves every 5th, link checks and keep-alive every 10th, punching
            // every 8th, broadcasts every 15th.
            int tick = 0;
            // gen is fixed when the loop starts, so bumping generation stops this loop even while
            // running stays true.
            while (running && gen == generation)
            {
                Thread.Sleep(1000);
                tick++;
                // && binds tighter than ||, so a dirty flag saves on every pass, while a clean
                // state saves only on every 5th pass and only while a task is live.
                if (saveDirty || tick % 5 == 0 && HasLiveTask()) SaveTasks();

                if (tick % 10 == 0)
                {
                    List<Link> ls;
                    // The links are copied under linkLock so that CloseLink and SendFrame run
                    // without holding it.
                    lock (linkLock) ls = new List<Link>(links.Values);
                    for (int i = 0; i < ls.Count; i++)
                    {
                        Link lk = ls[i];
                        if (lk == null || !lk.Alive) continue;
                        // Example: LastRx 50 s ago gives idle 50 > 45, so the link is closed; at
                        // 20 s a frame is sent; at 5 s nothing happens.
                        double idle = (DateTime.Now - lk.LastRx).TotalSeconds;
                        if (idle > 45)
                        {
                            Log("链路无响应 " + (int)idle + " 秒，主动断开：" + lk.PeerName);
                            CloseLink(lk, true);
                        }
                        else if (idle > 8)
                        {
                            // The empty Ping frame's send errors are ignored; a link that stays
                            // silent is closed at the 45-second check.
                            try { SendFrame(lk, FrameType.Ping, new byte[0]); } catch { }
                        }
                    }
                }

                if (tick % 8 == 0 && UdpReady())
                {
                    BroadcastAddr();
                    List<Peer> ps;
                    lock (peerLock) ps = new List<Peer>(Peers);
                    for (int i = 0; i < ps.Count; i++)
                    {
                        Peer k = ps[i];
                        if (!k.Online) continue;
                        // A peer with no IPv4 UDP port and no IPv6 addresses has nothing to punch
                        // toward.
                        if (k.UdpPort <= 0 && k.V6.Count == 0) continue;
                        if (GetLink(k.Id) == null && LinkAllowed(k.Id)) TryUdpPunch(k, k.UdpIp, k.UdpPort);
                    }
                }

                // The lastKeep gap of at least 9 s keeps keep-alive to one run per 10-pass cycle
                // even if a pass runs late.
                if (tick % 10 == 0 && UdpReady() && (DateTime.Now - lastKeep).TotalSeconds >= 9)
                {
                    lastKeep = DateTime.Now;
                    // The background job checks generation again when it actually runs, so a job
                    // queued by a stopped loop does nothing.
                    int gk = gen;
                    RunBg("UDP保活", () =>
                    {
                        if (running && gk == generation) KeepAliveUdp();
                    });
                }

                if (tick % 15 == 0)
                {
                    // tk copies tick because the lambda would otherwise read the loop variable
                    // after later passes change it. Since tk is a multiple of 15, the map-port
                    // probe runs on every fourth such pass (60, 120, ...).
                    int tk = tick;
                    new Thread(() =>
                    {
                        if (!running || gen != generation) return;
                        if (tk % 60 == 0) ProbeMapPort();
                        BroadcastAddr();
                    }) { IsBackground = true }.Start();
                }

                Xfer timedOut = null;
                lock (taskLock)
                {
                    for (int i = 0; i < Tasks.Count; i++)
                    {
                        Xfer x = Tasks[i];
                        if (x.State == "run")
                        {
                            // Speed is bytes since the last pass in MiB, per pass of roughly one
                            // second. Example: 5,242,880 new bytes gives 5.0. If Bytes fell below
                            // LastBytes, the delta is taken as 0.
                            long delta = x.Bytes - x.LastBytes;
                            if (delta < 0) delta = 0;
                            x.Speed = delta / 1048576.0;
                            x.LastBytes = x.Bytes;
                        }
                        else x.Speed = 0;
                        // Only the last overdue task found in a pass is kept; other overdue tasks
                        // stay pending and are picked on later passes, so each pass fails at most
                        // one.
                        if (x.VerifyPending && (DateTime.Now - x.VerifySince).TotalSeconds > 60) timedOut = x;
                    }
                }
                // Fail is called after taskLock is released.
                if (timedOut != null)
                {
                    // The flag is cleared first so later passes don't pick the same task again.
                    timedOut.VerifyPending = false;
                    Fail(timedOut, "等对方校验结果超时，可重试");
                }
            }
        }

        /// <summary>
        /// The copy gives callers a list they can enumerate safely, but it holds the same Xfer
        /// objects.
        /// </summary>
        public List<Xfer> Snapshot()
        {
            lock (taskLock) return new List<Xfer>(Tasks);
        }

        public List<Peer> PeersSnapshot()
        {
            lock (peerLock) return new List<Peer>(Peers);
        }

        /// <summary>
        /// Only running tasks add speed, since other states have Speed set to 0 each pass; the byte
        /// and size totals below count tasks in every state.
        /// </summary>
        public double SpeedOf(string peerId)
        {
            double sum = 0;
            lock (taskLock)
            {
                for (int i = 0; i < Tasks.Count; i++)
                    if (Tasks[i].State == "run" && Tasks[i].PeerId == peerId) sum += Tasks[i].Speed;
            }
            return sum;
        }

        public double TotalSpeed()
        {
            double sum = 0;
            lock (taskLock)
            {
                for (int i = 0; i < Tasks.Count; i++)
                    if (Tasks[i].State == "run") sum += Tasks[i].Speed;
            }
            return sum;
        }

        /// <summary>
        /// Divided by TotalSize, this gives overall progress.
        /// </summary>
        public long TotalBytes()
        {
            long sum = 0;
            lock (taskLock)
            {
                for (int i = 0; i < Tasks.Count; i++) sum += Tasks[i].Bytes;
            }
            return sum;
        }

        public long TotalSize()
        {
            long sum = 0;
            lock (taskLock)
            {
                for (int i = 0; i < Tasks.Count; i++) sum += Tasks[i].Size;
            }
            return sum;
        }

        public long BytesOf(string peerId)
        {
            long sum = 0;
            lock (taskLock)
            {
                for (int i = 0; i < Tasks.Count; i++)
                    if (Tasks[i].PeerId == peerId) sum += Tasks[i].Bytes;
            }
            return sum;
        }

        public long SizeOf(string peerId)
        {
            long sum = 0;
            lock (taskLock)
            {
                for (int i = 0; i < Tasks.Count; i++)
                    if (Tasks[i].PeerId == peerId) sum += Tasks[i].Size;
            }
            return sum;
        }

        // 把对端给的文件名清洗成本地可用的文件名
        public static string SafeName(string nm)
        {
            // Null or empty input maps to the placeholder name.
            if (string.IsNullOrEmpty(nm)) return "未命名文件";
            var sb = new StringBuilder();
            char[] bad = Path.GetInvalidFileNameChars();
            foreach (char ch in nm)
            {
                bool ok = Array.IndexOf(bad, ch) < 0;
                // Both slash kinds are replaced even if the platform's invalid list lacks one, so
                // a received name can't name a subdirectory. Example: "a/b:c.txt" becomes
                // "a_b_c.txt" on Windows.
                if (ch == '\\' || ch == '/') ok = false;
                sb.Append(ok ? ch : '_');
            }
            // A name made only of whitespace trims to empty and also gets the placeholder.
            string s = sb.ToString().Trim();
            if (s.Length == 0) s = "未命名文件";
            return s;
        }

        // 保存目录里不重名的目标路径：name (1).ext、name (2).ext ...
        private string FinalPath(string nm)
        {
            // Example: if "a.txt" and "a (1).txt" exist, the result is "a (2).txt". The path is
            // only checked, not created.
            string stem = Path.GetFileNameWithoutExtension(nm);
            string ext = Path.GetExtension(nm);
            string path = Path.Combine(dir, nm);
            int n = 1;
            while (File.Exists(path))
            {
                path = Path.Combine(dir, stem + " (" + n + ")" + ext);
                n++;
            }
            return path;
        }

        public static string ExtOf(string nm)
        {
            // Example: "photo.jpeg" gives "JPEG", "x.markdown" gives "MARK", and "README" or
            // "name." gives "FILE".
            int dot = nm.LastIndexOf('.');
            if (dot < 0 || dot >= nm.Length - 1) return "FILE";
            string ext = nm.Substring(dot + 1).ToUpperInvariant();
            if (ext.Length > 4) ext = ext.Substring(0, 4);
            return ext;
        }

        public static string MakeFid(string peerId, string path, long size)
        {
            // The key joins peer, path, size and last-write ticks, so a change to any of them
            // yields a new id. If reading the file info throws, the key leaves out the write time.
            string key = peerId + "|" + path + "|" + size.ToString(CultureInfo.InvariantCulture);
            try
            {
                var fi = new FileInfo(path);
                key = key + "|" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            catch { }
            // The id is the first 8 hash bytes as 16 uppercase hex characters.
            return Hex(Sha256(Encoding.UTF8.GetBytes(key)), 8);
        }

        public static byte[] Sha256(byte[] data)
        {
            // A new hasher is made per call, so calls don't share state.
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(data);
        }

        public static string Hex(byte[] data, int bytes)
        {
            if (data == null) return "";
            var sb = new StringBuilder();
            // At most `bytes` bytes are encoded, two uppercase hex digits each; shorter data gives
            // a shorter string.
            for (int i = 0; i < bytes && i < data.Length; i++) sb.Append(data[i].ToString("X2"));
            return sb.ToString();
        }

        // 把已打开文件的前 offset 字节送进哈希，之后恢复原读写位置
        private static void HashStreamPrefix(FileStream fs, long offset, HashAlgorithm sha)
        {
            // The caller's position is saved and restored so its own reads or writes continue
            // where they were.
            long pos = fs.Position;
            fs.Seek(0, SeekOrigin.Begin);
            byte[] buf = new byte[65536];
            long left = offset;
            while (left > 0)
            {
                int want = left > buf.Length ? buf.Length : (int)left;
                int got = fs.Read(buf, 0, want);
                // A file shorter than offset stops early, and only the bytes read are hashed. Only
                // TransformBlock is called, so the caller must finish the hash.
                if (got <= 0) break;
                sha.TransformBlock(buf, 0, got, null, 0);
                left -= got;
            }
            fs.Seek(pos, SeekOrigin.Begin);
        }

        private static void HashFilePrefix(string path, long offset, HashAlgorithm sha)
        {
            // FileShare.ReadWrite allows reading a file that is still open for writing elsewhere.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] buf = new byte[65536];
                long left = offset;
                while (left > 0)
                {
                    int want = left > buf.Length ? buf.Length : (int)left;
                    int got = fs.Read(buf, 0, want);
                    if (got <= 0) break;
                    sha.TransformBlock(buf, 0, got, null, 0);
                    left -= got;
                }
            }
        }

        private PunchState PunchOf(string id, bool create)
        {
            lock (punchLock)
            {
                PunchState st;
                // With create false, a missing peer gives null instead of a new entry.
                if (punches.TryGetValue(id, out st)) return st;
                if (!create) return null;
                st = new PunchState();
                st.PeerId = id;
                punches[id] = st;
                return st;
            }
        }

        private bool UdpReady()
        {
            UdpPunch u = Udp;
            // Evaluates as (IPv4 socket with a mapped port) || (an IPv6 socket exists).
            return u != null && u.MapPort > 0 || Udp6 != null;
        }

        private string HintPath
        {
            get
            {
                // The path is built on first use, next to the executable.
                if (hintPath == null) hintPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "punchhint.txt");
                return hintPath;
            }
        }

        // 上次对这个 IP 打通的端口（30 分钟内有效），首次调用时从提示文件载入
        private int LastHitPort(string peerIp)
        {
            if (string.IsNullOrEmpty(peerIp)) return 0;
            lock (hitPorts)
            {
                // hintLoaded is set before reading, so a failed load isn't retried. Each line
                // holds a host, a port and a minute-resolution local time, split by spaces or
                // tabs. Malformed lines are skipped.
                if (!hintLoaded)
                {
                    hintLoaded = true;
                    try
                    {
                        if (File.Exists(HintPath))
                        {
                            foreach (string line in File.ReadAllLines(HintPath))
                            {
                                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                                int port;
                                DateTime at;
                                if (parts.Length >= 3 && int.TryParse(parts[1], out port) && port > 0 && port <= 65535 &&
                                    DateTime.TryParseExact(parts[2], "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out at))
                                {
                                    hitPorts[parts[0]] = port;
                                    hitTimes[parts[0]] = at;
                                }
                            }
                        }
                    }
                    catch { }
                }
                int hit;
                DateTime when;
                // Example: an entry saved 31 minutes ago returns 0, the same as no entry.
                if (!hitPorts.TryGetValue(peerIp, out hit)) return 0;
                if (!hitTimes.TryGetValue(peerIp, out when)) return 0;
                if ((DateTime.Now - when).TotalMinutes > HitHintFreshMinutes) return 0;
                return hit;
            }
        }

        private void SaveHitPort(string peerIp, int port)
        {
            if (string.IsNullOrEmpty(peerIp) || port <= 0) return;
            lock (hitPorts)
            {
                int old;
                // The same port saved within the last 20 s skips the file rewrite, which limits
                // writes on repeated hits.
                if (hitPorts.TryGetValue(peerIp, out old) && old == port && hitTimes.ContainsKey(peerIp) &&
                    (DateTime.Now - hitTimes[peerIp]).TotalSeconds < 20) return;
                hitPorts[peerIp] = port;
                hitTimes[peerIp] = DateTime.Now;
                try
                {
                    var sb = new StringBuilder();
                    // The whole table is rewritten each time, including entries older than 30
                    // minutes; LastHitPort filters by age when reading.
                    foreach (KeyValuePair<string, int> kv in hitPorts)
                    {
                        DateTime at;
                        if (hitTimes.TryGetValue(kv.Key, out at))
                            sb.Append(kv.Key).Append(' ').Append(kv.Value).Append(' ')
                              .Append(at.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture)).Append("\r\n");
                    }
                    // Writes UTF-8 without a byte-order mark.
                    File.WriteAllText(HintPath, sb.ToString(), new UTF8Encoding(false));
                }
                catch { }
            }
        }

        // 界面是否要连这台
        public bool Engaged(string peerId)
        {
            if (string.IsNullOrEmpty(peerId)) return false;
            lock (punchLock) return engaged.Contains(peerId);
        }

        // 界面点「连接」
        public void Engage(string peerId)
        {
            if (string.IsNullOrEmpty(peerId)) return;
            ClearHangup(peerId); // 主动连接即解除断开冷却
            lock (punchLock) engaged.Add(peerId);

            // 1) 主动告诉对方「我要连你」
            PostSignal(peerId, "eng", EngDict(1));
            // Opens the urgent window, so LinkAllowed passes for UrgentSeconds even apart from the
            // engaged set.
            MarkUrgent(peerId, UrgentSeconds);
            TraceStart(peerId, "engage");
            ReArm(PunchOf(peerId, true), true);
            RefreshPeerPath(peerId);
            // 绝不阻塞界面线程：其余全部进后台
            RunBg("确认连接 " + peerId, () =>
            {
                try
                {
                    if (!running) return;
                    // 旧链路假死也会让下面误判为已连；超时则主动重建
                    var old = GetLink(peerId);
                    // A link with no data for over 25 s is dropped first, so the GetLink checks
                    // below don't count it as connected.
                    if (old != null && (DateTime.Now - old.LastRx).TotalSeconds > 25)
                    {
                        Log("旧链路 25 秒无心跳，重建连接：" + old.PeerName);
                        DropPeerRuntime(peerId, true);
                    }
                    // PeerWants also starts a punch. The TryUdpPunch call below starts nothing new
                    // while that punch loop is marked Running.
                    PeerWants(peerId);
                    Peer p = FindPeer(peerId);
                    if (p == null) return; // 未上线
                    // 立刻发送地址与打洞包
                    SendAddr(peerId);
                    TryUdpPunch(p, p.UdpIp, p.UdpPort);
                    // UDP 若已连上就不必开 TCP
                    if (GetLink(peerId) != null) return;
                    string err;
                    // TCP is tried only when the UDP attempt has not produced a link. A failure is
                    // logged only if there is still no link and Dial gave an error.
                    Dial(p, out err, 4000);
                    if (GetLink(peerId) == null && err != null) Log("TCP 直连未成功：" + p.Name + "（" + err + "）");
                }
                catch (Exception ex) { Log("确认连接异常：" + Short(ex.Message)); }
            });
        }

        // 界面点「取消连接」。链路与正在传的任务保留；点名归零
        public void Disengage(string peerId)
        {
            if (string.IsNullOrEmpty(peerId)) return;
            // Clearing engaged, urgent and WantUntil makes LinkAllowed false for this peer, so no
            // new link is started. The peer is told "on" = 0.
            PunchTrace.End(peerId, "cancel", "");
            lock (punchLock) engaged.Remove(peerId);
            ClearUrgent(peerId);
            PunchState st = PunchOf(peerId, false);
            if (st != null) st.WantUntil = DateTime.MinValue;
            PostSignal(peerId, "eng", EngDict(0));
            ClearRemoteEngaged(peerId);
            // 取消时不动已存在的链路与传输
            RefreshPeerPath(peerId);
        }

        /// <summary>
        /// Signal payload for "eng": 1 means connect intent is on, 0 means off.
        /// </summary>
        private static Dictionary<string, object> EngDict(int on)
        {
            var d = new Dictionary<string, object>();
            d["on"] = on;
            return d;
        }

        // 对端是否「此刻开着连接意图」（由 eng 信令驱动；210s 无续期视为关闭）
        public event Action<string, bool> RemoteEngEvt // (peerId,on)
        {
            // Handlers are added and removed under punchLock. The raisers copy remoteEngHandlers into a local
            // first and ignore handler exceptions.
            add { lock (punchLock) remoteEngHandlers += value; }
            remove { lock (punchLock) remoteEngHandlers -= value; }
        }

        public bool RemoteEngaged(string peerId)
        {
            if (string.IsNullOrEmpty(peerId)) return false;
            lock (punchLock)
            {
                DateTime until;
                if (!peerEngaged.TryGetValue(peerId, out until)) return false;
                // Expired entries are removed when queried.
                if (until < DateTime.Now) { peerEngaged.Remove(peerId); return false; }
                return true;
            }
        }

        // 链路断开或取消时清掉「对端开着连接意图」
        public void ClearRemoteEngaged(string peerId)
        {
            if (string.IsNullOrEmpty(peerId)) return;
            bool had;
            lock (punchLock) had = peerEngaged.Remove(peerId);
            // The event fires only if an entry existed, so repeated clears notify once.
            if (!had) return;
            var ev = remoteEngHandlers;
            if (ev != null) { try { ev(peerId, false); } catch { } }
        }

        private void SetRemoteEngaged(string peerId, bool on)
        {
            if (string.IsNullOrEmpty(peerId)) return;
            if (on)
            {
                // Each "on" renews the 210-second window and opens the 180-second want window. The
                // event fires for both on and off, even when nothing changed.
                lock (punchLock) peerEngaged[peerId] = DateTime.Now.AddSeconds(210);
                PeerWants(peerId);
            }
            else lock (punchLock) peerEngaged.Remove(peerId);
            var ev = remoteEngHandlers;
            if (ev != null) { try { ev(peerId, on); } catch { } }
        }

        // 是否处于「我点了断开」冷却中
        public bool HangupBlocked(string peerId)
        {
            if (string.IsNullOrEmpty(peerId)) return false;
            lock (punchLock)
            {
                DateTime until;
                if (!hangupUntil.TryGetValue(peerId, out until)) return false;
                // Expired cooldowns are removed when queried.
                if (until < DateTime.Now) { hangupUntil.Remove(peerId); return false; }
                return true;
            }
        }

        // 断开冷却：期间自己不重连
        private void MarkHangup(string peerId, int seconds)
        {
            if (string.IsNullOrEmpty(peerId)) return;
            lock (punchLock) hangupUntil[peerId] = DateTime.Now.AddSeconds(seconds);
        }

        private void ClearHangup(string peerId)
        {
            if (string.IsNullOrEmpty(peerId)) return;
            lock (punchLock) hangupUntil.Remove(peerId);
        }

        // 是否允许主动建链
        private bool LinkAllowed(string peerId)
        {
            // The cooldown outranks the engaged set and the urgent window; Engage clears it first,
            // so a user's connect still goes through.
            if (HangupBlocked(peerId)) return false; // 点断开后的冷却，不重连
            if (Engaged(peerId)) return true;
            if (IsUrgent(peerId)) return true;
            PunchState want = PunchOf(peerId, false);
            if (want != null && want.WantUntil > DateTime.Now) return true;
            return false;
        }

        // 连接阶段：0=未连 1=正在打洞/对端点名中 2=UDP 会话已建 3=链路就绪
        public int LinkStage(string peerId)
        {
            if (string.IsNullOrEmpty(peerId)) return 0;
            // The checks run from most to least advanced, so a peer with both a ready link and a
            // session reports 3.
            if (LinkReady(peerId)) return 3;
            UdpStream st;
            lock (usessLock)
            {
                // The session key is derived from the room, this device's id and the peer id.
                if (usessions.TryGetValue(SidKey(SidBytes(room, MyId, peerId)), out st)) return 2;
            }
            PunchState p = PunchOf(peerId, false);
            if (p != null && (p.Running || p.WantUntil > DateTime.Now)) return 1;
            return 0;
        }

        // 所有可用 UDP 通道（主通道 + 池中存活的）
        private List<UdpPunch> AllSocks()
        {
            var a = new List<UdpPunch>();
            UdpPunch u = Udp;
            // The main socket is listed first, then live pool sockets.
            if (u != null && u.Alive) a.Add(u);
            lock (poolLock) foreach (UdpPunch s in pool) if (s.Alive) a.Add(s);
            return a;
        }

        // 我这边可用的端口集合（去重）：每个 socket 自己的映射端口
        private List<int> MyPorts()
        {
            var l = new List<int>();
            List<UdpPunch> all = AllSocks();
            // At most PoolExtra distinct ports are kept; sockets without a mapped port add
            // nothing.
            for (int k = 0; k < all.Count && l.Count < PoolExtra; k++)
            {
                if (all[k].MapPort > 0 && !l.Contains(all[k].MapPort)) l.Add(all[k].MapPort);
            }
            return l;
        }

        // 对端端口池：主端口 + 通告的 UdpPorts
        private static List<int> PeerPorts(Peer p)
        {
            var l = new List<int>();
            // The primary port comes first and counts toward the PoolExtra cap. Advertised ports
            // out of range or already listed are skipped.
            if (p.UdpPort > 0) l.Add(p.UdpPort);
            for (int i = 0; i < p.UdpPorts.Length && l.Count < PoolExtra; i++)
                if (p.UdpPorts[i] > 0 && p.UdpPorts[i] <= 65535 && !l.Contains(p.UdpPorts[i])) l.Add(p.UdpPorts[i]);
            return l;
        }

        private byte[] SidOf(string peerId) { return SidBytes(room, MyId, peerId); }

        private bool LinkPending(string peerId)
        {
            // True if either a link or a UDP session for this peer exists.
            if (GetLink(peerId) != null) return true;
            UdpStream st;
            lock (usessLock) return usessions.TryGetValue(SidKey(SidBytes(room, MyId, peerId)), out st);
        }

        // NAT 映射类型代码 → 面向用户的名称
        public static string NatName(string code)
        {
            // Any other code, including null, maps to the undetermined label.
            if (code == "EIM") return "端点无关映射（可直打）";
            if (code == "SYM") return "对称型（每个目标换端口）";
            return "未判定";
        }

        // 以 basePort 为中心、跳过内圈 ±inner、到外圈 ±outer 的端口
        private static List<int> Window(int basePort, int inner, int outer)
        {
            var l = new List<int>();
            // Example: Window(5000, 2, 4) gives 5003, 4997, 5004, 4996. Ports outside 1–65535 are
            // dropped, so the list is shorter near the edges.
            for (int k = 1; k <= outer; k++)
            {
                if (k <= inner) continue;
                if (basePort + k <= 65535) l.Add(basePort + k);
                if (basePort - k >= 1) l.Add(basePort - k);
            }
            return l;
        }

        // 1024–65535 里随机取 count 个不重复端口，跳过 avoid
        private static List<int> RandomPorts(int count, int avoid)
        {
            var l = new List<int>();
            var rnd = new Random((int)DateTime.Now.Ticks);
            var seen = new HashSet<int>();
            // The loop ends only after count distinct ports are found. count must not exceed
            // 64512, or 64511 when avoid lies in range.
            while (l.Count < count)
            {
                int port = rnd.Next(1024, 65536);
                if (port != avoid && seen.Add(port)) l.Add(port);
            }
            return l;
        }

        // 真正要传输文件时调用：进入急发窗口
        private void MarkUrgent(string peerId, int seconds)
        {
            // The new deadline replaces any earlier one, even if it is sooner.
            lock (punchLock) urgent[peerId] = DateTime.Now.AddSeconds(seconds);
            TraceStart(peerId, "want-file");
        }

        private void TraceStart(string peerId, string reason)
        {
            try
            {
                Peer p = FindPeer(peerId);
                // Trace failures are ignored so they can't block connecting.
                PunchTrace.Start(peerId, reason, MyNat, p == null ? "" : p.Nat, p != null && p.V6.Count > 0, p == null ? 0 : p.Proto);
            }
            catch { }
        }

        private void ClearUrgent(string peerId)
        {
            lock (punchLock) urgent.Remove(peerId);
        }

        // 是否处于急发窗口
        private bool IsUrgent(string peerId)
        {
            lock (punchLock)
            {
                DateTime t;
                if (!urgent.TryGetValue(peerId, out t)) return false;
                // Expired windows are removed when queried.
                if (t < DateTime.Now) { urgent.Remove(peerId); return false; }
                return true;
            }
        }

        // 对该对端起一轮 UDP 打洞（已在打则不重复起）
        private void TryUdpPunch(Peer p, string uip, int uport)
        {
            // The gates run in order: no link yet, a UDP socket ready, a peer address to aim at,
            // then LinkAllowed.
            if (p == null) return;
            if (GetLink(p.Id) != null) return;
            if (!UdpReady()) return;
            if (p.UdpPort <= 0 && p.V6.Count == 0) return;
            if (!LinkAllowed(p.Id)) return;
            int poolCount;
            lock (poolLock) poolCount = pool.Count;
            // The socket pool is topped up before punching so more local ports are available.
            if (poolCount < PoolExtra) EnsurePool();
            PunchState st = PunchOf(p.Id, true);
            ReArm(st, false);
            lock (punchLock)
            {
                // The check and set happen together under punchLock, so concurrent callers start
                // at most one PunchLoop per peer.
                if (st.Running) return;
                st.Running = true;
            }
            RunBg("打洞 " + p.Name, () => PunchLoop(st));
        }

        // 对端点名要连：180 秒内允许建链并立即打洞
        private void PeerWants(string peerId)
        {
            PunchState st = PunchOf(peerId, true);
            // Each request resets the window to 180 s from now, replacing a later deadline if one
            // was set.
            st.WantUntil = DateTime.Now.AddSeconds(180);
            TraceStart(peerId, "peer-want");
            ReArm(st, false);
            Peer p = FindPeer(peerId);
            if (p != null) TryUdpPunch(p, p.UdpIp, p.UdpPort);
        }
    }
}
