// Stand-in for GitHub's release service of RalbeBex/Jarvis-Assistant, which can't be reached
// here: an HttpMessageHandler that lists the releases registered in it as the release API does and
// serves their assets' bytes at the release download URLs, with byte ranges.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Jarvis.Launcher.Stubs;

internal sealed class GitHubReleases : HttpMessageHandler
{
    private const string ListUrl = "https://api.github.com/repos/RalbeBex/Jarvis-Assistant/releases?per_page=100";
    private const string DownloadUrl = "https://github.com/RalbeBex/Jarvis-Assistant/releases/download/";
    private readonly List<Dictionary<string, object>> _releases = new();
    private readonly Dictionary<string, byte[]> _files = new();

    /// <summary>
    /// While set, every request is answered with 403, as the service does past its rate limit.
    /// </summary>
    public bool RateLimited { get; set; }

    /// <summary>
    /// Each download request, as its URL and its Range header (empty without one).
    /// </summary>
    public List<string> Downloads { get; } = new();

    public void Add(string tag, bool prerelease, params (string Name, byte[] Bytes)[] assets)
    {
        using var sha = SHA256.Create();
        _releases.Add(new Dictionary<string, object>
        {
            ["tag_name"] = tag, ["draft"] = false, ["prerelease"] = prerelease, ["body"] = "Выпуск " + tag,
            ["assets"] = assets.Select(asset =>
            {
                var url = DownloadUrl + tag + "/" + asset.Name;
                _files[url] = asset.Bytes;
                return new Dictionary<string, object>
                {
                    ["name"] = asset.Name, ["state"] = "uploaded", ["size"] = asset.Bytes.LongLength,
                    ["browser_download_url"] = url,
                    ["digest"] = "sha256:" + string.Concat(sha.ComputeHash(asset.Bytes).Select(b => b.ToString("x2")))
                };
            }).ToList()
        });
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var url = request.RequestUri!.AbsoluteUri;
        var response = new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request };
        if (RateLimited)
        {
            response.StatusCode = HttpStatusCode.Forbidden;
        }
        else if (request.Method == HttpMethod.Get && url == ListUrl)
        {
            response.StatusCode = HttpStatusCode.OK;
            response.Content = new StringContent(new JavaScriptSerializer().Serialize(_releases));
        }
        else if (request.Method == HttpMethod.Get && _files.TryGetValue(url, out var bytes))
        {
            var range = request.Headers.Range;
            Downloads.Add(url + " " + range);
            var from = range?.Ranges.First().From ?? 0;
            if (from >= bytes.Length)
            {
                response.StatusCode = HttpStatusCode.RequestedRangeNotSatisfiable;
                return Task.FromResult(response);
            }
            response.StatusCode = range is null ? HttpStatusCode.OK : HttpStatusCode.PartialContent;
            response.Content = new ByteArrayContent(bytes, (int)from, bytes.Length - (int)from);
            if (range is not null)
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, bytes.Length - 1, bytes.Length);
        }
        return Task.FromResult(response);
    }
}
