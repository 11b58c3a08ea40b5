/*
 * Verifies a patch zip's RSA signature with SHA-256, using a public key read from a manifest
 * resource of a given assembly file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using PatchTool.Services.Interfaces;

namespace PatchTool.Services
{
    /// <inheritdoc cref="ISignService" />
    internal class SignService : ISignService
    {
        public bool VerifyCodeSign(string pxDataDll, string patchZipFilePath, string signatureFilePath)
        {
            var publicKey = GetPublicKeyFromResource(pxDataDll, Configuration.SignServiceConfiguration.PublicKeyResourceKey);
            using var rsa = new RSACryptoServiceProvider();
            // ImportCspBlob expects the key in the CryptoAPI blob format, so the resource must
            // hold that format.
            rsa.ImportCspBlob(publicKey);

            var zipData = File.ReadAllBytes(patchZipFilePath);
            var zipSignature = File.ReadAllBytes(signatureFilePath);
            // Hashes the whole zip, held in memory, with SHA-256 and returns false on a mismatch
            // rather than throwing.
            return rsa.VerifyData(zipData, SHA256.Create(), zipSignature);
        }

        private byte[] GetPublicKeyFromResource(string pxDataDll, string resourceKey)
        {
            // Loading from bytes avoids locking the file, but every call loads another copy of the
            // assembly into the process.
            var assembly = Assembly.Load(File.ReadAllBytes(pxDataDll));

            using (var stream = assembly.GetManifestResourceStream(resourceKey)
                                ?? throw new NullReferenceException("Cannot get resource stream from PX.Data assembly"))
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
