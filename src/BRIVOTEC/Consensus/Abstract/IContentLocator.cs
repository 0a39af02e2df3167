namespace BRIVOTEC.Consensus.Abstract
{
    /// <summary>
    /// Marks where stored content can be found: a single storage node, or a collection of
    /// locators. The locator serializers tell the kinds apart by their runtime type.
    /// </summary>
    public interface IContentLocator
    {
    }
}
