using Common;
using SQL2DB.Language.Abstract;

namespace SQL2DB.Language 
{
    // an item that needs to be resolved during query resolution phase

    internal interface ISQLResolutionItem
    {
        // all resolution items must be able to validate against a resolution context
        public object Validate(ISQLResolutionContext nc);
    }
}
