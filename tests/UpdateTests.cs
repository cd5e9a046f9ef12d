/*
 * Tests the update flow against a local FileServer. Publish writes version.json, the package and
 * optionally a zip into the served folder. The tests then call AutoUpdate.Check, Download and
 * ApplyOnExit and inspect their results and the staged files. The static initializers create the
 * server and the config file pointing at it once for the whole class.
 */
using System;
using System.IO;
using System.IO.Compression;
using FileLinkUI;
using Xunit;

public class UpdateTests
{
    // AutoUpdate reads updatebase= once, so one file server serves every test in this class.
    static readonly string Served = Path.Combine(Path.GetTempPath(), "filelink-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Static initializers run in textual order, so Served exists before Start uses it. Dir is
    /// still unset inside Start, which is why Start reads BaseDirectory directly.
    /// </summary>
    static readonly FileServer Server = Start();
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

    static FileServer Start()
    {
        Directory.CreateDirectory(Served);
        var s = new FileServer(Loopback.FreePort(), Served);
        // Writes filelink.cfg next to the test binaries, with this server's URL as updatebase.
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "filelink.cfg"), "updatebase=" + s.Url + "\n");
        return s;
    }

    static byte[] Package()
    {
        byte[] exe = new byte[40000];
        // Seed 3 gives the same 40000 bytes on every call, so separate calls produce identical
        // packages.
        new Random(3).NextBytes(exe);
        return exe;
    }

    static void Publish(string version, byte[] exe, string sha, bool zip)
    {
        // The JSON is built by concatenation; the zip hash and size are appended only when zip is
        // true.
        string json = "{\"version\":\"" + version + "\",\"sha256\":\"" + sha + "\",\"size\":" + exe.Length;
        File.WriteAllBytes(Path.Combine(Served, "Filelink.exe"), exe);
        if (zip)
        {
            string z = Path.Combine(Served, "filelink.zip");
            File.Delete(z);
            using (ZipArchive a = ZipFile.Open(z, ZipArchiveMode.Create))
            using (Stream e = a.CreateEntry("Filelink.exe").Open()) e.Write(exe, 0, exe.Length);
            json += ",\"zip_sha256\":\"" + SelfTest.Sha256File(z) + "\",\"zip_size\":" + new FileInfo(z).Length;
        }
        File.WriteAllText(Path.Combine(Served, "version.json"), json + "}");
        // Removes any staged file left by an earlier test before the next check.
        File.Delete(Path.Combine(Dir, "filelink.exe.new"));
    }

    [Fact]
    public void NewerVersionIsDownloadedCheckedAndStaged()
    {
        byte[] exe = Package();
        string tmp = Path.Combine(Served, "exe.tmp");
        File.WriteAllBytes(tmp, exe);
        string sha = SelfTest.Sha256File(tmp);
        Publish(AutoUpdate.MyVersion, exe, sha, true);
        // Publishing the running version must not be reported as an update.
        Assert.Null(AutoUpdate.Check());

        Publish("99.0.0", exe, sha, true);
        AutoUpdate.Info info = AutoUpdate.Check();
        Assert.NotNull(info);
        Assert.Equal("99.0.0", info.Version);
        Assert.True(AutoUpdate.Download(info));
        Assert.True(AutoUpdate.Staged);
        Assert.Equal(exe, File.ReadAllBytes(Path.Combine(Dir, "filelink.exe.new")));
    }

    [Fact]
    public void PackageWithWrongHashIsNotStaged()
    {
        Publish("99.0.0", Package(), new string('0', 64), false);
        AutoUpdate.Info info = AutoUpdate.Check();
        Assert.NotNull(info);
        // Download must return false and leave nothing staged.
        Assert.False(AutoUpdate.Download(info));
        Assert.False(AutoUpdate.Staged);
    }

    [Fact]
    public void StagedUpdateWritesHandOverScript()
    {
        File.WriteAllBytes(Path.Combine(Dir, "filelink.exe.new"), Package());
        Platform.Use(new WindowsPlatformHost());
        // Platform is reset to null in finally, so the Windows host does not stay set for later
        // tests.
        try { AutoUpdate.ApplyOnExit(false); }
        finally { Platform.Use(null); }
        string script = File.ReadAllText(Path.Combine(Dir, "update.bat"));
        Assert.Contains("move /y \"filelink.exe.new\"", script);
    }
}
