/*
 * Extracts one executable from an archive for the updater. ExtractSingle reads the whole file into
 * memory, scans backwards for the end record, and walks the central directory until a name
 * matches. It then follows the local header to the data and writes it out either as stored bytes
 * or inflated. The output is checked against the uncompressed size and CRC-32 from the central
 * directory, and a mismatch throws while leaving the written file in place for the caller to
 * delete.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FileLinkUI
{
    // 极简 zip 只读解析：定位 EOCD → 遍历中央目录 → 取出单个条目（stored 直写 / deflate 解压）；拒绝 ZIP64 / 加密 / 多磁盘。
    internal static class Zip
    {
        /// <summary>
        /// Little-endian signatures of the end-of-central-directory record, a central directory
        /// header and a local file header.
        /// </summary>
        const uint EOCD = 0x06054B50;
        const uint CEN  = 0x02014B50;
        const uint LOC  = 0x04034B50;

        public static void ExtractSingle(string zipPath, string entryName, string outPath)
        {
            byte[] b = File.ReadAllBytes(zipPath);
            if (b.Length < 22) throw new Exception("zip 太小");
            int start = Math.Max(0, b.Length - 65557);            // 22 + max comment 65535
            int eocd = -1;
            // Scans backwards so that the last signature match wins. The scan starts 22 bytes from
            // the end because that is the fixed size of the record.
            for (int i = b.Length - 22; i >= start; i--)
                if (U32(b, i) == EOCD) { eocd = i; break; }
            if (eocd < 0) throw new Exception("zip 缺 EOCD");
            // The total entry count, read from offset 10 of the end record.
            int count = U16(b, eocd + 10);
            long cenOff = U32(b, eocd + 16);                      // 0xFFFFFFFF = ZIP64，长期只认传统
            // 46 is the fixed size of a central directory header, so the first header must fit
            // entirely inside the file.
            if (cenOff < 0 || cenOff > b.Length - 46) throw new Exception("zip 中央目录偏移非法");
            int p = (int)cenOff;
            bool found = false;
            int method = 0, locOff = 0;
            uint wantCrc = 0, wantSize = 0, wantRaw = 0;
            for (int i = 0; i < count; i++)
            {
                if (p + 46 > b.Length || U32(b, p) != CEN) throw new Exception("zip 中央目录损坏");
                int nameLen = U16(b, p + 28), extraLen = U16(b, p + 30), cmtLen = U16(b, p + 32);
                int np = p + 46;
                if (np + nameLen + extraLen + cmtLen > b.Length) throw new Exception("zip 条目头损坏");
                string name = Encoding.UTF8.GetString(b, np, nameLen);
                // Backslashes in stored names become forward slashes, and the comparison is exact
                // and case-sensitive.
                if (name.Replace('\\', '/') == entryName)
                {
                    // Standard central header offsets: method at 10, CRC at 16, compressed size at
                    // 20, uncompressed size at 24, and local header offset at 42.
                    method = U16(b, p + 10);
                    wantCrc = U32(b, p + 16);
                    wantSize = U32(b, p + 24);
                    wantRaw = U32(b, p + 20);
                    locOff = (int)U32(b, p + 42);
                    found = true;
                    break;
                }
                p = np + nameLen + extraLen + cmtLen;
            }
            if (!found) throw new Exception("zip 里没有 " + entryName);
            if (method != 0 && method != 8) throw new Exception("zip 压缩方式不支持：" + method);
            if (locOff < 0 || locOff + 30 > b.Length || U32(b, locOff) != LOC) throw new Exception("zip 本地头损坏");
            // The data offset uses the local header's own name and extra lengths, which can differ
            // from those in the central directory.
            int locNameLen = U16(b, locOff + 26), locExtraLen = U16(b, locOff + 28);
            int dataStart = locOff + 30 + locNameLen + locExtraLen;
            // The long cast keeps the end-of-data sum from overflowing int.
            if (dataStart < 0 || dataStart + (long)wantRaw > b.Length) throw new Exception("zip 数据区越界");
            // The declared uncompressed size is capped at 64 MiB before anything is written.
            if (wantSize > 64 * 1024 * 1024) throw new Exception("zip 解压目标过大");
            using (FileStream fs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                // Method 0 copies the stored bytes directly; method 8 inflates raw deflate data.
                if (method == 0)
                    fs.Write(b, dataStart, (int)wantRaw);
                else
                    using (MemoryStream ms = new MemoryStream(b, dataStart, (int)wantRaw, false))
                    using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
                    {
                        byte[] buf = new byte[65536];
                        int n;
                        while ((n = ds.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, n);
                    }
                fs.Flush();
            }
            long outLen = new FileInfo(outPath).Length;
            if (outLen != wantSize) throw new Exception("zip 解压大小不符：期望 " + wantSize + "，实际 " + outLen);
            // Reads the whole output back to compute the CRC, so the check covers the bytes that
            // actually reached disk.
            uint crc = Crc32(File.ReadAllBytes(outPath));
            if (crc != wantCrc) throw new Exception("zip 解压 CRC 不符");
        }

        static ushort U16(byte[] b, int i) { return (ushort)(b[i] | (b[i + 1] << 8)); }
        static uint U32(byte[] b, int i) { return (uint)(b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24)); }

        /// <summary>
        /// Bitwise reflected CRC-32 with polynomial 0xEDB88320, an initial value of all ones and a
        /// final inversion, the variant zip uses. For example, the ASCII bytes 123456789 give
        /// 0xCBF43926.
        /// </summary>
        static uint Crc32(byte[] b)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < b.Length; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : (crc >> 1);
            }
            return ~crc;
        }
    }
}
