/*
 * Chooses a host by the path separator: a backslash selects the Windows host and anything else the
 * POSIX host. The host is created on the first read of Platform.Current and reused after that, and
 * Use can replace it. The hosts differ in the desktop folder, the update script name, how the
 * single-instance claim is held, and how the update script is started.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace FileLinkUI
{
    // 最小平台接口收口：只把 Windows 特有动作分支出来，尽量不动现有稳定路径（P0.5）。
    internal interface IPlatformHost
    {
        bool IsWindows { get; }
        string DesktopDir { get; }
        string UpdateScriptName { get; }
        bool ClaimSingleInstance(string key);
        void LaunchUpdater(string scriptPath, string workingDir, int pid);
    }

    internal static class Platform
    {
        static IPlatformHost current;
        public static IPlatformHost Current
        {
            get
            {
                if (current == null)
                    current = (Path.DirectorySeparatorChar == '\\')
                        ? (IPlatformHost)new WindowsPlatformHost()
                        : (IPlatformHost)new PosixPlatformHost();
                return current;
            }
        }
        /// <summary>
        /// Passing null makes the next read of Current detect the platform again.
        /// </summary>
        public static void Use(IPlatformHost host) { current = host; }
    }

    internal class WindowsPlatformHost : IPlatformHost
    {
        /// <summary>
        /// Held in a static field so the mutex stays referenced and owned for the life of the
        /// process.
        /// </summary>
        static Mutex hold;
        public bool IsWindows { get { return true; } }
        public string DesktopDir { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
        public string UpdateScriptName { get { return "update.bat"; } }
        public bool ClaimSingleInstance(string key)
        {
            try
            {
                // created is false when another process already made a mutex of this name, which
                // reports a second instance.
                bool created; hold = new Mutex(true, "P2PSend_" + key, out created);
                return created;
            }
            catch (Exception) { return true; }   // 与旧行为一致：互斥异常时继续启动
        }
        public void LaunchUpdater(string scriptPath, string workingDir, int pid)
        {
            // /d skips cmd AutoRun commands and /c runs the script and then exits. No console
            // window is shown.
            Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/d /c \"" + scriptPath + "\"",
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = workingDir });
        }
    }

    internal class PosixPlatformHost : IPlatformHost
    {
        static FileStream hold;  // 进程级单实例锁（托管逻辑，可测试；不用 Windows 命名互斥）
        public bool IsWindows { get { return false; } }
        public string DesktopDir
        {
            get
            {
                // The desktop is assumed to be the Desktop folder under the user profile.
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return Path.Combine(home, "Desktop");
            }
        }
        public string UpdateScriptName { get { return "update.sh"; } }
        public bool ClaimSingleInstance(string key)
        {
            try
            {
                // The lock file lives in the temp directory, named after key, so every instance
                // that uses the same key contends for the same file.
                string f = Path.Combine(Path.GetTempPath(), "filelink-" + key + ".lock");
                // FileStream 构造不能 using：进程存活期内锁靠这里的句柄维持
                hold = new FileStream(f, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // Opening with FileShare.None succeeds only when no other process has the file
                // open.
                return true;
            }
            catch (IOException) { return false; }   // 已有实例打开且未释放锁 → 不是首开
            catch (Exception) { return true; }
        }
        public void LaunchUpdater(string scriptPath, string workingDir, int pid)
        {
            // The PID is passed as the script's first argument so the script can wait for this
            // process to exit.
            Process.Start(new ProcessStartInfo { FileName = "/bin/sh", Arguments = "\"" + scriptPath + "\" " + pid,
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = workingDir });
        }
    }
}
