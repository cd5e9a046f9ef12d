using System.IO;
using System.Net;
using System.Net.Sockets;
using FileLinkUI;
using Xunit;

public class Loopback
{
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public static string TempLog(string name)
    {
        return Path.Combine(Path.GetTempPath(), "filelink-tests", System.Guid.NewGuid().ToString("N"), name);
    }
}

public class EngineTests
{
    [Fact]
    public void PunchTestSendsFileBetweenTwoEngines()
    {
        using (var srv = new SignalServer(Loopback.FreePort()))
        {
            string log = Loopback.TempLog("punchtest.log");
            Assert.Equal(0, Engine.PunchTestRun(srv.Url, log, 0, false, 1));
            Assert.Contains("PUNCHTEST PASS", File.ReadAllText(log));
        }
    }
}
