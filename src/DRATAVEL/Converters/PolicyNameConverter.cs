using System;
using Common;

namespace DRATAVEL.Converters
{
   /// <summary>
   /// Retention policy names: "OWNER:GROUP", the owner's user name and the storage group, the
   /// form RetentionStatus.PolicyName gives. A name without an owner belongs to the caller.
   /// </summary>
   public static class PolicyNameConverter
   {
      private const char Separator = ':';

      /// <summary>
      /// A null group gives "OWNER:", the owner's default policy.
      /// </summary>
      public static string BuildPolicyName(string owner, string group)
      {
         return owner + Separator + group;
      }

      /// <summary>
      /// Splits the name at its last separator, so that an owner name may hold the separator;
      /// without one the whole name is the group of the given user's policy. An empty group is
      /// null.
      /// </summary>
      public static void ExtractPolicyName(string username, string policyname, out string owner, out string group)
      {
         int index = policyname?.LastIndexOf(Separator) ?? -1;
         if (index < 0)
         {
            owner = username;
            group = policyname;
         }
         else
         {
            owner = policyname.Substring(0, index);
            group = policyname.Substring(index + 1);
         }
         if (string.IsNullOrEmpty(group)) group = null;
      }

      /// <summary>
      /// The key of a policy: the SHA-256 of its name.
      /// </summary>
      public static byte[] BuildPolicyKey(string owner, string group)
      {
         return BuildPolicyName(owner, group).ToSHA256();
      }
   }
}
