// Shared part of the stand-in servers (SignalServer, FileServer): an HTTP listener on a loopback
// port that hands each request to Handle on a pool thread until Dispose.
using System;
using System.Net;
using System.Threading;

public abstract class LoopbackServer : IDisposable
{
    readonly HttpListener http = new HttpListener();
    public readonly int Port;

    protected LoopbackServer(int port)
    {
        Port = port;
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose() { try { http.Stop(); } catch (Exception) { } }

    protected abstract void Handle(HttpListenerContext c);

    void Serve()
    {
        while (http.IsListening)
        {
            HttpListenerContext c;
            try { c = http.GetContext(); } catch (Exception) { return; }
            // A reply cut off because the client went away or the server stopped is dropped.
            ThreadPool.QueueUserWorkItem(_ => { try { Handle(c); } catch (Exception) { } });
        }
    }
}
