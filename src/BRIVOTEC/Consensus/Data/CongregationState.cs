/*
 * Base for state objects; ToString gives the runtime type name.
 */
namespace BRIVOTEC.Consensus.Data
{
    public abstract class CongregationState
    {
        public override string ToString()
        {
            return GetType().Name;
        }
    }//class CongregationState
}
