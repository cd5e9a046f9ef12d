/*
 * Turns datagrams exchanged through a UdpPunch socket into a two-way Stream. Write cuts data into
 * numbered DATA packets, which stay in an in-flight table until acknowledged. OnPacket runs on the
 * socket's receive thread: it puts incoming DATA in order (or parks it in an out-of-order buffer),
 * answers with an ACK carrying the next expected sequence plus a 32-bit bitmap, and applies
 * incoming ACKs to the in-flight table. A background timer thread, started by the constructor,
 * resends ACKs, retransmits expired packets with doubling timeouts and sends a PING every eight
 * seconds. Send state is guarded by sendLock and receive state by rxLock, and Monitor pulses on
 * them wake blocked Write and Read calls.
 */
using System;
using System.IO;

namespace FileLinkUI
{
    /// <summary>UDP 传输流。
    /// 应用层可靠传输：序列号 / 累计+选择确认 / 超时重传 / 乱序缓冲。</summary>
    internal class UdpStream : Stream
    {
        /// <summary>
        /// Eight-byte session id written into bytes 3–10 of every outgoing packet; incoming packets
        /// whose bytes 3–10 differ are dropped.
        /// </summary>
        private UdpPunch udp; private readonly byte[] sid;
        /// <summary>
        /// Overwritten by the source address of every packet that passes the session check, so
        /// replies follow the peer's latest address; while it is null nothing is sent.
        /// </summary>
        public System.Net.IPEndPoint Remote;
        private void L(string s) { var a = Log; if (a != null) a(s); }
        public System.Action<string> Log;
        /// <summary>
        /// The setter ignores null, so the current socket is kept.
        /// </summary>
        public UdpPunch Sock { get { return udp; } set { if (value != null) udp = value; } }

        /// <summary>
        /// TickCount of the last DATA packet; the timer keeps sending ACKs for 4 seconds after it.
        /// </summary>
        private volatile int lastRxTick;           // 最近一次收到数据包的 Tick

        // ================= 发送侧 =================
        private readonly object sendLock = new object();
        private int nextSeq;        // 下一个待发序号
        /// <summary>
        /// Only moves forward; every sequence below it has already been removed from inflight.
        /// </summary>
        private int ackedUpTo;      // 累计确认点（= 对端期望的下一个序号）
        /// <summary>
        /// Keyed by sequence number, holding the full packet bytes for retransmission; its count
        /// against WINDOW blocks Write.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, Sent> inflight = new System.Collections.Generic.Dictionary<int, Sent>();
        private long sentPackets, resentPackets;
        public long SentPackets { get { return System.Threading.Interlocked.Read(ref sentPackets); } }
        public long ResentPackets { get { return System.Threading.Interlocked.Read(ref resentPackets); } }
        public int InFlight { get { lock (sendLock) return inflight.Count; } }

        // ================= 接收侧 =================
        private readonly object rxLock = new object();
        private int rcvNext;        // 下一个期望收到的序号
        /// <summary>
        /// Holds packets ahead of rcvNext (at most 2047 ahead), keyed by sequence; empty payloads
        /// are stored as zero-length arrays.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, byte[]> ooo = new System.Collections.Generic.Dictionary<int, byte[]>(); // 乱序暂存
        /// <summary>
        /// Payloads in delivery order; cur/curOff is the one Read is partway through.
        /// </summary>
        private readonly System.Collections.Generic.Queue<byte[]> ready = new System.Collections.Generic.Queue<byte[]>();
        private byte[] cur; private int curOff;
        private long gotPackets;
        public long GotPackets { get { return System.Threading.Interlocked.Read(ref gotPackets); } }
        private volatile bool closed;
        private bool remoteFin;     // 对端已发 FIN → 把已收完的数据读干净后再上报 EOF
        /// <summary>
        /// -1 (or any value not above zero) makes Read wait without limit.
        /// </summary>
        private int readTimeout = -1;

        public UdpStream(UdpPunch u, byte[] sidBytes)
        {
            udp = u; sid = sidBytes;
            // Background thread, so it does not keep the process alive; it exits on the tick after
            // closed is set.
            timer = new System.Threading.Thread(TimerLoop) { IsBackground = true };
            timer.Start();
        }

