using Common;

namespace DRATAVEL.Factory
{
    /// <summary>
    /// The repository client for http and https locations; DRATAVELFactory takes the
    /// implementation the object factory registers for it.
    /// </summary>
    [ObjectFactory]
    public interface ICubeHttpClient : IBRIRORIOClient
    {
    }
}
