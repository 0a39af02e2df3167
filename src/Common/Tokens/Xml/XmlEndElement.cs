/*
 * End-tag node that carries only its local name.
 */
namespace Common.Tokens.Xml
{
  #region Namespaces


  #endregion

  public sealed class XmlEndElement : XmlNode
  {
    #region Construction

    public XmlEndElement(Token name)
    : base(name)
    {
    }

    #endregion
  }
}
