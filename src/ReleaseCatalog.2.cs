/*
 * Downloads the GitHub release list for one repository and turns it into newest-first release
 * entries whose assets passed validation. ReadAsync links the caller's token to a 30-second
 * timeout and reports 403 or 429 as a retry-later IOException. It reads at most 4 MiB through
 * ReadLimitedAsync and hands the text to Parse. The instance owns the HttpClient and disposes it,
 * even when one was passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace Jarvis.Launcher { internal sealed class ReleaseCatalog : IDisposable {
 internal const string Repository="RalbeBex/Jarvis-Assistant";
 readonly HttpClient _http;
 /// <summary>
 /// The user agent and GitHub JSON accept headers are appended to the default headers of a supplied
 /// client too.
 /// </summary>
 internal ReleaseCatalog(HttpClient http=null){_http=http??new HttpClient{Timeout=TimeSpan.FromSeconds(30)};_http.DefaultRequestHeaders.UserAgent.ParseAdd("Jarvis-Launcher/1.0");_http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");}
 public async Task<List<ReleaseInfo>> ReadAsync(bool previews,System.Threading.CancellationToken token){using var timeout=System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(30));token=timeout.Token;using var response=await _http.GetAsync("https://api.github.com/repos/"+Repository+"/releases?per_page=100",HttpCompletionOption.ResponseHeadersRead,token);if(response.StatusCode==HttpStatusCode.Forbidden||response.StatusCode==(HttpStatusCode)429)throw new IOException("Сервис обновлений временно ограничил запросы. Повтори проверку позже.");response.EnsureSuccessStatusCode();return Parse(await ReadLimitedAsync(response,4*1024*1024,token),previews);}
 internal static List<ReleaseInfo> Parse(string json,bool previews){var serializer=new JavaScriptSerializer{MaxJsonLength=4*1024*1024,RecursionLimit=80};var releases=serializer.Deserialize<List<ReleaseDto>>(json)??new List<ReleaseDto>();var result=new List<ReleaseInfo>();
 // Drafts are skipped, and so are previews unless requested. A tag such as "v1.2.3" matches the
 // pattern and trims to Version 1.2.3, while "1.2" fails the pattern. Assets must be uploaded,
 // sized up to 6 GiB, safely named and hosted under the repository. A digest such as "sha256:ABC…"
 // becomes a lowercase hash, and any other digest becomes empty and is rejected. A release is kept
 // only when it yields a full package or an update asset.
 foreach(var release in releases){if(release.draft||(!previews&&release.prerelease)||!Regex.IsMatch(release.tag_name??"",@"^v?\d+\.\d+\.\d+$")||!Version.TryParse((release.tag_name??"").TrimStart('v'),out var version))continue;var item=new ReleaseInfo{Version=version,Preview=release.prerelease,Notes=release.body??""};foreach(var asset in release.assets??new List<AssetDto>()){if(asset.state!="uploaded"||asset.size<=0||asset.size>6L*1024*1024*1024||asset.name==null||!Regex.IsMatch(asset.name,@"^[A-Za-z0-9][A-Za-z0-9._-]{0,160}$")||!ValidAssetUrl(asset.browser_download_url))continue;var hash=asset.digest!=null&&asset.digest.StartsWith("sha256:",StringComparison.OrdinalIgnoreCase)?asset.digest.Substring(7).ToLowerInvariant():"";if(!Regex.IsMatch(hash,@"^[0-9a-f]{64}$"))continue;item.Assets.Add(new ReleaseAsset{Name=asset.name,Url=asset.browser_download_url,Size=asset.size,Hash=hash});}if(item.HasFullPackage||item.Update!=null)result.Add(item);}
 return result.OrderByDescending(r=>r.Version).ToList();}
 /// <summary>
 /// Requires plain HTTPS to github.com on the default port, with no user info and a path under this
 /// repository's download folder.
 /// </summary>
 internal static bool ValidAssetUrl(string value)=>Uri.TryCreate(value,UriKind.Absolute,out var url)&&url.Scheme=="https"&&url.Host=="github.com"&&url.IsDefaultPort&&url.UserInfo.Length==0&&url.AbsolutePath.StartsWith("/RalbeBex/Jarvis-Assistant/releases/download/",StringComparison.Ordinal);
 internal static async Task<string> ReadLimitedAsync(HttpResponseMessage response,int limit,System.Threading.CancellationToken token){
 // A missing Content-Length compares as false, so the running total in the loop below still
 // enforces the limit.
 if(response.Content.Headers.ContentLength>limit)throw new IOException("Слишком большой ответ сервиса обновлений.");
 using(var stream=await response.Content.ReadAsStreamAsync()){
 // Disposing the stream on cancellation ends a read that has stalled and ignores the token.
 using(token.Register(stream.Dispose))
 using(var memory=new MemoryStream()){var buffer=new byte[16384];while(true){token.ThrowIfCancellationRequested();int read=await stream.ReadAsync(buffer,0,buffer.Length,token);if(read==0)break;if(memory.Length+read>limit)throw new IOException("Слишком большой ответ сервиса обновлений.");memory.Write(buffer,0,read);}return Encoding.UTF8.GetString(memory.ToArray());}}}
 /// <summary>
 /// Property names mirror the GitHub JSON field names so the serializer can bind them.
 /// </summary>
 public sealed class ReleaseDto{public bool draft{get;set;} public bool prerelease{get;set;} public string tag_name{get;set;} public string body{get;set;} public List<AssetDto> assets{get;set;}}
 public sealed class AssetDto{public string name{get;set;} public string state{get;set;} public string browser_download_url{get;set;} public string digest{get;set;} public long size{get;set;}}
 public void Dispose()=>_http.Dispose();}}
