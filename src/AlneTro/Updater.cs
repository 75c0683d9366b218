/*
 * Brings the install folder in line with the files attached to a GitHub release, on a background
 * thread that the UI observes through volatile fields and two Interlocked byte counters. Run
 * fetches the asset list, checks each local file by size plus published SHA-256 or, lacking a
 * hash, by the cached update stamp, then downloads the stale ones in order into resumable ".part"
 * files with up to three attempts each. A tab-separated launcher.cache keyed by file name
 * remembers size, write time, hash and stamp so unchanged files are not hashed again.
 * FatalException stops the run without retry; other exceptions are retried or reported with a
 * generic prefix. Start resets all state before each run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace AlneTro
{
    /// <summary>Arquivo anexado a release publicada no GitHub.</summary>
    internal class Asset
    {
        /// <summary>
        /// Passed through Path.GetFileName, so a release name with folder parts still lands
        /// directly in the install folder; it is also the cache key.
        /// </summary>
        public string Name;     // nome final do arquivo na instalacao
        public long Size;       // tamanho em bytes
        /// <summary>
        /// Null when the release has no "sha256:" digest; IsUpToDate then falls back to comparing
        /// Updated with the cache.
        /// </summary>
        public string Sha256;   // hash hex minusculo, opcional
        public string Url;      // URL de download (release do GitHub)
        /// <summary>
        /// Compared as a raw string with the cached value, never parsed as a date.
        /// </summary>
        public string Updated;  // carimbo de modificacao (ISO 8601)
    }

    /// <summary>Resultado anterior guardado em <c>launcher.cache</c>, por arquivo.</summary>
    internal class CacheEntry
    {
        /// <summary>
        /// Size and Ticks (UTC last write time) describe the local file state the Sha belongs to;
        /// if either differs, the cached hash is ignored.
        /// </summary>
        public long Size;
        public long Ticks;
        public string Sha;
        public string Updated;
    }

    /// <summary>Falha que nao adianta repetir; sera exibida ao jogador.</summary>
    internal class FatalException : Exception
    {
        /// <summary>
        /// Run rethrows it past the retry loop, and its message becomes Error unchanged instead of
        /// getting the generic failure prefix.
        /// </summary>
        public FatalException(string message) : base(message) { }
    }

    /// <summary>
    /// Verifica e atualiza os arquivos do jogo: compara cada arquivo com a
    /// lista publicada (tamanho + SHA-256) e baixa so o que mudou, com
    /// progresso e retentativas. Roda em uma thread de fundo; a tela
    /// apenas le as propriedades expostas.
    /// </summary>
    internal class Updater
    {
        /// <summary>
        /// Sent on every request; the GitHub API refuses requests without a User-Agent header.
        /// </summary>
        private const string UserAgent = "AlneTro/1.0";
        private readonly string dir;
        private readonly string cachePath;

        /// <summary>
        /// Written only by the worker thread and polled by the UI; after a run exactly one of Done
        /// or Failed ends true.
        /// </summary>
        public volatile bool Done;
        public volatile bool Failed;
        public volatile string Status = "Iniciando...";
        public volatile string Detail = "";
        /// <summary>
        /// True while Downloaded and Total do not describe the current work: fetching, checking, or
        /// waiting to retry.
        /// </summary>
        public volatile bool Indeterminate = true;
        public volatile string Error = "";
        /// <summary>
        /// 64-bit values shared across threads, so every access goes through Interlocked to avoid
        /// torn reads in 32-bit processes. Both span all queued files, not one.
        /// </summary>
        public long Downloaded;   // bytes da etapa atual (Interlocked)
        public long Total;        // bytes totais da etapa atual (Interlocked)

        public Updater(string dir)
        {
            this.dir = dir;
            this.cachePath = Path.Combine(dir, "launcher.cache");
        }

        /// <summary>
        /// Every public field is reset before the thread starts, so a stale Done or Error from an
        /// earlier run is not seen.
        /// </summary>
        public void Start()
        {
            Done = false;
            Failed = false;
            Error = "";
            Indeterminate = true;
            Status = "Iniciando...";
            Detail = "";
            Interlocked.Exchange(ref Downloaded, 0);
            Interlocked.Exchange(ref Total, 0);
            // Background thread, so it does not keep the process alive once the window closes.
            new Thread(Run) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Three separate volatile writes, so a reader may briefly see the new Status with the old
        /// Detail.
        /// </summary>
        private void Set(string status, string detail, bool indeterminate)
        {
            Status = status;
            Detail = detail;
            Indeterminate = indeterminate;
        }

        // -------------------------------------------------------------
        private void Run()
        {
            try
            {
                // Created first so the cache and .part files have a folder on a fresh install.
                Directory.CreateDirectory(dir);
                Set("Verificando atualizações...", "", true);
                List<Asset> assets = FetchAssets();
                Dictionary<string, CacheEntry> cache = LoadCache();

                List<Asset> queue = new List<Asset>();
                int processed = 0;
                foreach (Asset a in assets)
                {
                    processed++;
                    Set("Conferindo arquivos...", a.Name + "  (" + processed + "/" + assets.Count + ")", true);
                    // A preserved file that exists is skipped entirely: no hash, no cache update,
                    // never queued. If it is missing it is checked and downloaded like any other.
                    if (Config.IsPreserved(a.Name) && File.Exists(Path.Combine(dir, a.Name))) continue;
                    if (!IsUpToDate(a, cache)) queue.Add(a);
                }
                // IsUpToDate may have stored freshly computed hashes, so saving here keeps them
                // even if a later download fails.
                SaveCache(cache);

                if (queue.Count > 0)
                {
                    // Sum of declared sizes; e.g. queued files of 10 MB and 5 MB give Total 15 MB,
                    // and Downloaded climbs across both.
                    long total = 0;
                    foreach (Asset a in queue) total += a.Size;
                    Interlocked.Exchange(ref Total, total);
                    Interlocked.Exchange(ref Downloaded, 0);

                    int index = 0;
                    foreach (Asset a in queue)
                    {
                        index++;
                        string label = a.Name + "  (arquivo " + index + "/" + queue.Count + ")";
                        Set("Baixando atualização...", label, false);

                        int attempt = 0;
                        while (true)
                        {
                            // Taken before each attempt so a failed attempt's bytes can be rolled
                            // back; Download re-adds the resumed .part length itself, so bytes are
                            // not counted twice.
                            long snapshot = Interlocked.Read(ref Downloaded);
                            try
                            {
                                Download(a);
                                break;
                            }
                            catch (FatalException) { throw; }
                            catch (Exception)
                            {
                                // First and second failures wait 1.5 s and then 3 s before
                                // retrying; the third rethrows to the outer catch.
                                Interlocked.Exchange(ref Downloaded, snapshot);
                                attempt++;
                                if (attempt >= 3) throw;
                                Set("Erro de conexão, tentando de novo (" + attempt + "/2)...", a.Name, true);
                                Thread.Sleep(1500 * attempt);
                                Set("Baixando atualização...", label, false);
                            }
                        }

                        // The entry describes the file just moved into place, with the published
                        // hash (possibly null), so the next run trusts it while size and write
                        // time still match.
                        FileInfo fi = new FileInfo(Path.Combine(dir, a.Name));
                        CacheEntry e = new CacheEntry();
                        e.Size = fi.Length;
                        e.Ticks = fi.LastWriteTimeUtc.Ticks;
                        e.Sha = a.Sha256;
                        e.Updated = a.Updated;
                        cache[a.Name] = e;
                        // Saved after each file so finished downloads are remembered even if a
                        // later one fails.
                        SaveCache(cache);
                    }
                }

                Set(queue.Count > 0 ? "Atualização concluída!" : "Seu jogo já está atualizado.",
                    "Tudo pronto para jogar.", false);
                Done = true;
            }
            catch (FatalException fx)
            {
                Fail(fx.Message);
            }
            catch (Exception ex)
            {
                Fail("Falha na atualização: " + ex.Message);
            }
        }

        private void Fail(string message)
        {
            Error = message;
            Failed = true;
        }

        // -------------------------------------------------------------
        // Lista os arquivos enviados da release no GitHub, com tamanho,
        // carimbo e, quando houver, o SHA-256 publicado.
        // -------------------------------------------------------------
        private List<Asset> FetchAssets()
        {
            // Tag "latest" maps to /releases/latest; any other tag is escaped into
            // /releases/tags/, e.g. "v8.60" gives .../releases/tags/v8.60.
            string url = Config.ApiUrl + "/repos/" + Config.Owner + "/" + Config.Repo
                       + "/releases/" + (Config.Tag == "latest" ? "latest"
                                                                : "tags/" + Uri.EscapeDataString(Config.Tag));
            string json;
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.UserAgent = UserAgent;
                r.Accept = "application/vnd.github+json";
                // Covers getting the response; reading the body uses the request's default
                // ReadWriteTimeout.
                r.Timeout = 20000;
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    json = sr.ReadToEnd();
            }
            catch (WebException wex)
            {
                // Every WebException becomes fatal, so the listing is never retried; 404 and 403
                // get their own messages, anything else the no-connection message.
                HttpWebResponse hr = wex.Response as HttpWebResponse;
                if (hr != null && hr.StatusCode == HttpStatusCode.NotFound)
                    throw new FatalException("Release não encontrada no GitHub. Avise o administrador.");
                if (hr != null && hr.StatusCode == HttpStatusCode.Forbidden)
                    throw new FatalException("Limite do GitHub atingido. Tente novamente em alguns minutos.");
                throw new FatalException("Sem conexão com o servidor de atualização. Verifique sua internet.");
            }

            JavaScriptSerializer js = new JavaScriptSerializer();
            // Raised from the serializer's default limit so a large release listing still
            // deserializes.
            js.MaxJsonLength = int.MaxValue;
            // JSON objects come back as Dictionary<string, object> and arrays as object[]; any
            // other shape leaves items null and ends in the no-files error.
            Dictionary<string, object> release = js.DeserializeObject(json) as Dictionary<string, object>;
            System.Collections.IEnumerable items = null;
            if (release != null && release.ContainsKey("assets"))
                items = release["assets"] as System.Collections.IEnumerable;

            List<Asset> list = new List<Asset>();
            if (items != null)
            {
                foreach (object it in items)
                {
                    Dictionary<string, object> d = it as Dictionary<string, object>;
                    if (d == null) continue;
                    // Assets in any state other than "uploaded" are skipped rather than
                    // downloaded.
                    if (Str(d, "state") != "uploaded") continue;
                    Asset a = new Asset();
                    a.Name = Path.GetFileName(Str(d, "name"));
                    // Indexes directly, so an asset without "size" throws KeyNotFoundException,
                    // which Run reports as a generic failure.
                    a.Size = Convert.ToInt64(d["size"], CultureInfo.InvariantCulture);
                    a.Url = Str(d, "browser_download_url");
                    a.Updated = Str(d, "updated_at");
                    string digest = Str(d, "digest");   // ex.: "sha256:ABC..."
                    // Drops the 7-character "sha256:" prefix and lowercases, matching HashFile's
                    // lowercase hex; other digest kinds leave Sha256 null.
                    if (digest != null && digest.StartsWith("sha256:"))
                        a.Sha256 = digest.Substring(7).ToLowerInvariant();
                    list.Add(a);
                }
            }
            if (list.Count == 0)
                throw new FatalException("A release não tem arquivos anexados.");
            return list;
        }

        /// <summary>
        /// Null for a missing key or JSON null, otherwise the value's ToString, so numbers come
        /// back as text.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? v.ToString() : null;
        }

        /// <summary>
        /// A missing file or size mismatch is stale without hashing. With a published hash, the
        /// cached hash is reused only when cached size and write ticks match the file; otherwise
        /// the file is hashed and its cache entry replaced. Without one, the file counts as current
        /// only if the cache holds the same Updated stamp and size, so a file with no cache entry
        /// is downloaded again.
        /// </summary>
        private bool IsUpToDate(Asset a, Dictionary<string, CacheEntry> cache)
        {
            string path = Path.Combine(dir, a.Name);
            FileInfo fi = new FileInfo(path);
            if (!fi.Exists || fi.Length != a.Size) return false;

            CacheEntry c;
            cache.TryGetValue(a.Name, out c);

            if (a.Sha256 != null)
            {
                string local = null;
                if (c != null && c.Size == fi.Length && c.Ticks == fi.LastWriteTimeUtc.Ticks)
                    local = c.Sha;
                if (local == null)
                {
                    local = HashFile(path);
                    CacheEntry e = new CacheEntry();
                    e.Size = fi.Length;
                    e.Ticks = fi.LastWriteTimeUtc.Ticks;
                    e.Sha = local;
                    e.Updated = a.Updated;
                    cache[a.Name] = e;
                }
                return local == a.Sha256;
            }
            return c != null && c.Updated == a.Updated && c.Size == fi.Length;
        }

        private static string HashFile(string path)
        {
            // 1 MB read buffer; FileShare.Read lets other readers keep the file open while it is
            // hashed.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // -------------------------------------------------------------
        private void Download(Asset a)
        {
            // Data goes to name.part and replaces the real file only after size and hash pass, so
            // an interrupted download never leaves a half-written game file.
            string path = Path.Combine(dir, a.Name);
            string part = path + ".part";

            // An existing .part is resumed; one longer than the asset cannot belong to it and is
            // restarted from zero.
            long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (offset > a.Size) { File.Delete(part); offset = 0; }

            if (offset < a.Size)
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(a.Url);
                r.UserAgent = UserAgent;
                r.Timeout = 30000;
                r.ReadWriteTimeout = 30000;
                r.AllowAutoRedirect = true;
                // Asks for bytes from offset to the end; e.g. a 4 MB .part of a 10 MB asset
                // requests from byte 4,194,304 on.
                if (offset > 0) r.AddRange(offset);

                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                {
                    // A server that ignores the range answers with the whole file, so offset drops
                    // to 0 and the .part is recreated instead of appended to.
                    if (offset > 0 && resp.StatusCode != HttpStatusCode.PartialContent) offset = 0;
                    // Resumed bytes count as downloaded so the bar continues where the previous
                    // attempt stopped.
                    Interlocked.Add(ref Downloaded, offset);
                    using (Stream rs = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create,
                                                          FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[64 * 1024];
                        int read;
                        while ((read = rs.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            fs.Write(buffer, 0, read);
                            Interlocked.Add(ref Downloaded, read);
                        }
                    }
                }
            }
            else
            {
                // The .part is already complete; only verification and the move remain.
                Interlocked.Add(ref Downloaded, offset);
            }

            // A plain Exception, so Run rolls back the counter and retries.
            if (new FileInfo(part).Length != a.Size)
                throw new Exception("Download incompleto de " + a.Name + ".");

            if (a.Sha256 != null)
            {
                Detail = "Verificando " + a.Name + "...";
                // A mismatching .part is deleted so the retry starts from zero instead of resuming
                // bad bytes.
                if (HashFile(part) != a.Sha256)
                {
                    File.Delete(part);
                    throw new Exception("Arquivo corrompido: " + a.Name);
                }
            }

            // The old file is deleted first because File.Move fails when the target exists; any
            // failure here, such as the file being in use, is fatal.
            try
            {
                if (File.Exists(path)) File.Delete(path);
                File.Move(part, path);
            }
            catch (Exception)
            {
                throw new FatalException("Não foi possível gravar " + a.Name + ". Feche o jogo e tente novamente.");
            }
        }

        // -------------------------------------------------------------
        private Dictionary<string, CacheEntry> LoadCache()
        {
            // Each line is name, size, ticks, sha and updated, separated by tabs; lines with fewer
            // than five fields are skipped, and any parse error empties the whole cache so every
            // file is checked afresh.
            Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>();
            try
            {
                if (!File.Exists(cachePath)) return cache;
                foreach (string line in File.ReadAllLines(cachePath))
                {
                    string[] p = line.Split('\t');
                    if (p.Length < 5) continue;
                    CacheEntry e = new CacheEntry();
                    e.Size = long.Parse(p[1], CultureInfo.InvariantCulture);
                    e.Ticks = long.Parse(p[2], CultureInfo.InvariantCulture);
                    // An empty field reads back as null, matching how SaveCache writes a null Sha.
                    e.Sha = p[3].Length > 0 ? p[3] : null;
                    e.Updated = p[4];
                    cache[p[0]] = e;
                }
            }
            catch (Exception) { cache.Clear(); }
            return cache;
        }

        /// <summary>
        /// Rewrites the whole file each call; write errors are swallowed, so the worst outcome is
        /// re-hashing on the next run.
        /// </summary>
        private void SaveCache(Dictionary<string, CacheEntry> cache)
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, CacheEntry> kv in cache)
                {
                    CacheEntry e = kv.Value;
                    lines.Add(kv.Key + "\t" + e.Size.ToString(CultureInfo.InvariantCulture)
                                     + "\t" + e.Ticks.ToString(CultureInfo.InvariantCulture)
                                     + "\t" + (e.Sha ?? "") + "\t" + (e.Updated ?? ""));
                }
                File.WriteAllLines(cachePath, lines.ToArray());
            }
            catch (Exception) { }
        }

    }
}
