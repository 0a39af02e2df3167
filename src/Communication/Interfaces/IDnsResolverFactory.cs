/*
 * Factory offering three resolver variants, default, standalone and redundant, each created
 * without arguments.
 */
namespace Communication.Interfaces
{
    [Common.ObjectFactoryAttribute]
    public interface IDnsResolverFactory
    {
        IDnsResolver CreateResolver();
        IDnsResolver CreateStandaloneResolver();
        IDnsResolver CreateRedundantResolver();
    }
}
