/*
 * Declares content exposed as a mutable list of untyped attributes.
 */
using System.Collections.Generic;

namespace DORLERIA.Interfaces {
  public interface IStructuredContent {
    IList<object> Attributes { get; }
  }
}
