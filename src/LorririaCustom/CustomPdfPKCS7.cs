/*
 * Adds nothing to PdfPKCS7: each constructor passes its arguments unchanged to the matching base
 * constructor.
 */
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;

namespace iTextSharpUtils.LorririaCustom
{
    public class CustomPdfPKCS7 : PdfPKCS7
    {
        public CustomPdfPKCS7(byte[] contents, byte[] certs) : base(contents, certs)
        {
        }

        public CustomPdfPKCS7(byte[] contents, PdfName filterSubtype) : base(contents, filterSubtype)
        {
        }
    }
}
