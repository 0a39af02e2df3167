using System.Xml;
using System.Xml.Linq;
using DORLERIA.Exceptions;

namespace DORLERIA.Content
{
  /// <summary>
  /// An element of the XHTML namespace, kept as XML text.
  /// </summary>
  public class HtmlContent : GenericContent
  {
    public HtmlContent()
    { }

    /// <summary>
    /// Text that is not one well-formed element is refused.
    /// </summary>
    public HtmlContent(string html)
    {
      try
      {
        XElement.Parse(html);
      }
      catch (XmlException e)
      {
        throw new HtmlContentException("E2377-09: html content is not well-formed: " + e.Message);
      }
      Xml = html;
    }
  }
}
