/*
 * Attribute node: the local name comes from the name token, and the text is the value token's
 * Value, stored in the inherited _text.
 */
namespace Common.Tokens.Xml
{
  #region Namespaces


  #endregion

  public sealed class XmlAttribute : XmlNode
  {
    #region XmlAttribute.Construction

    public XmlAttribute(Token name,Token value)
    : base(name)
    {
      _text = value.Value;
    }

    #endregion
  }
}
