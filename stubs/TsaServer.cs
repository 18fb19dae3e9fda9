// Stand-in for a time-stamp authority: serves RFC 3161 over HTTP (Basic authentication) with a key and self-signed certificate made at start.
using System;
using System.IO;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace Stubs
{
    public static class TsaServer
    {
        public static HttpListener Start(string prefix)
        {
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var key = keys.GenerateKeyPair();
            var name = new X509Name("CN=TSA");
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(key.Public);
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", key.Private));
            var tokens = new TimeStampTokenGenerator(key.Private, certificate, TspAlgorithms.Sha256, "1.2.3.4");
            tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { certificate }));
            var responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            // Basic credentials are demanded, but any user name and password pass: HttpListener
            // leaves checking them to the caller, and nothing here checks them.
            listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
            listener.Start();
            new Thread(() =>
            {
                for (long serial = 1; listener.IsListening; serial++)
                {
                    var exchange = listener.GetContext();
                    var body = new MemoryStream();
                    exchange.Request.InputStream.CopyTo(body);
                    var request = new TimeStampRequest(body.ToArray());
                    byte[] answer = responses.Generate(request, BigInteger.ValueOf(serial), DateTime.UtcNow).GetEncoded();
                    // The reply is sent without the application/timestamp-reply content type that
                    // RFC 3161 names for HTTP answers.
                    exchange.Response.OutputStream.Write(answer, 0, answer.Length);
                    exchange.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
