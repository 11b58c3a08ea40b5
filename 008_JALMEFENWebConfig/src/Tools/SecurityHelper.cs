/*
 * Generates random keys as hex strings: 24 bytes for decryption and 64 for validation. Each byte
 * becomes two uppercase hex digits, giving strings of 48 and 128 characters.
 */
using System.Linq;
using System.Text;

namespace JALMEFEN.WebConfig.Tools
{
  internal static class SecurityHelper
  {
    internal static string GenerateDecryptionKey()
    {
      return GenerateKey(24);
    }

    internal static string GenerateValidationKey()
    {
      return GenerateKey(64);
    }

    private static string GenerateKey(int keySize)
    {
      byte[] keyBytes = new byte[keySize];
      using (var provider = new System.Security.Cryptography.RNGCryptoServiceProvider())
      {
        provider.GetBytes(keyBytes);
      }

      var keyBuilder = new StringBuilder();
      foreach (byte keyByte in keyBytes)
      {
        keyBuilder.Append(string.Format("{0:X2}", keyByte));
      }
      return keyBuilder.ToString();
    }
  }
}
