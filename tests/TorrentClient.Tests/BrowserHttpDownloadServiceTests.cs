/*
 * Tests for BrowserHttpDownloadService run against a local TestHttpServer whose routes are swapped
 * in per test, so each case controls exactly how the server answers. Every request is logged with
 * its path, Range, Cookie, Referer and User-Agent before it is routed; the assertions then check
 * both what landed on disk and which requests the service sent. Each test instance gets its own
 * server, temporary folder and service, and Dispose tears them down. The cases cover parallel
 * ranged downloads, pause and resume, resuming a partial file, reconnecting after a cut range,
 * companion audio, file naming, HTTP errors with fallback, AES-128 HLS and MPEG-TS detection.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using TorrentClient.Services;
using Xunit;

namespace TorrentClient.Tests;

public sealed class BrowserHttpDownloadServiceTests : IDisposable
{
    /// <summary>
    /// Upper limit on waiting for a run, so a hung download fails the test instead of blocking it.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Keyed by the request's AbsolutePath, so a query string plays no part in finding the handler.
    /// </summary>
    private readonly ConcurrentDictionary<string, Action<HttpListenerContext>> _routes = new();
    /// <summary>
    /// Filled for every request, including those that end in 404.
    /// </summary>
    private readonly ConcurrentQueue<(string Path, string? Range, string? Cookie, string? Referer, string? UserAgent)> _requests = new();
    /// <summary>
    /// One folder per test instance; Dispose deletes it recursively.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("http-tests-");
    private readonly BrowserHttpDownloadService _service = new();
    private readonly TestHttpServer _server;

    public BrowserHttpDownloadServiceTests()
    {
        // Logs the request, then dispatches it; a path with no route gets 404, which the fallback
        // test relies on for "missing".
        _server = new TestHttpServer(context =>
        {
            var request = context.Request;
            _requests.Enqueue((request.Url!.PathAndQuery, request.Headers["Range"], request.Headers["Cookie"], request.Headers["Referer"], request.UserAgent));
            if (_routes.TryGetValue(request.Url.AbsolutePath, out var route)) route(context);
            else context.Response.StatusCode = 404;
        });
    }

    public void Dispose()
    {
        _server.Dispose();
        _folder.Delete(true);
    }

    /// <summary>
    /// Builds a handler for a fixed body. When ranges are honoured and a Range header is present,
    /// it parses "bytes=from-to" or "bytes=from-". For example, a 10-byte body with bytes=4- gives
    /// from 4, to 9, status 206, Content-Range "bytes 4-9/10" and 6 bytes sent. It answers 416 when
    /// from exceeds to; otherwise it sends the whole body with status 200.
    /// </summary>
    private static Action<HttpListenerContext> Serve(byte[] body, bool ranges = true, string? disposition = null, string? contentType = null) => context =>
    {
        var response = context.Response;
        long from = 0, to = body.Length - 1;
        var range = context.Request.Headers["Range"];
        if (disposition != null) response.AddHeader("Content-Disposition", disposition);
        if (contentType != null) response.ContentType = contentType;
        if (ranges && range != null)
        {
            var bounds = range["bytes=".Length..].Split('-');
            from = long.Parse(bounds[0]);
            // An open-ended range keeps the end at the last byte; a stated end is clamped to it.
            if (bounds[1].Length > 0) to = Math.Min(to, long.Parse(bounds[1]));
            if (from > to)
            {
                response.StatusCode = 416;
                return;
            }
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {from}-{to}/{body.Length}");
        }
        response.ContentLength64 = to - from + 1;
        response.OutputStream.Write(body, (int)from, (int)(to - from + 1));
    };

    private static byte[] RandomBytes(int length) => RandomNumberGenerator.GetBytes(length);

    /// <summary>
    /// Collects every progress report as (received, total) in arrival order, waiting no longer than
    /// Bound.
    /// </summary>
    private static async Task<List<(long Received, long? Total)>> RunAsync(BrowserHttpDownloadSession session)
    {
        var reports = new ConcurrentQueue<(long Received, long? Total)>();
        await session.RunAsync((received, total, _) => reports.Enqueue((received, total))).WaitAsync(Bound);
        return reports.ToList();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Download_WritesServedBytes_InParallelRangesWhenServerHonoursThem(bool ranges)
    {
        var body = RandomBytes(3 * 1024 * 1024 + 7);
        _routes["/files/data.bin"] = Serve(body, ranges);

        BrowserHttpDownloadSession session;
        using (var probeCts = new CancellationTokenSource())
        {
            session = await _service.BeginAsync(_server.Url + "files/data.bin", _folder.FullName, "http://127.0.0.1/page", probeCts.Token, cookies: "a=1; b=2", userAgent: "TestAgent");
            // The probe's token ends with BeginAsync; the transfer must not depend on it.
            probeCts.Cancel();
        }
        var reports = await RunAsync(session);

        Assert.Equal(Path.Combine(_folder.FullName, "data.bin"), session.DestinationPath);
        Assert.Equal(body.Length, session.TotalBytes);
        Assert.Equal((body.Length, body.Length), reports[^1]);
        Assert.Equal(body, File.ReadAllBytes(session.DestinationPath));
        // A range that does not end in '-' is a closed part. At least four of them means parallel
        // parts were fetched; a server that ignores ranges must see fewer.
        Assert.Equal(ranges, _requests.Count(r => r.Range != null && !r.Range.EndsWith('-')) >= 4);
        // The probe and every part carry the cookies, referer and user agent given to BeginAsync.
        Assert.All(_requests, r => Assert.Equal(("a=1; b=2", "http://127.0.0.1/page", "TestAgent"), (r.Cookie, r.Referer, r.UserAgent)));
    }

    [Fact]
    public async Task Pause_HoldsParallelRanges_AndResumeFinishesTheSameRun()
    {
        var body = RandomBytes(2 * 1024 * 1024 + 3);
        var serve = Serve(body);
        var rangesAsked = 0;
        // Continuations run asynchronously, so completing this on the server's thread does not run
        // the test's code there.
        var allRangesAsked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _routes["/files/held.bin"] = context =>
        {
            var range = context.Request.Headers["Range"];
            // Counts closed-range requests; the fourth one signals that every part has been asked
            // for.
            if (range != null && !range.EndsWith('-') && Interlocked.Increment(ref rangesAsked) == 4) allRangesAsked.TrySetResult();
            serve(context);
        };
        var session = await _service.BeginAsync(_server.Url + "files/held.bin", _folder.FullName, null, CancellationToken.None);

        // Paused before any range is read: every part has its response but must not read it.
        session.Pause();
        var reports = new ConcurrentQueue<long>();
        var run = session.RunAsync((received, _, _) => reports.Enqueue(received));
        await allRangesAsked.Task.WaitAsync(Bound);
        // A run that ignored the pause would finish here, as all four ranges are being served.
        await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(2)));
        Assert.False(run.IsCompleted);
        // No progress may be reported while paused, although the responses are already being
        // served.
        Assert.Empty(reports);

        session.Resume();
        await run.WaitAsync(Bound);
        // Max rather than the last entry, so the order of reports from parallel parts does not
        // matter.
        Assert.Equal(body.Length, reports.Max());
        Assert.Equal(body, File.ReadAllBytes(session.DestinationPath));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Resume_AppendsFromExistingLength_OrRestartsWhenRangeIgnored(bool ranges)
    {
        var body = RandomBytes(3 * 1024 * 1024);
        _routes["/big.bin"] = Serve(body, ranges);
        var path = Path.Combine(_folder.FullName, "big.bin");
        // The first 1,000,000 bytes already sit at the resume path.
        File.WriteAllBytes(path, body[..1_000_000]);

        var session = await _service.BeginAsync(_server.Url + "big.bin", _folder.FullName, preferredFileName: "big.bin", resumeExistingPath: path);
        var reports = await RunAsync(session);

        Assert.Equal(path, session.DestinationPath);
        Assert.Equal(body.Length, session.TotalBytes);
        // Exactly one request, with an open range starting at the file's length: resuming skips
        // both the probe and the parallel parts. When the server answers 200 with the whole body
        // instead, the final file must still equal the body.
        Assert.Equal("bytes=1000000-", Assert.Single(_requests).Range);
        Assert.Equal((body.Length, body.Length), reports[^1]);
        Assert.Equal(body, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task Resume_ReconnectsFromReceivedBytes_WhenRangeEndsEarly()
    {
        var body = RandomBytes(3 * 1024 * 1024);
        var serve = Serve(body);
        var served = 0;
        _routes["/cut.bin"] = context =>
        {
            // Only the first request is cut short; every later one is served normally.
            if (Interlocked.Increment(ref served) > 1)
            {
                serve(context);
                return;
            }
            // The first range ends cleanly after 1 MB, although its Content-Range promises the rest.
            var response = context.Response;
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes 1000-{body.Length - 1}/{body.Length}");
            response.SendChunked = true;
            // After this, the file holds 1000 + 1,000,000 = 1,001,000 bytes, which is where the
            // reconnect must resume.
            response.OutputStream.Write(body, 1000, 1_000_000);
        };
        var path = Path.Combine(_folder.FullName, "cut.bin");
        File.WriteAllBytes(path, body[..1000]);

        var session = await _service.BeginAsync(_server.Url + "cut.bin", _folder.FullName, preferredFileName: "cut.bin", resumeExistingPath: path);
        var reports = await RunAsync(session);

        Assert.Equal(new[] { "bytes=1000-", "bytes=1001000-" }, _requests.Select(r => r.Range));
        Assert.Equal((body.Length, body.Length), reports[^1]);
        Assert.Equal(body, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task CompanionAudio_CutShortOfItsLength_IsNotMergedOverTheVideo()
    {
        // A converter that "merges" into its last argument, so a merge would replace the video.
        var converter = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        // The script takes its last argument as the output and fills it with 4096 zero bytes, so
        // any merge would be visible in the destination's content.
        File.WriteAllText(converter, "#!/bin/sh\nfor a; do out=$a; done\nhead -c 4096 /dev/zero > \"$out\"\n");
        File.SetUnixFileMode(converter, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var video = RandomBytes(2 * 1024 * 1024);
            var audio = RandomBytes(200_000);
            _routes["/video.mp4"] = Serve(video);
            _routes["/audio.m4a"] = context =>
            {
                // Half the announced audio, then a stall longer than the session's read limit.
                context.Response.ContentLength64 = audio.Length;
                context.Response.OutputStream.Write(audio, 0, audio.Length / 2);
                context.Response.OutputStream.Flush();
                Thread.Sleep(TimeSpan.FromSeconds(7));
            };

            var session = await _service.BeginAsync(_server.Url + "video.mp4", _folder.FullName, audioUrl: _server.Url + "audio.m4a");
            await RunAsync(session);

            // The destination holds exactly the video's bytes, so the converter never wrote over
            // it.
            Assert.Equal(video, File.ReadAllBytes(session.DestinationPath));
        }
        finally
        {
            // Removed even when the test fails, so the script does not stay in the shared base
            // directory.
            File.Delete(converter);
        }
    }

    [Theory]
    [InlineData("/get", "attachment; filename=\"report.pdf\"", null, "report.pdf")]
    [InlineData("/get.php?id=3&filename=clip.mp4", null, null, "clip.mp4")]
    [InlineData("/stream", null, "video/mp4", "download.mp4")]
    public async Task FileName_FromHeadersUrlOrType_MadeUniqueInFolder(string path, string? disposition, string? contentType, string expected)
    {
        // The route is keyed by the path without its query, matching the server's AbsolutePath
        // lookup.
        _routes[path.Split('?')[0]] = Serve(Encoding.ASCII.GetBytes("payload"), disposition: disposition, contentType: contentType);
        // Taking the expected name first forces a numbered name, for example report.pdf becomes
        // "report (1).pdf".
        File.WriteAllText(Path.Combine(_folder.FullName, expected), "existing");

        // Only BeginAsync runs here; the name is fixed before any transfer.
        using var session = await _service.BeginAsync(_server.Url + path.TrimStart('/'), _folder.FullName);

        Assert.Equal(Path.Combine(_folder.FullName, Path.GetFileNameWithoutExtension(expected) + " (1)" + Path.GetExtension(expected)), session.DestinationPath);
    }

    [Fact]
    public async Task Begin_Throws403AsForbidden_AndFallsBackToSecondUrl()
    {
        _routes["/denied"] = context => context.Response.StatusCode = 403;
        var body = Encoding.ASCII.GetBytes("from the fallback");
        _routes["/ok.txt"] = Serve(body);

        // A 403 surfaces as an HttpRequestException carrying StatusCode Forbidden.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => _service.BeginAsync(_server.Url + "denied", _folder.FullName));
        Assert.Equal(HttpStatusCode.Forbidden, error.StatusCode);

        // "missing" has no route, so it gets 404, and the content has to come from
        // fallbackRequestUrl.
        var session = await _service.BeginAsync(_server.Url + "missing", _folder.FullName, preferredFileName: "out.txt", fallbackRequestUrl: _server.Url + "ok.txt");
        await RunAsync(session);
        Assert.Equal(body, File.ReadAllBytes(session.DestinationPath));
    }

    [Fact]
    public async Task Hls_PicksBestVariant_DecryptsAes128SegmentsInOrder_AfterInitSection()
    {
        var key = RandomBytes(16);
        var explicitIv = Convert.FromHexString("000102030405060708090a0b0c0d0e0f");
        var init = RandomBytes(100);
        var plain = new[] { RandomBytes(1000), RandomBytes(2000), RandomBytes(1500) };
        // AES-CBC with the test key; EncryptCbc pads with PKCS7 by default.
        byte[] Encrypt(byte[] data, byte[] iv)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            return aes.EncryptCbc(data, iv);
        }
        // The HLS default IV: the media sequence number as a 128-bit big-endian value. Sequence 5
        // gives fifteen zero bytes followed by 0x05.
        byte[] SequenceIv(long sequence)
        {
            var iv = new byte[16];
            System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(iv.AsSpan(8), sequence);
            return iv;
        }

        // The high variant has BANDWIDTH 900000 but AVERAGE-BANDWIDTH 1. The service must still
        // pick it, and must never request the low one.
        _routes["/hls/master.m3u8"] = Serve(Encoding.ASCII.GetBytes(
            "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=100000\nlow/index.m3u8\n#EXT-X-STREAM-INF:AVERAGE-BANDWIDTH=1,BANDWIDTH=900000\nhigh/index.m3u8\n"));
        // The media sequence starts at 5, so seg0 and seg1 use IVs 5 and 6. The key URI is
        // root-relative, while init.mp4 and the segments resolve against high/. The second key tag
        // gives seg2 an explicit IV.
        _routes["/hls/high/index.m3u8"] = Serve(Encoding.ASCII.GetBytes(
            "#EXTM3U\n#EXT-X-MEDIA-SEQUENCE:5\n#EXT-X-MAP:URI=\"init.mp4\"\n#EXT-X-KEY:METHOD=AES-128,URI=\"/key.bin\"\n" +
            "#EXTINF:4,\nseg0.m4s\n#EXTINF:4,\nseg1.m4s\n" +
            "#EXT-X-KEY:METHOD=AES-128,URI=\"/key.bin\",IV=0x000102030405060708090a0b0c0d0e0f\n#EXTINF:4,\nseg2.m4s\n#EXT-X-ENDLIST\n"));
        _routes["/key.bin"] = Serve(key);
        _routes["/hls/high/init.mp4"] = Serve(init);
        _routes["/hls/high/seg0.m4s"] = Serve(Encrypt(plain[0], SequenceIv(5)));
        _routes["/hls/high/seg1.m4s"] = Serve(Encrypt(plain[1], SequenceIv(6)));
        _routes["/hls/high/seg2.m4s"] = Serve(Encrypt(plain[2], explicitIv));

        BrowserHttpDownloadSession session;
        using (var probeCts = new CancellationTokenSource())
        {
            session = await _service.BeginAsync(_server.Url + "hls/master.m3u8", _folder.FullName, null, probeCts.Token, cookies: "s=1");
            probeCts.Cancel();
        }
        await RunAsync(session);

        // fMP4 without separate audio is written as is, so no converter is involved.
        Assert.Equal(Path.Combine(_folder.FullName, "master.mp4"), session.DestinationPath);
        // The file holds the init section first, then the decrypted segments in playlist order.
        Assert.Equal(init.Concat(plain[0]).Concat(plain[1]).Concat(plain[2]), File.ReadAllBytes(session.DestinationPath));
        Assert.DoesNotContain(_requests, r => r.Path.Contains("low"));
        Assert.All(_requests, r => Assert.Equal("s=1", r.Cookie));
    }

    /// <summary>
    /// 0x47 is the MPEG-TS sync byte. 564 bytes is three 188-byte packets, and all three sync bytes
    /// must be present. A 300-byte file has packet starts only at 0 and 188. The -1 case writes no
    /// file at all.
    /// </summary>
    [Theory]
    [InlineData(564, new[] { 0, 188, 376 }, true)]
    [InlineData(300, new[] { 0, 188 }, true)]
    [InlineData(564, new[] { 0, 188 }, false)]
    [InlineData(564, new[] { 0 }, false)]
    [InlineData(-1, new int[0], false)]
    public void IsLikelyMpegTsFile_ChecksSyncBytesEvery188(int length, int[] syncOffsets, bool expected)
    {
        // The .mkv name shows the check goes by content, not by extension.
        var path = Path.Combine(_folder.FullName, "probe.mkv");
        if (length >= 0)
        {
            var data = new byte[length];
            foreach (var offset in syncOffsets) data[offset] = 0x47;
            File.WriteAllBytes(path, data);
        }

        Assert.Equal(expected, BrowserHttpDownloadSession.IsLikelyMpegTsFile(path));
    }
}
