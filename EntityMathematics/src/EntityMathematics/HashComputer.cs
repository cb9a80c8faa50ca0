using System;
using System.IO;
using System.Security.Cryptography;

namespace EntityMathematics
{
    /// <summary>
    /// MD5 checksums as 32 lowercase hex characters, the form the texture library keys files by and
    /// the cloud storage reports uploads with.
    /// </summary>
    public static class HashComputer
    {
        public static string ComputeMD5String(byte[] bytes)
        {
            return Convert.ToHexStringLower(MD5.HashData(bytes));
        }

        /// <summary>The checksum of the file's content.</summary>
        public static string ComputeMD5String(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            return Convert.ToHexStringLower(MD5.HashData(stream));
        }
    }
}
