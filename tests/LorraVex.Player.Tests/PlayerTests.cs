/*
 * Tests the player's services together, wired as Program wires them, each test with its own
 * FakeServer and temporary data folder. The constructor's Answer serves _screen for every
 * view-screen request, so a test changes what the server reports by assigning _screen. Other paths
 * get file bytes or a success reply, and tests that need more replace or wrap Answer.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using LorraVex.Player.Core;
using LorraVex.Player.Core.Services;

namespace LorraVex.Player.Tests;

// The player's classes joined on one temporary data folder as src/Program.cs joins them, against a FakeServer.
public sealed class PlayerTests : IDisposable
{
    private readonly FakeServer _server = new();
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "lorravex-tests-" + Guid.NewGuid().ToString("N"));
    private readonly PlayerStorage _storage;
    private readonly ApiClient _api;
    private readonly SyncManager _sync;
    private readonly ReportQueue _reports;
    private string _screen = """{"showQrCode": false}""";

    public PlayerTests()
    {
        _storage = new PlayerStorage(_dataDir);
        var code = _storage.GetOrCreateCode();
        _api = new ApiClient(_server.Url);
        _sync = new SyncManager(_api, _storage, new AssetCache(_storage.AssetsDir), code, new PlayerConfig(_server.Url));
        _reports = new ReportQueue(_storage, _api, code);
        // Arms are tried in order, so the two named files must come before the general /files/
        // arm; a served file's content is "bytes of" plus its path, which lets tests tell files
        // apart.
        _server.Answer = (path, _) => path switch
        {
            _ when path.StartsWith("/view-screen/") => (200, _screen),
            "/files/missing.png" => (404, ""),
            "/files/empty.png" => (200, ""),
            _ when path.StartsWith("/files/") => (200, "bytes of " + path),
            _ => (200, """{"success": true}"""),
        };
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_dataDir, true);
    }

    /// <summary>
    /// The $$ raw string makes {{...}} interpolate while single braces stay JSON. The payload has
    /// four items, two at top level and one in each section, with their files in full_path,
    /// background and url. With the music file that makes four downloads; the url item's page gets
    /// no local file. The argument replaces only the first item's file.
    /// </summary>
    private string Content(string file = "a.png") => $$"""
        {"showQrCode": false, "music": "{{_server.Url}}/files/music.wav",
         "allFiles": [{"id": 1, "type": "image", "screen_id": 7, "playlist_id": 3, "full_path": "{{_server.Url}}/files/{{file}}"},
                      {"id": 2, "type": "url", "url": "https://example.com/page"}],
         "sections": {"1": {"allFiles": [{"id": 3, "type": "image", "background": "{{_server.Url}}/files/b.png"}]},
                      "2": {"allFiles": [{"id": 4, "type": "video", "url": "{{_server.Url}}/files/c.mp4"}]} } }
        """;

    /// <summary>
    /// Counts every /files/ request, including ones answered with 404.
    /// </summary>
    private int Downloads() => _server.Paths().Count(path => path.StartsWith("/files/"));

    [Fact]
    public void ScreenCodeIsKeptInTheDataFolder()
    {
        var code = _storage.GetOrCreateCode();

        // Eight characters from lowercase letters and the digits 1 to 9.
        Assert.Matches("^[a-z1-9]{8}$", code);
        Assert.Equal(code, new PlayerStorage(_dataDir).GetOrCreateCode());
        _storage.WriteCode(" AB12CD34 ");
        // A written code comes back trimmed and lowercased.
        Assert.Equal("ab12cd34", new PlayerStorage(_dataDir).GetOrCreateCode());
    }

    [Fact]
    public async Task UnlinkedScreenIsVerifiedLinkedAndSynced()
    {
        _screen = """{"showQrCode": true}""";
        var answer = _server.Answer;
        // Wraps the default Answer so that once the screen is linked, the next view-screen request
        // returns content instead of the QR flag.
        _server.Answer = (path, body) =>
        {
            if (path == "/existing-screen") _screen = Content();
            return answer(path, body);
        };

        await _sync.SyncOnceAsync(CancellationToken.None);

        var code = _storage.ReadCode();
        // Expected order: view (QR shown), verify, link, view again; only the first four calls are
        // checked because downloads follow.
        Assert.Equal([$"/view-screen/{code}", "/verify-screen", "/existing-screen", $"/view-screen/{code}"], _server.Paths().Take(4));
        Assert.Equal("Content synced and ready.", _sync.LastStatus);
        Assert.Equal(4, ManifestBuilder.IterItems(_storage.ReadActiveManifest()).Count());
    }

    [Fact]
    public async Task RefusedScreenShowsTheServerMessageAndCommitsNothing()
    {
        _screen = """{"showQrCode": true}""";
        // Every call but view-screen is refused with a message.
        _server.Answer = (path, _) => path.StartsWith("/view-screen/")
            ? (200, _screen)
            : (200, """{"success": false, "message": "Screen code not found."}""");

        // Two cycles check that the same refusal comes back each time, made of the server's
        // message and a fixed suffix.
        for (var cycle = 0; cycle < 2; cycle++)
        {
            await _sync.SyncOnceAsync(CancellationToken.None);
            Assert.Equal("Screen code not found. Screen not enabled yet.", _sync.LastStatus);
        }

        Assert.DoesNotContain("/existing-screen", _server.Paths());
        Assert.Null(_storage.ReadActiveManifest());
    }

    [Fact]
    public async Task SyncDownloadsEveryFileCommitsTheManifestAndSkipsUnchangedContent()
    {
        _screen = Content();

        var manifest = await _sync.SyncOnceAsync(CancellationToken.None);

        Assert.NotNull(manifest);
        // Four downloads: a.png, b.png, c.mp4 and the music file.
        Assert.Equal(4, Downloads());
        var items = ManifestBuilder.IterItems(_storage.ReadActiveManifest()).ToList();
        // items[1] is the url item, which the test expects to have an empty local path.
        Assert.Equal("", items[1].GetString("local_path"));
        Assert.All(items.Where(item => item.GetString("type") != "url"), item => Assert.True(File.Exists(item.GetString("local_path"))));
        Assert.True(File.Exists(manifest.GetString("local_music_path")));

        // The same payload again returns null and fetches nothing.
        Assert.Null(await _sync.SyncOnceAsync(CancellationToken.None));
        Assert.Equal(4, Downloads());

        _screen = Content("new.png");
        await _sync.SyncOnceAsync(CancellationToken.None);
        // Only the changed file is fetched, 4 + 1 = 5, and the first item now points at its bytes.
        Assert.Equal(5, Downloads());
        Assert.Equal("bytes of /files/new.png", File.ReadAllText(ManifestBuilder.IterItems(_storage.ReadActiveManifest()).First().GetString("local_path")));
    }

    [Fact]
    public async Task FailedDownloadKeepsTheActiveManifestAndClearsThePendingOne()
    {
        _screen = Content();
        await _sync.SyncOnceAsync(CancellationToken.None);
        var active = _storage.ReadActiveManifest();

        _screen = Content("missing.png");
        // missing.png is answered with 404, and the error propagates out of SyncOnceAsync.
        await Assert.ThrowsAsync<HttpRequestException>(() => _sync.SyncOnceAsync(CancellationToken.None));

        Assert.StartsWith("Content download failed:", _sync.LastStatus);
        Assert.True(JsonNode.DeepEquals(active, _storage.ReadActiveManifest()));
        Assert.False(File.Exists(Path.Combine(_dataDir, "pending_manifest.json")));

        // The file is back while the payload stays the same: the next plain sync fetches the new content.
        _server.Answer = (path, _) => path.StartsWith("/view-screen/") ? (200, _screen) : (200, "bytes");
        // A non-null result shows the failed attempt did not mark this payload as already synced.
        Assert.NotNull(await _sync.SyncOnceAsync(CancellationToken.None));
        Assert.Equal("Content synced and ready.", _sync.LastStatus);
    }

    [Fact]
    public async Task ClearDataOrNoContentClearsTheActiveManifest()
    {
        _screen = Content();
        await _sync.SyncOnceAsync(CancellationToken.None);

        // clearData removes the active manifest even though content was synced before.
        _screen = """{"showQrCode": false, "clearData": true}""";
        await _sync.SyncOnceAsync(CancellationToken.None);
        Assert.Null(_storage.ReadActiveManifest());
        Assert.Equal("Playlist cleared. Waiting for playlist content.", _sync.LastStatus);

        _screen = Content();
        await _sync.SyncOnceAsync(CancellationToken.None);
        // A linked payload with no items also clears it, with a different status.
        _screen = """{"showQrCode": false}""";
        await _sync.SyncOnceAsync(CancellationToken.None);
        Assert.Null(_storage.ReadActiveManifest());
        Assert.Equal("Screen linked. Waiting for playlist content.", _sync.LastStatus);
    }

    [Fact]
    public async Task PresenceSendsAppInfoAsBodyAndQueryThenActiveAndInactive()
    {
        await _sync.SendAppInfoAsync(CancellationToken.None);
        await _sync.MarkActiveAsync(CancellationToken.None);
        await _sync.MarkInactiveAsync(CancellationToken.None);

        var code = _storage.ReadCode();
        var (path, body) = _server.Calls[0];
        // %5B and %5D are the encoded brackets of device_info[brand] and %20 a space; StartsWith
        // leaves room for more query parameters. The body carries device_info too.
        Assert.StartsWith($"/screen-app-info?code={code}&app=LorraVexWindows&version=0.1&device_info%5Bbrand%5D=Windows%20PC", path);
        Assert.Equal("0.1", body!["device_info"]!.AsObject().GetString("app_ver"));
        Assert.Equal("127.0.0.1", body["device_info"]!.AsObject().GetString("address"));
        // After app info come exactly active then inactive, each with the code in the query.
        Assert.Equal([$"/screen-active?code={code}", $"/screen-inactive?code={code}"], _server.Paths().Skip(1));
    }

    [Fact]
    public async Task ImpressionsFlushInOrderAndAFailedSendKeepsItAndAllAfterIt()
    {
        _reports.QueueImpressions([]);
        Assert.Empty(_storage.ReadReportQueue());
        foreach (var id in new[] { 1, 2, 3 })
        {
            _reports.QueueImpressions([new JsonObject { ["id"] = id, ["type"] = "image", ["screen_id"] = 7, ["playlist_id"] = 3 }]);
        }

        var sent = 0;
        // The counter counts requests, so the second one gets 500: the flush sends entry 1, stops
        // at entry 2, and entries 2 and 3 stay queued.
        _server.Answer = (_, _) => ++sent == 2 ? (500, "") : (200, "{}");
        Assert.Equal(1, await _reports.FlushAsync(CancellationToken.None));
        Assert.Equal(2, _storage.ReadReportQueue().Count);

        _server.Answer = (_, _) => (200, "{}");
        Assert.Equal(2, await _reports.FlushAsync(CancellationToken.None));
        Assert.Empty(_storage.ReadReportQueue());
        var items = _server.Calls.Select(call => call.Body!["impressions"]![0]!.AsObject().GetString("item")).ToList();
        // The item ids across all calls, 1, 2, 2, 3, show that entry 2 was retried before 3.
        Assert.Equal(["1", "2", "2", "3"], items);
        // The impression renames id, type, screen_id and playlist_id to item, itemType, screen and
        // playlist, and writes numbers as strings.
        Assert.Equal("""{"screen":"7","item":"1","itemType":"image","playlist":"3"}""", _server.Calls[0].Body!["impressions"]![0]!.ToJsonString());
    }

    [Fact]
    public async Task QuestionAnswerIsFlushedToItsScreen()
    {
        _reports.QueueQuestionAnswer("Did you like it?", "yes");
        // Queues an impression while the flush is in progress.
        _server.Answer = (_, _) =>
        {
            _reports.QueueImpressions([new JsonObject { ["id"] = 9 }]);
            return (200, "{}");
        };

        // The count of 1 shows the impression queued during the flush is not sent in it; it stays
        // queued.
        Assert.Equal(1, await _reports.FlushAsync(CancellationToken.None));

        Assert.Single(_storage.ReadReportQueue());
        var (path, body) = Assert.Single(_server.Calls);
        Assert.Equal($"/question-answer/{_storage.ReadCode()}", path);
        // The code goes only in the path; the body holds just question and answer.
        Assert.Equal("""{"question":"Did you like it?","answer":"yes"}""", body!.ToJsonString());
    }

    [Fact]
    public async Task SingleCallsReturnTheServerJsonAndAnErrorStatusThrows()
    {
        // Echoes each request's path and body back, so the asserts read what the client sent.
        _server.Answer = (path, body) => (200, new JsonObject { ["path"] = path, ["sent"] = body?.DeepClone() }.ToJsonString());

        var stats = await _api.UpdateStatsAsync(new JsonObject { ["item"] = "1" }, CancellationToken.None);
        var withCount = await _api.CheckContentAsync("abc", 3, CancellationToken.None);
        var withoutCount = await _api.CheckContentAsync("abc", null, CancellationToken.None);
        var news = await _api.NewsDataAsync("us", CancellationToken.None);

        Assert.Equal("""{"path":"/update-stats","sent":{"item":"1"}}""", stats.ToJsonString());
        Assert.Equal("""{"path":"/check-content/abc","sent":{"code":"abc","count":3}}""", withCount.ToJsonString());
        // A null count leaves the count key out.
        Assert.Equal("""{"code":"abc"}""", withoutCount["sent"]!.ToJsonString());
        Assert.Equal("""{"region":"us"}""", news["sent"]!.ToJsonString());

        _server.Answer = (_, _) => (500, "");
        await Assert.ThrowsAsync<HttpRequestException>(() => _api.NewsDataAsync("us", CancellationToken.None));
    }

    [Fact]
    public async Task AssetCacheKeepsLocalFilesAndRefusesEmptyDownloads()
    {
        var cache = new AssetCache(_storage.AssetsDir);
        var local = Path.Combine(_dataDir, "local.png");
        File.WriteAllText(local, "x");

        // An existing local path is returned unchanged, without a download.
        Assert.Equal(local, await cache.EnsureAsync(local, CancellationToken.None));
        // A 200 reply with an empty body throws and leaves no file in the assets folder.
        await Assert.ThrowsAsync<InvalidOperationException>(() => cache.EnsureAsync(_server.Url + "/files/empty.png", CancellationToken.None));
        Assert.Empty(Directory.GetFiles(_storage.AssetsDir));
        // An item typed "URL" yields an empty asset URL even with a full_path set.
        Assert.Equal("", AssetCache.AssetUrl(new JsonObject { ["type"] = "URL", ["full_path"] = "a.png" }));
    }

    [Fact]
    public void JsonReadsAreTolerant()
    {
        var node = JsonNode.Parse("""{"number": 7, "text": "12", "real": 2.6, "flag": "true", "bad": "x"}""")!.AsObject();

        Assert.Equal("7", node.GetString("number"));
        Assert.Equal(12, node.GetInt("text"));
        // 2.6 rounds to 3 rather than truncating to 2.
        Assert.Equal(3, node.GetInt("real"));
        // Unparsable text falls back to the default.
        Assert.Equal(5, node.GetInt("bad", 5));
        Assert.True(node.GetBool("flag"));
        Assert.Equal("none", node.GetString("missing", "none"));
    }

    [Fact]
    public async Task TheStartSyncsShowsItemsReportsAndMarksInactiveOnCtrlC()
    {
        _screen = Content();
        // PlayerConfig's assembly is the player program itself; run with no arguments it prints
        // usage and exits with 2.
        var dll = typeof(PlayerConfig).Assembly.Location;
        using var usage = Process.Start(new ProcessStartInfo("dotnet", [dll]) { RedirectStandardError = true })!;
        await usage.WaitForExitAsync();
        Assert.Equal(2, usage.ExitCode);

        // env starts the player with Ctrl+C (SIGINT) at its default even where the test run inherited it ignored.
        using var player = Process.Start(new ProcessStartInfo("env", ["--default-signal=INT", "dotnet", dll, _server.Url, _dataDir, "60"]) { RedirectStandardOutput = true })!;
        // The player shares this test's data folder, so it uses the same screen code, and its
        // 60-second interval leaves one sync cycle before SIGINT; output is read up to the
        // "Reports sent" line that ends that cycle.
        var output = new List<string>();
        while (await player.StandardOutput.ReadLineAsync() is { } line && !line.StartsWith("Reports sent")) output.Add(line);
        // kill -INT sends the Ctrl+C signal, which .NET raises as CancelKeyPress; the cancelled
        // token cuts the 60-second wait short.
        Process.Start("kill", ["-INT", player.Id.ToString()]).WaitForExit();
        await player.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));

        var code = _storage.ReadCode();
        Assert.Equal([$"Screen code: {code}", "Content synced and ready."], output.Take(2));
        Assert.Contains($"  image 1 {ManifestBuilder.IterItems(_storage.ReadActiveManifest()).First().GetString("local_path")}", output);
        Assert.Equal(0, player.ExitCode);
        var paths = _server.Paths().Where(path => !path.StartsWith("/view-screen/") && !path.StartsWith("/files/")).ToList();
        Assert.StartsWith("/screen-app-info?", paths[0]);
        // One bulk stats call carries the impressions of the single cycle, then inactive is sent
        // on the way out.
        Assert.Equal([$"/screen-active?code={code}", "/update-bulk-stats", $"/screen-inactive?code={code}"], paths.Skip(1));
    }
}
