/*
 * A Kestrel server on 127.0.0.1 for the download tests: each test maps the routes it needs, with
 * HTTPS when it passes a certificate. Also makes the temporary folders the tests work in.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace SelroRex.Tests;

sealed class TestServer : IAsyncDisposable
{
    readonly WebApplication _app;
    public string BaseUrl { get; }

    TestServer(WebApplication app, string baseUrl) { _app = app; BaseUrl = baseUrl; }

    public static async Task<TestServer> StartAsync(Action<WebApplication> map, X509Certificate2? certificate = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, listen =>
        {
            if (certificate is not null) listen.UseHttps(certificate);
        }));
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return new TestServer(app, app.Urls.First().TrimEnd('/'));
    }

    /// <summary>Serves data with ranges and a strong ETag, 16 KB every chunkDelay, so a test can
    /// act in the middle of a download; starts records the offset each request asked for.</summary>
    public static void MapSlowFile(WebApplication app, string path, byte[] data, List<long> starts, TimeSpan chunkDelay) =>
        app.MapGet(path, async (HttpContext context) =>
        {
            var range = context.Request.GetTypedHeaders().Range?.Ranges.FirstOrDefault();
            long from = range?.From ?? 0, to = range?.To ?? data.Length - 1;
            lock (starts) starts.Add(from);
            var response = context.Response;
            response.Headers.ETag = "\"slow\"";
            response.ContentType = "application/octet-stream";
            if (range is not null)
            {
                response.StatusCode = 206;
                response.Headers.ContentRange = $"bytes {from}-{to}/{data.Length}";
            }
            response.ContentLength = to - from + 1;
            for (var position = from; position <= to; position += 16384)
            {
                await response.Body.WriteAsync(data.AsMemory((int)position, (int)Math.Min(16384, to - position + 1)), context.RequestAborted);
                await response.Body.FlushAsync(context.RequestAborted);
                await Task.Delay(chunkDelay, context.RequestAborted);
            }
        });

    public static async Task WaitFor(Func<bool> condition, string what)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > 30_000) throw new TimeoutException("Waited too long for " + what);
            await Task.Delay(20);
        }
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    /// <summary>Deterministic bytes that differ at every offset of a segment boundary.</summary>
    public static byte[] Data(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 251)).ToArray();

    public static string TempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "selrorex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The certificate the preparing script made for 127.0.0.1 and added to the system's store.</summary>
    public static X509Certificate2 LocalCertificate() => X509CertificateLoader.LoadPkcs12FromFile(
        Environment.GetEnvironmentVariable("SELROREX_TEST_CERT") ?? "/tmp/selrorex-test-cert/localhost.pfx", "");
}
