/*
 * Keeps the player's on-disk state as small files in one data directory: a screen code, the last
 * screen payload, an active and a pending manifest, and a report queue. JSON files are written
 * through a temporary file and read back leniently, so a missing, malformed or wrongly shaped file
 * reads as null. A manifest becomes active only by being written as pending and then committed,
 * which copies it across and removes the pending file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorraVex.Player.Core.Services;

public sealed class PlayerStorage
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Both the data directory and its assets subdirectory are created up front, so later writes
    /// under them do not fail on a missing folder.
    /// </summary>
    public PlayerStorage(string dataDir)
    {
        DataDir = dataDir;
        AssetsDir = Path.Combine(dataDir, "assets");
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(AssetsDir);
    }

    public string DataDir { get; }
    public string AssetsDir { get; }
    private string ScreenCodeFile => Path.Combine(DataDir, "screen_code");
    private string LastScreenPayloadFile => Path.Combine(DataDir, "last_screen_payload.json");
    private string ActiveManifestFile => Path.Combine(DataDir, "active_manifest.json");
    private string PendingManifestFile => Path.Combine(DataDir, "pending_manifest.json");
    private string ReportQueueFile => Path.Combine(DataDir, "report_queue.json");

    public string GetOrCreateCode()
    {
        var code = ReadCode();
        if (!string.IsNullOrWhiteSpace(code)) return code;
        // Eight random bytes are each mapped into the 35-character alphabet by remainder, e.g.
        // byte 200 gives 200 % 35 = 25, the letter z; the code is saved so later calls reuse it.
        code = new string(RandomNumberGenerator.GetBytes(8).Select(value => "abcdefghijklmnopqrstuvwxyz123456789"[value % 35]).ToArray());
        WriteCode(code);
        return code;
    }

    public string? ReadCode()
    {
        if (!File.Exists(ScreenCodeFile)) return null;
        var code = File.ReadAllText(ScreenCodeFile).Trim();
        return string.IsNullOrWhiteSpace(code) ? null : code;
    }

    public void WriteCode(string code)
    {
        Directory.CreateDirectory(DataDir);
        // Stored trimmed and lowercased, so a code entered in mixed case reads back in lower case.
        File.WriteAllText(ScreenCodeFile, code.Trim().ToLowerInvariant());
    }

    public JsonObject? ReadActiveManifest() => ReadJsonObject(ActiveManifestFile);

    public JsonObject? ReadLastScreenPayload() => ReadJsonObject(LastScreenPayloadFile);

    public void WriteLastScreenPayload(JsonObject payload) => WriteJsonAtomic(LastScreenPayloadFile, payload);

    public void ClearLastScreenPayload() => DeleteIfExists(LastScreenPayloadFile);

    public void WritePendingManifest(JsonObject manifest) => WriteJsonAtomic(PendingManifestFile, manifest);

    /// <summary>
    /// Returns null and leaves the active manifest untouched when the pending file is absent or not
    /// a JSON object; the pending file is deleted only after the active file has been written.
    /// </summary>
    public JsonObject? CommitPendingManifest()
    {
        var manifest = ReadJsonObject(PendingManifestFile);
        if (manifest == null) return null;
        WriteJsonAtomic(ActiveManifestFile, manifest);
        DeleteIfExists(PendingManifestFile);
        return manifest;
    }

    public void ClearPendingManifest() => DeleteIfExists(PendingManifestFile);

    public void ClearActiveManifest() => DeleteIfExists(ActiveManifestFile);

    public JsonArray ReadReportQueue() => ReadJsonArray(ReportQueueFile) ?? [];

    public void WriteReportQueue(JsonArray queue) => WriteJsonAtomic(ReportQueueFile, queue);

    /// <summary>
    /// Yields null for a missing file, text that is not valid JSON, or valid JSON whose root is not
    /// an object.
    /// </summary>
    private static JsonObject? ReadJsonObject(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static JsonArray? ReadJsonArray(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonNode.Parse(File.ReadAllText(path)) as JsonArray;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The whole document lands in a sibling .tmp file first, so a failed write leaves the previous
    /// file in place.
    /// </summary>
    private static void WriteJsonAtomic(string path, JsonNode value)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, value.ToJsonString(JsonOptions));
        if (File.Exists(path)) File.Delete(path);
        File.Move(temp, path);
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
