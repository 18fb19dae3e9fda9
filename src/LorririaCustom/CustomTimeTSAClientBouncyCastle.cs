/*
 * Fetches a timestamp token by posting the request bytes to the TSA URL, with a caller-chosen
 * request timeout in milliseconds on top of the base client's settings; any non-OK status throws
 * IOException, otherwise the raw response body is returned.
 */
using System;
using System.Net;
using System.IO;

namespace iTextSharpUtils.LorririaCustom
{
    public class CustomTimeTSAClientBouncyCastle : iTextSharp.text.pdf.security.TSAClientBouncyCastle
    {
        /// <summary>
        /// Both constructors overwrite this default; e.g. passing 30000 gives a 30-second limit.
        /// </summary>
        private int timeout = 10000;

        public CustomTimeTSAClientBouncyCastle(string url, int timeout) : base(url)
        {
            this.timeout = timeout;
        }

        public CustomTimeTSAClientBouncyCastle(string url, string username, string password, int tokSzEstimate, string digestAlgorithm, int timeout) : base(url, username, password, tokSzEstimate, digestAlgorithm)
        {
            this.timeout = timeout;
        }

        protected override byte[] GetTSAResponse(byte[] requestBytes)
        {
            // Setup the web request	
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(tsaURL);
            request.Method = "POST";
            request.ContentType = "application/timestamp-query";
            // Must equal the byte count written below.
            request.ContentLength = requestBytes.Length;
            // Bounds how long GetResponse and GetRequestStream may wait.
            request.Timeout = timeout;
            // Basic auth is sent only when a username is set: "user:password" is UTF-8 encoded and
            // Base64'd, so "a:b" becomes "YTpi".
            if (!string.IsNullOrEmpty(tsaUsername))
                request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(tsaUsername + ":" + tsaPassword)));

            // Write the request body to the web request
            using (Stream stream = request.GetRequestStream()) stream.Write(requestBytes, 0, requestBytes.Length);

            // Get the response
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Invalid HTTP response code: " + response.StatusCode); else using (Stream input = response.GetResponseStream()) using (MemoryStream memoryStream = new MemoryStream()) { input.CopyTo(memoryStream); return memoryStream.ToArray(); }
        }
    }
}
