/*
 * Text node built from a token sequence; it takes no name, so LocalName stays null.
 */
namespace Common.Tokens.Xml
{
  #region Namespaces

  using System.Collections.Generic;

  #endregion

  public sealed class XmlText : XmlNode
  {
    #region Construction

    public XmlText(IEnumerable<Token> tokens)
    {
      SetElements(tokens, null);
    }

    #endregion
  }
}