        // ================= 收包（由 UdpPunch.processLoop 线程调用）=================
        public void OnPacket(byte[] d, System.Net.IPEndPoint from)
        {
            // Header is 15 bytes: two magic bytes, type at 2, session id at 3–10, big-endian
            // sequence at 11–14, payload after.
            if (d.Length < HDR) return;
            if (!SidMatches(d)) return;
            if (from != null) Remote = from;
            // Other types, including PING (4), only refresh Remote.
            byte t = d[2];
            if (t == T_DATA)
            {
                int seq = GetInt(d, 11);
                System.Threading.Interlocked.Increment(ref gotPackets);   // 无条件计数，便于诊断「对端是否在发」
                lastRxTick = System.Environment.TickCount;
                lock (rxLock)
                {
                    // Example: rcvNext=5 and ooo holds 6 and 7; packet 5 enqueues 5, then 6 and 7
                    // from ooo, leaving rcvNext=8.
                    if (seq == rcvNext)
                    {
                        int plen = d.Length - HDR;
                        if (plen > 0) { byte[] pay = new byte[plen]; System.Buffer.BlockCopy(d, HDR, pay, 0, plen); ready.Enqueue(pay); }
                        rcvNext++;
                        while (ooo.ContainsKey(rcvNext)) { byte[] pay = ooo[rcvNext]; ooo.Remove(rcvNext); if (pay.Length > 0) ready.Enqueue(pay); rcvNext++; }
                        System.Threading.Monitor.PulseAll(rxLock);
                    }
                    else if (seq > rcvNext && seq < rcvNext + 2048 && !ooo.ContainsKey(seq))
                    {
                        // Older duplicates and packets 2048 or more ahead are not stored but still
                        // get an ACK below.
                        int plen = d.Length - HDR; byte[] pay = new byte[plen]; if (plen > 0) System.Buffer.BlockCopy(d, HDR, pay, 0, plen);
                        ooo[seq] = pay;
                    }
                    // Called under rxLock because the ACK reads rcvNext and ooo.
                    SendAckLocked(); // 每个数据包都回 ACK（ACK 丢了对方会重传，反而立即触发 ACK — 自愈）
                }
            }
            else if (t == T_ACK)
            {
                // ACK layout: cumulative ack at 11–14, selective bitmap at 15–18.
                if (d.Length < 19) return;
                OnAck(GetInt(d, 11), GetInt(d, 15));
            }
            else if (t == T_FIN)
            {
                // Read drains ready and then reports end of stream.
                remoteFin = true;
                lock (rxLock) { System.Threading.Monitor.PulseAll(rxLock); }
            }
        }

        private bool SidMatches(byte[] d)
        {
            // A session id shorter than 8 bytes makes every packet fail the check.
            if (sid == null || sid.Length < 8) return false;
            int diff = 0;
            // ORs the XOR of all 8 byte pairs instead of stopping at the first mismatch.
            for (int i = 0; i < 8; i++) diff |= d[3 + i] ^ sid[i];
            return diff == 0;
        }

        /// <summary>
        /// Example: ack=10, mask=0xC removes every in-flight sequence below 10 plus 12 and 13; if
        /// 10 is still in flight and was last sent over 40 ms ago, it is resent at once.
        /// </summary>
        private void OnAck(int ack, int mask)
        {
            lock (sendLock)
            {
                bool removed = false;
                for (int s = ackedUpTo; s < ack; s++) if (inflight.Remove(s)) removed = true;
                if (ack > ackedUpTo) ackedUpTo = ack;
                uint m = (uint)mask;
                // Bit i stands for sequence ack+i.
                for (int i = 0; i < 32; i++) if ((m & (1 << i)) != 0 && inflight.Remove(ack + i)) removed = true;
                // 选择性重传：高位指示出观察到的 gap 时补发 ack（时间门槛内）
                if (m != 0 && (m & 1) == 0 && inflight.TryGetValue(ack, out var c))
                {
                    // The 40 ms gate stops a burst of ACKs from resending the same packet many
                    // times.
                    if ((System.DateTime.Now - c.Last).TotalMilliseconds > 40)
                    {
                        if (Remote != null) udp.SendRaw(c.Pkt, Remote); c.Last = System.DateTime.Now;
                        System.Threading.Interlocked.Increment(ref resentPackets);
                    }
                }
                // Wakes Write calls blocked on a full window.
                if (removed) System.Threading.Monitor.PulseAll(sendLock);
            }
        }

