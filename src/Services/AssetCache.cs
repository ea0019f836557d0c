/*
 * Keeps local copies of remote assets in one directory and names each file by the SHA-256 of its
 * URL plus the extension of the URL path, so a URL always maps to the same file. AssetUrl chooses
 * which field of an item names the asset. EnsureAsync returns a local path: it reuses a non-empty
 * cached file, or it downloads to a .tmp file and moves that into place once it has content.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using LorraVex.Player.Core;

namespace LorraVex.Player.Core.Services;

public sealed class AssetCache
{
    private readonly HttpClient _http = new();

    public AssetCache(string assetsDir)
    {
        AssetsDir = assetsDir;
        Directory.CreateDirectory(AssetsDir);
        _http.Timeout = TimeSpan.FromSeconds(30);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("LorraVexWindows/0.1");
        _http.DefaultRequestHeaders.Accept.ParseAdd("*/*");
    }

    public string AssetsDir { get; }

    public static string AssetUrl(JsonObject item)
    {
        // Items of type "url" return an empty string so that no download happens for them.
        if (string.Equals(item.GetString("type"), "url", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        // The fields are tried in order: full_path, then background, then url.
        var fullPath = item.GetString("full_path");
        if (!string.IsNullOrWhiteSpace(fullPath))
        {
            return fullPath;
        }

        var background = item.GetString("background");
        if (!string.IsNullOrWhiteSpace(background))
        {
            return background;
        }

        return item.GetString("url");
    }

    public async Task<string> EnsureAsync(string url, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return "";
        }

        // A path to an existing local file is returned as an absolute path without being copied
        // into the cache.
        if (File.Exists(url))
        {
            return Path.GetFullPath(url);
        }

        var target = LocalPathForUrl(url);
        // A zero-length cached file is treated as missing and downloaded again.
        if (File.Exists(target) && new FileInfo(target).Length > 0)
        {
            return target;
        }

        // Writing to .tmp first means an interrupted download never leaves a partial file under
        // the final name.
        var tempTarget = target + ".tmp";
        try
        {
            await using var input = await _http.GetStreamAsync(url, cancellationToken).ConfigureAwait(false);
            await using var output = File.Create(tempTarget);
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // On any failure, including cancellation, the partial temp file is removed and the
            // exception is rethrown.
            if (File.Exists(tempTarget))
            {
                File.Delete(tempTarget);
            }

            throw;
        }

        // The length is checked after the streams are disposed, so every written byte counts.
        if (!File.Exists(tempTarget) || new FileInfo(tempTarget).Length <= 0)
        {
            if (File.Exists(tempTarget))
            {
                File.Delete(tempTarget);
            }

            throw new InvalidOperationException($"Downloaded empty asset from {url}");
        }

        // File.Move with no overwrite flag throws if the target exists, so the old file is deleted
        // first.
        if (File.Exists(target))
        {
            File.Delete(target);
        }

        File.Move(tempTarget, target);
        return target;
    }

    private string LocalPathForUrl(string url)
    {
        string extension;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // The query string is excluded, so ".../clip.mp4?v=2" yields ".mp4"; the hash still
            // covers the full URL, so different queries map to different files.
            extension = Path.GetExtension(uri.AbsolutePath);
        }
        else
        {
            extension = Path.GetExtension(url);
        }

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
        return Path.Combine(AssetsDir, hash + extension);
    }
}
