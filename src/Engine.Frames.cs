/*
 * Handles the per-link side of direct peer connections: length-prefixed frames with optional
 * AES-CBC encryption plus HMAC-SHA256, a background reader per link that dispatches frames by
 * their type byte, and the receiving half of file transfers. Keys come from the room code and the
 * sorted pair of peer ids, so both ends derive the same keys without exchanging them. An offer
 * frame goes to OnMeta, which reuses, resets or creates a receive task, picking up a partial
 * .p2p-part file only when its .fid sidecar matches. AcceptOffer leads to BeginReceive, which
 * checks free space, opens the file, rebuilds the running hash and sends a start frame carrying
 * the offset. Data frames then go through OnData, which writes them or buffers them while paused;
 * tasks are shared through Tasks under taskLock and the link's CurrentIncoming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace FileLinkUI
{
    internal partial class Engine
    {
        private void OnRemoteHangup(string from)
        {
            // The display name falls back to the raw id when the peer is no longer listed, so the
            // log and toast still show who hung up.
            Peer target = FindPeer(from);
            string fromName = target != null ? target.Name : from;
            MarkHangup(from, 6);
            DropPeerRuntime(from, false);
            Log("对方已断开直连：" + fromName);
            Toast("对方已断开直连：" + fromName);
            if (remoteHangupHandlers != null) remoteHangupHandlers();
        }

        /// <summary>
        /// Tears down everything held for a peer: closes its link, removes it from the urgent set
        /// and, unless keepEngaged is true, from the engaged set, then resets its punch state and
        /// refreshes the path label.
        /// </summary>
        private void DropPeerRuntime(string peerId, bool keepEngaged)
        {
            if (string.IsNullOrEmpty(peerId)) return;
            Link l = GetLink(peerId);
            if (l != null) CloseLink(l, true);
            lock (punchLock)
            {
                urgent.Remove(peerId);
                if (!keepEngaged) engaged.Remove(peerId);
            }
            PunchState st = PunchOf(peerId, false);
            if (st != null)
            {
                // Putting WantUntil in the past means RefreshPeerPath no longer sees a pending
                // wish; because urgent was just cleared too, the peer then shows as waiting rather
                // than punching.
                st.WantUntil = DateTime.MinValue;
                ReArm(st, true);
            }
            ClearRemoteEngaged(peerId);
            RefreshPeerPath(peerId);
        }

        private void RefreshPeerPath(string peerId)
        {
            Link l = GetLink(peerId);
            PunchState st = PunchOf(peerId, false);
            // The peer counts as punching only with no live link, a running punch state, and
            // either urgency or a WantUntil still in the future.
            bool punching = l == null && st != null && st.Running && (IsUrgent(peerId) || st.WantUntil > DateTime.Now);
            lock (peerLock)
            {
                // Every entry with a matching id is updated, not just the first.
                for (int i = 0; i < Peers.Count; i++)
                {
                    Peer p = Peers[i];
                    if (p.Id == peerId)
                    {
                        bool same = SameLan(p);
                        // The label is a LAN or public prefix plus a direct, punching or waiting
                        // suffix; Ping is copied only while a link exists, so otherwise the last
                        // value stays.
                        p.Path = (same ? "局域网" : "公网") + (l != null ? " · 直连" : (punching ? " · 打洞中" : " · 待连接"));
                        if (l != null) p.Ping = l.Rtt;
                    }
                }
            }
            PeersDirty();
        }

        private static string Ep(TcpClient c)
        {
            // Returns "address:port", or an empty string when the endpoint is not an IP endpoint
            // or reading it throws.
            try { IPEndPoint ip = c.Client.RemoteEndPoint as IPEndPoint; if (ip != null) return ip.Address + ":" + ip.Port; }
            catch (Exception) { }
            return "";
        }

        private string HelloJson()
        {
            // The hello carries the room tag rather than the room code, so peers can match rooms
            // without sending the code.
            Dictionary<string, object> h = new Dictionary<string, object>();
            h["id"] = MyId; h["name"] = name; h["r"] = RoomTag(); h["s"] = Session;
            return Json.Serialize(h);
        }

        private static string NewSession()
        {
            // GUID "N" format is 32 hex characters; only the first 10 are kept.
            return Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        private string RoomTag() { return Hex(Sha256(Encoding.UTF8.GetBytes("p2psend-room|" + room)), 4); }

        // ---------- 加密/帧 ----------

        private static void DeriveKeys(string roomCode, string a, string b, out byte[] encKey, out byte[] macKey)
        {
            // Ordering the two ids makes the salt identical on both ends whichever side passes
            // which id.
            string idpair = string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
            // PBKDF2 with 20000 iterations; because the salt includes the id pair, each pair of
            // peers in the same room gets its own keys.
            Rfc2898DeriveBytes d = new Rfc2898DeriveBytes(roomCode, Encoding.UTF8.GetBytes("p2psend-v1|" + idpair), 20000);
            byte[] master = d.GetBytes(32);
            // The master key is split with HMAC over fixed labels, giving two independent 32-byte
            // keys for encryption and authentication.
            using (HMACSHA256 h = new HMACSHA256(master))
            {
                encKey = h.ComputeHash(Encoding.UTF8.GetBytes("enc"));
                macKey = h.ComputeHash(Encoding.UTF8.GetBytes("mac"));
            }
        }

        private static byte[] BuildFrame(byte type, byte[] payload, byte[] encKey, byte[] macKey)
        {
            // Without a key the frame is only the 5-byte header followed by the raw payload.
            if (encKey == null)
            {
                byte[] raw = new byte[5 + payload.Length];
                WriteHeader(raw, payload.Length, type);
                Buffer.BlockCopy(payload, 0, raw, 5, payload.Length);
                return raw;
            }
            // A fresh random IV per frame keeps equal payloads from producing equal ciphertext.
            byte[] iv = new byte[16];
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) { r.GetBytes(iv); }
            byte[] ct;
            using (AesManaged aes = new AesManaged())
            {
                aes.Key = encKey; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform enc = aes.CreateEncryptor()) ct = enc.TransformFinalBlock(payload, 0, payload.Length);
            }
            // Body is IV(16) + ciphertext + MAC(32); a 10-byte payload pads to a 16-byte
            // ciphertext, giving a 64-byte body and a 69-byte frame.
            int bodyLen = 16 + ct.Length + 32;
            byte[] frame = new byte[5 + bodyLen];
            WriteHeader(frame, bodyLen, type);
            Buffer.BlockCopy(iv, 0, frame, 5, 16);
            Buffer.BlockCopy(ct, 0, frame, 21, ct.Length);
            // The MAC covers header, IV and ciphertext, so length and type byte are authenticated
            // as well.
            byte[] signed = new byte[21 + ct.Length];
            Buffer.BlockCopy(frame, 0, signed, 0, signed.Length);
            using (HMACSHA256 h = new HMACSHA256(macKey))
            {
                byte[] mac = h.ComputeHash(signed);
                Buffer.BlockCopy(mac, 0, frame, 21 + ct.Length, 32);
            }
            return frame;
        }

        private static void WriteHeader(byte[] buf, int bodyLen, byte type)
        {
            // Length is written big-endian in bytes 0 to 3, the type in byte 4; ReadFrame decodes
            // in the same order.
            buf[0] = (byte)(bodyLen >> 24); buf[1] = (byte)(bodyLen >> 16);
            buf[2] = (byte)(bodyLen >> 8); buf[3] = (byte)bodyLen; buf[4] = type;
        }

        private static Frame ReadFrame(Stream s, bool encrypted, byte[] encKey, byte[] macKey)
        {
            byte[] hdr = new byte[5];
            // A null return means the stream ended before a full header, which ReaderLoop treats
            // as the link ending.
            if (!ReadExact(s, hdr, 0, 5)) return null;
            int bodyLen = (hdr[0] << 24) | (hdr[1] << 16) | (hdr[2] << 8) | hdr[3];
            // A length with the top bit set reads as negative; both that and anything above 2 MiB
            // throw.
            if (bodyLen < 0 || bodyLen > 2 * 1024 * 1024) throw new Exception("帧过大");
            byte[] body = new byte[bodyLen];
            if (bodyLen > 0 && !ReadExact(s, body, 0, bodyLen)) return null;
            Frame f = new Frame(); f.Type = hdr[4];
            if (!encrypted) { f.Body = body; return f; }
            // An encrypted body needs at least the 16-byte IV and the 32-byte MAC.
            if (bodyLen < 48) throw new Exception("帧损坏");
            int ctLen = bodyLen - 48;
            // Rebuilds exactly the bytes BuildFrame signed: the 5 header bytes, then IV and
            // ciphertext.
            byte[] signed = new byte[21 + ctLen];
            Buffer.BlockCopy(hdr, 0, signed, 0, 5);
            Buffer.BlockCopy(body, 0, signed, 5, 16 + ctLen);
            byte[] mac; using (HMACSHA256 h = new HMACSHA256(macKey)) mac = h.ComputeHash(signed);
            // The MAC is checked before decrypting; a different room code yields a different
            // macKey and fails here, and the throw ends ReaderLoop and closes the link.
            for (int i = 0; i < 32; i++)
                if (mac[i] != body[16 + ctLen + i]) throw new Exception("校验失败（口令不一致或被篡改）");
            byte[] iv = new byte[16]; Buffer.BlockCopy(body, 0, iv, 0, 16);
            byte[] ct = new byte[ctLen]; Buffer.BlockCopy(body, 16, ct, 0, ctLen);
            using (AesManaged aes = new AesManaged())
            {
                aes.Key = encKey; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform dec = aes.CreateDecryptor()) f.Body = dec.TransformFinalBlock(ct, 0, ctLen);
            }
            return f;
        }

        private static bool ReadExact(Stream s, byte[] buf, int off, int count)
        {
            int got = 0;
            // Stream.Read may return fewer bytes than asked, so it loops; a return of zero means
            // end of stream, and any partial data is discarded with a false result.
            while (got < count)
            {
                int n = s.Read(buf, off + got, count - got);
                if (n <= 0) return false;
                got += n;
            }
            return true;
        }

        private bool SendFrame(Link l, byte type, byte[] payload)
        {
            if (l == null || !l.Alive) return false;
            try
            {
                byte[] buf = BuildFrame(type, payload, l.Encrypted ? l.EncKey : null, l.Encrypted ? l.MacKey : null);
                // SendLock keeps frames written from different threads from interleaving on the
                // stream.
                lock (l.SendLock) { l.Stream.Write(buf, 0, buf.Length); l.Stream.Flush(); }
                l.BytesOut += buf.Length;
                return true;
            }
            catch (Exception ex) { if (running && l.Alive) Log("发送帧失败（type=" + type + "）：" + ex.GetType().Name + " " + Short(ex.Message)); CloseLink(l, true); return false; }
        }

        private bool SendJson(Link l, byte type, Dictionary<string, object> obj) { return SendFrame(l, type, Encoding.UTF8.GetBytes(Json.Serialize(obj))); }

        /// <summary>
        /// A background thread does not keep the process alive on exit.
        /// </summary>
        private void StartReader(Link l) { l.Reader = new Thread(delegate() { ReaderLoop(l); }); l.Reader.IsBackground = true; l.Reader.Start(); }

        private void ReaderLoop(Link l)
        {
            try
            {
                // Runs until the link dies, the engine stops, the stream ends or a frame fails to
                // parse or verify.
                while (l.Alive && running)
                {
                    Frame f = ReadFrame(l.Stream, l.Encrypted, l.EncKey, l.MacKey);
                    if (f == null) { Log("连接已结束：" + l.PeerName + (l.Outbound ? "（我方发起）" : "（对方发起）")); break; }
                    Dispatch(l, f);
                }
            }
			catch (Exception ex)
			{
                if (l.Alive) Log("链路异常：" + Short(ex.Message));
            }
			// Whatever ended the loop, a link still marked alive is closed here.
			if (l.Alive) CloseLink(l, true);
		}

		private void Dispatch(Link l, Frame f)
		{
			// Every frame, including Hello which carries nothing else, refreshes LastRx.
			l.LastRx = DateTime.Now;
			if (f.Type == FrameType.Hello) return;
			if (f.Type == FrameType.Bye) { CloseLink(l, true); return; }
            // A Ping frame is answered with an empty Pong; an incoming Pong needs nothing
            // further.
            if (f.Type == FrameType.Ping) { SendFrame(l, FrameType.Pong, new byte[0]); return; }
            if (f.Type == FrameType.Pong) { return; }
            if (f.Type == FrameType.Meta) { Dictionary<string, object> m = Json.Dict(Json.Parse(Encoding.UTF8.GetString(f.Body))); OnMeta(l, m); return; }
			// Sender side: the receiver's start frame sets where sending begins, unless the task
			// was already rejected or cancelled.
			if (f.Type == FrameType.Start) { Dictionary<string, object> st = Json.Dict(Json.Parse(Encoding.UTF8.GetString(f.Body))); string fid = Json.Str(st, "fid"); long off = Json.Long(st, "offset"); Xfer t = FindSender(fid); if (t != null && !t.Rejected && !t.Cancelled) t.StartOffset = off; return; }
			if (f.Type == FrameType.Data) { OnData(l, f.Body); return; }
			if (f.Type == FrameType.End) { Dictionary<string, object> e = Json.Dict(Json.Parse(Encoding.UTF8.GetString(f.Body))); OnEnd(l, e); return; }
			if (f.Type == FrameType.Result) { Dictionary<string, object> r = Json.Dict(Json.Parse(Encoding.UTF8.GetString(f.Body))); OnResult(l, r); return; }
			if (f.Type == FrameType.Text) { OnText(l, Encoding.UTF8.GetString(f.Body)); return; }
			if (f.Type == FrameType.Pause)
			{
				Dictionary<string, object> p = Json.Dict(Json.Parse(Encoding.UTF8.GetString(f.Body)));
				string fid = Json.Str(p, "fid"); bool paused = Json.Long(p, "pause") > 0;
				Xfer t = FindByFid(fid);
				// A pause or resume from the peer clears the local pause; on resume of a receive
				// task, buffered chunks are copied out under the lock and written outside it in
				// arrival order.
				if (t != null) { t.PeerPaused = paused; t.Paused = false; t.State = paused ? "pause" : "run"; if (!paused && t.Dir == 1) { List<byte[]> buffered; lock (t.PauseBuf) { buffered = new List<byte[]>(t.PauseBuf); t.PauseBuf.Clear(); } for (int k = 0; k < buffered.Count; k++) WriteIncoming(t, buffered[k]); } Log((paused ? "对方暂停：" : "对方继续：") + t.Name); TasksDirty(); }
				return;
            }
            if (f.Type == FrameType.Cancel) { Dictionary<string, object> cc = Json.Dict(Json.Parse(Encoding.UTF8.GetString(f.Body))); ApplyRemoteCancel(FindByFid(Json.Str(cc, "fid"))); return; }
            // Resume asks a sender to resume; an unknown fid or a non-sending task is answered
            // with a Cancel frame carrying the fid.
            if (f.Type == FrameType.Resume)
            {
                Dictionary<string, object> q = Json.Dict(Json.Parse(Encoding.UTF8.GetString(f.Body)));
                string fid = Json.Str(q, "fid");
                Xfer t = FindByFid(fid);
                if (t == null || t.Dir != 0)
                {
                    Dictionary<string, object> miss = new Dictionary<string, object>();
                    miss["fid"] = fid;
                    SendJson(l, FrameType.Cancel, miss);
                    return;
                }
                Log("对方请求续传：" + t.Name);
                // A send in progress is only flagged to abort and restart, and an already queued
                // task is left alone.
                if (t.InFlight)
                {
                    t.AbortSend = true;
                    t.NeedRestart = true;
                    return;
                }
                if (t.Queued) return;
                t.State = "wait";
                t.Err = null;
                // StartOffset stays -1 until the receiver's next Start frame sets it.
                t.StartOffset = -1;
                t.Cancelled = false;
                t.Rejected = false;
                t.Paused = false;
                t.PeerPaused = false;
                lock (t.PauseBuf) t.PauseBuf.Clear();
                TasksDirty();
                Enqueue(t);
                return;
            }
        }

        /// <summary>
        /// FindByFid returns the first task with the fid in either direction; FindSender only
        /// matches sending tasks (Dir 0).
        /// </summary>
        private Xfer FindByFid(string fid) { lock (taskLock) { for (int i = 0; i < Tasks.Count; i++) if (Tasks[i].Fid == fid) return Tasks[i]; } return null; }
        private Xfer FindSender(string fid) { lock (taskLock) { for (int i = 0; i < Tasks.Count; i++) if (Tasks[i].Fid == fid && Tasks[i].Dir == 0) return Tasks[i]; } return null; }

        private void OnMeta(Link l, Dictionary<string, object> m)
        {
            string fid = Json.Str(m, "fid"); string name = Json.Str(m, "name"); long size = Json.Long(m, "size");
            // An empty fid or negative size ignores the offer.
            if (fid.Length == 0 || size < 0) return;
            Xfer t = null;
            lock (taskLock)
            {
                // Prefers an unfinished receive task with this fid; a done one is kept only if
                // nothing else matches. With [done, run] the done task is picked first, then
                // replaced by the running one, and the loop stops.
                for (int i = 0; i < Tasks.Count; i++)
                {
                    if (Tasks[i].Dir == 1 && Tasks[i].Fid == fid)
                    {
                        if (t == null || (t.State == "done" && Tasks[i].State != "done")) t = Tasks[i];
                        if (t.State != "done") break;
                    }
                }
            }
            // For a finished task whose file still exists, success is acknowledged with an empty
            // hash and nothing is received again; if the file is gone the task is dropped and the
            // offer treated as new.
            if (t != null && t.State == "done")
            {
                if (!string.IsNullOrEmpty(t.LocalPath) && File.Exists(t.LocalPath))
                {
                    Dictionary<string, object> r = new Dictionary<string, object>();
                    r["fid"] = fid; r["ok"] = 1; r["sha256"] = "";
                    SendJson(l, FrameType.Result, r);
                    Log("对方重发已完成文件，直接回执：" + t.Name);
                    return;
                }
                lock (taskLock) { Tasks.Remove(t); }
                t = null;
            }
            if (t != null)
            {
                if (t.Cancelled) return;
                // The sender streams only the file it last offered on the link, so data frames
                // that follow belong to this task.
                l.CurrentIncoming = t;
                // A task never accepted or one that failed is reset to wait, its handle closed and
                // its offset taken from disk, then offered again for acceptance.
                if (!t.Accepted || t.State == "fail")
                {
                    long disk = OnDiskBytes(t);
                    t.Bytes = disk;
                    t.Progress = t.Size > 0 ? (disk * 100.0 / t.Size) : 0;
                    t.State = "wait";
                    t.Accepted = false;
                    t.Rejected = false;
                    t.Restored = false;
                    t.StartSent = false;
                    t.Err = null;
                    if (t.Recv != null) { try { t.Recv.Flush(); t.Recv.Close(); } catch (Exception) { } t.Recv = null; }
                    lock (t.PauseBuf) t.PauseBuf.Clear();
                    TasksDirty();
                    Log("续传需重新确认（断点 " + disk / 1048576 + "MB）：" + t.Name);
                    if (autoAccept) AcceptOffer(t);
                    else { Action<Xfer> onOffer = offerHandlers; if (onOffer != null) onOffer(t); else AcceptOffer(t); }
                    return;
                }
                // An accepted, unfailed task is re-pointed at this new link.
                RebindReceive(t, l);
                return;
            }
            string safe = SafeName(name);
            string local = Path.Combine(dir, safe + ".p2p-part");
            string fpFile = local + ".fid";
            long resumeOff = 0;
            try
            {
                // A partial file is reused only when its sidecar holds this fid and it is no
                // longer than the offered size; a 30 MB part for a 100 MB file resumes at 30 MB
                // with progress 30.
                if (File.Exists(local) && File.Exists(fpFile) && File.ReadAllText(fpFile).Trim() == fid)
                {
                    resumeOff = new FileInfo(local).Length;
                    if (resumeOff > size) resumeOff = 0;
                }
            }
            catch (Exception) { resumeOff = 0; }
            // Without a usable offset any stale partial file is deleted so receiving starts from
            // an empty file.
            if (resumeOff == 0) { try { if (File.Exists(local)) File.Delete(local); } catch (Exception) { } }
            t = new Xfer();
            t.Fid = fid; t.Name = safe; t.Ext = ExtOf(safe); t.Size = size; t.Bytes = resumeOff;
            t.Peer = l.PeerName; t.PeerId = l.PeerId; t.Dir = 1; t.State = "wait"; t.LocalPath = local;
            t.Time = DateTime.Now.ToString("HH:mm");
            t.Progress = size > 0 ? (resumeOff * 100.0 / size) : 0;
            // New tasks go to the front so the newest appear first.
            lock (taskLock) { Tasks.Insert(0, t); }
            l.CurrentIncoming = t;
            TasksDirty();
            if (resumeOff > 0) Log("发现断点 " + resumeOff / 1048576 + "MB · " + safe);
            if (autoAccept) AcceptOffer(t);
            else { Action<Xfer> onOffer = offerHandlers; if (onOffer != null) onOffer(t); else AcceptOffer(t); }
        }

        public void AcceptOffer(Xfer t)
        {
            // Only a task waiting for a decision can be accepted.
            if (t == null || t.State != "wait") return;
            t.Accepted = true;
            Link l = GetLink(t.PeerId);
            // With no direct link, acceptance and the current offset are sent through signalling,
            // and the peer is marked urgent so a link is sought.
            if (l == null)
            {
                Dictionary<string, object> offerok = new Dictionary<string, object>();
                offerok["fid"] = t.Fid;
                offerok["ok"] = 1;
                offerok["offset"] = t.Bytes;
                PostSignal(t.PeerId, "offerok", offerok);
                MarkUrgent(t.PeerId, UrgentSeconds);
                PeerWants(t.PeerId);
                TasksDirty();
                return;
            }
            BeginReceive(t, l);
        }

        /// <summary>磁盘 .p2p-part 上实际落盘字节数（基准）。</summary>
        private static long OnDiskBytes(Xfer t)
        {
            try
            {
                // A missing path or file means nothing is on disk, so 0.
                if (t == null || string.IsNullOrEmpty(t.LocalPath) || !File.Exists(t.LocalPath)) return 0;
                string fpFile = t.LocalPath + ".fid";
                // A sidecar with another fid gives 0, but a missing sidecar still counts the file.
                if (File.Exists(fpFile) && File.ReadAllText(fpFile).Trim() != t.Fid) return 0;
                long onDisk = new FileInfo(t.LocalPath).Length;
                // A file longer than the expected size cannot be a prefix of it, so 0.
                if (t.Size > 0 && onDisk > t.Size) return 0;
                return onDisk;
            }
            catch (Exception) { return 0; }
        }

        private void RebindReceive(Xfer t, Link l)
        {
            if (t == null || l == null) return;
            // The old handle is closed first so BeginReceive can reopen the file in append mode.
            if (t.Recv != null) { try { t.Recv.Flush(); t.Recv.Close(); } catch (Exception) { } t.Recv = null; }
            if (string.IsNullOrEmpty(t.LocalPath))
                t.LocalPath = Path.Combine(dir, SafeName(t.Name) + ".p2p-part");
            long onDisk = 0;
            try
            {
                if (File.Exists(t.LocalPath))
                {
                    string fpFile = t.LocalPath + ".fid";
                    // Here too, a missing sidecar is accepted and a mismatched one resets the
                    // offset to 0.
                    bool fpOk = !File.Exists(fpFile) || File.ReadAllText(fpFile).Trim() == t.Fid;
                    if (fpOk) onDisk = new FileInfo(t.LocalPath).Length; else onDisk = 0;
                }
            }
            catch (Exception) { onDisk = 0; }
            if (onDisk > t.Size) onDisk = 0;
            t.Bytes = onDisk;
            t.Accepted = true;
            t.ViaSignal = true;
            // Clearing StartSent makes BeginReceive send a fresh start frame on this link.
            t.StartSent = false;
            t.State = "wait";
            t.Progress = t.Size > 0 ? (onDisk * 100.0 / t.Size) : 0;
            // Only an error mentioning an interruption is cleared; other errors stay visible.
            if (t.Err != null && t.Err.IndexOf("中断") >= 0) t.Err = null;
            TasksDirty();
            Log("接收端对齐断点：" + t.Name + " · " + onDisk / 1048576 + "MB / " + t.Size / 1048576 + "MB");
            BeginReceive(t, l);
        }

        private void BeginReceive(Xfer t, Link l)
        {
            if (t == null || l == null) return;
            // A start frame goes out once; the link's current incoming task is set by OnMeta.
            if (t.StartSent) return;
            try
            {
                string parent = Path.GetDirectoryName(t.LocalPath);
                if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)) Directory.CreateDirectory(parent);
                try
                {
                    // The offset is re-read from the file length; if that throws, the previous
                    // Bytes stay.
                    long onDisk = File.Exists(t.LocalPath) ? new FileInfo(t.LocalPath).Length : 0;
                    if (onDisk > t.Size) onDisk = 0;
                    t.Bytes = onDisk;
                }
                catch (Exception) { }
                long need = t.Size - t.Bytes;
                if (need > 0)
                {
                    try
                    {
                        DriveInfo di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(t.LocalPath)));
                        long free = di.AvailableFreeSpace;
                        // Requires the remaining bytes plus 32 MiB; a reported free size of 0
                        // skips the check. For 1 GiB with 200 MiB done, 824 MiB are needed, so 850
                        // MiB free fails against 856 MiB.
                        if (free > 0 && free < need + 32L * 1024 * 1024)
                        {
                            t.State = "fail"; t.Err = "磁盘空间不足：还需 " + FmtSize(need) + "，可用 " + FmtSize(free);
                            TasksDirty(); Toast(t.Err); Log(t.Err + " · " + t.Name); return;
                        }
                    }
                    catch (Exception) { }
                }
                // Append when resuming so existing bytes stay in place; Create otherwise, which
                // truncates.
                t.Recv = new FileStream(t.LocalPath, t.Bytes > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 65536);
                // The sidecar lets later offers and OnDiskBytes confirm the partial file belongs
                // to this fid.
                File.WriteAllText(t.LocalPath + ".fid", t.Fid);
                // The hash is rebuilt over the bytes already on disk whenever it does not match
                // the current offset, so the final digest covers the whole file.
                if (t.Hash == null || !t.HashPrefixDone || t.HashBytes != t.Bytes)
                {
                    t.Hash = SHA256.Create();
                    if (t.Bytes > 0) HashFilePrefix(t.LocalPath, t.Bytes, t.Hash);
                    t.HashPrefixDone = true;
                }
                t.HashBytes = t.Bytes;
            }
            catch (Exception ex) { t.State = "fail"; t.Err = "无法写入：" + Short(ex.Message); TasksDirty(); Toast("无法写入接收目录：" + Short(ex.Message)); return; }
            Dictionary<string, object> st = new Dictionary<string, object>();
            st["fid"] = t.Fid; st["offset"] = t.Bytes;
            // The sender reads this offset in the Start branch of Dispatch and starts from there.
            SendJson(l, FrameType.Start, st);
            t.StartSent = true;
            t.State = "run";
            t.Restored = false;
            t.Err = null;
            t.Rejected = false;
            t.Speed = 0;
            t.LastBytes = t.Bytes;
            if (t.Size > 0) t.Progress = t.Bytes * 100.0 / t.Size;
            TasksDirty();
        }

        public void RejectOffer(Xfer t)
        {
            // A finished transfer cannot be rejected.
            if (t == null || t.State == "done") return;
            Link l = GetLink(t.PeerId);
            t.Rejected = true;
            t.Cancelled = true;
            t.Paused = false;
            t.PeerPaused = false;
            t.Speed = 0;
            t.VerifyPending = false;
            lock (t.PauseBuf) t.PauseBuf.Clear();
            if (t.Recv != null) { try { t.Recv.Flush(); t.Recv.Close(); } catch (Exception) { } t.Recv = null; }
            if (l != null && l.CurrentIncoming == t) l.CurrentIncoming = null;
            try
            {
                // Only files ending in .p2p-part are deleted, so a completed file is never removed
                // here.
                if (!string.IsNullOrEmpty(t.LocalPath) && t.LocalPath.EndsWith(".p2p-part"))
                {
                    if (File.Exists(t.LocalPath)) File.Delete(t.LocalPath);
                    if (File.Exists(t.LocalPath + ".fid")) File.Delete(t.LocalPath + ".fid");
                }
            }
            catch (Exception) { }
            t.StartSent = false;
            t.State = "fail";
            t.Err = "已拒绝";
            Dictionary<string, object> no = new Dictionary<string, object>();
            no["fid"] = t.Fid;
            no["ok"] = false;
            no["reason"] = "对方拒绝接收";
            // The rejection goes out both through signalling and, when a link exists, as a Cancel
            // frame.
            PostSignal(t.PeerId, "offerno", no);
            if (l != null) SendJson(l, FrameType.Cancel, FidDict(t.Fid));
            Log("已拒绝：" + t.Name);
            TasksDirty();
        }

        private void OnData(Link l, byte[] data)
        {
            Xfer t = l.CurrentIncoming;
            if (t == null)
            {
                // P2P 通道重建后 CurrentIncoming 为空，按链路上的任务补回。
                lock (taskLock)
                {
                    for (int k = 0; k < Tasks.Count; k++)
                    {
                        Xfer x = Tasks[k];
                        if (x.Dir != 1) continue;
                        if (x.PeerId != l.PeerId) continue;
                        if (!x.Accepted || x.Recv != null) continue;
                        if (x.State != "run" && x.State != "resume" && x.State != "wait") continue;
                        t = x; l.CurrentIncoming = x;
                        break;
                    }
                }
            }
            if (t == null) return;
            // The handle is reopened from the current file length and the hash realigned, as
            // BeginReceive does, without sending a start frame.
            if (t.Recv == null)
            {
                try
                {
                    string parent = Path.GetDirectoryName(t.LocalPath);
                    if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)) Directory.CreateDirectory(parent);
                    long onDisk = File.Exists(t.LocalPath) ? new FileInfo(t.LocalPath).Length : 0;
                    if (onDisk > t.Size) onDisk = 0;
                    t.Bytes = onDisk;
                    t.Recv = new FileStream(t.LocalPath, t.Bytes > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 65536);
                        if (t.Hash == null || !t.HashPrefixDone || t.HashBytes != t.Bytes)
                    {
                        t.Hash = SHA256.Create();
                        if (t.Bytes > 0) HashFilePrefix(t.LocalPath, t.Bytes, t.Hash);
                            t.HashPrefixDone = true;
                    }
                    t.HashBytes = t.Bytes;
                    Log("接收句柄重建：" + t.Name + " 从 " + t.Bytes / 1048576 + "MB 续收");
                }
                catch (Exception ex)
                {
                    Log("重建接收句柄失败：" + Short(ex.Message));
                    // If the file cannot be reopened, the link is closed rather than dropping
                    // data.
                    CloseLink(l, true);
                    return;
                }
            }
            if (t.Paused)
            {
                lock (t.PauseBuf)
                {
                    long cached = 0;
                    for (int k = 0; k < t.PauseBuf.Count; k++) cached += t.PauseBuf[k].Length;
                    // Paused data is kept in memory up to 64 MiB in total; beyond that the link is
                    // closed so the transfer later resumes from disk.
                    if (cached + data.Length > (long)64 * 1024 * 1024) { Log("暂停缓存超过 64MB，断开链路改为续传：" + t.Name); CloseLink(l, true); return; }
                    t.PauseBuf.Add(data);
                }
                return;
            }
            // A failed write closes the link instead of skipping the chunk.
            if (!WriteIncoming(t, data)) { CloseLink(l, true); return; }
        }
    }
}
