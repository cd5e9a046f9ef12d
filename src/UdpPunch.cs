/*
 * Uses one UDP socket both to learn its own public address from a STUN server and to punch holes
 * toward peers. Start binds a port chosen by the OS and starts a background receive thread. RxLoop
 * sorts each datagram by its first bytes: data packets go to DataHandler, punch packets mark the
 * sender as reached, and STUN replies are matched to a waiting ProbeStunEx call by transaction id.
 * ProbeStun, Punch and SprayPunch block the caller while that thread fills shared state, which
 * they poll. Nothing is sent until Start succeeds, and Stop ends the loop by closing the socket.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FileLinkUI
{
    // ---- UDP 打洞 ----
    // 两端各自向对方的映射地址发 Query，收到 Query 的一端立即回 Reply。
    // 任一方向收到打洞包即记为已打通。
    class UdpPunch
    {
        const byte P = 0x50;
        // 包格式：'P','2','P','U' + kind(1) + [sid 8 字节]。sid 是会话 nonce，
        // 收到带 sid 的 Query 时，回的 Reply 带同一 sid。不带 sid 的包是 5 字节格式。
        static readonly byte[] Query5 = { P, 0x32, P, 0x55, 0x51 };  // "P2PU" + 'Q'
        /// <summary>
        /// The five-byte forms are shared static arrays that MakePunch returns as they are, so a
        /// caller must not modify the buffer it gets back.
        /// </summary>
        static readonly byte[] Reply5 = { P, 0x32, P, 0x55, 0x52 };  // "P2PU" + 'R'
        public const int PunchLen = 13; // 4 magic + kind + 8 byte sid

        static byte[] MakePunch(byte kind, byte[] sid)
        {
            // A missing sid or one shorter than 8 bytes falls back to the 5-byte form, and a
            // longer sid supplies only its first 8 bytes. For example, kind 0x51 with an 8-byte
            // sid gives 13 bytes: the magic, then 0x51, then the sid.
            if (sid == null || sid.Length < 8) return kind == 0x51 ? Query5 : Reply5;
            byte[] b = new byte[PunchLen];
            b[0] = P; b[1] = 0x32; b[2] = P; b[3] = 0x55;
            b[4] = kind;
            Buffer.BlockCopy(sid, 0, b, 5, 8);
            return b;
        }

        public bool Alive { get { return running && sock != null; } }

        /// <summary>
        /// RxLoop, SendQ and ProbeStunEx copy this into a local first, because Stop can set it to
        /// null from another thread.
        /// </summary>
        UdpClient sock;
        Thread rx;
        volatile bool running;
        public readonly bool V6;

        public UdpPunch() { V6 = false; }
        public UdpPunch(bool ipv6) { V6 = ipv6; }

        public int LocalPort;
        public int MapPort;
        public string MapIp = "";

        // 内核 UDP 缓冲（字节），4 MB
        public int BufferSize = 4 * 1024 * 1024;
        public string LastErr = "";
        public volatile string LastPunchFrom = "";  // 最近一次收到 Punch 的源 IP:Port
        // reached：收到过打洞包的源 (ip:port)；punching：正在打洞的目标，防止同一目标并发打洞。
        readonly System.Collections.Generic.HashSet<string> reached = new System.Collections.Generic.HashSet<string>();
        readonly System.Collections.Generic.HashSet<string> punching = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// This set is guarded by the reached lock rather than its own lock, and RxLoop fills it
        /// together with reached.
        /// </summary>
        readonly System.Collections.Generic.HashSet<string> reachedIp = new System.Collections.Generic.HashSet<string>();  // 按 IP 标记（忽略端口）
        public string LastPunchFromIp = "";          // 有收到 Punch 时的源 IP

        /// <summary>
        /// Keys are the hex text of a STUN transaction id. RxLoop looks replies up here, and
        /// ProbeStunEx removes its entry in a finally block.
        /// </summary>
        readonly Dictionary<string, Waiter> waiters = new Dictionary<string, Waiter>();

        void L(string s) { if (Log != null) Log(s); }
        public Action<string> Log;
        // UDP 数据报回调：数据包从本 socket 收到后交给传输层处理。
        public Action<byte[], IPEndPoint> DataHandler;
        /// <summary>
        /// Runs on the receive thread after any Reply has been sent. Exceptions from the handler
        /// are swallowed so that the loop keeps running.
        /// </summary>
        public Action<IPEndPoint, UdpPunch, bool, byte[]> PunchSeen;  // (src, socket, isQuery, sid)
        public long SentQ, GotQ;
        public int DropPercent;  // >0 时 SendQ 按此概率丢包（仅用于测试）
        readonly Random rnd = new Random();

        public bool Start()
        {
            try
            {
                if (V6)
                    sock = new UdpClient(new IPEndPoint(IPAddress.IPv6Any, 0));
                else
                    sock = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
                LocalPort = ((IPEndPoint)sock.Client.LocalEndPoint).Port;
                // 抑制 Windows 对 ICMP 端口不可达的回弹：否则对空端口发包后，
                // 后续 Receive 会抛连接重置。SIO_UDP_CONNRESET（_WSAIOW(IOC_VENDOR,12)）关掉它。
                try
                {
                    sock.Client.IOControl(unchecked((int)(-1744830452)), new byte[4], null);
                }
                catch { }
                // 大内核缓冲，突发下少丢
                try
                {
                    sock.Client.ReceiveBufferSize = BufferSize;
                    // The send buffer never drops below 1 MB. With BufferSize at 256 KB the send
                    // buffer is still 1 MB, and with the default 4 MB both buffers get 4 MB.
                    sock.Client.SendBufferSize = BufferSize > (1 << 20) ? BufferSize : (1 << 20);
                }
                catch { }  // 内核拒绝就用默认
                // This is set before the thread starts, because RxLoop exits at once when running
                // is false.
                running = true;
                rx = new Thread(RxLoop);
                rx.IsBackground = true;
                rx.Start();
                return true;
            }
            catch (Exception ex) { LastErr = ex.Message; return false; }
        }

        // 传输阶段调一次：把接收缓冲设为 4 MB。
        public void GrowBuffer()
        {
            try { if (sock != null) sock.Client.ReceiveBufferSize = 4 * 1024 * 1024; }
            catch { }
        }

        public void Stop()
        {
            // Clearing running before the close lets RxLoop treat the exception from Receive on
            // the closed socket as shutdown rather than retrying.
            running = false;
            try { if (sock != null) sock.Close(); }
            catch { }
            sock = null;
        }

        /// <summary>
        /// Holds one pending STUN request. ParseStun fills Ip and Port, sets Ok and then signals
        /// Ev, so the waiting call reads the fields only after the event fires.
        /// </summary>
        class Waiter
        {
            public string Ip = "";
            public int Port;
            public bool Ok;
            public ManualResetEvent Ev = new ManualResetEvent(false);
        }

        // ---- 自绘 STUN，走此类 socket，保证打洞端口就是映射端口 ----
        // 每次调用生成一个 12 字节 transaction id，每 700ms 重发一次，直到 timeoutMs，
        // 收回 Binding Response 里的 XOR-MAPPED-ADDRESS。
        public bool ProbeStun(string host, int port, int timeoutMs)
        {
            string ip; int p;
            // Only a successful probe overwrites MapIp and MapPort; a failed probe leaves the
            // previous mapping in place.
            if (!ProbeStunEx(host, port, timeoutMs, out ip, out p)) return false;
            MapIp = ip; MapPort = p; return true;
        }

        public bool ProbeStunEx(string host, int port, int timeoutMs, out string mapIp, out int mapPort)
        {
            mapIp = ""; mapPort = 0; LastErr = "";
            if (V6) { LastErr = "IPv6 无 NAT，不需要 STUN"; return false; }
            try
            {
                var tid = new byte[12];
                // Random is not thread-safe, so every use of rnd takes this lock, including in
                // SendQ and SendRaw.
                lock (rnd) rnd.NextBytes(tid);
                var req = new byte[20];
                req[1] = 0x01;       // Binding Request
                req[4] = 0x21; req[5] = 0x12; req[6] = 0xA4; req[7] = 0x42; // Magic Cookie
                Array.Copy(tid, 0, req, 8, 12);

                IPAddress a = null;
                foreach (var x in Dns.GetHostAddresses(host))
                    if (x.AddressFamily == AddressFamily.InterNetwork) { a = x; break; }
                if (a == null) { LastErr = "无 IPv4 记录"; return false; }

                // The key uses the same formatting that RxLoop applies to bytes 8 to 19 of a
                // reply, so the two keys match.
                string key = BitConverter.ToString(tid);
                var waiter = new Waiter();
                // The waiter is registered before the first send, so a fast reply always has a
                // waiter to find.
                lock (waiters) waiters[key] = waiter;
                try
                {
                    var dst = new IPEndPoint(a, port);
                    var s = sock;
                    if (s == null || !running) return false;
                    // 包丢失：每 700ms 重发一次直到 timeoutMs，吸收偶发丢包。
                    try { s.Send(req, req.Length, dst); } catch { }
                    var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
                    var nextSend = DateTime.Now.AddMilliseconds(700);
                    while (DateTime.Now < deadline && running)
                    {
                        // Waiting in 150 ms slices lets the loop notice Stop and the next resend
                        // time. With timeoutMs 2000, requests go out at roughly 0, 700 and 1400
                        // ms, give or take one slice.
                        if (waiter.Ev.WaitOne(150))
                        {
                            if (waiter.Ok) {
                                mapIp = waiter.Ip;
                                mapPort = waiter.Port;
                                return true;
                            }
                            return false;
                        }
                        if (DateTime.Now >= nextSend)
                        {
                            try { s.Send(req, req.Length, dst); } catch { }
                            nextSend = DateTime.Now.AddMilliseconds(700);
                        }
                    }
                    return false;
                }
                finally { lock (waiters) waiters.Remove(key); }
            }
            catch (Exception e)
            {
                LastErr = e.GetType().Name + ": " + e.Message;
                return false;
            }
        }

        void RxLoop()
        {
            // Receive overwrites this endpoint with each datagram's source, so after each call
            // anyEp names the sender.
            IPEndPoint anyEp = new IPEndPoint(V6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            while (running)
            {
                UdpClient s = sock;            // capture — Stop() may null the field
                if (s == null) return;
                byte[] d;
                try { d = s.Receive(ref anyEp); }
                catch
                {
                    if (!running) break;
                    // A short sleep before retrying keeps repeated receive errors from spinning
                    // the CPU.
                    Thread.Sleep(20);
                    continue;
                }
                if (d == null || d.Length < 4) continue;

                // 数据报：以 0xA1 0x5B 开头，交给 DataHandler。
                if (d[0] == 161 && d[1] == 91)
                {
                    var dh = DataHandler;
                    if (dh != null) { try { dh(d, anyEp); } catch { } }
                    continue;
                }

                if (d[0] == P && d[1] == 0x32 && d[2] == P && d[3] == 0x55)
                {
                    // A punch packet of only 4 bytes counts as a Reply, because isQuery needs a
                    // kind byte of 0x51.
                    bool isQuery = d.Length > 4 && d[4] == 0x51;
                    // 会话 nonce（13 字节包才带；5 字节包 sid=null）。
                    byte[] sid = null;
                    if (d.Length >= PunchLen) { sid = new byte[8]; Buffer.BlockCopy(d, 5, sid, 0, 8); }
                    LastPunchFrom = anyEp.ToString();
                    LastPunchFromIp = anyEp.Address.ToString();
                    Interlocked.Increment(ref GotQ);
                    // Any punch packet, Query or Reply, marks its source as reached; Punch and
                    // SprayPunch poll these sets. The key is built in the same address:port form
                    // that Punch uses.
                    lock (reached) { reached.Add(anyEp.Address + ":" + anyEp.Port); reachedIp.Add(anyEp.Address.ToString()); }
                    if (isQuery)
                    {
                        // 收到 Query 立即回 Reply，带同一 sid
                        var rep = MakePunch(0x52, sid);
                        // The Reply goes to the source the packet was actually seen from, which
                        // can differ from the port where the peer's mapping was expected.
                        try { s.Send(rep, rep.Length, anyEp); }
                        catch { }
                    }
                    var ps = PunchSeen;
                    if (ps != null) { try { ps(anyEp, this, isQuery, sid); } catch { } }
                    continue;
                }

                // STUN 回包：按 Magic Cookie 识别
                if (d.Length >= 20 && d[4] == 0x21 && d[5] == 0x12 && d[6] == 0xA4 && d[7] == 0x42)
                {
                    // Bytes 8 to 19 hold the transaction id. A reply with no matching waiter, for
                    // example one that arrives after its probe timed out, is ignored.
                    string key = BitConverter.ToString(d, 8, 12);
                    Waiter w = null;
                    lock (waiters) waiters.TryGetValue(key, out w);
                    if (w != null) ParseStun(d, w);
                }
            }
        }

        /// <summary>
        /// Walks the attributes after the 20-byte header and takes the first XOR-MAPPED-ADDRESS. A
        /// truncated attribute stops parsing without signalling the waiter, so that probe times
        /// out.
        /// </summary>
        static void ParseStun(byte[] d, Waiter w)
        {
            int pos = 20;
            while (pos + 4 <= d.Length)
            {
                int type = (d[pos] << 8) | d[pos + 1];
                int alen = (d[pos + 2] << 8) | d[pos + 3];
                if (pos + 4 + alen > d.Length) return;
                if (type == 0x0020 && alen >= 8)
                {
                    // The port is XORed with the top 16 bits of the magic cookie. Example: a wire
                    // port of 0x3512 ^ 0x2112 gives 0x1400, which is port 5120.
                    int xPort = ((d[pos + 6] << 8) | d[pos + 7]) ^ 0x2112;
                    byte[] ip = new byte[4];
                    ip[0] = (byte)(d[pos + 8] ^ 0x21);
                    ip[1] = (byte)(d[pos + 9] ^ 0x12);
                    ip[2] = (byte)(d[pos + 10] ^ 0xA4);
                    ip[3] = (byte)(d[pos + 11] ^ 0x42);
                    w.Ip = new IPAddress(ip).ToString();
                    w.Port = xPort;
                    w.Ok = true;
                    w.Ev.Set();
                    return;
                }
                // Attribute values are padded to a multiple of four bytes. An alen of 5 advances
                // pos by 4 + 5 + 3 = 12, and an alen of 8 also advances it by 12.
                pos += 4 + alen + ((4 - alen % 4) % 4);
            }
        }

        // ---- 打洞 + 重发 ----
        // 每轮发一个 Query，再等 10 × 50ms 看是否收到对端的包
        // ReachedIp 忽略端口（对端发来的源端口可能与预期的映射端口不同）
        public bool ReachedIp(string ip) { lock (reached) return reachedIp.Contains(ip); }

        // 返回: 1=收到过该目标的包 0=未收到 -1=同一目标已在打洞中
        public int Punch(string ip, int port, int tries)
        {
            IPAddress a;
            if (!IPAddress.TryParse(ip, out a)) return 0;
            if (!SameFamily(a)) return 0;
            var ep = new IPEndPoint(a, port);
            var key = a + ":" + port;
            lock (punching)
            {
                // A second caller for the same target gets -1 at once instead of sending duplicate
                // Queries.
                if (punching.Contains(key)) return -1;
                punching.Add(key);
            }
            try
            {
                // With tries 6, the loop waits about 3 s before returning 0. A packet from the
                // exact ip:port ends it early with 1.
                for (int r = 0; r < tries && running; r++)
                {
                    SendQ(ep);
                    for (int k = 0; k < 10 && running; k++)
                    {
                        lock (reached) { if (reached.Contains(key)) return 1; }
                        Thread.Sleep(50);
                    }
                }
                // This last check catches a packet that arrived during the final sleep or after
                // Stop ended the loops.
                lock (reached) return reached.Contains(key) ? 1 : 0;
            }
            finally { lock (punching) punching.Remove(key); }
        }

        // IP 同族：IPv4 套接字只能发/收 IPv4 目标，IPv6 套接字只能发/收 IPv6 目标
        public bool SameFamily(IPAddress a)
        {
            var s = sock;
            return s != null && a != null && s.Client.AddressFamily == a.AddressFamily;
        }
        public void SendRaw(byte[] d, IPEndPoint to)
        {
            try
            {
                if (!running || sock == null) return;
                // With DropPercent at 30, a send is skipped whenever rnd.Next(100) returns 0 to
                // 29, which is about 30% of calls.
                if (DropPercent > 0) { lock (rnd) { if (rnd.Next(100) < DropPercent) return; } }
                sock.Send(d, d.Length, to);
            }
            catch { }
        }
        /// <summary>
        /// The port is checked here because the IPEndPoint constructor throws outside 0 to 65535;
        /// port 0 is rejected as well.
        /// </summary>
        public void SendQ(string ip, int port)
        {
            if (port < 1 || port > 65535) return;
            IPAddress a;
            if (!IPAddress.TryParse(ip, out a)) return;
            SendQ(new IPEndPoint(a, port), null);
        }
        public void SendQ(string ip, int port, byte[] sid)
        {
            if (port < 1 || port > 65535) return;
            IPAddress a;
            if (!IPAddress.TryParse(ip, out a)) return;
            SendQ(new IPEndPoint(a, port), sid);
        }
        public void SendQ(IPEndPoint to) { SendQ(to, null); }
        public void SendQ(IPEndPoint to, byte[] sid)
        {
            try
            {
                UdpClient s = sock;
                if (!running || s == null) return;
                // A dropped send returns before SentQ is incremented, so SentQ counts only Queries
                // whose Send call did not throw.
                if (DropPercent > 0) lock (rnd) { if (rnd.Next(100) < DropPercent) return; }
                var q = MakePunch(0x51, sid);
                s.Send(q, q.Length, to);
                Interlocked.Increment(ref SentQ);
            }
            catch { }
        }

        public bool Reached(string ip, int port) { lock (reached) return reached.Contains(ip + ":" + port); }

        // 发往 basePort±range 全部端口各一包 × rounds；收到该 IP 的包即成功。
        public int SprayPunch(string ip, int basePort, int range, int rounds)
        {
            IPAddress a;
            if (!IPAddress.TryParse(ip, out a)) return 0;
            if (!SameFamily(a)) return 0;
            if (basePort <= 0 || basePort > 65535) return 0;
            // The range is clamped to valid ports. basePort 40000 with range 5 covers ports 39995
            // to 40005, which is 11 Queries per round; basePort 3 with range 10 starts at port 1.
            int lo = Math.Max(1, basePort - range), hi = Math.Min(65535, basePort + range);
            // The prefix keeps a spray toward an IP and a Punch toward one of its ports from
            // blocking each other in the punching set.
            string ipKey = "spray:" + a;
            lock (punching) { if (punching.Contains(ipKey)) return -1; punching.Add(ipKey); }
            try
            {
                for (int r = 0; r < rounds && running; r++)
                {
                    for (int p = lo; p <= hi; p++)
                    {
                        if (!running) break;
                        SendQ(new IPEndPoint(a, p));
                    }
                    // 每轮仅等 150ms（3 × 50ms）看是否射中
                    for (int k = 0; k < 3 && running; k++)
                    {
                        // Any packet from this IP on any port counts as success.
                        if (ReachedIp(a.ToString())) return 1;
                        Thread.Sleep(50);
                    }
                }
                return ReachedIp(a.ToString()) ? 1 : 0;
            }
            finally { lock (punching) punching.Remove(ipKey); }
        }
    }
}
