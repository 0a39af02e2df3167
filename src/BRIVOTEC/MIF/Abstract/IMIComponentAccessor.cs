using MIF;

namespace BRIVOTEC.MIF.Abstract
{
    /// <summary>
    /// Answers MI queries for one CUBE component.
    /// </summary>
    public interface IMIComponentAccessor
    {
        Task<MIResult> Query(MIQuery query);
    }
}
