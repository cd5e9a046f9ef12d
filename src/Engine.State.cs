/*
 * Holds the engine's shared state and its life cycle. Start opens the TCP listener and the UDP
 * channels, then SignalLoop joins the room on the signalling server by polling POST /poll, which
 * both keeps this device listed and returns the room's peer list and the messages addressed to
 * it; each message goes to OnSignal. A poll answered with "kicked" means another copy with the
 * same device id took the place in the room. PunchLoop sends punch Queries toward a peer's
 * advertised ports and falls back to a paced ScanPlan sweep, and OnPunchSeen turns the first
 * packet seen from a peer into a UDP session through OpenUdpLink. Stop ends all of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FileLinkUI
{
    // 每个对端一份打洞状态
    internal class PunchState
    {
        /// <summary>
        /// PeerId is the key this state belongs to; PunchLoop looks the live peer up by it on every
        /// pass and stops the round once FindPeer no longer returns it.
        /// </summary>
        public string PeerId = "";
        /// <summary>
        /// Both flags are volatile because the punch thread and the signalling and receive paths
        /// read them without a lock. PunchLoop's finally clears Running under punchLock, and a hard
        /// ReArm clears PeerReady.
        /// </summary>
        public volatile bool Running, PeerReady;
        /// <summary>
        /// Until bounds a punch round. PunchLoop keeps sending only while now is before it, and
        /// each ReArm moves it to 20 seconds after the call. A hard ReArm puts LastTcp back to
        /// MinValue.
        /// </summary>
        public DateTime LastTcp = DateTime.MinValue, WantUntil = DateTime.MinValue, Until = DateTime.MinValue;
        /// <summary>
        /// It is changed only through Interlocked. OnPunchSeen increments it on the receive path
        /// and a hard ReArm zeroes it, so the two threads never lose an update to each other.
        /// </summary>
        public long PunchesSeen;                                 // 收到对方打洞包的次数
    }

    internal partial class Engine
    {
        /// <summary>
        /// These are the same list objects the constructor was given. In this file every read and
        /// write of Peers happens under peerLock.
        /// </summary>
        public readonly List<Peer> Peers;
        public readonly List<Xfer> Tasks;
        /// <summary>
        /// Each collection has its own lock: peerLock for Peers, linkLock for links, usessLock for
        /// usessions, punchLock for punches and poolLock for pool. taskLock also guards the offer
        /// handler delegate.
        /// </summary>
        private readonly object taskLock = new object(), peerLock = new object(), punchLock = new object(),
            linkLock = new object(), usessLock = new object(), sendLock = new object(), poolLock = new object();
        /// <summary>
        /// Stop copies the values under linkLock and then closes each link outside the lock.
        /// </summary>
        private readonly Dictionary<string, Link> links = new Dictionary<string, Link>();
        /// <summary>
        /// Stop and KeepAliveUdp both copy the values under usessLock before they touch a session.
        /// Stop also empties the dictionary here.
        /// </summary>
        private readonly Dictionary<string, UdpStream> usessions = new Dictionary<string, UdpStream>();
        private readonly HashSet<string> handshakingSid = new HashSet<string>();
        private readonly Dictionary<string, Queue<Xfer>> queues = new Dictionary<string, Queue<Xfer>>();
        private readonly HashSet<string> draining = new HashSet<string>();
        /// <summary>
        /// These are extra UDP sockets on top of Udp and Udp6. EnsurePool fills the pool up to
        /// PoolExtra and DropPool empties it.
        /// </summary>
        private readonly List<UdpPunch> pool = new List<UdpPunch>();
        /// <summary>
        /// Holds one punch state per peer; Stop clears it.
        /// </summary>
        private readonly Dictionary<string, PunchState> punches = new Dictionary<string, PunchState>();
        private readonly HashSet<string> engaged = new HashSet<string>();
        private readonly Dictionary<string, DateTime> urgent = new Dictionary<string, DateTime>(), peerEngaged = new Dictionary<string, DateTime>(),
            hangupUntil = new Dictionary<string, DateTime>(), sigFail = new Dictionary<string, DateTime>(), lastDial = new Dictionary<string, DateTime>(),
            hitTimes = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, int> hitPorts = new Dictionary<string, int>();
        private string hintPath;
        private bool hintLoaded, tasksLoaded;
        /// <summary>
        /// running is volatile because the Accept, Signal, Tick and punch threads poll it.
        /// TasksDirty sets saveDirty.
        /// </summary>
        private volatile bool saveDirty, running;
        /// <summary>
        /// Each Start increments generation and gives the new value to its threads, and Stop
        /// increments it again. A thread from an earlier Start therefore sees gen != generation and
        /// exits, even when running has become true again after a restart.
        /// </summary>
        private volatile int generation;
        private DateTime lastKeep = DateTime.MinValue;
        private string server = "", room = "", name = "", dir = "", stunHost = "", deviceId;
        private int stunPort;
        private bool autoAccept;
        private Socket listener;

        /// <summary>
        /// FixedPort is tried first, and port 0 lets the system pick any free port if FixedPort is
        /// taken. PoolExtra is the pool size that EnsurePool tops up to.
        /// </summary>
        private const int FixedPort = 37100, UrgentSeconds = 60, HitHintFreshMinutes = 30, MaxSaved = 200, PoolExtra = 4;

        public UdpPunch Udp, Udp6;
        public List<string> V6 = new List<string>();
        /// <summary>
        /// Session gets its value once, at construction. JoinDict sends it as "s", so it stays the
        /// same across Stop and Start on the same engine.
        /// </summary>
        public string MapIp = "", MyNat = "", Session = NewSession(), LastError = "";
        /// <summary>
        /// ListenPort is read back from the socket that was actually bound. Start does not set it
        /// when no listener could be opened.
        /// </summary>
        public int MapPort, ListenPort;
        public bool Online;
        public string IdOverride, StoreOverride;
        public bool TestLoopback, TestNoTcp, TestForceHeavy;
        public int TestPeerSkew, TestHeavyGapMs;
        /// <summary>测试钩子：每写入一块数据后调用</summary>
        public Action<Xfer> PauseHook;

        /// <summary>
        /// Every raise copies the event to a local first and swallows exceptions from subscribers,
        /// so a failing UI handler cannot break an engine thread.
        /// </summary>
        public event Action<string> LogEvt, ToastEvt;
        public event Action PeersChanged, TasksChanged;
        private Action remoteHangupHandlers;
        private Action<Xfer> offerHandlers;
        private Action<string, bool> remoteEngHandlers;
        // 收到对方的发送请求；无人订阅时直接接受
        public event Action<Xfer> OfferEvt
        {
            // Add and remove run under taskLock. Delegate combining is not atomic, so this stops
            // concurrent subscriptions from losing a handler.
            add { lock (taskLock) offerHandlers += value; }
            remove { lock (taskLock) offerHandlers -= value; }
        }

        /// <summary>
        /// The lists are kept by reference, not copied, so the UI and the engine work on the same
        /// Peers and Tasks objects.
        /// </summary>
        public Engine(List<Peer> peers, List<Xfer> tasks) { Peers = peers; Tasks = tasks; }

        public string Room { get { return room; } }
        public string RecvDir { get { return dir; } }

        // 设备 ID：同一文件夹固定（存在 filelink.id），测试引擎用 IdOverride
        public string MyId
        {
            get
            {
                // The id is chosen in this order: IdOverride, then the id cached in memory, then
                // the file, then a newly generated one.
                if (!string.IsNullOrEmpty(IdOverride)) return IdOverride;
                if (deviceId != null) return deviceId;
                // The file sits next to the executable, so every copy run from the same folder
                // shares one id.
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "filelink.id");
                // A missing or unreadable file is ignored, and the code falls through to making a
                // new id.
                try { if (File.Exists(p)) deviceId = File.ReadAllText(p).Trim(); } catch (Exception) { }
                if (string.IsNullOrEmpty(deviceId))
                {
                    // The "N" format gives 32 hex digits with no hyphens, and the first 12 become
                    // the id.
                    deviceId = Guid.NewGuid().ToString("N").Substring(0, 12);
                    // If the write fails, the id still lives in deviceId for this process, but the
                    // next run generates a different one.
                    try { File.WriteAllText(p, deviceId); } catch (Exception) { }
                }
                return deviceId;
            }
        }

        public void Start(string server, string room, string name, string dir, bool autoAccept)
        {
            // Stopping first increments generation, so the threads of the earlier run exit before
            // the new ones start.
            if (running) Stop();
            this.server = (server ?? "").Trim().TrimEnd('/'); this.room = room ?? ""; this.name = name ?? ""; this.dir = dir ?? "";
            this.autoAccept = autoAccept;
            LastError = "";
            // A receive folder that cannot be created is only recorded in LastError; Start still
            // goes on.
            try { if (this.dir.Length > 0 && !Directory.Exists(this.dir)) Directory.CreateDirectory(this.dir); }
            catch (Exception e) { LastError = "接收目录不可用：" + Short(e.Message); }
            EnsureTasksLoaded();
            V6 = new List<string>();
            // Only global IPv6 addresses are collected: from interfaces that are Up, excluding
            // loopback, link-local, site-local and Teredo, with duplicates removed by text. In
            // loopback test mode V6 stays empty.
            if (!TestLoopback)
            {
                try
                {
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                        if (ni.OperationalStatus == OperationalStatus.Up)
                            foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                            {
                                IPAddress a = ua.Address;
                                if (a.AddressFamily == AddressFamily.InterNetworkV6 && !IPAddress.IsLoopback(a) && !a.IsIPv6LinkLocal
                                    && !a.IsIPv6SiteLocal && !a.IsIPv6Teredo && !V6.Contains(a.ToString())) V6.Add(a.ToString());
                            }
                }
                catch (Exception) { }
            }
            // running is set before any thread starts, so each loop finds it true on its first
            // check.
            running = true;
            int gen = ++generation;
            // If FixedPort is busy, Listen returns null, and the second call binds to port 0,
            // which takes any free port.
            listener = Listen(FixedPort) ?? Listen(0);
            if (listener == null) LastError = "无法监听 TCP 端口";
            else
            {
                ListenPort = ((IPEndPoint)listener.LocalEndPoint).Port;
                // The lambda captures a local copy, so AcceptLoop keeps the socket it was started
                // with even after a later Start replaces listener.
                Socket ls = listener;
                new Thread(() => AcceptLoop(gen, ls)) { IsBackground = true, Name = "Accept" }.Start();
            }
            StartUdp();
            // All threads are background threads, so they do not keep the process alive after the
            // UI exits.
            new Thread(() => SignalLoop(gen)) { IsBackground = true, Name = "Signal" }.Start();
            new Thread(() => TickLoop(gen)) { IsBackground = true, Name = "Tick" }.Start();
            // The NAT mapping probe runs through RunBg, which logs any exception it throws.
            if (!TestLoopback) RunBg("NAT 映射", () => ProbeMapPort());
            Log("已启动：房间 " + this.room + " · 监听 :" + ListenPort + " · 服务器 " + this.server);
        }

        // IPv6 双栈监听，不支持时退回 IPv4
        private static Socket Listen(int port)
        {
            // The first try is a dual-mode IPv6 socket on IPv6Any, which also accepts IPv4 clients
            // as IPv4-mapped addresses. The backlog is 64.
            try
            {
                var s = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                s.DualMode = true;
                s.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
                s.Listen(64);
                return s;
            }
            catch (Exception) { }
            // If the IPv6 setup throws, the code falls back to an IPv4-only socket. The method
            // returns null only when both attempts fail, for example when the port is in use.
            try
            {
                var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                s.Bind(new IPEndPoint(IPAddress.Any, port));
                s.Listen(64);
                return s;
            }
            catch (Exception) { return null; }
        }

        public void Stop()
        {
            // Calling Stop when the engine is not running does nothing, so a second call is
            // harmless.
            if (!running) return;
            // Online is captured before it is cleared, so /leave is posted only when the last poll
            // had succeeded.
            bool wasOnline = Online;
            running = false;
            generation++;
            Online = false;
            try { if (listener != null) listener.Close(); } catch (Exception) { }
            List<Link> ls;
            // The values are copied under the lock and closed outside it, so linkLock is not held
            // while the closes run.
            lock (linkLock) ls = new List<Link>(links.Values);
            for (int i = 0; i < ls.Count; i++) CloseLink(ls[i], false);
            List<UdpStream> ss;
            lock (usessLock) { ss = new List<UdpStream>(usessions.Values); usessions.Clear(); }
            for (int i = 0; i < ss.Count; i++) { try { ss[i].Close(); } catch (Exception) { } }
            if (Udp != null) Udp.Stop();
            if (Udp6 != null) Udp6.Stop();
            Udp = null; Udp6 = null;
            DropPool();
            // Clearing punches drops all per-peer punch states. A running PunchLoop still ends
            // through its own running check.
            lock (punchLock) punches.Clear();
            SaveTasks();
            // 告诉服务器本机离开，对端随即看到离线
            if (wasOnline) PostJson("/leave", Json.Serialize(JoinDict()));
            // Peers stay in the list but are all marked offline locally.
            lock (peerLock) foreach (Peer p in Peers) p.Online = false;
            PeersDirty();
            Log("已停止");
        }

        private Dictionary<string, object> JoinDict()
        {
            var d = new Dictionary<string, object>();
            d["room"] = room; d["id"] = MyId; d["name"] = name; d["s"] = Session;
            d["lan"] = TestLoopback ? "127.0.0.1" : LocalIp(); d["port"] = ListenPort; d["fp"] = Fp();
            return d;
        }

        // 轮询信令服务器：上报在线、取在线列表和发给本机的消息
        private void SignalLoop(int gen)
        {
            // The loop ends on Stop, or when a newer Start has moved generation on.
            while (running && gen == generation)
            {
                // The poll blocks, so the check after it stops an engine that was stopped or
                // restarted meanwhile from acting on a late answer.
                var resp = Json.Dict(Json.Parse(PostJson("/poll", Json.Serialize(JoinDict()))));
                if (!running || gen != generation) break;
                // A null response is treated as a failure with its own message, and the null test
                // short-circuits before resp["ok"] is read.
                string err = resp == null ? "服务器响应无法解析" : Json.Str(resp, "error");
                // A kicked answer changes neither Online nor the peer list. The loop simply polls
                // again after the sleep, and that poll joins the room again.
                if (resp != null && Json.Str(resp, "kicked").Length > 0)
                {
                    // 同一设备 ID 在别处上线，服务器把本机挤了下来；下次轮询重新上线
                    LastError = "同一设备 ID 在另一处上线，本机被挤下线";
                    Log(LastError);
                    Toast(LastError);
                }
                else if (err.Length > 0 || !(resp["ok"] is bool) || !(bool)resp["ok"])
                {
                    // A failure is logged only on the switch from online or when the error text
                    // changes, so repeating the same failure does not flood the log.
                    if (Online || LastError != err) Log("信令未连接：" + err);
                    Online = false; LastError = err;
                    PeersDirty();
                }
                else
                {
                    if (!Online) Log("已连接信令服务器");
                    Online = true; LastError = "";
                    // The peer list is applied before the messages, so FindPeer for each sender
                    // sees this poll's list.
                    ApplyPeers(resp["peers"] as List<object>);
                    List<object> msgs = resp["msgs"] as List<object>;
                    if (msgs != null)
                        foreach (object o in msgs)
                        {
                            var m = Json.Dict(o);
                            if (m == null) continue;
                            string from = Json.Str(m, "from");
                            Peer p = FindPeer(from);
                            // The sender's name falls back to its id when the sender is not
                            // online, and missing data becomes an empty dictionary. An exception
                            // is logged for its message only, and the remaining messages are still
                            // handled.
                            try { OnSignal(from, p != null ? p.Name : from, Json.Str(m, "type"), Json.Dict(m["data"]) ?? new Dictionary<string, object>()); }
                            catch (Exception e) { Log("处理信令异常：" + Short(e.Message)); }
                        }
                }
                // The engine polls every 300 ms while connected and every 2 s otherwise.
                Thread.Sleep(Online ? 300 : 2000);
            }
        }

        private void ApplyPeers(List<object> list)
        {
            // A null list, for example when "peers" is absent or not a list, leaves every peer's
            // state as it was.
            if (list == null) return;
            var seen = new HashSet<string>();
            var fresh = new List<string>();
            bool changed = false;
            lock (peerLock)
            {
                foreach (object o in list)
                {
                    var d = Json.Dict(o);
                    string id = d == null ? "" : Json.Str(d, "id");
                    // Entries with no id, and this device's own entry, are skipped.
                    if (id.Length == 0 || id == MyId) continue;
                    seen.Add(id);
                    Peer p = Peers.Find(x => x.Id == id);
                    if (p == null) { p = new Peer { Id = id }; Peers.Add(p); changed = true; }
                    // fresh collects peers that are new or were offline until this poll; each of
                    // them gets SendAddr once, after peerLock is released.
                    if (!p.Online) fresh.Add(id);
                    string nm = Json.Str(d, "name");
                    // changed is set only for a new peer, a peer coming back online, a rename or a
                    // peer dropping off. Updates to lan, port, fp or session alone do not raise
                    // PeersChanged.
                    if (!p.Online || p.Name != nm) changed = true;
                    p.Online = true; p.Name = nm; p.Lan = Json.Str(d, "lan"); p.Port = (int)Json.Long(d, "port");
                    p.Fp = Json.Str(d, "fp"); p.Session = Json.Str(d, "s");
                }
                // A peer missing from the server list is marked offline but stays in Peers.
                foreach (Peer p in Peers)
                    if (p.Online && !seen.Contains(p.Id)) { p.Online = false; changed = true; }
            }
            foreach (string id in fresh) SendAddr(id);
            if (changed) PeersDirty();
        }

        // 在线列表里的对端
        public Peer FindPeer(string id)
        {
            // A null or empty id gives null. Offline peers are never returned.
            if (string.IsNullOrEmpty(id)) return null;
            lock (peerLock) return Peers.Find(x => x.Id == id && x.Online);
        }

        public void Log(string s)
        {
            var ev = LogEvt;
            if (ev != null) { try { ev(s); } catch (Exception) { } }
            if (string.IsNullOrEmpty(LogFile)) return;
            // logLock keeps appends from different threads in one piece. A line looks like
            // "12:03:04.567 [name] text".
            lock (logLock)
            {
                try { File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss.fff") + " [" + name + "] " + s + "\r\n", new UTF8Encoding(false)); }
                catch (Exception) { }
            }
        }

        private void Toast(string s)
        {
            var ev = ToastEvt;
            if (ev != null) { try { ev(s); } catch (Exception) { } }
        }

        private void RunBg(string what, Action a)
        {
            new Thread(() =>
            {
                try { a(); }
                catch (Exception e) { Log("后台任务异常（" + what + "）：" + Short(e.Message)); }
            }) { IsBackground = true, Name = what }.Start();
        }

        private void TasksDirty()
        {
            // The flag is set before subscribers run, so it is already raised when a handler
            // reacts.
            saveDirty = true;
            var ev = TasksChanged;
            if (ev != null) { try { ev(); } catch (Exception) { } }
        }

        private void PeersDirty()
        {
            var ev = PeersChanged;
            if (ev != null) { try { ev(); } catch (Exception) { } }
        }

        // 删除 14 天前的日志
        public static void CleanupLogs()
        {
            try
            {
                // Only *.log files in the "log" folder next to the executable are looked at, and
                // files last written more than 14 days ago are deleted. Any error ends the sweep
                // quietly.
                string d = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                if (!Directory.Exists(d)) return;
                foreach (string f in Directory.GetFiles(d, "*.log"))
                    if ((DateTime.Now - File.GetLastWriteTime(f)).TotalDays > 14) File.Delete(f);
            }
            catch (Exception) { }
        }

        private bool SameLan(Peer p)
        {
            // Both ends count as on one LAN when the peer's public address equals this machine's
            // mapped address.
            if (p.Pub.Length > 0 && p.Pub == MapIp) return true;
            string me = LocalIp();
            int a = p.Lan.LastIndexOf('.'), b = me.LastIndexOf('.');
            return a > 0 && b > 0 && p.Lan.Substring(0, a) == me.Substring(0, b);
        }

        private string DescribeNats(Peer p)
        {
            return "（本机 " + NatName(MyNat) + "，对端 " + NatName(p.Nat) + "）";
        }

        // 给打洞状态续一轮时间；hard 时清掉上一轮的计数
        private void ReArm(PunchState st, bool hard)
        {
            // A null state is ignored. A soft call only extends the round, and a hard call also
            // zeroes the counter and the ready and TCP marks.
            if (st == null) return;
            st.Until = DateTime.Now.AddSeconds(20);
            if (!hard) return;
            Interlocked.Exchange(ref st.PunchesSeen, 0);
            st.PeerReady = false;
            st.LastTcp = DateTime.MinValue;
        }

        // 一轮 UDP 打洞：先向对端通告的端口发 Query，对称型或久打不中时按 ScanPlan 扫端口
        private void PunchLoop(PunchState st)
        {
            try
            {
                // punch-ready is announced to the peer before the first probe is sent.
                PostSignal(st.PeerId, "punch-ready", null);
                byte[] sid = SidOf(st.PeerId);
                ScanPlan plan = null;
                var pacer = new Pacer(2000);
                DateTime t0 = DateTime.Now;
                // After gap ms, 3000 by default, the heavy sweep starts even when the peer's NAT
                // is not "SYM".
                int gap = TestHeavyGapMs > 0 ? TestHeavyGapMs : 3000;
                // The round ends when Until passes, the engine stops, a link is pending, the link
                // is not allowed or the peer goes offline.
                while (running && DateTime.Now < st.Until && !LinkPending(st.PeerId) && LinkAllowed(st.PeerId))
                {
                    Peer p = FindPeer(st.PeerId);
                    if (p == null) break;
                    List<int> ports = PeerPorts(p);
                    int hit = LastHitPort(p.UdpIp);
                    // A previously hit port for this address goes first, unless the advertised
                    // ports already contain it.
                    if (hit > 0 && !ports.Contains(hit)) ports.Insert(0, hit);
                    // Every local socket sends a Query to every candidate port on each pass, which
                    // gives the NAT several source ports to open.
                    foreach (UdpPunch u in AllSocks())
                        foreach (int port in ports) u.SendQ(p.UdpIp, port, sid);
                    UdpPunch u6 = Udp6;
                    // Over IPv6, each advertised address is tried at the peer's single Udp6Port.
                    if (u6 != null && p.Udp6Port > 0) foreach (string a in p.V6) u6.SendQ(a, p.Udp6Port, sid);
                    UdpPunch u4 = Udp;
                    bool heavy = TestForceHeavy || p.Nat == "SYM" || (DateTime.Now - t0).TotalMilliseconds >= gap;
                    if (heavy && u4 != null && p.UdpIp.Length > 0)
                    {
                        if (plan == null)
                        {
                            // The plan is built once per round and kept between passes, so the
                            // sweep continues where the previous pass stopped instead of starting
                            // over.
                            plan = new ScanPlan(PortProfile.Build(p.UdpPorts), p.UdpPort, hit);
                            Log("扫描对端端口 " + p.Name + "：" + plan.HintNote);
                        }
                        int port;
                        // Each pass sends at most 400 scan probes, each gated by pacer.Wait, and
                        // stops early when the plan runs out. The 200 ms sleep follows.
                        for (int k = 0; k < 400 && pacer.Wait(() => running) && plan.Next(out port); k++) u4.SendQ(p.UdpIp, port, sid);
                    }
                    Thread.Sleep(200);
                }
            }
            finally { lock (punchLock) st.Running = false; }
        }

        // 收到打洞包：按会话 id（或来源 IP）认出对端，记下命中端口并建 UDP 会话
        private void OnPunchSeen(IPEndPoint src, UdpPunch via, bool isQuery, byte[] sid)
        {
            // Packets that arrive after Stop are dropped.
            if (!running) return;
            Peer hitPeer = null;
            foreach (Peer p in PeersSnapshot())
            {
                if (!p.Online) continue;
                // A packet that carries a session id is matched by that id's key; otherwise its
                // source IP is compared with the peer's UdpIp. The first online match wins.
                if (sid != null ? SidKey(SidOf(p.Id)) == SidKey(sid) : p.UdpIp == src.Address.ToString()) { hitPeer = p; break; }
            }
            if (hitPeer == null || HangupBlocked(hitPeer.Id)) return;
            Interlocked.Increment(ref PunchOf(hitPeer.Id, true).PunchesSeen);
            // The source address and port are recorded for later rounds before the session is
            // opened.
            SaveHitPort(src.Address.ToString(), src.Port);
            OpenUdpLink(hitPeer, src, via);
        }

        // UDP 保活：给每个会话的对端发一个打洞包，再用 STUN 刷新本机映射
        private void KeepAliveUdp()
        {
            List<UdpStream> ss;
            lock (usessLock) ss = new List<UdpStream>(usessions.Values);
            // Each session that has both a remote and a socket gets one Query, which keeps its NAT
            // mapping alive.
            foreach (UdpStream s in ss) if (s.Remote != null && s.Sock != null) s.Sock.SendQ(s.Remote);
            UdpPunch u = Udp;
            if (u == null || string.IsNullOrEmpty(stunHost)) return;
            int old = u.MapPort;
            // The 1500 ms STUN probe only leads to a broadcast when the mapped port changed, for
            // example from :40001 to :40007.
            if (u.ProbeStun(stunHost, stunPort, 1500) && u.MapPort != old)
            {
                Log("UDP 映射变化 :" + old + " → :" + u.MapPort);
                BroadcastAddr();
            }
        }

        // 补足额外的 UDP 端口（多一些本地端口，对称型 NAT 更容易撞上）
        private void EnsurePool()
        {
            var added = new List<UdpPunch>();
            lock (poolLock)
            {
                // Sockets are created until the pool holds PoolExtra. The first one that fails to
                // Start ends the loop, so the pool can stay short.
                while (pool.Count < PoolExtra)
                {
                    var u = new UdpPunch();
                    u.Log = Log;
                    // Each socket's handler captures its own u, so incoming data is tagged with
                    // the socket it arrived on.
                    u.DataHandler = (d, f) => OnUdpPacketVia(d, f, u);
                    u.PunchSeen = OnPunchSeen;
                    if (!u.Start()) break;
                    pool.Add(u);
                    added.Add(u);
                }
            }
            // Nothing new means no probe and no broadcast.
            if (added.Count == 0) return;
            // The STUN settings are copied to locals before the background thread starts, so the
            // probes use the values from the moment of the call.
            string h = stunHost; int hp = stunPort;
            RunBg("端口池映射", () =>
            {
                foreach (UdpPunch u in added)
                {
                    if (TestLoopback) { u.MapIp = "127.0.0.1"; u.MapPort = u.LocalPort; }
                    else if (!string.IsNullOrEmpty(h)) u.ProbeStun(h, hp, 1200);
                }
                BroadcastAddr();
            });
        }

        private void DropPool()
        {
            List<UdpPunch> all;
            // The pool is copied and cleared under the lock, and each socket is stopped outside
            // it; errors from Stop are ignored.
            lock (poolLock) { all = new List<UdpPunch>(pool); pool.Clear(); }
            foreach (UdpPunch u in all) { try { u.Stop(); } catch (Exception) { } }
        }
    }
}
