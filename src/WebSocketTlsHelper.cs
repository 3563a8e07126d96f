using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace tormemex.WebSocket
{
    public static class WebSocketTlsHelper
    {
        private static readonly Lazy<X509Certificate2> _certificate = new Lazy<X509Certificate2>(CreateSelfSigned);

        public static X509Certificate2 LoadServerCertificate()
        {
            return _certificate.Value;
        }

        private static X509Certificate2 CreateSelfSigned()
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + WebSocketServerFactory.Host, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddIpAddress(System.Net.IPAddress.Parse(WebSocketServerFactory.Host));
                request.CertificateExtensions.Add(san.Build());

                using (var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    // Windows SslStream vuole una chiave non effimera: round-trip PFX
                    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
                }
            }
        }
    }
}
