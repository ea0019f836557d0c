/*
 * Fetches the screen payload from the API, decides whether it differs from the last one seen, and
 * turns playable content into a committed manifest through the storage pending and active pair. A
 * screen with neither content nor a link is first passed to the server's verify and
 * existing-screen calls, whose messages become the status text. LastStatus and LastError record
 * each outcome, and failure paths rethrow after recording it. It also reports activity and device
 * details for the current Code.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace LorraVex.Player.Core.Services;

public sealed class SyncManager(ApiClient api, PlayerStorage storage, AssetCache assetCache, string code, PlayerConfig config)
{
    public string Code { get; set; } = code;
    public string LastError { get; private set; } = "";
    public string LastStatus { get; private set; } = "Waiting to sync.";
    public JsonObject? LastPayload { get; private set; }

    /// <summary>
    /// Returns null when the payload is unchanged and an active manifest exists, the payload itself
    /// when it holds no playable content, and the committed manifest after a successful build.
    /// </summary>
    public async Task<JsonObject?> SyncOnceAsync(CancellationToken cancellationToken, bool forceFull = false)
    {
        JsonObject payload;
        bool payloadChanged;
        var statusBefore = LastStatus;
        try
        {
            (payload, payloadChanged) = await FetchScreenPayloadAsync(forceFull, cancellationToken).ConfigureAwait(false);
            LastPayload = payload;
            LastError = "";
            if (payloadChanged) storage.WriteLastScreenPayload(payload);
        }
        catch (Exception exc)
        {
            LastError = exc.Message;
            LastStatus = "API sync failed: " + exc.Message;
            throw;
        }

        // A clearData flag, or a changed payload without playable content, removes both manifests.
        if (JsonHelpers.GetBool(payload, "clearData") || (payloadChanged && !ManifestBuilder.HasPlayableContent(payload)))
        {
            storage.ClearPendingManifest();
            storage.ClearActiveManifest();
        }

        // An unchanged payload with no active manifest falls through, so content is rebuilt after
        // the manifest was cleared or lost.
        if (!payloadChanged && storage.ReadActiveManifest() != null)
            return null;

        if (!ManifestBuilder.HasPlayableContent(payload))
        {
            if (JsonHelpers.GetBool(payload, "clearData")) LastStatus = "Playlist cleared. Waiting for playlist content.";
            else LastStatus = ManifestBuilder.IsLinkedScreen(payload) ? "Screen linked. Waiting for playlist content." : (LastStatus == statusBefore ? "" : LastStatus + " ") + "Screen not enabled yet.";
            return payload;
        }

        try
        {
            var manifest = await ManifestBuilder.BuildAsync(payload, assetCache, cancellationToken).ConfigureAwait(false);
            storage.WritePendingManifest(manifest);
            var committedManifest = storage.CommitPendingManifest();
            LastStatus = "Content synced and ready.";
            return committedManifest;
        }
        catch (Exception exc)
        {
            // Forgetting both the in-memory and stored payload makes the next fetch compare
            // against an empty object, so it counts as changed and the build is retried.
            LastError = exc.Message;
            LastStatus = "Content download failed: " + exc.Message;
            storage.ClearPendingManifest();
            LastPayload = null;
            storage.ClearLastScreenPayload();
            throw;
        }
    }

    public Task MarkActiveAsync(CancellationToken cancellationToken) => api.ScreenActiveAsync(Code, cancellationToken);

    public Task MarkInactiveAsync(CancellationToken cancellationToken) => api.ScreenInactiveAsync(Code, cancellationToken);

    public async Task SendAppInfoAsync(CancellationToken cancellationToken)
    {
        var data = new JsonObject
        {
            ["code"] = Code,
            ["app"] = config.AppName,
            ["version"] = config.AppVersion,
            ["device_info"] = new JsonObject
            {
                ["brand"] = "Windows PC",
                ["model"] = Environment.MachineName,
                ["app_ver"] = config.AppVersion,
                ["address"] = LocalIpAddress(),
                ["device_name"] = Environment.MachineName,
                ["mac_address"] = MacAddress(),
                ["manufacturer"] = "Microsoft Windows",
                ["screen_res"] = "",
            },
        };
        await api.ScreenAppInfoAsync(data, cancellationToken).ConfigureAwait(false);
    }

    private async Task<(JsonObject Payload, bool Changed)> FetchScreenPayloadAsync(bool forceFull, CancellationToken cancellationToken)
    {
        // forceFull drops the previous payload, so the fetched one is compared with an empty
        // object and counts as changed unless it is itself empty.
        var previousPayload = forceFull ? null : LastPayload ?? storage.ReadLastScreenPayload();
        var payload = await ConnectCreatedScreenAsync(await api.ViewScreenAsync(Code, cancellationToken).ConfigureAwait(false), cancellationToken)
            .ConfigureAwait(false);
        return (payload, !JsonNode.DeepEquals(payload, previousPayload ?? new JsonObject()));
    }

    private async Task<JsonObject> ConnectCreatedScreenAsync(JsonObject payload, CancellationToken cancellationToken)
    {
        // Only success of both verify and existing-screen fetches the view again; any other
        // outcome, or an exception, returns the original payload.
        if (ManifestBuilder.HasPlayableContent(payload) || ManifestBuilder.IsLinkedScreen(payload)) return payload;

        try
        {
            var verify = await api.VerifyScreenAsync(Code, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(JsonHelpers.GetString(verify, "message"))) LastStatus = JsonHelpers.GetString(verify, "message");
            if (!JsonHelpers.GetBool(verify, "success")) return payload;

            var existing = await api.ExistingScreenAsync(Code, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(JsonHelpers.GetString(existing, "message"))) LastStatus = JsonHelpers.GetString(existing, "message");
            return JsonHelpers.GetBool(existing, "success") ? await api.ViewScreenAsync(Code, cancellationToken).ConfigureAwait(false) : payload;
        }
        catch (Exception exc)
        {
            LastStatus = "Unable to connect screen automatically: " + exc.Message;
            return payload;
        }
    }

    private string LocalIpAddress()
    {
        try
        {
            // Connecting a UDP socket sends no data; it only makes the system choose the local
            // address that routes to the server host. Any failure, such as an unparsable server
            // URL, yields an empty string.
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(new Uri(config.ServerUrl).Host, 80);
            return (socket.LocalEndPoint as IPEndPoint)?.Address.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Takes the first adapter that is up and has a non-empty hardware address, or an empty string
    /// when none has one.
    /// </summary>
    private static string MacAddress() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
        .Select(adapter => adapter.GetPhysicalAddress().ToString())
        .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
}
