/*
 * Downloads and installs game client files listed in an RSA-signed XML manifest fetched over
 * HTTPS, keeping every write inside one client directory. CheckReadinessAsync and RunAsync both
 * fetch the manifest and its ".sig" companion through RequestBytes, check the signature with
 * VerifyManifest, and turn the same bytes into PatchFile entries with ParseManifest, which
 * resolves each path through SafeDestination. Entries whose local file already matches size and
 * SHA-256 are skipped. The rest are either counted (CheckReadinessAsync) or, in RunAsync,
 * downloaded into a staging folder, hash-checked, and only then moved over the live files with
 * backups. If installing fails partway, the files already applied are undone in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using System.Xml.Linq;

namespace MitaVia
{
    public sealed class SecureUpdater
    {
        /// <summary>
        /// Allowed first path segments; SafeDestination compares the lower-cased first segment
        /// against this list, so "Textures/a.utx" passes while "launcher.exe" (only one segment) or
        /// "bin/x.dll" is rejected.
        /// </summary>
        private static readonly string[] Folders = {
            "system","animations","staticmeshes","maps","mapspatch",
            "music","sounds","textures","systextures","video","voice",
            "l2text","l2text_classic"
        };
        /// <summary>
        /// Absolute client root set once by the constructor; destination, staging and backup paths
        /// are all built from it.
        /// </summary>
        private readonly string baseDir;

        public SecureUpdater(string dir)
        {
            // Resolving to a full path here lets SafeDestination compare resolved destinations
            // against an absolute prefix.
            baseDir = Path.GetFullPath(dir);
        }

        /// <summary>
        /// Returns false rather than throwing for any bad input; the size caps (8 MiB manifest, 16
        /// KiB signature) match the limits the callers pass to RequestBytes.
        /// </summary>
        public static bool VerifyManifest(byte[] manifest, byte[] sigData)
        {
            if (manifest == null || sigData == null || manifest.Length == 0 ||
                manifest.Length > 8 * 1024 * 1024 || sigData.Length == 0 ||
                sigData.Length > 16 * 1024)
            {
                return false;
            }
            try
            {
                // The signature file holds Base64 text, so surrounding whitespace such as a
                // trailing newline is trimmed; malformed Base64 throws and the catch below turns
                // that into false.
                byte[] sig = Convert.FromBase64String(
                    Encoding.ASCII.GetString(sigData).Trim());
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key from being stored in a machine key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString("<RSAKeyValue><Modulus>3Gtq3vb+6gFBnb4S5Ge9aX5Eq/C9MPROP4yvVKyQSOqF8B7JliZ59nCgKzUH014vrP+InCKfZZduiL9rSCguqTPgRQAnGTCoV2uVOrvN5/lLVa+wXvY1Vn1+AM8ZqStcO59hH7Fr4gdFyBkuEd9gVFgmGK44idRxCZrE9LqHgK+hniAV++1O//T0o4Fcpg2AUM4xlY63s81CdVzCuPZcndrWgv3puUpGDT1xlPEP0phL5PvVRjCfVL5pb0oiedlBLCrP9dNeTaernN0HFkrGyXO9dbmKROFKkORFnzQqJL+bJZLMiSJHAJhtRCQoKkUtdAz1hu1A7N9tHpHGE0vyBQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                    // Checks a PKCS#1 v1.5 RSA signature over the SHA-256 digest of the exact
                    // manifest bytes; callers parse these same bytes afterwards, so what gets
                    // applied is what was signed.
                    return rsa.VerifyData(manifest,
                        CryptoConfig.MapNameToOID("SHA256"), sig);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Accepts only absolute https URIs with no user info and no fragment; on rejection the out
        /// value stays null.
        /// </summary>
        public static bool HttpsUri(string raw, out Uri uri)
        {
            uri = null;
            Uri candidate;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out candidate) ||
                candidate.Scheme != Uri.UriSchemeHttps ||
                !string.IsNullOrEmpty(candidate.UserInfo) ||
                !string.IsNullOrEmpty(candidate.Fragment))
            {
                return false;
            }
            uri = candidate;
            return true;
        }

        private static bool GameRunning()
        {
            // Any running process named "l2" counts as the game; RunAsync checks this before and
            // between each phase and aborts if it is found.
            return Process.GetProcessesByName("l2").Length > 0;
        }

        /// <summary>
        /// Maps a manifest-relative path to an absolute path under baseDir or throws
        /// InvalidDataException. Checks run in layers: path syntax, then the resolved prefix, then
        /// reparse points on the target and its existing ancestors.
        /// </summary>
        private string SafeDestination(string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) ||
                relative.StartsWith("/") || relative.StartsWith("\\"))
            {
                throw new InvalidDataException(
                    "Caminho vazio ou absoluto no patch.");
            }
            // Both separators are unified first so "system\\a" and "system/a" split into the same
            // segments.
            string normalized = relative.Replace('\\', '/');
            string[] parts = normalized.Split(new[] { '/' });
            // Rejects empty segments (from "a//b" or a trailing slash), "." and "..", and segments
            // with characters invalid in file names; for example "system/../x" fails on "..".
            if (parts.Length < 2 || !Folders.Contains(parts[0].ToLowerInvariant()) ||
                parts.Any(p => string.IsNullOrWhiteSpace(p) || p == "." || p == ".." ||
                    p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            {
                throw new InvalidDataException(
                    "Caminho inseguro no patch: " + relative);
            }
            string destination = Path.GetFullPath(Path.Combine(baseDir,
                normalized.Replace('/', Path.DirectorySeparatorChar)));
            // Appending the separator keeps a sibling such as "C:\\Game2" from matching a root of
            // "C:\\Game"; the comparison ignores case.
            string root = baseDir.TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar;
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Patch tentou escapar da pasta do cliente.");
            }

            // Walks up from the destination's parent, rejecting any existing directory that is a
            // reparse point (symbolic link or junction), because such a link would send the write
            // somewhere other than the checked path; directories not created yet are skipped.
            var parent = Path.GetDirectoryName(destination);
            while (parent != null)
            {
                if (Directory.Exists(parent) &&
                    (File.GetAttributes(parent) &
                     FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException(
                        "Link simbolico ou junction nao permitido: " + relative);
                }
                // baseDir itself has just been checked; its own ancestors are not inspected.
                if (parent.Equals(baseDir, StringComparison.OrdinalIgnoreCase))
                    break;
                parent = Path.GetDirectoryName(parent);
            }
            // A destination file that is itself a reparse point is rejected as well.
            if (File.Exists(destination) &&
                (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException(
                    "Arquivo redirecionado no cliente: " + relative);
            }
            return destination;
        }

        /// <summary>
        /// Parses manifest bytes into entries and throws on the first invalid one, so a manifest is
        /// accepted whole or not at all. The root must have the expected name and a version
        /// attribute; each file child needs path, size and sha256 attributes, with source optional.
        /// </summary>
        public List<PatchFile> ParseManifest(byte[] bytes)
        {
            XDocument doc;
            // DTDs are prohibited and no resolver is set, so no entity expansion or external fetch
            // happens; the character cap mirrors the 8 MiB byte cap.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 8 * 1024 * 1024
            };
            using (var memory = new MemoryStream(bytes))
            using (XmlReader reader = XmlReader.Create(memory, settings))
            {
                doc = XDocument.Load(reader);
            }
            if (doc.Root == null || doc.Root.Name.LocalName != "zentaBexUpdates")
                throw new InvalidDataException("Manifest com formato invalido.");
            // Version is only validated here (non-blank, at most 100 characters);
            // CheckReadinessAsync rereads it separately.
            string manifestVersion = (string)doc.Root.Attribute("version");
            if (string.IsNullOrWhiteSpace(manifestVersion) ||
                manifestVersion.Length > 100)
            {
                throw new InvalidDataException("Versao de patch invalida.");
            }
            var result = new List<PatchFile>();
            var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in doc.Root.Elements("file"))
            {
                // Caps the manifest at 50,000 file entries.
                if (result.Count >= 50000)
                    throw new InvalidDataException(
                        "Manifest excede limite de arquivos.");
                // A missing path or hash becomes "", which then fails the later checks; the hash
                // is upper-cased so the hex test only needs A to F.
                var item = new PatchFile
                {
                    Path = (string)node.Attribute("path") ?? "",
                    Hash = ((string)node.Attribute("sha256") ?? "").ToUpperInvariant()
                };
                // A missing size attribute yields null, which TryParse rejects; accepted sizes run
                // from 0 to 8 GiB inclusive.
                if (!long.TryParse((string)node.Attribute("size"), out item.Size) ||
                    item.Size < 0 || item.Size > 8L * 1024 * 1024 * 1024)
                {
                    throw new InvalidDataException("Tamanho de arquivo invalido.");
                }
                if (item.Hash.Length != 64 ||
                    !item.Hash.All(c => (c >= '0' && c <= '9') ||
                        (c >= 'A' && c <= 'F')))
                {
                    throw new InvalidDataException("SHA256 invalido: " + item.Path);
                }
                // Destination is resolved now so RunAsync's integrity pass can use it directly.
                item.Destination = SafeDestination(item.Path);
                string source = ((string)node.Attribute("source") ?? "").Trim();
                // A present source must be exactly the content-addressed location of the hash, for
                // example hash "AB12..." gives "objects/sha256/ab12..."; without a source the file
                // is fetched by its own path.
                string expected = "objects/sha256/" + item.Hash.ToLowerInvariant();
                if (source.Length > 0 &&
                    !string.Equals(source, expected, StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "Endereco de objeto invalido: " + item.Path);
                }
                item.Source = source.Length > 0 ? expected : item.Path;
                // Duplicates are detected ignoring case after separator normalization, so
                // "System/a" and "system\\a" collide.
                if (!unique.Add(item.Path.Replace('\\', '/')))
                    throw new InvalidDataException("Arquivo repetido no manifest.");
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Stage is set only by RunAsync during download; Destination is set by ParseManifest and
        /// resolved again just before installing.
        /// </summary>
        public sealed class PatchFile
        {
            public string Path;
            public long Size;
            public string Hash;
            public string Source;
            public string Destination;
            public string Stage;
        }

        /// <summary>
        /// Undo record for one installed file: Created means no file existed before, so undo
        /// deletes it; otherwise Backup holds the previous contents.
        /// </summary>
        private sealed class AppliedFile
        {
            public string Destination;
            public string Backup;
            public bool Created;
        }

        /// <summary>
        /// Result of CheckReadinessAsync: PendingFiles and PendingBytes count entries whose local
        /// copy is missing or differs.
        /// </summary>
        public sealed class Readiness
        {
            public string Version;
            public int PublishedFiles;
            public int PendingFiles;
            public long PendingBytes;
        }

        /// <summary>
        /// Returns uppercase hex without dashes; callers compare it to manifest hashes ignoring
        /// case.
        /// </summary>
        private static string HexHash(string file)
        {
            using (FileStream stream = File.OpenRead(file))
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(stream))
                    .Replace("-", "");
            }
        }

        private static Uri FileUri(Uri baseUrl, string relative)
        {
            string encoded = string.Join("/",
                relative.Replace('\\', '/').Split(new[] { '/' })
                    .Select(x => Uri.EscapeDataString(x)).ToArray());
            // A trailing slash makes the relative path append to the base instead of replacing its
            // last segment.
            Uri dir = new Uri(baseUrl.AbsoluteUri.TrimEnd('/') + "/");
            Uri full = new Uri(dir, encoded);
            // The resolved URI must stay on https with the base's host and port.
            if (full.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(full.Host, dir.Host, StringComparison.OrdinalIgnoreCase) ||
                full.Port != dir.Port)
            {
                throw new InvalidDataException("Servidor de arquivos invalido.");
            }
            return full;
        }

        /// <summary>
        /// Reads a whole response into memory, up to max bytes. The declared Content-Length is
        /// checked first, then the actual byte count, because the header may be missing or wrong; a
        /// non-success status throws.
        /// </summary>
        private static async Task<byte[]> RequestBytes(HttpClient http,
            Uri uri, long max)
        {
            using (HttpResponseMessage response = await http.GetAsync(uri,
                HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentLength.HasValue &&
                    response.Content.Headers.ContentLength.Value > max)
                {
                    throw new InvalidDataException(
                        "Resposta remota excede limite permitido.");
                }
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (MemoryStream memory = new MemoryStream())
                {
                    byte[] buffer = new byte[32768];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked before writing, so the buffer never holds more than max bytes.
                        if (memory.Length + read > max)
                            throw new InvalidDataException(
                                "Resposta remota muito grande.");
                        memory.Write(buffer, 0, read);
                    }
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// Below 1024 gives plain bytes, below 1 MiB gives KB, otherwise MB, with one decimal in
        /// the current culture's format; 1536 gives "1.5 KB" and 3145728 gives "3.0 MB".
        /// </summary>
        private static string HumanSize(long size)
        {
            if (size < 1024 * 1024) return (size < 1024) ? size + " bytes" :
                (size / 1024.0).ToString("0.0") + " KB";
            return (size / 1048576.0).ToString("0.0") + " MB";
        }

        /// <summary>
        /// Read-only check that reports how many manifest files are missing or differ locally,
        /// without downloading files or prompting. Both URLs must be https, share host and port,
        /// and carry no user info or fragment.
        /// </summary>
        public async Task<Readiness> CheckReadinessAsync(Uri manifestUrl,
            Uri filesBaseUrl, Action<string> status)
        {
            if (manifestUrl == null || filesBaseUrl == null ||
                manifestUrl.Scheme != Uri.UriSchemeHttps ||
                filesBaseUrl.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(manifestUrl.Host, filesBaseUrl.Host,
                    StringComparison.OrdinalIgnoreCase) ||
                manifestUrl.Port != filesBaseUrl.Port ||
                !string.IsNullOrEmpty(manifestUrl.UserInfo) ||
                !string.IsNullOrEmpty(filesBaseUrl.UserInfo) ||
                !string.IsNullOrEmpty(manifestUrl.Fragment) ||
                !string.IsNullOrEmpty(filesBaseUrl.Fragment))
            {
                throw new InvalidOperationException(
                    "Endereco HTTPS de patches invalido.");
            }
            // This setting is process-wide and also affects other connections made in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // With redirects off, every response comes from the checked host; a 3xx response fails
            // EnsureSuccessStatusCode.
            using (HttpMessageHandler handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            })
            using (HttpClient http = new HttpClient(handler))
            {
                http.Timeout = TimeSpan.FromSeconds(20);
                status.Invoke("Consultando atualizacoes assinadas...");
                byte[] bytes = await RequestBytes(http, manifestUrl,
                    8L * 1024 * 1024);
                // The signature lives at the manifest URL plus ".sig", so ".../updates.xml" pairs
                // with ".../updates.xml.sig".
                byte[] sig = await RequestBytes(http,
                    new Uri(manifestUrl.AbsoluteUri + ".sig"), 16L * 1024);
                if (!VerifyManifest(bytes, sig))
                    throw new InvalidDataException(
                        "Manifesto nao passou na verificacao de assinatura digital.");
                List<PatchFile> files = ParseManifest(bytes);
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 8 * 1024 * 1024
                };
                // Version is reread from the same verified bytes; ParseManifest has already
                // rejected a missing root or version.
                string version;
                using (MemoryStream memory = new MemoryStream(bytes))
                using (XmlReader reader = XmlReader.Create(memory, settings))
                {
                    XDocument doc = XDocument.Load(reader);
                    version = (string)doc.Root.Attribute("version") ?? "";
                }
                var readiness = new Readiness {
                    Version = version,
                    PublishedFiles = files.Count
                };
                for (int index = 0; index < files.Count; index++)
                {
                    var entry = files[index];
                    // Throttles status messages to the first file, every 25th and the last; with
                    // 60 files that is 1, 25, 50 and 60.
                    if (index == 0 || (index + 1) % 25 == 0 ||
                        index == files.Count - 1)
                    {
                        status.Invoke("Conferindo patches " + (index + 1) + "/" +
                            files.Count + "...");
                    }
                    string destination = SafeDestination(entry.Path);
                    // Hashing runs on the thread pool; the existence and size tests come first, so
                    // a mismatch skips hashing entirely.
                    bool ok = await Task.Run(() => File.Exists(destination) &&
                        new FileInfo(destination).Length == entry.Size &&
                        string.Equals(HexHash(destination), entry.Hash,
                            StringComparison.OrdinalIgnoreCase));
                    if (!ok)
                    {
                        readiness.PendingFiles++;
                        readiness.PendingBytes += entry.Size;
                    }
                }
                return readiness;
            }
        }

        /// <summary>
        /// Runs the full update: verify the manifest, find mismatched files, ask the user, download
        /// and hash-check everything into staging, then install with backups and roll back on
        /// failure. Nothing in the client folder is replaced until every download has passed its
        /// hash.
        /// </summary>
        public async Task RunAsync(Uri manifestUrl, Uri filesBaseUrl,
            Action<string> status, Action<double> progress)
        {
            if (GameRunning())
                throw new InvalidOperationException(
                    "Feche o Lineage II antes de atualizar.");
            // Manifest and file server must both be https with the same host and port.
            if (manifestUrl.Scheme != Uri.UriSchemeHttps ||
                filesBaseUrl.Scheme != Uri.UriSchemeHttps ||
                manifestUrl.Host != filesBaseUrl.Host ||
                manifestUrl.Port != filesBaseUrl.Port)
            {
                throw new InvalidOperationException(
                    "Endereco de atualizacao nao confiavel.");
            }
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (HttpMessageHandler handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            })
            using (HttpClient http = new HttpClient(handler))
            {
                // A ten-minute timeout applies to each request made through this client, to allow
                // for large files.
                http.Timeout = TimeSpan.FromMinutes(10);
                status.Invoke("Obtendo manifest assinado...");
                byte[] bytes = await RequestBytes(http, manifestUrl,
                    8L * 1024 * 1024);
                byte[] sig = await RequestBytes(http,
                    new Uri(manifestUrl.AbsoluteUri + ".sig"), 16L * 1024);
                if (!VerifyManifest(bytes, sig))
                    throw new InvalidDataException(
                        "Assinatura do manifest invalida. Nenhum arquivo foi alterado.");
                var files = ParseManifest(bytes);
                var pending = new List<PatchFile>();
                for (int index = 0; index < files.Count; index++)
                {
                    var entry = files[index];
                    // Uses the destination ParseManifest already resolved and checked.
                    string destination = entry.Destination;
                    status.Invoke("Verificando integridade " + (index + 1) + "/" +
                        files.Count);
                    bool matches = await Task.Run(() => File.Exists(destination) &&
                        new FileInfo(destination).Length == entry.Size &&
                        string.Equals(HexHash(destination), entry.Hash,
                            StringComparison.OrdinalIgnoreCase));
                    if (!matches) pending.Add(entry);
                }
                // Nothing pending; an empty manifest is reported separately because then no local
                // file was checked at all.
                if (pending.Count == 0)
                {
                    progress(100);
                    status.Invoke(files.Count == 0
                        ? "Sem atualizacoes pendentes. Cliente base nao foi verificado."
                        : "Patches verificados: todos os arquivos estao atualizados.");
                    return;
                }
                // Sum of pending sizes, used for the confirmation text and as the progress
                // denominator.
                long totalDownload = pending.Sum(p => p.Size);
                // Blocks until the user answers; any answer but Yes returns before staging is
                // created.
                var answer = MessageBox.Show(
                    "Atualizacao verificada e assinada.\n\nArquivos que precisam ser instalados ou reparados: " +
                    pending.Count + "\nDownload: " + HumanSize(totalDownload) +
                    "\n\nDeseja continuar? Uma copia dos arquivos antigos sera preservada.",
                    "ZentaBex - Atualizacao",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (answer != MessageBoxResult.Yes)
                {
                    status.Invoke("Atualizacao cancelada. Nenhum arquivo modificado.");
                    return;
                }
                // Checked again because the game may have started while the dialog was open.
                if (GameRunning())
                    throw new InvalidOperationException(
                        "O jogo foi iniciado. Feche-o e tente novamente.");

                // Staging gets a fresh GUID folder per run; the backup folder name is a
                // yyyyMMdd_HHmmss_fff timestamp plus eight hex characters of a GUID.
                string staging = Path.Combine(baseDir, "GLLauncherStaging",
                    Guid.NewGuid().ToString("N"));
                string backup = Path.Combine(baseDir, "GLLauncherBackups",
                    DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" +
                    Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(staging);
                long downloaded = 0;
                // The finally block removes staging however this phase ends.
                try
                {
                    foreach (var file in pending)
                    {
                        if (GameRunning())
                            throw new InvalidOperationException(
                                "O jogo foi aberto durante o download.");
                        status.Invoke("Baixando: " + file.Path);
                        // The staged copy mirrors the manifest path under staging; that path
                        // already passed SafeDestination in ParseManifest.
                        file.Stage = Path.Combine(staging,
                            file.Path.Replace('/', Path.DirectorySeparatorChar)
                                .Replace('\\', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(file.Stage));
                        Uri fileUrl = FileUri(filesBaseUrl, file.Source);

                        // A declared length must equal the manifest size exactly, not merely stay
                        // under it.
                        using (HttpResponseMessage response = await http.GetAsync(
                            fileUrl, HttpCompletionOption.ResponseHeadersRead))
                        {
                            response.EnsureSuccessStatusCode();
                            if (response.Content.Headers.ContentLength.HasValue &&
                                response.Content.Headers.ContentLength.Value !=
                                    file.Size)
                            {
                                throw new InvalidDataException(
                                    "Tamanho remoto invalido: " + file.Path);
                            }
                            // CreateNew fails if the staged file already exists instead of
                            // appending to or overwriting it.
                            using (Stream input = await response.Content
                                    .ReadAsStreamAsync())
                            using (FileStream output = new FileStream(file.Stage,
                                FileMode.CreateNew, FileAccess.Write,
                                FileShare.None, 65536, true))
                            {
                                byte[] buffer = new byte[65536];
                                int read;
                                long fileBytes = 0;
                                while ((read = await input.ReadAsync(buffer, 0,
                                    buffer.Length)) > 0)
                                {
                                    await output.WriteAsync(buffer, 0, read);
                                    fileBytes += read;
                                    // Checked after writing, so at most one buffer past the
                                    // expected size reaches the staged file, which is discarded
                                    // with staging.
                                    if (fileBytes > file.Size)
                                        throw new InvalidDataException(
                                            "Arquivo remoto maior que o manifest.");
                                    // Progress covers all pending bytes and is skipped when they
                                    // total zero; with 400 bytes pending, 100 already done and 50
                                    // of the current file, it reports 37.5.
                                    if (totalDownload > 0)
                                    {
                                        progress(Math.Min(100,
                                            (downloaded + fileBytes) * 100.0 /
                                            totalDownload));
                                    }
                                }
                                // A body shorter than the manifest size is rejected.
                                if (fileBytes != file.Size)
                                    throw new InvalidDataException(
                                        "Download incompleto: " + file.Path);
                                downloaded += fileBytes;
                            }
                        }
                        // Hashes the complete staged file; a mismatch aborts before any live file
                        // is touched.
                        bool valid = await Task.Run(
                            () => string.Equals(HexHash(file.Stage), file.Hash,
                                StringComparison.OrdinalIgnoreCase));
                        if (!valid)
                            throw new InvalidDataException(
                                "SHA256 incorreto: " + file.Path +
                                ". Nada foi instalado.");
                    }
                    if (GameRunning())
                        throw new InvalidOperationException(
                            "O jogo foi iniciado durante a verificacao.");
                    status.Invoke("Downloads validados. Aplicando arquivos...");

                    // Applied operations are kept in order so the catch block can undo them in
                    // reverse.
                    var applied = new List<AppliedFile>();
                    try
                    {
                        foreach (var file in pending)
                        {
                            if (GameRunning())
                                throw new InvalidOperationException(
                                    "Jogo aberto durante a instalacao. Tentando rollback.");
                            // Resolved again right before writing so the reparse-point checks
                            // reflect the disk as it is now.
                            file.Destination = SafeDestination(file.Path);
                            Directory.CreateDirectory(
                                Path.GetDirectoryName(file.Destination));
                            // Created is decided by whether the destination exists at this moment.
                            var operation = new AppliedFile {
                                Destination = file.Destination,
                                Created = !File.Exists(file.Destination)
                            };
                            if (operation.Created)
                            {
                                // No previous file, so the staged file is moved into place and
                                // undo only needs a delete.
                                File.Move(file.Stage, file.Destination);
                            }
                            else
                            {
                                operation.Backup = Path.Combine(backup,
                                    file.Path.Replace('/',
                                        Path.DirectorySeparatorChar)
                                    .Replace('\\', Path.DirectorySeparatorChar));
                                Directory.CreateDirectory(
                                    Path.GetDirectoryName(operation.Backup));
                                // Moves the staged file over the destination and the old file to
                                // the backup path; the final argument ignores metadata merge
                                // errors.
                                File.Replace(file.Stage, file.Destination,
                                    operation.Backup, true);
                            }
                            applied.Add(operation);
                        }
                    }
                    catch
                    {
                        // Undoes in reverse order: created files are deleted and replaced files
                        // are copied back from their backup. A missing backup or any exception
                        // marks the rollback incomplete but the loop continues with the remaining
                        // entries.
                        bool rollback = true;
                        for (int index = applied.Count - 1; index >= 0; index--)
                        {
                            try
                            {
                                if (applied[index].Created)
                                    File.Delete(applied[index].Destination);
                                else if (File.Exists(applied[index].Backup))
                                    File.Copy(applied[index].Backup,
                                        applied[index].Destination, true);
                                else rollback = false;
                            }
                            catch { rollback = false; }
                        }
                        // An incomplete rollback is reported as an IOException pointing the user
                        // to the backups folder; otherwise the original exception is rethrown
                        // unchanged.
                        if (!rollback)
                            throw new IOException(
                                "Rollback incompleto! Verifique GLLauncherBackups antes de abrir o jogo.");
                        throw;
                    }
                    // Backups are kept after success as well.
                    progress(100);
                    status.Invoke("Atualizacao concluida: " + pending.Count +
                        " arquivo(s). Backups preservados.");
                }
                finally
                {
                    // Errors deleting staging are swallowed so cleanup cannot hide the update's
                    // outcome.
                    try { Directory.Delete(staging, true); } catch { }
                }
            }
        }
    }
}
