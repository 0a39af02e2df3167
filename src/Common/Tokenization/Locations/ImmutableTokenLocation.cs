using System;

using Common.Tokens;

namespace Common.Tokenization.Locations
{
    /// <summary>
    /// Represents an immutable location that can be assigned to parsed
    /// tokens.  
    /// </summary>
    internal class ImmutableTokenLocation : ITokenLocation
    {
        /// <summary>
        /// Projection constructor.
        /// </summary>
        public ImmutableTokenLocation(ITokenLocation location)
        {
            // The values are copied, so later changes to the source location do not affect this
            // one.
            BaseURI = location.BaseURI;
            Line = location.Line;
            Column = location.Column;
            StartPosition = location.StartPosition;
            EndPosition = location.EndPosition;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImmutableTokenLocation"/> class.
        /// </summary>
        public ImmutableTokenLocation(Token start, Token end)
        {
            // Both ends must carry a location, or ArgumentException is thrown. A null token itself
            // fails before this check.
            if (start.Location == null || end.Location == null) {
                throw new ArgumentException(
                    "E2252-09: location information required.");
            }
            // Base URI, line and column come from the start token only. The end token supplies
            // just EndPosition.
            BaseURI = start.Location.BaseURI;
            Line = start.Location.Line;
            Column = start.Location.Column;
            StartPosition = start.Location.StartPosition;
            EndPosition = end.Location.EndPosition;
        }

        /// <summary>
        /// Returns the base URI representing the origin of the token.
        /// </summary>
        public string BaseURI { get; private set; }

        /// <summary>
        /// Returns the absolute start position of the given token, zero based.
        /// </summary>
        public int StartPosition { get; private set; }

        /// <summary>
        /// Returns the absolute end position of the given token, zero based.
        /// </summary>
        public int EndPosition { get; private set; }

        /// <summary>
        /// Returns the line number of the given token, zero based.
        /// </summary>
        public int Line { get; private set; }

        /// <summary>
        /// Returns the column number of the given token, zero based.
        /// </summary>
        public int Column { get; private set; }

        public override string ToString()
        {
            // Values are stored zero-based but shown one-based. Line 0, Column 4 prints "(1,5)"
            // after the base URI, and a null BaseURI leaves just "(1,5)".
            return BaseURI + $"({Line + 1},{Column + 1})";
        }
    }
}
