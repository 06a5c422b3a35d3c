/*
 * Compares byte arrays by content and hashes them with a fixed, seed-free algorithm, so arrays
 * with equal contents get equal hashes.
 */
using System.Linq;

namespace Evbevik.Common.Utils
{
    public static class BytesComparer
    {
        public static bool AreEqual(byte[] b1, byte[] b2)
        {
            // Two nulls count as equal; one null never equals an array, even an empty one.
            if (b1 == null && b2 == null)
            {
                return true;
            }
            if (b1 == null || b2 == null)
            {
                return false;
            }
            return b1.SequenceEqual(b2);
        }

        // must be used so that the hash values are the same in all executions - https://stackoverflow.com/a/8094931/164493
        public static int ComputeHash(byte[] data)
        {
            if (data == null)
            {
                return 0;
            }
            // Overflow wraps instead of throwing; each byte is mixed in by XOR then
            // multiplication, and the shift steps spread the bits afterward. An empty array yields
            // a hash from the start value alone, unlike null.
            unchecked
            {
                int hash = (int)2166136261;
                for (int i = 0; i < data.Length; i++)
                {
                    hash = (hash ^ data[i]) * 16777619;
                }
                hash += hash << 13;
                hash ^= hash >> 7;
                hash += hash << 3;
                hash ^= hash >> 17;
                hash += hash << 5;
                return hash;
            }
        }
    }
}
