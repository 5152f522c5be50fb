/*
 * A Kestrel server on 127.0.0.1 for the download tests: each test maps the routes it needs, with
 * HTTPS when it passes a certificate. Also makes the temporary folders the tests work in.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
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
