// Stand-in for the releases feed (the GitHub releases JSON of the firmware and plugin releases):
// serves a folder on 127.0.0.1, each subfolder a release named by its tag, each file in it an asset.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ObvaRo.Cube.StandIns
{
    public sealed class ReleaseFeedStandIn : IDisposable
    {
        private readonly string _folder;
        private readonly string _prefix;
        private readonly HttpListener _listener = new HttpListener();

        public ReleaseFeedStandIn(string folder, int port)
        {
            _folder = Path.GetFullPath(folder);
            _prefix = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(_prefix);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        /// <summary>The feed's address, for the plugin's OBVARO_RELEASES_URL.</summary>
        public string ReleasesUrl => _prefix + "releases";

        /// <summary>Serves the feed until Enter is pressed: ObvaRo.Cube.StandIns.exe FOLDER [PORT].</summary>
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ObvaRo.Cube.StandIns.exe FOLDER [PORT]");
                Environment.Exit(2);
            }
            using (var feed = new ReleaseFeedStandIn(args[0], args.Length > 1 ? int.Parse(args[1]) : 8765))
            {
                Console.WriteLine($"Serving {args[0]} as {feed.ReleasesUrl}; press Enter to stop.");
                Console.ReadLine();
            }
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }  // stopped
                try { Answer(context); }
                catch { context.Response.Abort(); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Trim('/');
            var response = context.Response;
            byte[] body;
            if (path == "releases")
            {
                response.ContentType = "application/json";
                body = Encoding.UTF8.GetBytes(Releases().ToString());
            }
            else
            {
                // download/<tag>/<file>
                string[] parts = path.Split('/');
                string file = parts.Length == 3 && parts[0] == "download" ? Path.Combine(_folder, parts[1], parts[2]) : null;
                if (file == null || !File.Exists(file))
                {
                    response.StatusCode = 404;
                    response.Close();
                    return;
                }
                response.ContentType = "application/octet-stream";
                body = File.ReadAllBytes(file);
            }
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        /// <summary>
        /// Releases are listed by tag name, ordinal and descending, so v9 comes before v10, and any
        /// tag with a hyphen counts as a prerelease; GitHub instead sorts by creation date, takes
        /// the prerelease flag from the release itself and pages the list 30 at a time, where this
        /// stub sends every release in one answer.
        /// </summary>
        private JArray Releases() =>
            new JArray(Directory.GetDirectories(_folder).OrderByDescending(d => d, StringComparer.Ordinal).Select(dir =>
            {
                string tag = Path.GetFileName(dir);
                return new JObject
                {
                    ["tag_name"] = tag,
                    ["prerelease"] = tag.Contains("-"),
                    ["assets"] = new JArray(Directory.GetFiles(dir).Select(f => new JObject
                    {
                        ["name"] = Path.GetFileName(f),
                        ["browser_download_url"] = _prefix + "download/" + Uri.EscapeDataString(tag) + "/" + Uri.EscapeDataString(Path.GetFileName(f)),
                    })),
                };
            }));

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
