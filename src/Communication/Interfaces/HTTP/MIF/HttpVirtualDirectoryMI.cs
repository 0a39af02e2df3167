/*
 * Data row for a virtual directory's path and handler type, with the handler type reference column
 * marked hidden.
 */
using MIF.Data.Attributes;

namespace Communication.Interfaces.HTTP.MIF
{
  public class HttpVirtualDirectoryMI
  {
    public string Path;
    [MIColumnHidden]
    public string HandlerTypeReference;
    public string HandlerTypeName;
  }
}
