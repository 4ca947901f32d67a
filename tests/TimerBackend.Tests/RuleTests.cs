/*
 * Checks that the program refuses bad input without changing what it keeps. Bad command-line
 * arguments end the process with code 2, bad values return 400, unknown routes or names return
 * 404, and conflicts return 409, while state and files stay as they were. One test writes many
 * settings, restarts on the same home through Backend.Restart and reads them back to show they
 * persist. Upload names, relative paths and symbolic links are checked against the shared folder
 * so nothing outside it is added, browsed or written.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace TimerBackend.Tests;

// The rules and error paths that the jobs rest on.
public class RuleTests
{
    [Theory]
    [InlineData("0")]
    [InlineData("1 2")]
    [InlineData("--open x")]
    public void BadArgumentsExitWithCodeTwo(string arguments)
    {
        // Splitting on spaces gives one argument for "0", two for "1 2", and a non-numeric port
        // after "--open"; each must exit with code 2 within 30 seconds.
        using var process = Backend.Start(Backend.NewHome(), arguments.Split(' '));
        Assert.True(process.WaitForExit(30000));
        Assert.Equal(2, process.ExitCode);
    }

    [Fact]
    public void SettingsAreKeptAcrossARestart()
    {
        using var backend = new Backend();
        var deck = backend.Presentation("deck.pptx", 1);
        // The state setters take their value in the "minutes" key whatever its kind: 0 or 1 for
        // switches, text for the player, a colour for the accent. Each Post must return 200.
        foreach (var change in new[] { "state/duration?minutes=7", "state/show-hours?minutes=0", "state/auto-presentation-timer?minutes=0", "state/voice-countdown?minutes=1",
            "state/auto-flash?minutes=1", "state/auto-flash-seconds?minutes=45", "state/player?minutes=wps", "state/remote-accent?minutes=%23abcdef", "state/select-document?id=" + deck,
            "float-style?text=%23102030&background=%23405060&opacity=70", "display-style?text=%23010203&background=%23040506&opacity=30",
            "scenes/save?name=Talk&warning=90", "library/playlist-add?id=" + deck, "library/duration?id=" + deck + "&minutes=9" })
            backend.Post(change);
        backend.Post("meeting/load?kind=background&name=Hall", Backend.Png, "image/png");
        // Restart stops this process and starts another on the same home, so each value below is
        // read back from disk.
        backend.Restart(again =>
        {
            var state = again.State();
            // 7 minutes becomes 420 seconds, both as the current time and as the default.
            Assert.Equal(420, state.GetProperty("seconds").GetInt32());
            Assert.Equal(420, state.GetProperty("defaultDuration").GetInt32());
            Assert.False(state.GetProperty("showHours").GetBoolean());
            Assert.False(state.GetProperty("autoPresentationTimer").GetBoolean());
            Assert.True(state.GetProperty("voiceCountdown").GetBoolean());
            Assert.True(state.GetProperty("autoFlash").GetBoolean());
            Assert.Equal(45, state.GetProperty("autoFlashSeconds").GetInt32());
            Assert.Equal("wps", state.GetProperty("player").GetString());
            Assert.Equal("#abcdef", state.GetProperty("remoteAccent").GetString());
            Assert.Equal(deck, state.GetProperty("selectedDocument").GetString());
            // The raw JSON is compared as text, so key order and number form are part of the
            // check.
            Assert.Equal("{\"text\":\"#102030\",\"background\":\"#405060\",\"opacity\":70}", state.GetProperty("floatStyle").GetRawText());
            Assert.Equal("{\"text\":\"#010203\",\"background\":\"#040506\",\"opacity\":30}", state.GetProperty("displayStyle").GetRawText());
            // A background loaded without a slot is kept under slot 1.
            Assert.Equal("Hall", state.GetProperty("meetingAssets").GetProperty("background:1").GetString());
            Assert.Equal(90, again.Get("scenes").GetProperty("scenes")[0][1].GetProperty("warning").GetInt32());
            var library = again.Get("library");
            Assert.Equal(deck, library.GetProperty("playlist")[0].GetString());
            // 9 minutes is stored as 540 seconds.
            Assert.Equal(540, library.GetProperty("durations").GetProperty(deck).GetInt32());
        });
    }

    [Fact]
    public void SettersRefuseBadValuesAndKeepTheState()
    {
        using var backend = new Backend();
        // Each value lies just outside what is allowed, for example 0 and 61 minutes, volume or
        // level 101, float opacity 19, a ".." path, or a style without opacity; each must return
        // 400, and the failing one is named in the assert message.
        foreach (var change in new[] { "state/duration?minutes=0", "state/duration?minutes=61", "state/show-hours?minutes=2", "state/player?minutes=vlc",
            "state/audio?muted=1&level=101", "state/presentation?slide=-1&slides=1", "state/auto-flash-seconds?minutes=3601", "state/volume?minutes=101",
            "state/remote-accent?minutes=red", "state/select-document?id=../secret.pptx", "ppt/goto?page=0", "ppt/shutdown",
            "float-style?text=%23000000&background=%23ffffff&opacity=19", "display-style?text=blue&background=%23000000&opacity=50", "display-style?text=%23000000&background=%23000000" })
            Assert.True(backend.Status(change) == HttpStatusCode.BadRequest, change);
        // An unknown state route returns 404 rather than 400.
        Assert.Equal(HttpStatusCode.NotFound, backend.Status("state/explode"));
        var state = backend.State();
        // After every refusal the defaults are unchanged: 300 seconds, hours shown, player auto,
        // no slides, float opacity 95, and no duration file written.
        Assert.Equal(300, state.GetProperty("duration").GetInt32());
        Assert.True(state.GetProperty("showHours").GetBoolean());
        Assert.Equal("auto", state.GetProperty("player").GetString());
        Assert.Equal(0, state.GetProperty("presentation").GetProperty("slides").GetInt32());
        Assert.Equal(95, state.GetProperty("floatStyle").GetProperty("opacity").GetInt32());
        Assert.False(File.Exists(Path.Combine(backend.Data, "timer-duration.json")));
    }

    [Fact]
    public void LibraryRefusesNamesAndPathsOutsideTheSharedFolder()
    {
        using var backend = new Backend();
        var outside = Path.Combine(backend.Home, "outside");
        Directory.CreateDirectory(outside);
        File.WriteAllText(Path.Combine(outside, "secret.pdf"), "%PDF");
        backend.Presentation("deck.pptx", 1);
        // Symbolic links inside Shared point to a folder and a file outside it.
        File.CreateSymbolicLink(Path.Combine(backend.Shared, "linked"), outside);
        File.CreateSymbolicLink(Path.Combine(backend.Shared, "linked.pdf"), Path.Combine(outside, "secret.pdf"));
        File.WriteAllText(Path.Combine(backend.Shared, "notes.pdf"), "%PDF");
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.4");
        // Refused upload names: an encoded slash that climbs out, a disallowed extension, a
        // reserved device name, and a trailing dot.
        foreach (var name in new[] { "..%2Fescape.pdf", "tool.exe", "con.pdf", "trailing.pdf." })
            Assert.True(backend.Status("library/upload?name=" + name, pdf) == HttpStatusCode.BadRequest, name);
        // The escaping name must not have been written one level up, in Data.
        Assert.False(File.Exists(Path.Combine(backend.Data, "escape.pdf")));
        // A PDF cannot be presented, put on the playlist or timed; 61 minutes is over the limit;
        // "first" and "left" are unknown values.
        foreach (var action in new[] { "add?id=../library.json", "add?id=linked/secret.pdf", "add?id=linked.pdf", "present?id=notes.pdf", "playlist-add?id=notes.pdf",
            "duration?id=notes.pdf&minutes=5", "duration?id=deck.pptx&minutes=61", "order?id=deck.pptx&to=first", "playlist-move?id=deck.pptx&direction=left" })
            Assert.True(backend.Status("library/" + action) == HttpStatusCode.BadRequest, action);
        Assert.Equal(HttpStatusCode.BadRequest, backend.Send(System.Net.Http.HttpMethod.Get, "library/browse?id=linked").Status);
        // Browsing lists only the two real files, not the links; sorting makes the order
        // irrelevant.
        Assert.Equal(new[] { "deck.pptx", "notes.pdf" }, backend.Get("library/browse").GetProperty("files").EnumerateArray().Select(file => file.GetProperty("name").GetString()).OrderBy(name => name));
        var library = backend.Get("library");
        Assert.Equal(new[] { "deck.pptx", "notes.pdf" }, library.GetProperty("files").EnumerateArray().Select(file => file.GetProperty("id").GetString()).OrderBy(id => id));
        Assert.Empty(library.GetProperty("playlist").EnumerateArray());
        Assert.Empty(library.GetProperty("durations").EnumerateObject());
    }

    [Fact]
    public void MeetingImagesWithAWrongSignatureOrTypeAreRefused()
    {
        using var backend = new Backend();
        // PNG bytes sent as JPEG or GIF are refused, as are RIFF bytes that are not WebP.
        Assert.Equal(HttpStatusCode.BadRequest, backend.Status("meeting/load?kind=background", Backend.Png, "image/jpeg"));
        Assert.Equal(HttpStatusCode.BadRequest, backend.Status("meeting/load?kind=background", Backend.Png, "image/gif"));
        Assert.Equal(HttpStatusCode.BadRequest, backend.Status("meeting/load?kind=background", Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVE"), "image/webp"));
        // An unknown kind, a slot with a leading zero, and slot 0 all return 400.
        Assert.Equal(HttpStatusCode.BadRequest, backend.Status("meeting/load?kind=poster", Backend.Png, "image/png"));
        Assert.Equal(HttpStatusCode.BadRequest, backend.Status("meeting/load?kind=speaker&slot=01", Backend.Png, "image/png"));
        Assert.Equal(HttpStatusCode.BadRequest, backend.Status("meeting/play?kind=speaker&slot=0"));
        // Playing an empty slot returns 409, and renaming one returns 404.
        Assert.Equal(HttpStatusCode.Conflict, backend.Status("meeting/play?kind=speaker&slot=1"));
        Assert.Equal(HttpStatusCode.NotFound, backend.Status("meeting/rename?kind=speaker&slot=1&name=Chair"));
        Assert.Empty(backend.State().GetProperty("meetingAssets").EnumerateObject());
        // Refused loads leave no asset folder behind.
        Assert.False(Directory.Exists(Path.Combine(backend.Data, "meeting-assets")));
    }

    [Fact]
    public void ScenesRefuseBadNamesWarningsAndMoreThanAHundred()
    {
        using var backend = new Backend();
        // Refused: an empty name, spaces only, 41 characters, and warnings of -1 and 59941, which
        // makes 59940 the largest warning accepted.
        foreach (var save in new[] { "name=&warning=10", "name=%20%20&warning=10", "name=" + new string('n', 41) + "&warning=10", "name=Talk&warning=-1", "name=Talk&warning=59941" })
            Assert.True(backend.Status("scenes/save?" + save) == HttpStatusCode.BadRequest, save);
        Assert.Equal(HttpStatusCode.NotFound, backend.Status("scenes/delete?name=Talk"));
        // Fills the list to 100 scenes, each with the largest warning.
        for (var scene = 1; scene <= 100; scene++) backend.Post("scenes/save?name=" + scene + "&warning=59940");
        // A 101st new name is refused.
        Assert.Equal(HttpStatusCode.BadRequest, backend.Status("scenes/save?name=101&warning=0"));
        // Saving under an existing name replaces that scene, so the count stays at 100.
        Assert.Equal(100, backend.Post("scenes/save?name=100&warning=0").GetProperty("scenes").GetArrayLength());
    }
}
