/*
 * Declares the author of a change set, known only by name.
 */
using DORLERIA.Changes;
using DORLERIA.Publications;
using DORLERIA.Security;
using Security.Context;
using System.Runtime.Serialization.Formatters.Binary;
using DORLERIA.Publications.Data;

namespace DORLERIA.Interfaces {
  public interface IChangeSetAuthor {
    string Name { get; }
  }
}
