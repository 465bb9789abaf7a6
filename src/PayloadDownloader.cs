/*
 * Downloads a release asset over HTTPS into a directory and gives it its final name only after its
 * length and SHA-256 match the asset. DownloadAsync first tries to reuse a verified final file or
 * a complete `.partial` file. Otherwise it requests the missing byte range and streams it into the
 * partial file, reporting progress and guarding against stalled reads. It then verifies the result
 * and renames it. VerifyAsync and CheckSpace are static helpers, and disposing the downloader also
 * disposes its HttpClient, even one passed in by the caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Jarvis.Launcher;

internal sealed class PayloadDownloader : IDisposable
{
    private readonly HttpClient _http;
    public PayloadDownloader(HttpClient? http = null)
    {
        // The client timeout is infinite because time limits come from the linked tokens in
        // DownloadAsync: one for the request headers and one for each read.
        _http = http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Jarvis-Launcher/1.0");
    }
    public async Task<string> DownloadAsync(ReleaseAsset asset, string directory,
        IProgress<TransferProgress> progress, CancellationToken token)
    {
        if (!ReleaseCatalog.ValidAssetUrl(asset.Url))
            throw new IOException("Недопустимый источник файла.");
        Directory.CreateDirectory(directory);
        string finalPath = Path.Combine(directory, asset.Name);
        string partial = finalPath + ".partial";

        if (File.Exists(finalPath) && await VerifyAsync(finalPath, asset.Hash, asset.Size, token))
        {
            progress.Report(new TransferProgress { Bytes = asset.Size, Total = asset.Size });
            return finalPath;
        }
        // A final file that failed verification is removed so the download starts from the partial
        // file or from scratch.
        if (File.Exists(finalPath)) File.Delete(finalPath);
        // The resume point is the partial file's length, and a partial longer than the asset
        // cannot belong to it.
        long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (offset > asset.Size)
        {
            File.Delete(partial);
            offset = 0;
        }
        // A partial file of full length is hashed locally, so no request is made if it is already
        // correct.
        if (offset == asset.Size)
        {
            if (await VerifyAsync(partial, asset.Hash, asset.Size, token))
            {
                File.Move(partial, finalPath);
                return finalPath;
            }
            File.Delete(partial);
            offset = 0;
        }
        // The margin is 128 MiB above the bytes still to fetch; for a 1000-byte asset with 400
        // bytes saved, the check needs 600 bytes plus 128 MiB.
        CheckSpace(directory, asset.Size - offset + 128L * 1024 * 1024);

        using var attemptLimit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // This 60-second limit covers only sending the request and reading the headers, because
        // its token is passed only to SendAsync.
        attemptLimit.CancelAfter(TimeSpan.FromSeconds(60));
        using var request = new HttpRequestMessage(HttpMethod.Get, asset.Url);
        if (offset > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attemptLimit.Token);
        response.EnsureSuccessStatusCode();
        // The final request URI is checked after any redirects, so a hop to plain HTTP aborts
        // before any body is read.
        if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
            throw new IOException("Скачивание перенаправлено на незащищённый адрес.");
        bool partialContent = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        // A resumed 400/1000 request must get a Content-Range starting at 400 with total length
        // 1000, otherwise the appended bytes would be misplaced.
        if (partialContent && (response.Content.Headers.ContentRange?.From != offset
            || response.Content.Headers.ContentRange?.Length != asset.Size))
            throw new IOException("Сервер вернул неверный диапазон файла.");
        // A 200 reply ignores the Range header and sends the whole file, so writing restarts at
        // zero and the partial file is truncated.
        if (!partialContent) offset = 0;
        // For the 400/1000 case a Content-Length of 600 is expected, and a missing header skips
        // this check.
        if (response.Content.Headers.ContentLength is { } length && length != asset.Size - offset)
            throw new IOException("Размер ответа не совпадает с выпуском.");

        using var stream = await response.Content.ReadAsStreamAsync();
        // A stalled read is unblocked by closing the stream when the watchdog fires.
        using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(token);
        using var stallKill = watchdog.Token.Register(stream.Dispose);
        // A fresh (non-resumed) download starts at 0 and must truncate any
        // partial left behind by a file/size mismatch above; resumption uses
        // Append.
        using (var output = new FileStream(
            partial, offset > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 131072, true))
        {
            var buffer = new byte[131072];
            long done = offset, receivedBytes = 0, lastReportMs = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // Restarted before every read.
                watchdog.CancelAfter(TimeSpan.FromSeconds(90));
                int read;
                try { read = await stream.ReadAsync(buffer, 0, buffer.Length, watchdog.Token); }
                catch when (watchdog.IsCancellationRequested && !token.IsCancellationRequested)
                { throw new IOException("Загрузка остановилась: сервер не передаёт данные. Повтори, чтобы продолжить."); }
                if (read == 0) break;
                // This stops an over-long body before it is written past the expected size.
                if (done + read > asset.Size) throw new IOException("Сервер прислал файл большего размера.");
                await output.WriteAsync(buffer, 0, read, token);
                done += read;
                receivedBytes += read;
                // Report at most every 150 ms, and always once the file is complete.
                if (clock.ElapsedMilliseconds - lastReportMs >= 150 || done == asset.Size)
                {
                    progress.Report(new TransferProgress
                    {
                        Bytes = done,
                        Total = asset.Size,
                        BytesPerSecond = receivedBytes / Math.Max(0.01, clock.Elapsed.TotalSeconds)
                    });
                    lastReportMs = clock.ElapsedMilliseconds;
                }
            }
            // The stream ended before the expected size, and the partial file is kept so the next
            // call resumes from its length.
            if (done != asset.Size) throw new IOException("Соединение прервано. Повтори загрузку, чтобы продолжить с сохранённого места.");
            await output.FlushAsync(token);
        }
        token.ThrowIfCancellationRequested();
        // The whole file is hashed, including bytes from earlier sessions, so a corrupt resumed
        // prefix is also caught and discarded.
        if (!await VerifyAsync(partial, asset.Hash, asset.Size, token))
        {
            File.Delete(partial);
            throw new IOException("Проверка SHA-256 не пройдена. Повтори загрузку.");
        }
        File.Move(partial, finalPath);
        return finalPath;
    }
    internal static async Task<bool> VerifyAsync(string path, string expectedHash, long? expectedSize, CancellationToken token)
    {
        // Comparing the length first rejects a file without hashing it, and a null size skips that
        // check.
        if (expectedSize is { } size && new FileInfo(path).Length != size) return false;
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
        using var hash = SHA256.Create();
        var buffer = new byte[131072];
        while (true)
        {
            token.ThrowIfCancellationRequested();
            int n = await input.ReadAsync(buffer, 0, buffer.Length, token);
            if (n == 0) break;
            hash.TransformBlock(buffer, 0, n, null, 0);
        }
        hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // BitConverter gives uppercase hex with dashes, so the dashes are stripped and the
        // comparison ignores case.
        return string.Equals(BitConverter.ToString(hash.Hash!).Replace("-", ""), expectedHash, StringComparison.OrdinalIgnoreCase);
    }
    internal static void CheckSpace(string directory, long needed)
    {
        // Free space is read from the drive at the root of the directory's full path, so a
        // relative directory resolves against the current directory.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!);
        if (drive.AvailableFreeSpace < needed)
            throw new IOException("На диске недостаточно свободного места для загрузки и распаковки.");
    }
    public void Dispose() => _http.Dispose();
}
