namespace BRIVOTEC.Network.Abstract;

/// <summary>
/// An object that runs once started; the configuration loader starts a node it creates through
/// this member's name.
/// </summary>
public interface IActive
{
    void Start();
}
