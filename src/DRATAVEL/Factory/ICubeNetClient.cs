using Common;

namespace DRATAVEL.Factory
{
    /// <summary>
    /// The repository client for crrp (CUBE.NET relay) locations; DRATAVELFactory takes the
    /// implementation the object factory registers for it.
    /// </summary>
    [ObjectFactory]
    public interface ICubeNetClient : IBRIRORIOClient
    {
    }
}
