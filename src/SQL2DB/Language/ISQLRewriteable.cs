/*
 * Contracts for adding child objects and for returning reparseable SQL text.
 */
using Common;

namespace SQL2DB.Language
{    
    internal interface ISQLContainer
    {
        public void AddObject(object argument);
    }

    public interface ISQLRewriteable
    {
        public string GetReparseableString();
    }
}