        /// <summary>
        /// Caller must hold rxLock. Builds the 19-byte ACK from the current receive state.
        /// </summary>
        private void SendAckLocked()
        {
            if (Remote == null) return;
            byte[] p = new byte[19]; p[0] = M0; p[1] = M1; p[2] = T_ACK; Buffer.BlockCopy(sid, 0, p, 3, 8);
            PutInt(p, 11, rcvNext);
            // Example: rcvNext=10 with 12 and 13 in ooo gives mask 0b1100 = 12.
            uint mask = 0; for (int i = 0; i < 32; i++) if (ooo.ContainsKey(rcvNext + i)) mask |= (uint)(1 << i);
            PutInt(p, 15, (int)mask);
            udp.SendRaw(p, Remote);
        }

        // ================= Stream API =================
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Example: count=3000 yields three packets with payloads 1400, 1400 and 200 on
            // consecutive sequence numbers.
            while (count > 0)
            {
                byte[] pkt;
                lock (sendLock)
                {
                    // 背压：在途满则等确认；超时视为链路死。
                    int waited = 0;
                    // waited adds 500 per wake-up, not measured time, so 40 wake-ups without room
                    // raise the error.
                    while (inflight.Count >= WINDOW && !closed)
                    {
                        System.Threading.Monitor.Wait(sendLock, 500);
                        waited += 500;
                        if (waited >= 20000) throw new System.IO.IOException("链路无响应，已中断");
                    }
                    if (closed) throw new System.IO.IOException("UDP 链路已关闭");
                    int plenCount = count > MTU ? MTU : count;
                    int seq = nextSeq++;
                    pkt = new byte[HDR + plenCount];
                    pkt[0] = M0; pkt[1] = M1; pkt[2] = T_DATA; Buffer.BlockCopy(sid, 0, pkt, 3, 8); PutInt(pkt, 11, seq);
                    Buffer.BlockCopy(buffer, offset, pkt, HDR, plenCount);
                    // Each packet starts with RTO_MIN (220 ms) before its first retransmission.
                    Sent c = new Sent(); c.Pkt = pkt; c.Last = System.DateTime.Now; c.Rto = RTO_MIN;
                    inflight[seq] = c;
                    count -= plenCount; offset += plenCount;
                }
                // Sent outside the lock; if Remote is null the packet still sits in inflight and
                // the timer sends it later.
                if (Remote != null) { udp.SendRaw(pkt, Remote); System.Threading.Interlocked.Increment(ref sentPackets); }
            }
        }

