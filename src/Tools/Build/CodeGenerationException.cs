/*
 * Exception carrying only a message, which CCompiler throws when compilation fails or no working
 * directory exists.
 */
using System;

namespace Tools.Build
{
    public class CodeGenerationException: Exception
    {
        public CodeGenerationException(string message): base(message)
        {
        }
    }
}
