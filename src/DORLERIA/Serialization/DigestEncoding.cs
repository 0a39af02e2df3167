/*
 * Converts byte digests to Base32 strings and back.
 */
using Common;

namespace DORLERIA.Serialization
{
   public static class DigestEncoding
   {
      public static string Encode(byte[] digest) => Base32Encoding.GetString(digest);

      /// <summary>
      /// Null or empty input returns null.
      /// </summary>
      public static byte[] Decode(string s) => string.IsNullOrEmpty(s) ? null : Base32Encoding.GetBytes(s);
   }
}
