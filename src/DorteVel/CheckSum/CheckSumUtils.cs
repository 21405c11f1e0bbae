/*
 * Builds MD5 or SHA1 hashers that are primed with a fixed salt, then feeds string values into them
 * piece by piece. GetHasher creates the algorithm and hashes the salt first. HashData creates that
 * hasher on first use through its ref parameters, appends each value's bytes and adds their count
 * to a total the caller keeps. The caller owns the hasher and the finalized flag; nothing here
 * finishes the digest.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace DorteVel.CheckSum
{
    static class CheckSumUtils
    {
        public const string Marker = "GHash 1.00";

        const string Salt = "SALT_PLACEHOLDER";

        [DebuggerStepThrough]
        internal static HashAlgorithm GetHasher(HashType algorithm)
        {
            // For HashType.None, or any value without a case, hasher stays null and is returned
            // unsalted as null.
            HashAlgorithm hasher = null;
            switch (algorithm)
            {
                case HashType.MD5:
                    hasher = MD5.Create();
                    break;
                case HashType.SHA1:
                    hasher = SHA1.Create();
                    break;
            }

            if (hasher != null)
            {
                // The salt is hashed before any caller data, so equal input gives a digest
                // different from a plain MD5 or SHA1 of it.
                byte[] bytes = Salt.GetASCIIString();
                hasher.Initialize();
                hasher.TransformBlock(bytes, 0, bytes.Length, null, 0);
            }

            return hasher;
        }

        [DebuggerStepThrough]
        internal static void HashData(string value, bool enableHash, bool hashFinalized, HashType algorithm, ref HashAlgorithm hasher, ref int bytesHashed)
        {
            if (enableHash && hasher == null)
                hasher = GetHasher(algorithm);

            // Data is skipped when hashing is off, already finalized, the type is None (hasher
            // stays null) or value is null; bytesHashed counts data bytes only, never the salt.
            if (enableHash && !hashFinalized && hasher != null && value != null)
            {
                byte[] bytes = value.GetASCIIString();
                hasher.TransformBlock(bytes, 0, bytes.Length, null, 0);
                bytesHashed += bytes.Length;
            }
        }

        public enum HashType
        {
            None,
            MD5,
            SHA1
        }
    }
}
