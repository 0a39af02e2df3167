using System.Data;

namespace Common.Data.Mappings
{
    public class StringMapping : Mapping
    {
        public override object ReadValue(IDataReader reader)
        {
            if (!reader.IsDBNull(Index))
                return reader.GetString(Index);
            return null;
        }
    }
}
