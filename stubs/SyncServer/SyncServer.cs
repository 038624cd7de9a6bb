/*
 * Stand-in for the sync service, not the real one: a small HTTP server on 127.0.0.1 that serves
 * <origin>latest the way Vault calls it, keeping one copy per bearer token in memory. Point
 * SaveLink at it with SAVELINK_ORIGIN=http://127.0.0.1:<port>/v1/.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace SaveLink.Stubs
{
    public static class SyncServer
    {
        const long MaxBody = 17 * 1024 * 1024;

        internal sealed class Copy
        {
            public byte[] Bytes;
            public string Tag;
        }

        internal static readonly Dictionary<string, Copy> Store = new Dictionary<string, Copy>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8750;
            using (Start(port))
            {
                Console.WriteLine("Sync stand-in on http://127.0.0.1:" + port + "/v1/ (Enter stops)");
                Console.ReadLine();
            }
        }

        // Starts listening and answering on a background thread; disposing the result stops it.
        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/v1/");
            listener.Start();
            new System.Threading.Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    try { Answer(context.Request, context.Response); }
                    catch (Exception) { context.Response.StatusCode = 500; }
                    finally { context.Response.Close(); }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            response.ContentLength64 = 0;
            string auth = request.Headers["Authorization"] ?? "";
            if (!Regex.IsMatch(auth, @"\ABearer [0-9a-fA-F]{64}\z")) { response.StatusCode = 401; return; }
            if (request.Url.AbsolutePath != "/v1/latest") { response.StatusCode = 404; return; }
            string bearer = auth.Substring(7).ToLowerInvariant();
            lock (Store)
            {
                Copy copy;
                Store.TryGetValue(bearer, out copy);
                switch (request.HttpMethod)
                {
                    case "GET":
                    case "HEAD":
                        if (copy == null) { response.StatusCode = 204; return; }
                        response.StatusCode = 200;
                        response.Headers["ETag"] = copy.Tag;
                        if (request.HttpMethod == "GET")
                        {
                            response.ContentLength64 = copy.Bytes.Length;
                            response.OutputStream.Write(copy.Bytes, 0, copy.Bytes.Length);
                        }
                        return;
                    case "PUT":
                        if (request.ContentLength64 > MaxBody) { response.StatusCode = 413; return; }
                        string expected = copy == null ? "\"empty\"" : copy.Tag;
                        if (request.Headers["If-Match"] != expected) { response.StatusCode = 412; return; }
                        var body = new MemoryStream();
                        request.InputStream.CopyTo(body);
                        if (body.Length > MaxBody) { response.StatusCode = 413; return; }
                        copy = new Copy { Bytes = body.ToArray(), Tag = "\"" + Guid.NewGuid().ToString("D") + "\"" };
                        Store[bearer] = copy;
                        response.StatusCode = 200;
                        response.Headers["ETag"] = copy.Tag;
                        return;
                    default:
                        response.StatusCode = 405;
                        return;
                }
            }
        }
    }
}
