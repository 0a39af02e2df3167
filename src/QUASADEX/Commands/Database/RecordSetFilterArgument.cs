namespace QUASADEX.Commands.Database
{
    /// <summary>
    /// One filter of a record set: the property, its condition and whether the filter is hidden.
    /// </summary>
    public class RecordSetFilterArgument
    {
        public string Property;
        public string Condition;
        public bool IsHidden;
    }
}
