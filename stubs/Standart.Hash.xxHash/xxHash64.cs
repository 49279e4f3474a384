// Stands in for the Standart.Hash.xxHash package (not served here). Only the member 020 calls:
// xxHash64.ComputeHash(Stream), the 64-bit xxHash (seed 0) of the stream's remaining bytes,
// computed by the served System.IO.Hashing implementation of the same algorithm.
using System.IO;
using System.IO.Hashing;

namespace Standart.Hash.xxHash
{
    public static class xxHash64
    {
        public static ulong ComputeHash(Stream stream)
        {
            var hash = new XxHash64();
            hash.Append(stream);
            return hash.GetCurrentHashAsUInt64();
        }
    }
}
