/*
 * Turns a screen payload into a playback manifest. BuildAsync deep-clones the payload, writes
 * local_path on every item object in the top-level allFiles and in the allFiles of sections "1"
 * and "2", and caches the music file as local_music_path. IterItems walks the same lists in the
 * same order without downloading anything. HasPlayableContent and IsLinkedScreen examine a raw
 * payload.
 */
using System.Linq;
using System.Text.Json.Nodes;
using LorraVex.Player.Core;

namespace LorraVex.Player.Core.Services;

public static class ManifestBuilder
{
    public static async Task<JsonObject> BuildAsync(JsonObject screenPayload, AssetCache assetCache, CancellationToken cancellationToken)
    {
        // Cloning leaves the caller's payload unchanged while local paths are added.
        var manifest = screenPayload.DeepClone() as JsonObject ?? new JsonObject();
        await AttachLocalPathsAsync(manifest["allFiles"] as JsonArray, assetCache, cancellationToken).ConfigureAwait(false);

        if (manifest["sections"] is JsonObject sections)
        {
            // Only sections keyed "1" and "2" are processed; any other keys are ignored.
            foreach (var key in new[] { "1", "2" })
            {
                if (sections[key] is JsonObject section)
                {
                    await AttachLocalPathsAsync(section["allFiles"] as JsonArray, assetCache, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        var music = manifest.GetString("music");
        if (!string.IsNullOrWhiteSpace(music))
        {
            // A failed music download propagates and aborts the whole build.
            manifest["local_music_path"] = await assetCache.EnsureAsync(music, cancellationToken).ConfigureAwait(false);
        }

        return manifest;
    }

    public static IEnumerable<JsonObject> IterItems(JsonObject? screenPayload)
    {
        // Entries in allFiles that aren't objects are skipped.
        if (screenPayload?["allFiles"] is JsonArray allFiles)
        {
            foreach (var item in allFiles.OfType<JsonObject>())
            {
                yield return item;
            }
        }

        if (screenPayload?["sections"] is not JsonObject sections)
        {
            yield break;
        }

        foreach (var key in new[] { "1", "2" })
        {
            if (sections[key] is not JsonObject section)
            {
                continue;
            }

            if (section["allFiles"] is not JsonArray files)
            {
                continue;
            }

            foreach (var item in files.OfType<JsonObject>())
            {
                yield return item;
            }
        }
    }

    public static bool HasPlayableContent(JsonObject? screenPayload)
        => IterItems(screenPayload).Any();

    public static bool IsLinkedScreen(JsonObject? screenPayload)
    {
        if (screenPayload is null)
        {
            return false;
        }

        // An explicit non-null showQrCode decides the result: true or "true" means not linked. A
        // value that GetBool can't read gives false, which makes the screen count as linked.
        if (screenPayload.TryGetPropertyValue("showQrCode", out var qrValue) && qrValue is not null)
        {
            return !screenPayload.GetBool("showQrCode");
        }

        // Without a showQrCode flag, a non-empty sections object marks the screen as linked.
        return screenPayload["sections"] is JsonObject sections && sections.Count > 0;
    }

    private static async Task AttachLocalPathsAsync(JsonArray? items, AssetCache assetCache, CancellationToken cancellationToken)
    {
        if (items is null)
        {
            return;
        }

        // Downloads run one at a time in order; if one throws, the items before it keep the
        // local_path already set on the clone.
        foreach (var item in items.OfType<JsonObject>())
        {
            var url = AssetCache.AssetUrl(item);
            // Items without an asset URL get an empty string, so every object item ends up with a
            // local_path key.
            item["local_path"] = string.IsNullOrWhiteSpace(url)
                ? ""
                : await assetCache.EnsureAsync(url, cancellationToken).ConfigureAwait(false);
        }
    }
}
