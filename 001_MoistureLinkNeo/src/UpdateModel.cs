/*
 * Parses an update manifest JSON into UpdateInfo, trimming and lowercasing hashes, converting file
 * paths to forward slashes, and rejecting manifests with a blank version or url. UpdateProgress
 * carries a phase, percent and text for reporting download progress.
 */
using System.Text.Json;

namespace MoistureLinkNeo;

/// <summary>在线更新数据模型：解析更新清单 JSON
/// （version/url/notes/size/sha256 + files[{path,sha256}]）。纯数据。</summary>
public sealed class UpdateInfo
{
    public string Version = "";
    public string Url = "";
    public string Notes = "";
    public string Sha256 = "";
    public long Size;
    /// <summary>文件级清单（可选）：path→sha256，路径统一为 '/' 分隔、哈希统一小写。</summary>
    public readonly Dictionary<string, string> Files = new();

    public static UpdateInfo Parse(string json)
    {
        // A missing version or url property makes GetProperty throw; the check further down
        // catches values that are present but blank.
        using var root = JsonDocument.Parse(json);
        var r = root.RootElement;
        var u = new UpdateInfo
        {
            Version = r.GetProperty("version").GetString() ?? "",
            Url = r.GetProperty("url").GetString() ?? "",
        };
        if (r.TryGetProperty("notes", out var no)) u.Notes = no.GetString() ?? "";
        if (r.TryGetProperty("sha256", out var sh)) u.Sha256 = (sh.GetString() ?? "").Trim().ToLowerInvariant();
        // Size is kept only for a JSON number that fits Int64; otherwise it stays 0.
        if (r.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var n)) u.Size = n;
        if (r.TryGetProperty("files", out var fa) && fa.ValueKind == JsonValueKind.Array)
            foreach (var f in fa.EnumerateArray())
            {
                // Every file entry needs both properties or GetProperty throws. Entries with null
                // or empty values are skipped, and a repeated path, including backslash variants,
                // keeps the last hash.
                var p = f.GetProperty("path").GetString();
                var h = f.GetProperty("sha256").GetString();
                if (!string.IsNullOrEmpty(p) && !string.IsNullOrEmpty(h))
                    u.Files[p.Replace('\\', '/')] = h.Trim().ToLowerInvariant();
            }
        // version / url 必填，缺失即拒绝
        if (string.IsNullOrWhiteSpace(u.Version) || string.IsNullOrWhiteSpace(u.Url))
            throw new FormatException("manifest 缺少 version / url");
        return u;
    }
}

/// <summary>更新下载进度。</summary>
public sealed class UpdateProgress
{
    public UpdatePhase Phase;
    public int Percent;
    public string Detail = "";
    public string Error = "";
}
