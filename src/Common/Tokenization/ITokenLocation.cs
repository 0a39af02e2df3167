/*
 * Read-only position of a token: its base URI, start and end positions, line and column.
 */
using System;

namespace Common.Tokenization
{
    public interface ITokenLocation
    {
        String BaseURI { get; }
        Int32 StartPosition { get; }
        Int32 EndPosition { get; }
        Int32 Line { get; }
        Int32 Column { get; }
    }
}
