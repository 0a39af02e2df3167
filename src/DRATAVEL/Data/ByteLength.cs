namespace DRATAVEL.Data
{
   /// <summary>
   /// Lengths of the binary values of the repository interface, in bytes.
   /// </summary>
   public static class ByteLength
   {
      /// <summary>
      /// A SHA-256 digest, the form of content and anchor keys.
      /// </summary>
      public const int SHA256Digest = 32;
   }
}
