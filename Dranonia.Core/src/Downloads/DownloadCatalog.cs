/*
 * Parses a download manifest in JSON into a map of checked artifacts, keyed by id without regard
 * to case. The header must show schema 1, status "published" and a platform equal to the expected
 * one before any artifact is read. Each artifact is then checked and added, and duplicates are
 * refused. Any failure throws, so callers get either a full, non-empty map or no map at all.
 * DownloadProgress reports bytes received for one source, with the phase defaulting to
 * "receiving".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Dranonia.Core.Downloads;

public static class DownloadCatalog
{
    public static IReadOnlyDictionary<string, DownloadArtifact> ReadPublished(string json, string expectedPlatform)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedPlatform);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // The platform comparison is ordinal and case-sensitive, so "Windows" does not match
        // "windows". A missing header property throws KeyNotFoundException rather than
        // InvalidDataException.
        if (root.GetProperty("schemaVersion").GetInt32() != 1 || root.GetProperty("status").GetString() != "published" || !string.Equals(root.GetProperty("platform").GetString(), expectedPlatform, StringComparison.Ordinal)) throw new InvalidDataException("资源清单尚未发布，或与当前系统平台不匹配。");
        // Ids are compared case-insensitively, so "Core" and "core" in one manifest count as a
        // duplicate at the TryAdd below.
        var result = new Dictionary<string, DownloadArtifact>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in root.GetProperty("artifacts").EnumerateArray())
        {
            var id = item.GetProperty("id").GetString() ?? string.Empty;
            var version = item.GetProperty("version").GetString() ?? string.Empty;
            var length = item.GetProperty("length").GetInt64();
            var digest = item.GetProperty("sha256").GetString() ?? string.Empty;
            // An empty or relative source string makes the Uri constructor throw
            // UriFormatException before the checks on the next line run.
            var sources = item.GetProperty("sources").EnumerateArray().Select(source => new Uri(source.GetString() ?? string.Empty, UriKind.Absolute)).ToArray();
            // A SHA-256 digest is 32 bytes, so it must be exactly 64 hex characters; IsHexDigit
            // accepts both upper and lower case.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(version) || length <= 0 || digest.Length != 64 || !digest.All(Uri.IsHexDigit) || sources.Length == 0 || sources.Any(source => source.Scheme != Uri.UriSchemeHttps)) throw new InvalidDataException($"资源清单中的组件 {id} 无效。");
            if (!result.TryAdd(id, new DownloadArtifact(id, version, length, digest, sources))) throw new InvalidDataException($"资源清单包含重复组件：{id}。");
        }
        if (result.Count == 0) throw new InvalidDataException("资源清单没有可下载组件。");
        return result;
    }
}
public sealed record DownloadArtifact(string Id, string Version, long Length, string Sha256, IReadOnlyList<Uri> Sources);
public sealed record DownloadProgress(long BytesReceived, long TotalBytes, string Source, string Phase = "receiving");
