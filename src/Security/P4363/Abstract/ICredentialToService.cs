/*
 * Lets a credential hold a settable reference to its IDatabaseProtectionService.
 */
namespace Security.P4363.Abstract
{
    internal interface ICredentialToService
    {
        IDatabaseProtectionService Service { get; set; }
    }
}
