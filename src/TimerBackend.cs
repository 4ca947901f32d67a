/*
 * Runs a speech timer as a small hand-written HTTP server. Main picks a mode, and Run checks the
 * required scripts, runs a startup script, restores saved settings from JSON files in the app-data
 * folder, then hands each accepted connection to HandleClient on its own thread. HandleClient
 * parses requests and routes them by path under the random Token or DisplayToken. The routes cover
 * timer state, appearance, the document library, meeting images, scenes, reviews and presentation
 * control through a PowerShell bridge process. Timer state lives in static fields guarded by
 * StateLock, and StateJson snapshots it for polled GETs and the event stream.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class TimerBackend
{
    /// <summary>
    /// Default release manifest address. FindUpdate uses the PPT_TIMER_UPDATE_MANIFEST environment
    /// variable instead whenever that variable is set.
    /// </summary>
    const string UpdateManifestUrl = "https://updates.timer.example/downloads/latest.json";
    /// <summary>
    /// Milliseconds, applied in FetchText to both the response timeout and the read/write timeout
    /// of the update request.
    /// </summary>
    const int UpdateTimeout = 3000;
    /// <summary>
    /// Monotonic clock started with the type. Countdown deadlines are stored as its elapsed seconds
    /// and review page timings as its elapsed milliseconds, so changes to the wall clock do not
    /// shift a running timer.
    /// </summary>
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Random 36-hex-character path segment that every control URL must begin with; it is
    /// regenerated on each launch. DisplayToken only reaches the display page, its state, its event
    /// stream and the current meeting image.
    /// </summary>
    static readonly string Token = CreateToken();
    static readonly string DisplayToken = CreateToken();
    /// <summary>
    /// Root folder for every persisted file. It prefers the LOCALAPPDATA environment variable and
    /// falls back to the special-folder lookup, while StartupLogPath uses only the special-folder
    /// lookup.
    /// </summary>
    static readonly string Data = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PPTTimer-New");
    static readonly string DurationFile = Path.Combine(Data, "timer-duration.json");
    static readonly string DocumentDurationsFile = Path.Combine(Data, "timer-document-durations.json");
    static readonly string TimeFormatFile = Path.Combine(Data, "timer-show-hours.json");
    static readonly string AutoPresentationTimerFile = Path.Combine(Data, "timer-auto-presentation.json");
    static readonly string SelectedDocumentFile = Path.Combine(Data, "timer-selected-document.json");
    static readonly string VoiceCountdownFile = Path.Combine(Data, "timer-voice-countdown.json");
    static readonly string AutoFlashFile = Path.Combine(Data, "timer-auto-flash.json");
    static readonly string AutoFlashSecondsFile = Path.Combine(Data, "timer-auto-flash-seconds.json");
    static readonly string PlayerFile = Path.Combine(Data, "timer-player.json");
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly string FloatFile = Path.Combine(Data, "overlay-appearance.json");
    static readonly string DisplayFile = Path.Combine(Data, "display-style.json");
    /// <summary>
    /// Accepts exactly '#' plus six hex digits. The \A and \z anchors also reject a trailing
    /// newline, which a $ anchor would let through.
    /// </summary>
    static readonly Regex Hex = new Regex(@"\A#[0-9a-fA-F]{6}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Static initializers run in textual order, so these two loads must stay below Json,
    /// FloatFile, DisplayFile and Hex, which LoadAppearance reads.
    /// </summary>
    static Appearance FloatStyle = LoadAppearance(true);
    static Appearance DisplayStyle = LoadAppearance(false);
    /// <summary>
    /// Remote-control accent colour. Run replaces it at startup with the saved value from
    /// RemoteThemeFile, but only when that value matches Hex.
    /// </summary>
    static string remoteAccent = "#23689e";
    static readonly string RemoteThemeFile = Path.Combine(Data, "remote-theme.json");
    static bool visible = true;
    /// <summary>
    /// Permits one presentation-control request at a time. RespondPowerPoint takes it with Wait(0),
    /// so a second caller is answered at once instead of queueing.
    /// </summary>
    static readonly SemaphoreSlim Presentation = new SemaphoreSlim(1);
    static readonly object PowerPointBridgeLock = new object();
    /// <summary>
    /// Long-lived bridge child process. It is created and replaced under PowerPointBridgeLock and
    /// killed by the ProcessExit handler.
    /// </summary>
    static Process PowerPointBridge;
    /// <summary>
    /// duration is the length used by the next start or reset, and defaultDuration is the persisted
    /// one. flash and the three *Signal counters only ever grow, so each request changes the number
    /// reported in state.
    /// </summary>
    static int duration = 300, defaultDuration = 300, flash, muteSignal, unmuteSignal, volumeSignal, volumeLevel;
    static bool showHours = true, voiceCountdown, autoFlash, autoPresentationTimer = true;
    static string selectedDocument = "";
    static int autoFlashSeconds = 10;
    static string player = "auto";
    static string lastPptStatus;
    /// <summary>
    /// A null here, and audioLevel -1, mean that no client has reported audio yet; StateJson emits
    /// them as JSON null.
    /// </summary>
    static bool? audioMuted;
    static bool? muteRequested;
    static int audioLevel = -1, presentationSlide, presentationSlides;
    /// <summary>
    /// Seconds left. While deadline is set this value goes stale and is recomputed from the clock
    /// by Refresh.
    /// </summary>
    static double remaining = 300;
    /// <summary>
    /// Clock time in seconds at which the countdown reaches zero. It is null while paused, reset or
    /// finished, and its presence is what state reports as running.
    /// </summary>
    static double? deadline;
    static bool started;
    static string presentationTitle = "";
    static readonly object StateLock = new object();
    /// <summary>
    /// Caps concurrent connections at 16. Each event-stream client holds one slot for as long as it
    /// stays connected.
    /// </summary>
    static readonly SemaphoreSlim Clients = new SemaphoreSlim(16);
    static readonly object StartupLogLock = new object();
    /// <summary>
    /// HTML template loaded from the embedded resource "timer-page"; Respond substitutes VIEW_MODE
    /// and IS_LOCAL textually.
    /// </summary>
    static readonly string Page = ReadPage();
    /// <summary>
    /// Library root. SharedPath resolves every library id beneath this folder, and uploads land
    /// here.
    /// </summary>
    static readonly string Shared = Path.Combine(Data, "共享文稿");
    static readonly string LibraryFile = Path.Combine(Data, "library.json");
    static readonly string PlaylistFile = Path.Combine(Data, "timer-playlist.json");
    static readonly object LibraryLock = new object();
    /// <summary>
    /// At most two uploads may stream to disk at once; a third is refused with 409.
    /// </summary>
    static readonly SemaphoreSlim UploadSlots = new SemaphoreSlim(2);
    /// <summary>
    /// The key set is the extension allowlist for library files, browsing and uploads, matched
    /// case-insensitively; the values are the type labels sent to clients.
    /// </summary>
    static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { ".ppt", "PPT" }, { ".pptx", "PPT" }, { ".ppsx", "PPT" }, { ".pdf", "PDF" }, { ".mp4", "视频" }, { ".webm", "视频" }, { ".mov", "视频" } };
    /// <summary>
    /// Whether uploads are accepted. It is read and written under LibraryLock and can only be
    /// changed by a local client.
    /// </summary>
    static bool receiving = true;
    static readonly object MeetingLock = new object();
    /// <summary>
    /// Meeting images keyed "kind:slot", for example "speaker:3", guarded by MeetingLock.
    /// </summary>
    static readonly Dictionary<string, Asset> Assets = new Dictionary<string, Asset>();
    /// <summary>
    /// The image currently sent to the big screen; null when nothing is projected.
    /// </summary>
    static Slide showing;
    static readonly string ScenesFile = Path.Combine(Data, "scenes.json");
    static readonly string ReviewsFile = Path.Combine(Data, "reviews.json");
    static readonly object ReviewLock = new object();
    /// <summary>
    /// Warning threshold in seconds reported in state. Only applying a scene changes it.
    /// </summary>
    static int warning = 30;
    /// <summary>
    /// Duration plus any added time. In count-up mode the displayed value is total minus remaining.
    /// </summary>
    static double total = 300;
    /// <summary>
    /// Slide number mapped to milliseconds spent on it during the current show, guarded by
    /// ReviewLock.
    /// </summary>
    static readonly Dictionary<int, long> PageTimes = new Dictionary<int, long>();
    /// <summary>
    /// ISO start time of the tracked show, or null when no show is being timed; showSlide and
    /// showSince mark the slide on screen and when it appeared.
    /// </summary>
    static string showStarted;
    static bool Desktop, countUp, blackoutEnabled, blackout;
    static int showSlide;
    static long showSince;
    /// <summary>
    /// Lower-case field names double as the JSON keys sent to clients and stored in DisplayFile.
    /// </summary>
    class Appearance { public string text, background; public int opacity; }
    static Appearance Defaults(bool floating) { return floating ? new Appearance{ text = "#153f68", background = "#f2f5f9", opacity = 95 } : new Appearance{ text = "#f3f5f3", background = "#182227", opacity = 100 }; }
    /// <summary>
    /// The floating style needs opacity 20 to 100, and the display style 0 to 100. For example,
    /// opacity 10 is rejected for the floating style and accepted for the display style.
    /// </summary>
    static bool Valid(Appearance style, bool floating) { return style != null && style.text != null && style.background != null && Hex.IsMatch(style.text) && Hex.IsMatch(style.background) && style.opacity >= (floating ? 20 : 0) && style.opacity <= 100; }
    /// <summary>
    /// The floating file holds signed ARGB integers and a 0–1 opacity. A stored text colour of
    /// 0xFF153F68 masked with 0xFFFFFF becomes "#153f68", and 0.95 becomes 95. The listed parse and
    /// IO exceptions fall back to defaults, and any other exception propagates.
    /// </summary>
    static Appearance LoadAppearance(bool floating) { try { var content = File.ReadAllText(floating ? FloatFile : DisplayFile); Appearance value; if (floating) { var raw = Json.Deserialize<Dictionary<string, object>>(content); value = new Appearance { text = "#" + (Convert.ToInt32(raw["Text"], System.Globalization.CultureInfo.InvariantCulture) & 0xFFFFFF).ToString("x6"), background = "#" + (Convert.ToInt32(raw["Background"], System.Globalization.CultureInfo.InvariantCulture) & 0xFFFFFF).ToString("x6"), opacity = (int)Math.Round(Convert.ToDouble(raw["Opacity"], System.Globalization.CultureInfo.InvariantCulture) * 100) }; } else value = Json.Deserialize<Appearance>(content); if (Valid(value, floating)) return value; } catch (Exception ex) { if (!(ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException || ex is KeyNotFoundException || ex is FormatException || ex is OverflowException || ex is InvalidCastException)) throw; } return Defaults(floating); }
    /// <summary>
    /// Writes to a uniquely named temporary file, then replaces or moves it over the target, so a
    /// failed write leaves the old file intact. After success the finally clause deletes a path
    /// that no longer exists, which File.Delete tolerates.
    /// </summary>
    static void SaveDataFile(string file, string content) { Directory.CreateDirectory(Data); var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { File.WriteAllText(temporary, content); if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file); } finally { File.Delete(temporary); } }
    /// <summary>
    /// GET returns the current style. POST with reset=1 restores defaults; otherwise it needs an
    /// integer opacity plus text and background. The floating style is saved as ARGB with alpha
    /// forced on ("#153f68" becomes 0xFF153F68 as a signed int). The in-memory style changes only
    /// after the save succeeds, so a 500 leaves both unchanged.
    /// </summary>
    static void ChangeAppearance(NetworkStream response, string method, Uri url, bool floating) { if (method == "GET") { Send(response, 200, "application/json", Json.Serialize(floating ? FloatStyle : DisplayStyle)); return; } if (method != "POST") { Send(response, 404, "application/json", "{}"); return; } var query = HttpUtility.ParseQueryString(url.Query); var style = Defaults(floating); if (query["reset"] != "1") { int opacity; if (!int.TryParse(query["opacity"], out opacity)) { Send(response, 400, "application/json", "{}"); return; } style = new Appearance { text = query["text"], background = query["background"], opacity = opacity }; } if (!Valid(style, floating)) { Send(response, 400, "application/json", "{}"); return; } try { if (floating) { SaveDataFile(FloatFile, Json.Serialize(new { Text = unchecked((int)0xFF000000 | Convert.ToInt32(style.text.Substring(1), 16)), Background = unchecked((int)0xFF000000 | Convert.ToInt32(style.background.Substring(1), 16)), Opacity = style.opacity / 100.0 })); FloatStyle = style; } else { SaveDataFile(DisplayFile, Json.Serialize(style)); DisplayStyle = style; } } catch (IOException) { Send(response, 500, "application/json", "{}"); return; } catch (UnauthorizedAccessException) { Send(response, 500, "application/json", "{}"); return; } Send(response, 200, "application/json", Json.Serialize(style)); }
    /// <summary>
    /// 18 random bytes give "AB-CD-…" from BitConverter; removing the dashes and lowercasing yields
    /// 36 hex characters. Also used for meeting slide ids.
    /// </summary>
    static string CreateToken() { var bytes = new byte[18]; using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) { random.GetBytes(bytes); } return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Callers hold StateLock. With deadline 500.0 and the clock at 497.6, remaining becomes 2.4.
    /// Once remaining reaches zero the deadline is cleared so running turns false, and blackout
    /// switches on if it was enabled.
    /// </summary>
    static void Refresh() { if (deadline.HasValue) { remaining = Math.Max(0, deadline.Value - Clock.Elapsed.TotalSeconds); if (remaining == 0) { deadline = null; blackout = blackoutEnabled; } } }

    static string StartupLogPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PPTTimer-New", "startup.log"); } }

    /// <summary>
    /// Keeps the startup log to its ten newest entries under a lock shared by all threads, and
    /// rewrites it through a temporary file. IO and access failures are swallowed, so a log problem
    /// cannot abort the caller.
    /// </summary>
    static void LogStartup(string message)
    {
        try
        {
            lock (StartupLogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StartupLogPath));
                var lines = new List<string>();
                if (File.Exists(StartupLogPath))
                {
                    foreach (var line in File.ReadAllLines(StartupLogPath))
                    {
                        // A line without a leading timestamp is folded into the previous entry
                        // with " | ", so multi-line text counts as one entry. The very first line
                        // is always kept.
                        if (Regex.IsMatch(line, @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} ") || lines.Count == 0)
                            lines.Add(line);
                        else
                            lines[lines.Count - 1] = lines[lines.Count - 1] + " | " + line.Trim();
                    }
                }
                // Newlines are flattened so the new entry stays one line and still starts with a
                // timestamp on the next read.
                var entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + (message ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                lines.Add(entry);
                // Drops the oldest entries; 12 collected lines lose the first two.
                if (lines.Count > 10) lines.RemoveRange(0, lines.Count - 10);
                var temporary = StartupLogPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllLines(temporary, lines.ToArray(), new UTF8Encoding(false));
                    if (File.Exists(StartupLogPath)) File.Replace(temporary, StartupLogPath, null);
                    else File.Move(temporary, StartupLogPath);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Logs the message, then asks whether to open the log folder; the default button is No.
    /// Starting a directory path opens it in the shell, and a failure there is reported with the
    /// log path.
    /// </summary>
    static void ShowStartupError(string message)
    {
        LogStartup(message);
        var result = MessageBox.Show(message + Environment.NewLine + Environment.NewLine + "是否打开诊断日志目录？", "旭影演讲计时器无法启动",
            MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button2);
        if (result != DialogResult.Yes) return;
        try { Process.Start(Directory.CreateDirectory(Path.GetDirectoryName(StartupLogPath)).FullName); }
        catch (Exception explorerFailure) { MessageBox.Show(explorerFailure.Message + Environment.NewLine + StartupLogPath, "无法打开日志目录"); }
    }

    /// <summary>
    /// Starts a script from the program folder in Windows PowerShell, in STA mode and without a
    /// window. Both the interpreter and the script must exist, otherwise FileNotFoundException
    /// reaches Main's error dialog. The caller owns and disposes the returned process.
    /// </summary>
    static Process LaunchScript(string script, bool overlay, int port)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
            "-NoProfile -STA -ExecutionPolicy RemoteSigned -File \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, script) + "\"");
        if (!File.Exists(startInfo.FileName)) throw new FileNotFoundException("找不到 Windows PowerShell，请检查系统组件。", startInfo.FileName);
        if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, script)))
            throw new FileNotFoundException("缺少 " + script + "。请重新解压整个正式运行目录。");
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        if (overlay)
        {
            startInfo.EnvironmentVariables["PPT_TIMER_CONTROL_URL"] = "http://127.0.0.1:" + port + "/" + Token;
            startInfo.EnvironmentVariables["PPT_TIMER_DISPLAY_URL"] = "http://127.0.0.1:" + port + "/" + DisplayToken + "/display";
            startInfo.EnvironmentVariables["PPT_TIMER_COMPILED_TEST"] = "1";
        }
        startInfo.RedirectStandardError = true;
        var process = new Process { StartInfo = startInfo };
        // Stderr lines arrive on a pool thread; LogStartup's lock serializes them with other
        // writers.
        process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs entry)
        {
            if (!string.IsNullOrWhiteSpace(entry.Data)) LogStartup(script + ": " + entry.Data);
        };
        process.Start();
        // Asynchronous stderr reading must begin after Start; without it, ErrorDataReceived never
        // fires.
        process.BeginErrorReadLine();
        return process;
    }

    // Update prompts are best effort and only remind once per release. They never modify
    // the formal runtime; opening a manifest/download link leaves installation under user control.
    static string UpdateSkipPath { get { return Path.Combine(Data, "update-skip.txt"); } }

    /// <summary>
    /// Reads "version" from PPTTimer-Release.json next to the executable. A number and a string
    /// both pass through Convert.ToString, and the listed failures give "".
    /// </summary>
    static string ReadLocalVersion()
    {
        try
        {
            var manifest = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PPTTimer-Release.json"));
            var document = Json.Deserialize<Dictionary<string, object>>(manifest);
            object value;
            if (document != null && document.TryGetValue("version", out value) && value != null)
                return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).Trim();
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        return "";
    }

    /// <summary>
    /// Only a trimmed string of one to six digits counts. "1204" gives 1204, while "1.2.0" or an
    /// empty string gives 0, so an unreadable remote version never counts as newer.
    /// </summary>
    static long VersionNumber(string version)
    {
        if (string.IsNullOrEmpty(version) || !Regex.IsMatch(version.Trim(), @"^\d{1,6}$")) return 0;
        long number;
        return long.TryParse(version.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number) ? number : 0;
    }

    static string ManifestField(Dictionary<string, object> source, string key)
    {
        object value;
        if (source == null || !source.TryGetValue(key, out value) || value == null) return "";
        return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).Trim();
    }

    /// <summary>
    /// ORs TLS 1.2 into the process-wide protocol set, sends the local version in the User-Agent
    /// and returns the body decoded as UTF-8. GetResponse throws WebException on failures and error
    /// statuses; callers catch it.
    /// </summary>
    static string FetchText(string url, int timeout)
    {
        // Runtimes without the TLS 1.2 value throw NotSupportedException here; the request then
        // proceeds with the default protocols.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
        catch (NotSupportedException) { }
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Timeout = timeout;
        request.ReadWriteTimeout = timeout;
        request.AllowAutoRedirect = true;
        request.UserAgent = "CalrelixSpeechTimer/" + ReadLocalVersion();
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            return reader.ReadToEnd();
    }

    sealed class UpdateInfo
    {
        public string Current;
        public string Remote;
        public string Url;
        public string Notes;
    }

    /// <summary>
    /// Returns null unless the manifest has both version and url, the url is an absolute https URI,
    /// and the remote number is strictly greater. With local "120", remote "121" yields an update
    /// and "120" does not. Network and JSON errors propagate to the caller.
    /// </summary>
    static UpdateInfo FindUpdate(string localVersion)
    {
        var manifest = FetchText(Environment.GetEnvironmentVariable("PPT_TIMER_UPDATE_MANIFEST") ?? UpdateManifestUrl, UpdateTimeout);
        var document = Json.Deserialize<Dictionary<string, object>>(manifest);
        var remote = ManifestField(document, "version");
        var url = ManifestField(document, "url");
        if (remote.Length == 0 || url.Length == 0) return null;
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) return null;
        if (VersionNumber(remote) <= VersionNumber(localVersion)) return null;
        return new UpdateInfo { Current = localVersion, Remote = remote, Url = uri.AbsoluteUri, Notes = ManifestField(document, "notes") };
    }

    /// <summary>
    /// Compares the trimmed file text with the remote version string; unreadable files count as not
    /// notified.
    /// </summary>
    static bool AlreadyNotified(string version)
    {
        try { return File.Exists(UpdateSkipPath) && File.ReadAllText(UpdateSkipPath).Trim() == version; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Overwrites the file, so only the latest notified version is remembered and any later release
    /// prompts again.
    /// </summary>
    static void RememberNotified(string version)
    {
        try { Directory.CreateDirectory(Data); File.WriteAllText(UpdateSkipPath, version, new UTF8Encoding(false)); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Runs the startup script with -UpdateNotice, passing the update details in environment
    /// variables, and blocks until it exits. Returns its exit code, or -1 when no process was
    /// started; callers treat 0 as handled.
    /// </summary>
    static int LaunchUpdateNotice(UpdateInfo update)
    {
        var startup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PPTTimer-Startup.ps1");
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
            "-NoProfile -STA -ExecutionPolicy RemoteSigned -File \"" + startup + "\" -UpdateNotice");
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.EnvironmentVariables["PPT_TIMER_UPDATE_VERSION"] = update.Remote;
        startInfo.EnvironmentVariables["PPT_TIMER_UPDATE_DOWNLOAD"] = update.Url;
        startInfo.EnvironmentVariables["PPT_TIMER_UPDATE_CURRENT"] = update.Current;
        startInfo.EnvironmentVariables["PPT_TIMER_UPDATE_NOTES"] = update.Notes ?? "";
        using (var process = Process.Start(startInfo))
        {
            if (process == null) return -1;
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    static bool TimerIsRunning()
    {
        lock (StateLock) return deadline.HasValue;
    }

    /// <summary>
    /// Runs the check on a background thread, so the process can exit without waiting for it. Any
    /// exception is logged instead of escaping the thread.
    /// </summary>
    static void StartUpdateCheck()
    {
        var worker = new Thread(delegate()
        {
            try
            {
                var localVersion = ReadLocalVersion();
                var update = FindUpdate(localVersion);
                if (update == null) { LogStartup("更新检查：当前 " + localVersion + "，没有更新"); return; }
                if (AlreadyNotified(update.Remote)) { LogStartup("更新检查：新版 " + update.Remote + " 已经提示过"); return; }
                while (TimerIsRunning()) Thread.Sleep(5000);
                var result = LaunchUpdateNotice(update);
                // Only exit code 0 records the version; any other code leaves it unrecorded, so
                // the next launch prompts again.
                if (result == 0) { RememberNotified(update.Remote); LogStartup("更新检查：新版 " + update.Remote + " 已打开下载页"); }
                else { LogStartup("更新检查：新版 " + update.Remote + " 暂不更新，下次启动再提示"); }
            }
            catch (Exception failure)
            {
                LogStartup("更新检查失败：" + failure.GetType().Name + " " + failure.Message);
            }
        });
        worker.IsBackground = true;
        worker.Start();
    }

    /// <summary>
    /// Command-line self-test. It logs the result without any UI and returns 0 on success or 1 when
    /// the check throws.
    /// </summary>
    static int RunUpdateCheckOnly()
    {
        var localVersion = ReadLocalVersion();
        try
        {
            var update = FindUpdate(localVersion);
            if (update == null) LogStartup("更新自检：当前 " + localVersion + "，没有更新");
            else LogStartup("更新自检：当前 " + localVersion + "，发现新版 " + update.Remote + " -> " + update.Url);
            return 0;
        }
        catch (Exception failure)
        {
            LogStartup("更新自检失败：" + failure.GetType().Name + " " + failure.Message);
            return 1;
        }
    }

    /// <summary>
    /// Entry point. With no arguments it runs desktop mode as "--open", and "--check-update" only
    /// runs the update check. Any exception escaping Run is logged, shown in a dialog and turned
    /// into exit code 1.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 0) args = new string[] { "--open" };
        if (args[0] == "--check-update") return RunUpdateCheckOnly();
        try { return Run(args); }
        catch (Exception failure)
        {
            ShowStartupError(failure.Message);
            return 1;
        }
    }

    /// <summary>
    /// Builds one control URL per IPv4 address on each adapter that is up and not loopback.
    /// Link-local 169.254.x.x addresses are skipped and duplicates removed. An empty list means no
    /// LAN address is usable.
    /// </summary>
    static List<string> GetLanUrls(int port)
    {
        var urls = new List<string>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var address in adapter.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily != AddressFamily.InterNetwork || address.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal)) continue;
                var url = "http://" + address.Address + ":" + port + "/" + Token;
                if (!urls.Contains(url)) urls.Add(url);
            }
        }
        return urls;
    }

    /// <summary>
    /// True for loopback or for any address held by an up adapter of this machine, so a browser on
    /// this PC that uses its LAN address still counts as local. IPv4-mapped IPv6 addresses are
    /// unwrapped first so the comparison works.
    /// </summary>
    static bool IsLocalAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address)) return true;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up) continue;
            foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                if (unicast.Address.Equals(address)) return true;
        }
        return false;
    }

    /// <summary>
    /// Parses [--open] [port] with the default port 4082. ["--open","5000"] gives desktop mode on
    /// 5000, ["5000"] a server-only run, and ["--open","1","2"] or a port outside 1..65535 returns
    /// 2. After setup, the accept loop never returns; the process ends through Environment.Exit
    /// when the overlay exits.
    /// </summary>
    static int Run(string[] args)
    {
        var port = 4082;
        var desktop = args.Length > 0 && args[0] == "--open";
        var index = desktop ? 1 : 0;
        // && binds tighter than ||: the first clause catches extra arguments, and the second
        // checks a port only when one is present.
        if (args.Length > index + 1 || args.Length > index && (!int.TryParse(args[index], out port) || port < 1 || port > 65535)) return 2;

        LogStartup("启动流程开始");
        if (desktop)
        {
            foreach (var required in new[] { "PPTTimer-Startup.ps1", "PPTTimer-Overlay.ps1", "PPTTimer-License.ps1", "PPTTimer-Release.json", "PPTTimer-PowerPoint.ps1", "PPTTimer-PowerPoint-Bridge.ps1", "Encode-PairingQr.js" })
                if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, required))) throw new FileNotFoundException("旭影演讲计时器缺少运行文件 " + required + "。请重新解压整个正式运行目录。");
            // The startup script must exit with 0; any other code aborts the launch and becomes
            // the process exit code.
            using (var startup = LaunchScript("PPTTimer-Startup.ps1", false, port))
            {
                startup.WaitForExit();
                if (startup.ExitCode != 0)
                {
                    ShowStartupError("授权或试用检查未能完成（退出码 " + startup.ExitCode + "）。请查看诊断日志，确认 Windows PowerShell、授权文件及正式运行目录完整。\r\n诊断日志：" + StartupLogPath);
                    return startup.ExitCode;
                }
            }
            StartUpdateCheck();
        }
        // Kills the bridge on every process exit, including Environment.Exit from the overlay
        // watcher, so no PowerShell child outlives the server.
        AppDomain.CurrentDomain.ProcessExit += delegate { StopPowerPointBridge(); };
        // The duration file holds plain integer seconds. Values below 1 are ignored and larger
        // ones are capped at 3600, so a stored 5400 loads as 3600.
        try { int saved; if (int.TryParse(File.ReadAllText(DurationFile), out saved) && saved >= 1) { defaultDuration = Math.Min(saved, 3600); remaining = total = duration = defaultDuration; } } catch (IOException) { } catch (UnauthorizedAccessException) { }
        // Each setting loads independently; a missing, unreadable or malformed file keeps the
        // field initializer's default.
        try { showHours = Json.Deserialize<bool>(File.ReadAllText(TimeFormatFile)); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
        try { autoPresentationTimer = Json.Deserialize<bool>(File.ReadAllText(AutoPresentationTimerFile)); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
        try { selectedDocument = Json.Deserialize<string>(File.ReadAllText(SelectedDocumentFile)) ?? ""; } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
        try { voiceCountdown = Json.Deserialize<bool>(File.ReadAllText(VoiceCountdownFile)); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
        try { autoFlash = Json.Deserialize<bool>(File.ReadAllText(AutoFlashFile)); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
        // Only "powerpoint", "wps" and "auto" are accepted; anything else keeps "auto".
        try { var saved = Json.Deserialize<string>(File.ReadAllText(PlayerFile)); if (saved == "powerpoint" || saved == "wps" || saved == "auto") player = saved; } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
        try { var saved = Json.Deserialize<int>(File.ReadAllText(AutoFlashSecondsFile)); if (saved >= 1 && saved <= 3600) autoFlashSeconds = saved; } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
        try { var saved = Json.Deserialize<string>(File.ReadAllText(RemoteThemeFile)); if (saved != null && Hex.IsMatch(saved)) remoteAccent = saved; } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
        // Restored before listening, so the first state response already lists the saved images.
        LoadMeetingAssets();
        // Binds to every IPv4 interface so phones on the LAN can connect; requests are told apart
        // only by the tokens in their paths.
        var listener = new TcpListener(IPAddress.Any, port);
        try { listener.Start(32); }
        catch (SocketException failure) { ShowStartupError("计时服务无法监听端口 " + port + "。请确认旧版计时器已退出。\r\n" + failure.Message); return 1; }
        Console.WriteLine("PC: http://127.0.0.1:" + port + "/" + Token);
        // Set before the overlay starts; MeetingState reports it as nativeMeeting.
        Desktop = desktop;
        if (desktop)
        {
            // The overlay's lifetime ends the server. When it exits, a non-zero code is reported
            // first, then the whole process exits with that code.
            var overlay = LaunchScript("PPTTimer-Overlay.ps1", true, port);
            ThreadPool.QueueUserWorkItem(delegate
            {
                overlay.WaitForExit();
                var overlayExit = overlay.ExitCode;
                if (overlayExit != 0) ShowStartupError("悬浮窗异常退出（退出码 " + overlayExit + "）。请检查诊断日志。");
                overlay.Dispose();
                Environment.Exit(overlayExit);
            });
        }
        while (true)
        {
            var client = listener.AcceptTcpClient();
            // Wait(0) never blocks; over 16 live connections the new one is closed immediately.
            if (!Clients.Wait(0)) { client.Close(); continue; }
            new Thread(delegate()
            {
                // IO and socket errors just end that connection. The finally clause releases
                // exactly one slot per accepted client.
                try { try { HandleClient(client, port); } catch (IOException) { } catch (SocketException) { } }
                finally { client.Close(); Clients.Release(); }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// Serves up to 200 keep-alive requests per connection. Each header is read byte by byte until
    /// CRLFCRLF, capped at 8192 characters and at 1.5 s for the first request or 4 s for later
    /// ones. Bytes become chars one-to-one, so only ASCII in the request line reads correctly.
    /// </summary>
    static void HandleClient(TcpClient client, int port)
    {
        // Each blocking read also fails after 1.5 s of silence; the resulting IOException ends the
        // connection.
        client.ReceiveTimeout = 1500;
        client.SendTimeout = 1500;
        try { client.NoDelay = true; } catch (SocketException) { }
        var response = client.GetStream();
        for (var request = 0; request < 200; request++)
        {
            var headerTimeout = request == 0 ? 1500 : 4000;
            var clock = Stopwatch.StartNew();
            var header = new StringBuilder();
            while (header.Length < 8192 && clock.ElapsedMilliseconds < headerTimeout)
            {
                int value;
                try { value = response.ReadByte(); }
                catch (IOException) { return; }
                if (value < 0) return;
                header.Append((char)value);
                var length = header.Length;
                if (length >= 4 && header[length - 4] == '\r' && header[length - 3] == '\n' && header[length - 2] == '\r' && header[length - 1] == '\n') break;
            }
            var text = header.ToString();
            if (text.Length == 0) return;
            var lineEnd = text.IndexOf("\r\n", StringComparison.Ordinal);
            // A truncated header, from a timeout or the 8192 cap, gets a 400 on the first request;
            // on a later keep-alive request the connection just closes.
            if (!text.EndsWith("\r\n\r\n", StringComparison.Ordinal) || lineEnd < 0)
            {
                if (request > 0) return;
                Send(response, 400, "application/json", "{}");
                break;
            }
            var parts = text.Substring(0, lineEnd).Split(' ');
            // For uploads and meeting image loads the body stays in the stream for the handler to
            // read. Because the handler may not consume all of it, these connections close after
            // one response. The markers are searched anywhere in the header text.
            var bodied = text.IndexOf("/library/upload", StringComparison.Ordinal) >= 0
                           || text.IndexOf("/meeting/load", StringComparison.Ordinal) >= 0;
            // Every other body is discarded so the next keep-alive request starts at a header
            // boundary; a body that cannot be drained closes the connection.
            if (!bodied && !DrainBody(response, text)) return;
            Uri url;
            if (parts.Length != 3 || !(parts[2].Equals("HTTP/1.1") || parts[2].Equals("HTTP/1.0")) || !parts[1].StartsWith("/", StringComparison.Ordinal)
                || !Uri.TryCreate("http://127.0.0.1:" + port + parts[1], UriKind.Absolute, out url))
            {
                // A bad request with an unread upload body cannot continue, so the connection
                // closes after the 400.
                Send(response, 400, "application/json", "{}"); if (bodied) return;
            }
            else
            {
            // Locality comes from the peer's socket address and is computed once for this request.
            var local = IsLocalAddress(((IPEndPoint)client.Client.RemoteEndPoint).Address);
            // Both tokens can open the event stream. StreamState keeps the connection until
            // writing fails, and the break then ends it.
            if (parts[0] == "GET" && (url.AbsolutePath == "/" + Token + "/state-stream" || url.AbsolutePath == "/" + DisplayToken + "/display/state-stream")) { StreamState(response); break; }
            var pptPrefix = "/" + Token + "/ppt/";
            // Pairing data is served only to a loopback peer, not to any local address. It lists a
            // control URL and a display URL for each LAN address.
            if (parts[0] == "GET" && url.AbsolutePath == "/" + Token + "/pair-data" && IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address))
            {
                var lanPages = new List<object>();
                var lanUrls = GetLanUrls(port);
                foreach (var address in lanUrls)
                {
                    var pageAddress = new Uri(address);
                    lanPages.Add(new { host = pageAddress.Host, control = address, display = new Uri(pageAddress, "/" + DisplayToken + "/display").AbsoluteUri });
                }
                Send(response, 200, "application/json", new JavaScriptSerializer().Serialize(new { port = port, devices = lanPages }));
            }
            else if (parts[0] == "GET" && url.AbsolutePath == "/" + Token + "/ppt-status") RespondPowerPoint(response, "status", null);
            else if (parts[0] == "POST" && url.AbsolutePath.StartsWith(pptPrefix, StringComparison.Ordinal)) RespondPowerPoint(response, url.AbsolutePath.Substring(pptPrefix.Length), HttpUtility.ParseQueryString(url.Query)["page"]);
            else if (url.AbsolutePath == "/" + Token + "/library" || url.AbsolutePath.StartsWith("/" + Token + "/library/", StringComparison.Ordinal)) RespondLibrary(response, parts[0], url, local, text);
            else if (url.AbsolutePath.StartsWith("/" + Token + "/meeting/", StringComparison.Ordinal) || url.AbsolutePath == "/" + DisplayToken + "/display/meeting-image" || url.AbsolutePath == "/" + Token + "/projection") RespondMeeting(response, parts[0], url, local || url.AbsolutePath.StartsWith("/" + Token + "/meeting/", StringComparison.Ordinal), text);
            else { lock (StateLock) Respond(response, parts[0], url, port, local); }
            if (bodied) return;
            }
        }
    }

    /// <summary>
    /// Uses the last Content-Length header. A missing, unparsable or non-positive value means no
    /// body. Up to 1 MiB is read and thrown away, so "Content-Length: 20" consumes 20 bytes; a
    /// larger length or an early end of stream returns false.
    /// </summary>
    static bool DrainBody(NetworkStream stream, string header)
    {
        var length = 0;
        foreach (var line in header.Split(new[] { "\r\n" }, StringSplitOptions.None))
        {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
            {
                Int32.TryParse(line.Substring(15).Trim(), out length);
            }
        }
        if (length <= 0) return true;
        if (length > 1048576) return false;
        var body = new byte[length];
        var read = 0;
        while (read < length)
        {
            var chunk = stream.Read(body, read, length - read);
            if (chunk <= 0) return false;
            read += chunk;
        }
        return true;
    }

    /// <summary>
    /// Must be called under PowerPointBridgeLock. A live bridge is reused; otherwise any exited one
    /// is disposed and a new one is started. Its stdin and stdout are used for line-based JSON,
    /// both without a BOM. Stderr is read and dropped so that pipe keeps emptying.
    /// </summary>
    static Process EnsurePowerPointBridge()
    {
        if (PowerPointBridge != null && !PowerPointBridge.HasExited) return PowerPointBridge;
        StopPowerPointBridge();
        var bridgeScript = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PPTTimer-PowerPoint-Bridge.ps1");
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
            "-NoProfile -STA -NonInteractive -ExecutionPolicy RemoteSigned -File \"" + bridgeScript + "\"");
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardInput = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = new UTF8Encoding(false);
        startInfo.StandardErrorEncoding = new UTF8Encoding(false);
        var process = Process.Start(startInfo);
        if (process == null) throw new InvalidOperationException("无法启动放映控制组件。");
        process.StandardInput.AutoFlush = true;
        process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs entry) { };
        process.BeginErrorReadLine();
        PowerPointBridge = process;
        return process;
    }

    /// <summary>
    /// Clears the field before killing, so later callers start a fresh bridge. Errors raised
    /// because the process has already exited are ignored.
    /// </summary>
    static void StopPowerPointBridge()
    {
        var process = PowerPointBridge;
        PowerPointBridge = null;
        if (process == null) return;
        try { if (!process.HasExited) process.Kill(); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        process.Dispose();
    }

    /// <summary>
    /// Sends one JSON line and waits up to timeout ms for one reply line. The file path is
    /// Base64-encoded so no path character can break the line framing. On a timeout the bridge is
    /// killed, so a late reply cannot be read as the answer to a later request.
    /// </summary>
    static string QueryPowerPointBridge(string action, int page, string input, int timeout)
    {
        lock (PowerPointBridgeLock)
        {
            var process = EnsurePowerPointBridge();
            var encodedInput = Convert.ToBase64String(Encoding.UTF8.GetBytes(input ?? ""));
            process.StandardInput.WriteLine(Json.Serialize(new { action = action, page = page, filePath = encodedInput, player = player }));
            var reply = process.StandardOutput.ReadLineAsync();
            if (!reply.Wait(timeout))
            {
                StopPowerPointBridge();
                return null;
            }
            var value = reply.Result;
            // A bridge that died without answering is treated like a timeout, and the next call
            // starts a new one.
            if (process.HasExited && string.IsNullOrWhiteSpace(value)) { StopPowerPointBridge(); return null; }
            return value;
        }
    }

    /// <summary>
    /// Accepts only the listed actions; goto also needs a page from 1 to 100000. While another
    /// request holds the semaphore, status returns the last cached status and other actions get
    /// 409. present-file may take 30 s and the rest 7 s; a timeout returns 504 and non-JSON output
    /// returns 500.
    /// </summary>
    static void RespondPowerPoint(NetworkStream response, string action, string input)
    {
        var allowed = new[] { "status", "present", "present-current", "present-file", "previous", "next", "goto", "black", "white", "end", "quit" };
        var page = 0;
        if (Array.IndexOf(allowed, action) < 0 || action == "goto" && (!int.TryParse(input, out page) || page < 1 || page > 100000))
        { Send(response, 400, "application/json", "{}"); return; }
        if (!Presentation.Wait(0))
        {
            if (action == "status" && lastPptStatus != null) Send(response, 200, "application/json", lastPptStatus);
            else Send(response, 409, "application/json", "{\"message\":\"正在执行上一项放映操作。\"}");
            return;
        }
        try
        {
            try
            {
                var output = QueryPowerPointBridge(action, page, input, action == "present-file" ? 30000 : 7000);
                if (output == null) { Send(response, 504, "application/json", "{\"message\":\"播放器响应超时。\"}"); return; }
                if (!output.TrimStart().StartsWith("{", StringComparison.Ordinal)) { Send(response, 500, "application/json", "{\"message\":\"无法读取放映状态。\"}"); return; }
                // Review timing sees every JSON reply, while only replies without a "message" key
                // become the cached status.
                ObservePowerPoint(output);
                ObserveSlide(output);
                if (output.IndexOf("\"message\"", StringComparison.Ordinal) < 0) lastPptStatus = output;
                Send(response, 200, "application/json", output);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                Send(response, 500, "application/json", "{\"message\":\"无法启动放映控制组件。\"}");
            }
        }
        finally { Presentation.Release(); }
    }

    /// <summary>
    /// A reply that is not presenting resets the slide and count to 0 and clears the title. Values
    /// that are not integers leave 0, and parse errors keep the previous fields.
    /// </summary>
    static void ObserveSlide(string output)
    {
        try
        {
            var status = Json.Deserialize<Dictionary<string, object>>(output);
            object presenting, slide, slideCount, title;
            var active = status.TryGetValue("presenting", out presenting) && presenting is bool && (bool)presenting;
            var slideValue = 0;
            var slideCountValue = 0;
            if (active && status.TryGetValue("slide", out slide) && slide is int) slideValue = (int)slide;
            if (active && status.TryGetValue("slides", out slideCount) && slideCount is int) slideCountValue = (int)slideCount;
            presentationSlide = slideValue;
            presentationSlides = slideCountValue;
            if (active && status.TryGetValue("title", out title)) presentationTitle = Convert.ToString(title) ?? "";
            else if (!active) presentationTitle = "";
        }
        catch (ArgumentException) { }
        catch (InvalidCastException) { }
        catch (FormatException) { }
    }

    /// <summary>
    /// Runs under StateLock. Routes scenes, reviews and appearance first, then the display and
    /// control pages, qr.js and the pairing page. Every other path is a state read or a POST under
    /// /state/. State changes answer with the full state JSON, and rejected input answers 400 or
    /// 500 before anything changes.
    /// </summary>
    static void Respond(NetworkStream response, string method, Uri requestUrl, int port, bool local)
    {
        var token = "/" + Token;
        var requestPath = requestUrl.AbsolutePath;
        var display = "/" + DisplayToken + "/display";
        if (requestPath == token + "/scenes" || requestPath.StartsWith(token + "/scenes/", StringComparison.Ordinal))
        {
            RespondScenes(response, method, token + "/scenes", requestUrl);
            return;
        }
        if (method == "GET" && requestPath == token + "/reviews") { RespondReviews(response); return; }
        if (requestPath == token + "/float-style" || requestPath == token + "/display-style")
        {
            ChangeAppearance(response, method, requestUrl, requestPath == token + "/float-style");
            return;
        }
        if (method == "GET" && requestPath == display)
        {
            // The display page always renders as non-local, whatever the peer.
            Send(response, 200, "text/html", Page.Replace("VIEW_MODE", "display").Replace("IS_LOCAL", "false"));
        }
        else if (method == "GET" && requestPath == token)
        {
            Send(response, 200, "text/html", Page.Replace("VIEW_MODE", "control").Replace("IS_LOCAL", local ? "true" : "false"));
        }
        else if (method == "GET" && requestPath == token + "/qr.js")
        {
            // Serves the embedded "timer-qr" resource that the pairing page loads.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("timer-qr"))
            using (var reader = new StreamReader(stream))
                Send(response, 200, "application/javascript", reader.ReadToEnd());
        }
        else if (method == "GET" && requestPath == token + "/pair")
        {
            var builder = new StringBuilder("<!doctype html><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>手机扫码</title><h1>手机扫码遥控</h1><p>手机和电脑需在同一局域网。</p>");
            var addresses = GetLanUrls(port);
            foreach (var address in addresses)
            {
                // The display URL keeps the host and port of its control URL and swaps in the
                // display path.
                var displayAddress = new Uri(new Uri(address), display).AbsoluteUri;
                builder.Append("<section><h2>手机遥控</h2><p>").Append(address).Append("</p><div data-address='").Append(address).Append("'></div><h2>计时大屏</h2><p>").Append(displayAddress).Append("</p><div data-address='").Append(displayAddress).Append("'></div></section>");
            }
            if (addresses.Count == 0) builder.Append("<p>暂无可用的局域网地址。</p>");
            // The inline script turns each data-address box into a QR image of its address.
            builder.Append("<script src='").Append(token).Append("/qr.js'></script><script>")
                   .Append("document.querySelectorAll('[data-address]').forEach(box=>{const qr=qrcode(0,'M');qr.addData(box.dataset.address);qr.make();box.innerHTML=qr.createImgTag(6);});</script>");
            Send(response, 200, "text/html", builder.ToString());
        }
        else
        {
            // Brings remaining up to date before any change. Pausing with deadline 100 at clock 40
            // first sets remaining to 60, so the pause keeps the time left.
            Refresh();
            if (method == "POST" && requestPath.StartsWith(token + "/state/", StringComparison.Ordinal))
            {
                switch (requestPath.Substring((token + "/state/").Length))
                {
                    case "countdown": countUp = false; break;
                    case "countup": countUp = true; break;
                    case "enable-blackout": blackoutEnabled = true; break;
                    case "disable-blackout": blackoutEnabled = false; blackout = false; break;
                    case "clear-blackout": blackout = false; break;
                    case "start":
                    case "resume":
                        // Does nothing while running. A finished timer (remaining 0) starts again
                        // from the full duration; otherwise it resumes from remaining.
                        if (!deadline.HasValue)
                        {
                            blackout = false;
                            if (remaining <= 0) remaining = total = duration;
                            deadline = Clock.Elapsed.TotalSeconds + remaining;
                            started = true;
                        }
                        break;
                    case "pause": deadline = null; break;
                    // Restarts from the full duration whether or not the timer was running,
                    // discarding any added time.
                    case "restart": blackout = false; remaining = total = duration; deadline = Clock.Elapsed.TotalSeconds + remaining; started = true; break;
                    case "reset": blackout = false; remaining = total = duration; deadline = null; started = false; break;
                    case "hide-overlay": visible = false; break;
                    case "show-overlay": visible = true; break;
                    // Flashing also unhides the overlay; the counter increment is what marks a new
                    // flash.
                    case "flash": visible = true; flash++; break;
                    case "remote-accent":
                        // The accent colour arrives in the query parameter named "minutes" and
                        // must match Hex.
                        var accent = HttpUtility.ParseQueryString(requestUrl.Query)["minutes"];
                        if (accent == null || !Hex.IsMatch(accent)) { Send(response, 400, "application/json", "{}"); return; }
                        try { SaveDataFile(RemoteThemeFile, Json.Serialize(accent)); }
                        catch (IOException) { Send(response, 500, "application/json", "{}"); return; }
                        catch (UnauthorizedAccessException) { Send(response, 500, "application/json", "{}"); return; }
                        remoteAccent = accent;
                        break;
                    case "duration":
                        int minutes;
                        if (!int.TryParse(HttpUtility.ParseQueryString(requestUrl.Query)["minutes"], out minutes) || minutes < 1 || minutes > 60) { Send(response, 400, "application/json", "{}"); return; }
                        // Minutes become seconds, so 25 becomes 1500; the range check above caps
                        // this at 3600.
                        var seconds = minutes * 60;
                        try
                        {
                            // 持久化必须成功，否则下次计时器启动会读回旧时长且界面已被改写而无从察觉
                            Directory.CreateDirectory(Data);
                            var temporary = DurationFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
                            try { File.WriteAllText(temporary, seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)); if (File.Exists(DurationFile)) File.Replace(temporary, DurationFile, null); else File.Move(temporary, DurationFile); }
                            finally { File.Delete(temporary); }
                        }
                        catch (IOException) { Send(response, 500, "application/json", "{}"); return; }
                        catch (UnauthorizedAccessException) { Send(response, 500, "application/json", "{}"); return; }
                        // Reaches here only after the write succeeded, and resets the timer to the
                        // new length without starting it.
                        duration = seconds; defaultDuration = seconds; blackout = false; remaining = total = duration; deadline = null; started = false;
                        break;
                    case "show-hours":
                        var changedHours = HttpUtility.ParseQueryString(requestUrl.Query)["minutes"];
                        if (changedHours != "0" && changedHours != "1") { Send(response, 400, "application/json", "{}"); return; }
                        var showHoursValue = changedHours == "1";
                        try { SaveDataFile(TimeFormatFile, Json.Serialize(showHoursValue)); }
                        catch (IOException) { Send(response, 500, "application/json", "{}"); return; }
                        catch (UnauthorizedAccessException) { Send(response, 500, "application/json", "{}"); return; }
                        showHours = showHoursValue;
                        break;
                    case "auto-presentation-timer":
                        var changedPresentationTimer = HttpUtility.ParseQueryString(requestUrl.Query)["minutes"];
                        if (changedPresentationTimer != "0" && changedPresentationTimer != "1") { Send(response, 400, "application/json", "{}"); return; }
                        var presentationTimer = changedPresentationTimer == "1";
                        try { SaveDataFile(AutoPresentationTimerFile, Json.Serialize(presentationTimer)); }
                        catch (IOException) { Send(response, 500, "application/json", "{}"); return; }
                        catch (UnauthorizedAccessException) { Send(response, 500, "application/json", "{}"); return; }
                        autoPresentationTimer = presentationTimer;
                        break;
                    case "presentation-start":
                        var startedDocument = HttpUtility.ParseQueryString(requestUrl.Query)["document"] ?? "";
                        string documentId;
                        // Uses the document's own duration when one is saved, else
                        // defaultDuration. Only duration changes here, so later resets use the
                        // document's length until another duration is chosen.
                        duration = PresentationDuration(startedDocument, out documentId);
                        if (documentId.Length > 0)
                        {
                            selectedDocument = documentId;
                            // Saving the selection is best effort; the timer still starts if the
                            // write fails.
                            try { SaveDataFile(SelectedDocumentFile, Json.Serialize(selectedDocument)); }
                            catch (IOException) { }
                            catch (UnauthorizedAccessException) { }
                        }
                        blackout = false; remaining = total = duration; deadline = Clock.Elapsed.TotalSeconds + remaining; started = true;
                        break;
                    case "select-document":
                        var chosenDocument = HttpUtility.ParseQueryString(requestUrl.Query)["id"] ?? "";
                        try
                        {
                            // 非空 id 须可解析；空值同样持久化
                            if (chosenDocument.Length > 0) SharedPath(chosenDocument, false);
                            // Reached only after a non-empty id resolved; an unresolvable id
                            // throws ArgumentException and gets a 400.
                            SaveDataFile(SelectedDocumentFile, Json.Serialize(chosenDocument));
                        }
                        catch (ArgumentException) { Send(response, 400, "application/json", "{}"); return; }
                        catch (IOException) { Send(response, 500, "application/json", "{}"); return; }
                        catch (UnauthorizedAccessException) { Send(response, 500, "application/json", "{}"); return; }
                        selectedDocument = chosenDocument;
                        break;
                    case "player":
                        var changedPlayer = HttpUtility.ParseQueryString(requestUrl.Query)["minutes"] ?? "";
                        if (changedPlayer != "auto" && changedPlayer != "powerpoint" && changedPlayer != "wps") { Send(response, 400, "application/json", "{}"); return; }
                        try { SaveDataFile(PlayerFile, Json.Serialize(changedPlayer)); }
                        catch (IOException) { Send(response, 500, "application/json", "{}"); return; }
                        catch (UnauthorizedAccessException) { Send(response, 500, "application/json", "{}"); return; }
                        player = changedPlayer;
                        break;
                    case "audio":
                        var audioQuery = HttpUtility.ParseQueryString(requestUrl.Query);
                        var muted = audioQuery["muted"];
                        int level;
                        // Needs muted "0" or "1" and a level from 0 to 100; otherwise it returns
                        // 400 with the previous values kept.
                        if (muted != "0" && muted != "1" || !int.TryParse(audioQuery["level"], out level) || level < 0 || level > 100) { Send(response, 400, "application/json", "{}"); return; }
                        audioMuted = muted == "1";
                        audioLevel = level;
                        break;
                    case "presentation":
                        var query = HttpUtility.ParseQueryString(requestUrl.Query);
                        int requestedSlide, requestedSlides;
                        // Client-reported slide position; slide and slides accept 0 to 100000, and
                        // a missing title becomes "".
                        if (!int.TryParse(query["slide"], out requestedSlide) || requestedSlide < 0 || requestedSlide > 100000 || !int.TryParse(query["slides"], out requestedSlides) || requestedSlides < 0 || requestedSlides > 100000)
                        { Send(response, 400, "application/json", "{}"); return; }
                        presentationSlide = requestedSlide;
                        presentationSlides = requestedSlides;
                        presentationTitle = query["title"] ?? "";
                        break;
                    case "voice-countdown":
                        var changedVoice = HttpUtility.ParseQueryString(requestUrl.Query)["minutes"];
                        if (changedVoice != "0" && changedVoice != "1") { Send(response, 400, "application/json", "{}"); return; }
                        var voiceValue = changedVoice == "1";
                        try { SaveDataFile(VoiceCountdownFile, Json.Serialize(voiceValue)); }
                        catch (IOException) { Send(response, 500, "application/json", "{}"); return; }
                        catch (UnauthorizedAccessException) { Send(response, 500, "application/json", "{}"); return; }
                        voiceCountdown = voiceValue;
                        break;
                    case "auto-flash":
                        var changedFlash = HttpUtility.ParseQueryString(requestUrl.Query)["minutes"];
                        if (changedFlash != "0" && changedFlash != "1") { Send(response, 400, "application/json", "{}"); return; }
                        var flashValue = changedFlash == "1";
                        try { SaveDataFile(AutoFlashFile, Json.Serialize(flashValue)); }
                        catch (IOException) { Send(response, 500, "application/json", "{}"); return; }
                        catch (UnauthorizedAccessException) { Send(response, 500, "application/json", "{}"); return; }
                        autoFlash = flashValue;
                        break;
                    case "auto-flash-seconds":
                        int changedFlashSeconds;
                        if (!int.TryParse(HttpUtility.ParseQueryString(requestUrl.Query)["minutes"], out changedFlashSeconds) || changedFlashSeconds < 1 || changedFlashSeconds > 3600) { Send(response, 400, "application/json", "{}"); return; }
                        try { SaveDataFile(AutoFlashSecondsFile, Json.Serialize(changedFlashSeconds)); }
                        catch (IOException) { Send(response, 500, "application/json", "{}"); return; }
                        catch (UnauthorizedAccessException) { Send(response, 500, "application/json", "{}"); return; }
                        autoFlashSeconds = changedFlashSeconds;
                        break;
                    case "volume":
                        int volume;
                        if (!int.TryParse(HttpUtility.ParseQueryString(requestUrl.Query)["minutes"], out volume) || volume < 0 || volume > 100) { Send(response, 400, "application/json", "{}"); return; }
                        volumeLevel = volume;
                        volumeSignal++;
                        break;
                    case "mute":
                        var mutedState = HttpUtility.ParseQueryString(requestUrl.Query)["minutes"];
                        // Any other value leaves muteRequested unchanged, yet the counter still
                        // increments.
                        if (mutedState == "0") muteRequested = false;
                        else if (mutedState == "1") muteRequested = true;
                        muteSignal++;
                        break;
                    case "unmute": unmuteSignal++; break;
                    case "add-minute":
                    case "add":
                        // add-minute adds 60 s and add adds 30 s. With remaining 10 and total 300,
                        // add gives 40 and 330; a running deadline moves by the same amount.
                        var add = requestPath == token + "/state/add-minute" ? 60 : 30;
                        remaining += add;
                        total += add;
                        if (deadline.HasValue) deadline += add;
                        break;
                    default: Send(response, 404, "application/json", "{}"); return;
                }
            }
            else if (method != "GET" || (requestPath != token + "/state" && requestPath != display + "/state")) { Send(response, 404, "application/json", "{}"); return; }
            Send(response, 200, "application/json", StateJson());
        }
    }

    /// <summary>
    /// Callers hold StateLock; the MeetingState call then takes MeetingLock, so the order is always
    /// StateLock then MeetingLock. The fixed-format part ends in '}', which is cut off before the
    /// extra fields are appended. displaySeconds counts up as floor(total − remaining), so 300 and
    /// 42.3 give 257, and counts down as ceiling(remaining), which gives 43.
    /// </summary>
    static string StateJson()
    {
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        var legacy = String.Format(invariant, "{{\"seconds\":{0},\"duration\":{1},\"running\":{2},\"started\":{3},\"displaySeconds\":{8},\"overlayVisible\":{4},\"flash\":{5},\"warning\":{9},\"muteSignal\":{6},\"unmuteSignal\":{7},\"blackout\":{10},\"blackoutEnabled\":{11},\"mode\":\"{12}\"}}",
            Math.Ceiling(remaining), duration, deadline == null ? "false" : "true", started ? "true" : "false", visible ? "true" : "false", flash, muteSignal, unmuteSignal, countUp ? Math.Max(0, Math.Floor(total - remaining)) : Math.Ceiling(remaining), warning, blackout ? "true" : "false", blackoutEnabled ? "true" : "false", countUp ? "up" : "down");
        return legacy.Substring(0, legacy.Length - 1)
            + ",\"showHours\":" + (showHours ? "true" : "false")
            + ",\"autoPresentationTimer\":" + (autoPresentationTimer ? "true" : "false")
            + ",\"voiceCountdown\":" + (voiceCountdown ? "true" : "false")
            + ",\"autoFlash\":" + (autoFlash ? "true" : "false")
            + ",\"autoFlashSeconds\":" + autoFlashSeconds
            + ",\"selectedDocument\":" + Json.Serialize(selectedDocument)
            + ",\"volumeSignal\":" + volumeSignal + ",\"volumeLevel\":" + volumeLevel
            + ",\"total\":" + total.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ",\"remoteAccent\":" + Json.Serialize(remoteAccent)
            + ",\"floatStyle\":" + Json.Serialize(FloatStyle)
            + ",\"displayStyle\":" + Json.Serialize(DisplayStyle)
            + ",\"defaultDuration\":" + defaultDuration + ",\"player\":" + Json.Serialize(player)
            + ",\"presentation\":" + Json.Serialize(new { slide = presentationSlide, slides = presentationSlides, title = presentationTitle })
            + ",\"audioMuted\":" + (audioMuted.HasValue ? (audioMuted.Value ? "true" : "false") : "null")
            + ",\"audioLevel\":" + (audioLevel >= 0 ? audioLevel.ToString(System.Globalization.CultureInfo.InvariantCulture) : "null")
            + ",\"muteRequested\":" + (muteRequested.HasValue ? (muteRequested.Value ? "true" : "false") : "null")
            + "," + MeetingState() + "}";
    }

    /// <summary>
    /// Server-sent events: every 80 ms it snapshots state under StateLock and writes only when the
    /// JSON changed. After 15 s without a change it sends a ": ping" comment line. It returns only
    /// when a write fails, so each stream holds a client slot for its whole life.
    /// </summary>
    static void StreamState(NetworkStream stream)
    {
        const int EventIntervalMilliseconds = 80;
        const long KeepAliveMilliseconds = 15000;
        var header = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/event-stream; charset=utf-8\r\nCache-Control: no-store\r\nConnection: keep-alive\r\nX-Accel-Buffering: no\r\n\r\n");
        try
        {
            stream.Write(header, 0, header.Length);
            stream.Flush();
            string last = null;
            var watch = Stopwatch.StartNew();
            while (true)
            {
                string emitted;
                lock (StateLock) { Refresh(); emitted = StateJson(); }
                if (!String.Equals(emitted, last, StringComparison.Ordinal))
                {
                    var bytes = Encoding.UTF8.GetBytes("data: " + emitted + "\n\n");
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                    last = emitted;
                    watch.Restart();
                }
                else if (watch.ElapsedMilliseconds > KeepAliveMilliseconds)
                {
                    var keepAlive = Encoding.ASCII.GetBytes(": ping\n\n");
                    stream.Write(keepAlive, 0, keepAlive.Length);
                    stream.Flush();
                    watch.Restart();
                }
                Thread.Sleep(EventIntervalMilliseconds);
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// All text responses are UTF-8 with the charset appended to the given type.
    /// </summary>
    static void Send(NetworkStream response, int status, string type, string content)
    {
        SendBytes(response, status, type + "; charset=utf-8", Encoding.UTF8.GetBytes(content));
    }

    /// <summary>
    /// Maps the status to a reason phrase; any status not listed, including 500, gets "Internal
    /// Server Error". Head and body go out in one write with keep-alive, so HandleClient can read
    /// the next request.
    /// </summary>
    static void SendBytes(NetworkStream response, int status, string type, byte[] data)
    {
        var reason = status == 200 ? "OK" : status == 400 ? "Bad Request" : status == 404 ? "Not Found" : status == 409 ? "Conflict" : status == 504 ? "Gateway Timeout" : "Internal Server Error";
        var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " + type +
            "\r\nContent-Length: " + data.Length + "\r\nConnection: keep-alive\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\n\r\n");
        var payload = new byte[head.Length + data.Length];
        Buffer.BlockCopy(head, 0, payload, 0, head.Length);
        Buffer.BlockCopy(data, 0, payload, head.Length, data.Length);
        response.Write(payload, 0, payload.Length);
        response.Flush();
    }

    static string ReadPage()
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("timer-page"))
        using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
    }

    /// <summary>
    /// Case-insensitive id-to-seconds map. Values outside 1..3600 are dropped, and an unreadable
    /// file yields an empty map.
    /// </summary>
    static Dictionary<string, int> ReadDocumentDurations()
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var raw = Json.Deserialize<Dictionary<string, int>>(File.ReadAllText(DocumentDurationsFile));
            if (raw != null) foreach (var item in raw) if (item.Value >= 1 && item.Value <= 3600) result[item.Key] = item.Value;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        return result;
    }

    /// <summary>
    /// Keeps saved ids in order, dropping empty ids, ids not in the library and case-insensitive
    /// duplicates. Any read or parse failure gives an empty playlist.
    /// </summary>
    static List<string> ReadPlaylist(Dictionary<string, bool> entries)
    {
        var result = new List<string>();
        try
        {
            var raw = Json.Deserialize<string[]>(File.ReadAllText(PlaylistFile));
            if (raw != null) foreach (var id in raw)
                if (!String.IsNullOrEmpty(id) && entries.ContainsKey(id) &&
                    !result.Contains(id, StringComparer.OrdinalIgnoreCase)) result.Add(id);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        return result;
    }

    static void SavePlaylist(List<string> playlist)
    {
        SaveDataFile(PlaylistFile, Json.Serialize(playlist.ToArray()));
    }

    /// <summary>
    /// Callers hold LibraryLock. It tries three passes in order: an exact id match ignoring case,
    /// then a match between a rooted input's full path and each entry's resolved file, then the
    /// same file name. The first hit wins and "" means unresolved. For example, a full path to
    /// Talk.pptx in the shared root matches the id "talk.pptx".
    /// </summary>
    static string ResolveDocumentId(string identity)
    {
        if (string.IsNullOrWhiteSpace(identity)) return "";
        var exact = identity.Trim();
        var fullPath = "";
        try { if (Path.IsPathRooted(exact)) fullPath = Path.GetFullPath(exact); }
        catch (Exception) { }
        var name = "";
        try { name = Path.GetFileName(exact); }
        catch (ArgumentException) { }
        var library = ReadLibrary().Keys;
        foreach (var candidate in library) if (String.Equals(candidate, exact, StringComparison.OrdinalIgnoreCase)) return candidate;
        if (fullPath.Length > 0) foreach (var candidate in library)
        { try { if (String.Equals(SharedPath(candidate, false), fullPath, StringComparison.OrdinalIgnoreCase)) return candidate; } catch (ArgumentException) { } catch (IOException) { } }
        if (name.Length > 0) foreach (var candidate in library) if (String.Equals(Path.GetFileName(candidate), name, StringComparison.OrdinalIgnoreCase)) return candidate;
        return "";
    }

    static int PresentationDuration(string identity, out string documentId)
    {
        lock (LibraryLock)
        {
            documentId = ResolveDocumentId(identity);
            if (documentId.Length == 0) return defaultDuration;
            var saved = ReadDocumentDurations();
            int seconds;
            return saved.TryGetValue(documentId, out seconds) ? seconds : defaultDuration;
        }
    }

    /// <summary>
    /// Starts from stored [id, flag] pairs, then adds top-level shared files, at most the first
    /// 1000 enumerated, whose names and extensions are allowed. Files already recorded keep their
    /// stored flag, so removed ones stay false. Malformed library JSON throws to the caller.
    /// </summary>
    static Dictionary<string, bool> ReadLibrary()
    {
        var entries = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(LibraryFile))
            foreach (var raw in Json.Deserialize<object[][]>(File.ReadAllText(LibraryFile)))
                if (raw.Length == 2 && raw[0] is string && raw[1] is bool) entries[(string)raw[0]] = (bool)raw[1];
        Directory.CreateDirectory(Shared);
        foreach (var file in Directory.EnumerateFiles(Shared, "*", SearchOption.TopDirectoryOnly).Take(1000))
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) continue;
            var name = Path.GetFileName(file);
            if (SafeName(name) && Types.ContainsKey(Path.GetExtension(name)) && !entries.ContainsKey(name)) entries[name] = true;
        }
        return entries;
    }

    /// <summary>
    /// Rejects empty names, names over 180 characters, invalid characters, a trailing dot or space,
    /// and reserved device names with or without an extension. "nul.pptx" and "COM1" fail, while
    /// "console.pptx" passes because con must be followed by a dot or the end.
    /// </summary>
    static bool SafeName(string name)
    {
        return !string.IsNullOrEmpty(name) && name.Length <= 180 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
            !name.EndsWith(".") && !name.EndsWith(" ") && !Regex.IsMatch(name, @"\A(con|prn|aux|nul|com[0-9]|lpt[0-9])(?:\.|\z)", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Resolves a '/'-separated id such as "a/b.pptx" segment by segment below Shared. Every
    /// segment must pass SafeName, so ".." fails on its trailing dot, and no segment may be a
    /// reparse point. A missing segment makes GetAttributes throw an IOException. An empty id is
    /// allowed only when a folder is requested.
    /// </summary>
    static string SharedPath(string relative, bool folder)
    {
        Directory.CreateDirectory(Shared);
        if (string.IsNullOrEmpty(relative)) { if (folder) return Shared; throw new ArgumentException(); }
        if (relative.Length > 512) throw new ArgumentException();
        var path = Shared;
        foreach (var name in relative.Split('/'))
        {
            if (!SafeName(name)) throw new ArgumentException();
            path = Path.Combine(path, name);
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException();
        }
        // For a folder the directory must exist; for a file it must exist and have an allowed
        // extension.
        if (folder ? !Directory.Exists(path) : !File.Exists(path) || !Types.ContainsKey(Path.GetExtension(path))) throw new ArgumentException();
        return path;
    }

    static void SaveLibrary(Dictionary<string, bool> entries)
    {
        SaveDataFile(LibraryFile, Json.Serialize(entries.Select(item => new object[] { item.Key, item.Value }).ToArray()));
    }

    /// <summary>
    /// Entries whose files no longer resolve are skipped. Active files are ordered by the playlist
    /// first, then the rest; removed ones go to a separate list.
    /// </summary>
    static void SendLibrary(NetworkStream client, Dictionary<string, bool> entries)
    {
        var files = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var removed = new List<object>();
        foreach (var entry in entries)
        {
            try { var path = SharedPath(entry.Key, false); var item = new { id = entry.Key, name = Path.GetFileName(path), type = Types[Path.GetExtension(path)] }; if (entry.Value) files[entry.Key] = item; else removed.Add(item); }
            catch (IOException) { }
            catch (ArgumentException) { }
        }
        var ordered = new List<object>();
        var playlist = ReadPlaylist(entries);
        foreach (var id in playlist) if (files.ContainsKey(id)) { ordered.Add(files[id]); files.Remove(id); }
        ordered.AddRange(files.Values);
        Send(client, 200, "application/json", Json.Serialize(new { files = ordered, removed = removed, receiving = receiving, durations = ReadDocumentDurations(), playlist = playlist, defaultDuration = defaultDuration }));
    }

    /// <summary>
    /// Needs a Content-Length from 1 byte to 8 GiB. A disallowed name or type, or closed receiving,
    /// drains the body for up to 1.5 s before answering. Accepted data streams into a randomly
    /// named .upload file under a 15 s read timeout and a 60-minute cap. It is renamed into the
    /// library only if receiving is still on.
    /// </summary>
    static void Upload(NetworkStream client, string name, string header)
    {
        long length;
        var match = Regex.Match(header, @"(?im)^Content-Length:[ \t]*(\d+)\r?$");
        if (!match.Success || !long.TryParse(match.Groups[1].Value, out length) || length < 1 || length > 8589934592L) { Send(client, 400, "application/json", "{\"error\":\"单个文件须在 8 GB 以内。\"}"); return; }
        // Copies the flag under the lock; it is checked again after the upload finishes.
        bool accepting; lock (LibraryLock) accepting = receiving;
        if (!SafeName(name) || !Types.ContainsKey(Path.GetExtension(name)) || !accepting)
        {
            var buffer = new byte[8192];
            var clock = Stopwatch.StartNew();
            while (length > 0 && clock.ElapsedMilliseconds < 1500)
            {
                var count = client.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                if (count == 0) break;
                length -= count;
            }
            if (!accepting) Send(client, 409, "application/json", "{\"error\":\"请在电脑上开启接收。\"}"); else Send(client, 400, "application/json", "{\"error\":\"文件名或格式不支持。\"}");
            return;
        }
        // The slot is taken after validation and before the try, so the finally clause releases it
        // only when it was acquired.
        if (!UploadSlots.Wait(0)) { Send(client, 409, "application/json", "{\"error\":\"上传繁忙。\"}"); return; }
        string destination = null;
        try
        {
            var folder = SharedPath("", true);
            destination = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".upload");
            client.ReadTimeout = 15000;
            var clock = Stopwatch.StartNew();
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[65536];
                while (length > 0)
                {
                    if (clock.Elapsed.TotalMinutes > 60) throw new IOException();
                    var count = client.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                    if (count == 0) throw new IOException();
                    output.Write(buffer, 0, count);
                    length -= count;
                }
            }
            Dictionary<string, bool> entries = null;
            lock (LibraryLock)
            {
                if (receiving)
                {
                    entries = ReadLibrary();
                    // An existing name gets an eight-hex-character random prefix, so talk.pptx is
                    // stored as "<8 hex>-talk.pptx" instead of overwriting.
                    if (File.Exists(Path.Combine(folder, name))) name = Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + name;
                    var final = Path.Combine(folder, name);
                    File.Move(destination, final);
                    entries[name] = true;
                    // If the library cannot be saved, the moved file is removed so disk and
                    // library stay consistent, and the error is rethrown.
                    try { SaveLibrary(entries); }
                    catch { File.Delete(final); throw; }
                }
            }
            // Receiving was switched off during the transfer; the finally clause deletes the
            // finished temporary file.
            if (entries == null) { Send(client, 409, "application/json", "{\"error\":\"接收已关闭。\"}"); return; }
            SendLibrary(client, entries);
        }
        finally { if (destination != null) File.Delete(destination); UploadSlots.Release(); }
    }

    static bool IsPresentationFile(string path)
    {
        var extension = Path.GetExtension(path);
        return extension.Equals(".ppt", StringComparison.OrdinalIgnoreCase) || extension.Equals(".pptx", StringComparison.OrdinalIgnoreCase) || extension.Equals(".ppsx", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The action is the path after /library and id comes from the query. sameId compares ids
    /// ignoring case. Errors of the listed types, including a SharedPath rejection, become a
    /// generic 400.
    /// </summary>
    static void RespondLibrary(NetworkStream client, string method, Uri uri, bool local, string header)
    {
        var action = uri.AbsolutePath.Substring(("/" + Token + "/library").Length).TrimStart('/');
        var query = HttpUtility.ParseQueryString(uri.Query);
        var id = query["id"];
        Predicate<string> sameId = item => String.Equals(item, id, StringComparison.OrdinalIgnoreCase);
        try
        {
            if (method == "POST" && action == "upload") { Upload(client, query["name"], header); return; }
            if (method == "POST" && action == "present")
            {
                string presentPath;
                lock (LibraryLock)
                {
                    // The path is resolved under the lock, but presenting runs outside it, so a
                    // slow player does not block other library calls.
                    presentPath = SharedPath(id, false);
                    if (!IsPresentationFile(presentPath)) { Send(client, 400, "application/json", "{\"message\":\"只能直接播放 PPT、PPTX 或 PPSX 文稿。\"}"); return; }
                }
                RespondPowerPoint(client, "present-file", presentPath);
                return;
            }
            Dictionary<string, bool> entries;
            if (method == "GET" && action == "")
            {
                lock (LibraryLock) entries = ReadLibrary();
                SendLibrary(client, entries);
                return;
            }
            if (method == "GET" && action == "browse")
            {
                // An empty id lists the root. Each child id is the parent id plus "/" and the
                // name, and only folders and allowed file types are listed.
                var browsed = SharedPath(id, true);
                var items = Directory.EnumerateFileSystemEntries(browsed).Take(1000)
                    .Where(file => (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0 && SafeName(Path.GetFileName(file)) && (Directory.Exists(file) || Types.ContainsKey(Path.GetExtension(file))))
                    .Select(file => new { name = Path.GetFileName(file), id = (string.IsNullOrEmpty(id) ? "" : id + "/") + Path.GetFileName(file), directory = Directory.Exists(file) })
                    .ToArray();
                Send(client, 200, "application/json", Json.Serialize(new { files = items, directory = id }));
                return;
            }
            if (method != "POST") { Send(client, 404, "application/json", "{}"); return; }
            switch (action)
            {
                case "receiving":
                    // Only a local peer may switch receiving or open the folder.
                    if (!local) { Send(client, 409, "application/json", "{\"error\":\"请在电脑控制台操作。\"}"); return; }
                    lock (LibraryLock)
                    {
                        receiving = query["enabled"] == "1";
                        entries = ReadLibrary();
                    }
                    break;
                case "folder":
                    if (!local) { Send(client, 409, "application/json", "{\"error\":\"请在电脑控制台操作。\"}"); return; }
                    var sharedFolder = SharedPath("", true);
                    // Explorer starts on a pool thread, so the response is not delayed and launch
                    // errors are ignored.
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { using (Process.Start(new ProcessStartInfo("explorer.exe", "\"" + sharedFolder + "\"") { UseShellExecute = true })) { } }
                        catch { }
                    });
                    lock (LibraryLock) entries = ReadLibrary();
                    break;
                case "add":
                case "remove":
                    lock (LibraryLock)
                    {
                        entries = ReadLibrary();
                        // Throws for an id that does not resolve to an allowed file, so no bogus
                        // entry is saved.
                        SharedPath(id, false);
                        entries[id] = action == "add";
                        SaveLibrary(entries);
                        if (action == "remove")
                        {
                            var kept = ReadPlaylist(entries);
                            // Removing a document also drops it from the playlist, and the file is
                            // rewritten only if something was removed.
                            if (kept.RemoveAll(sameId) > 0) SavePlaylist(kept);
                        }
                    }
                    break;
                case "order":
                    int target;
                    if (!int.TryParse(query["to"], out target)) { Send(client, 400, "application/json", "{\"error\":\"顺序位置无效。\"}"); return; }
                    lock (LibraryLock)
                    {
                        entries = ReadLibrary();
                        var order = ReadPlaylist(entries);
                        // Every library entry not in the playlist is appended, including removed
                        // ones, then the target is clamped; to=-5 becomes 0. The whole combined
                        // order is saved as the new playlist.
                        foreach (var key in entries.Keys) if (!order.Contains(key, StringComparer.OrdinalIgnoreCase)) order.Add(key);
                        var current = order.FindIndex(sameId);
                        if (current < 0) { Send(client, 404, "application/json", "{\"error\":\"找不到这份文稿。\"}"); return; }
                        if (target < 0) target = 0;
                        if (target > order.Count - 1) target = order.Count - 1;
                        if (target != current)
                        {
                            var moved = order[current];
                            order.RemoveAt(current);
                            order.Insert(target, moved);
                            SavePlaylist(order);
                        }
                    }
                    break;
                case "playlist-add":
                    lock (LibraryLock)
                    {
                        entries = ReadLibrary();
                        if (!IsPresentationFile(SharedPath(id, false))) { Send(client, 400, "application/json", "{\"error\":\"播放列表只支持 PPT、PPTX 或 PPSX。\"}"); return; }
                        var added = ReadPlaylist(entries);
                        if (!added.Contains(id, StringComparer.OrdinalIgnoreCase)) added.Add(id);
                        SavePlaylist(added);
                    }
                    break;
                case "playlist-remove":
                    lock (LibraryLock)
                    {
                        entries = ReadLibrary();
                        var reduced = ReadPlaylist(entries);
                        reduced.RemoveAll(sameId);
                        SavePlaylist(reduced);
                    }
                    break;
                case "playlist-move":
                    var direction = query["direction"];
                    int position;
                    var absolute = int.TryParse(query["to"], out position);
                    if (!absolute && direction != "up" && direction != "down") { Send(client, 400, "application/json", "{\"error\":\"播放顺序方向无效。\"}"); return; }
                    lock (LibraryLock)
                    {
                        entries = ReadLibrary();
                        var list = ReadPlaylist(entries);
                        var from = list.FindIndex(sameId);
                        // to is either absolute or one step up or down, then clamped. An id absent
                        // from the playlist leaves it unchanged.
                        var to = absolute ? position : direction == "up" ? from - 1 : from + 1;
                        if (from >= 0)
                        {
                            if (to < 0) to = 0;
                            if (to > list.Count - 1) to = list.Count - 1;
                            if (to != from)
                            {
                                var moving = list[from];
                                list.RemoveAt(from);
                                list.Insert(to, moving);
                                SavePlaylist(list);
                            }
                        }
                    }
                    break;
                case "playlist-clear":
                    lock (LibraryLock)
                    {
                        entries = ReadLibrary();
                        SavePlaylist(new List<string>());
                    }
                    break;
                case "duration":
                    int minutes;
                    // 0 clears a document's own duration and 1..60 minutes are stored as seconds;
                    // only presentation files qualify.
                    if (!int.TryParse(query["minutes"], out minutes) || minutes < 0 || minutes > 60) { Send(client, 400, "application/json", "{\"error\":\"PPT 时长须在 1 到 60 分钟之间。\"}"); return; }
                    lock (LibraryLock)
                    {
                        entries = ReadLibrary();
                        if (!IsPresentationFile(SharedPath(id, false))) { Send(client, 400, "application/json", "{\"error\":\"只有 PPT 文稿可以单独设置时长。\"}"); return; }
                        var durations = ReadDocumentDurations();
                        if (minutes == 0) durations.Remove(id); else durations[id] = minutes * 60;
                        SaveDataFile(DocumentDurationsFile, Json.Serialize(durations));
                    }
                    break;
                case "open":
                    string opened;
                    lock (LibraryLock)
                    {
                        entries = ReadLibrary();
                        opened = SharedPath(id, false);
                    }
                    // Opens the file with its associated program on a pool thread; launch errors
                    // are ignored.
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { using (Process.Start(new ProcessStartInfo(opened) { UseShellExecute = true })) { } }
                        catch { }
                    });
                    break;
                default: Send(client, 404, "application/json", "{}"); return;
            }
            SendLibrary(client, entries);
        }
        catch (Exception failure)
        {
            if (!(failure is IOException || failure is ArgumentException || failure is UnauthorizedAccessException || failure is InvalidOperationException || failure is System.ComponentModel.Win32Exception)) throw;
            Send(client, 400, "application/json", "{\"error\":\"文稿操作失败，请检查共享目录和文件。\"}");
        }
    }

    static string MeetingAssetsPath { get { return Path.Combine(Data, "meeting-assets"); } }
    static string MeetingAssetFolder(string kind) { return Path.Combine(MeetingAssetsPath, kind); }
    /// <summary>
    /// Any type other than PNG or JPEG maps to .webp; callers only pass the three allowed types.
    /// </summary>
    static string MeetingAssetExtension(string type) { return type == "image/png" ? ".png" : type == "image/jpeg" ? ".jpg" : ".webp"; }

    /// <summary>
    /// Same temporary-file-and-replace pattern as SaveDataFile, but the caller must create the
    /// folder.
    /// </summary>
    static void SaveMeetingFile(string path, byte[] content)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, content);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    sealed class SavedAsset { public string Type, Name; }
    sealed class Asset { public string Type, Name; public byte[] Bytes; }
    sealed class Slide { public Asset Asset; public string id, kind, slot, effect; }
    sealed class Scene { public int duration, warning; }

    /// <summary>
    /// Writes the image as "&lt;slot&gt;&lt;ext&gt;" and then its type and name as
    /// "&lt;slot&gt;.json" in the kind's folder. Both writes can throw, and callers roll back on
    /// IOException or UnauthorizedAccessException.
    /// </summary>
    static void PersistMeetingAsset(string kind, string slot, Asset asset)
    {
        var folder = MeetingAssetFolder(kind);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, slot + MeetingAssetExtension(asset.Type));
        SaveMeetingFile(path, asset.Bytes);
        var metadata = new JavaScriptSerializer().Serialize(new SavedAsset { Type = asset.Type, Name = asset.Name });
        SaveMeetingFile(Path.Combine(folder, slot + ".json"), Encoding.UTF8.GetBytes(metadata));
    }

    /// <summary>
    /// Runs before the listener starts, so it fills Assets without taking MeetingLock. Only numeric
    /// slots from 1 to 10000 with a known type, a non-blank name and an image whose leading bytes
    /// match are loaded; any other entry is skipped.
    /// </summary>
    static void LoadMeetingAssets()
    {
        foreach (var kind in new[] { "background", "speaker" })
        {
            var folder = MeetingAssetFolder(kind);
            if (!Directory.Exists(folder)) continue;
            foreach (var file in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    var slot = Path.GetFileNameWithoutExtension(file);
                    int number;
                    if (!int.TryParse(slot, out number) || number < 1 || number > 10000) continue;
                    var metadata = new JavaScriptSerializer().Deserialize<SavedAsset>(File.ReadAllText(file));
                    if (metadata == null || metadata.Type != "image/png" && metadata.Type != "image/jpeg" && metadata.Type != "image/webp" || String.IsNullOrWhiteSpace(metadata.Name)) continue;
                    var bytes = File.ReadAllBytes(Path.Combine(folder, slot + MeetingAssetExtension(metadata.Type)));
                    if (!ImageMatches(metadata.Type, bytes)) continue;
                    Assets[kind + ":" + slot] = new Asset { Type = metadata.Type, Name = metadata.Name, Bytes = bytes };
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (FormatException) { }
            }
        }
    }

    /// <summary>
    /// Returns a JSON fragment without braces for StateJson. It holds MeetingLock while reading
    /// Assets and showing.
    /// </summary>
    static string MeetingState()
    {
        lock (MeetingLock)
        {
            var json = new JavaScriptSerializer();
            var names = new Dictionary<string, string>();
            foreach (var asset in Assets) names[asset.Key] = asset.Value.Name;
            return "\"nativeMeeting\":" + (Desktop ? "true" : "false")
                + ",\"meetingAssets\":" + json.Serialize(names)
                + ",\"meetingView\":" + (showing == null ? "null" : json.Serialize(new { id = showing.id, kind = showing.kind, slot = showing.slot, effect = showing.effect }));
        }
    }

    static void MeetingMessage(NetworkStream stream, int code, string message) { Send(stream, code, "application/json", new JavaScriptSerializer().Serialize(new { error = message })); }

    /// <summary>
    /// GET meeting-image serves the current image. POST handles projection, then clear, load,
    /// rename, play and close, each checked for a background or speaker kind and a canonical slot
    /// from 1 to 10000. Asset changes happen under MeetingLock and are saved to disk before memory
    /// changes.
    /// </summary>
    static void RespondMeeting(NetworkStream stream, string method, Uri uri, bool local, string header)
    {
        var path = uri.AbsolutePath;
        var query = HttpUtility.ParseQueryString(uri.Query);
        if (path.EndsWith("/meeting-image", StringComparison.Ordinal) && method == "GET")
        {
            Asset image;
            // The image is returned only when id matches the current slide's id, so each play gets
            // a fresh URL.
            lock (MeetingLock) image = showing != null && showing.id == query["id"] ? showing.Asset : null;
            if (image == null) Send(stream, 404, "application/json", "{}"); else SendBytes(stream, 200, image.Type, image.Bytes);
            return;
        }
        if (method != "POST") { Send(stream, 404, "application/json", "{}"); return; }
        if (path.EndsWith("/projection", StringComparison.Ordinal))
        {
            var mode = query["mode"];
            if (Array.IndexOf(new[] { "internal", "clone", "extend", "external" }, mode) < 0) { MeetingMessage(stream, 400, "投影模式无效。"); return; }
            try
            {
                // Starts DisplaySwitch.exe with the chosen mode and answers as soon as it
                // launches, without waiting for the switch.
                var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "DisplaySwitch.exe"), "/" + mode);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                using (Process.Start(startInfo)) { }
                MeetingMessage(stream, 200, "已向 Windows 提交投影切换请求。");
            }
            catch (System.ComponentModel.Win32Exception) { MeetingMessage(stream, 500, "Windows 无法切换投影模式。"); }
            return;
        }
        var kind = query["kind"];
        if (kind != "background" && kind != "speaker") { MeetingMessage(stream, 400, "素材类型无效。"); return; }
        var slot = query["slot"] ?? "1";
        int number;
        // The slot must be canonical: "03" parses as 3 but fails because "3" is not "03".
        if (!int.TryParse(slot, out number) || slot != number.ToString() || number < 1 || number > 10000) { MeetingMessage(stream, 400, "待播位置无效。"); return; }
        var action = path.Substring(path.LastIndexOf('/') + 1);
        var key = kind + ":" + slot;
        var name = query["name"] ?? "素材 " + slot;
        if (name.Length > 100) name = name.Substring(0, 100);
        if (action == "clear")
        {
            try
            {
                lock (MeetingLock)
                {
                    var folder = MeetingAssetFolder(kind);
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    // Deletes the whole folder and every entry of that kind, and stops projecting
                    // it if it was on screen.
                    foreach (var stale in Assets.Keys.Where(item => item.StartsWith(kind + ":", StringComparison.Ordinal)).ToArray()) Assets.Remove(stale);
                    if (showing != null && showing.kind == kind) showing = null;
                }
            }
            catch (IOException) { MeetingMessage(stream, 500, "清理失败，素材文件可能正在使用中。"); return; }
            catch (UnauthorizedAccessException) { MeetingMessage(stream, 500, "没有权限清理素材文件。"); return; }
            MeetingMessage(stream, 200, kind == "background" ? "会议背景已清理。" : "嘉宾图片已清理。");
            return;
        }
        if (action == "load")
        {
            var lengthMatch = Regex.Match(header, @"(?im)^Content-Length:[ \t]*(\d+)\r?$");
            var typeMatch = Regex.Match(header, @"(?im)^Content-Type:[ \t]*(image/(?:png|jpeg|webp))\r?$");
            int length;
            // Up to 10 MiB (10485760 bytes) is read for at most 8 s. A short read, a missing or
            // unlisted Content-Type, or mismatching leading bytes gives 400.
            if (!lengthMatch.Success || !int.TryParse(lengthMatch.Groups[1].Value, out length) || length < 1 || length > 10485760) { MeetingMessage(stream, 400, "图片须在 10 MB 以内。"); return; }
            var bytes = new byte[length];
            var read = 0;
            var clock = Stopwatch.StartNew();
            while (read < length && clock.ElapsedMilliseconds < 8000)
            {
                var count = stream.Read(bytes, read, length - read);
                if (count == 0) break;
                read += count;
            }
            if (read != length || !typeMatch.Success || !ImageMatches(typeMatch.Groups[1].Value, bytes)) { MeetingMessage(stream, 400, "请选择有效的 JPG、PNG 或 WebP 图片。"); return; }
            lock (MeetingLock)
            {
                // Backgrounds, and speakers with append=1, take the lowest free slot; with slots
                // 1, 2 and 4 used, the new one goes to 3.
                if (kind == "background" || query["append"] == "1")
                {
                    number = 1;
                    while (Assets.ContainsKey(kind + ":" + number)) number++;
                    slot = number.ToString();
                    key = kind + ":" + slot;
                }
                if (query["append"] == "1" && Assets.ContainsKey(key)) { MeetingMessage(stream, 409, "该位置刚被占用，请重新添加。"); return; }
                var loaded = new Asset { Type = typeMatch.Groups[1].Value, Bytes = bytes, Name = name };
                try { PersistMeetingAsset(kind, slot, loaded); }
                catch (IOException) { MeetingMessage(stream, 500, "素材保存失败，请检查电脑磁盘空间或权限。"); return; }
                catch (UnauthorizedAccessException) { MeetingMessage(stream, 500, "没有权限保存素材文件。"); return; }
                // Memory is updated only after both files are saved.
                Assets[key] = loaded;
            }
            Send(stream, 200, "application/json", new JavaScriptSerializer().Serialize(new { message = "素材已加载，可以从手机播放。", slot = slot, name = name }));
            return;
        }
        if (action == "rename")
        {
            // Renaming needs a local peer; control-token paths always pass local as true.
            if (!local) { MeetingMessage(stream, 409, "请在本机重命名素材。"); return; }
            var renamed = (query["name"] ?? "").Trim();
            if (renamed.Length < 1 || renamed.Length > 60) { MeetingMessage(stream, 400, "名称须为 1 至 60 个字符。"); return; }
            lock (MeetingLock)
            {
                Asset existing;
                if (!Assets.TryGetValue(key, out existing)) { MeetingMessage(stream, 404, "待播素材不存在。"); return; }
                var previous = existing.Name;
                existing.Name = renamed;
                // On a failed save the old name is restored, so memory matches disk.
                try { PersistMeetingAsset(kind, slot, existing); }
                catch (IOException) { existing.Name = previous; MeetingMessage(stream, 500, "名称保存失败，请检查电脑磁盘空间或权限。"); return; }
                catch (UnauthorizedAccessException) { existing.Name = previous; MeetingMessage(stream, 500, "没有权限保存名称。"); return; }
            }
            MeetingMessage(stream, 200, "名称已更新。");
            return;
        }
        lock (MeetingLock)
        {
            if (action == "close")
            {
                if (showing != null && showing.kind == kind) showing = null;
            }
            else if (action == "play")
            {
                Asset selected;
                if (!Assets.TryGetValue(key, out selected)) { MeetingMessage(stream, 409, "请先在电脑控制台选择素材。"); return; }
                // Each play gets a new random id, which changes the image URL clients fetch;
                // effect is "fade" only when asked, else "none".
                showing = new Slide { id = CreateToken(), kind = kind, slot = slot, effect = query["effect"] == "fade" ? "fade" : "none", Asset = selected };
            }
            else { Send(stream, 404, "application/json", "{}"); return; }
        }
        MeetingMessage(stream, 200, action == "close" ? "已关闭此类素材。" : "已发送到会场大屏。");
    }

    /// <summary>
    /// Checks the leading bytes against a fixed signature for the declared type. Any type other
    /// than PNG or JPEG is checked as WebP: "RIFF" at offset 0 and "WEBP" at offset 8, needing at
    /// least 12 bytes.
    /// </summary>
    static bool ImageMatches(string type, byte[] bytes)
    {
        // 只放行 PNG、JPEG 与 WebP 三种位图
        if (type == "image/png") return bytes.Length >= 8 && bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71 && bytes[4] == 13 && bytes[5] == 10 && bytes[6] == 26 && bytes[7] == 10;
        if (type == "image/jpeg") return bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255;
        return bytes.Length >= 12 && Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP";
    }
    /// <summary>
    /// Called from Respond under StateLock. It reloads scenes from disk on every call, skipping
    /// pairs with a bad shape or a duration outside 1..3600. apply resets the timer to the scene's
    /// duration and warning; save stores the current duration under the name, with at most 100
    /// scenes.
    /// </summary>
    static void RespondScenes(NetworkStream stream, string method, string root, Uri uri)
    {
        try
        {
            var scenes = new Dictionary<string, Scene>(StringComparer.Ordinal);
            if (File.Exists(ScenesFile))
            {
                foreach (var value in Json.Deserialize<object[][]>(File.ReadAllText(ScenesFile)))
                {
                    if (value.Length != 2 || !(value[0] is string)) continue;
                    // The second element of each pair is converted from the serializer's loose
                    // object form to Scene.
                    var scene = Json.ConvertToType<Scene>(value[1]);
                    if (scene != null && scene.duration >= 1 && scene.duration <= 3600 && scene.warning >= 0) scenes[(string)value[0]] = scene;
                }
            }
            if (method == "POST")
            {
                var query = HttpUtility.ParseQueryString(uri.Query);
                var name = (query["name"] ?? "").Trim();
                var action = uri.AbsolutePath.Substring(root.Length).Trim('/');
                if (name.Length == 0 || name.Length > 40) { SceneError(stream, 400, "情景名称无效。"); return; }
                if (action == "apply" && scenes.ContainsKey(name))
                {
                    var scene = scenes[name];
                    duration = scene.duration; remaining = total = duration; warning = scene.warning; deadline = null; started = blackout = false;
                }
                else if (action == "save")
                {
                    int warningValue;
                    // A new name is refused once 100 scenes exist; overwriting an existing name is
                    // still allowed.
                    if (!int.TryParse(query["warning"], out warningValue) || warningValue < 0 || warningValue > 59940 || !scenes.ContainsKey(name) && scenes.Count >= 100) { SceneError(stream, 400, "提醒时间无效，或情景数量已达上限。"); return; }
                    scenes[name] = new Scene { duration = duration, warning = warningValue };
                    SaveDataFile(ScenesFile, Json.Serialize(scenes.Select(pair => new object[] { pair.Key, pair.Value }).ToArray()));
                }
                else if (action == "delete" && scenes.Remove(name)) SaveDataFile(ScenesFile, Json.Serialize(scenes.Select(pair => new object[] { pair.Key, pair.Value }).ToArray()));
                else { SceneError(stream, 404, "找不到所选情景。"); return; }
            }
            else if (method != "GET" || uri.AbsolutePath != root) { SceneError(stream, 404, "操作不存在。"); return; }
            // GET of the root and every successful POST return the full scene list with the
            // current warning.
            Send(stream, 200, "application/json", Json.Serialize(new { scenes = scenes.Select(pair => new object[] { pair.Key, pair.Value }), warning = warning }));
        }
        catch (Exception failure)
        {
            if (!(failure is IOException || failure is ArgumentException || failure is UnauthorizedAccessException || failure is InvalidOperationException)) throw;
            SceneError(stream, 500, "无法读取或保存情景。");
        }
    }

    static void SceneError(NetworkStream stream, int code, string error) { Send(stream, code, "application/json", Json.Serialize(new { error = error })); }

    static List<object> ReadReviews(JavaScriptSerializer json)
    {
        // Missing or unreadable review data yields an empty list.
        try { return File.Exists(ReviewsFile) ? json.Deserialize<List<object>>(File.ReadAllText(ReviewsFile)) : new List<object>(); }
        catch (IOException) { return new List<object>(); }
        catch (ArgumentException) { return new List<object>(); }
    }

    /// <summary>
    /// Tracks one show at a time. The first presenting status starts it, and each slide change
    /// credits the elapsed milliseconds to the previous slide: slide 1 from 1000 ms to 7000 ms adds
    /// 6000. When presenting stops, the show is saved at the front of the review list, which keeps
    /// the 20 newest.
    /// </summary>
    static void ObservePowerPoint(string output)
    {
        var json = new JavaScriptSerializer();
        var status = json.Deserialize<Dictionary<string, object>>(output);
        object value, slideValue;
        if (status.ContainsKey("message") || !status.TryGetValue("available", out value) || !(value is bool)) return;
        var presenting = (bool)value && status.TryGetValue("presenting", out value) && value is bool && (bool)value;
        var slide = presenting && status.TryGetValue("slide", out slideValue) && slideValue is int ? (int)slideValue : -1;
        // Presenting without a valid slide number is ignored, so the show is neither started nor
        // ended.
        if (presenting && slide < 1) return;
        long now; List<object> reviews;
        lock (ReviewLock)
        {
            now = Clock.ElapsedMilliseconds;
            if (showStarted == null)
            {
                if (!presenting) return;
                showStarted = DateTime.UtcNow.ToString("o");
                showSince = now;
                showSlide = slide;
                return;
            }
            // Ending a show reports slide -1, which always differs from showSlide, so the end is
            // never mistaken for staying put.
            if (showSlide == slide) return;
            long elapsed;
            PageTimes.TryGetValue(showSlide, out elapsed);
            PageTimes[showSlide] = elapsed + now - showSince;
            if (presenting) { showSlide = slide; showSince = now; return; }
            reviews = ReadReviews(json);
            reviews.Insert(0, new { started = showStarted, pages = PageTimes.OrderBy(pair => pair.Key).Select(pair => new object[] { pair.Key, pair.Value }).ToArray() });
            showStarted = null; PageTimes.Clear();
            try { SaveDataFile(ReviewsFile, json.Serialize(reviews.Take(20).ToArray())); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Returns the saved reviews plus, during a show, a copy of the page times with the live
    /// slide's running time added. The tracked state itself is left unchanged.
    /// </summary>
    static void RespondReviews(NetworkStream stream)
    {
        var json = new JavaScriptSerializer();
        object current;
        Dictionary<int, long> pages;
        long elapsed;
        lock (ReviewLock)
        {
            var active = showStarted != null;
            if (active)
            {
                pages = new Dictionary<int, long>(PageTimes);
                pages.TryGetValue(showSlide, out elapsed);
                pages[showSlide] = elapsed + Clock.ElapsedMilliseconds - showSince;
                current = new { started = showStarted, current = true, pages = pages.OrderBy(pair => pair.Key).Select(pair => new object[] { pair.Key, pair.Value }) };
            }
            else current = null;
            Send(stream, 200, "application/json", json.Serialize(new { current = current, reviews = ReadReviews(json) }));
        }
    }
}
