// Stand-in for a smart meter gateway (a device), not a gateway: HTTPS on 127.0.0.1 with a
// self-signed certificate made at start, the consumer's login checks, and the answers of the
// vendor it stands in for.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SmgwStandIn
{
    public class GatewayStandIn : IAsyncDisposable
    {
        private const string Realm = "smgw";
        private readonly ConcurrentDictionary<string, bool> nonces = new ConcurrentDictionary<string, bool>();
        private WebApplication app;

        private GatewayStandIn(string vendor, string variant)
        {
            Vendor = vendor;
            Variant = variant;
            Data = DataSet.Load();
            (IssuerCertificate, Certificate) = CreateCertificates(Data.GatewayId);
            ConsumerCertificate = X509CertificateLoader.LoadPkcs12FromFile(ConsumerCertificatePath, Data.CertificatePassword);
        }

        /// <summary>The PKCS#12 consumer certificate for certificate logins.</summary>
        public static string ConsumerCertificatePath => Path.Combine(AppContext.BaseDirectory, "consumer.p12");

        public string Vendor { get; }
        public string Variant { get; }
        public DataSet Data { get; }
        /// <summary>The gateway's TLS certificate, issued by IssuerCertificate; it also signs answers.</summary>
        public X509Certificate2 Certificate { get; }
        public X509Certificate2 IssuerCertificate { get; }
        public X509Certificate2 ConsumerCertificate { get; }
        public int Port { get; private set; }

        /// <summary>Starts the stand-in on 127.0.0.1; port 0 takes a free one (see Port).</summary>
        public static async Task<GatewayStandIn> StartAsync(string vendor, int port, string variant = null)
        {
            var standIn = new GatewayStandIn(vendor, variant);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(https =>
            {
                https.ServerCertificate = standIn.Certificate;
                https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
                https.AllowAnyClientCertificate();
            })));

            standIn.app = builder.Build();
            var routes = Vendors.For(standIn);
            standIn.app.Run(context => routes(context));
            await standIn.app.StartAsync();
            standIn.Port = new Uri(standIn.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()).Port;
            return standIn;
        }

        public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            await app.DisposeAsync();
        }

        /// <summary>True when the consumer's certificate was presented in the TLS handshake.</summary>
        public bool HasConsumerCertificate(HttpContext context)
        {
            return context.Connection.ClientCertificate?.Thumbprint == ConsumerCertificate.Thumbprint;
        }

        /// <summary>
        /// Checks the consumer's HTTP Digest credentials (MD5, qop "auth"); without valid ones it
        /// answers 401 with a new challenge and gives false.
        /// </summary>
        public bool CheckDigest(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            if (header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
            {
                string Value(string name) => Regex.Match(header, "[ ,]" + name + "=\"?([^\",]*)\"?").Groups[1].Value;
                var nonce = Value("nonce");
                var ha1 = Md5($"{Data.User}:{Realm}:{Data.Password}");
                var ha2 = Md5($"{context.Request.Method}:{Value("uri")}");
                var expected = Md5($"{ha1}:{nonce}:{Value("nc")}:{Value("cnonce")}:{Value("qop")}:{ha2}");
                if (Value("username") == Data.User && nonces.ContainsKey(nonce) && Value("response") == expected)
                {
                    return true;
                }
            }

            var newNonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            nonces[newNonce] = true;
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.Headers.WWWAuthenticate = $"Digest realm=\"{Realm}\", nonce=\"{newNonce}\", qop=\"auth\", algorithm=MD5";
            return false;
        }

        /// <summary>The consumer's certificate, or else valid Digest credentials.</summary>
        public bool CheckLogin(HttpContext context) => HasConsumerCertificate(context) || CheckDigest(context);

        private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

        /// <summary>A sub-CA made at start, and the gateway's certificate it issues.</summary>
        private static (X509Certificate2 issuer, X509Certificate2 gateway) CreateCertificates(string gatewayId)
        {
            using var issuerKey = RSA.Create(2048);
            var issuerRequest = new CertificateRequest($"CN=SMGW Sub-CA {gatewayId}", issuerKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            issuerRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var issuer = issuerRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-2), DateTimeOffset.Now.AddYears(2));

            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={gatewayId}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.Create(issuer, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1), RandomNumberGenerator.GetBytes(8));
            using var withKey = certificate.CopyWithPrivateKey(key);
            return (X509CertificateLoader.LoadCertificate(issuer.RawData), X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null));
        }

        /// <summary>Signs data with the gateway's key (RSA, SHA-256).</summary>
        public byte[] Sign(byte[] data) => Certificate.GetRSAPrivateKey().SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
