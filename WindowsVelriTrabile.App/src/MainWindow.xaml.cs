/*
 * Hosts a WebView2 browser that opens the portal login page and links portal pages to a local
 * card-reading HTTP service. A script injected into every document lets a page post three
 * commands: the message handler then starts or stops a 600 ms poll of the service status, or runs
 * a download that fetches the card bytes, saves them locally and uploads them as multipart form
 * data carrying the WebView's cookies. Poll results go back to the page as "driver_card" web
 * messages only when something changed, and a finished download or an error is reported by running
 * script in the page. The service is launched on demand when nothing answers on its port; a
 * process this window launched is killed and relaunched after each download attempt and killed
 * when the window closes. Timer ticks, web messages and await continuations all resume on the WPF
 * dispatcher thread, so the busy flags guard against re-entry across awaits rather than across
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace WindowsVelriTrabile.App
{
    public partial class App : System.Windows.Application
    {
    }

    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Start page, and also the base that relative upload URLs from the page payload are
        /// resolved against.
        /// </summary>
        private const string HomeUrl = "https://velritra.example/velritrabile/login.php";
        /// <summary>
        /// Local card service; "/status" and "/card-download" are appended to it.
        /// </summary>
        private const string CardServiceBaseUrl = "http://localhost:9876";
        /// <summary>
        /// Used when the page payload carries no uploadUrl.
        /// </summary>
        private const string DefaultUploadUrl = "https://velritra.example/velritrabile/api/upload_tachy.php";

        /// <summary>
        /// Drives unforced polls while a page has asked for reader probing.
        /// </summary>
        private readonly DispatcherTimer _readerTimer;
        /// <summary>
        /// Short timeout, so an unresponsive service makes ReadStatusAsync return null within a few
        /// seconds instead of stalling polls.
        /// </summary>
        private readonly HttpClient _statusClient = new() { Timeout = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Separate long timeout, shared by the card download from the local service and the upload
        /// to the portal.
        /// </summary>
        private readonly HttpClient _transferClient = new() { Timeout = TimeSpan.FromMinutes(4) };
        /// <summary>
        /// Last status read from the service; the download failure path uses its reader and card
        /// flags when reporting the error to the page.
        /// </summary>
        private CardStatus _currentStatus = new(false, false, null, null, null);
        /// <summary>
        /// Only a service process launched by this window; it stays null when another process
        /// already answered on the port, and only this process is restarted or killed here.
        /// </summary>
        private Process? _ownedCardServiceProcess;
        /// <summary>
        /// Set by "probeReader", cleared by "stopReaderProbe" and on close; PollReaderAsync does
        /// nothing while it is false.
        /// </summary>
        private bool _probeEnabled;
        /// <summary>
        /// Re-entry guard: a timer tick can fire while an earlier poll is still awaiting the
        /// service.
        /// </summary>
        private bool _pollRunning;
        /// <summary>
        /// Blocks a second "openCardDownload" while one runs, and is reported to the page as the
        /// "reading" flag.
        /// </summary>
        private bool _downloadRunning;
        /// <summary>
        /// These four fields hold the values last posted to the page; null means nothing has been
        /// posted yet, so the next comparison always reports a change.
        /// </summary>
        private bool? _lastReaderConnected;
        private bool? _lastCardPresent;
        private bool? _lastReading;
        private string? _lastError;

        public MainWindow()
        {
            InitializeComponent();
            _readerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            // Timer polls are unforced, so the page only hears about state changes.
            _readerTimer.Tick += async (_, _) => await PollReaderAsync(false);
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
        }

        private static string LogFile
        {
            get
            {
                // The folder is created on every access, so logging still works if it was deleted
                // while running.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velritra", "Logs");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "windows-real-bridge.log");
            }
        }

        private static void Log(string message)
        {
            // Any write failure is swallowed, so a locked or unwritable log never breaks the
            // caller; timestamps are local time in round-trip format.
            try { File.AppendAllText(LogFile, DateTime.Now.ToString("O") + " " + message + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// The handler and the bridge script are registered before Navigate, so the very first page
        /// already has TachyBridge. A failure to start the card service is only logged, because the
        /// page can still load and a later probe retries; any other failure shows the log path and
        /// closes the window.
        /// </summary>
        private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velritra", "WebView2");
                Directory.CreateDirectory(userDataFolder);
                // A null browser folder selects the installed WebView2 runtime; the app-specific
                // user-data folder keeps cookies and storage separate.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await Web.EnsureCoreWebView2Async(environment);
                Web.CoreWebView2.Settings.AreDevToolsEnabled = true;
                Web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                Web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                Web.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                // Each function posts one typed message to the host and returns true; an existing
                // TachyBridge object is extended rather than replaced.
                string bridgeScript = @"(function() {
                    window.TachyBridge = window.TachyBridge || {};
                    window.TachyBridge.probeReader = function() {
                        window.chrome.webview.postMessage({type:'probeReader'});
                        return true;
                    };
                    window.TachyBridge.stopReaderProbe = function() {
                        window.chrome.webview.postMessage({type:'stopReaderProbe'});
                        return true;
                    };
                    window.TachyBridge.openCardDownload = function(payload) {
                        window.chrome.webview.postMessage({type:'openCardDownload',payload:payload || null});
                        return true;
                    };
                })();";
                // Runs at each document creation, before the page's own scripts.
                await Web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(bridgeScript);
                try { await EnsureCardServiceRunningAsync(); }
                catch (Exception ex) { Log("CardService indisponible au démarrage : " + ex); }
                Web.CoreWebView2.Navigate(HomeUrl);
                Log("WebView démarrée. Service réel : " + CardServiceBaseUrl);
            }
            catch (Exception ex)
            {
                Log("Erreur de démarrage : " + ex);
                MessageBox.Show("Impossible de démarrer VelriTrabile.\n\nJournal :\n" + LogFile, "VelriTrabile", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        /// <summary>
        /// Dispatches the three bridge commands. Being async void, it catches every exception
        /// itself, logs it and forwards the message to the page's onError handler.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // The bridge is injected into every page, so only the portal's own pages may read
                // the card or upload with its session; messages from any other site are ignored.
                if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? source) || !IsPortalUri(source))
                {
                    return;
                }
                using JsonDocument document = JsonDocument.Parse(e.WebMessageAsJson);
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out JsonElement type))
                {
                    return;
                }
                string command = type.GetString() ?? "";
                if (command == "probeReader")
                {
                    // Clearing the last-posted values makes the change comparisons start fresh;
                    // then the service is ensured, the timer started and a forced poll reports the
                    // full state at once.
                    _probeEnabled = true;
                    _lastReaderConnected = _lastCardPresent = _lastReading = null;
                    _lastError = null;
                    await EnsureCardServiceRunningAsync();
                    _readerTimer.Start();
                    await PollReaderAsync(true);
                    return;
                }
                if (command == "stopReaderProbe")
                {
                    // Stopping the probe only halts polling; the service process keeps running.
                    _probeEnabled = false;
                    _readerTimer.Stop();
                    return;
                }
                if (command == "openCardDownload")
                {
                    // A default JsonElement has ValueKind Undefined, which GetPayloadValue treats
                    // as an empty payload; Clone keeps the payload valid apart from the document
                    // disposed when this handler exits.
                    JsonElement payload = default;
                    if (root.TryGetProperty("payload", out JsonElement rawPayload))
                    {
                        payload = rawPayload.Clone();
                    }
                    await DownloadAndUploadAsync(payload);
                }
            }
            catch (Exception ex)
            {
                Log("Erreur message WebView : " + ex);
                await SignalErrorAsync(ex.Message);
            }
        }

        private string GetCardServiceExecutable()
        {
            // The executable sits in a CardService folder beside the app's base directory, e.g.
            // base ...\App\ gives ...\CardService\VelritraCardService.exe.
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "CardService", "VelritraCardService.exe"));
        }

        /// <summary>
        /// Any server answering "/status" counts as running, whoever started it. Otherwise the
        /// executable is launched and the status is polled every 500 ms for up to 40 attempts,
        /// about 20 seconds plus request time. It throws FileNotFoundException for a missing
        /// executable, InvalidOperationException if the launched process exits, and
        /// TimeoutException when the attempts run out.
        /// </summary>
        private async Task EnsureCardServiceRunningAsync()
        {
            CardStatus? alreadyRunning = await ReadStatusAsync();
            if (alreadyRunning != null)
            {
                _currentStatus = alreadyRunning;
                return;
            }
            string executable = GetCardServiceExecutable();
            if (!File.Exists(executable))
            {
                throw new FileNotFoundException("VelritraCardService.exe introuvable.", executable);
            }
            // A live owned process that is still starting up is not launched twice; it is simply
            // waited on again.
            if (_ownedCardServiceProcess == null || _ownedCardServiceProcess.HasExited)
            {
                ProcessStartInfo startInfo = new()
                {
                    FileName = executable,
                    WorkingDirectory = Path.GetDirectoryName(executable),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                _ownedCardServiceProcess = Process.Start(startInfo);
                Log("VelritraCardService lancé : " + executable);
            }
            for (int attempt = 1; attempt <= 40; attempt++)
            {
                await Task.Delay(500);
                // Detecting an early exit reports the exit code at once instead of waiting out all
                // 40 attempts.
                if (_ownedCardServiceProcess != null && _ownedCardServiceProcess.HasExited)
                {
                    throw new InvalidOperationException("VelritraCardService s'est fermé. Code : " + _ownedCardServiceProcess.ExitCode);
                }
                CardStatus? status = await ReadStatusAsync();
                if (status != null)
                {
                    _currentStatus = status;
                    return;
                }
            }
            throw new TimeoutException("Le moteur de carte ne répond pas sur le port 9876.");
        }

        /// <summary>
        /// Returns null for every failure (refused connection, timeout, non-2xx status, invalid
        /// JSON, non-object root); callers treat null as "service not reachable".
        /// </summary>
        private async Task<CardStatus?> ReadStatusAsync()
        {
            try
            {
                using HttpResponseMessage response = await _statusClient.GetAsync(CardServiceBaseUrl + "/status");
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                string json = await response.Content.ReadAsStringAsync();
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }
                return new CardStatus(
                    ReadBoolean(root, "reader_connected"),
                    ReadBoolean(root, "card_present"),
                    ReadString(root, "reader"),
                    ReadString(root, "atr"),
                    ReadString(root, "error")
                );
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts JSON true/false or a string bool.TryParse understands, such as "True"; a missing
        /// property, a number or any other value gives false.
        /// </summary>
        private static bool ReadBoolean(JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out JsonElement value))
            {
                return false;
            }
            if (value.ValueKind == JsonValueKind.True)
            {
                return true;
            }
            if (value.ValueKind == JsonValueKind.False)
            {
                return false;
            }
            if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out bool parsed))
            {
                return parsed;
            }
            return false;
        }

        /// <summary>
        /// Strings come back unchanged; other non-null kinds come back as their raw JSON text, e.g.
        /// 42 gives "42" and an object gives its JSON.
        /// </summary>
        private static string? ReadString(JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out JsonElement value) || value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined)
            {
                return null;
            }
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
        }

        /// <summary>
        /// force skips the change check. If the service does not answer, one attempt is made to
        /// start it; that attempt's error, or a fixed message, becomes the status error shown to
        /// the page.
        /// </summary>
        private async Task PollReaderAsync(bool force)
        {
            if (!_probeEnabled || _pollRunning)
            {
                return;
            }
            _pollRunning = true;
            try
            {
                CardStatus? status = await ReadStatusAsync();
                if (status == null)
                {
                    try
                    {
                        await EnsureCardServiceRunningAsync();
                        status = await ReadStatusAsync();
                    }
                    catch (Exception ex)
                    {
                        status = new CardStatus(false, false, null, null, ex.Message);
                    }
                }
                if (status == null)
                {
                    status = new CardStatus(false, false, null, null, "Moteur de carte indisponible.");
                }
                _currentStatus = status;
                // The "reading" flag comes from this window's download state, not from the
                // service.
                bool reading = _downloadRunning;
                bool changed = force
                    || _lastReaderConnected != status.ReaderConnected
                    || _lastCardPresent != status.CardPresent
                    || _lastReading != reading
                    || !string.Equals(_lastError, status.Error, StringComparison.Ordinal);
                // Example: reader and card unchanged but the error text went from null to a
                // message, so the state is posted again.
                if (!changed)
                {
                    return;
                }
                _lastReaderConnected = status.ReaderConnected;
                _lastCardPresent = status.CardPresent;
                _lastReading = reading;
                _lastError = status.Error;
                Log("État réel : reader=" + status.ReaderConnected + " card=" + status.CardPresent + " reading=" + reading + " atr=" + status.Atr);
                await PostDriverCardStateAsync(status.ReaderConnected, status.CardPresent, reading, status.Error);
            }
            finally
            {
                // Reset in finally so a failed post cannot leave polling blocked for good.
                _pollRunning = false;
            }
        }

        /// <summary>
        /// Checks the reader and card, tells the page a read is under way, fetches and saves the
        /// bytes, uploads them, then calls onDone. On failure the page gets state with reading
        /// false plus onError. Every attempt, successful or not, ends with a restart of the owned
        /// service and, if probing is on, a forced poll so the page sees reading turn off.
        /// </summary>
        private async Task DownloadAndUploadAsync(JsonElement payload)
        {
            if (_downloadRunning)
            {
                return;
            }
            _downloadRunning = true;
            try
            {
                await EnsureCardServiceRunningAsync();
                CardStatus? status = await ReadStatusAsync();
                if (status == null || !status.ReaderConnected)
                {
                    throw new InvalidOperationException("Aucun lecteur connecté.");
                }
                if (!status.CardPresent)
                {
                    throw new InvalidOperationException("Aucune carte conducteur insérée.");
                }
                _currentStatus = status;
                await PostDriverCardStateAsync(true, true, true, null);
                byte[] cardBytes = await DownloadCardBytesAsync();
                string localFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velritra", "CardDumps");
                Directory.CreateDirectory(localFolder);
                string driverId = GetPayloadValue(payload, "driver_id") ?? "";
                if (string.IsNullOrWhiteSpace(driverId))
                {
                    throw new InvalidOperationException("Le driver_id n'a pas été transmis par la page PHP.");
                }
                // UTC stamp then driver id, e.g. id 17 gives drivercard_<yyyyMMdd_HHmmss>_17.ddd.
                string fileName = "drivercard_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + driverId + ".ddd";
                string localFile = Path.GetFullPath(Path.Combine(localFolder, fileName));
                // A separator or ".." inside driver_id makes the full path's parent differ from
                // CardDumps, so such ids are rejected before anything is written.
                if (!string.Equals(Path.GetDirectoryName(localFile), Path.GetFullPath(localFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Le driver_id transmis ne permet pas de former un nom de fichier valide.");
                }
                // The local copy is written before the upload, so it remains on disk even if the
                // upload then fails.
                await File.WriteAllBytesAsync(localFile, cardBytes);
                Log("Fichier DDD réel créé : " + localFile + " / " + cardBytes.Length + " octets");
                string response = await UploadCardToServerAsync(payload, status, fileName, cardBytes);
                Log("Upload serveur confirmé : " + response);
                await SignalDoneAsync(response);
            }
            catch (Exception ex)
            {
                Log("Échec lecture/upload : " + ex);
                // Uses the last status read, since the failure may have happened before or after
                // the card read.
                await PostDriverCardStateAsync(_currentStatus.ReaderConnected, _currentStatus.CardPresent, false, ex.Message);
                await SignalErrorAsync(ex.Message);
            }
            finally
            {
                _downloadRunning = false;
                // Only a service launched by this window is restarted; an external one is left
                // running.
                await RestartOwnedCardServiceAsync();
                if (_probeEnabled)
                {
                    await PollReaderAsync(true);
                }
            }
        }

        /// <summary>
        /// Headers are awaited first, then the whole body is read. A non-2xx status, a body under
        /// 128 bytes, or a JSON or HTML content type all throw with the body text as the error,
        /// e.g. a 60-byte body is rejected whatever its type.
        /// </summary>
        private async Task<byte[]> DownloadCardBytesAsync()
        {
            using HttpRequestMessage request = new(HttpMethod.Get, CardServiceBaseUrl + "/card-download");
            using HttpResponseMessage response = await _transferClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            string? contentType = response.Content.Headers.ContentType?.MediaType;
            if (!response.IsSuccessStatusCode)
            {
                string errorText = await response.Content.ReadAsStringAsync();
                throw new InvalidOperationException("Lecture carte HTTP " + (int)response.StatusCode + " : " + errorText);
            }
            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            if (bytes.Length < 128)
            {
                string text = Encoding.UTF8.GetString(bytes);
                throw new InvalidOperationException("Le moteur n'a pas renvoyé un fichier DDD valide. Taille : " + bytes.Length + " octets. Réponse : " + text);
            }
            if (string.Equals(contentType, "application/json", StringComparison.OrdinalIgnoreCase)
                || string.Equals(contentType, "text/html", StringComparison.OrdinalIgnoreCase))
            {
                string text = Encoding.UTF8.GetString(bytes);
                throw new InvalidOperationException("Le moteur a renvoyé une erreur au lieu du fichier DDD : " + text);
            }
            return bytes;
        }

        private async Task<string> UploadCardToServerAsync(JsonElement payload, CardStatus status, string fileName, byte[] cardBytes)
        {
            // A relative value such as "api/x.php" is resolved against the login page's folder.
            string rawUrl = GetPayloadValue(payload, "uploadUrl") ?? DefaultUploadUrl;
            if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out Uri? uploadUri))
            {
                uploadUri = new Uri(new Uri(HomeUrl), rawUrl);
            }
            // The URL comes from the page payload, and the session cookies are attached below, so
            // only https on velritra.example or a subdomain of it is accepted. The leading dot in
            // the suffix check keeps a host such as "evilvelritra.example" from matching.
            if (!IsPortalUri(uploadUri))
            {
                throw new InvalidOperationException("URL d'upload refusée : " + uploadUri);
            }

            // professional_id is sent only when it is non-blank and not the literal text "null".
            string driverId = GetPayloadValue(payload, "driver_id") ?? "";
            string? professionalId = GetPayloadValue(payload, "professional_id");
            using MultipartFormDataContent form = new();
            ByteArrayContent fileContent = new(cardBytes);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            form.Add(fileContent, "tachy_file", fileName);
            form.Add(new StringContent(driverId), "driver_id");
            if (!string.IsNullOrWhiteSpace(professionalId) && professionalId != "null")
            {
                form.Add(new StringContent(professionalId), "professional_id");
            }
            // A missing ATR is sent as an empty field rather than left out.
            form.Add(new StringContent(status.Atr ?? ""), "atr");
            form.Add(new StringContent("windows-real-cardservice-9876"), "reader_version");
            form.Add(new StringContent(DateTime.UtcNow.ToString("O")), "downloaded_at");

            using HttpRequestMessage request = new(HttpMethod.Post, uploadUri);
            request.Content = form;
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.TryAddWithoutValidation("X-Requested-With", "WindowsVelriTrabile");
            // The WebView's cookies for the upload URL are copied into a Cookie header as
            // name=value pairs; without any cookie the upload is refused before sending.
            List<CoreWebView2Cookie> cookies = await Web.CoreWebView2.CookieManager.GetCookiesAsync(uploadUri.ToString());
            string cookieHeader = string.Join("; ", cookies.Select(cookie => cookie.Name + "=" + cookie.Value));
            if (string.IsNullOrWhiteSpace(cookieHeader))
            {
                throw new InvalidOperationException("La session PHP de la WebView est absente.");
            }
            request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);

            using HttpResponseMessage response = await _transferClient.SendAsync(request);
            string responseText = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException("Upload serveur HTTP " + (int)response.StatusCode + " : " + responseText);
            }
            // Success needs a 2xx status, a JSON body, "ok" true, an "id" above zero given as a
            // number or numeric string, and a non-blank "stored_path". Example:
            // {"ok":true,"id":"12","stored_path":"a"} passes, while id 0 fails; the server's
            // "error" text is preferred in the message, otherwise the raw body.
            JsonDocument result;
            try
            {
                result = JsonDocument.Parse(responseText);
            }
            catch
            {
                throw new InvalidOperationException("Réponse serveur non JSON : " + responseText);
            }
            using (result)
            {
                JsonElement root = result.RootElement;
                bool ok = root.TryGetProperty("ok", out JsonElement okElement)
                    && okElement.ValueKind == JsonValueKind.True;
                long dbId = 0;
                if (root.TryGetProperty("id", out JsonElement idElement))
                {
                    if (idElement.ValueKind == JsonValueKind.Number)
                    {
                        idElement.TryGetInt64(out dbId);
                    }
                    else if (idElement.ValueKind == JsonValueKind.String)
                    {
                        long.TryParse(idElement.GetString(), out dbId);
                    }
                }
                string? storedPath = ReadString(root, "stored_path");
                if (!ok || dbId <= 0 || string.IsNullOrWhiteSpace(storedPath))
                {
                    string? serverError = ReadString(root, "error");
                    throw new InvalidOperationException("Le serveur n'a pas confirmé l'enregistrement du DDD. " + (serverError ?? responseText));
                }
            }
            // The raw response text is handed on to the page through SignalDoneAsync.
            return responseText;
        }

        /// <summary>
        /// Used both for the message source check and for the upload URL; only scheme and host are
        /// compared, so port and path do not matter.
        /// </summary>
        private static bool IsPortalUri(Uri uri)
        {
            return uri.Scheme == Uri.UriSchemeHttps && (uri.Host.Equals("velritra.example", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".velritra.example", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Same conversion as ReadString, but a payload that is not an object, or is Undefined,
        /// yields null for every property.
        /// </summary>
        private static string? GetPayloadValue(JsonElement payload, string propertyName)
        {
            if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(propertyName, out JsonElement element))
            {
                return null;
            }
            if (element.ValueKind == JsonValueKind.Null || element.ValueKind == JsonValueKind.Undefined)
            {
                return null;
            }
            return element.ValueKind == JsonValueKind.String ? element.GetString() : element.ToString();
        }

        private async Task SignalDoneAsync(string responseText)
        {
            if (Web.CoreWebView2 == null)
            {
                return;
            }
            // Serializing turns the text into a quoted, escaped script string literal, which
            // JSON.parse in the page turns back into the server's object.
            string json = JsonSerializer.Serialize(responseText);
            // The page receives both a "velritrabile-card-download" window event and, when
            // defined, a TachyPage.onDone call with the same object.
            string script = "(function() {" +
                "var result = JSON.parse(" + json + ");" +
                "window.dispatchEvent(new CustomEvent('velritrabile-card-download',{detail:result}));" +
                "if (window.TachyPage && typeof window.TachyPage.onDone === 'function') {" +
                "window.TachyPage.onDone(result);" +
                "}" +
                "})();";
            await Web.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// No event is raised for errors; the message reaches the page only if TachyPage.onError is
        /// defined.
        /// </summary>
        private async Task SignalErrorAsync(string message)
        {
            if (Web.CoreWebView2 == null)
            {
                return;
            }
            string json = JsonSerializer.Serialize(message);
            string script = "if (window.TachyPage && typeof window.TachyPage.onError === 'function') {" +
                "window.TachyPage.onError(" + json + ");" +
                "}";
            await Web.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Posts a "driver_card" message with connected, present, reading and error fields; the
        /// post is synchronous, so a completed task is returned. Nothing is sent before the WebView
        /// is initialized.
        /// </summary>
        private Task PostDriverCardStateAsync(bool readerConnected, bool cardPresent, bool reading, string? error)
        {
            if (Web.CoreWebView2 == null)
            {
                return Task.CompletedTask;
            }
            string json = JsonSerializer.Serialize(new
            {
                type = "driver_card",
                connected = readerConnected,
                present = cardPresent,
                reading,
                error
            });
            Web.CoreWebView2.PostWebMessageAsJson(json);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Kills the owned process tree, waits for it to exit, disposes it, pauses 800 ms and then
        /// ensures the service again, which launches a new process if nothing answers. Kill errors
        /// and restart failures are only logged or ignored.
        /// </summary>
        private async Task RestartOwnedCardServiceAsync()
        {
            if (_ownedCardServiceProcess == null)
            {
                return;
            }
            try
            {
                if (!_ownedCardServiceProcess.HasExited)
                {
                    _ownedCardServiceProcess.Kill(true);
                    await _ownedCardServiceProcess.WaitForExitAsync();
                }
            }
            catch
            {
            }
            finally
            {
                _ownedCardServiceProcess.Dispose();
                _ownedCardServiceProcess = null;
            }
            await Task.Delay(800);
            try { await EnsureCardServiceRunningAsync(); }
            catch (Exception ex) { Log("Redémarrage CardService impossible : " + ex); }
        }

        /// <summary>
        /// Stops polling and disposes both clients, then kills the owned process tree without
        /// waiting; no restart follows.
        /// </summary>
        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            _probeEnabled = false;
            _readerTimer.Stop();
            _statusClient.Dispose();
            _transferClient.Dispose();
            try
            {
                if (_ownedCardServiceProcess != null && !_ownedCardServiceProcess.HasExited)
                {
                    _ownedCardServiceProcess.Kill(true);
                }
            }
            catch
            {
            }
            _ownedCardServiceProcess?.Dispose();
        }
    }

    /// <summary>
    /// Immutable snapshot of one status answer, or of a failure built locally with its message in
    /// Error.
    /// </summary>
    internal sealed class CardStatus
    {
        public CardStatus(bool readerConnected, bool cardPresent, string? readerName, string? atr, string? error)
        {
            ReaderConnected = readerConnected;
            CardPresent = cardPresent;
            ReaderName = readerName;
            Atr = atr;
            Error = error;
        }

        public bool ReaderConnected { get; }
        public bool CardPresent { get; }
        public string? ReaderName { get; }
        public string? Atr { get; }
        public string? Error { get; }
    }
}
