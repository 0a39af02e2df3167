/*
 * Start-tag node that collects attributes and an empty-element flag through the internal hooks
 * XmlNode declares. The attribute list is created on the first AddAttribute, so HasAttributes is
 * false until then. Attributes returns a new empty list when there are none, so callers need no
 * null check.
 */
namespace Common.Tokens.Xml
{
  #region Namespaces

  using System;
  using System.Collections.Generic;

  #endregion

  public sealed class XmlElement : XmlNode
  {
    #region Private 

    private List<XmlAttribute> _attributes;
    private Boolean _isempty;

    #endregion

    #region Properties

    public override Boolean HasAttributes
    {
      get
      {
        return _attributes != null;
      }
    }

    public override Boolean IsEmptyElement
    {
      get
      {
        return _isempty;
      }
    }

    public IEnumerable<XmlAttribute> Attributes
    {
      get
      {
        if (_attributes != null)
          return _attributes;
        else
          return new List<XmlAttribute>();
      }
    }

    #endregion

    #region Construction

    public XmlElement(Token name)
    : base(name)
    {
    }

    #endregion

    #region Implementation

    internal override void AddAttribute(Token name,Token value)
    {
      _attributes = _attributes ?? new List<XmlAttribute>();
      _attributes.Add(new XmlAttribute(name,value));
    }

    /// <summary>
    /// Only ever set to true, so once an element is marked empty it stays empty.
    /// </summary>
    internal override void SetEmptyElement()
    {
      _isempty = true;
    }

    #endregion
  }
}
