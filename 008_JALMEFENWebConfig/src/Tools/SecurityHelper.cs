using System.Linq;
using System.Text;

namespace JALMEFEN.WebConfig.Tools
{
  internal static class SecurityHelper
  {
    internal static string GenerateDecryptionKey()
    {
      // Generates 24 random bytes, which come out as 48 hexadecimal characters.
      return GenerateKey(24);
    }

    internal static string GenerateValidationKey()
    {
      // Generates 64 random bytes, which come out as 128 hexadecimal characters.
      return GenerateKey(64);
    }

    private static string GenerateKey(int keySize)
    {
      byte[] saltBytes = new byte[keySize];
      using (var provider = new System.Security.Cryptography.RNGCryptoServiceProvider())
      {
        provider.GetBytes(saltBytes);
      }

      var validationKeySb = new StringBuilder();
      foreach (byte item in saltBytes)
      {
        // Each byte becomes two uppercase hex digits; for example 10 becomes "0A".
        validationKeySb.Append(string.Format("{0:X2}", item));
      }
      return validationKeySb.ToString();
    }
  }
}
