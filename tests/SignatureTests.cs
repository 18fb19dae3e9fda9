/*
 * Builds one-page PDFs signed in field Signature1 with a fresh RSA key and a self-made
 * certificate, then reads them back through AcroFieldsHelper.VerifySignature and checks the
 * CustomPdfPKCS7 it returns. The detached case goes through MakeSignature, with
 * CustomTimeTSAClientBouncyCastle talking to the in-process TsaServer; the other case uses the
 * SelfSigned crypto path. Changing one byte in the signed dictionary must make verification fail.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using iTextSharpUtils;
using iTextSharpUtils.LorririaCustom;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Stubs;
using Xunit;

public class SignatureTests
{
    private static readonly string tsaUrl = $"http://127.0.0.1:{new Random().Next(20000, 60000)}/";
    /// <summary>
    /// The static fields start the server once, when the class is first used; both tests share it,
    /// and it is never stopped.
    /// </summary>
    private static readonly HttpListener tsa = Stubs.TsaServer.Start(tsaUrl);
    /// <summary>
    /// The same instant serves as the certificate's start of validity and as the recorded signing
    /// time, so SignDate can be compared exactly.
    /// </summary>
    private static readonly DateTime signDate = new DateTime(2026, 12, 1, 10, 0, 0);

    /// <summary>
    /// The hash and encryption names it reports must agree with the SHA-256withRSA signer it
    /// applies to the bytes MakeSignature hands it.
    /// </summary>
    private class KeySignature(ICipherParameters key) : IExternalSignature
    {
        public string GetHashAlgorithm() => "SHA-256";
        public string GetEncryptionAlgorithm() => "RSA";
        public byte[] Sign(byte[] message)
        {
            var signer = SignerUtilities.GetSigner("SHA-256withRSA");
            signer.Init(true, key);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }
    }

    // A one-page PDF signed in field "Signature1": detached PKCS#7 time-stamped by the TSA, or adbe.x509.rsa_sha1.
    private static byte[] SignedPdf(bool detached)
    {
        var keys = new RsaKeyPairGenerator();
        keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        var key = keys.GenerateKeyPair();
        var generator = new X509V1CertificateGenerator();
        generator.SetSerialNumber(BigInteger.One);
        generator.SetIssuerDN(new X509Name("CN=Signer"));
        generator.SetSubjectDN(new X509Name("CN=Signer"));
        generator.SetNotBefore(signDate);
        generator.SetNotAfter(signDate.AddYears(1));
        generator.SetPublicKey(key.Public);
        var chain = new[] { generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", key.Private)) };

        var plain = new MemoryStream();
        var document = new Document();
        PdfWriter.GetInstance(document, plain);
        document.Open();
        document.Add(new Paragraph("Signed"));
        document.Close();
        var signed = new MemoryStream();
        // Passing '\0' keeps the reader's PDF version.
        var stamper = PdfStamper.CreateSignature(new PdfReader(plain.ToArray()), signed, '\0');
        var appearance = stamper.SignatureAppearance;
        appearance.Reason = "Approval";
        appearance.Location = "Lisbon";
        appearance.SignDate = signDate;
        appearance.SetVisibleSignature(new Rectangle(100, 100, 200, 200), 1, "Signature1");
        if (detached)
            MakeSignature.SignDetached(appearance, new KeySignature(key.Private), chain, null, null,
                new CustomTimeTSAClientBouncyCastle(tsaUrl, "signer", "secret", 4096, "SHA-256", 10000), 0, CryptoStandard.Cms);
        else
        {
            appearance.SetCrypto(key.Private, chain, null, PdfSignatureAppearance.SelfSigned);
            // Closing the stamper is what signs and writes this variant; SignDetached closes the
            // stamper itself.
            stamper.Close();
        }
        return signed.ToArray();
    }

    private static CustomPdfPKCS7 Verify(byte[] pdf, string field)
    {
        var reader = new PdfReader(pdf);
        return new AcroFieldsHelper(reader.AcroFields, reader).VerifySignature(field);
    }

    [Fact]
    public void VerifiesATimeStampedSignatureAndItsDictionary()
    {
        byte[] pdf = SignedPdf(true);
        var pkcs7 = Verify(pdf, "Signature1");
        Assert.True(pkcs7.Verify());
        Assert.True(pkcs7.VerifyTimestampImprint());
        Assert.Equal(("Approval", "Lisbon", signDate), (pkcs7.Reason, pkcs7.Location, pkcs7.SignDate));
        // A field name with no signature gives null rather than throwing.
        Assert.Null(Verify(pdf, "NoSuchField"));

        // Encoding.ASCII gives one char per byte, so the index is a byte offset. The reason
        // becomes "Bpproval", which lies inside the signed byte range, so the digest no longer
        // matches.
        pdf[Encoding.ASCII.GetString(pdf).IndexOf("(Approval)") + 1] = (byte)'B';
        Assert.False(Verify(pdf, "Signature1").Verify());
    }

    [Fact]
    public void VerifiesAnX509RsaSha1SignatureWithItsCertificateUnderCert()
    {
        var pkcs7 = Verify(SignedPdf(false), "Signature1");
        Assert.True(pkcs7.Verify());
        // The subject is read from the certificate that the SelfSigned path stores under Cert in
        // the signature dictionary.
        Assert.Equal("CN=Signer", pkcs7.SigningCertificate.SubjectDN.ToString());
    }
}
