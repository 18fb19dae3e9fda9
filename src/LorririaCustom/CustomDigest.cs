/*
 * Implements IDigest by passing every call to a private BouncyCastle Sha256Digest, so it yields
 * standard SHA-256 hashes: 32-byte digests over a 64-byte internal block.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;

namespace iTextSharpUtils.LorririaCustom {
    public class CustomDigest : IDigest {

        public string AlgorithmName { get { return "SHA-256"; } }

        public int GetDigestSize() {
            return sha256Digest.GetDigestSize();
        }
        public void Update(byte input) {
            sha256Digest.Update(input);
        }
        public void BlockUpdate(byte[] input, int inOff, int length) {
            sha256Digest.BlockUpdate(input, inOff, length);
        }
        public int DoFinal(byte[] output, int outOff) {
            return sha256Digest.DoFinal(output, outOff);   
        }
        public void Reset() {
            sha256Digest.Reset();
        }
        public int GetByteLength() {
            return sha256Digest.GetByteLength();
        }
        /// <summary>
        /// Each instance keeps its own running hash state, which Reset or DoFinal clears.
        /// </summary>
        private readonly Sha256Digest sha256Digest = new Sha256Digest();
    }
}
