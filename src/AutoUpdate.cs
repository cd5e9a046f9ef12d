/*
 * Checks a remote version.json for a newer build, downloads it into filelink.exe.new, and on exit
 * writes and starts a script that swaps that file in for the running executable. Check parses the
 * manifest fetched by Get and returns an Info only when its version compares higher than
 * MyVersion. Download takes that Info, prefers the zip route when a zip hash is published, and
 * falls back to the bare exe. Both routes write to temporary files and move onto filelink.exe.new
 * only after size and hash checks, which lets Staged treat that file as a finished download.
 * ApplyOnExit acts only when Staged is true, and runs at most once per process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Globalization;
namespace FileLinkUI
{
    internal static class AutoUpdate
    {
        /// <summary>
        /// Compared against the server version in Check and sent in every request's User-Agent.
        /// </summary>
        public const string MyVersion = "1.0.22";
        /// <summary>
        /// Initialised once with the type, so edits to filelink.cfg take effect only after a
        /// restart.
        /// </summary>
        private static readonly string BaseUrl = ReadBase();
        private const string DefaultBase = "https://updates.example/filelink/";
        /// <summary>
        /// BaseUrl always ends with a slash, either through ReadBase or DefaultBase, so plain
        /// concatenation yields the file path.
        /// </summary>
        private static string VersionUrl { get { return BaseUrl + "version.json"; } }
        private static string ExeUrl { get { return BaseUrl + "Filelink.exe"; } }
        private static string ZipUrl { get { return BaseUrl + "filelink.zip"; } }
        /// <summary>
        /// Public and writable, so callers can override the cfg value at runtime.
        /// </summary>
        public static bool Enabled = ReadEnabled();

        /// <summary>
        /// An absent or empty updatebase value selects DefaultBase. Any other value is trimmed and
        /// gets a trailing slash, so 'host/path' becomes 'host/path/'.
        /// </summary>
        private static string ReadBase()
        {
            string v = ReadCfgValue("updatebase");
            if (string.IsNullOrEmpty(v)) return DefaultBase;
            v = v.Trim();
            if (!v.EndsWith("/")) v += "/";
            return v;
        }

        /// <summary>
        /// Returns the trimmed text after 'key=' from the first line whose start matches key
        /// case-insensitively. The character right after the key must be '=', so 'updatebasex=1'
        /// and 'updatebase = x' do not match, and 'updatebase=' yields an empty string. A missing
        /// file or any read error returns null.
        /// </summary>
        private static string ReadCfgValue(string key)
        {
            try
            {
                string p = Path.Combine(Dir, "filelink.cfg");
                if (!File.Exists(p)) return null;
                foreach (string raw in File.ReadAllLines(p))
                {
                    // Strips a UTF-8 byte-order mark that a text editor may leave on the first
                    // line.
                    string line = raw.TrimStart('\uFEFF').Trim();
                    // The length test runs first so that indexing line[key.Length] cannot go out
                    // of range on a line that is just the key.
                    if (line.Length > key.Length && line[key.Length] == '=' &&
                        line.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(key.Length + 1).Trim();
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Only the values 0, off, false or no, in any letter case, disable updates. A missing
        /// file, a missing key, any other value or a read error leaves updates on. The key is
        /// matched exactly and case-sensitively at the very start of the line, and only the first
        /// autoupdate= line counts.
        /// </summary>
        public static bool ReadEnabled()
        {
            try
            {
                string p = Path.Combine(Dir, "filelink.cfg");
                if (!File.Exists(p)) return true;
                foreach (string raw in File.ReadAllLines(p))
                {
                    string line = raw.TrimStart('\uFEFF');
                    if (line.StartsWith("autoupdate="))
                    {
                        // 11 is the length of 'autoupdate='.
                        string v = line.Substring(11).Trim().ToLowerInvariant();
                        return !(v == "0" || v == "off" || v == "false" || v == "no");
                    }
                }
            }
            catch (Exception) { }
            return true;
        }

        private static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        /// <summary>
        /// Staging target. The download routes move a checked file here, and the generated script
        /// renames it over the running exe by this same literal name.
        /// </summary>
        private static string NewExe { get { return Path.Combine(Dir, "filelink.exe.new"); } }
        private static string BatPath { get { return Path.Combine(Dir, Platform.Current.UpdateScriptName); } }
        private static string LogPath { get { return Path.Combine(Dir, "log", "autoupdate.log"); } }

        /// <summary>
        /// Appends one line stamped with the time of day, written as UTF-8 without a byte-order
        /// mark, and creates the log folder when needed. Every failure is swallowed, so logging
        /// cannot interrupt an update step.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                string d = Path.GetDirectoryName(LogPath);
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                File.AppendAllText(LogPath, DateTime.Now.ToString("HH:mm:ss") + "  " + msg + Environment.NewLine,
                    new UTF8Encoding(false));
            } catch (Exception) { }
        }

        public static void EnsureTls()
        {
            // ORs TLS 1.1 and 1.2 into the process-wide setting rather than replacing it, so
            // protocols already enabled stay on.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch (Exception) { }
        }

        /// <summary>
        /// Reads the whole body into memory and decodes it as UTF-8. Network and HTTP errors
        /// propagate as exceptions, which Check catches.
        /// </summary>
        private static string Get(string url, int timeoutMs)
        {
            EnsureTls();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Method = "GET";
            req.KeepAlive = false;
            req.UserAgent = "filelink/" + MyVersion;
            req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            using (WebResponse resp = req.GetResponse())
            {
                long cl = resp.ContentLength;
                // Checks the length the server announces against 4 MiB (4194304 bytes). A response
                // without a length header reports -1 and passes this test.
                if (cl > 4194304L) throw new Exception("响应过大");
                using (Stream st = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buf = new byte[8192]; int n;
                    while ((n = st.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Manifest contents. A string field stays null and a size stays 0 when the manifest omits
        /// it, and the download code treats null or 0 as 'skip this check'.
        /// </summary>
        public class Info
        {
            public string Version;
            public string Sha256;
            public long Size;
            public string Note;
            public string ZipSha256;
            public long ZipSize;
            public string ZipName;
        }

        /// <summary>
        /// Returns null in every case except a newer version: parse failure, missing version, an
        /// equal or older version, or any exception. Each of these cases is logged. Hashes are
        /// lower-cased, and sizes are parsed with the invariant culture, so a size that is not an
        /// integer stays 0 and turns its size check off.
        /// </summary>
        public static Info Check()
        {
            try
            {
                string json = Get(VersionUrl, 8000).TrimStart('\uFEFF').Trim();
                object root = Json.Parse(json);
                var d = root as Dictionary<string, object>;
                if (d == null) { Log("version.json 解析失败"); return null; }
                Info info = new Info();
                object val;
                if (!d.TryGetValue("version", out val) || val == null) { Log("version.json 缺 version"); return null; }
                info.Version = val.ToString().Trim();
                if (d.TryGetValue("sha256", out val) && val != null) info.Sha256 = val.ToString().Trim().ToLowerInvariant();
                long sz;
                if (d.TryGetValue("size", out val) && val != null && long.TryParse(val.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out sz)) info.Size = sz;
                if (d.TryGetValue("note", out val) && val != null) info.Note = val.ToString();
                if (d.TryGetValue("zip_sha256", out val) && val != null) info.ZipSha256 = val.ToString().Trim().ToLowerInvariant();
                long zsz;
                if (d.TryGetValue("zip_size", out val) && val != null && long.TryParse(val.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out zsz)) info.ZipSize = zsz;
                if (d.TryGetValue("zip_name", out val) && val != null) info.ZipName = val.ToString().Trim();
                // Example: server '1.0.3' against MyVersion '1.0.22' compares 3 with 22 in the
                // last part and gives -1, so no update is offered.
                if (Compare(info.Version, MyVersion) <= 0) { Log("已是最新 " + MyVersion + "（服务器 " + info.Version + "）"); return null; }
                Log("发现新版本 " + info.Version + "（当前 " + MyVersion + "）");
                return info;
            }
            catch (Exception e) { Log("检查更新失败（忽略）：" + e.Message); return null; }
        }

        /// <summary>下载新版到 filelink.exe.new。仅认优先 zip（内含 exe，解压校验后落地），降级裸 exe。
        /// 任一路失败抛出并清理半截文件，绝不生成残缺的 filelink.exe.new。成功返回 true。</summary>
        public static bool Download(Info info)
        {
            return Download(info, null, null);
        }

        /// <summary>
        /// progress receives the bytes received so far and the expected total, and cancelled is
        /// polled once per chunk. Both may be null. The zip route is taken only when ZipSha256 is
        /// set.
        /// </summary>
        public static bool Download(Info info, Action<long, long> progress, Func<bool> cancelled)
        {
            if (info == null) return false;
            bool ok = false;
            if (!string.IsNullOrEmpty(info.ZipSha256))
            {
                ok = DownloadZip(info, progress, cancelled);
                // 用户取消为终态，不降级；降级到裸 exe 仅在 zip 真的出问题（回源/损坏/解压失败）
                if (!ok && (cancelled == null || !cancelled())) { Log("zip 更新失败，降级下载裸 exe"); ok = DownloadExe(info, progress, cancelled); }
            }
            else ok = DownloadExe(info, progress, cancelled);
            return ok;
        }

        /// <summary>
        /// Streams filelink.zip into filelink.zip.part. The archive must be at least 1024 bytes,
        /// must equal ZipSize when one is given, and must match ZipSha256. One entry is then
        /// extracted to filelink.exe.new.tmp and checked against Size and Sha256, and only then
        /// moved onto NewExe. Any exception, cancellation included, is logged and returns false,
        /// and finally deletes both temporary files on every outcome.
        /// </summary>
        private static bool DownloadZip(Info info, Action<long, long> progress, Func<bool> cancelled)
        {
            string zipPath = Path.Combine(Dir, "filelink.zip.part");
            string newTmp = NewExe + ".tmp";
            try
            {
                EnsureTls();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ZipUrl);
                req.Timeout = 20000; req.ReadWriteTimeout = 20000; req.Method = "GET";
                req.KeepAlive = false; req.UserAgent = "filelink/" + MyVersion;
                req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                long downloaded = 0;
                using (WebResponse resp = req.GetResponse())
                using (Stream st = resp.GetResponseStream())
                {
                    long contentLen = resp.ContentLength;
                    // Falls back to the manifest size for progress when the server sends no
                    // length. When both are missing, progress receives a total of 0 or less.
                    if (contentLen <= 0 && info.ZipSize > 0) contentLen = info.ZipSize;
                    if (File.Exists(zipPath)) File.Delete(zipPath);
                    using (FileStream fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        byte[] buf = new byte[65536]; int n;
                        while ((n = st.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Checked after each read and before the write, so the chunk that was
                            // read is dropped, and finally removes the partial file.
                            if (cancelled != null && cancelled()) throw new Exception("已取消");
                            downloaded += n;
                            // The 100 MiB (104857600 bytes) cap counts bytes actually received, so
                            // it holds whatever length the server announced.
                            if (downloaded > 100L * 1024 * 1024) throw new Exception("下载文件异常过大");
                            fs.Write(buf, 0, n);
                            if (progress != null) progress(downloaded, contentLen);
                        }
                        fs.Flush();
                    }
                }
                long zlen = new FileInfo(zipPath).Length;
                if (zlen < 1024) throw new Exception("zip 过小：" + zlen);
                if (info.ZipSize > 0 && zlen != info.ZipSize) throw new Exception("zip 大小不符：期望 " + info.ZipSize + "，实际 " + zlen);
                // Always true on the path through Download, which only picks this route when
                // ZipSha256 is present.
                if (!string.IsNullOrEmpty(info.ZipSha256))
                {
                    string zh = SelfTest.Sha256File(zipPath);
                    if (!string.Equals(zh, info.ZipSha256, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("zip SHA-256 不符：期望 " + info.ZipSha256 + "，实际 " + zh);
                }
                // Defaults to Filelink.exe. The name only selects the entry inside the archive;
                // the output always goes to newTmp. Names containing a slash or backslash, or not
                // ending in .exe, are refused before extraction.
                string name = string.IsNullOrEmpty(info.ZipName) ? "Filelink.exe" : info.ZipName;
                if (name.IndexOfAny(new char[] { '\\', '/' }) >= 0 || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("zip 内文件名非法：" + name);
                if (File.Exists(newTmp)) File.Delete(newTmp);
                Zip.ExtractSingle(zipPath, name, newTmp);
                long nlen = new FileInfo(newTmp).Length;
                // 32768 bytes is the same minimum that DownloadExe and Staged apply.
                if (nlen < 32768) throw new Exception("解压出的 exe 过小：" + nlen);
                if (info.Size > 0 && nlen != info.Size) throw new Exception("解压出的 exe 大小不符：期望 " + info.Size + "，实际 " + nlen);
                if (!string.IsNullOrEmpty(info.Sha256))
                {
                    string nh = SelfTest.Sha256File(newTmp);
                    if (!string.Equals(nh, info.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("exe SHA-256 不符：期望 " + info.Sha256 + "，实际 " + nh);
                }
                // The existing target is deleted first because File.Move throws when the
                // destination already exists.
                if (File.Exists(NewExe)) File.Delete(NewExe);
                File.Move(newTmp, NewExe);
                Log("新版 zip 已下载、解压并校验通过：" + zlen + " 字节 → exe " + nlen + " 字节");
                return true;
            }
            catch (Exception e)
            {
                Log("下载 zip 失败（忽略）：" + e.Message);
                return false;
            }
            finally
            {
                try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch (Exception) { }
                try { if (File.Exists(newTmp)) File.Delete(newTmp); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Follows the same streaming, cap and cancellation rules as DownloadZip, but downloads
        /// filelink.exe.new.part and checks it directly. The file must be at least 32768 bytes,
        /// must equal Size when one is given, and must match Sha256 when one is given. The part
        /// file is deleted only in the catch, because on success it has already been moved away.
        /// </summary>
        private static bool DownloadExe(Info info, Action<long, long> progress, Func<bool> cancelled)
        {
            if (info == null) return false;
            string part = NewExe + ".part";
            try
            {
                EnsureTls();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ExeUrl);
                req.Timeout = 20000; req.ReadWriteTimeout = 20000; req.Method = "GET";
                req.KeepAlive = false; req.UserAgent = "filelink/" + MyVersion;
                req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                long downloaded = 0;
                using (WebResponse resp = req.GetResponse())
                using (Stream st = resp.GetResponseStream())
                {
                    long contentLen = resp.ContentLength;
                    if (contentLen <= 0 && info.Size > 0) contentLen = info.Size;
                    if (File.Exists(part)) File.Delete(part);
                    using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        byte[] buf = new byte[65536];
                        int n;
                        while ((n = st.Read(buf, 0, buf.Length)) > 0)
                        {
                            if (cancelled != null && cancelled()) throw new Exception("已取消");
                            downloaded += n;
                            if (downloaded > 100L * 1024 * 1024) throw new Exception("下载文件异常过大");
                            fs.Write(buf, 0, n);
                            if (progress != null) progress(downloaded, contentLen);
                        }
                        fs.Flush();
                    }
                }
                long len = new FileInfo(part).Length;
                if (len < 32768) throw new Exception("下载文件过小：" + len);
                if (info.Size > 0 && len != info.Size) throw new Exception("大小不符：期望 " + info.Size + "，实际 " + len);
                if (!string.IsNullOrEmpty(info.Sha256))
                {
                    string h = SelfTest.Sha256File(part);
                    if (!string.Equals(h, info.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("SHA-256 不符：期望 " + info.Sha256 + "，实际 " + h);
                }
                if (File.Exists(NewExe)) File.Delete(NewExe);
                File.Move(part, NewExe);
                Log("新版已下载并校验通过：" + len + " 字节 → filelink.exe.new");
                return true;
            }
            catch (Exception e)
            {
                Log("下载新版失败（忽略）：" + e.Message);
                try { if (File.Exists(part)) File.Delete(part); } catch (Exception) { }
                return false;
            }
        }

        public static bool Staged
        {
            get
            {
                // True only when NewExe exists and is larger than 32768 bytes. Any IO error reads
                // as false.
                try { return File.Exists(NewExe) && new FileInfo(NewExe).Length > 32768; }
                catch (Exception) { return false; }
            }
        }
        /// <summary>
        /// Set before the script is written, so a failed attempt is not retried in the same
        /// process.
        /// </summary>
        private static bool applied;

        /// <summary>
        /// With launch false, the script is written but not started.
        /// </summary>
        public static void ApplyOnExit(bool launch = true)
        {
            // 多处退出入口（托盘/菜单/自定义关按钮/仍被关）可能都会触发安排，幂等防止重复拉起多个 update.bat
            if (applied) return;
            if (!Staged) return;
            try
            {
                applied = true;
                string exeName = "filelink.exe";
                // The PID is embedded in the script, which waits until this process has exited
                // before it touches the exe.
                int pid = Process.GetCurrentProcess().Id;
                string pidStr = pid.ToString(CultureInfo.InvariantCulture);
                try
                {
                    string curPath = Process.GetCurrentProcess().MainModule.FileName;
                    string fnm = Path.GetFileName(curPath);
                    // The real file name replaces the default only when it is pure ASCII, because
                    // the script is written with ASCII encoding. Otherwise filelink.exe is
                    // assumed.
                    if (!string.IsNullOrEmpty(fnm) && IsAscii(fnm)) exeName = fnm;
                }
                catch (Exception) { }
                string bakName = exeName + ".bak";
                // applied is already true at this point, so on other platforms the method logs
                // once and never writes a script.
                if (!Platform.Current.IsWindows)
                {
                    Log("当前平台暂不支持自替换更新（macOS 版 P5 接入）");
                    return;
                }
                // The script polls tasklist about once a second (ping -n 2) until the PID
                // disappears. It then tries up to 10 times to rename the exe to .bak, and once the
                // name is free it moves filelink.exe.new into place and starts it. After 10 failed
                // tries it writes update-failed.txt and restarts the old exe, which leaves
                // filelink.exe.new staged.
                string script = "@echo off\r\n"
                    + "cd /d \"%~dp0\"\r\n"
                    + ":wait\r\n"
                    + "tasklist /FI \"PID eq " + pidStr + "\" /NH 2>nul | \"%SystemRoot%\\System32\\find.exe\" \"" + pidStr + "\" >nul\r\n"
                    + "if not errorlevel 1 (ping -n 2 127.0.0.1 >nul & goto wait)\r\n"
                    + "set n=0\r\n"
                    + ":mv\r\n"
                    + "set /a n+=1\r\n"
                    + "move /y \"" + exeName + "\" \"" + bakName + "\" >nul 2>&1\r\n"
                    + "if not exist \"" + exeName + "\" goto swap\r\n"
                    + "if %n% GEQ 10 goto giveup\r\n"
                    + "ping -n 2 127.0.0.1 >nul\r\n"
                    + "goto mv\r\n"
                    + ":swap\r\n"
                    + "if exist \"filelink.exe.new\" move /y \"filelink.exe.new\" \"" + exeName + "\" >nul 2>&1\r\n"
                    + "if exist \"" + exeName + "\" start \"\" \"" + exeName + "\"\r\n"
                    + "exit /b 0\r\n"
                    + ":giveup\r\n"
                    + "echo %DATE% %TIME% move failed after %n% tries > \"update-failed.txt\"\r\n"
                    + "if exist \"" + exeName + "\" start \"\" \"" + exeName + "\"\r\n"
                    + "exit /b 0\r\n";
                File.WriteAllText(BatPath, script, new ASCIIEncoding());
                if (!launch) { Log("dry-run：仅生成 update.bat，未启动"); return; }
                // The Windows host ignores the PID argument because the script already contains
                // it, while the POSIX host passes it to the script.
                Platform.Current.LaunchUpdater(BatPath, Dir, Process.GetCurrentProcess().Id);
                Log("已安排退出时替换 exe 并重启");
            }
            catch (Exception e) { Log("安排更新失败（忽略）：" + e.Message); }
        }

        /// <summary>
        /// An empty or null string counts as not ASCII, so the default exe name stays.
        /// </summary>
        private static bool IsAscii(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++) if (s[i] > 127) return false;
            return true;
        }

        /// <summary>
        /// Compares dot-separated parts as integers and returns 1, -1 or 0. Missing parts,
        /// non-numeric parts and a null input all count as 0, so '1.2' equals '1.2.0', and
        /// '1.2-beta' against '1.1' compares 0 with 1 in the second part and returns -1.
        /// </summary>
        public static int Compare(string a, string b)
        {
            string[] x = (a ?? "").Split('.');
            string[] y = (b ?? "").Split('.');
            int n = x.Length > y.Length ? x.Length : y.Length;
            for (int i = 0; i < n; i++)
            {
                int xi = 0, yi = 0;
                if (i < x.Length) int.TryParse(x[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out xi);
                if (i < y.Length) int.TryParse(y[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out yi);
                if (xi > yi) return 1;
                if (xi < yi) return -1;
            }
            return 0;
        }
    }
}
