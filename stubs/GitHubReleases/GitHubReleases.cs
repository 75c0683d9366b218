// SUBSTITUTO (stand-in) da parte da API de releases do GitHub que o
// launcher usa, para testes e ensaios sem internet. Serve em 127.0.0.1
// as releases montadas a partir dos arquivos de PASTA/DONO/REPO/TAG/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace GitHubReleases
{
    /// <summary>Servidor HTTP local que imita as releases do GitHub.</summary>
    public class ReleaseServer
    {
        private readonly string folder;
        private readonly int port;
        private HttpListener listener;

        // false: omite "digest", como nos arquivos enviados antes de o GitHub publica-lo.
        public volatile bool Digests = true;

        public ReleaseServer(string folder, int port)
        {
            this.folder = folder;
            this.port = port;
        }

        public void Start()
        {
            HttpListener l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            listener = l;
            new Thread(delegate () { Serve(l); }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve(HttpListener l)
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch (Exception) { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Console.WriteLine("erro: " + ex.Message); }
                ctx.Response.Close();
            }
        }

        // -------------------------------------------------------------
        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerResponse resp = ctx.Response;
            // Of the request headers, only Range is read. The GitHub API also refuses requests
            // that carry no User-Agent header, which this stub accepts.
            string range = ctx.Request.Headers["Range"];
            Console.WriteLine(ctx.Request.Url.AbsolutePath + (range != null ? "  Range: " + range : ""));

            string[] p = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
            for (int i = 0; i < p.Length; i++) p[i] = Uri.UnescapeDataString(p[i]);

            // /repos/DONO/REPO/releases/latest  ou  /repos/DONO/REPO/releases/tags/TAG
            if (p.Length >= 5 && p[0] == "repos" && p[3] == "releases")
            {
                string repo = Path.Combine(folder, p[1], p[2]);
                string tag = p.Length == 5 && p[4] == "latest" ? Latest(repo)
                           : p.Length == 6 && p[4] == "tags" ? p[5] : null;
                if (tag != null && Directory.Exists(Path.Combine(repo, tag)))
                {
                    string download = "http://" + ctx.Request.Url.Authority + "/" + p[1] + "/" + p[2]
                                    + "/releases/download/" + Uri.EscapeDataString(tag) + "/";
                    // The JSON holds only an assets list with name, size, state,
                    // browser_download_url, updated_at and, when Digests is set, digest. A GitHub
                    // release object also has fields such as id and tag_name, which this stub
                    // leaves out.
                    SendText(resp, 200, ReleaseJson(Path.Combine(repo, tag), download));
                    return;
                }
            }
            // /DONO/REPO/releases/download/TAG/NOME
            else if (p.Length == 6 && p[2] == "releases" && p[3] == "download"
                     && File.Exists(Path.Combine(folder, p[0], p[1], p[4], p[5])))
            {
                // The file is sent from this same address, whereas GitHub answers a
                // browser_download_url with a redirect to another host that serves the bytes.
                SendFile(resp, Path.Combine(folder, p[0], p[1], p[4], p[5]), range);
                return;
            }
            SendText(resp, 404, "{\"message\":\"Not Found\"}");
        }

        // A pasta de tag gravada por ultimo faz o papel da release "latest".
        private static string Latest(string repo)
        {
            if (!Directory.Exists(repo)) return null;
            string latest = null;
            DateTime when = DateTime.MinValue;
            foreach (string d in Directory.GetDirectories(repo))
            {
                DateTime t = Directory.GetLastWriteTimeUtc(d);
                if (latest == null || t > when) { latest = Path.GetFileName(d); when = t; }
            }
            return latest;
        }

        private string ReleaseJson(string dir, string download)
        {
            List<object> assets = new List<object>();
            foreach (string file in Directory.GetFiles(dir))
            {
                FileInfo fi = new FileInfo(file);
                Dictionary<string, object> a = new Dictionary<string, object>();
                a["name"] = fi.Name;
                a["size"] = fi.Length;
                a["state"] = "uploaded";
                a["browser_download_url"] = download + Uri.EscapeDataString(fi.Name);
                a["updated_at"] = fi.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                if (Digests) a["digest"] = "sha256:" + Sha256(file);
                assets.Add(a);
            }
            Dictionary<string, object> release = new Dictionary<string, object>();
            release["assets"] = assets;
            return new JavaScriptSerializer().Serialize(release);
        }

        private static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // -------------------------------------------------------------
        // Bytes do arquivo; "Range: bytes=N-" responde 206 a partir de N.
        // -------------------------------------------------------------
        private static void SendFile(HttpListenerResponse resp, string path, string range)
        {
            using (FileStream fs = File.OpenRead(path))
            {
                long start = 0;
                if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
                    start = long.Parse(range.Substring(6, range.Length - 7), CultureInfo.InvariantCulture);
                if (start > 0)
                {
                    resp.StatusCode = 206;
                    resp.AddHeader("Content-Range", "bytes " + start + "-" + (fs.Length - 1) + "/" + fs.Length);
                    fs.Seek(start, SeekOrigin.Begin);
                }
                resp.ContentType = "application/octet-stream";
                resp.ContentLength64 = fs.Length - start;
                fs.CopyTo(resp.OutputStream);
            }
        }

        private static void SendText(HttpListenerResponse resp, int status, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            resp.StatusCode = status;
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
        }
    }

    internal static class Program
    {
        // uso: GitHubReleases.exe PASTA PORTA [--sem-digest]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("uso: GitHubReleases.exe PASTA PORTA [--sem-digest]");
                return 2;
            }
            ReleaseServer server = new ReleaseServer(args[0], int.Parse(args[1], CultureInfo.InvariantCulture));
            server.Digests = Array.IndexOf(args, "--sem-digest") < 0;
            server.Start();
            Console.WriteLine("Servindo " + args[0] + " em http://127.0.0.1:" + args[1] + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
