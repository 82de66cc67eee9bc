using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECStreamCipher
    {
        /// <summary>Compares in constant time; arrays of other lengths are unequal.</summary>
        public static bool cryptEqual(byte[] a, byte[] b)
        {
            return a != null && b != null && a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
        }
    }
}
