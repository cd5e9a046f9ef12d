/*
 * Two self-tests run on loopback and return an exit code: 0 for pass, 1 for fail, 2 when a socket
 * fails to start. SprayRun hands one UdpPunch a deliberately wrong port for the other and checks
 * that SprayPunch still reaches the real source port. Run connects two UdpStream instances to two
 * UdpPunch sockets through their DataHandler callbacks, streams seeded random data one way under
 * an optional drop percentage, and compares SHA-256 hashes of both ends. Both tests write their
 * log to a file and ignore write errors.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace FileLinkUI
{
    internal static class UdpTest
    {
        /// <summary>端口预测打洞自测：对端给出一个错误的上报端口，
        /// 检查扩散打洞能否命中真实来源端口。</summary>
        public static int SprayRun(string logPath)
        {
            var log = new System.Text.StringBuilder();
            System.Action<string> W = delegate(string s) { log.AppendLine(s); Console.WriteLine(s); };
            W("==== 端口预测打洞自测 ====");
            UdpPunch a = new UdpPunch(), b = new UdpPunch();
            if (!a.Start() || !b.Start()) { W("[FAIL] UDP 启动失败"); a.Stop(); b.Stop(); return 2; }
            W("A 真实端口 : " + a.LocalPort);
            W("B 真实端口 : " + b.LocalPort);
            // 模拟「藏在防火墙后面」：对端给出的上报端口故意偏移 40，真实端口必然不是它
            int wrongPort = b.LocalPort + 40;
            // Example: real port 65520 plus 40 is 65560, so it becomes 65360, still 160 below the
            // real port.
            if (wrongPort > 65535) wrongPort -= 200;
            W("A 拿到的上报端口 : " + wrongPort + "（错误端口，差 " + (b.LocalPort - wrongPort) + "）");
            DateTime t0 = DateTime.Now;
            // The pass check below needs r == 1 and a recorded source ending in B's real port.
            int r = a.SprayPunch("127.0.0.1", wrongPort, 96, 8);
            double secs = (DateTime.Now - t0).TotalSeconds;
            W("扫描结果 : " + (r == 1 ? "打通" : "未打通") + "，耗时 " + secs.ToString("F2") + " 秒");
            W("实际命中来源 : " + a.LastPunchFrom);
            bool ok = (r == 1 && a.LastPunchFrom.EndsWith(":" + b.LocalPort));
            W(ok ? "=== SPRAYTEST PASS ===" : "=== SPRAYTEST FAIL ===");
            // A failed log write is ignored so the exit code still reflects the test.
            try { System.IO.File.WriteAllText(logPath, log.ToString(), new System.Text.UTF8Encoding(false)); } catch (Exception) { }
            a.Stop(); b.Stop();
            return ok ? 0 : 1;
        }

        /// <summary>两端 UDP 可靠传输端到端自测。
        /// 本机回环上写入 N MB 随机数据，可模拟丢包，校验 SHA256 并统计速率。</summary>
        public static int Run(int mb, int dropPct, string logPath)
        {
            var log = new System.Text.StringBuilder();
            System.Action<string> W = delegate(string s) { log.AppendLine(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s); Console.WriteLine(s); };
            W("==== UDP 可靠传输自测 ====");
            W("数据量 : " + mb + " MB    模拟丢包 : " + dropPct + "%");
            UdpPunch pa = new UdpPunch(), pb = new UdpPunch();
            if (!pa.Start() || !pb.Start()) { W("[FAIL] UDP 套接字启动失败"); pa.Stop(); pb.Stop(); return 2; }
            // Drops apply on both sockets, so ACKs are lost as well as DATA.
            pa.DropPercent = dropPct; pb.DropPercent = dropPct;
            // Both streams need the same session id, or each would reject the other's packets.
            byte[] sid = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
            UdpStream ua = new UdpStream(pa, sid), ub = new UdpStream(pb, sid);
            // Remote is set directly; no hole punching happens in this test.
            ua.Remote = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, pb.LocalPort);
            ub.Remote = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, pa.LocalPort);
            // Received datagrams reach each stream only through these callbacks.
            pa.DataHandler = delegate(byte[] d, System.Net.IPEndPoint f) { ua.OnPacket(d, f); };
            pb.DataHandler = delegate(byte[] d, System.Net.IPEndPoint f) { ub.OnPacket(d, f); };
            W("A 本地 :" + pa.LocalPort + "   B 本地 :" + pb.LocalPort);

            // Example: mb=64 gives 67108864 bytes, held in one array.
            long total = (long)mb * 1024 * 1024;
            byte[] src = new byte[total];
            // A fixed seed makes the data the same on every run.
            Random rnd = new Random(20261128);
            rnd.NextBytes(src);
            string shaSrc = null, shaDst = null; long got = 0;
            DateTime t0 = DateTime.Now;
            // The reader hashes while it reads and stops at total bytes or when Read returns 0.
            System.Threading.Thread rd = new System.Threading.Thread(delegate()
            {
                try
                {
                    using (SHA256 sh = SHA256.Create())
                    {
                        byte[] buf = new byte[65536];
                        while (got < total)
                        {
                            int n = ub.Read(buf, 0, buf.Length);
                            if (n <= 0) break;
                            sh.TransformBlock(buf, 0, n, null, 0);
                            got += n;
                        }
                        sh.TransformFinalBlock(new byte[0], 0, 0);
                        shaDst = BitConverter.ToString(sh.Hash).Replace("-", "");
                    }
                }
                catch (Exception ex) { W("[FAIL] 接收异常：" + ex.Message); }
            });
            rd.IsBackground = true; rd.Start();
            try
            {
                using (SHA256 sh = SHA256.Create())
                {
                    int sent = 0;
                    while (sent < total)
                    {
                        // Writes in 256 KiB chunks; each becomes about 188 packets of 1400 bytes
                        // and blocks while 512 are unacknowledged.
                        int w = (int)Math.Min(256 * 1024, total - sent);
                        sh.TransformBlock(src, sent, w, null, 0);
                        ua.Write(src, sent, w);
                        sent += w;
                    }
                    sh.TransformFinalBlock(new byte[0], 0, 0);
                    shaSrc = BitConverter.ToString(sh.Hash).Replace("-", "");
                }
                W("发送完毕，等待接收端收齐 …");
                // Waits up to 180 seconds; no FIN is sent, so the reader finishes only by reaching
                // total.
                rd.Join(180000);
            }
            catch (Exception ex) { W("[FAIL] 发送异常：" + ex.Message); }
            double secs = (DateTime.Now - t0).TotalSeconds;
            W("耗时 : " + secs.ToString("F1") + " 秒   接收 : " + got + " / " + total + " 字节   均速 : " + (got / 1048576.0 / (secs <= 0 ? 1 : secs)).ToString("F2") + " MB/s");
            W("发包 " + ua.SentPackets + " 重传 " + ua.ResentPackets + " 收包 " + ub.GotPackets);
            // Passing needs both hashes present and equal and the full byte count received.
            bool pass = (shaSrc != null && shaDst != null && shaSrc == shaDst && got == total);
            W("SHA 源 : " + shaSrc);
            W("SHA 收 : " + shaDst);
            W(pass ? "=== UDPTEST PASS ===" : "=== UDPTEST FAIL ===");
            try { System.IO.File.WriteAllText(logPath, log.ToString(), new UTF8Encoding(false)); } catch (Exception) { }
            // Streams are closed before their sockets are stopped.
            ua.Close(); ub.Close(); pa.Stop(); pb.Stop();
            return pass ? 0 : 1;
        }
    }
}
