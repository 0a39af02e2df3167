namespace DORLERIA.Content.Attributes
{
  /// <summary>
  /// Content of "policy" tagged items, kept as read.
  /// </summary>
  public class PolicyContent : GenericContent
  {
  }
}
