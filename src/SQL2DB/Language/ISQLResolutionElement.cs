/*
 * Internal element that validates itself against an ISQLResolutionContext.
 */
using SQL2DB.Language.Abstract;

namespace SQL2DB.Language
{
    internal interface ISQLResolutionElement
    {
        public void Validate(ISQLResolutionContext nc);
    }
}
