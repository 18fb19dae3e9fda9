/*
 * Checks two LorririaCustom pieces on their own. CustomTimeTSAClientBouncyCastle must give up on a
 * time-stamp server that never answers, and CustomDigest must hash as SHA-256 and forget earlier
 * input on Reset.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using iTextSharpUtils.LorririaCustom;
using Xunit;

public class LorririaCustomTests
{
    [Fact]
    public void TimeStampRequestGivesUpAfterItsTimeOut()
    {
        // Port 0 gets a free port. The listener accepts connections but never reads or replies, so
        // only the client's 1000 ms limit can end the request.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var client = new CustomTimeTSAClientBouncyCastle($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/", 1000);
        var clock = Stopwatch.StartNew();
        var error = Assert.Throws<WebException>(() => client.GetTimeStampToken(null, new byte[20]));
        Assert.True(error.Status == WebExceptionStatus.Timeout, error.ToString());
        Assert.InRange(clock.ElapsedMilliseconds, 900, 5000);
        silent.Stop();
    }

    [Fact]
    public void CustomDigestIsSha256AndStartsCleanAfterReset()
    {
        var digest = new CustomDigest();
        byte[] abc = Encoding.ASCII.GetBytes("abc"), hash = new byte[digest.GetDigestSize()];
        digest.BlockUpdate(new byte[] { 1, 2, 3 }, 0, 3);
        digest.Reset();
        digest.BlockUpdate(abc, 0, abc.Length);
        digest.DoFinal(hash, 0);
        // This is the SHA-256 of "abc", and it only comes out if Reset dropped the bytes 1, 2, 3
        // fed in before it.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
            BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant());
    }
}
