/*
 * Notation node that carries only its local name.
 */
namespace Common.Tokens.Xml
{
  #region Namespaces


  #endregion

  public sealed class XmlNotation : XmlNode
  {
    #region Construction

    public XmlNotation(Token name)
    : base(name)
    {
    }

    #endregion
  }
}
