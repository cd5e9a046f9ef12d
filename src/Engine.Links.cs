/*
 * Sets up this client's UDP channels and measures its NAT mapping by STUN, sends its addresses to
 * room peers through the signalling server, and builds TCP links in both directions. Inbound
 * connections pass from AcceptLoop to HandleAccepted and outbound ones go through Dial. Both
 * exchange a Hello frame, check the room tag, derive per-peer keys and hand the link to
 * Register, which keeps one live link per peer in the shared links table. Register then queues
 * OnLinkReady to start a pending accepted download. CloseLink tears a link down, moves that peer's
 * unfinished transfers to "resume" and drops the pool once no link is alive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FileLinkUI
{
    internal partial class Engine
    {
        /// <summary>
        /// Creates the IPv4 UDP punch channel and, when local IPv6 addresses exist, a second IPv6
        /// channel, then runs STUN probing in the background. A channel whose Start fails is set
        /// back to null, so later code that reads Udp or Udp6 skips it.
        /// </summary>
        private void StartUdp()
        {
            try
            {
                Udp = new UdpPunch();
                Udp.Log = Log;
                Udp.DataHandler = OnUdpPacket;
                Udp.PunchSeen = OnPunchSeen;
                if (!Udp.Start()) { Log("UDP 通道启动失败：" + Udp.LastErr); Udp = null; }
                if (V6.Count > 0)
                {
                    Udp6 = new UdpPunch(true);
                    Udp6.Log = Log;
                    // Captures this instance in a local so the handler keeps naming the channel it
                    // was built for, even if Udp6 is later set to null or replaced.
                    var u6 = Udp6;
                    Udp6.DataHandler = (d, f) => OnUdpPacketVia(d, f, u6);
                    Udp6.PunchSeen = OnPunchSeen;
                    if (!Udp6.Start()) { Log("IPv6 UDP 通道未开启：" + Udp6.LastErr); Udp6 = null; }
                    else Log("IPv6 UDP 通道就绪 :[" + Udp6.LocalPort + "]");
                }
                // Probing runs off the calling thread. It reads Udp once into u, so a later change
                // to the field cannot swap the socket in the middle of a probe.
                RunBg("STUN探测", delegate
                {
                    var u = Udp;
                    if (u == null) return;
                    if (TestLoopback)
                    {
                        u.MapIp = "127.0.0.1"; u.MapPort = u.LocalPort; MyNat = "EIM"; stunHost = "";
                        Log("UDP 映射 " + u.MapIp + ":" + u.MapPort + " ↔ 本机 :" + u.LocalPort + "（自测回环）");
                        BroadcastAddr();
                        return;
                    }
                    var hosts = new string[] { "stun.miwifi.com", "stun.chat.bilibili.com",
                        "stun.cloudflare.com", "stun.l.google.com", "stun.hitv.com" };
                    // Ports pair with hosts by index, so both arrays must keep the same length and
                    // order.
                    var ports = new int[] { 3478, 3478, 3478, 19302, 3478 };
                    int ok = 0;
                    string firstIp = "", firstHost = "";
                    int firstPort = 0, firstStunPort = 0;
                    // 总预算约 3 秒
                    DateTime deadline = DateTime.Now.AddMilliseconds(3000);
                    // Servers are tried in order until two of them answer. If both report the same
                    // IP and port the NAT is "EIM", otherwise "SYM".
                    for (int i = 0; i < hosts.Length; i++)
                    {
                        // Each probe gets the smaller of the time left and 1200 ms, and the loop
                        // stops when under 300 ms remain. With 2500 ms left a probe gets 1200,
                        // with 900 left it gets 900, and with 250 left no probe runs.
                        int left = (int)(deadline - DateTime.Now).TotalMilliseconds;
                        if (left < 300) break;
                        int tm = left < 1200 ? left : 1200;
                        if (u.ProbeStun(hosts[i], ports[i], tm))
                        {
                            ok++;
                            // The first success is saved here because each later probe overwrites
                            // u.MapIp and u.MapPort.
                            if (ok == 1) { firstIp = u.MapIp; firstPort = u.MapPort; firstHost = hosts[i]; firstStunPort = ports[i]; }
                            else { MyNat = (u.MapPort == firstPort && u.MapIp == firstIp) ? "EIM" : "SYM"; break; }
                        }
                    }
                    if (ok == 0)
                    {
                        Log("UDP 映射探测失败（STUN 均不可达，当前网络可能封了 UDP 出站）" + (u.LastErr.Length > 0 ? "：" + u.LastErr : ""));
                        return;
                    }
                    // With only one answer there is nothing to compare, so the NAT type stays
                    // unknown.
                    if (ok == 1) MyNat = "UNK";
                    // Puts back the first server's mapping, which is the one advertised even when
                    // the second server saw a different port.
                    u.MapIp = firstIp; u.MapPort = firstPort;
                    stunHost = firstHost; stunPort = firstStunPort;
                    Log("UDP 映射 " + u.MapIp + ":" + u.MapPort + " ↔ 本机 :" + u.LocalPort
                        + "。本机 UDP NAT：" + NatName(MyNat) + (ok == 1 ? "（只有一个 STUN 有响应，下次启动会再判）" : ""));
                    PunchTrace.Ev("*", "nat", "nat", MyNat, "map", u.MapIp + ":" + u.MapPort, "stuns_ok", ok);
                    if (MyNat == "SYM") Log("提示：本机 UDP 是对称型 NAT，要由对端来扫我方端口；双方都是对称型时 IPv4 无法直连");
                    BroadcastAddr();
                });
            }
            catch (Exception e) { Log("UDP 通道异常：" + Short(e.Message)); }
        }

        /// <summary>
        /// Copies the peer list under peerLock so the signalling sends run after the lock is
        /// released and cannot trip over changes to Peers.
        /// </summary>
        private void BroadcastAddr()
        {
            List<Peer> ps;
            lock (peerLock) ps = new List<Peer>(Peers);
            for (int i = 0; i < ps.Count; i++) SendAddr(ps[i].Id);
        }

        /// <summary>
        /// Peers that IsUrgent marks get a "connect" message instead of "addr", and AddrDict sets
        /// want=1 for them.
        /// </summary>
        private void SendAddr(string to)
        {
            PostSignal(to, IsUrgent(to) ? "connect" : "addr", AddrDict(to));
        }

        /// <summary>
        /// Builds the address payload. It holds the TCP public IP and port, plus the UDP mapping
        /// only once STUN has found a port. It also carries the NAT type, the session, the local
        /// ports, and any IPv6 addresses, with the IPv6 UDP port when that channel is open.
        /// </summary>
        private Dictionary<string, object> AddrDict(string to)
        {
            var d = new Dictionary<string, object>();
            d["pub"] = MapIp;
            // MapPort stays 0 until ProbeMapPort succeeds, and until then the listen port is
            // advertised instead.
            d["port"] = MapPort > 0 ? MapPort : ListenPort;
            var udp = Udp;
            if (udp != null && udp.MapPort > 0) { d["udpip"] = udp.MapIp; d["udpport"] = udp.MapPort; }
            d["v"] = 3;
            d["nat"] = MyNat;
            d["s"] = Session;
            var ps = new List<object>();
            var mp = MyPorts();
            for (int i = 0; i < mp.Count; i++) ps.Add(mp[i]);
            d["ports"] = ps;
            if (V6.Count > 0)
            {
                var v6 = new List<object>();
                for (int i = 0; i < V6.Count; i++) v6.Add(V6[i]);
                d["v6"] = v6;
                if (Udp6 != null) d["udp6port"] = Udp6.LocalPort;
            }
            d["want"] = IsUrgent(to) ? 1 : 0;
            return d;
        }

        /// <summary>
        /// Wraps data in an envelope with room, sender, recipient and type, and serializes it on
        /// the caller's thread. It then posts it on a background thread, so callers never wait on
        /// HTTP. Null data becomes an empty object.
        /// </summary>
        private void PostSignal(string to, string type, Dictionary<string, object> data)
        {
            var env = new Dictionary<string, object>();
            env["room"] = room;
            env["from"] = MyId;
            env["to"] = to;
            env["type"] = type;
            env["data"] = data == null ? new Dictionary<string, object>() : data;
            string body = Json.Serialize(env);
            var th = new Thread(() =>
            {
                string resp = PostJson("/signal", body);
                // Success means the raw response text contains "ok":true. PostJson's error string
                // never does, so network failures land here too.
                if (string.IsNullOrEmpty(resp) || resp.IndexOf("\"ok\":true") < 0)
                {
                    DateTime last;
                    // A type with no entry leaves last at DateTime.MinValue, so its first failure
                    // is always logged. Further failures of the same type within 10 seconds are
                    // not logged.
                    lock (sigFail) sigFail.TryGetValue(type, out last);
                    if ((DateTime.Now - last).TotalSeconds >= 10)
                    {
                        lock (sigFail) sigFail[type] = DateTime.Now;
                        Log("信令发送失败（" + type + " → " + to + "）：" + Short(resp ?? "无响应"));
                    }
                }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Posts body to server plus path with an 8 second timeout and returns the response text.
        /// Any exception, including the WebException that GetResponse throws for error statuses,
        /// becomes a small {"error":...} string and is not rethrown.
        /// </summary>
        private string PostJson(string path, string body)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(server + path);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = 8000;
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (Exception e) { return "{\"error\":\"" + Short(e.Message) + "\"}"; }
        }

        /// <summary>
        /// Picks the unit by powers of 1024. For example, 900 gives "900 B", 1536 gives "1.5 KB"
        /// and 5368709120 gives "5.00 GB".
        /// </summary>
        private static string FmtSize(long n)
        {
            if (n < 1024) return n + " B";
            if (n < 1048576) { double d = n / 1024.0; return d.ToString("0.0") + " KB"; }
            if (n < 1073741824L) { double d = n / 1048576.0; return d.ToString("0.0") + " MB"; }
            return (n / 1073741824.0).ToString("0.00") + " GB";
        }

        /// <summary>
        /// Shortens text for log lines. It keeps only the part before the first newline (a newline
        /// at index 0 is kept), caps the length at 90 characters plus an ellipsis, then trims. Null
        /// gives "".
        /// </summary>
        private static string Short(string s)
        {
            if (s == null) return "";
            int i = s.IndexOf('\n');
            if (i > 0) s = s.Substring(0, i);
            if (s.Length > 90) s = s.Substring(0, 90) + "…";
            return s.Trim();
        }

        /// <summary>
        /// Takes SHA-256 of a fixed prefix joined with the room and own id, then passes it to Hex
        /// with 8. The same room and id always give the same result.
        /// </summary>
        public string Fp()
        {
            return Hex(Sha256(Encoding.UTF8.GetBytes("p2psend-fp|" + room + "|" + MyId)), 8);
        }

        public string LocalIp()
        {
            try
            {
                IPAddress[] all = Dns.GetHostAddresses(Dns.GetHostName());
                for (int i = 0; i < all.Length; i++)
                    if (all[i].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(all[i])) return all[i].ToString();
            }
            catch (Exception) { }
            return "127.0.0.1";
        }

        /// <summary>
        /// Runs until the engine stops or generation moves past gen, which retires an old loop
        /// after a restart. After an Accept error it waits 50 ms and tries again, unless the stop
        /// caused the error. Each accepted socket goes to the thread pool, so a slow handshake
        /// never holds up the next accept.
        /// </summary>
        private void AcceptLoop(int gen, Socket ls)
        {
            WaitCallback cb = null;
            while (running && gen == generation)
            {
                TcpClient client = null;
                try
                {
                    Socket s = ls.Accept();
                    client = new TcpClient();
                    client.Client = s;
                }
                catch (Exception)
                {
                    if (!running || gen != generation) break;
                    Thread.Sleep(50);
                    continue;
                }
                // The callback is built once and reused for every queued client.
                if (cb == null) cb = delegate(object st) { HandleAccepted((TcpClient)st); };
                ThreadPool.QueueUserWorkItem(cb, client);
            }
        }

        /// <summary>
        /// Server side of the handshake. It reads the peer's plain hello with an 8 second timeout,
        /// checks the id and room tag, and writes its own hello. Only after that does it mark the
        /// link encrypted and remove the read timeout.
        /// </summary>
        private void HandleAccepted(TcpClient c)
        {
            Link l = null;
            try
            {
                c.NoDelay = true;
                NetworkStream ns = c.GetStream();
                ns.ReadTimeout = 8000;
                Frame f = ReadFrame(ns, false, null, null);
                // A first frame that is missing or not Hello closes the socket without a log
                // line.
                if (f == null || f.Type != FrameType.Hello) { c.Close(); return; }
                var h = Json.Dict(Json.Parse(Encoding.UTF8.GetString(f.Body)));
                string rid = Json.Str(h, "id"), rname = Json.Str(h, "name"), rroom = Json.Str(h, "r");
                if (rid.Length == 0 || rroom != RoomTag()) { Log("拒绝入站连接：房间口令不一致"); c.Close(); return; }
                l = new Link();
                l.Outbound = false; l.PeerId = rid; l.PeerName = rname; l.PeerSession = Json.Str(h, "s");
                l.Tcp = c; l.Stream = ns;
                DeriveKeys(room, MyId, rid, out l.EncKey, out l.MacKey);
                l.Alive = true;
                byte[] hello = BuildFrame(FrameType.Hello, Encoding.UTF8.GetBytes(HelloJson()), null, null);
                ns.Write(hello, 0, hello.Length); ns.Flush();
                // The hello reply is built with null keys, and Encrypted is raised only after it
                // is written.
                l.Encrypted = true;
                ns.ReadTimeout = -1;
                // Register refuses during hangup cooldown or when this link loses the duplicate
                // tie-break. Only its socket is closed, so the peer's live link keeps its transfers.
                if (!Register(l)) { c.Close(); return; }
                Log("直连建立（入站）" + rname + " " + Ep(c));
                StartReader(l);
                RefreshPeerPath(rid);
            }
            catch (Exception e)
            {
                // A failure after the Link exists still goes through CloseLink, so that peer's
                // transfers are reset. The socket is closed either way.
                if (l != null) CloseLink(l, true);
                Log("入站连接失败：" + Short(e.Message));
                try { c.Close(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Returns the live link if one exists. Otherwise it tries candidate addresses in order and
        /// returns the first link that completes the hello exchange. It gives up early during
        /// hangup cooldown, in no-TCP test mode, or when a dial to this peer started under 1.5 s
        /// ago. err is set whenever null is returned, and also when Register loses to another link,
        /// in which case that link is returned.
        /// </summary>
        private Link Dial(Peer p, out string err, int timeoutMs)
        {
            err = null;
            Link cur = GetLink(p.Id);
            if (cur != null) return cur;
            if (HangupBlocked(p.Id)) { err = "已断开该对端，冷却中"; return null; }
            if (TestNoTcp) { err = "测试模式：跳过 TCP"; return null; }
            // The stamp is written under the lock before dialing, so two calls for one peer cannot
            // both start. It is not cleared on failure, so a retry also waits out the 1.5 s.
            lock (lastDial)
            {
                DateTime ld;
                if (lastDial.TryGetValue(p.Id, out ld) && (DateTime.Now - ld).TotalMilliseconds < 1500)
                { err = "正在连接"; return null; }
                lastDial[p.Id] = DateTime.Now;
            }
            var cands = new List<string>();
            var cports = new List<int>();
            var ctimes = new List<int>();
            // IPv6 candidates are used only when this host has IPv6 addresses. Each gets a fixed 3
            // s timeout and the peer's Port, or FixedPort when the peer sent none.
            if (V6.Count > 0)
            {
                for (int i = 0; i < p.V6.Count; i++)
                {
                    cands.Add(p.V6[i]); cports.Add(p.Port > 0 ? p.Port : FixedPort); ctimes.Add(3000);
                }
            }
            // Candidate order is IPv6, then LAN, then the public IP on its mapped port, then the
            // public IP on the listen port. With Port 40000 and PubPort 52011, Pub:52011 is tried
            // before Pub:40000. When the two ports are equal, only one public entry is added.
            if (!string.IsNullOrEmpty(p.Lan) && p.Lan != "127.0.0.1")
            {
                cands.Add(p.Lan); cports.Add(p.Port); ctimes.Add(timeoutMs);
            }
            if (!string.IsNullOrEmpty(p.Pub))
            {
                if (p.PubPort > 0 && p.PubPort != p.Port) { cands.Add(p.Pub); cports.Add(p.PubPort); ctimes.Add(timeoutMs); }
                cands.Add(p.Pub); cports.Add(p.Port); ctimes.Add(timeoutMs);
            }
            if (cands.Count == 0) { err = "对端未上报地址"; return null; }
            string lastErr = "";
            for (int i = 0; i < cands.Count; i++)
            {
                // A colon marks an IPv6 literal, which chooses the IPv6 bind.
                bool v6 = cands[i].IndexOf(':') >= 0;
                // Binding to ListenPort sends the connection from the same local port that
                // ProbeMapPort maps through the NAT.
                TcpClient c = v6 ? BindLocal6() : BindLocal();
                if (!ConnectTimeout(c, cands[i], cports[i], ctimes[i]))
                {
                    lastErr = cands[i] + ":" + cports[i] + " TCP 超时（防火墙拦截或端口未监听）";
                    try { c.Close(); } catch (Exception) { }
                    continue;
                }
                Link l = null;
                try
                {
                    c.NoDelay = true;
                    NetworkStream ns = c.GetStream();
                    ns.ReadTimeout = 8000;
                    l = new Link();
                    l.Outbound = true; l.PeerId = p.Id; l.PeerName = p.Name; l.Tcp = c; l.Stream = ns;
                    DeriveKeys(room, MyId, p.Id, out l.EncKey, out l.MacKey);
                    // Rtt is the time from writing our hello to reading the peer's hello.
                    DateTime hst = DateTime.Now;
                    byte[] hello = BuildFrame(FrameType.Hello, Encoding.UTF8.GetBytes(HelloJson()), null, null);
                    ns.Write(hello, 0, hello.Length);
                    // The outbound side writes first and then waits, which mirrors HandleAccepted
                    // reading first.
                    Frame f = ReadFrame(ns, false, null, null);
                    if (f == null || f.Type != FrameType.Hello) throw new Exception("对端未握手");
                    var h = Json.Dict(Json.Parse(Encoding.UTF8.GetString(f.Body)));
                    // A room tag mismatch is thrown so the catch below closes this candidate and
                    // the loop moves on to the next.
                    if (Json.Str(h, "r") != RoomTag()) throw new Exception("房间口令不一致");
                    l.PeerSession = Json.Str(h, "s");
                    l.Rtt = (int)(DateTime.Now - hst).TotalMilliseconds;
                    l.Encrypted = true; l.Alive = true; ns.ReadTimeout = -1;
                    // Register refused, so only this socket is closed and this returns whatever
                    // live link exists now, which is null during hangup cooldown.
                    if (!Register(l)) { c.Close(); err = "已有链路"; return GetLink(p.Id); }
                    Log("直连建立（出站 " + cands[i] + ":" + cports[i] + "）" + p.Name + " · " + l.Rtt + "ms");
                    StartReader(l);
                    RefreshPeerPath(p.Id);
                    return l;
                }
                catch (Exception e)
                {
                    lastErr = cands[i] + ":" + cports[i] + " " + Short(e.Message);
                    if (l != null) CloseLink(l, false);
                    try { c.Close(); } catch (Exception) { }
                }
            }
            // Reports the last candidate's failure, or a generic message if none was recorded.
            err = lastErr.Length > 0 ? lastErr : "无法直连（端口未开放或双端对称 NAT）";
            return null;
        }

        /// <summary>
        /// Connects to the signalling server over IPv4 from ListenPort and posts a hand-written
        /// HTTP /probe request naming that port. The reply carries the public IP and port the
        /// server saw, which become MapIp and MapPort. It returns false when the host has no IPv4
        /// address, the connect times out, or the reply cannot be parsed.
        /// </summary>
        public bool ProbeMapPort()
        {
            Socket s = null;
            try
            {
                Uri u = new Uri(server);
                IPAddress sip = null;
                if (!IPAddress.TryParse(u.Host, out sip))
                {
                    IPAddress[] a = Dns.GetHostAddresses(u.Host);
                    for (int i = 0; i < a.Length; i++)
                        if (a[i].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) { sip = a[i]; break; }
                }
                if (sip == null) return false;
                // Uri.Port is -1 when no port is known for the scheme, and 80 is used then.
                int port = u.Port > 0 ? u.Port : 80;
                s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // ReuseAddress lets this socket bind ListenPort while the listener already holds
                // it.
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                s.Bind(new IPEndPoint(IPAddress.Any, ListenPort));
                s.ReceiveTimeout = 5000; s.SendTimeout = 5000;
                var remote = new IPEndPoint(sip, port);
                IAsyncResult ar = s.BeginConnect(remote, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(5000)) { s.Close(); throw new Exception("连接服务器超时"); }
                s.EndConnect(ar);
                string body = "{\"port\":" + ListenPort + "}";
                string req = "POST /probe HTTP/1.1\r\nHost: " + u.Authority + "\r\nContent-Type: application/json\r\nContent-Length: "
                    + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body;
                byte[] rb = Encoding.UTF8.GetBytes(req);
                s.Send(rb);
                var ms = new MemoryStream();
                byte[] buf = new byte[2048]; int nr;
                // Reads until the server closes the connection (Connection: close is sent), and
                // stops early once more than 64 KB have arrived.
                while ((nr = s.Receive(buf)) > 0) { ms.Write(buf, 0, nr); if (ms.Length > 65536) break; }
                s.Close();
                string txt = Encoding.UTF8.GetString(ms.ToArray());
                // Drops the HTTP headers, then keeps only the text from the first '{' to the last
                // '}'.
                int sep = txt.IndexOf("\r\n\r\n");
                string respBody = sep >= 0 ? txt.Substring(sep + 4) : txt;
                int jb = respBody.IndexOf('{'), je = respBody.LastIndexOf('}');
                if (jb >= 0 && je > jb) respBody = respBody.Substring(jb, je - jb + 1);
                var d = Json.Dict(Json.Parse(respBody));
                // Needs both fields: a port of 0 or an empty ip counts as a failure.
                int hp = d == null ? 0 : (int)Json.Long(d, "httpPort");
                string ip = d == null ? "" : Json.Str(d, "ip");
                if (hp <= 0 || ip.Length == 0) { Log("探测 NAT 映射：服务器响应无法解析（" + Short(respBody) + "）"); return false; }
                // Logs only when the mapping changed, but stores it every time.
                if (MapPort != hp || MapIp != ip) Log("NAT 映射 " + ip + ":" + hp + " ↔ 本机 :" + ListenPort);
                MapPort = hp; MapIp = ip;
                return true;
            }
            catch (Exception e) { if (s != null) s.Close(); Log("探测 NAT 映射失败：" + Short(e.Message)); return false; }
        }

        /// <summary>
        /// IPv6 twin of BindLocal. If ListenPort cannot be bound, it falls back to an unbound
        /// client that gets a system-chosen port.
        /// </summary>
        private TcpClient BindLocal6()
        {
            Socket s = null;
            try
            {
                s = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                s.Bind(new IPEndPoint(IPAddress.IPv6Any, ListenPort));
                return new TcpClient { Client = s };
            }
            catch (Exception e)
            {
                if (s != null) s.Close();
                Log("IPv6 本地端口 " + ListenPort + " 绑定失败，退化为随机端口：" + Short(e.Message));
                return new TcpClient(AddressFamily.InterNetworkV6);
            }
        }

        /// <summary>
        /// If ListenPort cannot be bound, returns an unbound client so the connect uses a
        /// system-chosen port and the dial still goes ahead.
        /// </summary>
        private TcpClient BindLocal()
        {
            Socket s = null;
            try
            {
                s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                s.Bind(new IPEndPoint(IPAddress.Any, ListenPort));
                return new TcpClient { Client = s };
            }
            catch (Exception e)
            {
                if (s != null) s.Close();
                Log("本地端口 " + ListenPort + " 绑定失败，退化为随机端口：" + Short(e.Message));
                return new TcpClient();
            }
        }

        /// <summary>
        /// Waits at most ms for the connect. On timeout it closes the client to end the pending
        /// attempt. It returns false on any error and never throws.
        /// </summary>
        private static bool ConnectTimeout(TcpClient c, string host, int port, int ms)
        {
            IAsyncResult ar;
            try { ar = c.BeginConnect(host, port, null, null); }
            catch (Exception) { return false; }
            bool ok = ar.AsyncWaitHandle.WaitOne(ms);
            if (!ok)
            {
                try { c.Close(); } catch (Exception) { }
                return false;
            }
            try { c.EndConnect(ar); return c.Connected; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Stores the link as the one live link for its peer. If a live link already exists and
        /// both links carry different non-empty sessions, the peer has restarted and the new link
        /// wins. Otherwise both ends apply one rule: the smaller id keeps its outbound link and the
        /// larger keeps its inbound one. For ids "a" and "b", "a" keeps outbound and "b" keeps
        /// inbound, so both keep the same connection.
        /// </summary>
        private bool Register(Link l)
        {
            if (HangupBlocked(l.PeerId))
            {
                Log("冷却期内拒绝新建链路：" + l.PeerName);
                return false;
            }
            lock (linkLock)
            {
                Link old;
                if (links.TryGetValue(l.PeerId, out old) && old.Alive)
                {
                    bool samePeer = l.PeerSession.Length > 0 && old.PeerSession.Length > 0 && l.PeerSession == old.PeerSession;
                    if (!samePeer && l.PeerSession.Length > 0 && old.PeerSession.Length > 0)
                    {
                        Log("对端已重启，用新链路替换旧链路（" + l.PeerName + "）");
                        // Since and LastRx are reset so LinkReady treats the new link as fresh.
                        l.Since = DateTime.Now; l.LastRx = DateTime.Now;
                        links[l.PeerId] = l;
                        CloseLink(old, false);
                    }
                    else
                    {
                        bool keepOut = string.CompareOrdinal(MyId, l.PeerId) < 0;
                        if (l.Outbound != keepOut)
                        {
                            Log("去重：丢弃" + (l.Outbound ? "出站" : "入站") + "链路（我方 id " + MyId + " 对端 " + l.PeerId + "）");
                            return false;
                        }
                        Log("去重：用" + (l.Outbound ? "出站" : "入站") + "链路替换旧链路");
                        l.Since = DateTime.Now; l.LastRx = DateTime.Now;
                        links[l.PeerId] = l;
                        CloseLink(old, false);
                    }
                }
                else { l.Since = DateTime.Now; l.LastRx = DateTime.Now; links[l.PeerId] = l; }
                // The link counts as TCP when it has a TcpClient, and as UDP otherwise.
                string kind = l.Tcp != null ? "tcp" : "udp";
                PunchTrace.Ev(l.PeerId, "link_up", "kind", kind, "out", l.Outbound ? 1 : 0, "rtt", l.Rtt);
                PunchTrace.End(l.PeerId, "ok", "");
                // OnLinkReady is queued so starting a transfer never runs while linkLock is held.
                ThreadPool.QueueUserWorkItem(delegate { OnLinkReady(l); });
                return true;
            }
        }

        /// <summary>
        /// Finds this peer's Dir 1 tasks that were accepted via signalling, are in "wait", "resume"
        /// or "run", have not sent a start and have no open file. Only the first match is started.
        /// </summary>
        private void OnLinkReady(Link l)
        {
            if (l == null || !l.Alive) return;
            ClearRemoteEngaged(l.PeerId);
            var start = new List<Xfer>();
            lock (taskLock)
            {
                for (int i = 0; i < Tasks.Count; i++)
                {
                    Xfer x = Tasks[i];
                    if (x.Dir == 1 && x.PeerId == l.PeerId && x.ViaSignal && x.Accepted &&
                        (x.State == "wait" || x.State == "resume" || x.State == "run") && !x.StartSent && x.Recv == null)
                        start.Add(x);
                }
            }
            if (start.Count > 0 && l.Alive)
            {
                Log("链路就绪，开始接收已接受的文件：" + start[0].Name);
                BeginReceive(start[0], l);
            }
        }

        public Link GetLink(string peerId)
        {
            lock (linkLock)
            {
                Link l;
                if (links.TryGetValue(peerId, out l) && l.Alive) return l;
                return null;
            }
        }

        /// <summary>
        /// Ready means alive and having received something within the last 25 seconds.
        /// </summary>
        public bool LinkReady(string peerId)
        {
            Link l = GetLink(peerId);
            if (l == null) return false;
            return (DateTime.Now - l.LastRx).TotalSeconds < 25;
        }

        /// <summary>
        /// Marks the link dead and closes its socket. A UDP link also closes its stream and drops
        /// the session keyed by room and both ids. The current incoming file is kept as a resume
        /// point. Every unfinished incoming task and every active outgoing task for the peer moves
        /// to "resume", and the pool is released once no live link remains. A repeat call logs
        /// nothing because wasAlive is then false.
        /// </summary>
        private void CloseLink(Link l, bool notify)
        {
            if (l == null) return;
            bool wasAlive = l.Alive;
            l.Alive = false;
            try { if (l.Tcp != null) l.Tcp.Close(); } catch (Exception) { }
            var us = l.Stream as UdpStream;
            if (us != null)
            {
                try { us.Close(); } catch (Exception) { }
                try { DropSession(SidBytes(room, MyId, l.PeerId)); } catch (Exception) { }
            }
            // 把正在写的入站保存为断点
            Xfer inc = l.CurrentIncoming;
            if (inc != null && inc.State != "done")
            {
                // Flushing and closing the file leaves on disk everything received so far.
                try { if (inc.Recv != null) { inc.Recv.Flush(); inc.Recv.Close(); } } catch (Exception) { }
                inc.Recv = null;
                inc.State = "resume";
                inc.Err = "连接中断，已保存断点";
                // Clearing StartSent lets OnLinkReady start this task again on the next link.
                inc.StartSent = false;
                TasksDirty();
            }
            l.CurrentIncoming = null;
            // 该对端未完成的入站任务回到续传态
            lock (taskLock)
            {
                for (int i = 0; i < Tasks.Count; i++)
                {
                    Xfer x = Tasks[i];
                    if (x.Dir == 1 && x.PeerId == l.PeerId && !x.Cancelled && x.State != "done" && x.State != "fail")
                    {
                        if (x.Recv != null) { try { x.Recv.Flush(); x.Recv.Close(); } catch (Exception) { } x.Recv = null; }
                        x.StartSent = false;
                        // An earlier pause survives only in the Err text: Paused and PeerPaused
                        // are cleared and the buffered pause data is dropped.
                        bool wasPaused = x.State == "pause";
                        x.State = "resume";
                        x.Restored = true;
                        x.Err = wasPaused ? "连接中断，已保存断点（原为暂停）" : "连接中断，等待续传";
                        x.Paused = false;
                        x.PeerPaused = false;
                        lock (x.PauseBuf) x.PauseBuf.Clear();
                        TasksDirty();
                    }
                }
            }
            // 发送任务统一转回续传态
            lock (taskLock)
            {
                for (int i = 0; i < Tasks.Count; i++)
                {
                    Xfer x = Tasks[i];
                    // Only outgoing tasks in "run", "resume" or "pause" are switched. Others such
                    // as "wait" or "done" keep their state.
                    if (x.PeerId != l.PeerId || x.Cancelled) continue;
                    if (x.State == "run" || x.State == "resume" || x.State == "pause")
                    {
                        if (x.Dir == 0)
                        {
                            x.State = "resume";
                            x.Restored = true;
                            x.Err = "连接中断，等待续传";
                            x.Paused = false; x.PeerPaused = false;
                            lock (x.PauseBuf) x.PauseBuf.Clear();
                            TasksDirty();
                        }
                    }
                }
            }
            if (wasAlive && notify) Log("直连断开：" + l.PeerName);
            RefreshPeerPath(l.PeerId);
            bool anyLeft = false;
            lock (linkLock)
            {
                foreach (var v in links.Values) { if (v.Alive) { anyLeft = true; break; } }
            }
            // Releasing the pool happens only when no live link to any peer is left.
            if (!anyLeft) { try { DropPool(); } catch (Exception) { } }
        }

        /// <summary>
        /// Puts the peer into hangup cooldown with MarkHangup(peerId, 6), which makes Dial and
        /// Register refuse it. It then drops its runtime state and tells it with a "hangup" message
        /// and an "eng" message from EngDict(0).
        /// </summary>
        public void Hangup(string peerId)
        {
            if (string.IsNullOrEmpty(peerId)) return;
            Peer p = FindPeer(peerId);
            string nm = p != null ? p.Name : peerId;
            MarkHangup(peerId, 6);
            DropPeerRuntime(peerId, false);
            PostSignal(peerId, "hangup", null);
            PostSignal(peerId, "eng", EngDict(0));
            Log("已断开直连：" + nm);
        }
    }
}
