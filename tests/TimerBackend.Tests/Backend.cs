/*
 * Starts the program under Mono as a child process with its own home folder and a free loopback
 * port, queues each line it writes to standard output, and sends it HTTP requests. The constructor
 * blocks until the program prints its control address, and every relative route given to Send is
 * resolved against that address. Tests use one instance per test, or the static helpers Start,
 * Command and StartupLog to run other modes without a server. Dispose kills the process and
 * deletes the home only when this instance made it, which lets Restart hand the same folder to a
 * second instance.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace TimerBackend.Tests;

// Runs the built TimerBackend.exe under Mono as its users do: working directory stubs/,
// LOCALAPPDATA and XDG_DATA_HOME in a folder of its own, and drives it over HTTP.
sealed class Backend : IDisposable
{
    /// <summary>
    /// Found once per test run by walking up from the test binary's folder; stubs/ and bin/ are
    /// resolved under it.
    /// </summary>
    public static readonly string Root = FindRoot();
    public readonly string Home;
    public readonly int Port;
    public readonly string Control;
    /// <summary>
    /// Each stdout line lands here; WaitFor takes lines out, so a line consumed by one wait is gone
    /// for any later wait.
    /// </summary>
    public readonly BlockingCollection<string> Output = new BlockingCollection<string>();
    readonly Process process;
    // The program closes the connection after an upload while its reply says keep-alive: a new connection each request.
    readonly HttpClient http = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.Zero }) { Timeout = TimeSpan.FromSeconds(40) };
    /// <summary>
    /// True only when the constructor made the folder; a home passed in, as by Restart, belongs to
    /// the caller and is left on disk.
    /// </summary>
    readonly bool ownsHome;

    public Backend(string home = null)
    {
        ownsHome = home == null;
        Home = home ?? NewHome();
        // The port was free only when FreePort checked it; the child binds it afterwards.
        Port = FreePort();
        process = Start(Home, Port.ToString());
        // A null Data marks the end of the stream and is not queued.
        process.OutputDataReceived += (sender, line) => { if (line.Data != null) Output.Add(line.Data); };
        process.BeginOutputReadLine();
        // The control address is the rest of the first line starting with "PC: "; if none comes
        // within 30 seconds WaitFor throws TimeoutException and the test fails.
        Control = WaitFor("PC: ", 30000).Substring(4);
        // Loopback host, a port, then a path of exactly 36 lowercase hex characters.
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/[0-9a-f]{36}$", Control);
    }

    public string Data => Path.Combine(Home, "PPTTimer-New");
    public string Shared => Path.Combine(Data, "共享文稿");

    public static string NewHome()
    {
        // The "N" format gives 32 hex digits with no dashes, so each test gets a folder of its
        // own.
        var home = Path.Combine(Path.GetTempPath(), "timer-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    public static Process Start(string home, params string[] args) => Process.Start(Command(home, args));

    public static ProcessStartInfo Command(string home, params string[] args)
    {
        // Redirecting stdout, which the constructor reads, requires UseShellExecute to be false.
        var start = new ProcessStartInfo("mono") { WorkingDirectory = Path.Combine(Root, "stubs"), RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(Root, "bin", "TimerBackend.exe"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Both variables point at the home, so whichever the program reads, its PPTTimer-New
        // folder lands there; Data and StartupLog rely on that.
        start.Environment["LOCALAPPDATA"] = home;
        start.Environment["XDG_DATA_HOME"] = home;
        return start;
    }

    public static string StartupLog(string home)
    {
        var log = Path.Combine(home, "PPTTimer-New", "startup.log");
        // A missing log gives empty text, so a caller polling with Contains simply keeps waiting.
        return File.Exists(log) ? File.ReadAllText(log) : "";
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose an unused port; the listener is stopped at once, so the number
        // is only likely to stay free.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public string WaitFor(string start, int milliseconds)
    {
        var clock = Stopwatch.StartNew();
        // The remaining time is recomputed on each pass and clamped at zero; lines that do not
        // match are taken and dropped. Example: a 10000 ms wait with 4000 ms gone waits up to 6000
        // ms for the next line.
        while (Output.TryTake(out var line, Math.Max(0, milliseconds - (int)clock.ElapsedMilliseconds)))
            if (line.StartsWith(start, StringComparison.Ordinal)) return line;
        throw new TimeoutException("no line starting with " + start);
    }

    public string Display()
    {
        var devices = Get("pair-data").GetProperty("devices");
        Assert.True(devices.GetArrayLength() > 0, "the pairing data names no LAN address, so the display token is unknown");
        return "http://127.0.0.1:" + Port + new Uri(devices[0].GetProperty("display").GetString()).AbsolutePath;
    }

    public (HttpStatusCode Status, string Text, string Type) Send(HttpMethod method, string url, byte[] body = null, string type = null)
    {
        // A url starting with "http" is used as is; anything else is a route, so "state" becomes
        // Control + "/state".
        var request = new HttpRequestMessage(method, url.StartsWith("http", StringComparison.Ordinal) ? url : Control + "/" + url);
        if (body != null)
        {
            request.Content = new ByteArrayContent(body);
            // TryAddWithoutValidation sends the type unchecked, which lets tests post types the
            // program should refuse.
            if (type != null) request.Content.Headers.TryAddWithoutValidation("Content-Type", type);
        }
        using var response = http.Send(request);
        var text = response.Content.ReadAsStringAsync().Result;
        // Type is the media type without parameters, or null when the reply has no Content-Type.
        return (response.StatusCode, text, response.Content.Headers.ContentType?.MediaType);
    }

    public JsonElement Get(string url) => Ok(Send(HttpMethod.Get, url));
    public JsonElement Post(string url, byte[] body = null, string type = null) => Ok(Send(HttpMethod.Post, url, body, type));
    public HttpStatusCode Status(string url, byte[] body = null, string type = null) => Send(HttpMethod.Post, url, body, type).Status;
    public JsonElement State() => Get("state");

    static JsonElement Ok((HttpStatusCode Status, string Text, string Type) reply)
    {
        // A non-200 reply fails the test with its status and body in the message; otherwise the
        // body is parsed as JSON.
        Assert.True(reply.Status == HttpStatusCode.OK, reply.Status + " " + reply.Text);
        return JsonDocument.Parse(reply.Text).RootElement;
    }

    public void Restart(Action<Backend> next)
    {
        // The first process is stopped before the second starts on the same home, so they never
        // share the data folder. The new instance gets a fresh port, is disposed after next
        // returns, and leaves the home in place because it was passed in.
        Stop();
        using var again = new Backend(Home);
        next(again);
    }

    // A .pptx as the bridge stand-in counts it: a zip with ppt/slides/slideN.xml entries.
    public string Presentation(string name, int slides)
    {
        Directory.CreateDirectory(Shared);
        // Every slide entry holds the same minimal XML. A name with a subfolder needs that folder
        // to exist already, since only Shared itself is created. The name is returned unchanged so
        // it can serve as a library id.
        using (var zip = ZipFile.Open(Path.Combine(Shared, name), ZipArchiveMode.Create))
            for (var slide = 1; slide <= slides; slide++)
                using (var writer = new StreamWriter(zip.CreateEntry("ppt/slides/slide" + slide + ".xml").Open())) writer.Write("<p:sld/>");
        return name;
    }

    public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");

    void Stop()
    {
        // Kill(true) ends the whole process tree. InvalidOperationException is ignored so stopping
        // a process that is already gone does not fail disposal.
        try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(); } }
        catch (InvalidOperationException) { }
    }

    public void Dispose()
    {
        Stop();
        http.Dispose();
        // Only IOException is swallowed, for example when a file is still held open.
        if (ownsHome) try { Directory.Delete(Home, true); } catch (IOException) { }
    }

    static string FindRoot()
    {
        // Climbs one parent at a time from the folder holding the test binary.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "src", "TimerBackend.cs"))) folder = folder.Parent;
        return folder.FullName;
    }
}
