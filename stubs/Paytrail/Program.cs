// Stand-in for the Paytrail payments API (not its code): starts the stand-in on loopback with a fresh self-signed certificate.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Paytrail.StandIn;

/// <summary>
/// <c>dotnet run --project stubs/Paytrail</c>. Addresses: <c>--urls</c>, else env <c>PAYTRAIL_URLS</c>, else
/// https://127.0.0.1:5443 (loopback only). The certificate's PEM is written to the file named by env
/// <c>PAYTRAIL_CERT_PEM</c>, so a client can trust it (e.g. <c>SSL_CERT_FILE</c>).
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var urls = new ConfigurationBuilder().AddCommandLine(args).Build()["urls"]
                   ?? Environment.GetEnvironmentVariable("PAYTRAIL_URLS")
                   ?? "https://127.0.0.1:5443";

        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !(uri.IsLoopback || uri.Host == "localhost"))
            {
                Console.Error.WriteLine($"Refusing to listen on '{url}': the Paytrail stand-in listens on loopback addresses only.");
                return 1;
            }
        }

        var certificate = CreateCertificate();
        var pemFile = Environment.GetEnvironmentVariable("PAYTRAIL_CERT_PEM");
        if (!string.IsNullOrWhiteSpace(pemFile))
            File.WriteAllText(pemFile, certificate.ExportCertificatePem() + "\n");

        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning).AddFilter("System.Net.Http", LogLevel.Warning);
        builder.WebHost.UseUrls(urls);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        PaytrailStandIn.AddServices(builder.Services, builder.Configuration);

        var app = builder.Build();
        PaytrailStandIn.MapEndpoints(app);
        app.Logger.LogInformation("Paytrail stand-in on {Urls}; certificate PEM: {Pem}", urls, string.IsNullOrWhiteSpace(pemFile) ? "(PAYTRAIL_CERT_PEM not set)" : pemFile);
        app.Run();
        return 0;
    }

    /// <summary>A self-signed server certificate for localhost and the loopback addresses, valid for a year.</summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));

        var now = DateTimeOffset.UtcNow;
        using var certificate = request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(1));
        // Through PKCS#12 so the private key is usable by the TLS stack on every platform.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }
}
