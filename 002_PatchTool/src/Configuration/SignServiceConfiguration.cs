/*
 * Constants for signature checks: the resource name of the public key and the signature file
 * extension.
 */
namespace PatchTool.Configuration
{
    internal class SignServiceConfiguration
    {
        public static string PublicKeyResourceKey => "PX.Data.Resources.public.pem";
        public static string SignatureFileExtension => "sig";
    }
}
