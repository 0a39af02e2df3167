/*
 * Adds a Delete extension for the client. It builds a retention request with the Delete action for
 * one content key and returns whatever the client's Retain call yields.
 */
using DRATAVEL.Data;
using System;
using System.Threading.Tasks;

namespace DRATAVEL.Extensions
{
    public static class CUBEClientExtensions
    {
        /// <summary>
        /// Convenience method to Retain content using the delete operation
        /// </summary>
        public static async Task<RetentionResponse> Delete(this IBRIRORIOClient client, byte[] contentkey)
        {
            RetentionRequest request = new RetentionRequest();
            request.Action = RetentionAction.Delete;
            request.WithAffected(contentkey);
            return await client.Retain(request);
        }
    }
}
