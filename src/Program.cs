/*
 * Runs the player until Ctrl+C. The screen code kept in the data folder goes to the sync and
 * report services, which share that folder through PlayerStorage. App info and active are sent
 * once before the loop and inactive once after it. Each cycle syncs, lists the active items,
 * queues and flushes their impressions, then waits SyncSeconds.
 */
using LorraVex.Player.Core;
using LorraVex.Player.Core.Services;

// Exits with 2 when no URL is given or a third argument is not an integer, e.g. "url folder abc";
// arguments past the third are ignored.
if (args.Length == 0 || (args.Length > 2 && !int.TryParse(args[2], out _)))
{
    Console.Error.WriteLine("Usage: LorraVex.Player <server-url> [data-folder] [sync-seconds]");
    return 2;
}

var config = new PlayerConfig(args[0]);
if (args.Length > 1) config = config with { DataDir = args[1] };
if (args.Length > 2) config = config with { SyncSeconds = int.Parse(args[2]) };

var storage = new PlayerStorage(config.DataDir);
var code = storage.GetOrCreateCode();
Console.WriteLine($"Screen code: {code}");
var api = new ApiClient(config.ServerUrl);
var assetCache = new AssetCache(storage.AssetsDir);
var sync = new SyncManager(api, storage, assetCache, code, config);
var reports = new ReportQueue(storage, api, code);

using var stop = new CancellationTokenSource();
// Cancelling the event keeps the process alive, so the loop can end and the inactive call still
// runs.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

await TryAsync("App info", sync.SendAppInfoAsync);
await TryAsync("Screen active", sync.MarkActiveAsync);
// Only the first sync is forced full; the flag stays set until a sync succeeds.
var forceFull = true;
while (!stop.IsCancellationRequested)
{
    try
    {
        await sync.SyncOnceAsync(stop.Token, forceFull);
        forceFull = false;
    }
    catch (Exception)
    {
        // LastStatus already says why; the next sync tries again.
    }

    if (stop.IsCancellationRequested) break;
    Console.WriteLine(sync.LastStatus);

    // Plain stand-in for the player's display window, which is not part of this project: list what it would play.
    var items = ManifestBuilder.IterItems(storage.ReadActiveManifest()).ToList();
    foreach (var item in items)
    {
        Console.WriteLine($"  {item.GetString("type")} {item.GetString("id")} {item.GetString("local_path")}");
    }

    reports.QueueImpressions(items);
    try
    {
        var sent = await reports.FlushAsync(stop.Token);
        Console.WriteLine($"Reports sent: {sent}, still queued: {storage.ReadReportQueue().Count}");
    }
    catch (Exception exc)
    {
        Console.WriteLine("Report flush failed: " + exc.Message);
    }

    try
    {
        await Task.Delay(TimeSpan.FromSeconds(config.SyncSeconds), stop.Token);
    }
    catch (OperationCanceledException)
    {
    }
}

await TryAsync("Screen inactive", sync.MarkInactiveAsync);
return 0;

// Presence calls get no token, so the inactive call runs even after Ctrl+C; their errors are only
// printed.
static async Task TryAsync(string name, Func<CancellationToken, Task> call)
{
    try
    {
        await call(CancellationToken.None);
    }
    catch (Exception exc)
    {
        Console.WriteLine($"{name} failed: {exc.Message}");
    }
}
