/*
 * Accepts search arguments and pivots one at a time.
 */
namespace SQL2DB.LogicalSchema
{
    public interface ISearchArgumentCollection
    {
        public void AddSearchArgument(ISearchArgument sarg);
        
        public void AddPivot(IPivot pivot);
    }
}
