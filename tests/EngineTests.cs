/*
 * Holds loopback helpers and end-to-end tests that run real Engine instances against an in-process
 * SignalServer. Each test builds engines through Started, links them with LinkUp, and moves files
 * with SendFiles. The receiver then decides each offer with AcceptOffer or RejectOffer. Because
 * this work runs asynchronously, the tests poll task objects through Until before asserting. Every
 * test takes fresh temp folders from TempLog, and most stop their engines in finally blocks.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using FileLinkUI;
using Xunit;

// The tests share loopback ports, static engine state and timing, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Loopback
{
    /// <summary>
    /// Binds port 0 so the OS assigns a free port, reads the number, then releases the listener so
    /// the caller can bind that port.
    /// </summary>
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
        // Each call gets a new GUID folder, which keeps different tests apart. Callers that need
        // an empty directory take Path.GetDirectoryName of the returned path.
        string dir = Path.Combine(Path.GetTempPath(), "filelink-tests", System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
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
            // The test needs both a return code of 0 and the pass marker in the log.
            Assert.Equal(0, Engine.PunchTestRun(srv.Url, log, 0, false, 1));
            Assert.Contains("PUNCHTEST PASS", File.ReadAllText(log));
        }
    }
}

public class EngineRuleTests
{
    /// <summary>
    /// Starts an engine with a random 8-hex-character id prefixed "r", an optional task store path
    /// and TestLoopback set. When offers is given, every OfferEvt is appended to it. All engines
    /// started here get the same "rules" and "R" arguments, so they differ only in id, receive
    /// folder and store.
    /// </summary>
    static Engine Started(SignalServer srv, string recvDir, string store, List<Xfer> offers)
    {
        var e = new Engine(new List<Peer>(), new List<Xfer>());
        e.IdOverride = "r" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
        e.StoreOverride = store;
        e.TestLoopback = true;
        if (offers != null) e.OfferEvt += t => offers.Add(t);
        e.Start(srv.Url, "rules", "R", recvDir, false);
        return e;
    }

    [Fact]
    public void OfferResumesFromOwnPartFileAndCancelOrRejectDeletesIt()
    {
        string dir = Path.GetDirectoryName(Loopback.TempLog("x"));
        // Each part file is 300 bytes, but only a.bin's tag matches the fid that will later be
        // offered.
        File.WriteAllBytes(Path.Combine(dir, "a.bin.p2p-part"), new byte[300]);
        File.WriteAllText(Path.Combine(dir, "a.bin.p2p-part.fid"), "fidA");
        File.WriteAllBytes(Path.Combine(dir, "b.bin.p2p-part"), new byte[300]);
        File.WriteAllText(Path.Combine(dir, "b.bin.p2p-part.fid"), "other");
        var offers = new List<Xfer>();
        using (var srv = new SignalServer(Loopback.FreePort()))
        {
            Engine e = Started(srv, dir, null, offers);
            try
            {
                e.TestRemoteOffer("p1", "P", "fidA", "a.bin", 1000);
                e.TestRemoteOffer("p1", "P", "fidB", "b.bin", 1000);
                Assert.Equal(2, offers.Count);
                Assert.Equal("wait", offers[0].State);
                // fidA resumes from its 300-byte part file, while fidB starts at 0 because b.bin's
                // tag does not match.
                Assert.Equal(300, offers[0].Bytes);
                Assert.Equal(0, offers[1].Bytes);

                // Cancelling marks the task failed and removes its part file.
                e.CancelTransfer(offers[0]);
                Assert.Equal("fail", offers[0].State);
                Assert.False(File.Exists(Path.Combine(dir, "a.bin.p2p-part")));
                // Rejecting flags the offer and removes the other part file as well.
                e.RejectOffer(offers[1]);
                Assert.True(offers[1].Rejected);
                Assert.False(File.Exists(Path.Combine(dir, "b.bin.p2p-part")));

                // A new offer of a failed task comes back waiting for a decision.
                e.TestRemoteOffer("p1", "P", "fidA", "a.bin", 1000);
                // The event fires a third time, and the first task object itself is back in wait.
                Assert.Equal("wait", offers[0].State);
                Assert.Equal(3, offers.Count);
            }
            finally { e.Stop(); }
        }
    }

    [Fact]
    public void TaskStoreRestoresUnfinishedAsResumeAndKeepsOneRowPerFile()
    {
        string store = Loopback.TempLog("tasks.json");
        string dir = Path.GetDirectoryName(store);
        using (var srv = new SignalServer(Loopback.FreePort()))
        {
            Engine a = Started(srv, dir, store, null);
            // f2 is stored twice, failed and then done; after reload only one f2 row remains, and
            // it is the done one.
            a.Tasks.Add(new Xfer { Fid = "f1", Name = "one", Dir = 0, State = "run", Size = 100, Bytes = 50, LocalPath = "/x/one" });
            a.Tasks.Add(new Xfer { Fid = "f2", Name = "two", Dir = 1, State = "fail", Size = 10 });
            a.Tasks.Add(new Xfer { Fid = "f2", Name = "two", Dir = 1, State = "done", Size = 10 });
            a.SaveTasks();
            a.Stop();

            // A second engine on the same store loads the saved tasks. The unfinished f1 comes
            // back as resume with Progress 50, from 50 of 100 bytes.
            Engine b = Started(srv, dir, store, null);
            b.Stop();
            Assert.Equal(2, b.Tasks.Count);
            Assert.Equal("resume", b.Tasks[0].State);
            Assert.Equal(50.0, b.Tasks[0].Progress);
            Assert.Equal("/x/one", b.Tasks[0].LocalPath);
            Assert.Equal("done", b.Tasks[1].State);
        }
    }

    /// <summary>
    /// Checks ok every 100 ms for up to seconds*10 tries, then checks once more and returns that
    /// result, so Until(30, ...) waits about 30 s at most.
    /// </summary>
    static bool Until(int seconds, System.Func<bool> ok)
    {
        for (int i = 0; i < seconds * 10 && !ok(); i++) System.Threading.Thread.Sleep(100);
        return ok();
    }

    [Fact]
    public void OffersAcceptedTogetherEachArriveWholeAndRejectedIsNotWritten()
    {
        // Two separate fresh folders: src holds the files to send and dir receives them.
        string src = Path.GetDirectoryName(Loopback.TempLog("x")), dir = Path.GetDirectoryName(Loopback.TempLog("x"));
        string[] names = { "photo.jpg", "notes.txt", "reject-me.bin" };
        int[] sizes = { 300000, 1234, 5000 };
        string[] paths = new string[3];
        for (int i = 0; i < 3; i++)
        {
            var data = new byte[sizes[i]];
            // Seeding with the file's index gives each file fixed, distinct content.
            new System.Random(i).NextBytes(data);
            File.WriteAllBytes(paths[i] = Path.Combine(src, names[i]), data);
        }
        var offers = new List<Xfer>();
        using (var srv = new SignalServer(Loopback.FreePort()))
        {
            Engine a = Started(srv, src, null, null), b = Started(srv, dir, null, offers);
            try
            {
                LinkUp(a, b);
                a.SendFiles(b.MyId, paths);
                // Each file is offered once through signalling; a fourth offer is the first file's
                // link copy, after which the card accepts all at once.
                Assert.True(Until(30, () => offers.Count > 3 && b.Snapshot().FindAll(x => x.Dir == 1).Count == 3));
                Xfer[] got = new Xfer[3];
                // Puts each inbound task in the slot of its name, so got[i] matches paths[i]
                // whatever order the snapshot has.
                foreach (Xfer x in b.Snapshot()) if (x.Dir == 1) got[System.Array.IndexOf(names, x.Name)] = x;
                b.AcceptOffer(got[0]); b.AcceptOffer(got[1]); b.RejectOffer(got[2]);
                // Only the outgoing tasks of the two accepted files; the rejected one is left out
                // of the wait and the checks.
                List<Xfer> sent = a.Snapshot().FindAll(x => x.Dir == 0 && x.Name != names[2]);
                // Stops waiting as soon as any accepted send fails, so a failure does not cost the
                // full 60 s; the result is checked by the asserts below.
                Until(60, () => sent.TrueForAll(x => x.State == "done") || sent.Exists(x => x.State == "fail"));
                for (int i = 0; i < 2; i++)
                {
                    Assert.Equal("done", got[i].State);
                    // The received copy must hash the same as its source.
                    Assert.Equal(SelfTest.Sha256File(paths[i]), SelfTest.Sha256File(Path.Combine(dir, names[i])));
                }
                Assert.All(sent, x => Assert.Equal("done", x.State));
                // The rejected file must never appear in the receive folder.
                Assert.False(File.Exists(Path.Combine(dir, names[2])));
            }
            finally { a.Stop(); b.Stop(); }
        }
    }

    // Waits until the engines see each other, then engages both and waits for the link.
    static void LinkUp(Engine a, Engine b)
    {
        // Each engine must first see the other as a peer before Engage is called on both sides.
        Assert.True(Until(20, () => a.FindPeer(b.MyId) != null && b.FindPeer(a.MyId) != null));
        a.Engage(b.MyId); b.Engage(a.MyId);
        Assert.True(Until(30, () => a.LinkReady(b.MyId) && b.LinkReady(a.MyId)));
    }

    // Links the engines, sends path from s to r, accepts it on r and waits for the sender's outcome.
    static Xfer[] SendOne(Engine s, Engine r, List<Xfer> offers, string path)
    {
        LinkUp(s, r);
        s.SendFiles(r.MyId, new[] { path });
        // The receiver needs an inbound task and more than one offer event before it accepts.
        Assert.True(Until(30, () => offers.Count > 1 && r.Snapshot().Exists(x => x.Dir == 1)));
        Xfer sent = s.Snapshot().Find(x => x.Dir == 0), got = r.Snapshot().Find(x => x.Dir == 1);
        r.AcceptOffer(got);
        // The wait result is ignored here, because callers assert the final states themselves.
        Until(30, () => sent.State == "done" || sent.State == "fail");
        return new[] { sent, got };
    }

    // Opens a second TCP connection to port and greets it with the hello that e sends.
    static void DialAs(Engine e, int port)
    {
        // One flag set finds both the private instance HelloJson and the private static
        // BuildFrame; the static one is invoked with a null target.
        const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        string hello = (string)typeof(Engine).GetMethod("HelloJson", F).Invoke(e, null);
        // Wraps the UTF-8 hello via BuildFrame, passing (byte)1 first and null for the last two
        // arguments.
        var frame = (byte[])typeof(Engine).GetMethod("BuildFrame", F).Invoke(null, new object[] { (byte)1, Encoding.UTF8.GetBytes(hello), null, null });
        using (var c = new TcpClient("127.0.0.1", port))
        {
            NetworkStream ns = c.GetStream();
            ns.Write(frame, 0, frame.Length);
            // Read returns 0 once the engine closes the socket, and the 5-second timeout bounds
            // the wait otherwise.
            ns.ReadTimeout = 5000;
            // Reads the hello reply until the refused link is closed.
            var buf = new byte[4096];
            while (ns.Read(buf, 0, buf.Length) > 0) { }
        }
    }

    [Fact]
    public void LosingDuplicateLinkLeavesTheLiveTransferRunning()
    {
        string dir = Path.GetDirectoryName(Loopback.TempLog("x")), path = Path.Combine(dir, "big.bin");
        // A 4000000-byte file filled from seed 7.
        var data = new byte[4000000];
        new System.Random(7).NextBytes(data);
        File.WriteAllBytes(path, data);
        var offers = new List<Xfer>();
        using (var srv = new SignalServer(Loopback.FreePort()))
        {
            // Both engines append to the same offers list, which SendOne counts.
            Engine a = Started(srv, dir, null, offers), b = Started(srv, Path.GetDirectoryName(Loopback.TempLog("x")), null, offers);
            // The smaller id refuses a further inbound link from the larger one, so it receives.
            Engine r = string.CompareOrdinal(a.MyId, b.MyId) < 0 ? a : b, s = r == a ? b : a;
            string during = null;
            // Watches the task for a moment after the refused duplicate is closed.
            r.PauseHook = t =>
            {
                // This guard makes the duplicate dial happen on the first hook call only.
                if (during != null) return;
                DialAs(s, r.ListenPort);
                // Checks the task's state for up to 300 one-millisecond sleeps, then records it.
                // "run" means the refused duplicate left the live transfer going.
                for (int i = 0; i < 300 && t.State == "run"; i++) System.Threading.Thread.Sleep(1);
                during = t.State;
            };
            try
            {
                Xfer[] x = SendOne(s, r, offers, path);
                Assert.Equal("run", during);
                Assert.Equal("done", x[0].State);
                // The file found through the receiver's LocalPath must hash the same as the
                // source.
                Assert.Equal(SelfTest.Sha256File(path), SelfTest.Sha256File(x[1].LocalPath));
            }
            finally { a.Stop(); b.Stop(); }
        }
    }

    [Fact]
    public void FileThatCannotBePlacedFailsOnBothSides()
    {
        string src = Path.GetDirectoryName(Loopback.TempLog("x")), dir = Path.GetDirectoryName(Loopback.TempLog("x"));
        string path = Path.Combine(src, "clash.txt");
        File.WriteAllText(path, "clash");
        // A folder of that name stands where the received file would go.
        Directory.CreateDirectory(Path.Combine(dir, "clash.txt"));
        var offers = new List<Xfer>();
        using (var srv = new SignalServer(Loopback.FreePort()))
        {
            Engine a = Started(srv, src, null, null), b = Started(srv, dir, null, offers);
            try
            {
                Xfer[] x = SendOne(a, b, offers, path);
                // Both the receiving task and the sending task must end failed.
                Assert.Equal("fail", x[1].State);
                Assert.Equal("fail", x[0].State);
            }
            finally { a.Stop(); b.Stop(); }
        }
    }

    [Fact]
    public void RetryOfSendWhoseSourceIsGoneFails()
    {
        using (var srv = new SignalServer(Loopback.FreePort()))
        {
            Engine e = Started(srv, Path.GetTempPath(), null, null);
            // A resume-state send whose LocalPath points at a path that does not exist.
            var t = new Xfer { Fid = "f", Name = "gone", Dir = 0, State = "resume", LocalPath = "/nonexistent/gone" };
            e.Tasks.Add(t);
            e.Retry(t);
            e.Stop();
            // The checks run after Stop, and Err must contain the engine's missing-source message.
            Assert.Equal("fail", t.State);
            Assert.Contains("源文件已不存在", t.Err);
        }
    }
}
