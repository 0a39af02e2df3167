using System;

namespace BRIVOTEC.Security.Data;

/// <summary>
/// Describes quota assertion on network 
/// </summary>
public class QuotaAssertion
{
    /// <summary>
    /// Quota
    /// </summary>
    public Int64 Quota;

    /// <summary>
    /// Capacity
    /// </summary>
    public Int64 Capacity;
}
