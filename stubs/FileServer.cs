// Stand-in for the update server (the real one cannot be had here): a static file server on a
// loopback port. GET /name answers with the file of that name in the served folder, or 404.
using System;
using System.IO;
using System.Net;
using System.Threading;

public sealed class FileServer : IDisposable
{
    readonly HttpListener http = new HttpListener();
    readonly string root;
    public readonly int Port;
    public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

    public FileServer(int port, string dir)
    {
        Port = port; root = Path.GetFullPath(dir);
        http.Prefixes.Add(Url);
        http.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose() { try { http.Stop(); } catch (Exception) { } }

    void Serve()
    {
        while (http.IsListening)
        {
            HttpListenerContext c;
            try { c = http.GetContext(); } catch (Exception) { return; }
            try
            {
                string p = Path.Combine(root, Path.GetFileName(Uri.UnescapeDataString(c.Request.Url.AbsolutePath)));
                if (File.Exists(p))
                {
                    byte[] b = File.ReadAllBytes(p);
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
            catch (Exception) { }   // the client went away or the server stopped
        }
    }
}
