/*
 * Provides a DEBUG-only assertion. The Conditional attribute removes calls, including evaluation
 * of their arguments, from builds without DEBUG. A false expression is logged with a stack trace,
 * then a VerificationException is thrown.
 */
using System.Diagnostics;
using Common;

namespace BRIVOTEC.Diagnostics
{
    public static class DebugVerifier
    {
        [Conditional("DEBUG")]
        public static void Assert(bool expression, string? notice = null)
        {
            if (!expression)
            {
                Log.CreateError()
                    .WithHeader("E3967-06: verifier assertion failed: " +
                                (notice))
                    .WithStackTrace()
                    .Submit();

                throw new VerificationException("E3967-06: verifier assertion failed"
                    + (notice != null ? ": " + notice : "."));
            }
        }
    }
}
