/*
 * Throws an ApplicationException with the given message, or a default one when it is null, when a
 * condition is false.
 */
using System;

namespace Communication.Server.HTTP
{
    static class Assertion
    {
        public static void Check(bool condition, string message=null)
        {
            if(!condition)
            {
                throw new ApplicationException(message ?? "E5262-07: assertion error.");
            }
        }
    }
}
