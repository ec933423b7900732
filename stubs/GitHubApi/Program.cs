// Stand-in for GitHub's REST API: serves a data folder on 127.0.0.1 with only the calls H-Launcher
// makes (contents, a release by tag, its assets). Not GitHub's code; everything it answers comes
// from the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace GitHubApiStandIn
{
    static class Program
    {
        static string data, token;
        static int port;

        /// <summary>
        /// GitHubApi.exe &lt;data folder&gt; &lt;port&gt; [--token T]
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[1], out port))
            {
                Console.WriteLine("usage: GitHubApi.exe <data folder> <port> [--token T]");
                return 2;
            }
            data = Path.GetFullPath(args[0]);
            if (args.Length > 3 && args[2] == "--token") token = args[3];
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/ serving " + data);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            try
            {
                if (token != null && ctx.Request.Headers["Authorization"] != "Bearer " + token)
                    Send(ctx, 401, Encoding.UTF8.GetBytes("{\"message\":\"Bad credentials\"}"));
                else
                {
                    // The query is cut off, so ref is ignored and the Accept header is never read.
                    // Contents always come back as raw bytes, unlike GitHub, which honours ref and
                    // answers JSON metadata unless a raw media type is asked for.
                    byte[] body = Answer(ctx.Request.RawUrl.Split('?')[0]);
                    Send(ctx, body == null ? 404 : 200, body ?? Encoding.UTF8.GetBytes("{\"message\":\"Not Found\"}"));
                }
            }
            catch (Exception e) { Console.WriteLine(e.Message); try { ctx.Response.Abort(); } catch { } }
        }

        static void Send(HttpListenerContext ctx, int status, byte[] body)
        {
            Console.WriteLine(status + " " + ctx.Request.RawUrl);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// The body for a path, or null for 404. Segments are URL-decoded; ".." never leaves the
        /// data folder.
        /// </summary>
        static byte[] Answer(string rawPath)
        {
            string[] s = rawPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            if (s.Length < 5 || s[0] != "repos" || s.Any(x => x == ".." || x.Contains('/') || x.Contains('\\'))) return null;
            string repo = Path.Combine(data, s[1], s[2]);
            if (s[3] == "contents") return Read(Path.Combine(repo, Path.Combine(s.Skip(4).ToArray())));
            if (s[3] != "releases") return null;
            if (s.Length == 6 && s[4] == "tags")
            {
                string dir = Path.Combine(repo, "releases", s[5]);
                if (!Directory.Exists(dir)) return null;
                var assets = Directory.GetFiles(dir).OrderBy(f => f).Select(f => new Dictionary<string, object>
                {
                    { "name", Path.GetFileName(f) },
                    { "url", "http://127.0.0.1:" + port + "/repos/" + s[1] + "/" + s[2] + "/releases/assets/"
                             + Uri.EscapeDataString(s[5]) + "/" + Uri.EscapeDataString(Path.GetFileName(f)) }
                });
                return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "tag_name", s[5] }, { "assets", assets.ToArray() } }));
            }
            // Assets are addressed by tag and file name and always sent as bytes. GitHub uses
            // numeric asset ids and sends the bytes only for Accept application/octet-stream.
            if (s.Length == 7 && s[4] == "assets") return Read(Path.Combine(repo, "releases", s[5], s[6]));
            return null;
        }

        static byte[] Read(string path)
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }
}
