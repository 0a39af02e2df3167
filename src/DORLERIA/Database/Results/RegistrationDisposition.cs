/*
 * Outcome of a registration: Unmodified is the zero default, Inserted means added.
 */
using Common;

namespace DORLERIA.Database.Results {
  public enum RegistrationDisposition : int {
    Unmodified = 0,
    Inserted = 1
  }
}