        /// <summary>
        /// Returns at most the rest of one queued payload per call: a 1400-byte payload read with
        /// count 1000 gives 1000, then 400.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int t0 = System.Environment.TickCount;
            lock (rxLock)
            {
                while (cur == null && ready.Count == 0)
                {
                    // Local close with no FIN gives end of stream at once; after a FIN, end of
                    // stream comes once ready is empty.
                    if (closed && !remoteFin) return 0;
                    if (remoteFin && ready.Count == 0) return 0;
                    int slice = 500;
                    // Waits in slices of at most 500 ms: readTimeout 1200 waits 500, 500, 200 and
                    // then throws.
                    if (readTimeout > 0)
                    {
                        int elapsed = System.Environment.TickCount - t0;
                        if (elapsed >= readTimeout) throw new System.IO.IOException("UDP 读超时");
                        int rem = readTimeout - elapsed;
                        if (rem < slice) slice = rem;
                    }
                    System.Threading.Monitor.Wait(rxLock, slice);
                }
                if (cur == null) { cur = ready.Dequeue(); curOff = 0; }
                int n = Math.Min(count, cur.Length - curOff);
                Buffer.BlockCopy(cur, curOff, buffer, offset, n);
                curOff += n; if (curOff >= cur.Length) cur = null;
                return n;
            }
        }

        // ================= 重传 / ACK 定时器（独立线程，80ms 一拍）=================
        private System.Threading.Thread timer;
        /// <summary>
        /// Every 80 ms: an ACK refresh, a retransmission scan and a PING; any exception in a tick
        /// is swallowed so the loop keeps running.
        /// </summary>
        private void TimerLoop()
        {
            System.DateTime lastKeep = System.DateTime.Now;
            System.DateTime lastAckRes = System.DateTime.MinValue; // ACK 节流：有乱序缓冲时周期性重发 ACK，防 ACK 丢失死循环
            while (!closed)
            {
                System.Threading.Thread.Sleep(80);
                if (closed) return; // 流已关闭，直接退出
                try
                {
                    // True if DATA arrived within the last 4000 ms.
                    bool wantKeepalive = System.Environment.TickCount - lastRxTick < 4000;
                    lock (rxLock) { if (ooo.Count > 0) wantKeepalive = true; }
                    // ① ACK 保活（近期有收包或有乱序缓冲时，至多每 60ms 一次）
                    if (wantKeepalive)
                    {
                        // With an 80 ms sleep, the 60 ms gate allows at most one ACK per tick.
                        if ((System.DateTime.Now - lastAckRes).TotalMilliseconds >= 60)
                        { lock (rxLock) SendAckLocked(); lastAckRes = System.DateTime.Now; }
                    }
                    // ② 扫描超时重传（每拍至多 64 个；RTO 翻倍退避，上限 RTO_MAX）
                    lock (sendLock)
                    {
                        System.DateTime now = System.DateTime.Now;
                        System.Collections.Generic.List<int> expired = null;
                        foreach (var kv in inflight)
                        {
                            // Collects at most 64 expired packets per tick; the rest wait for
                            // later ticks.
                            if ((now - kv.Value.Last).TotalMilliseconds >= kv.Value.Rto)
                            { if (expired == null) expired = new System.Collections.Generic.List<int>(); expired.Add(kv.Key); if (expired.Count >= 64) break; }
                        }
                        if (expired != null) foreach (int k in expired)
                        {
                            var c = inflight[k];
                            if (Remote != null) udp.SendRaw(c.Pkt, Remote); c.Last = System.DateTime.Now;
                            // Backoff: 220, 440, 880, then held at 1200 ms.
                            c.Rto = Math.Min(c.Rto * 2, RTO_MAX);
                            System.Threading.Interlocked.Increment(ref resentPackets);
                        }
                    }
                    // ③ 保活：每 8 秒发一次 PING
                    if ((System.DateTime.Now - lastKeep).TotalSeconds >= 8)
                    {
                        lastKeep = System.DateTime.Now;
                        if (Remote != null)
                        { byte[] kp = new byte[HDR]; kp[0] = M0; kp[1] = M1; kp[2] = T_PING; Buffer.BlockCopy(sid, 0, kp, 3, 8); udp.SendRaw(kp, Remote); }
                    }
                }
                catch (Exception) { }
            }
        }
        public void Finish()
        {
            // Waits, as Write does on a full window, until every DATA packet is acknowledged, so
            // the timer resends lost ones and no data trails the FIN. Then sends FIN three times,
            // 10 ms apart, and closes.
            lock (sendLock) { int waited = 0; while (inflight.Count > 0 && !closed && waited < 20000) { System.Threading.Monitor.Wait(sendLock, 500); waited += 500; } }
            if (Remote != null) { byte[] f = new byte[HDR]; f[0] = M0; f[1] = M1; f[2] = T_FIN; Buffer.BlockCopy(sid, 0, f, 3, 8); for (int i = 0; i < 3; i++) { udp.SendRaw(f, Remote); System.Threading.Thread.Sleep(10); } }
            Close();
        }
        public override void Close()
        {
            // Later calls return at once; pulsing both locks wakes blocked Write (which throws)
            // and Read (which returns 0).
            if (closed) return; closed = true;
            lock (sendLock) System.Threading.Monitor.PulseAll(sendLock);
            lock (rxLock) System.Threading.Monitor.PulseAll(rxLock);
            base.Close();
        }
        public override void Flush() { }
        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
        /// <summary>
        /// Used only by Read; WriteTimeout always reports -1 and ignores assignments.
        /// </summary>
        public override int ReadTimeout { get { return readTimeout; } set { readTimeout = value; } }
        public override int WriteTimeout { get { return -1; } set { } }

        private static void PutInt(byte[] b, int o, int v)
        {
            // Big-endian: 258 becomes 00 00 01 02.
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }
        internal static int GetInt(byte[] b, int o)
        {
            // Inverse of PutInt, reading four bytes big-endian.
            return b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3];
        }

        // 协议常量：魔数 / 包类型 / 头长 / MTU / 窗口 / RTO
        private const byte M0 = 0xA1, M1 = 0x5B;
        private const byte T_DATA = 1, T_ACK = 2, T_FIN = 3, T_PING = 4;
        public const int HDR = 15;
        /// <summary>
        /// MTU is payload bytes per packet, so a DATA packet is at most 1415 bytes; WINDOW caps
        /// unacknowledged packets.
        /// </summary>
        private const int MTU = 1400, WINDOW = 512, RTO_MIN = 220, RTO_MAX = 1200;
        /// <summary>
        /// A mutable class, so the timer and OnAck update Last and Rto in place in the dictionary
        /// entry.
        /// </summary>
        private class Sent { public byte[] Pkt; public System.DateTime Last; public int Rto; }
    }
}
