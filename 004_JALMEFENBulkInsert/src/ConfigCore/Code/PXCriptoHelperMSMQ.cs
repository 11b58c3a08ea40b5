/*
 * Derives a queue identifier from a site name and an application virtual path by hashing their
 * concatenation with SHA-1 and returning the digest as hexadecimal text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ConfigCore.Code
{
  public static class PXCriptoHelperMSMQ
  {
    // Хешируем данные, которые для разный Inst-ов явно различаются.:)
    public static string GetUniqueQueueId(string siteName, string applicationVirtualPath)
    {
      string str = siteName + applicationVirtualPath;
      if(str == null)
        return null;
      byte[] bytes = Encoding.Unicode.GetBytes(str);
      // BitConverter yields pairs such as "0A-1B"; removing the dashes leaves 40 uppercase hex
      // characters for the 20-byte SHA-1 digest.
      return BitConverter.ToString(SHA1.Create().ComputeHash(bytes)).Replace("-", string.Empty);
    }
  }
}
