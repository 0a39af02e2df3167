/*
 * Declares an ErrorInfo subtype that has its own serialization syntax identifier.
 */
using QUASADEX.Attributes;

namespace QUASADEX.Commands.Errors;

[SerializationSyntax(SyntaxIdentifier.ExceptionErrorInfo)]
public class ExceptionErrorInfo : ErrorInfo
{
    public ExceptionErrorInfo() { }
}
