/*
 * Handles the transfer lifecycle on both sides of a link. On the receiving side it stores
 * clipboard text, writes file chunks, and on the end message checks length and SHA-256 and replies
 * with a Result frame. On the sending side, SendFiles and SendText add tasks to Tasks under taskLock and
 * pass them to Enqueue. Enqueue keeps one queue and one background Drain thread per peer, under
 * sendLock. Drain hands each task to RunText or RunSendCore, which sends an offer, waits for
 * StartOffset, streams chunks and then sends the hash. TogglePause, Retry and CancelTransfer work
 * only by changing Xfer flags (Paused, PeerPaused, Cancelled, AbortSend, StartOffset, Queued,
 * InFlight), which the sending loop polls every 100 ms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace FileLinkUI
{
    internal partial class Engine
    {
        /// <summary>收到剪贴板文本：落盘到接收目录并加入任务列表</summary>
        private void OnText(Link l, string text)
        {
            // Line breaks become spaces so the task name fits on one line; anything over 40
            // characters is cut to the first 40 plus an ellipsis, e.g. a 100-character text shows
            // 40 characters and "…".
            string t = text.Replace("\r", " ").Replace("\n", " ").Trim();
            if (t.Length > 40) t = t.Substring(0, 40) + "…";

            // The task is created already finished (Dir 1, state "done", progress 100) because the
            // whole text arrives in a single frame; there is no chunking or hash check for text.
            Xfer x = new Xfer();
            x.Fid = Guid.NewGuid().ToString("N").Substring(0, 12);
            x.Name = t;
            x.Ext = "TXT";
            // Size counts the UTF-8 bytes of the full original text, not the shortened name; e.g.
            // two Chinese characters give 6 bytes.
            x.Size = Encoding.UTF8.GetByteCount(text);
            x.Bytes = x.Size;
            x.Progress = 100;
            x.Peer = l.PeerName;
            x.PeerId = l.PeerId;
            x.Dir = 1;
            x.State = "done";
            x.Time = DateTime.Now.ToString("HH:mm");
            // 收到的剪贴板文字也落盘到接收目录
            try
            {
                string p = FinalPath("剪贴板-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                // LocalPath is set before the write, and the empty catch swallows any write or
                // directory failure, so the task is still listed even when nothing reached disk.
                x.LocalPath = p;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(p, text, Encoding.UTF8);
            }
            catch { }
            // Inserting at index 0 keeps the newest task first; taskLock guards Tasks against the
            // sending methods that insert from other threads.
            lock (taskLock) Tasks.Insert(0, x);
            Toast("收到剪贴板文字：" + t);
            TasksDirty();
        }

        /// <summary>
        /// 收数据块：接收句柄已关闭时丢弃本块并返回 false（续传时会再传）。
        /// </summary>
        private bool WriteIncoming(Xfer t, byte[] data)
        {
            // With no open handle the chunk is not counted, so Bytes keeps pointing just past the
            // last byte actually written.
            if (t.Recv == null)
            {
                Log("接收句柄已关闭，改为续传：" + t.Name);
                return false;
            }
            try
            {
                // The order is: write to disk, feed the running hash, then advance Bytes. If Write
                // throws, neither the hash nor the counter moves.
                t.Recv.Write(data, 0, data.Length);
                if (t.Hash != null)
                    t.Hash.TransformBlock(data, 0, data.Length, null, 0);
                t.Bytes += data.Length;
                // HashBytes records how many bytes the running hash covers; after every accepted
                // chunk it equals Bytes.
                t.HashBytes = t.Bytes;
                if (t.Size > 0)
                {
                    // Progress is a percentage clamped at 100, e.g. 3 MB of 10 MB gives 30. A Size
                    // of 0 skips this and avoids dividing by zero.
                    double p = t.Bytes * 100.0 / t.Size;
                    t.Progress = p > 100 ? 100 : p;
                }
                if (PauseHook != null)
                {
                    // The hook runs after every written chunk, and its exceptions are swallowed,
                    // so a hook failure cannot turn a stored chunk into a reported write failure.
                    try { PauseHook(t); } catch { }
                }
                return true;
            }
            catch (Exception e)
            {
                Log("写入失败：" + Short(e.Message));
                return false;
            }
        }

        /// <summary>
        /// Handles the sender's end message. It closes the partial file, finishes the hash, and
        /// compares both length and hash with the peer's "sha256". Whenever a current incoming task
        /// exists, it replies with a Result frame carrying fid, ok and the local hash, even after an
        /// exception.
        /// </summary>
        private void OnEnd(Link l, Dictionary<string, object> m)
        {
            Xfer x = l.CurrentIncoming;
            // Only the link's single current incoming task can be finished; with none, the message
            // is ignored and no reply is sent.
            if (x == null) return;
            string peerHash = Json.Str(m, "sha256");
            bool ok = false;
            string got = "";
            try
            {
                // The file is flushed and closed before File.Move, because a file still held open
                // by this stream cannot be moved.
                if (x.Recv != null) { x.Recv.Flush(); x.Recv.Close(); x.Recv = null; }
                // A null Hash throws here, and the catch marks the task as failed.
                x.Hash.TransformFinalBlock(new byte[0], 0, 0);
                got = Hex(x.Hash.Hash, 32);
                x.Hash = null;
                x.HashPrefixDone = false;
                // Both tests must pass. E.g. 9 MB received of 10 MB fails with the length message
                // whatever the hashes say; the hash comparison ignores letter case.
                ok = x.Bytes == x.Size && string.Equals(got, peerHash, StringComparison.OrdinalIgnoreCase);
                if (ok)
                {
                    // The partial file at LocalPath is moved to the path FinalPath gives, and its
                    // ".fid" sidecar is deleted; a failed delete is ignored.
                    string final = FinalPath(x.Name);
                    File.Move(x.LocalPath, final);
                    try { File.Delete(x.LocalPath + ".fid"); }
                    catch { }
                    x.LocalPath = final;
                    x.State = "done";
                    x.Progress = 100;
                    x.Time = DateTime.Now.ToString("HH:mm");
                    Toast("已接收 " + x.Name + " · SHA-256 一致");
                    Log("接收完成 " + x.Name + " · SHA-256 一致");
                }
                else
                {
                    x.State = "fail";
                    // The error text separates a short file (partial data kept for resuming) from
                    // a full-length file whose hash differs.
                    x.Err = x.Bytes != x.Size
                        ? "接收长度不一致（" + FmtSize(x.Bytes) + " / " + FmtSize(x.Size) + "），已保留断点，可续传"
                        : "SHA-256 校验不一致（断点数据可能损坏）";
                    Toast("校验失败：" + x.Name);
                    Log("接收校验失败 " + x.Name + " · 本地 " + x.Bytes + " / 应为 " + x.Size
                        + " · 本地 SHA " + got + " / 对方 " + peerHash);
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a failed move, leaves the task in "fail" with the
                // shortened message, and the reply tells the sender it failed.
                x.State = "fail";
                ok = false;
                x.Err = Short(e.Message);
            }
            // CurrentIncoming is cleared on every outcome.
            l.CurrentIncoming = null;
            var res = new Dictionary<string, object>();
            res["fid"] = x.Fid;
            res["ok"] = ok;
            res["sha256"] = got;
            SendJson(l, FrameType.Result, res);
            TasksDirty();
        }

        /// <summary>把文件加入该节点的发送队列；同一节点的多个文件经 Drain 逐个发送。</summary>
        public void SendFiles(string peerId, string[] paths)
        {
            // An unknown peer only produces a toast; nothing is queued.
            Peer peer = FindPeer(peerId);
            if (peer == null) { Toast("请先选择在线节点"); return; }
            ClearHangup(peerId);
            int queued = 0;
            for (int i = 0; i < paths.Length; i++)
            {
                try
                {
                    FileInfo fi = new FileInfo(paths[i]);
                    // Missing paths are skipped silently, and the catch below skips a file that
                    // throws, so one bad path does not stop the rest.
                    if (!fi.Exists) continue;
                    // The fid is built from peer id, path and length. An outgoing task (Dir 0)
                    // with the same fid is reused and moved to the top instead of being listed
                    // twice.
                    string fid = MakeFid(peer.Id, paths[i], fi.Length);
                    // 同名文件再次发送：续传已有任务而不是在任务列表里重复出现一份
                    Xfer x = null;
                    bool existing = false;
                    lock (taskLock)
                    {
                        for (int k = 0; k < Tasks.Count; k++)
                        {
                            if (Tasks[k].Dir == 0 && Tasks[k].Fid == fid)
                            {
                                x = Tasks[k];
                                existing = true;
                                break;
                            }
                        }
                    }
                    if (x == null)
                    {
                        x = new Xfer();
                    }
                    else
                    {
                        // 重新开始一轮发送：清掉上一次残留的暂停信号和续传标记
                        x.PauseBuf.Clear();
                        x.Paused = false;
                        x.PeerPaused = false;
                        x.Restored = false;
                        x.StartOffset = -1;
                        x.Rejected = false;
                        x.Cancelled = false;
                        x.Err = null;
                    }
                    x.Fid = fid;
                    x.Name = fi.Name;
                    x.Ext = ExtOf(fi.Name);
                    x.Size = fi.Length;
                    x.Peer = peer.Name;
                    x.PeerId = peer.Id;
                    x.Dir = 0;
                    x.State = "wait";
                    x.LocalPath = paths[i];
                    x.Time = DateTime.Now.ToString("HH:mm");
                    x.Progress = 0;
                    lock (taskLock)
                    {
                        // Removing and reinserting moves a reused task to the top of the list.
                        if (!existing) Tasks.Insert(0, x);
                        else { Tasks.Remove(x); Tasks.Insert(0, x); }
                    }
                    // 先经信令通告 offer，再加入发送队列
                    var pre = new Dictionary<string, object>();
                    pre["fid"] = x.Fid;
                    pre["name"] = x.Name;
                    pre["size"] = x.Size;
                    // The offer (fid, name, size) goes out through signalling before queuing;
                    // RunSendCore later sends the same offer again over the link.
                    PostSignal(peer.Id, "offer", pre);
                    MarkUrgent(peer.Id, UrgentSeconds);
                    PeerWants(peer.Id);
                    // Enqueue ignores a task already marked Queued, so sending a file that is
                    // still waiting does not queue it twice.
                    Enqueue(x);
                    queued++;
                }
                catch { continue; }
            }
            if (queued > 0)
            {
                TasksDirty();
                Toast(queued + " 个文件已加入队列 → " + peer.Name);
            }
        }

        /// <summary>剪贴板直推</summary>
        public void SendText(string peerId, string text)
        {
            Peer peer = FindPeer(peerId);
            if (peer == null) { Toast("请先选择在线节点"); return; }
            // The same 40-character shortening as for received text is used for the display name.
            string t = text.Replace("\r", " ").Replace("\n", " ").Trim();
            if (t.Length > 40) t = t.Substring(0, 40) + "…";
            Xfer x = new Xfer();
            x.Fid = Guid.NewGuid().ToString("N").Substring(0, 12);
            x.Name = t;
            x.Ext = "TXT";
            x.Size = Encoding.UTF8.GetByteCount(text);
            x.Peer = peer.Name;
            x.PeerId = peer.Id;
            x.Dir = 0;
            // Text starts in "run" with no offer step; a non-null TextPayload makes Drain route
            // the task to RunText, and LocalPath is empty because nothing is read from disk.
            x.State = "run";
            x.Time = DateTime.Now.ToString("HH:mm");
            x.LocalPath = "";
            x.TextPayload = text;
            lock (taskLock) Tasks.Insert(0, x);
            Enqueue(x);
            TasksDirty();
        }

        // 同节点发送队列：每个节点只有一个工作线程按顺序发送
        private void Enqueue(Xfer t)
        {
            Queue<Xfer> q;
            lock (sendLock)
            {
                // The check, the queue insert and the Queued flag all happen under sendLock, so
                // concurrent calls cannot add the same task twice.
                if (t.Queued) return;        // 已在队列里，重复点「发送」不再插一份
                if (!queues.TryGetValue(t.PeerId, out q))
                {
                    q = new Queue<Xfer>();
                    queues[t.PeerId] = q;
                }
                q.Enqueue(t);
                t.Queued = true;
                // Membership in draining means a Drain thread already owns this peer's queue; it
                // will pick the new task up, so no second thread is started.
                if (draining.Contains(t.PeerId)) return;    // 已有工作线程在跑这个队列
                draining.Add(t.PeerId);
            }
            // The thread starts outside the lock; as a background thread it does not keep the
            // process alive on exit.
            Thread th = new Thread(() => Drain(t.PeerId));
            th.IsBackground = true;
            th.Start();
        }

        private void Drain(string peerId)
        {
            while (true)
            {
                Xfer t = null;
                lock (sendLock)
                {
                    Queue<Xfer> q;
                    // The queue and the draining entry are removed under the same lock Enqueue
                    // uses. A task enqueued after this point starts a fresh thread, so no task is
                    // left without a worker.
                    if (!queues.TryGetValue(peerId, out q) || q.Count == 0)
                    {
                        queues.Remove(peerId);
                        draining.Remove(peerId);
                        break;
                    }
                    t = q.Dequeue();
                    // Queued is cleared on dequeue so Retry and TogglePause can queue the task
                    // again later.
                    t.Queued = false;
                }
                // Tasks cancelled, finished or failed while waiting in the queue are skipped.
                if (t.Cancelled || t.State == "done" || t.State == "fail") continue;
                try
                {
                    if (t.TextPayload != null) RunText(t); else RunSend(t);
                }
                catch (Exception e) { Fail(t, Short(e.Message)); }
            }
        }

        /// <summary>剪贴板直推：建好链路后把文本作为一帧发出。</summary>
        private void RunText(Xfer t)
        {
            string why;
            Link l = EnsureLink(t.PeerId, out why);
            if (l == null) { Fail(t, why); return; }
            // The whole text goes as one Text frame of UTF-8 bytes; the task is done as soon as
            // the frame is sent, with no acknowledgement.
            if (!SendFrame(l, FrameType.Text, Encoding.UTF8.GetBytes(t.TextPayload)))
            { Fail(t, "发送失败"); return; }
            t.State = "done";
            t.Bytes = t.Size;
            t.Progress = 100;
            TasksDirty();
        }

        private void RunSend(Xfer t)
        {
            // InFlight tells Retry and TogglePause that a send thread is active. AbortSend is
            // reset so an abort from an earlier round does not stop this one.
            t.InFlight = true;
            t.AbortSend = false;
            try { RunSendCore(t); }
            finally
            {
                t.InFlight = false;
                // 本轮收尾后若被要求重启，在这里重新开一轮
                if (t.NeedRestart && t.State != "done" && !t.Cancelled)
                {
                    t.NeedRestart = false;
                    Retry(t);
                }
            }
        }

        /// <summary>发送一个文件：建连 → offer → 等对方断点 → 逐块发 → 发 SHA-256 → 等对方校验结果。</summary>
        private void RunSendCore(Xfer t)
        {
            if (string.IsNullOrEmpty(t.LocalPath) || !File.Exists(t.LocalPath))
            {
                // Fail with notification, so the receiver is told to drop its side of the
                // transfer.
                Fail(t, "源文件已不存在，无法续传", true);
                return;
            }
            string why;
            Link l = EnsureLink(t.PeerId, out why);
            if (l == null) { Fail(t, why); return; }
            if (t.Fid.Length == 0) t.Fid = MakeFid(t.PeerId, t.LocalPath, t.Size);
            t.Rejected = false;
            t.Cancelled = false;
            var offer = new Dictionary<string, object>();
            offer["fid"] = t.Fid;
            offer["name"] = t.Name;
            offer["size"] = t.Size;
            if (!SendJson(l, FrameType.Meta, offer)) { Fail(t, "发送失败"); return; }
            // 等对方回断点（约 30 秒），期间定期重发 offer
            int checks = 0;
            // The receiver's reply sets StartOffset. The loop allows 300 checks of 100 ms (about
            // 30 s), resends the offer every 4 checks, and stops early if a resend fails.
            while (t.StartOffset < 0 && !t.Rejected && !t.Cancelled && checks < 300)
            {
                // If the link dies while waiting, the task is suspended for resuming rather than
                // failed.
                if (!l.Alive) { Suspend(t); return; }
                Thread.Sleep(100);
                checks++;
                if (checks % 4 == 0 && !SendJson(l, FrameType.Meta, offer)) break;
            }
            if (t.Rejected) { Fail(t, "对方拒绝接收", false); return; }
            if (t.StartOffset < 0)
            {
                // Suspend only fills Err when it is empty, so the message is set explicitly
                // afterwards.
                Suspend(t);
                t.Err = "对方未确认断点，点续传重试";
                TasksDirty();
                return;
            }
            long start = t.StartOffset;
            if (start > 0)
                Log("续传 " + t.Name + " 从 " + (start / 1048576) + "MB 继续（共 " + (t.Size / 1048576) + "MB）");

            FileStream fs;
            try
            {
                // FileShare.Read lets other processes read the file, but not write it, while it is
                // being sent.
                fs = new FileStream(t.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
            }
            catch (Exception e)
            {
                Fail(t, "无法读取文件：" + Short(e.Message)); return;
            }
            t.State = "run";
            t.Restored = false;
            t.Err = null;
            t.Speed = 0;
            t.Bytes = start;
            t.LastBytes = start;
            // Progress starts at the resume point, e.g. a start of 25 MB of 100 MB shows 25.
            t.Progress = t.Size > 0 ? start * 100.0 / t.Size : 0;
            TasksDirty();
            SHA256 h = SHA256.Create();
            bool ok = true;
            try
            {
                // The final hash must cover the whole file, so on resume the bytes before start
                // are hashed locally and are not sent again.
                if (start > 0) HashStreamPrefix(fs, start, h);
                // An explicit seek puts the read position at start, wherever prefix hashing left
                // it.
                fs.Seek(start, SeekOrigin.Begin);
                byte[] buf = new byte[64 * 1024];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    // Pausing, locally or by the peer, holds the chunk already read and polls
                    // every 100 ms until resumed, cancelled, rejected, aborted or disconnected.
                    while ((t.Paused || t.PeerPaused) && !t.Cancelled && !t.Rejected
                            && !t.AbortSend && l.Alive)
                        Thread.Sleep(100);
                    if (t.Cancelled || t.Rejected || t.AbortSend || !l.Alive)
                    { ok = false; break; }
                    // The chunk is copied into an array of exactly n bytes so the frame carries
                    // only the bytes read; it is hashed before sending.
                    byte[] chunk = new byte[n];
                    Buffer.BlockCopy(buf, 0, chunk, 0, n);
                    h.TransformBlock(chunk, 0, n, null, 0);
                    if (!SendFrame(l, FrameType.Data, chunk)) { ok = false; break; }
                    // Bytes advances only after SendFrame succeeds, so it never counts a chunk the
                    // link refused.
                    t.Bytes += n;
                    if (t.Size > 0) t.Progress = t.Bytes * 100.0 / t.Size;
                }
            }
            catch (Exception e) { ok = false; t.Err = Short(e.Message); }
            finally { try { fs.Close(); } catch { } }
            // Cancelled or rejected sends return without changing state; whoever set the flag owns
            // the outcome.
            if (t.Cancelled || t.Rejected) return;
            // A read error, send failure, abort or lost link leaves the task resumable instead of
            // failed.
            if (!ok || !l.Alive) { Suspend(t); return; }
            h.TransformFinalBlock(new byte[0], 0, 0);
            string hash = Hex(h.Hash, 32);
            var end = new Dictionary<string, object>();
            end["fid"] = t.Fid;
            end["sha256"] = hash;
            // The End frame carries the full-file hash; its send result is ignored. The
            // task stays in "run" with VerifyPending set until the receiver's result arrives.
            SendJson(l, FrameType.End, end);
            t.VerifyPending = true;
            t.VerifySince = DateTime.Now;
            t.Progress = 100;
            TasksDirty();
            Log("已发送 " + t.Name + " · 等待校验");
        }

        /// <summary>取得到对方的链路：已有且活跃就直接用；否则先直连，不通再反复 UDP 打洞。
        /// 都失败时在 err 里给出诊断文字。</summary>
        private Link EnsureLink(string peerId, out string err)
        {
            err = null;
            Link l = GetLink(peerId);
            if (l != null)
            {
                // A link that has received anything in the last 25 s is reused as is.
                if ((DateTime.Now - l.LastRx).TotalSeconds <= 25) return l;
                // 旧连接超过 25 秒无收包：丢弃后重建
                Log("旧链路无心跳，重建：" + l.PeerName);
                DropPeerRuntime(peerId, true);
            }
            Peer peer = FindPeer(peerId);
            if (peer == null)
            {
                // 对方暂时不在节点列表里：最多等 20 秒看它是否出现
                for (int w = 0; w < 100 && running; w++)
                {
                    Thread.Sleep(200);
                    peer = FindPeer(peerId);
                    if (peer != null) break;
                }
                if (peer == null)
                {
                    err = "对方不在线（房间列表里没有它）。等对方启动、左侧出现该用户后再续传";
                    return null;
                }
            }
            ProbeMapPort();

            MarkUrgent(peerId, UrgentSeconds);
            PeerWants(peerId);
            // 先把本机地址通告给对方
            PostSignal(peerId, "connect", AddrDict(peerId));
            // The local address is advertised before dialling, so the peer has it for the UDP
            // fallback as well.
            Link dialLink = Dial(peer, out err, 6000);  // 先直连
            if (dialLink == null)
            {
                // 直连不可用：改走 UDP 打洞
                if (UdpReady())
                {
                    Log("TCP 不可达，改走 UDP 打洞（" + peer.Name + "）"
                        + DescribeNats(peer));
                    // 最多反复尝试 240 秒
                    DateTime until = DateTime.Now.AddSeconds(240);
                    DateTime nextAdvert = DateTime.Now;
                    bool first = true;
                    while (DateTime.Now < until)
                    {
                        // TryUdpPunch returns no link, so each pass polls GetLink to see whether a
                        // link has been registered.
                        dialLink = GetLink(peerId);
                        if (dialLink != null) { err = null; ClearUrgent(peerId); return dialLink; }

                        // 每轮都要重查节点；查不到时保留上次的节点供下面的诊断使用
                        Peer now = FindPeer(peerId);
                        if (DateTime.Now >= nextAdvert)
                        {
                            MarkUrgent(peerId, 30);
                            // The first advertisement is sent as "connect", later ones as "addr",
                            // each at least 3 s apart; punches are tried every 400 ms.
                            PostSignal(peerId, first ? "connect" : "addr", AddrDict(peerId));
                            first = false;
                            nextAdvert = DateTime.Now.AddSeconds(3);
                        }

                        if (now != null)
                        {
                            peer = now;
                            TryUdpPunch(peer, peer.UdpIp, peer.UdpPort);
                        }
                        Thread.Sleep(400);
                    }
                    // 最后再等 5 秒看链路是否建立
                    Link finalLink = null;
                    // After the 240 s window there is a grace period of 50 × 100 ms = 5 s for a
                    // handshake still under way.
                    for (int k = 0; k < 50; k++)
                    {
                        finalLink = GetLink(peerId);
                        if (finalLink != null) break;
                        Thread.Sleep(100);
                    }
                    if (finalLink != null) { err = null; ClearUrgent(peerId); return finalLink; }
                }
                ClearUrgent(peerId);
                PunchState ps = PunchOf(peerId, false);

                // When Dial's own error mentions an ongoing connection, it is replaced with a
                // short "retrying" message; otherwise a diagnosis is built.
                if (err != null && err.IndexOf("正在连接") >= 0)
                    err = "正在连接 " + peer.Name + "，稍后自动重试";
                else
                {
                    err = "无法直连 " + peer.Name + "（"
                        + (err ?? "未知原因") + "）";
                    // The peer's UDP details count as stale when there is no port or when it was
                    // last seen more than 90 s ago.
                    if (peer.UdpPort <= 0 || (DateTime.Now - peer.UdpSeen).TotalSeconds > 90)
                        err += "；对方没有通告可用的 UDP 映射（对方程序未运行，或它的网络封了 UDP）";
                    else if (!UdpReady())
                        err += "；本机 UDP 映射探测失败（当前网络封了 UDP 出站）";
                    else
                    {
                        err += "；本机 UDP NAT " + NatName(MyNat)
                            + "，对端 " + NatName(peer.Nat);
                        if (peer.Proto < 2)
                            err += "，对端还是旧版程序（只有 1 个 UDP 端口配合，命中率很低），请让对方更新到同一版本";
                        else if (ps != null && Interlocked.Read(ref ps.PunchesSeen) == 0)
                            err += "，多轮端口扫描都没碰到对方的真实端口（随机对称型），可重试一次";
                        else
                            err += "，收到过对方的包但握手没完成，可重试一次";
                    }
                }
            }
            ClearUrgent(peerId);
            // After a successful Dial this is the direct link; after failed punching it is null,
            // and err holds the diagnosis.
            return dialLink;
        }

        /// <summary>接收方的最终校验结果</summary>
        private void OnResult(Link l, Dictionary<string, object> m)
        {
            string fid = Json.Str(m, "fid");
            bool ok = Json.Bool(m, "ok");
            Xfer x = FindSender(fid);
            // A result for an unknown fid is ignored.
            if (x == null) return;
            x.VerifyPending = false;
            if (ok)
            {
                x.State = "done";
                x.Progress = 100;
                x.Time = DateTime.Now.ToString("HH:mm");
                x.Err = null;
                Toast("已完成 " + x.Name + " · SHA-256 一致");
            }
            else
            {
                x.State = "fail";
                x.Err = Json.Str(m, "reason");
                // An empty reason is replaced with a generic receiver-failed text.
                if (x.Err.Length == 0) x.Err = "对方校验失败";
                Toast("校验失败：" + x.Name);
            }
            TasksDirty();
        }

        /// <summary>暂停/继续（发送与接收均可）：已完成或失败的任务不受影响，待续传的任务改为重试。</summary>
        public void TogglePause(Xfer t)
        {
            if (t == null) return;
            if (t.State == "fail" || t.State == "done") return;
            // A task waiting for resume is restarted rather than paused.
            if (t.State == "resume") { Retry(t); return; }
            // 链路已断：直接转为待续传
            if (GetLink(t.PeerId) == null)
            {
                Suspend(t);
                t.Err = "连接已断开，已保存断点，点续传继续";
                TasksDirty();
                Toast("连接已断开：" + t.Name + " · 点「续传」继续");
                return;
            }
            // Any pause on either side makes the toggle a resume that clears both flags. E.g.
            // paused only by the peer: Paused stays false, PeerPaused is cleared, and pause 0 is
            // sent.
            bool pause = !t.Paused && !t.PeerPaused;
            t.Paused = pause;
            t.PeerPaused = false;
            Link plink = GetLink(t.PeerId);
            if (plink != null)
            {
                var pm = new Dictionary<string, object>();
                pm["fid"] = t.Fid;
                pm["pause"] = pause ? 1 : 0;
                // The peer receives the new pause state as a Pause frame with pause 1 or 0.
                SendJson(plink, FrameType.Pause, pm);
            }
            if (pause)
            {
                t.State = "pause";
                Toast((t.Dir == 1 ? "已暂停接收：" : "已暂停：") + t.Name);
            }
            else
            {
                t.State = "run";
                if (t.Dir == 1)
                {
                    // 先写入暂停期间缓存的数据
                    List<byte[]> q;
                    // The buffered chunks are copied and cleared under the lock, then written
                    // outside it in arrival order; if the handle has closed, WriteIncoming drops
                    // them.
                    lock (t.PauseBuf) { q = new List<byte[]>(t.PauseBuf); t.PauseBuf.Clear(); }
                    for (int i = 0; i < q.Count; i++) WriteIncoming(t, q[i]);
                    Toast("已继续接收：" + t.Name);
                }
                else
                {
                    // 暂停期间可能已掉线
                    if (GetLink(t.PeerId) == null)
                    {
                        Suspend(t);
                        t.Err = "连接已断开，已保存断点，点续传继续";
                        TasksDirty();
                        Toast("连接已断开：" + t.Name + " · 点「续传」继续");
                        return;
                    }
                    // A sender still inside RunSendCore resumes by itself once the flags clear;
                    // only when no thread is running and no offset is known is the task queued
                    // again.
                    if (t.StartOffset < 0 && !t.InFlight) Enqueue(t);  // 没有在跑的发送线程时重新排队
                    Toast("已继续：" + t.Name);
                }
            }
            TasksDirty();
        }

        /// <summary>重试/续传</summary>
        public void Retry(Xfer t)
        {
            if (t == null) return;
            // Finished tasks are never restarted.
            if (t.State == "done") return;
            ClearHangup(t.PeerId);
            if (t.Dir == 1)
            {
                // 接收任务：向对方请求续传，不把这个接收任务本身排进发送队列
                if (t.Queued || t.InFlight) return;
                t.Err = "已请求对方续传，等待响应";
                t.Restored = false;
                TasksDirty();
                var rq = new Dictionary<string, object>();
                rq["fid"] = t.Fid;
                Link rl = GetLink(t.PeerId);
                bool sent = rl != null && SendJson(rl, FrameType.Resume, rq);
                // 没有链路或发送失败时改走信令
                if (!sent) PostSignal(t.PeerId, "resume", rq);
                MarkUrgent(t.PeerId, UrgentSeconds);
                PeerWants(t.PeerId);
                Toast("已请求对方续传：" + t.Name);
                Log("请求对方续传：" + t.Name);
                return;
            }
            // 源文件可能已被删除；这种情况下不能再声称"继续"
            if (string.IsNullOrEmpty(t.LocalPath) || !File.Exists(t.LocalPath))
            {
                // A missing source fails without notifying the peer and is not queued.
                Fail(t, "源文件已不存在：" + (string.IsNullOrEmpty(t.LocalPath) ? t.Name : t.LocalPath), false);
                Toast("源文件已不存在，无法续传：" + t.Name);
                return;
            }
            // A task already queued or sending is left to that round.
            if (t.Queued || t.InFlight) return;
            t.State = "wait";
            t.Err = null;
            if (t.Size > 0) t.Progress = t.Bytes * 100.0 / t.Size;
            // Bytes is kept so progress shows the last position, and StartOffset -1 makes the next
            // round ask for the receiver's real offset.
            t.StartOffset = -1;
            t.Rejected = false;
            t.Cancelled = false;
            t.Paused = false;
            t.PeerPaused = false;
            t.Restored = false;
            t.VerifyPending = false;
            t.AbortSend = false;
            t.NeedRestart = false;
            lock (t.PauseBuf) t.PauseBuf.Clear();
            TasksDirty();
            Enqueue(t);
        }

        /// <summary>取消传输：通知对端并关闭接收句柄；接收方的半截文件一并删除。</summary>
        public void CancelTransfer(Xfer t)
        {
            if (t == null) return;
            // Only active tasks notify the peer: a Cancel frame over the link, or a "cancel" signal
            // without one. A task with no fid notifies nobody.
            bool cancelled = t.State == "run" || t.State == "pause" || t.State == "wait"
                             || t.State == "resume";
            if (cancelled)
            {
                Link l = GetLink(t.PeerId);
                if (l != null && t.Fid != null && t.Fid.Length > 0)
                {
                    var m = new Dictionary<string, object>();
                    m["fid"] = t.Fid;
                    SendJson(l, FrameType.Cancel, m);
                }
                else if (t.Fid != null && t.Fid.Length > 0)
                {
                    PostSignal(t.PeerId, "cancel", FidDict(t.Fid));
                }
            }
            // The local flags are set in every state, so a sending loop or a queued Drain entry
            // stops at its next check.
            t.Cancelled = true;
            t.Paused = false;
            t.PeerPaused = false;
            t.Speed = 0;
            if (t.Recv != null)
            {
                try { t.Recv.Close(); } catch { }
                t.Recv = null;
            }
            lock (t.PauseBuf) t.PauseBuf.Clear();
            Link cl = GetLink(t.PeerId);
            // Detaching the task from the link stops a later end message from finishing it.
            if (cl != null && cl.CurrentIncoming == t) cl.CurrentIncoming = null;
            // 接收方取消：顺手清掉半截文件，避免下次被当成可续传的断点
            if (cancelled && t.Dir == 1)
            {
                try { if (File.Exists(t.LocalPath)) File.Delete(t.LocalPath); } catch { }
                try { if (File.Exists(t.LocalPath + ".fid")) File.Delete(t.LocalPath + ".fid"); } catch { }
            }
            // Tasks already done or failed keep their state and error.
            if (cancelled)
            {
                t.State = "fail";
                t.Err = "已取消";
                TasksDirty();
                Log("已取消：" + t.Name);
            }
        }

        /// <summary>
        /// Builds the payload for cancel messages, which hold only the fid.
        /// </summary>
        private static Dictionary<string, object> FidDict(string fid)
        {
            var d = new Dictionary<string, object>();
            d["fid"] = fid;
            return d;
        }

        /// <summary>取消并从任务列表移除</summary>
        public void RemoveTask(Xfer t)
        {
            if (t == null) return;
            // Cancelling first notifies the peer and closes any receive handle before the task
            // leaves the list.
            CancelTransfer(t);
            lock (taskLock) Tasks.Remove(t);
            TasksDirty();
        }

        /// <summary>
        /// Defaults to notifying the peer.
        /// </summary>
        private void Fail(Xfer t, string why) { Fail(t, why, true); }

        /// <summary>
        /// 传输失败：notify 为真时通知对端放弃这次传输。
        /// </summary>
        private void Fail(Xfer t, string why, bool notify)
        {
            if (t == null) return;
            // A cancelled task has already told the peer, so no second notice is sent. Otherwise
            // a Cancel frame goes over the link, or a "cancel" signal goes out when a peer id exists.
            if (notify && !t.Cancelled && t.Fid != null && t.Fid.Length > 0)
            {
                Link cl = GetLink(t.PeerId);
                if (cl != null)
                {
                    SendJson(cl, FrameType.Cancel, FidDict(t.Fid));
                }
                else if (t.PeerId != null && t.PeerId.Length > 0)
                {
                    PostSignal(t.PeerId, "cancel", FidDict(t.Fid));
                }
            }
            t.State = "fail";
            t.Err = why;
            t.Speed = 0;
            // Clearing VerifyPending ends any wait for the receiver's hash result.
            t.VerifyPending = false;
            TasksDirty();
            Toast("失败：" + t.Name + " · " + why);
            Log("失败 " + t.Name + "：" + why);
        }

        /// <summary>链路中途断开：把进度存下来留待续传</summary>
        private void Suspend(Xfer t)
        {
            // Finished and rejected tasks are never turned back into resumable ones.
            if (t == null || t.State == "done" || t.Rejected) return;
            t.State = "resume";
            t.Restored = true;
            // The next round must ask the receiver for its real offset, because chunks sent just
            // before the break may not have been written.
            t.StartOffset = -1;             // 强制重新向对方询问断点
            // An existing error message is kept; the generic text is used only when none is set.
            if (string.IsNullOrEmpty(t.Err)) t.Err = "连接中断，可重试续传";
            t.Speed = 0;
            TasksDirty();
        }
    }
}
