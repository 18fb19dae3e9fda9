// Stand-in for the iTextSharp 5 names the library calls, handed on to iTextSharp.LGPLv2.Core (a port of iTextSharp 4.1.6).
namespace iTextSharp.text.pdf
{
    public static class PdfNameExtensions
    {
        extension(PdfName)
        {
            public static PdfName SUBFILTER => PdfName.Subfilter;
            public static PdfName CONTENTS => PdfName.Contents;
            public static PdfName ADBE_X509_RSA_SHA1 => PdfName.AdbeX509RsaSha1;
            public static PdfName CERT => PdfName.Cert;
            public static PdfName REASON => PdfName.Reason;
            public static PdfName LOCATION => PdfName.Location;
            public static PdfName BYTERANGE => PdfName.Byterange;
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    public class PdfPKCS7 : PdfPkcs7
    {
        public PdfPKCS7(byte[] contents, byte[] certs) : base(contents, certs) { }
        /// <summary>
        /// This stub drops filterSubtype, while iTextSharp 5's constructor keeps it and uses it to
        /// tell CAdES and RFC 3161 signatures apart.
        /// </summary>
        public PdfPKCS7(byte[] contents, PdfName filterSubtype) : base(contents) { }
    }

    public class TSAClientBouncyCastle : TsaClientBouncyCastle
    {
        protected string tsaURL => TsaUrl;
        protected string tsaUsername => TsaUsername;
        protected string tsaPassword => TsaPassword;

        public TSAClientBouncyCastle(string url) : base(url) { }

        // The port always asks for SHA-1 imprints, so digestAlgorithm is not used.
        public TSAClientBouncyCastle(string url, string username, string password, int tokSzEstimate, string digestAlgorithm)
            : base(url, username, password, tokSzEstimate) { }

        protected override byte[] GetTsaResponse(byte[] requestBytes) => GetTSAResponse(requestBytes);

        protected virtual byte[] GetTSAResponse(byte[] requestBytes) => base.GetTsaResponse(requestBytes);
    }
}
