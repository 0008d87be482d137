// Stand-in for the maker's download library (namespace Downloader): the downloaders. Data is written
// to <destination>.part, resumed from its length, checked against the expected SHA-256 when one is
// given, and only then moved to the destination. No BitTorrent client exists here, so
// TorrentDownloader always fails with ErrorCode 1 and the launcher switches to the CDN.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Downloader
{
    public interface IDownloader
    {
        DownloaderInfo Info { get; }
        long GetFileSize();
        Task Start();
        Task ClearCache();
        void Pause(bool manual);
        void Resume(bool manual);
    }

    public abstract class BaseDownloader : IDownloader, IDisposable
    {
        readonly object sync = new object();
        readonly DownloaderInfo info = new DownloaderInfo();
        CancellationTokenSource cts;
        Task run = Task.CompletedTask;
        // Paused by PauseAll (not by the user), so ResumeAll may resume it.
        bool autoPaused;

        protected BaseDownloader(string sourceUri, string destPath, string crc)
        {
            Link = sourceUri;
            Crc = string.IsNullOrEmpty(crc) ? null : crc;
            info.Id = Guid.NewGuid();
            info.Destination = destPath;
            info.Filename = Path.GetFileName(destPath);
            info.ExpectedSHA256 = Crc;
        }

        internal string Link { get; }
        internal string Crc { get; }
        internal string PartPath => info.Destination + ".part";

        public string Type => GetType().Name;

        public DownloaderInfo Info
        {
            get { lock (sync) return info.Clone(); }
        }

        public abstract long GetFileSize();

        protected abstract Stream Open(ref long offset, out long total, CancellationToken token);

        // Completes when the transfer ends (finished, failed, paused or stopped). A finished file is
        // not fetched again.
        public Task Start()
        {
            lock (sync)
            {
                if (info.Status == DownloaderState.Downloading)
                    return run;
                if ((info.Status == DownloaderState.Completed || info.Status == DownloaderState.AlreadyLoaded) && File.Exists(info.Destination) && !File.Exists(PartPath))
                {
                    info.Status = DownloaderState.Completed;
                    return Task.CompletedTask;
                }
                return Launch();
            }
        }

        // manual = the user's pause; PauseAll passes false.
        public void Pause(bool manual)
        {
            lock (sync)
            {
                if (info.Status == DownloaderState.Downloading)
                {
                    cts.Cancel();
                    info.Status = DownloaderState.Paused;
                    info.DownloadSpeed = 0;
                    autoPaused = !manual;
                }
                else if (info.Status == DownloaderState.Paused && manual)
                    autoPaused = false;
            }
        }

        // A user's pause is lifted only by a manual resume.
        public void Resume(bool manual)
        {
            lock (sync)
            {
                if (info.Status == DownloaderState.Paused && (manual || autoPaused))
                    Launch();
            }
        }

        // Ends the transfer and keeps its data; the downloader waits for the next Start.
        public async Task Stop()
        {
            Task current;
            lock (sync)
            {
                if (info.Status == DownloaderState.Downloading || info.Status == DownloaderState.Paused)
                {
                    cts.Cancel();
                    info.Status = DownloaderState.Waiting;
                    info.DownloadSpeed = 0;
                }
                current = run;
            }
            await current;
        }

        // Ends the transfer as Canceled, unregisters it and deletes its partial and finished data.
        public async Task ClearCache()
        {
            Task current;
            lock (sync)
            {
                cts?.Cancel();
                info.Status = DownloaderState.Canceled;
                info.DownloadSpeed = 0;
                current = run;
            }
            await current;
            DownloadManager.Instance.Unregister(this);
            foreach (var path in new[] { PartPath, info.Destination })
                if (File.Exists(path))
                    File.Delete(path);
        }

        // Command 1 asks a torrent client to announce to its tracker; no torrent client exists here.
        public void SendCommand(int command)
        {
        }

        public void Dispose()
        {
            lock (sync)
            {
                cts?.Cancel();
                if (info.Status == DownloaderState.Downloading || info.Status == DownloaderState.Paused)
                    info.Status = DownloaderState.Canceled;
            }
        }

        // A restored downloader is finished when only its destination exists, otherwise it waits.
        internal void Restore(Guid id)
        {
            info.Id = id;
            if (File.Exists(info.Destination) && !File.Exists(PartPath))
                info.Status = DownloaderState.AlreadyLoaded;
            else if (File.Exists(PartPath))
                info.Downloaded = new FileInfo(PartPath).Length;
        }

        Task Launch()
        {
            var previous = run;
            cts = new CancellationTokenSource();
            var token = cts.Token;
            autoPaused = false;
            info.Status = DownloaderState.Downloading;
            info.SubStatus = DownloaderSubState.Idle;
            info.ErrorCode = 0;
            info.CalculatedSHA256 = null;
            run = Task.Run(async () =>
            {
                await previous;
                try
                {
                    await Run(token);
                }
                catch (Exception)
                {
                    Fail(token, 2);
                }
            });
            return run;
        }

        protected void Fail(CancellationToken token, int errorCode)
        {
            lock (sync)
            {
                if (token.IsCancellationRequested)
                    return;
                info.Status = DownloaderState.Error;
                info.SubStatus = DownloaderSubState.Idle;
                info.ErrorCode = errorCode;
                info.DownloadSpeed = 0;
            }
        }

        // ErrorCode 2 = transfer failed, 3 = SHA-256 mismatch.
        protected virtual async Task Run(CancellationToken token)
        {
            var part = PartPath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(info.Destination)));
            long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            long total, received = 0, speed = 0, markBytes = 0, markTime = 0, elapsedBefore;
            lock (sync)
                elapsedBefore = info.TimeElapsed;
            var clock = Stopwatch.StartNew();
            using (var source = Open(ref offset, out total, token))
            using (var output = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[81920];
                int n;
                do
                {
                    var limit = DownloadManager.Instance.Configuration.MaxDownloadSpeed;
                    n = source.Read(buffer, 0, limit > 0 ? (int)Math.Min(buffer.Length, Math.Max(1024, limit / 10)) : buffer.Length);
                    output.Write(buffer, 0, n);
                    received += n;
                    var now = clock.ElapsedMilliseconds;
                    if (now - markTime >= 1000)
                    {
                        speed = (received - markBytes) * 1000 / (now - markTime);
                        markBytes = received;
                        markTime = now;
                    }
                    lock (sync)
                    {
                        if (token.IsCancellationRequested)
                            return;
                        info.Downloaded = offset + received;
                        info.DownloadSpeed = speed;
                        info.OverallProgress = total > 0 ? info.Downloaded * 100d / total : 0;
                        info.RemainingTime = speed > 0 && total > 0 ? (total - info.Downloaded) / speed : 0;
                        info.TimeElapsed = elapsedBefore + now / 1000;
                    }
                    var wait = limit > 0 ? received * 1000 / limit - clock.ElapsedMilliseconds : 0;
                    if (wait > 0 && token.WaitHandle.WaitOne((int)wait))
                        return;
                }
                while (n > 0);
            }
            if (total >= 0 && offset + received < total)
                throw new IOException("The transfer ended early");

            if (Crc != null)
            {
                lock (sync)
                    info.SubStatus = DownloaderSubState.Hashing;
                string hash;
                using (var sha = SHA256.Create())
                    hash = await HashManager.CalcFileHashAsync(sha, part);
                lock (sync)
                {
                    info.SubStatus = DownloaderSubState.Idle;
                    info.CalculatedSHA256 = hash;
                }
                if (!string.Equals(hash, Crc, StringComparison.OrdinalIgnoreCase))
                {
                    Fail(token, 3);
                    return;
                }
            }
            lock (sync)
            {
                if (token.IsCancellationRequested)
                    return;
                if (File.Exists(info.Destination))
                    File.Delete(info.Destination);
                File.Move(part, info.Destination);
                info.Status = DownloaderState.Completed;
                info.OverallProgress = 100;
                info.DownloadSpeed = 0;
                info.RemainingTime = 0;
            }
        }
    }

    public class CdnDownloader : BaseDownloader
    {
        public CdnDownloader(string sourceUri, string destPath, string crc) : base(sourceUri, destPath, crc)
        {
        }

        // Asks for the first byte only: the size comes from Content-Range, or from Content-Length
        // when the server ignores ranges.
        public override long GetFileSize()
        {
            try
            {
                var request = CreateRequest();
                request.AddRange(0, 0);
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    var range = response.Headers["Content-Range"];
                    request.Abort();
                    return range != null ? long.Parse(range.Substring(range.LastIndexOf('/') + 1)) : Math.Max(0, response.ContentLength);
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // A 416 answer to a resumed request means the partial file already holds everything.
        protected override Stream Open(ref long offset, out long total, CancellationToken token)
        {
            var request = CreateRequest();
            if (offset > 0)
                request.AddRange(offset);
            token.Register(request.Abort);
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (offset > 0 && (e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                e.Response.Close();
                total = offset;
                return Stream.Null;
            }
            if (DownloadManager.Instance.Configuration.LogHttpResponses)
                Trace.TraceInformation($"{Link}: {(int)response.StatusCode} {response.ContentLength}");
            if (response.StatusCode != HttpStatusCode.PartialContent)
                offset = 0;
            total = response.ContentLength < 0 ? -1 : offset + response.ContentLength;
            return response.GetResponseStream();
        }

        HttpWebRequest CreateRequest()
        {
            var request = (HttpWebRequest)WebRequest.Create(Link);
            var agent = DownloadManager.Instance.Configuration.UserAgent;
            if (agent != null)
                request.UserAgent = agent;
            return request;
        }
    }

    public class LocalDownloader : BaseDownloader
    {
        public LocalDownloader(string sourceUri, string destPath, string crc) : base(sourceUri, destPath, crc)
        {
        }

        string SourcePath => Link.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(Link).LocalPath : Link;

        public override long GetFileSize()
        {
            return File.Exists(SourcePath) ? new FileInfo(SourcePath).Length : 0;
        }

        protected override Stream Open(ref long offset, out long total, CancellationToken token)
        {
            var source = File.OpenRead(SourcePath);
            total = source.Length;
            if (offset > total)
                offset = 0;
            source.Position = offset;
            return source;
        }
    }

    public class TorrentDownloader : BaseDownloader
    {
        public TorrentDownloader(string sourceUri, string destPath, string crc) : base(sourceUri, destPath, crc)
        {
        }

        // The content size is the sum of the "length" entries of the .torrent file the link names.
        public override long GetFileSize()
        {
            try
            {
                using (var client = new WebClient())
                {
                    var text = Encoding.GetEncoding(28591).GetString(client.DownloadData(Link));
                    return Regex.Matches(text, @"6:lengthi(\d+)e").Cast<Match>().Sum(m => long.Parse(m.Groups[1].Value));
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        protected override Stream Open(ref long offset, out long total, CancellationToken token)
        {
            throw new NotSupportedException();
        }

        // No torrent client can be had here: ErrorCode 1 makes the launcher switch to the CDN.
        protected override Task Run(CancellationToken token)
        {
            Fail(token, 1);
            return Task.CompletedTask;
        }
    }
}
