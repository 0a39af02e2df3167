/*
 * Column reference with a name and a SortOrder, plus MatchName for comparing against a string.
 */
namespace SQL2DB.LogicalSchema
{
    public interface IColumnName
    {
        public SortOrder Order
        {
            get;
        }

        public string Name
        {
            get;
        }

        public bool MatchName(string name);
    }
}
