/*
 * Runs the network diagnostic and the UDP tools against loopback endpoints, then checks their
 * return codes and logs. The stream test wires two UdpPunch sockets to two UdpStream ends by hand.
 * Each socket's DataHandler feeds its own stream, and each stream's Remote points at the other
 * socket's local port.
 */
using System.IO;
using System.Net;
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
            // The probe must return 0, and its log must contain the first marker text and not the
            // second.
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
        // Finish sends FIN only once every packet is acknowledged, so lost ones still arrive.
        UdpPunch pa = new UdpPunch(), pb = new UdpPunch();
        Assert.True(pa.Start() && pb.Start());
        // Packet dropping is switched on for pa only, at 5 percent.
        pa.DropPercent = 5;
        byte[] sid = { 1, 2, 3, 4, 5, 6, 7, 8 };
        // Both ends share the same 8-byte sid, and ub's 10000 ms read timeout turns a stalled
        // stream into a failure instead of a hang.
        UdpStream ua = new UdpStream(pa, sid), ub = new UdpStream(pb, sid) { ReadTimeout = 10000 };
        ua.Remote = new IPEndPoint(IPAddress.Loopback, pb.LocalPort);
        ub.Remote = new IPEndPoint(IPAddress.Loopback, pa.LocalPort);
        pa.DataHandler = (d, f) => ua.OnPacket(d, f);
        pb.DataHandler = (d, f) => ub.OnPacket(d, f);
        var data = new byte[300000];
        // The fixed seed 3 makes the 300000-byte payload identical on every run.
        new System.Random(3).NextBytes(data);
        ua.Write(data, 0, data.Length);
        ua.Finish();
        var got = new MemoryStream();
        // CopyTo keeps reading until ub's Read returns 0, so the comparison sees the whole
        // received stream.
        ub.CopyTo(got);
        Assert.Equal(data, got.ToArray());
        ub.Close(); pa.Stop(); pb.Stop();
    }

    [Fact]
    public void SprayPunchFindsRealPortBehindWrongOne()
    {
        string log = Loopback.TempLog("spraytest.log");
        Assert.Equal(0, UdpTest.SprayRun(log));
    }
}
