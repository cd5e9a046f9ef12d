// Stand-in for the update server (the real one cannot be had here): a static file server on a
// loopback port. GET /name answers with the file of that name in the served folder, or 404.
using System.IO;
using System.Net;

public sealed class FileServer : LoopbackServer
{
    readonly string root;
    public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

    public FileServer(int port, string dir) : base(port) { root = Path.GetFullPath(dir); }

    protected override void Handle(HttpListenerContext c)
    {
        string p = Path.Combine(root, Path.GetFileName(System.Uri.UnescapeDataString(c.Request.Url.AbsolutePath)));
        if (File.Exists(p))
        {
            byte[] b = File.ReadAllBytes(p);
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
        }
        else c.Response.StatusCode = 404;
        c.Response.Close();
    }
}
