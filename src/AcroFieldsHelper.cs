/*
 * Builds a verification object for one named signature field of a PDF read with iTextSharp.
 * VerifySignature finds the field's signature dictionary and creates a CustomPdfPKCS7 from the
 * stored signature contents, adding the certificate string when the subfilter is x509 RSA SHA1. It
 * then calls UpdateByteRange, which feeds the signed byte ranges of the file into that object.
 * Last, it copies the signing date, name, reason and location from the dictionary. The reader's
 * file is reopened and closed on each call, so it must still be reachable after parsing.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharpUtils.LorririaCustom;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;
using System;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;


namespace iTextSharpUtils
{
    public class AcroFieldsHelper
    {
        private readonly AcroFields acroFields;
        internal PdfReader reader;

        public AcroFieldsHelper(AcroFields acroFields, PdfReader reader)
        {
            this.acroFields = acroFields;
            this.reader = reader;
        }

        /// <summary>
        /// Returns null when the name has no signature dictionary; otherwise the returned object
        /// has already taken in every signed byte, ready for checking.
        /// </summary>
        public CustomPdfPKCS7 VerifySignature(string name)
        {
            PdfDictionary v = acroFields.GetSignatureDictionary(name);
            if (v == null)
                return null;
            PdfName sub = v.GetAsName(PdfName.SUBFILTER);
            PdfString contents = v.GetAsString(PdfName.CONTENTS);
            CustomPdfPKCS7 pkcs7;
            if (sub.Equals(PdfName.ADBE_X509_RSA_SHA1))
            {
                PdfString cert = v.GetAsString(PdfName.CERT);
                // The certificate may be stored as a single string or as an array of strings; in
                // the array case only its first entry is used.
                if (cert == null)
                    cert = v.GetAsArray(PdfName.CERT).GetAsString(0);
                pkcs7 = new CustomPdfPKCS7(contents.GetOriginalBytes(), cert.GetBytes());
            }
            else
            {
                pkcs7 = new CustomPdfPKCS7(contents.GetOriginalBytes(), sub);
            }

            UpdateByteRange(pkcs7, v);

            PdfString str = v.GetAsString(PdfName.M);
            if (str != null)
                pkcs7.SignDate = PdfDate.Decode(str.ToString());

            // The signer name entry may be a text string or a name object, so each form is decoded
            // in its own way before it is stored.
            PdfObject obj = PdfReader.GetPdfObject(v.Get(PdfName.Name));
            if (obj != null)
            {
                if (obj.IsString())
                    pkcs7.SignName = ((PdfString)obj).ToUnicodeString();
                else if (obj.IsName())
                    pkcs7.SignName = PdfName.DecodeName(obj.ToString());
            }
            str = v.GetAsString(PdfName.REASON);
            if (str != null)
                pkcs7.Reason = str.ToUnicodeString();
            str = v.GetAsString(PdfName.LOCATION);
            if (str != null)
                pkcs7.Location = str.ToUnicodeString();
            return pkcs7;
        }

        /// <summary>
        /// ByteRange is a flat array of start and length pairs, e.g. [0 840 960 240] hashes bytes 0
        /// to 839 and 960 to 1199, skipping the gap that holds the signature itself.
        /// </summary>
        private void UpdateByteRange(CustomPdfPKCS7 pkcs7, PdfDictionary v)
        {
            PdfArray b = v.GetAsArray(PdfName.BYTERANGE);
            RandomAccessFileOrArray rf = reader.SafeFile;
            try
            {
                rf.ReOpen();
                byte[] buf = new byte[8192];
                for (int k = 0; k < b.Size; ++k)
                {
                    int start = b.GetAsNumber(k).IntValue;
                    // The pre-increment takes the length from the next element, so the loop moves
                    // two elements for each pair.
                    int length = b.GetAsNumber(++k).IntValue;
                    rf.Seek(start);
                    while (length > 0)
                    {
                        // Reads at most 8192 bytes at a time, e.g. a length of 20000 is read as
                        // 8192, 8192, then 3616.
                        int rd = rf.Read(buf, 0, Math.Min(length, buf.Length));
                        // At end of file the loop stops early and that range stays partly hashed.
                        if (rd <= 0)
                            break;
                        length -= rd;
                        pkcs7.Update(buf, 0, rd);
                    }
                }
            }
            finally
            {
                try
                {
                    // Errors from Close are swallowed so they do not replace an exception thrown
                    // while reading.
                    rf.Close();
                }
                catch
                {
                }
            }
        }
    }
}
