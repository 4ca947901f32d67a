/*
 * Each test drives one feature of the running program over its HTTP routes or command-line modes,
 * and checks the JSON replies along with the files or output left behind. Most tests use a fresh
 * Backend with its own home and port, so no state carries between them. The desktop-mode and
 * update-check tests launch the process directly and read its exit code and startup log instead.
 * Several checks read the timer through a second route, such as the display state, the event
 * stream or ppt-status, to show that a change made on the control route reaches each view.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TimerBackend.Tests;

// One short test a job of ../shared/jobs.md, through the running program.
public class JobTests
{
    [Fact]
    public void HttpModeListensAndAnswersTheState()
    {
        using var backend = new Backend();
        var state = backend.State();
        // A fresh home starts at 300 seconds and not running.
        Assert.Equal(300, state.GetProperty("duration").GetInt32());
        Assert.False(state.GetProperty("running").GetBoolean());
    }

    [Fact]
    public void DesktopModeIsRefusedByTheStartupCheck()
    {
        var home = Backend.NewHome();
        // "--open" with a port selects desktop mode; this test has no HTTP server to wait for, so
        // it watches the startup log instead.
        using var process = Backend.Start(home, "--open", Backend.FreePort().ToString());
        try
        {
            var clock = Stopwatch.StartNew();
            while (!Backend.StartupLog(home).Contains("退出码") && clock.ElapsedMilliseconds < 30000 && !process.HasExited) Thread.Sleep(200);
            var log = Backend.StartupLog(home);
            Assert.Contains("PPTTimer-Startup.ps1: licence check stand-in", log);
            Assert.Contains("退出码 3", log);
        }
        finally { if (!process.HasExited) process.Kill(true); }
    }

    [Fact]
    public void UpdateCheckReportsNewerOlderAndUnreachableManifests()
    {
        var port = Backend.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:" + port + "/");
        server.Start();
        var manifest = "";
        // The listener answers every request with the current manifest text. Serve re-arms
        // BeginGetContext before it writes, so the next check can connect, and it returns early
        // once the listener has stopped on disposal.
        server.BeginGetContext(Serve, null);
        void Serve(IAsyncResult result)
        {
            if (!server.IsListening) return;
            var context = server.EndGetContext(result);
            server.BeginGetContext(Serve, null);
            var bytes = Encoding.UTF8.GetBytes(manifest);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        (int, string) Check(string url)
        {
            var home = Backend.NewHome();
            var start = Backend.Command(home, "--check-update");
            // Points the update check at the local listener.
            start.Environment["PPT_TIMER_UPDATE_MANIFEST"] = url;
            using var process = Process.Start(start);
            // Waits up to 60 seconds, then returns the exit code and log. Each check uses a new
            // home that is not deleted afterwards.
            Assert.True(process.WaitForExit(60000));
            return (process.ExitCode, Backend.StartupLog(home));
        }

        // Version 101 against the current 100 counts as newer: exit code 0, and the log names both
        // versions and the download address.
        manifest = "{\"version\": \"101\", \"url\": \"https://downloads.example/timer-101.zip\", \"notes\": \"n\"}";
        var (code, log) = Check("http://127.0.0.1:" + port + "/release.json");
        Assert.Equal(0, code);
        Assert.Contains("当前 100，发现新版 101 -> https://downloads.example/timer-101.zip", log);

        // Version 99 is older: still exit code 0, with the no-update line.
        manifest = "{\"version\": \"99\", \"url\": \"https://downloads.example/timer-99.zip\"}";
        (code, log) = Check("http://127.0.0.1:" + port + "/release.json");
        Assert.Equal(0, code);
        Assert.Contains("当前 100，没有更新", log);

        (code, log) = Check("http://127.0.0.1:" + Backend.FreePort() + "/release.json");
        Assert.Equal(1, code);
        Assert.Contains("更新自检失败", log);
    }

    [Fact]
    public void PagesAreServedWithTheirModeFilledIn()
    {
        using var backend = new Backend();
        // The page's placeholder must be replaced by the view name and the local flag: control is
        // local, display is not, and no VIEW_MODE text is left.
        var control = backend.Send(HttpMethod.Get, backend.Control);
        Assert.Equal("text/html", control.Type);
        Assert.Contains("var view = 'control', local = true,", control.Text);
        var display = backend.Send(HttpMethod.Get, backend.Display());
        Assert.Contains("var view = 'display', local = false,", display.Text);
        Assert.DoesNotContain("VIEW_MODE", display.Text);
    }

    [Fact]
    public void TimerIsControlledThroughTheStateRoutes()
    {
        using var backend = new Backend();
        // 2 minutes becomes 120 seconds.
        Assert.Equal(120, backend.Post("state/duration?minutes=2").GetProperty("seconds").GetInt32());
        Assert.True(backend.Post("state/start").GetProperty("running").GetBoolean());
        var paused = backend.Post("state/pause");
        Assert.False(paused.GetProperty("running").GetBoolean());
        // add-minute adds exactly 60 to the paused remaining time.
        Assert.Equal(paused.GetProperty("seconds").GetInt32() + 60, backend.Post("state/add-minute").GetProperty("seconds").GetInt32());
        Assert.Equal("up", backend.Post("state/countup").GetProperty("mode").GetString());
        Assert.True(backend.Post("state/enable-blackout").GetProperty("blackoutEnabled").GetBoolean());
        // Reset goes back to the duration last set (120), not the 300 default, and clears started.
        var reset = backend.Post("state/reset");
        Assert.Equal(120, reset.GetProperty("seconds").GetInt32());
        Assert.False(reset.GetProperty("started").GetBoolean());
        // The display path reads the same state as the control path.
        Assert.Equal(120, backend.Get(backend.Display() + "/state").GetProperty("seconds").GetInt32());
    }

    [Fact]
    public async Task StateStreamSendsEachChangeAndTheRunningTime()
    {
        using var backend = new Backend();
        using var http = new HttpClient();
        // One 20-second token bounds the stream request and every read.
        using var cancel = new CancellationTokenSource(20000);
        using var stream = await http.GetStreamAsync(backend.Display() + "/state-stream", cancel.Token);
        using var reader = new StreamReader(stream);
        async Task<JsonElement> Next()
        {
            string line;
            // Only lines beginning "data: " carry events; other lines are skipped, and the
            // 6-character prefix is cut before parsing.
            while (!(line = await reader.ReadLineAsync(cancel.Token)).StartsWith("data: ")) { }
            return JsonDocument.Parse(line.Substring(6)).RootElement;
        }
        // The first event is the current state. Each flash post raises the counter by one.
        Assert.Equal(0, (await Next()).GetProperty("flash").GetInt32());
        backend.Post("state/flash");
        Assert.Equal(1, (await Next()).GetProperty("flash").GetInt32());
        backend.Post("state/start");
        // After start, 300 seconds are shown, then 299 one tick later.
        Assert.Equal(300, (await Next()).GetProperty("displaySeconds").GetInt32());
        Assert.Equal(299, (await Next()).GetProperty("displaySeconds").GetInt32());
    }

    [Fact]
    public void PairingPageDrawsQrCodesFromTheEmbeddedLibrary()
    {
        using var backend = new Backend();
        var page = backend.Send(HttpMethod.Get, "pair").Text;
        Assert.Contains("<script src='" + new Uri(backend.Control).AbsolutePath + "/qr.js'>", page);
        Assert.Contains("data-address='" + backend.Control.Replace("127.0.0.1", backend.Get("pair-data").GetProperty("devices")[0].GetProperty("host").GetString()) + "'", page);
        var script = backend.Send(HttpMethod.Get, "qr.js");
        Assert.Equal("application/javascript", script.Type);
        Assert.Contains("createImgTag", script.Text);
        // pair-data reports the port the program was started on.
        Assert.Equal(backend.Port, backend.Get("pair-data").GetProperty("port").GetInt32());
    }

    [Fact]
    public void SlideShowIsDrivenThroughTheBridge()
    {
        using var backend = new Backend();
        // The slide count of 3 comes from the three slide entries in the zip.
        var id = backend.Presentation("talk.pptx", 3);
        var shown = backend.Post("library/present?id=" + id);
        Assert.True(shown.GetProperty("presenting").GetBoolean());
        Assert.Equal(3, shown.GetProperty("slides").GetInt32());
        // next moves from slide 1 to 2, and goto jumps to 3.
        Assert.Equal(2, backend.Post("ppt/next").GetProperty("slide").GetInt32());
        Assert.Equal(3, backend.Post("ppt/goto?page=3").GetProperty("slide").GetInt32());
        // ppt-status and the state's presentation block must agree with the bridge.
        Assert.Equal(3, backend.Get("ppt-status").GetProperty("slide").GetInt32());
        var presentation = backend.State().GetProperty("presentation");
        Assert.Equal(3, presentation.GetProperty("slide").GetInt32());
        Assert.Equal(3, presentation.GetProperty("slides").GetInt32());
        Assert.Equal("talk.pptx", presentation.GetProperty("title").GetString());
        Assert.False(backend.Post("ppt/end").GetProperty("presenting").GetBoolean());
        // Ending the show sets the state's slide count back to 0.
        Assert.Equal(0, backend.State().GetProperty("presentation").GetProperty("slides").GetInt32());
    }

    [Fact]
    public void ReviewsRecordTheTimeOfEachSlide()
    {
        using var backend = new Backend();
        backend.Post("library/present?id=" + backend.Presentation("talk.pptx", 2));
        // The 300 ms pause gives slide 1 a measurable time; the lower bound of 250 allows for
        // timer slack.
        Thread.Sleep(300);
        backend.Post("ppt/next");
        var current = backend.Get("reviews").GetProperty("current");
        // While the show runs, the review in progress is marked current; after ppt/end, current is
        // null and the review is stored.
        Assert.True(current.GetProperty("current").GetBoolean());
        backend.Post("ppt/end");
        var reviews = backend.Get("reviews");
        Assert.Equal(JsonValueKind.Null, reviews.GetProperty("current").ValueKind);
        var pages = reviews.GetProperty("reviews")[0].GetProperty("pages");
        // pages holds [slide, milliseconds] pairs in the order the slides were shown.
        Assert.Equal(new[] { 1, 2 }, pages.EnumerateArray().Select(page => page[0].GetInt32()));
        Assert.InRange(pages[0][1].GetInt64(), 250, 20000);
    }

    [Fact]
    public void ScenesSaveApplyAndDeletePresets()
    {
        using var backend = new Backend();
        backend.Post("state/duration?minutes=4");
        // The scene stores the duration set just before it, 4 minutes as 240 seconds, with the
        // warning.
        var saved = backend.Post("scenes/save?name=Talk&warning=60").GetProperty("scenes")[0];
        Assert.Equal("Talk", saved[0].GetString());
        Assert.Equal(240, saved[1].GetProperty("duration").GetInt32());
        backend.Post("state/duration?minutes=2");
        // Applying after a change to 2 minutes restores 240 seconds and warning 60.
        Assert.Equal(60, backend.Post("scenes/apply?name=Talk").GetProperty("warning").GetInt32());
        var state = backend.State();
        Assert.Equal(240, state.GetProperty("seconds").GetInt32());
        Assert.Equal(60, state.GetProperty("warning").GetInt32());
        Assert.Equal(0, backend.Post("scenes/delete?name=Talk").GetProperty("scenes").GetArrayLength());
        // Applying a deleted scene returns 404.
        Assert.Equal(HttpStatusCode.NotFound, backend.Status("scenes/apply?name=Talk"));
    }

    [Fact]
    public void StylesAreKeptAndShownInTheState()
    {
        using var backend = new Backend();
        // Colours go URL-encoded (%23 is "#"). The display style accepts opacity 0, and the float
        // style accepts 40.
        backend.Post("display-style?text=%23ff0000&background=%23000000&opacity=0");
        backend.Post("float-style?text=%23112233&background=%23445566&opacity=40");
        var state = backend.State();
        Assert.Equal("#ff0000", state.GetProperty("displayStyle").GetProperty("text").GetString());
        Assert.Equal(0, state.GetProperty("displayStyle").GetProperty("opacity").GetInt32());
        Assert.Equal("#445566", backend.Get("float-style").GetProperty("background").GetString());
        // reset=1 restores the display defaults: background #182227 and opacity 100.
        Assert.Equal("#182227", backend.Post("display-style?reset=1").GetProperty("background").GetString());
        Assert.Equal(100, backend.State().GetProperty("displayStyle").GetProperty("opacity").GetInt32());
    }

    [Fact]
    public void LibraryKeepsDocumentsPlaylistAndDurations()
    {
        using var backend = new Backend();
        // A deck is built in Shared only to read its bytes; it is then deleted and uploaded, so
        // the stored file can be compared byte for byte.
        var deck = File.ReadAllBytes(Path.Combine(backend.Shared, backend.Presentation("deck.pptx", 1)));
        File.Delete(Path.Combine(backend.Shared, "deck.pptx"));
        backend.Post("library/upload?name=deck.pptx", deck);
        backend.Post("library/upload?name=notes.pdf", Encoding.ASCII.GetBytes("%PDF-1.4"));
        Assert.Equal(deck, File.ReadAllBytes(Path.Combine(backend.Shared, "deck.pptx")));
        Directory.CreateDirectory(Path.Combine(backend.Shared, "talks"));
        // The file sits in a subfolder; browse lists it with a forward-slash id.
        backend.Presentation(Path.Combine("talks", "keynote.ppsx"), 2);
        var browsed = backend.Get("library/browse?id=talks").GetProperty("files")[0];
        Assert.Equal("talks/keynote.ppsx", browsed.GetProperty("id").GetString());
        backend.Post("library/add?id=talks/keynote.ppsx");
        backend.Post("library/playlist-add?id=talks/keynote.ppsx");
        backend.Post("library/playlist-add?id=deck.pptx");
        // The playlist was keynote then deck; moving deck up puts it first.
        backend.Post("library/playlist-move?id=deck.pptx&direction=up");
        // 7 minutes is stored as 420 seconds.
        backend.Post("library/duration?id=deck.pptx&minutes=7");
        // Removing notes.pdf drops it from files and lists it under removed.
        var library = backend.Post("library/remove?id=notes.pdf");
        Assert.Equal(new[] { "deck.pptx", "talks/keynote.ppsx" }, library.GetProperty("playlist").EnumerateArray().Select(item => item.GetString()));
        Assert.Equal(new[] { "deck.pptx", "talks/keynote.ppsx" }, library.GetProperty("files").EnumerateArray().Select(item => item.GetProperty("id").GetString()));
        Assert.Equal("notes.pdf", library.GetProperty("removed")[0].GetProperty("id").GetString());
        Assert.Equal(420, library.GetProperty("durations").GetProperty("deck.pptx").GetInt32());
        // Starting the timer for a document takes that document's own duration.
        Assert.Equal(420, backend.Post("state/presentation-start?document=deck.pptx").GetProperty("duration").GetInt32());
        Assert.Equal(0, backend.Post("library/playlist-clear").GetProperty("playlist").GetArrayLength());
        Assert.False(backend.Post("library/receiving?enabled=0").GetProperty("receiving").GetBoolean());
        // With receiving off, an upload returns 409.
        Assert.Equal(HttpStatusCode.Conflict, backend.Status("library/upload?name=late.pdf", Encoding.ASCII.GetBytes("%PDF")));
    }

    [Fact]
    public void MeetingImagesAreLoadedAndShownOnTheDisplay()
    {
        using var backend = new Backend();
        var loaded = backend.Post("meeting/load?kind=speaker&slot=2&name=Guest", Backend.Png, "image/png");
        // The slot is echoed back as a string.
        Assert.Equal("2", loaded.GetProperty("slot").GetString());
        backend.Post("meeting/rename?kind=speaker&slot=2&name=Chair");
        // Assets are keyed "kind:slot", with the display name as the value.
        Assert.Equal("Chair", backend.State().GetProperty("meetingAssets").GetProperty("speaker:2").GetString());
        backend.Post("meeting/play?kind=speaker&slot=2&effect=fade");
        var view = backend.State().GetProperty("meetingView");
        Assert.Equal("fade", view.GetProperty("effect").GetString());
        // The id in meetingView fetches the image through the display path, served as image/png.
        var image = backend.Send(HttpMethod.Get, backend.Display() + "/meeting-image?id=" + view.GetProperty("id").GetString());
        Assert.Equal("image/png", image.Type);
        backend.Post("meeting/close?kind=speaker");
        Assert.Equal(JsonValueKind.Null, backend.State().GetProperty("meetingView").ValueKind);
        backend.Post("meeting/clear?kind=speaker");
        // clear removes every asset of the kind.
        Assert.Empty(backend.State().GetProperty("meetingAssets").EnumerateObject());
    }

    [Fact]
    public void ProjectionRunsTheDisplaySwitchWithTheMode()
    {
        using var backend = new Backend();
        backend.Post("projection?mode=extend");
        // The mode is passed to the display switch, and a line "/extend" appears on the program's
        // stdout; WaitFor reads it from the queue.
        Assert.Equal("/extend", backend.WaitFor("/", 10000));
        // Only the listed modes are accepted; mirror returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, backend.Status("projection?mode=mirror"));
    }
}
