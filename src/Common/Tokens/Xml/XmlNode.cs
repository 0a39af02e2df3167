/*
 * Base for the XML token nodes: LocalName comes from the name token, and the attribute and
 * empty-element queries default to false. AddAttribute and SetEmptyElement throw
 * InvalidOperationException unless overridden, as XmlElement does.
 */
namespace Common.Tokens.Xml
{
  #region Namespaces

  using System;
  using System.Security.Permissions;

  #endregion

  public abstract class XmlNode : Composite
  {
    #region Properties

    public string LocalName
    {
      get;
      protected set;
    }

    public virtual Boolean HasAttributes
    {
      get
      {
        return false;
      }
    }

    public virtual Boolean IsEmptyElement
    {
      get
      {
        return false;
      }
    }

    #endregion

    #region Construction

    protected XmlNode()
    {
    }

    protected XmlNode(Token name)
    {
      LocalName = name.Value;
    }

    #endregion

    #region Implementation

    internal virtual void AddAttribute(Token name,Token value)
    {
      throw new InvalidOperationException();
    }

    internal virtual void SetEmptyElement()
    {
      throw new InvalidOperationException();
    }

    #endregion
  }
}
