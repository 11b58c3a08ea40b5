using System;
using System.IO;
using System.Security.Cryptography;

namespace Patch.Common
{
    public class CryptographyWrapper
    {
        public static string SHA256CheckSum(string filePathName)
        {
            using (var sha = SHA512.Create())
            {
                // The whole file is streamed through the hash.
                using (var stream = File.OpenRead(filePathName))
                {
                    // Returns the digest as uppercase hexadecimal with the dashes removed, so it
                    // can be compared as plain text.
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                }
            }
        }
    }
}
