using System;

namespace BRIVOTEC.Security.Data;

/// <summary>
/// Describes the parameters of CUBE network <see cref="ICredential"/> creation.
/// </summary>
public class CubeCredentialParameters
{
    /// <summary>
    /// Organization user identifier
    /// </summary>
    public String UserName = null;

    /// <summary>
    /// Certificate issuing application organizational unit
    /// </summary>
    public String OrganizationUnit = null;
}
