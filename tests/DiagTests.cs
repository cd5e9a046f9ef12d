using System.IO;
using FileLinkUI;
using Xunit;

public class DiagTests
{
    [Fact]
    public void NetDiagReadsNatMappingFromServerProbe()
    {
        using (var srv = new SignalServer(Loopback.FreePort()))
        {
            string log = Loopback.TempLog("netdiag.log");
            Assert.Equal(0, NetDiag.Run(srv.Url, null, 0, log));
            string text = File.ReadAllText(log);
            Assert.Contains("映射端口(串行)", text);
            Assert.DoesNotContain("无法取得 NAT 映射端口", text);
        }
    }

    [Fact]
    public void UdpStreamDeliversDataIntactUnderLoss()
    {
        string log = Loopback.TempLog("udptest.log");
        Assert.Equal(0, UdpTest.Run(8, 3, log));
    }

    [Fact]
    public void SprayPunchFindsRealPortBehindWrongOne()
    {
        string log = Loopback.TempLog("spraytest.log");
        Assert.Equal(0, UdpTest.SprayRun(log));
    }
}
