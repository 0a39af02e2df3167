/*
 * Wraps a token sequence in a Composite and adds no state of its own.
 */
namespace Common.Tokens.Xml
{
  #region Namespaces

  using System.Collections.Generic;

  #endregion

  public sealed class EntityReference : Composite
  {
    #region Construction

    public EntityReference(IEnumerable<Token> tokens)
    : base(tokens)
    {
    }

    #endregion
  }
}
