/*
 * Plain data shared across the program: enumerations for NAT kind and link role, Peer for a remote
 * endpoint's addresses, ports and link state, Xfer for one transfer's progress, pause,
 * verification and receive state, and the byte codes of protocol frames. None of these types has
 * methods, so all their rules are kept by the code that fills them.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FileLinkUI
{
    internal enum NatKind { EIM, SYM, UNK }

    internal enum LinkRole { Light, Scanner, Opener, Predict }

    internal class Peer
    {
        /// <summary>
        /// Id defaults to an empty string, so it can be compared without a null check, while Name
        /// starts as null.
        /// </summary>
        public string Id = "", Name;
        public bool Online;
        public string Path;                                      // 最近一次成功通讯的数据通道链路 lan/pub/v6/udp
        public string Lan = "", Pub = "";                        // 两条地址依据互相独立：LAN(ip@port)=LanHello；Pub(ip@port)=服务器映射，绝非 UDP 证据
        public int Ping;                                         // 最近一次 Pong RTT（ms），0 = 未测得/无序号
        public int Port, PubPort, UdpPort, Udp6Port;
        public string UdpIp = "";                                // 最近接收 Punch/HolePunch 的来源 IP；磁盘无此字段，重载后等待新证据
        public DateTime UdpSeen = DateTime.MinValue;
        /// <summary>
        /// Starts as an empty array rather than null, so it can be enumerated without a check.
        /// </summary>
        public int[] UdpPorts = new int[0];
        public int LastPortCount = -1, Proto;
        public List<string> V6 = new List<string>();
        /// <summary>
        /// Colours are ARGB hex strings with an opaque alpha (FF).
        /// </summary>
        public string Tint = "#FF14261F", Fg = "#FF22E3A6", Ring = "#FF2E5A48";
        public string Nat = "", Fp = "";
        public string Session = "";                              // UDP 会话标识（每次启动生成）
    }

    internal class Xfer
    {
        /// <summary>
        /// Fid and PeerId default to empty strings, while the other strings start as null.
        /// </summary>
        public string Fid = "", Name, Ext, Peer, PeerId = "", TextPayload;
        public long Size, Ts, Bytes, LastBytes;
        public int Dir;
        public string State, Time;
        public double Progress, Speed;
        public bool Rejected, Cancelled, Paused, PeerPaused;
        public readonly List<byte[]> PauseBuf = new List<byte[]>();       // 暂停窗口内收到的 DATA 明文缓存（IO 线程写，UI 线程回放）
        public bool VerifyPending;
        public DateTime VerifySince;                             // 发送完 END 等待接收方 RESULT 的起点（超时兜底）
        public bool InFlight;                                    // 发送任务正在执行（IO 线程持有，防针对控制帧跳过重派）
        public bool Queued;                                      // 挂起等 UDP 复核，不占传输序号（BUSY 仅给在途加）
        public volatile bool AbortSend;                          // 跨线程中断：UI 暂停/取消/重协商 置位，IO 发送循环 volatile 轮询退出
        public bool NeedRestart;                                 // 链路切换：下一次 START 带 offset=0
        public bool Restored;                                    // 从 transfers.json 还原的外发（未建连），未就绪时允许暂停/取消；被拒断点续传也置真（续传前由用户点"继续发送"发起 START，不自动起发）
        public bool ViaSignal, Accepted, StartSent;
        public string LocalPath = "";                            // 发送文件全路径（断点续传：拒绝时据此保留源文件）
        public long StartOffset = -1;                            // 接收续传的窗口起点（START 中声明）；-1 = 未含续传声明 = 0
        public string Err;
        /// <summary>
        /// Recv and Hash belong to the receive side. HashPrefixDone and HashBytes track how much of
        /// the file has been fed into the hash.
        /// </summary>
        public System.IO.FileStream Recv;
        public System.Security.Cryptography.SHA256 Hash;
        public bool HashPrefixDone;
        public long HashBytes;
    }

    // 协议帧类型（首字节 1..13 为类型）
    internal static class FrameType
    {
        /// <summary>
        /// Values are one byte each and run consecutively from Hello to Resume.
        /// </summary>
        public const byte Hello = 0x01, Meta = 0x02, Start = 0x03, Data = 0x04, End = 0x05,
            Result = 0x06, Bye = 0x07, Text = 0x08, Pause = 0x09, Cancel = 0x0A, Ping = 0x0B, Pong = 0x0C, Resume = 0x0D;
    }
}
