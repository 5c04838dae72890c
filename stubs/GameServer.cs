// Stand-in for the game's server: an HTTP server on loopback that answers messages/APP/USER/MIN_ID
// with the messages it holds for USER whose mid is above MIN_ID, as [{"msg":TEXT,"mid":N}], and keeps
// what sendmessage/APP/USER/MESSAGE sends it. What it holds comes from the stand-ins' data file or
// from a test's own calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SimpleJSON;

public sealed class GameServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly Dictionary<string, List<KeyValuePair<int, string>>> held = new Dictionary<string, List<KeyValuePair<int, string>>>();
    readonly List<string> received = new List<string>();
    int lastId;

    public string Url { get; }

    public GameServer()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Url);
        listener.Start();
        Task.Run(Serve);
    }

    /// <summary>The messages sent to it, as "USER: MESSAGE".</summary>
    public string[] Received
    {
        get { lock (held) return received.ToArray(); }
    }

    public void Hold(string user, string message)
    {
        lock (held)
        {
            if (!held.ContainsKey(user)) held[user] = new List<KeyValuePair<int, string>>();
            held[user].Add(new KeyValuePair<int, string>(++lastId, message));
        }
    }

    /// <summary>Takes the "messages" of the stand-ins' data file: [{"user":USER,"msg":TEXT}].</summary>
    public void Load(JSONNode data)
    {
        JSONNode messages = data["messages"];
        for (int i = 0; i < messages.Count; i++) Hold(messages[i]["user"], messages[i]["msg"]);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            Answer(context);
        }
    }

    void Answer(HttpListenerContext context)
    {
        string[] path = context.Request.RawUrl.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        string body = "not found";
        context.Response.StatusCode = 404;
        lock (held)
        {
            if (path.Length == 4 && path[0] == "messages" && int.TryParse(path[3], out int minId))
            {
                JSONNode answer = JSON.Parse("[]");
                List<KeyValuePair<int, string>> messages;
                if (held.TryGetValue(path[2], out messages))
                {
                    foreach (KeyValuePair<int, string> m in messages.Where(m => m.Key > minId))
                    {
                        answer[-1]["msg"] = m.Value;
                        answer[answer.Count - 1]["mid"].AsInt = m.Key;
                    }
                }
                body = answer.ToString();
                context.Response.StatusCode = 200;
            }
            else if (path.Length == 4 && path[0] == "sendmessage")
            {
                received.Add(path[2] + ": " + path[3]);
                body = "ok";
                context.Response.StatusCode = 200;
            }
        }
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    public void Dispose() => listener.Close();
}
