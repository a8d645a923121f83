/*
 * SHA-256 of a file as 64 lowercase hex characters, the form the manifest carries.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace DOM2Launcher
{
    internal static class Hash
    {
        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }
}
