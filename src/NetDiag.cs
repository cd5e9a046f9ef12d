using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FileLinkUI
{
    // 网络环境探测
    internal static class NetDiag
    {
        static StringBuilder sb;
        static string server = "http://203.0.113.10:3100";

        static void W(string s) { sb.AppendLine(s); }

        public static int Run(string srv, string peer, int holdSec, string outPath)
        {
            sb = new StringBuilder();
            if (!string.IsNullOrEmpty(srv)) server = srv.Trim();

            W("==== FileLink 网络环境探测 ====");
            W("time    : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            W("machine : " + Environment.MachineName);
            W("os      : " + Environment.OSVersion);
            W("server  : " + server);
            W("");

            DumpIpv6();

            DumpNics();
            DumpServerLatency();

            // 本地监听端口（0.0.0.0），让服务器能拿到确切端口组合
            int lip = 0;
            TcpListener tl = null;
            try
            {
                tl = new TcpListener(IPAddress.Any, 0);
                tl.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                tl.Start();
                lip = ((IPEndPoint)tl.LocalEndpoint).Port;
                fLip = lip;
                W("---- 2. 本地监听 ----");
                W("  listen : " + lip + " (0.0.0.0)");
                W("");
            }
            catch (Exception ex)
            {
                W("---- 2. 本地监听 ----");
                W("  失败：" + ex.Message);
                Finish(outPath);
                return 1;
            }

            // 串行探测：同一本地端口连续连同一目标会撞 TIME_WAIT，所以用 监听端口/+1/+2
            W("---- 3. NAT 映射探测 ----");
            W("  同一本地端口连续连同一目标会撞 TIME_WAIT，所以用相邻端口分离测试");
            string m0 = ProbeOnce(lip,      "监听端口 " + lip);
            string m1 = ProbeOnce(lip + 1,  "监听端口+1");
            string m2 = ProbeOnce(lip + 2,  "监听端口+2");
            W("");
            W("---- 4. 随机端口对照 ----");
            string m3 = ProbeOnce(0, "随机端口");
            W("");
            W("---- 5. 主动连入测试 ----");
            W("  本机监听端口 : " + lip);
            W("  出站映射地址 : " + (m0 == null ? "未知" : m0));
            W("  若外部能连上该映射，说明是地址限制型 NAT，TCP 打洞可行");

            // 保持监听一段时间，给可能的入站留机会
            if (holdSec > 0)
            {
                HoldListen(tl, lip, m0, holdSec, outPath);
            }

            // 结论
            W("");
            W("---- 6. 结论 ----");
            int v0 = Port(m0), v1 = Port(m1), v2 = Port(m2), v3 = Port(m3);
            fMap0 = v0; fMap1 = v1; fMap2 = v2;
            if (v0 <= 0)
            {
                W("  [!] 无法取得 NAT 映射端口：到服务器的 /probe 不通，先解决服务器可达性");
                W("      （检查出站 3100 是否被公司网络/防火墙拦截）");
            }
            else
            {
                W("  监听端口        : " + lip);
                W("  映射端口(串行)  : " + v0 + " / " + v1 + " / " + v2);
                W("  映射端口(随机)  : " + v3);
                W("");
                if (v0 == lip)
                    W("  [OK] NAT 保留端口：外部端口 = 监听端口，对端直接打 " + lip + " 即可");
                else
                    W("  [!] NAT 不保留端口：对端必须打映射端口 " + v0 + "，打监听端口 " + lip + " 一定进不来");

                if (v1 > 0 && v2 > 0 && v1 == v0 + 1 && v2 == v1 + 1)
                    W("  [!] 映射端口连号递增：NAT 给每条新连接分配新外部端口，不是端口保持型");
                else if (v1 > 0 && v1 != v0)
                    W("  [!] 同一内部端点两次连接得到不同映射端口 → 对称型 NAPT，只能靠双方同时发起");

                if (v0 == v3) W("  [提示] 随机端口与监听端口得到相同映射，NAT 可能按连接而非内部端点分配");
            }

            W("");
            DumpUdpNat(peer);

            if (!string.IsNullOrEmpty(peer))
            {
                DumpPeer(peer);
            }

            try { tl.Stop(); } catch { }
            Finish(outPath);
            return 0;
        }

        static int Port(string ep)
        {
            if (string.IsNullOrEmpty(ep)) return 0;
            int i = ep.LastIndexOf(':');
            if (i < 0) return 0;
            int p;
            return int.TryParse(ep.Substring(i + 1), out p) ? p : 0;
        }

        static void DumpNics()
        {
            W("---- 1. 本机 IPv4 网卡 ----");
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    IPInterfaceProperties p = ni.GetIPProperties();
                    string gw = "none";
                    if (p.GatewayAddresses.Count > 0 && p.GatewayAddresses[0].Address != null)
                        gw = p.GatewayAddresses[0].Address.ToString();

                    for (int i = 0; i < p.UnicastAddresses.Count; i++)
                    {
                        UnicastIPAddressInformation u = p.UnicastAddresses[i];
                        if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string mask = "n/a";
                        try { if (u.IPv4Mask != null) mask = u.IPv4Mask.ToString(); } catch { }
                        W("  " + ni.Name + " | " + ni.NetworkInterfaceType + " | " + u.Address + " | mask " + mask + " | gw " + gw);
                    }
                }
            }
            catch (Exception ex)
            {
                W("  读取网卡失败：" + ex.Message);
            }
            W("");
        }

        static int fLip, fMap0, fMap1, fMap2;
        static string fUdp1 = "无响应", fUdp2 = "无响应", fUdpVerdict = "未知", fPunch = "未测试", fIpv6 = "无", fServer = "未测";

        // 多 STUN 服务器：第一个被封就全失败，逐个试
        static readonly string[,] StunHosts = new string[,]
        {
            { "stun.miwifi.com", "3478" },
            { "stun.chat.bilibili.com", "3478" },
            { "stun.cloudflare.com", "3478" },
            { "stun.l.google.com", "19302" },
            { "stun.hitv.com", "3478" },
        };

        static void DumpServerLatency()
        {
            W("---- 0. 服务器可达性 ----");
            int ok = 0, bestMs = 0;
            for (int i = 0; i < 3; i++)
            {
                DateTime t0 = DateTime.Now;
                string err;
                string r = ProbeRaw(0, "/probe", out err);
                int ms = (int)(DateTime.Now - t0).TotalMilliseconds;
                if (r == null) W("  第" + (i + 1) + "次：失败 " + err + " (" + ms + "ms)");
                else { W("  第" + (i + 1) + "次：OK " + r + " (" + ms + "ms)"); ok++; if (ok == 1 || ms < bestMs) bestMs = ms; }
            }
            fServer = ok == 0 ? "全失败" : ok + "/3 通，" + bestMs + "ms";
            W("");
        }

        static void DumpIpv6()
        {
            W("");
            string v6 = null;
            try
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                for (int n = 0; n < nics.Length && v6 == null; n++)
                {
                    if (nics[n].OperationalStatus != OperationalStatus.Up) continue;
                    IPInterfaceProperties p = nics[n].GetIPProperties();
                    for (int i = 0; i < p.UnicastAddresses.Count; i++)
                    {
                        IPAddress a = p.UnicastAddresses[i].Address;
                        if (a.AddressFamily != AddressFamily.InterNetworkV6) continue;
                        if (a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || IPAddress.IsLoopback(a)) continue;
                        // Unique local addresses (fc00::/7) are private too.
                        if ((a.GetAddressBytes()[0] & 0xFE) == 0xFC) continue;
                        if (a.Equals(IPAddress.IPv6Any) || a.Equals(IPAddress.IPv6None)) continue;
                        v6 = a.ToString(); break;
                    }
                }
            }
            catch { }
            if (v6 == null) { fIpv6 = "无公网地址（只有 fe80）"; W("  无公网 IPv6 地址 —— 只能靠 IPv4 打洞"); }
            else { fIpv6 = v6; W("  公网 IPv6 : " + v6 + " —— 可尝试 IPv6 直连"); }
            W("");
        }

        static void HoldListen(TcpListener tl, int lip, string mapEp, int sec, string outPath)
        {
            W("---- 5b. 保持监听 " + sec + " 秒，等待外部连入 ----");
            W("  请让对端连接 : " + (mapEp == null ? "未知" : mapEp));
            Save(outPath);

            DateTime end = DateTime.Now.AddSeconds(sec);
            DateTime nextFlush = DateTime.Now.AddSeconds(5);
            int accepted = 0;
            try { tl.Server.Blocking = false; } catch { }
            while (DateTime.Now < end)
            {
                bool ready = false;
                try { ready = tl.Server.Poll(300000, SelectMode.SelectRead); }
                catch { Thread.Sleep(200); continue; }
                if (!ready)
                {
                    if (DateTime.Now >= nextFlush) { Save(outPath); nextFlush = DateTime.Now.AddSeconds(5); }
                    continue;
                }
                try
                {
                    using (Socket sk = tl.Server.Accept())
                    {
                        accepted++;
                        W("  [" + DateTime.Now.ToString("HH:mm:ss") + "] 入站连接 ← " + sk.RemoteEndPoint);
                        Save(outPath);
                        try { sk.Close(); } catch { }
                    }
                }
                catch { Thread.Sleep(100); }
            }
            if (accepted == 0) W("  结果 : 期间无任何入站连接（没人打，或 NAT 已丢弃）");
            else W("  结果 : 收到 " + accepted + " 个入站连接 —— 该映射可被外部主动连入，打洞可行");
            W("");
        }

        static void DumpUdpNat(string peer)
        {
            W("---- 6. UDP NAT 类型（决定 UDP 打洞能不能成）----");

            UdpPunch up = new UdpPunch();
            if (!up.Start()) { W("  [!] UDP 套接字创建失败"); W(""); return; }

            int p1 = 0, p2 = 0;
            string ip1 = "", ip2 = "";
            string h1 = "无", h2 = "无";
            for (int i = 0; i < StunHosts.GetLength(0); i++)
            {
                int port; int.TryParse(StunHosts[i, 1], out port);
                if (up.ProbeStun(StunHosts[i, 0], port, 2500))
                {
                    if (p1 == 0) { p1 = up.MapPort; ip1 = up.MapIp; h1 = StunHosts[i, 0]; continue; }
                    if (up.MapIp == ip1 && up.MapPort != p1) { p2 = up.MapPort; ip2 = up.MapIp; h2 = StunHosts[i, 0]; break; }
                    if (p2 == 0) { p2 = up.MapPort; ip2 = up.MapIp; h2 = StunHosts[i, 0]; }
                }
            }
            W("  本地 UDP 端口    : " + up.LocalPort);
            W("  STUN#1（" + h1 + "）: " + (p1 > 0 ? ip1 + ":" + p1 : "无响应"));
            W("  STUN#2（" + h2 + "）: " + (p2 > 0 ? ip2 + ":" + p2 : "无响应"));

            if (p1 > 0 && p2 > 0)
            {
                fUdp1 = ip1 + ":" + p1; fUdp2 = ip2 + ":" + p2;
                if (p1 == p2 && ip1 == ip2)
                {
                    W("  [OK] UDP 是端点无关映射（EIM）—— 同一套接字对所有目标都是同一个外部端口，可以打洞");
                    fUdpVerdict = "EIM（可打洞）";
                }
                else
                {
                    W("  [!] 两个 STUN 得到不同外部端口（" + p1 + " ≠ " + p2 + "）—— 对称型 NAT。");
                    W("      本机上报的端口对别人无效，要由「对端」来扫本机的真实端口；本机扫对端即可。");
                    W("      双方都是对称型时 IPv4 基本无法直连，只能靠 IPv6。");
                    fUdpVerdict = "对称型（" + p1 + "≠" + p2 + "）";
                }
            }
            else if (p1 > 0 || p2 > 0) { W("  [?] 只有一个 STUN 有响应，判定不可靠，换网络再跑一次"); fUdp1 = p1 > 0 ? ip1 + ":" + p1 : "无响应"; fUdp2 = p2 > 0 ? ip2 + ":" + p2 : "无响应"; fUdpVerdict = "只有一个 STUN 有响应，判定不可靠"; }
            else { W("  [!] STUN 全部无响应：UDP 出站被拦，或当前网络封了 UDP"); fUdpVerdict = "STUN 全部无响应（UDP 被封）"; }

            // 判定对称型 NAT 的端口分配类型：
            //   连号递增    → 顺序分配，窗口扫描能中
            //   同端口块内  → 块分配，窗口扫描可中
            //   相差极大    → 随机分配，只能靠多端口生日攻击
            if (p1 > 0)
            {
                // 用新套接字（不同本地端口）再探一次
                UdpPunch up2 = new UdpPunch();
                UdpPunch up3 = new UdpPunch();
                if (up2.Start() && up3.Start())
                {
                    int n1 = 0, n2 = 0;
                    for (int i = 0; i < StunHosts.GetLength(0) && n1 == 0; i++)
                    {
                        int port; int.TryParse(StunHosts[i, 1], out port);
                        if (up2.ProbeStun(StunHosts[i, 0], port, 2000)) n1 = up2.MapPort;
                        if (n1 > 0 && up3.ProbeStun(StunHosts[i, 0], port, 2000)) n2 = up3.MapPort;
                    }
                    if (n1 > 0 && n2 > 0)
                    {
                        int gap1 = n1 - p1, gap2 = n2 - n1;
                        string desc;
                        if (Math.Abs(gap1) <= 8 && Math.Abs(gap2) <= 8)
                            desc = "连号递增（顺序分配）—— 真实端口就在上报端口附近，窗口扫描可中";
                        else if (Math.Abs(gap1) <= 4096 && Math.Abs(gap2) <= 4096)
                            desc = "同一端口块内（块分配）—— 真实端口在上报端口 ±2048 内，窗口扫描可中";
                        else
                            desc = "跨度很大（随机分配）—— 只能靠多端口生日攻击";
                        W("  新套接字映射    : " + n1 + " / " + n2 + "  → " + desc);
                        fUdpVerdict += "；端口" + (desc.StartsWith("连号") ? "连号" : (desc.StartsWith("同一") ? "分块" : "随机"));
                    }
                }
                up2.Stop();
                up3.Stop();
            }

            // 向对端的 UDP 映射打洞。对端必须同时开着本程序并处于监听状态，
            // 否则单向扫描永远没有回包
            if (!string.IsNullOrEmpty(peer))
            {
                string h = peer; int pp = h.LastIndexOf(':'); int pv = 0; string host = h;
                if (pp > 0) { host = h.Substring(0, pp); int.TryParse(h.Substring(pp + 1), out pv); }
                if (pv > 0)
                {
                    W("");
                    W("  ---- 向对端 UDP 映射打洞（" + host + ":" + pv + "）----");
                    W("  注意：对端必须同时开着本程序（它在往我方发包），否则单向扫描永远没有回包");
                    int r = up.Punch(host, pv, 12);
                    W(r == 1 ? "  直接打上报端口：收到回包 [OK]" : "  直接打上报端口：6 秒无回包，改窗口扫描 ±96");
                    if (r != 1) { r = up.SprayPunch(host, pv, 96, 4); W(r == 1 ? "  ±96 窗口：命中 ← " + up.LastPunchFrom : "  ±96 窗口：无回包，改宽窗口 ±2048"); }
                    if (r != 1) { r = up.SprayPunch(host, pv, 2048, 3);
                        if (r == 1) { fPunch = "宽窗口打中 ← " + up.LastPunchFrom + "（对端是对称型 NAT，可打）"; W("  [OK] ±2048 窗口打中，对端真实源端口 " + up.LastPunchFrom + " —— 对端是端口块 / 顺序型对称 NAT，可打"); }
                        else { fPunch = "窗口扫描均无回包（对端未运行 / 随机对称 / UDP 被封）"; W("  [!] ±2048 也没有回包 —— 对端没在运行本程序、对端是随机对称型（需多端口打洞）或 UDP 被封"); } }
                    else fPunch = "直接命中 " + host + ":" + pv;
                }
            }
            W("");
            up.Stop();
        }

        static void DumpPeer(string peer)
        {
            W("---- 7. 到对端的 TCP 连通 ----");
            W("  target : " + peer);
            int i = peer.LastIndexOf(':');
            if (i <= 0) { W("  格式应为 ip:port"); W(""); return; }
            string host = peer.Substring(0, i);
            int port;
            if (!int.TryParse(peer.Substring(i + 1), out port)) { W("  端口无效"); W(""); return; }

            DateTime t0 = DateTime.Now;
            TcpClient c = new TcpClient();
            bool ok = false;
            try
            {
                IAsyncResult ar = c.BeginConnect(host, port, null, null);
                ok = ar.AsyncWaitHandle.WaitOne(8000) && EndOk(c, ar);
            }
            catch (Exception ex) { W("  异常：" + ex.Message); }
            int ms = (int)(DateTime.Now - t0).TotalMilliseconds;
            W("  结果   : " + (ok ? "可连通" : "超时/拒绝") + " (" + ms + "ms)");
            try { c.Close(); } catch { }
            W("");
        }

        static bool EndOk(TcpClient c, IAsyncResult ar)
        {
            try { c.EndConnect(ar); return c.Connected; } catch { return false; }
        }

        static string ProbeOnce(int localPort, string tag)
        {
            string err;
            string r = ProbeRaw(localPort, "/probe", out err);
            if (r == null) { W("  " + tag + " : 失败 " + err); return null; }
            W("  " + tag + " : 服务器看到 " + r);
            return r;
        }

        // 直接复用这一个连接发请求；SO_REUSEADDR 绑定到 localPort
        static string ProbeRaw(int localPort, string path, out string err)
        {
            err = null;
            Socket s = null;
            try
            {
                Uri u = new Uri(server);
                IPAddress ip = null;
                if (!IPAddress.TryParse(u.Host, out ip))
                {
                    IPAddress[] all = Dns.GetHostAddresses(u.Host);
                    for (int i = 0; i < all.Length; i++)
                        if (all[i].AddressFamily == AddressFamily.InterNetwork) { ip = all[i]; break; }
                }
                if (ip == null) { err = "服务器地址解析失败"; return null; }

                int port = u.Port > 0 ? u.Port : 80;

                s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                if (localPort > 0)
                {
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    s.Bind(new IPEndPoint(IPAddress.Any, localPort));
                }
                s.ReceiveTimeout = 6000;
                s.SendTimeout = 6000;

                IAsyncResult ar = s.BeginConnect(new IPEndPoint(ip, port), null, null);
                if (!ar.AsyncWaitHandle.WaitOne(6000)) { err = "连接服务器超时"; return null; }
                s.EndConnect(ar);

                string body = "{\"port\":" + (localPort > 0 ? localPort : 0) + "}";
                string req = "POST " + path + " HTTP/1.1\r\n" +
                             "Host: " + u.Authority + "\r\n" +
                             "Content-Type: application/json\r\n" +
                             "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n" +
                             "Connection: close\r\n\r\n" + body;
                byte[] rb = Encoding.UTF8.GetBytes(req);
                s.Send(rb);

                MemoryStream ms = new MemoryStream();
                byte[] buf = new byte[2048];
                int n;
                while ((n = s.Receive(buf)) > 0)
                {
                    ms.Write(buf, 0, n);
                    if (ms.Length > 65536) break;
                }
                string resp = Encoding.UTF8.GetString(ms.ToArray());
                int sep = resp.IndexOf("\r\n\r\n");
                string json = sep >= 0 ? resp.Substring(sep + 4) : resp;

                int k = json.IndexOf("\"httpPort\"");
                if (k < 0) { err = "响应无 httpPort"; return null; }
                int colon = json.IndexOf(':', k);
                int e = colon + 1;
                while (e < json.Length && (char.IsDigit(json[e]) || json[e] == ' ')) e++;
                int httpPort;
                if (!int.TryParse(json.Substring(colon + 1, e - colon - 1).Trim(), out httpPort)) { err = "解析 httpPort 失败"; return null; }

                int kip = json.IndexOf("\"ip\"");
                string mip = "?";
                if (kip >= 0)
                {
                    int a = json.IndexOf('"', kip + 4);
                    int b = a >= 0 ? json.IndexOf('"', a + 1) : -1;
                    if (a >= 0 && b > a) mip = json.Substring(a + 1, b - a - 1);
                }
                return mip + ":" + httpPort;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return null;
            }
            finally
            {
                try { if (s != null) s.Close(); } catch { }
            }
        }

        static void Finish(string outPath)
        {
            W("==== 探测结束 ====");
            Save(outPath);

            // 简报：只保留可直接贴到群里/回传的核心字段
            StringBuilder br = new StringBuilder();
            br.AppendLine("==== 网络探测简报（请整段复制给对方）====");
            br.AppendLine("时间      : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            br.AppendLine("机器      : " + Environment.MachineName + " / " + Environment.OSVersion.Version);
            br.AppendLine("服务器    : " + fServer);
            br.AppendLine("IPv6      : " + fIpv6);
            br.AppendLine("TCP 监听  : " + fLip);
            br.AppendLine("TCP 映射  : " + fMap0 + " / " + fMap1 + " / " + fMap2);
            br.AppendLine("UDP STUN1 : " + fUdp1);
            br.AppendLine("UDP STUN2 : " + fUdp2);
            br.AppendLine("UDP 判定  : " + fUdpVerdict);
            br.AppendLine("对端打洞  : " + fPunch);
            br.AppendLine("==== 简报结束 ====");
            string brief = br.ToString();

            try
            {
                string dir = System.IO.Path.GetDirectoryName(outPath);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "netdiag-brief.txt"), brief, new System.Text.UTF8Encoding(false));
            }
            catch { }

            // 再存一份到桌面当兜底
            string desk = "";
            try
            {
                desk = System.IO.Path.Combine(Platform.Current.DesktopDir, "netdiag-brief.txt");
                System.IO.File.WriteAllText(desk, brief, new System.Text.UTF8Encoding(false));
            }
            catch { desk = ""; }

            Console.WriteLine();
            Console.Write(brief);
            Console.WriteLine();
            Console.WriteLine("简报已保存：");
            Console.WriteLine("  " + System.IO.Path.Combine(System.IO.Path.GetDirectoryName(outPath), "netdiag-brief.txt"));
            if (desk.Length > 0) Console.WriteLine("  桌面\\netdiag-brief.txt（同内容，兜底）");
            Console.WriteLine("完整明细：netdiag.log（同目录）");
        }

        static void Save(string outPath)
        {
            try { System.IO.File.WriteAllText(outPath, sb.ToString(), new System.Text.UTF8Encoding(false)); }
            catch { }
        }
    }
}
