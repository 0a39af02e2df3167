/*
 * Receives parse events: each header, header completion, errors and warnings with their source,
 * boundary checks, and content completion that notes whether the boundary was final.
 */
using System;

namespace Serialization.MIME
{
    public interface IMimeParsingContext
    {
        void AddHeader(String name, String value);
        void HeaderCompleted();
        void ParsingError(Object source, Exception error);
        void ParsingWarning(Object source, String message);

        bool CheckBoundary(String boundary, bool trigger); // Check if the supplied boudndary is there
        void ContentCompleted(bool finalboundary);
    }
}
