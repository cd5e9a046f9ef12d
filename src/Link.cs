/*
 * Holds the data for a peer connection as public fields with no behaviour; Frame pairs a one-byte
 * type with a byte body.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Windows;

namespace FileLinkUI {
    internal class Frame { public byte Type; public byte[] Body; }
    internal class Link {
        public string PeerId, PeerName, PeerSession = "";
        public TcpClient Tcp; public Stream Stream; public byte[] EncKey, MacKey;
        public readonly object SendLock = new object();
        /// <summary>
        /// Alive and Encrypted are volatile so a write from one thread, such as the reader, is seen
        /// by other threads without a lock.
        /// </summary>
        public bool Outbound; public volatile bool Alive, Encrypted;
        public DateTime LastRx = DateTime.Now, Since = DateTime.Now;
        public long BytesOut, RxBytes;
        public int Rtt; public Thread Reader; public Xfer CurrentIncoming;
    }
}
