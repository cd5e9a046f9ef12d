/*
 * Drives SelfTest's scripted runs and the duplicate-id check, each against its own SignalServer on
 * a free loopback port, and checks return codes and log markers. RunMode passes the resume, pause
 * and restart flags straight through and returns the log. The tests use that log as the assertion
 * message, so a failure shows what the run wrote.
 */
using System.IO;
using FileLinkUI;
using Xunit;

public class SelfTestTests
{
    static string RunMode(bool resume, bool pause, bool restart, out int rc)
    {
        using (var srv = new SignalServer(Loopback.FreePort()))
        {
            string log = Loopback.TempLog("selftest.log");
            // Each run gets a random 8-hex-character id prefixed "t".
            rc = SelfTest.Run(srv.Url, "t" + System.Guid.NewGuid().ToString("N").Substring(0, 8), log, resume, pause, restart);
            return File.ReadAllText(log);
        }
    }

    [Fact]
    public void PlainRunSendsFileAndText()
    {
        int rc;
        string log = RunMode(false, false, false, out rc);
        Assert.True(rc == 0, log);
        Assert.Contains("SELFTEST PASS", log);
    }

    [Fact]
    public void InterruptedTransferResumesFromPartialFile()
    {
        int rc;
        string log = RunMode(true, false, false, out rc);
        Assert.True(rc == 0, log);
    }

    [Fact]
    public void PausedTransferCompletesAfterResume()
    {
        int rc;
        string log = RunMode(false, true, false, out rc);
        Assert.True(rc == 0, log);
    }

    [Fact]
    public void TransferCompletesAfterPeerRestart()
    {
        int rc;
        string log = RunMode(false, false, true, out rc);
        Assert.True(rc == 0, log);
    }

    [Fact]
    public void SameDeviceIdIsKickedOff()
    {
        using (var srv = new SignalServer(Loopback.FreePort()))
        {
            string log = Loopback.TempLog("duptest.log");
            // The same pattern, with a "dup" prefix and 6 hex characters.
            int rc = SelfTest.RunDupCheck(srv.Url, "dup" + System.Guid.NewGuid().ToString("N").Substring(0, 6), log);
            Assert.True(rc == 0, File.ReadAllText(log));
            Assert.Contains("DUPTEST PASS", File.ReadAllText(log));
        }
    }

    [Fact]
    public void UnreachableServerFails()
    {
        string log = Loopback.TempLog("selftest.log");
        // No server is started on the freed port, so the run must return nonzero and log the fail
        // marker.
        Assert.NotEqual(0, SelfTest.Run("http://127.0.0.1:" + Loopback.FreePort(), "room", log, false, false, false));
        Assert.Contains("SELFTEST FAIL", File.ReadAllText(log));
    }

    [Fact]
    public void Sha256FileIsHexOfContents()
    {
        string p = Loopback.TempLog("a.bin");
        File.WriteAllText(p, "abc");
        // The expected value is the standard SHA-256 digest of "abc". Lowercasing accepts either
        // case from Sha256File.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", SelfTest.Sha256File(p).ToLowerInvariant());
    }
}
