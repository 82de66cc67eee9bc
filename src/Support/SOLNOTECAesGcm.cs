/*
 * Seals and opens data with AES-GCM, writing the 16-byte authentication tag right after the
 * ciphertext so one array carries both. Decrypt splits that array apart again, and returns null
 * instead of throwing when the array is too short or the tag check fails.
 */
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// AES-GCM with the 16-byte tag carried after the ciphertext.
    /// </summary>
    public static class SOLNOTECAesGcm
    {
        public const int cTagSize = 16;

        public static byte[] encrypt(byte[] key, byte[] nonce, byte[] plain, byte[] aad)
        {
            // The ciphertext is as long as the plaintext, so 10 plain bytes give a 26-byte result
            // with the tag at offsets 10 to 25.
            byte[] result = new byte[plain.Length + cTagSize];
            byte[] tag = new byte[cTagSize];
            using (AesGcm gcm = new AesGcm(key, cTagSize))
            {
                gcm.Encrypt(nonce, plain, new System.Span<byte>(result, 0, plain.Length), tag, aad);
            }
            tag.CopyTo(result, plain.Length);
            return result;
        }

        /// <summary>Null when the data is too short or the tag does not match.</summary>
        public static byte[] decrypt(byte[] key, byte[] nonce, byte[] sealed_, byte[] aad)
        {
            if (sealed_ == null || sealed_.Length < cTagSize)
                return null;
            // Everything before the last 16 bytes is ciphertext, so a 16-byte input gives an empty
            // plaintext.
            int size = sealed_.Length - cTagSize;
            byte[] plain = new byte[size];
            try
            {
                using (AesGcm gcm = new AesGcm(key, cTagSize))
                {
                    gcm.Decrypt(nonce, new System.ReadOnlySpan<byte>(sealed_, 0, size),
                        new System.ReadOnlySpan<byte>(sealed_, size, cTagSize), plain, aad);
                }
                return plain;
            }
            catch (CryptographicException)
            {
                // A failed tag check raises CryptographicException, which becomes null here, so
                // callers test for null.
                return null;
            }
        }
    }
}
