/*
 * Runs a borderless WPF launcher window whose layout is loaded from embedded XAML. It plays an
 * embedded looping background video, polls an administrative server-status XML file and allows
 * Play only after a patch check passes. The constructor wires the controls and registers Loaded
 * handlers. On load, the video starts, the status check runs and then starts its 60-second timer,
 * and RefreshPatchGateAsync asks SecureUpdater whether any patches are pending. The flags busy,
 * patchChecking and patchReady are shared by every click handler and become button states only
 * through SyncPatchButtons. Update runs SecureUpdater.RunAsync and always re-runs the gate
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
namespace MitaVia {
public class LauncherWindow : Window {
    /// <summary>
    /// Directory of the running assembly. The game path, the log folder and the optional presence
    /// helper are all resolved against it.
    /// </summary>
    readonly string baseDir;
    TextBlock statusText, versionText, clientLabel;
    Ellipse clientDot;
    ProgressBar progressBar;
    Button playButton, updateButton;
    MediaElement lobbyVideo;
    /// <summary>
    /// Set by the first Loaded call, so the video source is assigned and started at most once.
    /// </summary>
    bool videoStarted;
    /// <summary>
    /// Per-run temporary folder that holds the extracted video. It stays null if the video element
    /// is absent, so CleanupVideo then does nothing.
    /// </summary>
    string videoCacheDirectory;
    /// <summary>
    /// Count of completed replays. It only controls how often a loop is logged.
    /// </summary>
    int videoLoops;
    /// <summary>
    /// Empty until LoadSettings fills them. The site link keeps its built-in default when the
    /// settings leave siteUrl blank.
    /// </summary>
    string manifestUrl = "", filesBaseUrl = "", statusUrl = "",
           siteUrl = "https://portal.example/", discordUrl = "";
    TextBlock serverStatusText;
    Ellipse serverStatusDot;
    DispatcherTimer statusTimer;
    /// <summary>
    /// Re-entrancy guard, so a timer tick cannot start a second status request while one is still
    /// awaiting.
    /// </summary>
    bool checkingStatus;
    /// <summary>
    /// The busy flag covers Play and Update runs, and patchChecking covers a running gate check.
    /// patchReady is true only after the last gate check found no pending files.
    /// </summary>
    bool busy, patchChecking, patchReady;
    string gameExe;

    public LauncherWindow() {
        // Assembly.Location gives the launcher's full file path, and its directory is treated as
        // the game root.
        baseDir = Path.GetDirectoryName(typeof(LauncherWindow).Assembly.Location);
        Title = "ZentaBex GvE | Launcher";
        Width = 1120; Height = 690;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // With no system chrome, the DragBar, MinButton and CloseButton handlers below provide
        // moving, minimizing and closing.
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = false;
        Background = Brushes.Black;
        try {
            string xaml;
            using (Stream s = Resource("Launcher.xaml"))
            using (var sr = new StreamReader(s, Encoding.UTF8)) xaml = sr.ReadToEnd();
            // The embedded XAML is parsed with DTDs prohibited and no resolver, so no external
            // entities are fetched during load.
            var xmlSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var strReader = new StringReader(xaml))
            using (var xr = XmlReader.Create(strReader, xmlSettings))
                Content = (FrameworkElement)XamlReader.Load(xr);
            var root = (FrameworkElement)Content;
            // FindName returns null for a missing name, so a renamed element surfaces as a cast or
            // null-reference exception in the catch below.
            statusText = (TextBlock)root.FindName("StatusText");
            versionText = (TextBlock)root.FindName("VersionText");
            clientLabel = (TextBlock)root.FindName("ClientLabel");
            clientDot = (Ellipse)root.FindName("ClientDot");
            progressBar = (ProgressBar)root.FindName("DownloadProgress");
            playButton = (Button)root.FindName("PlayButton");
            updateButton = (Button)root.FindName("UpdateButton");
            serverStatusText = (TextBlock)root.FindName("ServerStatusText");
            serverStatusDot = (Ellipse)root.FindName("ServerStatusDot");
            playButton.Click += PlayClicked;
            updateButton.Click += UpdateClicked;
            ((Button)root.FindName("SiteButton")).Click += (_, __) => OpenUrl(siteUrl);
            ((Button)root.FindName("DiscordButton")).Click += (_, __) => OpenUrl(discordUrl);
            ((Button)root.FindName("MinButton")).Click += (_, __) => WindowState = WindowState.Minimized;
            ((Button)root.FindName("CloseButton")).Click += (_, __) => Close();
            ((Border)root.FindName("DragBar")).MouseLeftButtonDown += (s, e) => {
                // DragMove is called only while the left button is actually down, because it
                // throws if the button is already released.
                if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
            };
            // The static fallback art is set before the video, so something shows when the video
            // is missing or still hidden.
            SetImage((Image)root.FindName("BattleArt"), "lobby-fallback.jpg");
            SetupLobbyVideo(root);
            SetImage((Image)root.FindName("LogoImage"), "logozentabex.png");
            // Settings must load before the Discord check at the end of the constructor and before
            // any URL is used. An invalid settings file throws into the catch.
            LoadSettings();
            ConfigureServerStatus();
            gameExe = Path.Combine(baseDir, "system", "l2.exe");
            // Both buttons start disabled until the first gate check on Loaded has run
            // SyncPatchButtons.
            playButton.IsEnabled = false;
            updateButton.IsEnabled = false;
            SetStatus(File.Exists(gameExe)
                ? "Conferindo atualizacoes antes de liberar o jogo..."
                : "Cliente nao encontrado: instale o launcher na pasta do jogo.");
            // This Loaded handler is added after the video and status handlers, so it runs last
            // among them when the window loads.
            Loaded += async (_, __) => await RefreshPatchGateAsync();
            versionText.Text = "LAUNCHER OFICIAL";
            versionText.ToolTip = "Versao 1.7.1";
            // A blank Discord URL disables its button. OpenUrl would otherwise only report that
            // the link is not configured.
            if (string.IsNullOrWhiteSpace(discordUrl))
                ((Button)root.FindName("DiscordButton")).IsEnabled = false;
        } catch (Exception ex) {
            MessageBox.Show("Erro ao abrir o launcher:\n" + ex.Message, "ZentaBex",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Rethrowing makes construction fail, so Main's catch also receives the exception and
            // shows its full text after this short message.
            throw;
        }
    }

    /// <summary>
    /// MediaElement plays from a Uri, so the embedded video is first copied into a unique temporary
    /// folder and then played from that file. Any failure before playback collapses or skips the
    /// video, leaving the fallback image visible.
    /// </summary>
    void SetupLobbyVideo(FrameworkElement root) {
        lobbyVideo = root.FindName("LobbyVideo") as MediaElement;
        if (lobbyVideo == null) {
            Log("Elemento de video ausente na interface; usando imagem estatica.");
            return;
        }
        string videoFile;
        try {
            videoCacheDirectory = Path.Combine(Path.GetTempPath(),
                "ZentaBex-Lobby-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(videoCacheDirectory);
            videoFile = Path.Combine(videoCacheDirectory, "login-lobby-gve.mp4");
            // FileMode.CreateNew throws if the file already exists instead of overwriting it,
            // which the new folder should prevent.
            using (var source = Resource("login-lobby-gve.mp4"))
            using (var target = new FileStream(videoFile,
                       FileMode.CreateNew, FileAccess.Write, FileShare.None))
                source.CopyTo(target);
        } catch (Exception ex) {
            // Removes whatever was created before the failure, such as the empty folder or a
            // partial file.
            CleanupVideo();
            Log("VIDEO_INDISPONIVEL: " + ex.Message);
            return;
        }

        // Cleanup is tied to Closed only after the copy succeeded. The failure path above already
        // cleans up directly.
        Closed += (_, __) => CleanupVideo();
        lobbyVideo.IsMuted = true;
        lobbyVideo.Volume = 0.0;
        lobbyVideo.MediaOpened += (_, __) => {
            // Reveal only a known-open player; this avoids a persistent black panel.
            lobbyVideo.Opacity = 1.0;
            Log("VIDEO_ABERTO: " + videoFile + " Duracao: " +
                (lobbyVideo.NaturalDuration.HasTimeSpan
                    ? lobbyVideo.NaturalDuration.TimeSpan.ToString()
                    : "desconhecida"));
        };
        lobbyVideo.MediaEnded += (_, __) => {
            try {
                // Looping is done by rewinding and replaying on MediaEnded. An exception here
                // hides the element instead of leaving a frozen frame.
                lobbyVideo.Position = TimeSpan.Zero;
                lobbyVideo.Play();
                videoLoops++;
                // Logs only the first loop and every hundredth loop, such as counts 1, 100 and
                // 200, so the log does not grow on every replay.
                if (videoLoops == 1 || videoLoops % 100 == 0)
                    Log("VIDEO_LOOP_OK count=" + videoLoops);
            } catch (Exception ex) {
                lobbyVideo.Visibility = Visibility.Collapsed;
                Log("Falha ao repetir video: " + ex.Message);
            }
        };
        // Playback errors arrive through this event rather than as exceptions. ErrorException may
        // be null, which picks the generic text.
        lobbyVideo.MediaFailed += (_, e) => {
            lobbyVideo.Visibility = Visibility.Collapsed;
            Log("VIDEO_FALHOU: " + (e.ErrorException == null
                ? "erro de reproduçao nao especificado"
                : e.ErrorException.Message));
        };
        Loaded += (_, __) => {
            if (videoStarted) return;
            videoStarted = true;
            try {
                // The player is kept transparent but laid out until MediaOpened sets its opacity
                // to 1.
                lobbyVideo.Opacity = 0.0;
                lobbyVideo.Visibility = Visibility.Visible;
                lobbyVideo.Source = new Uri(videoFile, UriKind.Absolute);
                lobbyVideo.Play();
                Log("VIDEO_INICIANDO: " + videoFile);
            } catch (Exception ex) {
                lobbyVideo.Visibility = Visibility.Collapsed;
                Log("VIDEO_INDISPONIVEL: " + ex.Message);
            }
        };
        // Stop and Close release the player before the window goes away. Errors are ignored
        // because the window is closing anyway.
        Closing += (_, __) => {
            try { lobbyVideo.Stop(); lobbyVideo.Close(); } catch { }
        };
    }

    static Stream Resource(string name) {
        // Embedded resources are looked up under the "GL." prefix, so Resource("x") reads "GL.x".
        var stream = typeof(LauncherWindow).Assembly.GetManifestResourceStream("GL." + name);
        // A missing resource becomes an explicit InvalidDataException that names the resource,
        // instead of a null stream reaching callers.
        if (stream == null) throw new InvalidDataException("Recurso interno ausente: " + name);
        return stream;
    }

    void CleanupVideo() {
        if (videoCacheDirectory == null) return;
        try {
            var file = Path.Combine(videoCacheDirectory, "login-lobby-gve.mp4");
            File.Delete(file);
            // The folder is deleted non-recursively after the file, so it fails and is logged if
            // anything else was left inside.
            Directory.Delete(videoCacheDirectory, false);
        } catch (Exception ex) {
            Log("CACHE_VIDEO: " + ex.Message);
        }
    }

    void SetImage(Image image, string resource) {
        using (var stream = Resource(resource)) {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, which lets the using block dispose
            // the stream straight afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            bitmap.Freeze();
            image.Source = bitmap;
        }
    }

    /// <summary>
    /// Reads the embedded settings XML with DTDs prohibited. The root must be launcherSettings,
    /// otherwise construction fails.
    /// </summary>
    void LoadSettings() {
        XDocument doc;
        var safeSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using (var stream = Resource("launcher.settings.xml"))
        using (var reader = XmlReader.Create(stream, safeSettings))
            doc = XDocument.Load(reader);
        var root = doc.Root;
        if (root == null || root.Name.LocalName != "launcherSettings")
            throw new InvalidDataException("Configuracao do launcher invalida.");
        manifestUrl = GetElement(root, "manifestUrl");
        filesBaseUrl = GetElement(root, "filesBaseUrl");
        statusUrl = GetElement(root, "statusUrl");
        string site = GetElement(root, "siteUrl");
        if (!string.IsNullOrWhiteSpace(site)) siteUrl = site;
        discordUrl = GetElement(root, "discordUrl");
    }

    static string GetElement(XElement root, string name) {
        var e = root.Element(name);
        // A missing element yields an empty string, so callers only need to check for blank
        // values.
        return e == null ? "" : (e.Value ?? "").Trim();
    }

    static XmlReader SafeReader(string path) {
        var settings = new XmlReaderSettings();
        settings.DtdProcessing = DtdProcessing.Prohibit;
        settings.XmlResolver = null;
        return XmlReader.Create(path, settings);
    }

    /// <summary>
    /// Null checks let the indicator be set even if the XAML lacks either status element.
    /// </summary>
    void SetServerIndicator(string label, Brush color) {
        if (serverStatusText != null) {
            serverStatusText.Text = label;
            serverStatusText.Foreground = color;
        }
        if (serverStatusDot != null) serverStatusDot.Fill = color;
    }

    void ConfigureServerStatus() {
        // Starts as gray "unavailable" until the first check on Loaded reports otherwise.
        SetServerIndicator("SERVIDOR: INDISPONÍVEL", Brushes.Gray);
        statusTimer = new DispatcherTimer();
        statusTimer.Interval = TimeSpan.FromSeconds(60);
        statusTimer.Tick += async (_, __) => await CheckServerStatusAsync();
        Loaded += async (_, __) => {
            // The first check is awaited before the timer starts, so the first tick comes about 60
            // seconds after it finishes.
            await CheckServerStatusAsync();
            statusTimer.Start();
        };
        Closing += (_, __) => statusTimer.Stop();
    }

    /// <summary>
    /// Validates a status document and returns "online", "offline" or "maintenance". Any other
    /// input throws. The length must be between 1 and 8192 bytes, and the reader also caps the
    /// character count at 8192.
    /// </summary>
    internal static string ParseServerState(byte[] bytes) {
        if (bytes == null || bytes.Length == 0 || bytes.Length > 8192)
            throw new InvalidDataException("Status com tamanho invalido.");
        var settings = new XmlReaderSettings {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 8192
        };
        XDocument doc;
        using (var stream = new MemoryStream(bytes))
        using (var reader = XmlReader.Create(stream, settings)) doc = XDocument.Load(reader);
        // The status must be a childless zentaBexStatus root with mode="manual"; every value is
        // carried in attributes.
        if (doc.Root == null || doc.Root.Name != "zentaBexStatus" ||
            (string)doc.Root.Attribute("mode") != "manual" || doc.Root.HasElements)
            throw new InvalidDataException("Formato de status incorreto.");
        DateTime updated;
        // updatedUtc is parsed with the invariant culture and treated as UTC. A time more than
        // five minutes ahead of the local clock is rejected, so a stamp ten minutes ahead fails
        // while one four minutes ahead passes.
        if (!DateTime.TryParse((string)doc.Root.Attribute("updatedUtc"),
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal |
                DateTimeStyles.AssumeUniversal, out updated) ||
            updated > DateTime.UtcNow.AddMinutes(5))
            throw new InvalidDataException("Data do status invalida.");
        string state = (string)doc.Root.Attribute("state");
        if (state != "online" && state != "offline" && state != "maintenance")
            throw new InvalidDataException("Status desconhecido.");
        return state;
    }

    /// <summary>
    /// Fetches the status XML, parses it with ParseServerState and maps the state to a label and
    /// colour. Every failure, including a bad URL, falls back to gray "unavailable" and a log line.
    /// </summary>
    async Task CheckServerStatusAsync() {
        if (checkingStatus) return;
        Uri uri;
        // The configured URL must be HTTPS and match one exact fixed address. Any other value
        // leaves the indicator gray without sending a request.
        if (!SecureUpdater.HttpsUri(statusUrl, out uri) ||
            uri.AbsoluteUri !=
                "https://patches.example/files/system/gl-server-status.xml") {
            SetServerIndicator("SERVIDOR: INDISPONÍVEL", Brushes.Gray);
            return;
        }
        checkingStatus = true;
        try {
            // Redirects and cookies are disabled, so only the exact address answers.
            using (var handler = new HttpClientHandler {
                       AllowAutoRedirect = false,
                       UseCookies = false }) using (var client = new HttpClient(handler)) {
                client.Timeout = TimeSpan.FromSeconds(6);
                // The current tick count is appended as a query value so each request has a new
                // URL and cached copies are bypassed.
                var requestUri = new Uri(uri.AbsoluteUri + "?v=" +
                    DateTime.UtcNow.Ticks);
                using (var req = new HttpRequestMessage(HttpMethod.Get, requestUri)) {
                    req.Headers.CacheControl = new CacheControlHeaderValue {
                        NoCache = true, NoStore = true };
                    using (var response = await client.SendAsync(req,
                               HttpCompletionOption.ResponseHeadersRead)) {
                        response.EnsureSuccessStatusCode();
                        long? declaredSize = response.Content.Headers.ContentLength;
                        // A missing Content-Length gives null and the comparison is false, so the
                        // streamed limit below still applies.
                        if (declaredSize > 8192)
                            throw new InvalidDataException("Status muito grande.");
                        byte[] bytes;
                        using (var body = await response.Content.ReadAsStreamAsync())
                        using (var ms = new MemoryStream()) {
                            var chunk = new byte[1024];
                            int read;
                            // This token bounds the body read loop to six seconds on its own.
                            using (var timeout = new System.Threading.CancellationTokenSource(
                                       TimeSpan.FromSeconds(6)))
                                while ((read = await body.ReadAsync(chunk, 0,
                                           chunk.Length, timeout.Token)) > 0) {
                                    // The running total is checked before each write. After 8192
                                    // bytes, any further read of even one byte throws.
                                    if (ms.Length + read > 8192)
                                        throw new InvalidDataException("Status muito grande.");
                                    ms.Write(chunk, 0, read);
                                }
                            bytes = ms.ToArray();
                        }
                        string state = ParseServerState(bytes);
                        // ParseServerState only returns these three values, so one case always
                        // matches.
                        switch (state) {
                            case "online":
                                SetServerIndicator("SERVIDOR: ONLINE", Brushes.LightGreen);
                                break;
                            case "offline":
                                SetServerIndicator("SERVIDOR: OFFLINE", Brushes.IndianRed);
                                break;
                            case "maintenance":
                                SetServerIndicator("SERVIDOR: MANUTENÇÃO", Brushes.Gold);
                                break;
                        }
                        if (serverStatusText != null)
                            serverStatusText.ToolTip =
                                "Estado informado pela administracao; nao e um teste de conexao.";
                        Log("STATUS_ADMINISTRATIVO: " + state);
                    }
                }
            }
        } catch (Exception ex) {
            SetServerIndicator("SERVIDOR: INDISPONÍVEL", Brushes.Gray);
            if (serverStatusText != null)
                serverStatusText.ToolTip = "Nao foi possivel consultar o estado informado pela administracao.";
            Log("STATUS_NAO_CONFIRMADO: " + ex.Message);
        } finally { checkingStatus = false; }
    }

    /// <summary>
    /// Shows the message, logs it, and sets the client label and dot from the message's leading
    /// words. For example, "PATCH OBRIGATORIO (3)..." matches neither the ready nor the bad
    /// prefixes, so it gives "ATUALIZACAO NECESSARIA" with a gold dot. A message starting "Falha"
    /// gives the red "VERIFICAR CLIENTE".
    /// </summary>
    void SetStatus(string message) {
        if (statusText != null) { statusText.Text = message; statusText.ToolTip = message; }
        if (clientLabel != null && clientDot != null) {
            bool ready = message.StartsWith("Patches em dia") ||
                         message.StartsWith("Iniciando ZentaBex");
            bool bad = message.StartsWith("Falha") || message.StartsWith("Erro") ||
                       message.StartsWith("Cliente ausente") ||
                       message.StartsWith("Cliente nao encontrado");
            clientLabel.Text = ready ? "CLIENTE ATUALIZADO"
                : bad ? "VERIFICAR CLIENTE"
                : message.StartsWith("PATCH OBRIGATORIO") ? "ATUALIZACAO NECESSARIA" : "CLIENTE";
            clientDot.Fill = ready ? Brushes.LightGreen : bad ? Brushes.IndianRed : Brushes.Gold;
        }
        Log(message);
    }

    /// <summary>
    /// Appends a local-time line to GLLauncherLogs/launcher.log under baseDir. Errors are swallowed
    /// so that logging can never interrupt the UI.
    /// </summary>
    void Log(string message) {
        try {
            string dir = Path.Combine(baseDir, "GLLauncherLogs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "launcher.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + message + Environment.NewLine);
        } catch {}
    }

    static bool IsGameRunning() {
        // Matches any process named "l2", which is the executable name without ".exe".
        return Process.GetProcessesByName("l2").Length > 0;
    }

    /// <summary>
    /// The single place where the flags become button states. Play also needs the game executable
    /// to still exist, and both buttons stay off while a check or an action is running.
    /// </summary>
    void SyncPatchButtons() {
        if (playButton != null)
            playButton.IsEnabled = patchReady && !busy && !patchChecking &&
                                   !string.IsNullOrEmpty(gameExe) && File.Exists(gameExe);
        if (updateButton != null)
            updateButton.IsEnabled = !busy && !patchChecking;
    }

    /// <summary>
    /// Returns true only when the executable exists, both URLs are valid HTTPS on the same host and
    /// port, and SecureUpdater reports zero pending files. patchReady is cleared first, so Play
    /// stays disabled for the whole check.
    /// </summary>
    async Task<bool> RefreshPatchGateAsync() {
        // A concurrent call returns false without checking, so callers treat it as "not ready".
        if (patchChecking) return false;
        patchChecking = true;
        patchReady = false;
        SyncPatchButtons();
        try {
            if (string.IsNullOrEmpty(gameExe) || !File.Exists(gameExe)) {
                SetStatus("Cliente ausente: baixe o cliente completo primeiro.");
                return false;
            }
            Uri manifest, files;
            if (!ValidateHttps(manifestUrl, out manifest) ||
                !ValidateHttps(filesBaseUrl, out files) ||
                !string.Equals(manifest.Host, files.Host, StringComparison.OrdinalIgnoreCase) ||
                manifest.Port != files.Port)
                throw new InvalidOperationException("Servidor de patches nao configurado.");
            // The callback routes SecureUpdater's progress messages through SetStatus, which also
            // logs them.
            var readiness = await new SecureUpdater(baseDir).CheckReadinessAsync(
                manifest, files, msg => SetStatus(msg));
            if (readiness.PendingFiles != 0) {
                SetStatus("PATCH OBRIGATORIO (" + readiness.PendingFiles +
                    "). Clique ATUALIZAR / REPARAR.");
                Log("PATCH_OBRIGATORIO: version=" + readiness.Version +
                    " count=" + readiness.PendingFiles + " bytes=" +
                    readiness.PendingBytes);
                return false;
            }
            patchReady = true;
            SetStatus("Patches em dia. Pronto para jogar.");
            // Zero published files still passes the gate. The log line records that only published
            // patches were compared.
            if (readiness.PublishedFiles == 0)
                Log("CLIENTE_BASE_NAO_VERIFICADO: somente patches publicados sao checados.");
            Log("PATCH_LIBERADO: version=" + readiness.Version +
                " checked_files=" + readiness.PublishedFiles);
            return true;
        } catch (Exception ex) {
            SetStatus("Falha ao verificar patches. Clique ATUALIZAR.");
            Log("PATCH_BLOQUEADO_VERIFICACAO: " + ex.Message);
            return false;
        } finally {
            patchChecking = false;
            SyncPatchButtons();
        }
    }

    /// <summary>
    /// Re-runs the gate right before launching, so files that changed since the last check block
    /// the launch. The running-game check is repeated after the awaited gate because the game may
    /// have started meanwhile.
    /// </summary>
    async void PlayClicked(object sender, RoutedEventArgs e) {
        if (busy || patchChecking || !patchReady) return;
        busy = true;
        // With busy set, the gate's own SyncPatchButtons keeps both buttons disabled until this
        // handler finishes.
        SyncPatchButtons();
        try {
            if (IsGameRunning()) {
                SetStatus("Lineage II ja esta em execucao.");
                return;
            }
            if (!await RefreshPatchGateAsync()) return;
            if (IsGameRunning()) {
                SetStatus("Lineage II ja esta em execucao.");
                return;
            }
            string presence = Path.Combine(baseDir, "GLDiscordPresence", "ZentaBexPresence.exe");
            // The presence helper is started only if it is installed and no process with its name
            // is running, so repeated launches do not start duplicates.
            if (File.Exists(presence) &&
                Process.GetProcessesByName("ZentaBexPresence").Length == 0) {
                var presenceInfo = new ProcessStartInfo(presence);
                presenceInfo.UseShellExecute = true;
                presenceInfo.WorkingDirectory = Path.GetDirectoryName(presence);
                Process.Start(presenceInfo);
            }
            var info = new ProcessStartInfo(gameExe);
            info.UseShellExecute = true;
            // The working directory is set to the executable's folder, so the game starts with its
            // own folder as the current directory.
            info.WorkingDirectory = Path.GetDirectoryName(gameExe);
            Process.Start(info);
            SetStatus("Iniciando ZentaBex GvE...");
        } catch (Exception ex) {
            SetStatus("Erro ao iniciar: " + ex.Message);
            MessageBox.Show(ex.Message, "Falha ao iniciar o jogo", MessageBoxButton.OK, MessageBoxImage.Warning);
        } finally { busy = false; SyncPatchButtons(); }
    }

    void OpenUrl(string url) {
        Uri uri;
        // Only absolute HTTPS links are opened. An empty or invalid setting just shows a status
        // message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) {
            SetStatus("Link ainda nao configurado."); return;
        }
        try {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        } catch (Exception ex) { SetStatus("Nao foi possivel abrir o navegador: " + ex.Message); }
    }

    /// <summary>
    /// Runs the full update through SecureUpdater and shows the progress bar meanwhile. Whether or
    /// not the update succeeds, it ends by re-running the gate, so Play becomes available only
    /// after a check with no pending files.
    /// </summary>
    async void UpdateClicked(object sender, RoutedEventArgs e) {
        if (busy || patchChecking) return;
        if (IsGameRunning()) {
            SetStatus("Feche o Lineage II antes de verificar/reparar."); return;
        }
        Uri manifest, baseUrl;
        // Uses the same URL rules as the gate. A bad configuration clears patchReady right away,
        // so Play is also blocked.
        if (!ValidateHttps(manifestUrl, out manifest) || !ValidateHttps(filesBaseUrl, out baseUrl) ||
            !string.Equals(manifest.Host, baseUrl.Host, StringComparison.OrdinalIgnoreCase) ||
            manifest.Port != baseUrl.Port) {
            patchReady = false; SyncPatchButtons();
            SetStatus("Servidor de patches nao configurado. Jogo bloqueado.");
            return;
        }
        busy = true;
        patchReady = false;
        SyncPatchButtons();
        progressBar.Visibility = Visibility.Visible; progressBar.Value = 0;
        try {
            await CheckAndUpdateAsync(manifest, baseUrl);
        } catch (Exception ex) {
            SetStatus("Falha na atualizacao: " + ex.Message);
            MessageBox.Show(
                "A atualizacao nao foi concluida:\n" + ex.Message +
                "\n\nO jogo continuara bloqueado ate a verificacao concluir. Consulte GLLauncherLogs e GLLauncherBackups.",
                "ZentaBex - Atualizacao", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        } finally {
            progressBar.Visibility = Visibility.Collapsed;
            // Only busy is reset here. The RefreshPatchGateAsync call below then runs
            // SyncPatchButtons with the new flags.
            busy = false;
        }
        await RefreshPatchGateAsync();
    }

    static bool ValidateHttps(string raw, out Uri url) {
        // Also rejects URLs that carry user information, such as "user:pw@" before the host.
        return Uri.TryCreate(raw, UriKind.Absolute, out url) &&
               url.Scheme == Uri.UriSchemeHttps &&
               string.IsNullOrEmpty(url.UserInfo);
    }

    Task CheckAndUpdateAsync(Uri manifest, Uri baseUrl) {
        // Progress values are written straight to the bar, and messages go through SetStatus.
        return new SecureUpdater(baseDir).RunAsync(
            manifest, baseUrl, message => SetStatus(message), value => { progressBar.Value = value; });
    }

    static string Sha256(string file) {
        using (var fs = File.OpenRead(file))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
    }

    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main() {
        try {
            var app = new Application();
            // The application exits when the launcher window closes.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            app.Run(new LauncherWindow());
        } catch (Exception ex) {
            // The last place construction errors are caught. It shows the full exception text,
            // including the stack trace.
            MessageBox.Show(ex.ToString(), "ZentaBex GvE Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
}
