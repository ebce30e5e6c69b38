// Stand-in for the server's web API and its download host: ASP.NET Core's Kestrel on loopback,
// serving the files of one folder at their relative paths (v1/server/status, v1/launcher/release,
// v1/news, a manifest, an update package) as JSON, over HTTP and, with a self-signed certificate
// for 127.0.0.1 that it adds to the current user's Root store until disposed, over HTTPS.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;

namespace DayZLink.Stubs;

public sealed class ApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly X509Certificate2 _certificate;

    private ApiServer(WebApplication app, X509Certificate2 certificate)
    {
        _app = app;
        _certificate = certificate;
    }

    /// <summary>
    /// For example "http://127.0.0.1:41234/"; every path is served from the folder.
    /// </summary>
    public string HttpUrl { get; private set; } = string.Empty;
    public string HttpsUrl { get; private set; } = string.Empty;

    public static async Task<ApiServer> StartAsync(string folder)
    {
        var certificate = CreateCertificate();
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.Listen(IPAddress.Loopback, 0);
            options.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate));
        });
        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(folder),
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/json"
        });
        await app.StartAsync();
        var server = new ApiServer(app, certificate);
        server.HttpUrl = app.Urls.Single(url => url.StartsWith("http:")) + "/";
        server.HttpsUrl = app.Urls.Single(url => url.StartsWith("https:")) + "/";
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(_certificate);
        }
        _certificate.Dispose();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddHours(1));
    }
}
