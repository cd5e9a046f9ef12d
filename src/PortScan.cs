/*
 * Chooses which outside ports to probe, limits how fast packets go out, and logs each peer
 * connection attempt. PortProfile.Build sorts observed external ports into a kind (sequential,
 * block or random) with a range and a step. ScanPlan queues windows around a previous hit, an
 * announced port and the observed ports first, then the rest of 1024-65535 in shuffled order, and
 * hands them out through Next. Pacer throttles callers to a packets-per-second rate. PunchTrace
 * shares per-peer session start times among Start, Ev and End and appends each event as a JSON
 * line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace FileLinkUI
{
    /// <summary>How a router assigns external ports, judged from observed samples.</summary>
    internal sealed class PortProfile
    {
        public const int KindUnknown = 0;
        public const int KindSeq = 1;       // sequential, constant step
        public const int KindBlock = 2;     // confined to a small range
        public const int KindRand = 3;      // random over the whole space
        /// <summary>
        /// Holds only samples in 1024-65535 after Build. When no sample qualifies it stays empty
        /// and Kind stays KindUnknown.
        /// </summary>
        public int[] Ports = new int[0];
        public int Kind;
        public int Min;
        public int Max;
        public int Delta; // step for KindSeq

        /// <summary>
        /// Kind is compared against literals equal to KindSeq, KindBlock and KindRand. An empty
        /// Ports gives the no-data label whatever Kind holds.
        /// </summary>
        public string Describe()
        {
            if (Ports.Length == 0) return "无端口信息";
            if (Kind == 1) return "顺序分配（步长 " + Delta + "，范围 " + Min + "-" + Max + "）";
            if (Kind == 2) return "块内分配（范围 " + Min + "-" + Max + "）";
            if (Kind == 3) return "全空间随机（观测 " + Min + "-" + Max + "）";
            return "未判定（观测 " + Min + "-" + Max + "）";
        }

        public static PortProfile Build(int[] ext)
        {
            PortProfile p = new PortProfile();
            // Null or empty input returns an empty profile of kind KindUnknown, as does input
            // whose every sample lies outside 1024-65535.
            if (ext == null || ext.Length == 0) return p;
            List<int> l = new List<int>();
            for (int i = 0; i < ext.Length; i++)
                if (ext[i] >= 1024 && ext[i] <= 65535) l.Add(ext[i]);
            p.Ports = l.ToArray();
            if (p.Ports.Length == 0) return p;
            p.Min = p.Ports[0];
            p.Max = p.Ports[0];
            for (int i = 1; i < p.Ports.Length; i++)
            {
                if (p.Ports[i] < p.Min) p.Min = p.Ports[i];
                if (p.Ports[i] > p.Max) p.Max = p.Ports[i];
            }
            // Sequential: the most common neighbour difference covers at least 60% of pairs and is at most 8
            if (p.Ports.Length >= 3)
            {
                // Differences are taken in sample order, not sorted. On a tie the delta that
                // reached the count first wins, because the test is strictly greater. Example:
                // 40000, 40002, 40004, 40010 gives 2, 2, 6; delta 2 covers 2 of 3 pairs, 20 >= 18,
                // so the kind is sequential with Delta 2.
                Dictionary<int, int> dcount = new Dictionary<int, int>();
                int bestDelta = 0;
                int bestCount = 0;
                for (int i = 1; i < p.Ports.Length; i++)
                {
                    int d = p.Ports[i] - p.Ports[i - 1];
                    int c;
                    dcount.TryGetValue(d, out c);
                    c++;
                    dcount[d] = c;
                    if (c > bestCount) { bestCount = c; bestDelta = d; }
                }
                int pairs = p.Ports.Length - 1;
                // A zero delta (a repeated port) never counts as sequential. The 60% test stays in
                // integers as count*10 >= pairs*6.
                if (bestDelta != 0 && Math.Abs(bestDelta) <= 8 && bestCount * 10 >= pairs * 6)
                {
                    p.Kind = KindSeq;
                    p.Delta = bestDelta;
                    return p;
                }
            }
            // Block: observed range no wider than 4096
            if (p.Max - p.Min <= 4096)
            {
                // Fewer than three samples skip the sequential test, so one port always lands
                // here. Example: 30000, 31000, 33000 has best delta 1000, above 8, and range 3000,
                // so it is a block.
                p.Kind = KindBlock;
                return p;
            }
            // Otherwise random over the whole space
            p.Kind = KindRand;
            return p;
        }
    }

    /// <summary>
    /// Order in which ports are probed: windows around hinted ports first (capped at 6000),
    /// then the rest of 1024-65535 in shuffled order, each port once.
    /// </summary>
    internal sealed class ScanPlan
    {
        public const int Lo = 1024;
        public const int Hi = 65535;

        /// <summary>
        /// Indexed by port number, so each port enters order once across all windows and the
        /// shuffled rest.
        /// </summary>
        private readonly bool[] seen = new bool[65536];
        private readonly List<int> order = new List<int>(8192);
        private int cursor;
        public string HintNote = "";
        /// <summary>
        /// Ports queued from hint windows; they come before the shuffled remainder.
        /// </summary>
        public int HintCount;

        /// <summary>
        /// After construction this is 64512, the full 1024-65535 range, because AddRest adds every
        /// port not yet seen.
        /// </summary>
        public int Count { get { return order.Count; } }
        public int Done { get { return cursor; } }

        public ScanPlan(PortProfile prof, int avoid) : this(prof, avoid, 0) { }

        public ScanPlan(PortProfile prof, int avoid, int lastHit)
        {
            // Uses avoid when positive, else the first observed port, else 0, which skips the
            // announced-port window.
            int knownAvoid = avoid > 0 ? avoid : (prof != null && prof.Ports.Length > 0 ? prof.Ports[0] : 0);

            // Port that hit last time
            if (lastHit > 0)
            {
                // Queued first, so the previous hit and its neighbours are tried earliest.
                AddWindow(lastHit, 256);
                HintNote = "上次命中 :" + lastHit + " 向外 " + 256;
            }

            // Port announced by the peer
            if (knownAvoid > 0)
            {
                int b = order.Count;
                AddWindow(knownAvoid, 2500);
                if (HintNote.Length > 0) HintNote += "；";
                // The count shown is the ports this window actually added. It leaves out ports
                // already queued by the last-hit window and any cut off by the 6000 check.
                HintNote += "通告端口 :" + knownAvoid + " 向外 " + 2500 + "（前 " + (order.Count - b) + " 个）";
            }

            // Observed ports +/- 64
            if (prof != null)
                for (int i = 0; i < prof.Ports.Length && order.Count < 6000; i++)
                    AddWindow(prof.Ports[i], 64);

            // Read before AddRest, so it marks where hinted ports end and shuffled ones begin.
            HintCount = order.Count;

            // Everything else in 1024-65535
            AddRest();
        }

        private bool Add(int p)
        {
            // Rejecting seen ports keeps overlapping windows free of duplicates.
            if (p < Lo || p > Hi || seen[p]) return false;
            seen[p] = true; order.Add(p); return true;
        }

        private void AddWindow(int center, int radius)
        {
            // A non-positive center means no hint. Out-of-range centers are clamped, so a center
            // of 500 scans outward from 1024 and only its upper side adds ports.
            if (center <= 0) return;
            if (center < Lo) center = Lo;
            if (center > Hi) center = Hi;
            // Ports go alternately outward (center, +1, -1, +2, -2), so nearer ports come first.
            // The size check runs before each step, and one step can add two ports.
            for (int d = 0; d <= radius; d++)
            {
                if (order.Count >= 6000) return;
                Add(center + d);
                if (d > 0) Add(center - d);
            }
        }

        private void AddRest()
        {
            // Remaining ports, Fisher-Yates shuffled
            List<int> rest = new List<int>(Hi - Lo + 1 - order.Count);
            for (int i = Lo; i <= Hi; i++) if (!seen[i]) rest.Add(i);
            // Seeded from the clock, so plans built at different times get different tails.
            Random r = new Random(unchecked((int)DateTime.Now.Ticks));
            // Walks down from the end, swapping position i with a random index from 0 to i
            // inclusive.
            for (int i = rest.Count - 1; i > 0; i--)
            {
                int j = r.Next(i + 1);
                int t = rest[i]; rest[i] = rest[j]; rest[j] = t;
            }
            order.AddRange(rest);
        }

        public bool Next(out int port)
        {
            // Once exhausted, every later call returns false with port 0; cursor never rewinds.
            if (cursor >= order.Count) { port = 0; return false; }
            port = order[cursor]; cursor++;
            return true;
        }
    }

    /// <summary>Token-bucket rate limiter in packets per second.</summary>
    internal sealed class Pacer
    {
        private double rate;
        /// <summary>
        /// Starts at zero, so the first packet waits about one interval. The cap of 4 lets idle
        /// time build a burst of at most four packets.
        /// </summary>
        private double tokens;
        /// <summary>
        /// Advanced only when time has passed, so elapsed ticks are never counted twice.
        /// </summary>
        private long lastTicks;
        private readonly Stopwatch sw = Stopwatch.StartNew();

        public Pacer(double pps) { rate = pps > 0 ? pps : 1; lastTicks = sw.ElapsedTicks; }

        /// <summary>Changes the rate; non-positive values are ignored.</summary>
        public void SetRate(double pps) { if (pps > 0) rate = pps; }

        /// <summary>Blocks until one packet may be sent; returns false once keepGoing turns false.</summary>
        public bool Wait(Func<bool> keepGoing)
        {
            while (keepGoing())
            {
                long now = sw.ElapsedTicks;
                // Example: at 1000 pps, 0.5 ms elapsed adds 0.5 tokens.
                double dt = (now - lastTicks) * rate / Stopwatch.Frequency;
                if (dt > 0) { tokens = Math.Min(4.0, tokens + dt); lastTicks = now; }
                if (tokens >= 1.0)
                {
                    tokens -= 1.0;
                    return true;
                }
                // Time until a whole token is ready. Example: rate 100 and tokens 0.2 give 8 ms,
                // so the sleep is 7.4 truncated to 7 ms. Waits of 1 ms or less spin instead.
                // Because sleeps never exceed 8 ms, keepGoing is rechecked at least that often.
                double waitMs = (1.0 - tokens) * 1000.0 / rate;
                if (waitMs > 1) Thread.Sleep((int)Math.Max(1, Math.Min(waitMs - 0.6, 8)));
                else Thread.SpinWait(120);
            }
            return false;
        }
    }

    /// <summary>Per-peer connection trace, one JSON line per event in log/punch-yyyyMMdd.log.</summary>
    internal static class PunchTrace
    {
        public static string Dir = "";
        private static readonly object StateLock = new object();
        /// <summary>
        /// Sessions is touched only under StateLock. File writes happen outside that lock, under
        /// FileLock.
        /// </summary>
        private static readonly object FileLock = new object();
        private class Sess { public DateTime Start; public bool Ended; public string Reason=""; }
        /// <summary>
        /// Keyed by peer id. Entries are never removed; Start reopens an ended one.
        /// </summary>
        private static readonly Dictionary<string, Sess> Sessions = new Dictionary<string, Sess>();

        /// <summary>Starts a session for the peer, or logs that an open one is kept.</summary>
        public static void Start(string peerId, string reason,
            string myNat, string peerNat, bool hasV6, int proto)
        {
            if (string.IsNullOrEmpty(peerId)) return;
            bool newSess=false;
            lock (StateLock)
            {
                Sess s;
                // A new peer or an ended session gets a fresh start time and reason. An open
                // session keeps both and logs conn_keep.
                if (!Sessions.TryGetValue(peerId, out s))
                { s = new Sess { Start = DateTime.Now, Reason = reason }; Sessions[peerId] = s; newSess=true; }
                else if (s.Ended)
                { s.Start = DateTime.Now; s.Reason = reason; s.Ended = false; newSess=true; }
            }
            // Logged after the lock is released, because Ev takes StateLock itself.
            if (newSess)
                Ev(peerId, "conn_start", "reason", reason, "myNat", myNat, "peerNat", peerNat, "v6", hasV6?1:0, "proto", proto);
            else Ev(peerId, "conn_keep", "reason", reason);
        }
        /// <summary>Writes one event with key/value pairs.</summary>
        public static void Ev(string peerId, string ev, params object[] kv)
        {
            try
            {
                if (string.IsNullOrEmpty(peerId) || string.IsNullOrEmpty(ev)) return;
                DateTime now = DateTime.Now;
                double ms = -1;
                // ms appears only while the peer's session is open; otherwise the field is left
                // out.
                lock (StateLock) { Sess s; if (Sessions.TryGetValue(peerId, out s) && !s.Ended) ms = (now - s.Start).TotalMilliseconds; }
                StringBuilder sb = new StringBuilder(160);
                // Holds time of day only; the date comes from the file name.
                sb.Append("{\"t\":\"").Append(now.ToString("HH:mm:ss.fff")).Append('\"');
                sb.Append(",\"peer\":\"").Append(Esc(peerId)).Append('\"');
                sb.Append(",\"ev\":\"").Append(Esc(ev)).Append('\"');
                if (ms >= 0) sb.Append(",\"ms\":").Append((long)ms);
                if (kv != null)
                    for (int i = 0; i + 1 < kv.Length; i += 2)
                    {
                        // Entries are read as key/value pairs, and a trailing unpaired element is
                        // dropped.
                        sb.Append(",\"").Append(Esc(kv[i] == null ? "" : kv[i].ToString())).Append("\":");
                        object v = kv[i + 1];
                        // int, long and double are written bare, with double in invariant culture.
                        // Anything else, bool included, becomes an escaped quoted string.
                        if (v is int) sb.Append((int)v);
                        else if (v is long) sb.Append((long)v);
                        else if (v is double) sb.Append(((double)v).ToString(CultureInfo.InvariantCulture));
                        else sb.Append('\"').Append(Esc(v == null ? "" : v.ToString())).Append('\"');
                    }
                sb.Append('}');
                Append(sb.ToString());
            }
            catch (Exception) { }
        }
        public static void End(string peerId, string result, string why)
        {
            try
            {
                if (string.IsNullOrEmpty(peerId)) return;
                DateTime now = DateTime.Now;
                double ms = -1;
                lock (StateLock)
                {
                    Sess s; if (!Sessions.TryGetValue(peerId, out s)) return;
                    if (s.Ended) return;
                    // Marking the session ended under the lock makes later End calls no-ops, so
                    // conn_end is written at most once per session.
                    TimeSpan el = now - s.Start; ms = el.TotalMilliseconds; s.Ended = true;
                }
                // The session is already ended, so Ev adds no ms field; total_ms carries the
                // duration instead.
                Ev(peerId, "conn_end", "result", result, "why", why, "total_ms", (long)ms);
            }
            catch (Exception) { }
        }
        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char ch in s)
            {
                if (ch == '\"') sb.Append("\\\"");
                else if (ch == '\\') sb.Append("\\\\");
                else if (ch == '\n') sb.Append("\\n");
                else if (ch == '\r') sb.Append("\\r");
                else if (ch == '\t') sb.Append("\\t");
                else if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4"));
                else sb.Append(ch);
            }
            return sb.ToString();
        }
        private static void Append(string line)
        {
            try
            {
                string dir = Dir;
                // An empty Dir falls back to a log folder under the application base directory.
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The date is read at write time, so events after midnight go to the next day's
                // file, even within one session.
                string p = Path.Combine(dir, "punch-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                // Lines are written as UTF-8 without a byte order mark. The lock keeps lines from
                // concurrent callers in this process from interleaving.
                lock (FileLock)
                    File.AppendAllText(p, line + "\r\n", new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
    }
}
