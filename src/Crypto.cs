using System;
using System.Security.Cryptography;

namespace Rimo
{
    /// <summary>
    /// End-to-end sealing with a 32-byte key both peers share: AES-GCM, box = nonce (12) | tag (16) |
    /// ciphertext, 28 bytes of overhead. Safe to call from several threads at once.
    /// </summary>
    public sealed class Crypto
    {
        private const int NonceLen = 12, TagLen = 16;
        private readonly byte[] _key;

        public Crypto(byte[] key) { _key = key; }

        public byte[] Seal(byte[] data, int offset, int count)
        {
            var box = new byte[NonceLen + TagLen + count];
            RandomNumberGenerator.Fill(box.AsSpan(0, NonceLen));
            using (var g = new AesGcm(_key, TagLen))
                g.Encrypt(box.AsSpan(0, NonceLen), data.AsSpan(offset, count),
                          box.AsSpan(NonceLen + TagLen), box.AsSpan(NonceLen, TagLen));
            return box;
        }

        /// <summary>The plaintext, or null when the box is too short, altered or sealed under another key.</summary>
        public byte[] Open(byte[] data, int offset, int count)
        {
            if (count < NonceLen + TagLen) return null;
            var plain = new byte[count - NonceLen - TagLen];
            try
            {
                using (var g = new AesGcm(_key, TagLen))
                    g.Decrypt(data.AsSpan(offset, NonceLen), data.AsSpan(offset + NonceLen + TagLen, plain.Length),
                              data.AsSpan(offset + NonceLen, TagLen), plain);
            }
            catch (CryptographicException) { return null; }
            return plain;
        }
    }
}
