namespace DORLERIA.Content.Attributes
{
  /// <summary>
  /// Content of "interchange" tagged items, kept as read.
  /// </summary>
  public class InterchangeContent : GenericContent
  {
  }
}
