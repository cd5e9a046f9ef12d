/*
 * Handles the room signalling messages for file transfers and builds encrypted UDP links between
 * peers. OnSignal routes each message type to a handler. Offer, accept, cancel and resume messages
 * work on the shared Tasks list under taskLock, and they resume from a partial file only when its
 * .fid sidecar holds the same fid. Address messages update the Peer record and trigger UDP
 * punching. A punched endpoint then becomes a UdpStream session keyed by an 8-byte id that both
 * sides derive the same way. The peer with the lower id dials the handshake and the other side
 * accepts it, while handshakingSid stops two handshakes from running on one session at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Globalization;

namespace FileLinkUI
{
    internal partial class Engine
    {
        /// <summary>
        /// Dispatches one signalling message by its type string. Types that don't match are
        /// ignored. Most branches first check that the sender is a known peer, so a message from a
        /// sender not in the room does nothing.
        /// </summary>
        void OnSignal(string from, string pname, string type, Dictionary<string, object> data)
        {
            if (type == "offer") { OnRemoteOffer(from, pname, data); return; }
            if (type == "offerok") { OnOfferOk(from, data); return; }
            if (type == "offerno") { OnOfferNo(from, data); return; }
            if (type == "cancel")
            {
                // A cancel is matched only by fid. ApplyRemoteCancel ignores a null task, so a
                // cancel for an unknown fid is harmless.
                ApplyRemoteCancel(FindByFid(Json.Str(data, "fid")));
                return;
            }
            if (type == "resume") { OnResumeRequest(from, data); return; }
            if (type == "hangup") { OnRemoteHangup(from); return; }
            if (type == "eng")
            {
                if (FindPeer(from) == null) return;
                // Any positive "on" value means engaged. A missing or zero value clears the flag.
                bool on = Json.Long(data, "on") > 0;
                if (on) Log("对方正在连接本机：" + pname);
                SetRemoteEngaged(from, on);
                return;
            }
            if (type == "punch-ready")
            {
                if (FindPeer(from) == null) return;
                // Creates the punch state if needed, so a ready notice that arrives before local
                // punching starts is still recorded.
                PunchState st = PunchOf(from, true);
                st.PeerReady = true;
                return;
            }
            if (type == "punch-abort")
            {
                if (FindPeer(from) == null) return;
                Log("对端放弃了本次打洞：" + pname + "（" + Json.Str(data, "reason") + "）");
                return;
            }
            if (type == "addr" || type == "connect")
            {
                Peer p = FindPeer(from);
                if (p == null) return;
                bool wantTcp = Json.Long(data, "want") > 0;
                // Addresses are stored before the hangup check, so a blocked peer still has
                // up-to-date endpoints for later use.
                ApplyAddr(p, data);
                if (HangupBlocked(from)) return;
                string sid = Json.Str(data, "s");
                Link cur = GetLink(from);
                // A different non-empty session id "s" from a peer that already has a link means
                // the peer process started again. The old link and its runtime state are dropped
                // before anything new is set up.
                if (cur != null && sid.Length > 0 && cur.PeerSession.Length > 0 &&
                    sid != cur.PeerSession)
                {
                    Log("对端已重启，清理旧链路：" + p.Name);
                    DropPeerRuntime(from, false);
                }
                if (wantTcp) PeerWants(from);
                // A plain "addr" message stops here. Only "connect" goes on to register interest
                // and possibly dial back.
                if (type != "connect") return;
                PeerWants(from);
                if (GetLink(from) != null) return;
                PunchState st = PunchOf(from, true);
                // Reverse dialling is limited to one try per peer every 20 seconds through
                // PunchState.LastTcp. A burst of connect messages therefore starts at most one
                // background dial.
                if ((DateTime.Now - st.LastTcp).TotalSeconds < 20) return;
                st.LastTcp = DateTime.Now;
                // Dial blocks, so it runs on a background worker. A null link is only logged here,
                // with "?" when Dial gives no error text.
                RunBg("反向打洞 " + p.Name, delegate()
                {
                    string err;
                    Link k = Dial(p, out err, 2000);
                    if (k == null) Log("反向打洞失败：" + p.Name + "（" + (err ?? "?") + "）");
                });
            }
        }

        // 对方取消了：改任务状态，停掉手头这次传输。
        void ApplyRemoteCancel(Xfer t)
        {
            // A null, finished or already cancelled task is left alone, so a repeated cancel
            // message is a no-op.
            if (t == null || t.State == "done" || t.Cancelled) return;
            t.Cancelled = true;
            t.Paused = false;
            t.PeerPaused = false;
            t.Speed = 0;
            if (t.Recv != null)
            {
                try { t.Recv.Close(); } catch (Exception) { }
                t.Recv = null;
            }
            // The pause buffer is locked because other threads also fill it. Clearing it drops
            // data held while the transfer was paused.
            lock (t.PauseBuf) t.PauseBuf.Clear();
            Link lk = GetLink(t.PeerId);
            // The task is detached from the link only if it is still that link's current incoming
            // transfer. Another transfer already in progress on the link is not touched.
            if (lk != null && ReferenceEquals(lk.CurrentIncoming, t)) lk.CurrentIncoming = null;
            // Dir 1 is the receiving side. Deleting the part file and its .fid sidecar means a
            // later offer for the same fid starts from zero instead of resuming.
            if (t.Dir == 1)
            {
                try { if (File.Exists(t.LocalPath)) File.Delete(t.LocalPath); }
                catch (Exception) { }
                try { if (File.Exists(t.LocalPath + ".fid")) File.Delete(t.LocalPath + ".fid"); }
                catch (Exception) { }
            }
            t.State = "fail";
            t.Err = "对方已取消";
            Log("对方取消：" + t.Name);
            Toast("对方已取消：" + t.Name);
            TasksDirty();
        }

        // 对方（收端）改口说「给我续传」——发送端收到这条信令
        void OnResumeRequest(string from, Dictionary<string, object> d)
        {
            string rfid = Json.Str(d, "fid");
            Xfer t = FindByFid(rfid);
            // Only a send task (Dir 0) that is not yet finished can be resumed. A finished task
            // ignores the request quietly. Any other case sends a cancel back, so the receiver
            // stops waiting for a sender that no longer has the file.
            if (t == null || t.Dir != 0 || t.State == "done")
            {
                if (t != null && t.State == "done") return;
                var nd = new Dictionary<string, object>();
                nd["fid"] = rfid;
                nd["reason"] = "发送端已无此记录";
                PostSignal(from, "cancel", nd);
                Toast("对方请求续传，但本机已没有该文件记录");
                return;
            }
            Log("对方请求续传（信令）：" + t.Name);
            // A send already running is marked to abort and restart rather than being enqueued a
            // second time.
            if (t.InFlight)
            {
                t.AbortSend = true;
                t.NeedRestart = true;
                return;
            }
            // A task that is already queued will be sent anyway, so no reset is needed.
            if (t.Queued) return;
            // StartOffset -1 lets the next offerok carry a fresh resume offset. OnOfferOk only
            // takes the offset while StartOffset is below zero.
            t.State = "wait"; t.Err = null; t.StartOffset = -1;
            t.Cancelled = false; t.Rejected = false;
            t.Paused = false;
            t.PeerPaused = false;
            t.VerifyPending = false;
            lock (t.PauseBuf) t.PauseBuf.Clear();
            TasksDirty();
            Enqueue(t);
        }

        /// <summary>
        /// Builds the same dictionary shape that a real offer signal carries, so the normal offer
        /// path can be driven without a network.
        /// </summary>
        internal void TestRemoteOffer(string from, string pname, string fid, string nm, long size)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["fid"] = fid; d["name"] = nm; d["size"] = size;
            OnRemoteOffer(from, pname, d);
        }
        void OnRemoteOffer(string from, string pname, Dictionary<string, object> d)
        {
            string fidS = Json.Str(d, "fid");
            string nm = Json.Str(d, "name");
            long sz = Json.Long(d, "size");
            // An offer with an empty fid or name is dropped. The name is then passed through
            // SafeName before it is used to build a local path.
            if (fidS.Length == 0 || nm.Length == 0) return;
            nm = SafeName(nm);
            // Only the first receive task (Dir 1) with a matching fid is looked at. Every path
            // inside the loop either breaks or returns after that match.
            lock (taskLock)
            {
                for (int i = 0; i < Tasks.Count; i++)
                {
                    Xfer t = Tasks[i];
                    if (t.Dir != 1 || t.Fid != fidS) continue;
                    // A finished download is removed and the loop ends, so the same offer falls
                    // through and creates a brand-new task below.
                    if (t.State == "done") { Tasks.Remove(t); break; }
                    if (t.State == "fail")
                    {
                        long onDisk = OnDiskBytes(t);
                        // A failed task whose part file is already at least the full size is
                        // treated as corrupt and received again from zero. For example, Size 1000
                        // with 1000 bytes on disk deletes the files and sets onDisk to 0.
                        if (t.Size > 0 && onDisk >= t.Size)
                        {
                            try { if (File.Exists(t.LocalPath)) File.Delete(t.LocalPath); }
                            catch (Exception) { }
                            try
                            {
                                if (File.Exists(t.LocalPath + ".fid"))
                                    File.Delete(t.LocalPath + ".fid");
                            }
                            catch (Exception) { }
                            onDisk = 0;
                            Log("失败断点已写满整份文件，按损坏处理并重收：" + t.Name);
                        }
                        if (t.Recv != null) { try { t.Recv.Flush(); t.Recv.Close(); } catch (Exception) { } t.Recv = null; }
                        lock (t.PauseBuf) t.PauseBuf.Clear();
                        t.Bytes = onDisk;
                        t.Progress = t.Size > 0 ? onDisk * 100.0 / t.Size : 0;
                        // Accepted is set to false here, so a task revived from failure always
                        // goes through the not-yet-accepted path below.
                        t.State = "wait"; t.Accepted = false; t.Rejected = false; t.Cancelled = false;
                        t.StartSent = false; t.Restored = false; t.Err = null;
                    }
                    if (t.Accepted)
                    {
                        // 已接受过的请求再次到达：把 .p2p-part 的已写字节接上，
                        // 回复带断点的接受，让发送端从断点续传。
                        // The same offer also comes over the link (RunSendCore); when that one won
                        // the race and receiving has started on a live link, this copy is ignored.
                        if (t.StartSent && GetLink(from) != null) return;
                        long onDisk = 0;
                        string pp = t.LocalPath;
                        try
                        {
                            // The part file's length counts as a resume point only when the
                            // sidecar holds this exact fid. A length beyond the announced size
                            // resets it to 0, and so does any read error.
                            if (File.Exists(pp) && File.Exists(pp + ".fid")
                                && File.ReadAllText(pp + ".fid").Trim() == fidS)
                                onDisk = new FileInfo(pp).Length;
                            if (onDisk > t.Size) onDisk = 0;
                        }
                        catch (Exception) { onDisk = 0; }
                        if (t.Recv != null) { try { t.Recv.Flush(); t.Recv.Close(); } catch (Exception) { } t.Recv = null; }
                        t.Bytes = onDisk;
                        t.State = "wait";
                        t.Accepted = true;
                        t.StartSent = false;
                        t.Restored = false;
                        t.Err = null;
                        t.Progress = t.Size > 0 ? onDisk * 100.0 / t.Size : 0;
                        var ok = new Dictionary<string, object>();
                        ok["fid"] = fidS;
                        ok["ok"] = 1;
                        // The offset goes back with resume=1, so the sender can seek there. For
                        // example, 52428800 bytes on disk is sent as the offset and logged as 50MB
                        // through integer division.
                        ok["offset"] = onDisk;
                        ok["resume"] = 1;
                        PostSignal(from, "offerok", ok);
                        MarkUrgent(from, UrgentSeconds);
                        PeerWants(from);
                        TasksDirty();
                        Log("续传请求（信令）" + t.Name + " · 断点 " + (onDisk / 1024 / 1024) + "MB");
                        Link lk = GetLink(from);
                        // If a link already exists, receiving starts at once. Otherwise it is left
                        // for when a link comes up.
                        if (lk != null) BeginReceive(t, lk);
                        return;
                    }
                    // 尚未接受的同一请求再次到达：按断点刷新后重新等确认。
                    long db = 0;
                    try
                    {
                        if (File.Exists(t.LocalPath) && File.Exists(t.LocalPath + ".fid")
                            && File.ReadAllText(t.LocalPath + ".fid").Trim() == fidS)
                            db = new FileInfo(t.LocalPath).Length;
                        if (db > t.Size) db = 0;
                    }
                    catch (Exception) { db = 0; }
                    t.Bytes = db;
                    t.State = "wait";
                    t.Accepted = false;
                    t.Rejected = false;
                    t.Cancelled = false;
                    t.Err = null;
                    t.Progress = t.Size > 0 ? db * 100.0 / t.Size : 0;
                    TasksDirty();
                    Log("重复发送请求（尚未接收，继续等确认）：" + t.Name);
                    // Auto-accept wins. Otherwise the offerHandlers callback decides, and with no callback
                    // set the offer is accepted. This call runs while taskLock is still held.
                    if (autoAccept) AcceptOffer(t);
                    else
                    {
                        Action<Xfer> x = offerHandlers;
                        if (x != null) x(t);
                        else AcceptOffer(t);
                    }
                    return;
                }
            }
            // A new receive task writes to dir/name.p2p-part and keeps its fid in a .fid sidecar
            // next to it. Both files are used to match a resume later.
            string partPath = Path.Combine(dir, nm + ".p2p-part");
            long resumeAt = 0;
            string meta = partPath + ".fid";
            try
            {
                if (File.Exists(partPath) && File.Exists(meta)
                    && File.ReadAllText(meta).Trim() == fidS)
                    resumeAt = new FileInfo(partPath).Length;
                // The resume point is reset when the part file is larger than the offered size.
                // For example, a 30 MB part for a 100 MB offer gives Bytes 31457280 and Progress
                // 30.
                if (resumeAt > sz) resumeAt = 0;
            }
            catch (Exception) { resumeAt = 0; }
            Xfer task = new Xfer
            {
                Fid = fidS,
                Name = nm,
                Ext = ExtOf(nm),
                Size = sz,
                Bytes = resumeAt,
                Progress = sz > 0 ? resumeAt * 100.0 / sz : 0,
                Peer = pname.Length > 0 ? pname : from,
                PeerId = from,
                Dir = 1,
                State = "wait",
                LocalPath = partPath,
                Time = DateTime.Now.ToString("HH:mm"),
                ViaSignal = true
            };
            // New tasks go to the front of the list. The insert takes taskLock again because the
            // search lock above has already been released.
            lock (taskLock) Tasks.Insert(0, task);
            TasksDirty();
            if (resumeAt > 0) Log("发现断点 " + (resumeAt / 1024 / 1024) + "MB · " + nm);
            Log("收到发送请求（信令）" + nm + " ← " + task.Peer);
            if (autoAccept) AcceptOffer(task);
            else
            {
                Action<Xfer> x = offerHandlers;
                if (x != null) x(task);
                else AcceptOffer(task);
            }
        }

        /// <summary>
        /// Handles both the accept and the refuse reply for a send task found by fid. A reply for
        /// an unknown fid is ignored.
        /// </summary>
        void OnOfferOk(string from, Dictionary<string, object> d)
        {
            string fidS = Json.Str(d, "fid");
            bool ok = Json.Long(d, "ok") > 0;
            long off = Json.Long(d, "offset");
            Xfer t = null;
            lock (taskLock)
            {
                for (int i = 0; i < Tasks.Count; i++)
                    if (Tasks[i].Dir == 0 && Tasks[i].Fid == fidS) { t = Tasks[i]; break; }
            }
            if (t == null) return;
            // A refusal marks the task as rejected and cancelled before Fail, so it is not retried
            // as an ordinary failure.
            if (!ok) { t.Rejected = true; t.Cancelled = true; Fail(t, "对方拒绝接收", false); return; }
            // Only the first resume offset is taken while StartOffset is negative. Later offers
            // keep the offset already set until OnResumeRequest resets it to -1.
            if (Json.Long(d, "resume") > 0 && t.StartOffset < 0) t.StartOffset = off;
            t.Rejected = false;
            t.Accepted = true;
            // Accepting marks the peer as urgent and wanted, so that a direct link gets set up for
            // the transfer.
            MarkUrgent(from, UrgentSeconds);
            PeerWants(from);
            Log("对方已接受（信令）" + t.Name + "，正在建立直连");
        }

        /// <summary>
        /// The refuse message goes through the same handler, which checks the "ok" field to tell
        /// acceptance from refusal.
        /// </summary>
        void OnOfferNo(string from, Dictionary<string, object> d) { OnOfferOk(from, d); }

        /// <summary>
        /// Copies a peer's advertised TCP and UDP addresses from a signal onto the Peer record,
        /// then tries UDP punching.
        /// </summary>
        void ApplyAddr(Peer p, Dictionary<string, object> d)
        {
            string pub = Json.Str(d, "pub");
            int port = (int)Json.Long(d, "port");
            // The TCP public endpoint changes only when both address and port are present, so a
            // partial message keeps the old values.
            if (pub.Length > 0 && port > 0)
            {
                if (p.Pub != pub || p.PubPort != port)
                    Log("对端地址 " + p.Name + " → " + pub + ":" + port);
                p.Pub = pub; p.PubPort = port;
            }
            string uip = Json.Str(d, "udpip");
            int upt = (int)Json.Long(d, "udpport");
            // Without both a UDP address and a positive port, the method returns before punching,
            // and the UDP fields stay as they were.
            if (uip.Length == 0 || upt <= 0) return;
            if (TestLoopback && TestPeerSkew != 0) upt = Skew(upt);
            bool changed = p.UdpIp != uip || p.UdpPort != upt;
            p.UdpIp = uip;
            p.UdpPort = upt;
            p.UdpSeen = DateTime.Now;
            p.Proto = (int)Json.Long(d, "v");
            p.Nat = Json.Str(d, "nat");
            p.Udp6Port = (int)Json.Long(d, "udp6port");
            // The port list and IPv6 list are rebuilt from each message. A message without "ports"
            // or "v6" leaves them empty.
            p.UdpPorts = new int[0];
            p.V6 = new List<string>();
            object po;
            if (d.TryGetValue("ports", out po) && po is IEnumerable<object>)
            {
                List<int> l = new List<int>();
                foreach (object o in (IEnumerable<object>)po)
                {
                    int pn = IntOf(o);
                    // Entries that don't convert to a port from 1 to 65535 are dropped, and so are
                    // duplicates. Skew is applied after this filtering.
                    if (pn > 0 && pn <= 65535 && !l.Contains(pn)) l.Add(pn);
                }
                if (TestLoopback && TestPeerSkew != 0)
                    for (int i = 0; i < l.Count; i++) l[i] = Skew(l[i]);
                p.UdpPorts = l.ToArray();
            }
            object v6o;
            if (d.TryGetValue("v6", out v6o) && v6o is IEnumerable<object>)
            {
                foreach (object o in (IEnumerable<object>)v6o)
                {
                    string a = o as string;
                    if (a != null && a.Length > 0 && !p.V6.Contains(a)) p.V6.Add(a);
                }
            }
            // Logs only when the UDP endpoint or the number of ports changed, so repeated
            // identical address messages don't flood the log.
            if (changed || p.LastPortCount != p.UdpPorts.Length)
            {
                p.LastPortCount = p.UdpPorts.Length;
                Log("对端 UDP " + p.Name + " → " + uip + ":" + upt
                    + "（" + p.UdpPorts.Length + " 个端口"
                    + (p.V6.Count > 0 ? "，IPv6 " + p.V6.Count + " 个" : "")
                    + "，NAT " + NatName(p.Nat) + "）");
            }
            // Punching is attempted on every message that got this far, even when nothing changed.
            TryUdpPunch(p, uip, upt);
        }

        /// <summary>
        /// Shifts a port by TestPeerSkew and wraps results above 65535 down by 64512. For example,
        /// 65000 with skew 1000 gives 66000, then 1488. It only handles results that go above the
        /// top of the range.
        /// </summary>
        int Skew(int port)
        {
            int x = port + TestPeerSkew;
            if (x > 65535) x -= 64512;
            return x;
        }

        /// <summary>
        /// Turns a JSON number or string into an int, returning 0 for null or unparsable values. A
        /// double is truncated, so 5000.9 becomes 5000. The long cast is unchecked by default,
        /// which is why callers check the range.
        /// </summary>
        static int IntOf(object o)
        {
            if (o == null) return 0;
            if (o is long) return (int)(long)o;
            if (o is int) return (int)o;
            if (o is double) return (int)(double)o;
            int x;
            if (!int.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture),
                out x)) return 0;
            return x;
        }

        /// <summary>
        /// The two ids are sorted ordinally, so both peers compute the same session id whichever
        /// side calls. The id is the first 8 bytes of the Sha256 result over the room code and the
        /// sorted ids.
        /// </summary>
        static byte[] SidBytes(string roomCode, string a, string b)
        {
            bool ordered = string.CompareOrdinal(a, b) < 0;
            string low = ordered ? a : b;
            string high = ordered ? b : a;
            byte[] h = Sha256(Encoding.UTF8.GetBytes(
                "p2psend-udp|" + roomCode + "|" + low + "|" + high));
            byte[] sid = new byte[8];
            Buffer.BlockCopy(h, 0, sid, 0, 8);
            return sid;
        }

        static string SidKey(byte[] sid) { return Hex(sid, 8); }

        /// <summary>
        /// Lookups and changes to usessions all go through usessLock, because packets, handshakes
        /// and punching reach it from different threads.
        /// </summary>
        UdpStream GetSession(byte[] sid)
        {
            lock (usessLock)
            {
                UdpStream st;
                usessions.TryGetValue(SidKey(sid), out st);
                return st;
            }
        }

        UdpStream GetOrCreateSession(byte[] sid, IPEndPoint ep, UdpPunch via)
        {
            lock (usessLock)
            {
                string key = SidKey(sid);
                UdpStream st;
                // For an existing session only the non-null arguments are applied, so a call can
                // refresh the endpoint without changing the socket.
                if (usessions.TryGetValue(key, out st))
                {
                    if (ep != null) st.Remote = ep;
                    if (via != null) st.Sock = via;
                    return st;
                }
                // A new session without a given socket falls back to the default Udp socket.
                st = new UdpStream(via != null ? via : Udp, sid);
                st.Log = Log;
                st.Remote = ep;
                usessions[key] = st;
                return st;
            }
        }

        /// <summary>
        /// Only the map entry is removed. Closing the stream is left to the caller, as both
        /// handshake paths do.
        /// </summary>
        void DropSession(byte[] sid)
        {
            lock (usessLock)
            {
                string key = SidKey(sid);
                UdpStream st;
                if (usessions.TryGetValue(key, out st)) usessions.Remove(key);
            }
        }

        void OpenUdpLink(Peer p, IPEndPoint ep, UdpPunch via)
        {
            if (p == null || ep == null || via == null) return;
            Link ex = GetLink(p.Id);
            if (ex != null)
            {
                // A link that received data within the last 25 seconds is kept and the punch
                // result is ignored. A quieter link is torn down so the new UDP path can replace
                // it.
                if ((DateTime.Now - ex.LastRx).TotalSeconds <= 25)
                {
                    return;
                }
                DropPeerRuntime(p.Id, true);
            }
            byte[] sid = SidBytes(room, MyId, p.Id);
            UdpStream existing = GetSession(sid);
            // If a session for this pair already exists, it just moves to the newly punched socket
            // and endpoint, without a new handshake.
            if (existing != null)
            {
                existing.Sock = via;
                existing.Remote = ep;
                return;
            }
            string key = SidKey(sid);
            // A handshake already running for this session id keeps its stream. This punch is not
            // logged again.
            lock (usessLock) if (handshakingSid.Contains(key)) return;
            Log("UDP 打洞成功：" + p.Name + " ↔ " + ep + "（本地 :" + via.LocalPort + "）");
            PunchTrace.Ev(p.Id, "udp_hit", "ep", ep, "local", via.LocalPort,
                          "adv_port", p.UdpPort);
            UdpStream st = GetOrCreateSession(sid, ep, via);
            // Roles are fixed by ordinal id comparison: the lower id dials and the higher id
            // waits. Both peers punch, but only one side sends the first hello.
            bool myIsLow = string.CompareOrdinal(MyId, p.Id) < 0;
            if (myIsLow)
                StartUdpDial(p, st);
            else
                StartUdpAccept(st, sid);
        }

        void StartUdpDial(Peer p, UdpStream st)
        {
            string pid = p.Id, pname = p.Name;
            string skey = SidKey(SidBytes(room, MyId, pid));
            lock (usessLock)
            {
                // Dial and accept share handshakingSid, so only one handshake runs per session id.
                // The key is removed in finally whatever the outcome.
                if (handshakingSid.Contains(skey)) return;
                handshakingSid.Add(skey);
            }
            var th = new Thread(new ThreadStart(delegate ()
            {
                try
                {
                    if (GetLink(pid) != null) return;
                    Link k = new Link();
                    k.Outbound = true;
                    k.PeerId = pid; k.PeerName = pname;
                    k.Tcp = null; k.Stream = st;
                    DeriveKeys(room, MyId, pid, out k.EncKey, out k.MacKey);
                    DateTime t0 = DateTime.Now;
                    // The 7000 timeout limits the wait for the reply hello. It is reset to -1
                    // after the handshake, so the reader thread started next is not cut off.
                    st.ReadTimeout = 7000;
                    byte[] hb = BuildFrame(FrameType.Hello, Encoding.UTF8.GetBytes(HelloJson()), null, null);
                    st.Write(hb, 0, hb.Length);
                    Frame r = ReadFrame(st, false, null, null);
                    if (r == null || r.Type != FrameType.Hello)
                        throw new Exception("对端未握手");
                    Dictionary<string, object> m = Json.Dict(Json.Parse(Encoding.UTF8.GetString(r.Body)));
                    // A reply from a peer with a different room tag ends the handshake through the
                    // catch block.
                    if (Json.Str(m, "r") != RoomTag())
                        throw new Exception("房间口令不一致");
                    k.PeerSession = Json.Str(m, "s");
                    // RTT is the time from before sending the hello to after reading the reply.
                    k.Rtt = (int)(DateTime.Now - t0).TotalMilliseconds;
                    k.Encrypted = true;
                    k.Alive = true;
                    st.ReadTimeout = -1;
                    // If Register refuses the link, its stream is closed and its session dropped,
                    // as on the accept side, and no reader is started.
                    if (!Register(k)) { st.Close(); DropSession(SidBytes(room, MyId, pid)); return; }
                    Log("UDP 直连建立（出站）" + pname + " · " + k.Rtt + "ms");
                    StartReader(k);
                    RefreshPeerPath(pid);
                }
                catch (Exception ex)
                {
                    Log("UDP 握手失败（出站）" + pname + "：" + Short(ex.Message));
                    PunchTrace.Ev(pid, "handshake_fail", "dir", "out", "why", Short(ex.Message));
                    // On failure the stream is closed and the session entry removed, so a later
                    // packet or punch can build a fresh session.
                    try { st.Close(); } catch (Exception) { }
                    DropSession(SidBytes(room, MyId, pid));
                }
                finally
                {
                    lock (usessLock) handshakingSid.Remove(skey);
                }
            }));
            th.IsBackground = true;
            th.Start();
        }

        void StartUdpAccept(UdpStream st, byte[] sid)
        {
            string key = SidKey(sid);
            lock (usessLock)
            {
                if (handshakingSid.Contains(key)) return;
                handshakingSid.Add(key);
            }
            new Thread(new ThreadStart(delegate ()
            {
                bool ok = false;
                string peerTag = "";
                try
                {
                    // The accept side waits up to 8000 for the dialler's hello. A missing frame or
                    // a frame that isn't Hello returns quietly, and finally then closes the
                    // stream.
                    st.ReadTimeout = 8000;
                    Frame f = ReadFrame(st, false, null, null);
                    if (f == null || f.Type != FrameType.Hello) return;
                    Dictionary<string, object> d = Json.Dict(Json.Parse(
                        Encoding.UTF8.GetString(f.Body)));
                    string pid = Json.Str(d, "id");
                    peerTag = pid;
                    string pname = Json.Str(d, "name");
                    if (pid.Length == 0 || Json.Str(d, "r") != RoomTag())
                    {
                        Log("拒绝 UDP 入站：房间口令不一致");
                        return;
                    }
                    // The session id must equal the hash of this peer's id and the id the hello
                    // claims. A hello that reuses another pair's session id is refused.
                    byte[] expect = SidBytes(room, MyId, pid);
                    for (int x = 0; x < 8; x++)
                    {
                        if (expect[x] != sid[x])
                        {
                            Log("拒绝 UDP 入站：会话与对端身份不符");
                            return;
                        }
                    }
                    Link oldL = GetLink(pid);
                    if (oldL != null)
                    {
                        string newSession = Json.Str(d, "s");
                        // An existing link is replaced only when both sides carry different
                        // non-empty session ids. Otherwise the old link stays, and this stream is
                        // closed and its session dropped in finally.
                        if (newSession.Length == 0 || oldL.PeerSession.Length == 0
                            || newSession == oldL.PeerSession)
                            return;
                        Log("对端已重启（UDP 入站），准备替换旧链路：" + pname);
                    }
                    Link k = new Link();
                    k.Outbound = false;
                    k.PeerId = pid; k.PeerName = pname;
                    k.PeerSession = Json.Str(d, "s");
                    k.Tcp = null; k.Stream = st;
                    DeriveKeys(room, MyId, pid, out k.EncKey, out k.MacKey);
                    k.Alive = true;
                    // The hello reply is written only after the checks pass, so the dialler's
                    // ReadFrame gets an answer only for an accepted session.
                    byte[] hb = BuildFrame(FrameType.Hello, Encoding.UTF8.GetBytes(HelloJson()), null, null);
                    st.Write(hb, 0, hb.Length);
                    k.Encrypted = true;
                    st.ReadTimeout = -1;
                    ok = Register(k);
                    if (!ok) return;
                    Log("UDP 直连建立（入站）" + pname + " · 本地 :"
                        + (st.Sock != null ? st.Sock.LocalPort : 0));
                    StartReader(k);
                    RefreshPeerPath(pid);
                }
                catch (Exception ex)
                {
                    Log("UDP 握手失败（入站）：" + Short(ex.Message));
                    PunchTrace.Ev(peerTag, "handshake_fail", "dir", "in", "why", Short(ex.Message));
                }
                finally
                {
                    // Any path that did not register a link closes the stream and drops its
                    // session. This covers the early returns as well as exceptions.
                    if (!ok) { try { st.Close(); } catch (Exception) { } DropSession(sid); }
                    lock (usessLock) handshakingSid.Remove(key);
                }
            })) { IsBackground = true }.Start();
        }

        void OnUdpPacketVia(byte[] d, IPEndPoint from, UdpPunch via)
        {
            try
            {
                // Packets shorter than 15 bytes are ignored, and so is any packet arriving after
                // shutdown. Bytes 3 to 10 hold the 8-byte session id.
                if (d.Length < UdpStream.HDR || via == null || !running) return;
                byte[] sid = new byte[8];
                Buffer.BlockCopy(d, 3, sid, 0, 8);
                UdpStream st = GetSession(sid);
                bool fresh = false;
                if (st == null)
                {
                    // Only a packet whose byte at index 2 equals 1 and whose sequence (bytes 11
                    // to 14) is 0 may create a session. Other packets for unknown sessions, such
                    // as data still in flight from a link just closed, are dropped.
                    if (d[2] != 1 || UdpStream.GetInt(d, 11) != 0) return;
                    st = GetOrCreateSession(sid, from, via);
                    fresh = true;
                }
                else if (d[2] == 1 && !ReferenceEquals(st.Sock, via))
                    st.Sock = via;
                // The packet is handed to the stream before the accept thread starts, so the first
                // hello is already buffered when ReadFrame runs.
                st.OnPacket(d, from);
                if (fresh)
                {
                    Log("收到 UDP 数据 ← " + from + "（本地 :" + via.LocalPort + "）");
                    StartUdpAccept(st, sid);
                }
            }
            catch (Exception ex)
            {
                // All exceptions are caught here, so one bad packet cannot stop the receive loop
                // that calls this method.
                Log("UDP 收包异常（已拦住）：" + Short(ex.Message));
            }
        }

        /// <summary>
        /// Packets from the default socket take the same path, with Udp as the socket they arrived
        /// on.
        /// </summary>
        void OnUdpPacket(byte[] d, IPEndPoint from) { OnUdpPacketVia(d, from, Udp); }
    }
}
