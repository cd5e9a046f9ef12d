// Stand-in for the room signalling server that Filelink talks to (the real one cannot be had).
// Plain HTTP + JSON on a loopback port: POST /poll joins or refreshes a member of a room and
// returns the room's members and the messages queued for it, POST /signal queues a message for
// its addressee, POST /leave removes a member, POST /probe answers with the address and source
// port the server saw. A second client polling with the same id but another session takes the
// place; the copy pushed out is told "kicked" on its next poll.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

public sealed class SignalServer : LoopbackServer
{
    class Member { public string S = ""; public JsonNode Info; public DateTime Seen; public JsonArray Queue = new JsonArray(); }

    readonly Dictionary<string, Dictionary<string, Member>> rooms = new Dictionary<string, Dictionary<string, Member>>();
    readonly HashSet<string> kicked = new HashSet<string>();
    public string Url { get { return "http://127.0.0.1:" + Port; } }

    public SignalServer(int port) : base(port) { }

    protected override void Handle(HttpListenerContext c)
    {
        string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
        JsonObject reply;
        try { reply = Answer(c.Request.Url.AbsolutePath, JsonNode.Parse(body).AsObject(), c.Request.RemoteEndPoint); }
        catch (Exception e) { reply = new JsonObject { ["ok"] = false, ["error"] = e.Message }; }
        byte[] b = Encoding.UTF8.GetBytes(reply.ToJsonString());
        c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
    }

    JsonObject Answer(string path, JsonObject q, IPEndPoint from)
    {
        if (path == "/probe")
            return new JsonObject { ["ip"] = from.Address.ToString(), ["httpPort"] = from.Port, ["port"] = (int)q["port"] };
        string room = (string)q["room"] ?? "";
        lock (rooms)
        {
            Dictionary<string, Member> r;
            if (!rooms.TryGetValue(room, out r)) rooms[room] = r = new Dictionary<string, Member>();
            foreach (string gone in new List<string>(r.Keys))
                if ((DateTime.Now - r[gone].Seen).TotalSeconds > 10) r.Remove(gone);
            Member m;
            if (path == "/signal")
            {
                if (!r.TryGetValue((string)q["to"] ?? "", out m)) return new JsonObject { ["ok"] = false, ["error"] = "对方不在房间" };
                m.Queue.Add(new JsonObject { ["from"] = (string)q["from"], ["type"] = (string)q["type"], ["data"] = q["data"]?.DeepClone() });
                return new JsonObject { ["ok"] = true };
            }
            string id = (string)q["id"] ?? "", s = (string)q["s"] ?? "";
            if (path == "/leave")
            {
                if (r.TryGetValue(id, out m) && m.S == s) r.Remove(id);
                return new JsonObject { ["ok"] = true };
            }
            if (path != "/poll" || id.Length == 0) return new JsonObject { ["ok"] = false, ["error"] = "bad request" };
            if (kicked.Remove(room + "|" + id + "|" + s)) return new JsonObject { ["ok"] = false, ["kicked"] = "1", ["error"] = "kicked" };
            if (!r.TryGetValue(id, out m)) r[id] = m = new Member();
            else if (m.S != s) kicked.Add(room + "|" + id + "|" + m.S);
            m.S = s; m.Info = q.DeepClone(); m.Seen = DateTime.Now;
            var peers = new JsonArray();
            foreach (Member x in r.Values) peers.Add(x.Info.DeepClone());
            JsonArray msgs = m.Queue;
            m.Queue = new JsonArray();
            return new JsonObject { ["ok"] = true, ["peers"] = peers, ["msgs"] = msgs };
        }
    }
}
